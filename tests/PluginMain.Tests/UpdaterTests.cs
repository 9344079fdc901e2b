using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using Data.Enums;
using PluginMain.Helpers;
using PluginMain.Services.Updaters;
using Xunit;
using static PluginMain.Tests.MonitoringServiceFixture;
using static PluginMain.Tests.TestFront;

namespace PluginMain.Tests
{
    public class UpdaterTests : IClassFixture<MonitoringServiceFixture>
    {
        private const string ForceUpdate = "PluginMain: Force update";

        private static string MakeZip(string name, string entry)
        {
            var path = Path.Combine(PluginFolder, name);
            File.Delete(Path.Combine(PluginFolder, entry));
            using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                using var writer = new StreamWriter(archive.CreateEntry(entry).Open());
                writer.Write(name);
            }
            return path;
        }

        [Fact]
        public void CheckUpdates_UpdatesUpdater_ThenOffersMainPluginUpdate_ThenInstanceUpdate()
        {
            var updaterZip = MakeZip("Updater_2_0_0_0.zip", "updater-update.txt");
            var mainPluginZip = MakeZip("PluginMain_1_1_0_0.zip", "main-plugin-update.txt");
            var (updater, handler) = StartBehindLicenceCheck(LicenseType.Gcs);
            try
            {
                Assert.Contains("Checking updates in", PluginLog());
                Assert.Contains("[notification] PluginMain: Updates waiting: Updater yes, main plugin yes, instance yes", Front.Messages);
                Assert.False(File.Exists(updaterZip));
                Assert.True(File.Exists(Path.Combine(PluginFolder, "updater-update.txt")));
                Assert.True(SettingsHelper.IsNeedUpdateMainPlugin);

                Press(ForceUpdate);

                Assert.False(File.Exists(mainPluginZip));
                Assert.True(File.Exists(Path.Combine(PluginFolder, "main-plugin-update.txt")));
                Assert.False(SettingsHelper.IsNeedUpdateMainPlugin);
                Assert.Contains("[notification] PluginMain: PluginMain updated to 1.1.0.0, restart the front to load it", Front.Messages);

                updater.CheckUpdates(UpdateSource.Manual).Wait();
                Assert.True(SettingsHelper.IsNeedUpdateInstance);

                Assert.Equal(new[] { "Restart: Success" }, Press(ForceUpdate));
                Assert.True(SettingsHelper.IsNeedReboot);
            }
            finally
            {
                Stop(updater, handler);
            }
        }

        [Fact]
        public void UpdaterMessages_ReachTheFrontByKind()
        {
            var (updater, handler) = StartBehindLicenceCheck(LicenseType.Gcs);
            try
            {
                updater.StartUpdateMainPlugin();
                ((AbstractUpdateService)updater).UpdateToVersion(new Version(9, 0, 0, 0)).Wait();

                Assert.Contains("[warning] PluginMain: No PluginMain update is waiting", Front.Messages);
                Assert.Contains("[error] PluginMain: Instance 9.0.0.0 could not be downloaded", Front.Messages);
                Assert.True(SettingsHelper.IsNeedReboot);
            }
            finally
            {
                Stop(updater, handler);
            }
        }

        [Fact]
        public void CafeSessionClosedTimer_WithMainPluginUpdateWaiting_RunsTheUpdate()
        {
            var (updater, handler) = StartBehindLicenceCheck(LicenseType.Gcs);
            var mainPluginZip = MakeZip("PluginMain_1_3_0_0.zip", "main-plugin-update.txt");
            try
            {
                Front.AllCafeSessionsClosed = true;

                typeof(AbstractUpdateService).GetMethod("UpdateTimerEvent", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { "CafeSessionClosed" });

                WaitFor(() => Front.Messages.Contains("[notification] PluginMain: PluginMain updated to 1.3.0.0, restart the front to load it"));
                Assert.False(File.Exists(mainPluginZip));
            }
            finally
            {
                Front.AllCafeSessionsClosed = false;
                Stop(updater, handler);
            }
        }

        [Fact]
        public void CafeSessionClosing_Again_ReplacesTheWaitingTimer()
        {
            var (updater, handler) = StartBehindLicenceCheck(LicenseType.Gcs);
            var timerField = typeof(AbstractUpdateService).GetField("_cafeSessionCloseUpdateTimer", BindingFlags.NonPublic | BindingFlags.Instance);
            try
            {
                Front.CloseCafeSession();
                var first = (Timer)timerField.GetValue(updater);
                Front.CloseCafeSession();

                Assert.NotSame(first, timerField.GetValue(updater));
                Assert.Throws<ObjectDisposedException>(() => first.Change(Timeout.Infinite, Timeout.Infinite));
            }
            finally
            {
                Front.AllCafeSessionsClosed = false;
                Stop(updater, handler);
            }
        }

        [Fact]
        public void Dispose_WithMainPluginUpdatePending_RunsTheUpdate()
        {
            var (updater, handler) = StartBehindLicenceCheck(LicenseType.Gcs);
            var skin = StartPlugin();
            typeof(MainPlugin).GetField("_updater", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(MainPluginOf(skin), updater);
            var mainPluginZip = MakeZip("PluginMain_1_2_0_0.zip", "main-plugin-update.txt");
            SettingsHelper.IsNeedUpdateMainPlugin = true;

            skin.Dispose();

            Assert.Contains("Dispose plugin - main plugin update started.", PluginLog());
            Assert.False(File.Exists(mainPluginZip));
            Assert.False(SettingsHelper.IsNeedUpdateMainPlugin);
            Stop(updater, handler);
        }
    }
}
