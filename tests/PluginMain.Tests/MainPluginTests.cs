using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Data.Enums;
using PluginMain.Helpers;
using Xunit;
using static PluginMain.Tests.TestFront;

namespace PluginMain.Tests
{
    public class MainPluginTests
    {
        [Fact]
        public void Start_WithoutMonitoringService_FallsBackToFreeAndStartsNewestInstance()
        {
            using (StartPlugin())
            {
                Assert.Equal(LicenseType.Free, MainPlugin.LicenseType);
                Assert.Equal(new Version(3, 0, 0, 0), MainPlugin.InstancePluginVersion);
                Assert.Contains("[notification] PluginMain: PluginMain started!", Front.Messages);
                Assert.Contains("Example instance 3.0.0.0 started", PluginLog());
            }
        }

        [Fact]
        public void Menu_ShowsOwnEntriesAndInstanceButtons_InstanceButtonAnswers()
        {
            using (StartPlugin())
            {
                var popups = Press("PluginMain", 3);

                Assert.Equal("PluginMain: Restart, Check updates, Update settings, Example: hello, Example: change config", popups[0]);
                Assert.Equal("Example instance: Hello from the example instance 3.0.0.0", popups[1]);
            }
        }

        [Fact]
        public void Menu_Restart_RebootsThroughTimerAfterInstanceBeforeReboot()
        {
            using (var skin = StartPlugin())
            {
                Assert.Equal("Restart: Success", Press("PluginMain", 0)[1]);
                Assert.True(SettingsHelper.IsNeedReboot);

                var timerEvent = typeof(MainPlugin).GetMethod("TimerEvent", BindingFlags.NonPublic | BindingFlags.Instance);
                var exception = Assert.Throws<TargetInvocationException>(() => timerEvent.Invoke(MainPluginOf(skin), new object[] { null }));

                Assert.Equal("REBOOT!", exception.InnerException.Message);
                Assert.False(SettingsHelper.IsNeedReboot);
                Assert.Contains("Example instance 3.0.0.0: BeforeReboot(TimerEvent)", PluginLog());
                Assert.Empty(Front.Buttons);
            }
        }

        [Fact]
        public void Restart_WithoutInstanceHandler_StillDisposesAndReboots()
        {
            using (var skin = StartPlugin())
            {
                typeof(MainPlugin).GetField("_pluginInstanceHandler", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(MainPluginOf(skin), null);
                Press("PluginMain", 0);

                var timerEvent = typeof(MainPlugin).GetMethod("TimerEvent", BindingFlags.NonPublic | BindingFlags.Instance);
                var exception = Assert.Throws<TargetInvocationException>(() => timerEvent.Invoke(MainPluginOf(skin), new object[] { null }));

                Assert.Equal("REBOOT!", exception.InnerException.Message);
                Assert.Empty(Front.Buttons);
            }
        }

        [Fact]
        public void Menu_CheckUpdates_AnswersSuccess()
        {
            using (StartPlugin())
            {
                Assert.Equal("Check updates: Success", Press("PluginMain", 1)[1]);
            }
        }

        [Fact]
        public void Menu_UpdateSettings_ReadsSettingsJsonAgain_EntriesGivenOverride()
        {
            var settingsPath = Path.Combine(PluginFolder, "settings.json");
            var shipped = File.ReadAllText(settingsPath);
            using (StartPlugin())
            {
                Assert.Equal("localhost:5443", SettingsHelper.MonitoringServiceDomain);
                try
                {
                    File.WriteAllText(settingsPath, "{ \"UpdatePeriodTime\": \"00:10:00\", \"MonitoringServiceDomain\": \"\", \"Tag\": [\"hall\"] }");

                    Assert.Equal("Update settings: Success", Press("PluginMain", 2)[1]);
                }
                finally
                {
                    File.WriteAllText(settingsPath, shipped);
                }
                Assert.Equal(TimeSpan.FromMinutes(10), SettingsHelper.UpdatePeriodTime);
                Assert.Equal(new[] { "hall" }, SettingsHelper.Tag);
                Assert.Equal("localhost:5443", SettingsHelper.MonitoringServiceDomain);
            }
        }

        [Fact]
        public void Dispose_TellsInstanceAndRemovesButtons()
        {
            StartPlugin().Dispose();

            Assert.Contains("Example instance 3.0.0.0: BeforeReboot(Dispose)", PluginLog());
            Assert.Empty(Front.Buttons);
        }

        [Fact]
        public void FrontProperties_AreReadFromTheFilesTheFrontWrites()
        {
            using (StartPlugin())
            {
                Assert.Matches(@"^\$1\.0\$\w{40}$", IikoHelper.Hwid);
                Assert.Equal(System.Diagnostics.Process.GetCurrentProcess().Id, IikoHelper.FrontProcessId);
                Assert.Equal("v9", IikoHelper.CurrentSdkVersion);
                Assert.Equal("http://localhost:8080/", IikoHelper.IikoServerUrl);

                var cashServerLog = Path.Combine(DataFolder, "Logs", "cash-server.log");
                var lines = File.ReadAllLines(cashServerLog).ToList();
                lines.InsertRange(0, Enumerable.Repeat("2026-01-01T00:00:00 [INFO] Plugin host started: ParentProcessId=1", 40));
                lines.AddRange(Enumerable.Repeat("2026-01-01T00:00:00 [INFO] Order saved", 40));
                File.WriteAllLines(cashServerLog, lines);
                typeof(IikoHelper).GetField("_hwid", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
                typeof(IikoHelper).GetField("_frontProcessId", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0);

                IikoHelper.SetProps().Wait();

                Assert.Matches(@"^\$1\.0\$\w{40}$", IikoHelper.Hwid);
                Assert.Equal(System.Diagnostics.Process.GetCurrentProcess().Id, IikoHelper.FrontProcessId);
            }
        }
    }
}
