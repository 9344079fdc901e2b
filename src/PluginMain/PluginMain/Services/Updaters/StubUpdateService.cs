using System;
using System.Threading.Tasks;
using Data.Enums;
using PluginMain.Abstractions;
using PluginMain.Dtos;

namespace PluginMain.Services.Updaters
{
    /// <summary>
    /// The update service of the Free licence: initialized at once, no updates, every local instance allowed.
    /// </summary>
    internal class StubUpdateService : IUpdateService
    {
        public bool IsInitialized => true;

        public Task<bool> TryInit()
        {
            return Task.FromResult(true);
        }

        public Task CheckUpdates(UpdateSource source = UpdateSource.Timer)
        {
            return Task.CompletedTask;
        }

        public void StartUpdateMainPlugin(bool restartAfterUpdate = false)
        {
        }

        public bool IsSupportCurrentSDK(Version instancePluginVersion)
        {
            return true;
        }

        public bool IsDeprecated(Version instancePluginVersion)
        {
            return false;
        }

        public Task UpdateToVersion(ForceUpdateRequestDto forceUpdateRequest)
        {
            return Task.CompletedTask;
        }

        public void Dispose()
        {
        }
    }
}
