using System;

namespace ElbeLix.EvalKit.Common.Utils.Utilities
{
    public static class VersionTools
    {
        public static bool GreaterThanOrEqualTo(this System.Version version, System.Version compareVersion)
        {
            int _Major = version.Major < 0 ? 0 : version.Major;
            int _Minor = version.Minor < 0 ? 0 : version.Minor;
            int _Build = version.Build < 0 ? 0 : version.Build;

            int _CompareMajor = compareVersion.Major < 0 ? 0 : compareVersion.Major;
            int _CompareMinor = compareVersion.Minor < 0 ? 0 : compareVersion.Minor;
            int _CompareBuild = compareVersion.Build < 0 ? 0 : compareVersion.Build;
            // Equality is tested first, so equal versions return true. The remaining checks match
            // those in GreaterThan.
            if ((_Major == _CompareMajor) && (_Minor == _CompareMinor) && (_Build == _CompareBuild))
            {
                return true;
            }
            // A higher major wins whatever the lower parts are: 2.0.0 is at least 1.9.9.
            if (_Major > _CompareMajor)
            {
                return true;
            }
            // Minor only counts when the majors match. Example: 1.3.0 against 1.2.9 returns true
            // here.
            if ((_Major == _CompareMajor) && (_Minor > _CompareMinor))
            {
                return true;
            }
            if ((_Major == _CompareMajor) && (_Minor == _CompareMinor) && (_Build > _CompareBuild))
            {
                return true;
            }
            // Example: 1.2.3 against 1.3.0 fails every check and returns false.
            return false;
        }

        /// <summary>
        /// Strict form with no equality check, so 1.2.3 against 1.2.3 returns false.
        /// </summary>
        public static bool GreaterThan(this System.Version version, System.Version compareVersion)
        {
            int _Major = version.Major < 0 ? 0 : version.Major;
            int _Minor = version.Minor < 0 ? 0 : version.Minor;
            int _Build = version.Build < 0 ? 0 : version.Build;

            int _CompareMajor = compareVersion.Major < 0 ? 0 : compareVersion.Major;
            int _CompareMinor = compareVersion.Minor < 0 ? 0 : compareVersion.Minor;
            int _CompareBuild = compareVersion.Build < 0 ? 0 : compareVersion.Build;
            if (_Major > _CompareMajor)
            {
                return true;
            }
            if ((_Major == _CompareMajor) && (_Minor > _CompareMinor))
            {
                return true;
            }
            // Build decides only when major and minor both match. Example: 1.2.4 against 1.2.3
            // returns true.
            if ((_Major == _CompareMajor) && (_Minor == _CompareMinor) && (_Build > _CompareBuild))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Mirror of GreaterThanOrEqualTo with the comparisons reversed. Example: 1.2 against 1.2.0
        /// returns true through the equality check, since the unset build clamps to 0.
        /// </summary>
        public static bool LowerThanOrEqualTo(this System.Version version, System.Version compareVersion)
        {
            int _Major = version.Major < 0 ? 0 : version.Major;
            int _Minor = version.Minor < 0 ? 0 : version.Minor;
            int _Build = version.Build < 0 ? 0 : version.Build;

            int _CompareMajor = compareVersion.Major < 0 ? 0 : compareVersion.Major;
            int _CompareMinor = compareVersion.Minor < 0 ? 0 : compareVersion.Minor;
            int _CompareBuild = compareVersion.Build < 0 ? 0 : compareVersion.Build;
            if ((_Major == _CompareMajor) && (_Minor == _CompareMinor) && (_Build == _CompareBuild))
            {
                return true;
            }
            // A lower major wins regardless of minor and build: 1.9.9 is at most 2.0.0.
            if (_Major < _CompareMajor)
            {
                return true;
            }
            if ((_Major == _CompareMajor) && (_Minor < _CompareMinor))
            {
                return true;
            }
            if ((_Major == _CompareMajor) && (_Minor == _CompareMinor) && (_Build < _CompareBuild))
            {
                return true;
            }
            return false;
        }
    }
}
