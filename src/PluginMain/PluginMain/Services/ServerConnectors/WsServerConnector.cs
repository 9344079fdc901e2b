using System;
using System.Threading.Tasks;
using Data.DTOs;
using PluginMain.Abstractions;

namespace PluginMain.Services.ServerConnectors
{
    /// <summary>
    /// Placeholder: the WebSocket connection to the monitoring service comes with the server mode.
    /// </summary>
    internal class WsServerConnector : IServerConnector
    {
        public event EventHandler Initialized;
        public event EventHandler UpdateRulesChanged;

        public Task GetPluginsRepoUrls() => Task.CompletedTask;
        public Task<UpdateRulesInfo> GetUpdateRules() => Task.FromResult<UpdateRulesInfo>(null);
        public Task GetUpdateSettings() => Task.CompletedTask;
        public Task<InstanceConfigurations> GetConfig() => Task.FromResult<InstanceConfigurations>(null);
        public Task<SetStartedInstanceResponse> SendStartedInstanceVersion(Version instanceVersion) => Task.FromResult<SetStartedInstanceResponse>(null);
        public Task SendInstanceDisposed() => Task.CompletedTask;
        public Task SendUpdatedConfig(InstanceConfigurations newConfig) => Task.CompletedTask;
    }
}
