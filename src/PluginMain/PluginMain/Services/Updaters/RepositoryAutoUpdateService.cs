/*
 * Implements the update service against a monitoring service over HTTP: repository download URLs,
 * update rules and the started-instance version report each go out as a GET request built from the
 * monitoring URL and the plugin id. IsInitialized starts as true, so this variant needs no
 * handshake before use. ShouldTriggerUpdate approves every source, disposal reporting does
 * nothing, and the extra init step only starts a periodic timer that feeds UpdateTimerEvent.
 */
using Data.Abstractions;
using Data.DTOs;
using Data.Enums;
using PluginMain.Abstractions;
using PluginMain.Helpers;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PluginMain.Services.Updaters
{
    internal class RepositoryAutoUpdateService : AbstractUpdateService, IUpdateService
    {
        public bool IsInitialized { get; set; } = true;
        public RepositoryAutoUpdateService(IPluginLogger logger, IConsoleAppHandler consoleHandler) : base(logger, consoleHandler) { }
        protected async override Task GetPluginsRepoUrls()
        {
            // Each call gets its own scoped client, which is disposed when the using block ends.
            using (var externalServiceClient = DependencyInjectionHelper.GetScopedService<IExternalServiceClient>())
            {
                var response = await externalServiceClient.Get<PluginsRepoUrlsInfo>($"{SettingsHelper.MonitoringServiceUrl}api/v1/plugins/{MainPlugin.PluginId}/repo/get");
                // The response overwrites both download URLs held in SettingsHelper.
                SettingsHelper.PluginRepoPathUrl = response.DownloadPluginUrl;
                SettingsHelper.UpdaterRepoPathUrl = response.DownloadUpdaterUrl;
            }
        }

        protected async override Task<UpdateRulesInfo> GetUpdateRules()
        {
            using (var externalServiceClient = DependencyInjectionHelper.GetScopedService<IExternalServiceClient>())
            {
                var response = await externalServiceClient.Get<List<PluginUpdateRuleInfo>>($"{SettingsHelper.MonitoringServiceUrl}api/v1/plugins/{MainPlugin.PluginId}/rules/get");
                // A null response gives null rules rather than an empty rule set.
                return response is null ? null : new UpdateRulesInfo(response);
            }
        }

        protected async override Task<bool> ShouldTriggerUpdate(UpdateSource source)
        {
            return true;
        }

        protected async override Task<SetStartedInstanceResponse> SendStartedInstanceVersionAsync()
        {
            using (var externalServiceClient = DependencyInjectionHelper.GetScopedService<IExternalServiceClient>())
            {
                // The instance version is passed as the last path segment of the GET request.
                return await externalServiceClient.Get<SetStartedInstanceResponse>($"{SettingsHelper.MonitoringServiceUrl}api/v1/plugins/{MainPlugin.PluginId}/version/set/{_pluginInstanceHandler.InstanceVersion}");
            }
        }

        protected async override Task SendInstanceDisposedAsync()
        {
        }

        protected override void TryInitExtended()
        {
            // The first tick comes one UpdatePeriodTime after creation, then one every period,
            // with "CheckSettings" passed as the timer state.
            _checkUpdateTimer = new Timer(UpdateTimerEvent, "CheckSettings", SettingsHelper.UpdatePeriodTime, SettingsHelper.UpdatePeriodTime);
        }
    }
}
