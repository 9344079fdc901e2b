using System;
using System.Diagnostics;
using System.IO;
using Data.Enums;
using PluginMain.Helpers;
using Xunit;
using static PluginMain.Tests.MonitoringServiceFixture;
using static PluginMain.Tests.TestFront;

namespace PluginMain.Tests
{
    public class RepositoryModeTests : IClassFixture<MonitoringServiceFixture>
    {
        private readonly MonitoringServiceFixture _monitoringService;

        public RepositoryModeTests(MonitoringServiceFixture monitoringService)
        {
            _monitoringService = monitoringService;
        }

        [Fact]
        public void LicenceRefused_ShowsErrorAndShutsDownBeforeAnyInstance()
        {
            MainPlugin.InstancePluginVersion = null;

            StartPlugin().Dispose();

            Assert.Contains("licence check refused: PluginMain, crmId 12345", _monitoringService.Output);
            Assert.Equal(LicenseType.Unlicensed, MainPlugin.LicenseType);
            Assert.Equal(new[] { "[error] PluginMain: The plugin is not licensed for this terminal." }, Front.Messages);
            Assert.Equal("Unlicensed", Front.ShutdownReason);
            Assert.Null(MainPlugin.InstancePluginVersion);
        }

        [Fact]
        public void DealerName_IsReadFromPartnersPage()
        {
            StartPlugin().Dispose();

            Assert.Equal("Demo dealer", IikoHelper.DealerName);
        }

        [Fact]
        public void Gcs_BootstrapsNewestAllowedUpdater_StartsNewestAllowedInstance_ReportsItsVersion()
        {
            File.Delete(SettingsHelper.UpdaterFileFullName);
            var (updater, handler) = StartBehindLicenceCheck(LicenseType.Gcs);
            try
            {
                Assert.Equal("1.0.0.0", FileVersionInfo.GetVersionInfo(SettingsHelper.UpdaterFileFullName).FileVersion);
                Assert.Equal(new Version(1, 0, 0, 0), MainPlugin.InstancePluginVersion);
                Assert.Contains("Example instance 1.0.0.0 started", PluginLog());
                Assert.Contains("[3.0.0.0] support SDK version V8 but current version 'v9'", PluginLog());
                Assert.Contains("[2.0.0.0] deprecated", PluginLog());
                WaitFor(() => _monitoringService.Output.Contains($"started version: {MainPlugin.PluginId} 1.0.0.0"));
            }
            finally
            {
                Stop(updater, handler);
            }
        }
    }
}
