using System;
using Data.Helpers;

namespace Data.Extentions
{
    public static class VersionExtentions
    {
        /// <summary>
        /// The version as it stands in repository file names: Updater_1_2_0_0.zip.
        /// </summary>
        public static string TransformVersion(this Version version)
        {
            return VersionHelper.NormalizeVersion(version).ToString().Replace('.', '_');
        }
    }
}
