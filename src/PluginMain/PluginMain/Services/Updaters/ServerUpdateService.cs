/*
 * Implements the update service through a server connector: repository URLs, rules, the started
 * version and disposal are all handed to the connector. Connector events flip IsInitialized and,
 * on rule changes, refresh settings and run a check. Init hooks config requests from the plugin
 * instance. Reporting a started version subscribes to config changes from the instance, and
 * reporting disposal removes that subscription. ShouldTriggerUpdate combines the update source
 * with SettingsHelper flags.
 */
using Data.Abstractions;
using Data.DTOs;
using Data.Enums;
using Data.EventArguments;
using PluginMain.Abstractions;
using PluginMain.Helpers;
using System;
using System.Threading.Tasks;

namespace PluginMain.Services.Updaters
{
    internal class ServerUpdateService : AbstractUpdateService, IUpdateService
    {
        private readonly IServerConnector _serverConnector;
        /// <summary>
        /// Stays false until the connector raises Initialized.
        /// </summary>
        public bool IsInitialized { get; set; }
        public ServerUpdateService(IPluginLogger logger, IConsoleAppHandler consoleHandler, IServerConnector serverConnector) : base(logger, consoleHandler)
        {
            _serverConnector = serverConnector;
            _serverConnector.UpdateRulesChanged += UpdateRulesChanged;
            _serverConnector.Initialized += OnInitialized;
        }
        protected override void TryInitExtended()
        {
            _pluginInstanceHandler.OnNeedConfigInstance += OnNeedConfigInstance;
        }

        protected override Task<SetStartedInstanceResponse> SendStartedInstanceVersionAsync()
        {
            // Each call adds one handler; each SendInstanceDisposedAsync call removes one.
            _pluginInstanceHandler.OnConfigChangedFromInstance += OnConfigChangedFromInstance;
            return _serverConnector.SendStartedInstanceVersion(_pluginInstanceHandler.InstanceVersion);
        }

        protected async override Task SendInstanceDisposedAsync()
        {
            _pluginInstanceHandler.OnConfigChangedFromInstance -= OnConfigChangedFromInstance;
            await _serverConnector.SendInstanceDisposed();
        }

        protected override Task GetPluginsRepoUrls()
        {
            return _serverConnector.GetPluginsRepoUrls();
        }

        protected override Task<UpdateRulesInfo> GetUpdateRules()
        {
            return _serverConnector.GetUpdateRules();

        }

        private void OnInitialized(object sender, EventArgs e)
        {
            IsInitialized = true;
        }

        /// <summary>
        /// Settings are refreshed before the check so it sees the new rules. Because the handler is
        /// async void, exceptions are caught and logged here rather than left to escape.
        /// </summary>
        private async void UpdateRulesChanged(object sender, EventArgs e)
        {
            try
            {
                await _serverConnector.GetUpdateSettings();
                await CheckUpdates(UpdateSource.Timer);
            }
            catch (Exception ex)
            {
                _logger.Info($"{ex}");
            }
        }

        private void OnNeedConfigInstance(object sender, ConfigInstanceEventArgs e)
        {
            // The event expects e.Config to be set before the handler returns, so the async
            // GetConfig runs on the thread pool and is waited on.
            e.Config = Task.Run(_serverConnector.GetConfig).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Failures from sending the config are logged as errors, so they do not leave this async
        /// void handler.
        /// </summary>
        private async void OnConfigChangedFromInstance(object sender, InstanceConfigurations newConfig)
        {
            try
            {
                await _serverConnector.SendUpdatedConfig(newConfig);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        protected async override Task<bool> ShouldTriggerUpdate(UpdateSource source)
        {
            // Server source, a missing instance version or a forced update always pass this test.
            // Other sources pass only with their matching setting. For example, Instance with
            // UpdateAutomatically false fails it, and the method returns false.
            if ((source == UpdateSource.Instance && SettingsHelper.UpdateAutomatically) || MainPlugin.InstancePluginVersion is null || SettingsHelper.IsNeedForceUpdate
                    || (source == UpdateSource.CafeSessionClosed && SettingsHelper.UpdateWhenCafeSassionClosed)
                    || (source == UpdateSource.Time && SettingsHelper.UpdateInTime is not null) || source == UpdateSource.Server)
            {
                // If VersionToUpdate is 2.1 and the instance runs 2.0, this updates to 2.1
                // directly and the method returns false. If no target is set, it returns true.
                if (SettingsHelper.VersionToUpdate is not null && (MainPlugin.InstancePluginVersion is null || SettingsHelper.VersionToUpdate > MainPlugin.InstancePluginVersion))
                {
                    await UpdateToVersion(SettingsHelper.VersionToUpdate);
                }
                else
                {
                    return true;
                }
            }
            return false;
        }

    }
}
