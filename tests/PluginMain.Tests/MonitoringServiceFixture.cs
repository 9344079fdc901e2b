using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Data.Enums;
using PluginMain.Abstractions;
using PluginMain.Helpers;
using Xunit;
using static PluginMain.Tests.TestFront;

namespace PluginMain.Tests
{
    /// <summary>
    /// Runs the monitoring service stand-in (stubs/MonitoringService/run.sh) for a test class and keeps what it writes.
    /// </summary>
    public sealed class MonitoringServiceFixture : IDisposable
    {
        private readonly Process _process;
        private readonly StringBuilder _output = new StringBuilder();

        public MonitoringServiceFixture()
        {
            var root = PluginFolder;
            while (!File.Exists(Path.Combine(root, "PluginMain.slnx")))
            {
                root = Path.GetDirectoryName(root);
            }
            DataFolder = Path.Combine(root, "out", "MonitoringData");
            _process = Process.Start(new ProcessStartInfo("bash", $"\"{root}/stubs/MonitoringService/run.sh\"") { UseShellExecute = false, RedirectStandardOutput = true });
            _process.OutputDataReceived += (sender, e) =>
            {
                lock (_output)
                {
                    _output.AppendLine(e.Data);
                }
            };
            _process.BeginOutputReadLine();
            WaitFor(() => Output.Contains("monitoring service ready"));
        }

        public string DataFolder { get; }

        public string Output
        {
            get
            {
                lock (_output)
                {
                    return _output.ToString();
                }
            }
        }

        public static void WaitFor(Func<bool> condition)
        {
            var until = DateTime.Now.AddSeconds(30);
            while (!condition())
            {
                if (DateTime.Now > until)
                {
                    throw new TimeoutException();
                }
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Starts the plugin as the front does (the stand-in refuses the licence), then goes on behind the licence check
        /// as MainPlugin does after it, with the services of the licence type given. The stand-in answers the started
        /// version with "Unlicensed", so the plugin asks for a restart: that request is waited for and taken back.
        /// </summary>
        public static (IUpdateService Updater, IPluginInstanceHandler Handler) StartBehindLicenceCheck(LicenseType licenseType)
        {
            StartPlugin().Dispose();
            DependencyInjectionHelper.ReInitialize(licenseType);
            MainPlugin.LicenseType = licenseType;
            var updater = DependencyInjectionHelper.GetService<IUpdateService>();
            WaitFor(() => updater.IsInitialized);
            Assert.True(updater.TryInit().GetAwaiter().GetResult());
            var handler = DependencyInjectionHelper.GetService<IPluginInstanceHandler>();
            handler.GetMaxVersionInstanceInfo();
            updater.CheckUpdates(UpdateSource.Startup).GetAwaiter().GetResult();
            handler.TryStartInstance();
            WaitFor(() => SettingsHelper.IsNeedReboot);
            SettingsHelper.ChangeIsNeedRebootProp();
            return (updater, handler);
        }

        /// <summary>
        /// Disposes what StartBehindLicenceCheck started and takes back the update flags it left.
        /// </summary>
        public static void Stop(IUpdateService updater, IPluginInstanceHandler handler)
        {
            handler.Dispose();
            updater.Dispose();
            if (SettingsHelper.IsNeedReboot)
            {
                SettingsHelper.ChangeIsNeedRebootProp();
            }
            SettingsHelper.IsNeedUpdateInstance = false;
            SettingsHelper.IsNeedUpdateMainPlugin = false;
        }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
        }
    }
}
