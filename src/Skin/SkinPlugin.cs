using System;
using Data.DTOs;
using PluginMain;
using Resto.Front.Api;

namespace Skin
{
    /// <summary>
    /// The front plugin that iikoFront loads: it starts the main plugin with its options.
    /// </summary>
    public sealed class SkinPlugin : IFrontPlugin
    {
        private readonly MainPlugin _mainPlugin;

        public SkinPlugin()
        {
            _mainPlugin = new MainPlugin(new MainPluginOptions
            {
                LicenseId = 1,
                FullPluginName = "Resto.Front.Api.PluginMain",
                PluginName = "PluginMain",
                MonitoringServiceDomain = "monitoring.example",
                MainPluginVersion = typeof(SkinPlugin).Assembly.GetName().Version
            });
        }

        public void Dispose()
        {
            _mainPlugin.Dispose();
        }
    }
}
