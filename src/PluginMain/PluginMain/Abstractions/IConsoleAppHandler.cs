using Data.Abstractions;
using Data.Enums;

namespace PluginMain.Abstractions
{
    public interface IConsoleAppHandler
    {
        V? LaunchConsoleAppUpdater<V>(ConsoleAppMethod method, IConsoleAppMessageData data) where V : IConsoleAppMessageData;
    }
}
