/*
 * Holds plugin-wide settings as static properties with built-in defaults. SetSkinPluginInfo copies
 * values from the main plugin options. CheckAndOverrideSettings then lets an optional
 * settings.json next to the assembly replace individual values; a blank or missing value keeps the
 * current one, except for two collections. ChangeUpdateSettings applies update preferences that
 * arrive at run time. Calling CheckAndOverrideSettings after SetSkinPluginInfo lets the file win
 * for the plugin name and monitoring domain; in the reverse order, the options overwrite them.
 */
using Data.DTOs;
using Data.Enums;
using Data.Helpers;
using PluginMain.Dtos;
using Resto.Front.Api;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace PluginMain.Helpers
{
    internal static class SettingsHelper
    {
        private const string SettingsFileName = "settings.json";

        /// <summary>
        /// Defaults to the folder of this assembly; settings.json is always looked for here before
        /// any override is applied.
        /// </summary>
        public static string LocalPath { get; private set; } = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        public static string CashServerPath { get; private set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "iiko/CashServer");
        public static Version MainPluginDllVersion { get; internal set; } = Assembly.GetExecutingAssembly().GetName().Version;
        public static int LicenseId { get; private set; }
        public static string PluginName { get; private set; }
        public static string FullPluginName { get; private set; }
        public static Version MainPluginVersion { get; private set; }
        public static string BrokerUrl { get; private set; } = "amqps://message-broker.example";
        public static string PluginRepoPathUrl { get; internal set; }
        public static string UpdaterRepoPathUrl { get; internal set; }
        public static string PartnersUrl { get; private set; } = "https://partners.iiko.ru/service.html";
        public static string MonitoringServiceDomain { get; internal set; }
        /// <summary>
        /// Computed on every read from MonitoringServiceDomain, so the derived URLs change once the
        /// domain is set, and they have an empty host while it is null.
        /// </summary>
        public static string MonitoringServiceUrl => $"https://{MonitoringServiceDomain}/";
        public static string CheckLicenseUrl => $"{MonitoringServiceUrl}api/v1/plugins/license/check";
        public static string WsUrl => $"wss://{MonitoringServiceDomain}/ws";
        /// <summary>
        /// Built from LocalPath during type initialization, so a later LocalPath override does not
        /// move this path.
        /// </summary>
        public static string UpdaterFileFullName { get; private set; } = $"{LocalPath}/Updater.exe";
        /// <summary>
        /// Read from the host when the type is first used, so the plugin context must already be
        /// available at that point.
        /// </summary>
        public static Guid TerminalId { get; } = PluginContext.Operations.GetHostTerminal().Id;
        public static List<string> Tag { get; private set; } = new();
        public static TimeSpan UpdatePeriodTime { get; private set; } = TimeSpan.FromHours(1);
        public static UpdaterType UpdaterType { get; private set; } = UpdaterType.Repo;
        public static UpdateType UpdateType { get; private set; } = UpdateType.WhenCafeSessionClosed;
        public static bool AllowPreview { get; private set; }
        public static bool UpdateAutomatically { get; private set; }
        public static Version VersionToUpdate { get; private set; }
        public static bool IsNeedReboot { get; private set; }
        public static bool IsNeedUpdateMainPlugin { get; internal set; }
        public static bool IsNeedUpdateInstance { get; internal set; }
        public static bool IsNeedForceUpdate { get; private set; }
        public static bool UpdateWhenCafeSassionClosed { get; private set; }
        public static DateTime? UpdateInTime { get; private set; }
        public static List<Guid> UsersAssotiations { get; internal set; }
        public static Dictionary<string, object> AdditionalInfo { get; private set; }

        public static void SetSkinPluginInfo(MainPluginOptions options)
        {
            LicenseId = options.LicenseId;
            FullPluginName = options.FullPluginName;
            PluginName = options.PluginName;
            MonitoringServiceDomain = options.MonitoringServiceDomain;
            MainPluginVersion = options.MainPluginVersion;
        }

        public static void CheckAndOverrideSettings()
        {
            var path = LocalPath + "/" + SettingsFileName;
            if (!File.Exists(path))
                return;
            
            var fileContent = File.ReadAllText(path);
            var settings = JsonSerializer.Deserialize<Settings>(fileContent, JsonHelper.JsonSerializerOptions);
            
            if (settings == null)
                return;
            
            // Text that is not an enum member name or number keeps the current updater type.
            UpdaterType = !string.IsNullOrWhiteSpace(settings.UpdaterType) && Enum.TryParse<UpdaterType>(settings.UpdaterType, out var updaterType) ? updaterType : UpdaterType;
            PluginName = !string.IsNullOrWhiteSpace(settings.MainPluginName) ? settings.MainPluginName : PluginName;
            LocalPath = !string.IsNullOrWhiteSpace(settings.LocalPath) ? settings.LocalPath : LocalPath;
            Tag = settings.Tag != null && settings.Tag.Any() ? settings.Tag : Tag;
            PluginRepoPathUrl = !string.IsNullOrWhiteSpace(settings.PluginPathUrl) ? settings.PluginPathUrl : PluginRepoPathUrl;
            UpdaterFileFullName = !string.IsNullOrWhiteSpace(settings.UpdaterFullName) ? settings.UpdaterFullName : UpdaterFileFullName;
            UpdaterRepoPathUrl = !string.IsNullOrWhiteSpace(settings.UpdaterPathUrl) ? settings.UpdaterPathUrl : UpdaterRepoPathUrl;
            // A valid TimeSpan string such as "02:30:00" gives two and a half hours; anything
            // unparsable keeps the one-hour default.
            UpdatePeriodTime = !string.IsNullOrWhiteSpace(settings.UpdatePeriodTime) ? TimeSpan.TryParse(settings.UpdatePeriodTime, out var timeSpan) ? timeSpan : UpdatePeriodTime : UpdatePeriodTime;
            AllowPreview = settings.AllowPreview ?? AllowPreview;
            IsNeedForceUpdate = settings.IsNeedForceUpdate ?? IsNeedForceUpdate;
            UpdateWhenCafeSassionClosed = settings.UpdateWhenCafeSassionClosed ?? UpdateWhenCafeSassionClosed;
            // DateTime.TryParse uses the current culture, so the accepted date formats depend on
            // the machine.
            UpdateInTime = !string.IsNullOrWhiteSpace(settings.UpdateInTime) ? DateTime.TryParse(settings.UpdateInTime, out var updateInTime) ? updateInTime : UpdateInTime : UpdateInTime;
            BrokerUrl = !string.IsNullOrWhiteSpace(settings.BrokerUrl) ? settings.BrokerUrl : BrokerUrl;
            // Unlike the other settings, a missing or empty dictionary clears this to null instead
            // of keeping the previous value.
            AdditionalInfo = settings.AdditionalInfo != null && settings.AdditionalInfo.Any() ? settings.AdditionalInfo : null;
            PartnersUrl = !string.IsNullOrWhiteSpace(settings.PartnersUrl) ? settings.PartnersUrl : PartnersUrl;
            // Also cleared to null when the file gives no associations.
            UsersAssotiations = settings.UsersAssotiations != null && settings.UsersAssotiations.Any() ? settings.UsersAssotiations : null;
            MonitoringServiceDomain = !string.IsNullOrWhiteSpace(settings.MonitoringServiceDomain) ? settings.MonitoringServiceDomain : MonitoringServiceDomain;
        }

        public static void ChangeIsNeedRebootProp()
        {
            // Toggles rather than sets, so two calls restore the previous state.
            IsNeedReboot = !IsNeedReboot;
        }

        public static void ChangeUpdateSettings(UpdateSettingsInfo updateSettingsInfo)
        {
            // These four values are assigned before the switch, so they are already changed if
            // DateTime.Parse throws below.
            UpdateType = updateSettingsInfo.UpdateType;
            AllowPreview = updateSettingsInfo.UsePreviewVersions;
            UpdateAutomatically = updateSettingsInfo.UpdateAutomatically;
            VersionToUpdate = updateSettingsInfo.Version;
            switch (updateSettingsInfo.UpdateType)
            {
                case UpdateType.WithoutSchedule:
                    UpdateWhenCafeSassionClosed = false;
                    IsNeedForceUpdate = true;
                    UpdateInTime = null;
                    break;
                case UpdateType.Daily:
                    UpdateWhenCafeSassionClosed = false;
                    IsNeedForceUpdate = false;
                    // The schedule string must parse as a date and time; a null or unparsable
                    // value throws here.
                    UpdateInTime = DateTime.Parse(updateSettingsInfo.Schedule);
                    break;
                case UpdateType.WhenCafeSessionClosed:
                    UpdateWhenCafeSassionClosed = true;
                    IsNeedForceUpdate = false;
                    UpdateInTime = null;
                    break;
                // Any other update type leaves the three schedule-related properties as they were.
                default:
                    break;
            }
        }
    }
}
