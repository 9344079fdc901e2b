using System;
using System.Threading.Tasks;
using Data.Enums;
using PluginMain.Dtos;

namespace PluginMain.Abstractions
{
    public interface IUpdateService : IDisposable
    {
        bool IsInitialized { get; }
        Task<bool> TryInit();
        Task CheckUpdates(UpdateSource source = UpdateSource.Timer);
        void StartUpdateMainPlugin(bool restartAfterUpdate = false);
        bool IsSupportCurrentSDK(Version instancePluginVersion);
        bool IsDeprecated(Version instancePluginVersion);
        Task UpdateToVersion(ForceUpdateRequestDto forceUpdateRequest);
    }
}
