using System;
using System.Collections.Generic;

namespace Data.DTOs
{
    /// <summary>
    /// settings.json beside PluginMain.dll: each entry, when given, overrides the plugin's own value.
    /// </summary>
    public class Settings
    {
        public string UpdaterType { get; set; }
        public string MainPluginName { get; set; }
        public string LocalPath { get; set; }
        public List<string> Tag { get; set; }
        public string PluginPathUrl { get; set; }
        public string UpdaterFullName { get; set; }
        public string UpdaterPathUrl { get; set; }
        public string UpdatePeriodTime { get; set; }
        public bool? AllowPreview { get; set; }
        public bool? IsNeedForceUpdate { get; set; }
        public bool? UpdateWhenCafeSassionClosed { get; set; }
        public string UpdateInTime { get; set; }
        public string BrokerUrl { get; set; }
        public Dictionary<string, object> AdditionalInfo { get; set; }
        public string PartnersUrl { get; set; }
        public List<Guid> UsersAssotiations { get; set; }
        public string MonitoringServiceDomain { get; set; }
    }
}
