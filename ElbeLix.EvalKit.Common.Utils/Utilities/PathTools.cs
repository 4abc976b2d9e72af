using System;
using System.IO;

namespace ElbeLix.EvalKit.Common.Utils.Utilities
{
    public static class PathTools
    {
        /// <summary>
        /// Produce the absolute path based on relative or absolute paths for non existing files or directories.
        /// </summary>
        /// <param name="relativePath"></param>
        /// <returns></returns>
        public static string GetFullPathFromRelative(string relativePath)
        {
            // The base is the program folder, not the working directory. Path.Combine returns
            // relativePath unchanged when it is rooted.
            DirectoryInfo? currentDir = new DirectoryInfo(AppContext.BaseDirectory);
            if (currentDir == null)
            {
                return relativePath;
            }

            return Path.Combine(currentDir.FullName, relativePath);
        }
    }
}
