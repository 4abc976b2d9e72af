/*
 * Parses a dotted version string into up to four unsigned parts and orders versions numerically
 * part by part.
 */
using System;

namespace valsaFen
{
    class SemVersion : IComparable<SemVersion>
    {
        string version;
        public SemVersion()
        {
        }
        public SemVersion(string version)
        {
            this.version = version;
        }
        /// <summary>
        /// A missing or empty part counts as 0 ("2." gives minor 0), and a non-numeric part makes
        /// UInt32.Parse throw FormatException. GetMinor, GetPatch and GetBuild read parts 1 to 3
        /// the same way.
        /// </summary>
        public uint GetMajor()
        {
            if (version == null)
                return 0;
            string[] numbers = version.Split('.');
            if (numbers.Length > 0)
            {
                if (numbers[0] == String.Empty)
                    return 0;
                return UInt32.Parse(numbers[0]);
            }
            else
                return 0;
        }
        public uint GetMinor()
        {
            if (version == null)
                return 0;
            string[] numbers = version.Split('.');
            if (numbers.Length > 1)
            {
                if (numbers[1] == String.Empty)
                    return 0;
                return UInt32.Parse(numbers[1]);
            }
            else
                return 0;
        }
        public uint GetPatch()
        {
            if (version == null)
                return 0;
            string[] numbers = version.Split('.');
            if (numbers.Length > 2)
            {
                if (numbers[2] == String.Empty)
                    return 0;
                return UInt32.Parse(numbers[2]);
            }
            else
                return 0;
        }
        public uint GetBuild()
        {
            if (version == null)
                return 0;
            string[] numbers = version.Split('.');
            if (numbers.Length > 3)
            {
                if (numbers[3] == String.Empty)
                    return 0;
                return UInt32.Parse(numbers[3]);
            }
            else
                return 0;
        }

        public int CompareTo(SemVersion other)
        {
            // Reference comparison, since the class defines no == operator.
            if (this == other)
                return 0;
            if (this == null)
                return -1;
            if (other == null)
                return 1;
            if (version == null)
                return other.version == null ? 0 : -1;
            try
            {
                if (GetMajor() != other.GetMajor())
                {
                    return GetMajor().CompareTo(other.GetMajor());
                }
                if (GetMinor() != other.GetMinor())
                {
                    return GetMinor().CompareTo(other.GetMinor());
                }
                if (GetPatch() != other.GetPatch())
                {
                    return GetPatch().CompareTo(other.GetPatch());
                }
                if (GetBuild() != other.GetBuild())
                {
                    return GetBuild().CompareTo(other.GetBuild());
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return 0;
        }
    }
}
