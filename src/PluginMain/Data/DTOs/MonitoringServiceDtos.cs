using System;
using System.Collections.Generic;
using System.Linq;
using Data.Enums;
using Data.Helpers;

namespace Data.DTOs
{
    public class LicenseResponse
    {
        public Guid PluginId { get; set; }
        public LicenseType Type { get; set; }
    }

    public class PluginsRepoUrlsInfo
    {
        public string DownloadPluginUrl { get; set; }
        public string DownloadUpdaterUrl { get; set; }
    }

    public class PluginUpdateRuleInfo
    {
        public PluginComponentType Component { get; set; }
        public Version Version { get; set; }
        public string SdkVersion { get; set; }
        public bool Depricated { get; set; }
        public bool IsPreview { get; set; }
        public Version MinMainPluginVersion { get; set; } = new Version(0, 0);
        public Version MaxMainPluginVersion { get; set; }
    }

    public class UpdateRulesInfo
    {
        public UpdateRulesInfo(List<PluginUpdateRuleInfo> rules)
        {
            Instance = rules.Where(x => x.Component == PluginComponentType.Instance).ToDictionary(x => VersionHelper.NormalizeVersion(x.Version));
            Updater = rules.Where(x => x.Component == PluginComponentType.Updater).ToDictionary(x => VersionHelper.NormalizeVersion(x.Version));
        }

        public Dictionary<Version, PluginUpdateRuleInfo> Instance { get; }
        public Dictionary<Version, PluginUpdateRuleInfo> Updater { get; }
    }

    public class SetStartedInstanceResponse
    {
        public bool Success { get; set; }
        public LicenseType LicenseType { get; set; }
    }

    public class InstanceConfigurations
    {
        public Dictionary<string, string> Values { get; set; } = new Dictionary<string, string>();
    }

    public class UpdateSettingsInfo
    {
        public UpdateType UpdateType { get; set; }
        public bool UsePreviewVersions { get; set; }
        public bool UpdateAutomatically { get; set; }
        public Version Version { get; set; }
        public string Schedule { get; set; }
    }
}
