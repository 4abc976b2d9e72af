/*
 * Builds the display version as "major.minor.build +rev". The base part comes from the executing
 * assembly's file version. The rev part is the first seven characters of VersionHash.txt in the
 * application directory, or "0" when that file is missing. The revision is read once and then
 * cached in a static field.
 */
using System;
using System.IO;
using System.Reflection;

namespace ElbeLix.EvalKit.Common.Utils.Utilities
{
    public static class Version
    {
        /// <summary>
        /// An empty string marks the revision as not yet loaded; both "0" and a read value stop
        /// later file reads.
        /// </summary>
        private static string _revisionNumber = string.Empty;
        public static string VersionNumber
        {
            get
            {
                return GetBaseVersion() + " +" + GetRevisionNumber();
            }
        }

        private static string GetRevisionNumber()
        {
            if (_revisionNumber != String.Empty)
            {
                return _revisionNumber;
            }


            FileInfo hashFile = new FileInfo(Path.Combine(AppContext.BaseDirectory, "VersionHash.txt"));
            if (!hashFile.Exists)
            {
                _revisionNumber = "0";
            }
            else
            {
                // Substring throws if the trimmed file content is shorter than seven characters.
                _revisionNumber = File.ReadAllText(hashFile.FullName).Trim().Substring(0, 7);
            }

            return _revisionNumber;
        }


        private static string GetBaseVersion()
        {
            System.Version currentVersion = GetCurrentVersion();
            return currentVersion.ToString();
        }

        public static System.Version GetCurrentVersion()
        {
            System.Diagnostics.FileVersionInfo myFileVersionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
            var myVersion = new System.Version(myFileVersionInfo.FileMajorPart, myFileVersionInfo.FileMinorPart, myFileVersionInfo.FileBuildPart);
            if (myVersion != null)
            {
                return myVersion;
            }
            return new System.Version(0, 1, 0);
        }
    }
}
