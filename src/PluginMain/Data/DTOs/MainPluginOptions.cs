using System;

namespace Data.DTOs
{
    /// <summary>
    /// What the front plugin (skin) hands to the main plugin.
    /// </summary>
    public class MainPluginOptions
    {
        public int LicenseId { get; set; }
        public string FullPluginName { get; set; }
        public string PluginName { get; set; }
        public string MonitoringServiceDomain { get; set; }
        public Version MainPluginVersion { get; set; }
    }
}
