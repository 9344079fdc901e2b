using System;
using System.Linq;

namespace Data.Helpers
{
    public static class VersionHelper
    {
        public static Version NormalizeVersion(Version version)
        {
            return new Version(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
        }

        public static string EnsureFullVersionFormat(this string version)
        {
            var parts = version.Trim().Split('.').ToList();
            while (parts.Count < 4)
            {
                parts.Add("0");
            }
            return string.Join(".", parts);
        }
    }
}
