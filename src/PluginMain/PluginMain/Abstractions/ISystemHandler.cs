using System.Collections.Generic;

namespace PluginMain.Abstractions
{
    public interface ISystemHandler
    {
        (string ComputerName, Dictionary<string, string> Info) GetSystemInfo();
        Dictionary<string, string> GetCurrentSystemInfo();
    }
}
