using System;
using System.Threading.Tasks;
using Data.DTOs;

namespace PluginMain.Abstractions
{
    public interface IServerConnector
    {
        event EventHandler Initialized;
        event EventHandler UpdateRulesChanged;

        Task GetPluginsRepoUrls();
        Task<UpdateRulesInfo> GetUpdateRules();
        Task GetUpdateSettings();
        Task<InstanceConfigurations> GetConfig();
        Task<SetStartedInstanceResponse> SendStartedInstanceVersion(Version instanceVersion);
        Task SendInstanceDisposed();
        Task SendUpdatedConfig(InstanceConfigurations newConfig);
    }
}
