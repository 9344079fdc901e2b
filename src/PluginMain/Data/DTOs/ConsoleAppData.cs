using System;
using System.Collections.Generic;
using System.Globalization;
using Data.Abstractions;

namespace Data.DTOs
{
    public class ConsoleAppDataCheckUpdateRequest : IConsoleAppMessageData
    {
        public CultureInfo Culture { get; set; }
        public bool AllowPreview { get; set; }
        public string CurrentSdkVersion { get; set; }
        public Version IikoFrontVersion { get; set; }
        public Version InstancePluginVersion { get; set; }
        public string LocalPath { get; set; }
        public Version MainPluginVersion { get; set; }
        public string UpdaterPathUrl { get; set; }
        public Version UpdaterPluginVersion { get; set; }
        public string PluginName { get; set; }
        public string PluginPathUrl { get; set; }
        public List<string> SupportedSdkVersions { get; set; }
        public Guid TerminalId { get; set; }
        public List<string> Tag { get; set; }
    }

    public class ConsoleAppDataUpdateMainRequest : IConsoleAppMessageData
    {
        public CultureInfo Culture { get; set; }
        public int FrontProcessId { get; set; }
        public string LocalPath { get; set; }
        public string PluginName { get; set; }
        public bool RestartAfterUpdate { get; set; }
    }

    public class ConsoleAppDataForceUpdateRequest : IConsoleAppMessageData
    {
        public CultureInfo Culture { get; set; }
        public string LocalPath { get; set; }
        public bool RestartAfterUpdate { get; set; }
        public Version Version { get; set; }
        public Version InstancePluginVersion { get; set; }
        public Version MainPluginVersion { get; set; }
        public Version UpdaterPluginVersion { get; set; }
        public bool AllowPreview { get; set; }
        public string PluginPathUrl { get; set; }
        public string UpdaterPathUrl { get; set; }
        public string PluginName { get; set; }
        public int FrontProcessId { get; set; }
    }

    public class ConsoleAppDataSuccesResponse : IConsoleAppMessageData
    {
        public bool Success { get; set; }
    }

    public class ConsoleAppDataCheckUpdateResponse : ConsoleAppDataSuccesResponse
    {
        public bool IsNeedUpdateUpdater { get; set; }
        public bool IsNeedUpdateMainPlugin { get; set; }
        public bool IsNeedUpdateInstance { get; set; }
    }
}
