using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Data.DTOs;
using Data.Enums;
using PluginMain.Abstractions;
using PluginMain.Helpers;
using Xunit;
using static PluginMain.Tests.MonitoringServiceFixture;
using static PluginMain.Tests.TestFront;

namespace PluginMain.Tests
{
    public class ServerModeTests : IClassFixture<MonitoringServiceFixture>, IDisposable
    {
        private const string Upload = "https://localhost:5443/upload";
        private static readonly HttpClient Http = new HttpClient();
        private readonly MonitoringServiceFixture _monitoringService;
        private readonly IUpdateService _updater;
        private readonly IPluginInstanceHandler _handler;

        public ServerModeTests(MonitoringServiceFixture monitoringService)
        {
            _monitoringService = monitoringService;
            (_updater, _handler) = StartBehindLicenceCheck(LicenseType.ScsWs);
        }

        /// <summary>
        /// What the server's operator does: a command to the connected plugin, through the stand-in; returns the plugin's reply.
        /// </summary>
        private static JsonNode Command(string method, object data = null)
        {
            var body = new StringContent(JsonSerializer.Serialize(new { Method = method, Data = data }), Encoding.UTF8, "application/json");
            return JsonNode.Parse(Http.PostAsync("https://localhost:5443/ws/send", body).Result.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void Start_GivesServerConfigToInstance_InstanceChangesReachServer()
        {
            Assert.Contains("Example instance configuration: [Greeting, Hello from the server]", PluginLog());

            _handler.ButtonPressed("Example: change config", (null, null));

            WaitFor(() => _monitoringService.Output.Contains("plugin request: UpdatedConfig {\"Values\":{\"Greeting\":\"Hello from the server\",\"ChangedAt\""));
        }

        [Fact]
        public void ConnectionDrop_FailsWaitingRequest_InstanceConfigChangeFailureIsLogged()
        {
            var connector = DependencyInjectionHelper.GetService<IServerConnector>();
            var requests = (ConcurrentDictionary<string, TaskCompletionSource<JsonNode>>)connector.GetType().GetField("_requests", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(connector);
            var waiting = new TaskCompletionSource<JsonNode>();
            requests["waiting"] = waiting;
            var socket = connector.GetType().GetField("_socket", BindingFlags.NonPublic | BindingFlags.Instance);

            ((ClientWebSocket)socket.GetValue(connector)).Abort();
            socket.SetValue(connector, new ClientWebSocket());
            _handler.ButtonPressed("Example: change config", (null, null));
            _handler.BeforeReboot("ConnectionDrop");

            Assert.Throws<AggregateException>(() => waiting.Task.Wait(TimeSpan.FromSeconds(30)));
            WaitFor(() => PluginLog().Contains("at PluginMain.Services.Updaters.ServerUpdateService.OnConfigChangedFromInstance"));
            WaitFor(() => PluginLog().Contains("at PluginMain.Services.Updaters.AbstractUpdateService.OnInstanceDisposedAsync"));
        }

        [Fact]
        public void ConfigPushedByServer_ReachesInstance()
        {
            Assert.Equal("true", Command("UpdateConfig", new { Values = new { Greeting = "pushed" } }).ToJsonString());
            Assert.Contains("Example instance configuration: [Greeting, pushed]", PluginLog());
        }

        [Fact]
        public void RulesChanged_WithVersionInUpdateSettings_UpdatesInstanceToIt()
        {
            var settingsPath = Path.Combine(_monitoringService.DataFolder, "update-settings.json");
            var settings = File.ReadAllText(settingsPath);
            var instanceFolder = Path.Combine(PluginFolder, "Instance_1.1.0.0");
            try
            {
                File.WriteAllText(settingsPath, "{ \"UpdateType\": \"WithoutSchedule\", \"Version\": \"1.1.0.0\" }");

                Assert.Equal("true", Command("UpdateRulesChanged").ToJsonString());

                WaitFor(() => SettingsHelper.IsNeedReboot);
                Assert.True(File.Exists(Path.Combine(instanceFolder, "Instance_1.1.0.0.dll")));
                Assert.Contains("Instance 1.1.0.0 downloaded", PluginLog());
            }
            finally
            {
                File.WriteAllText(settingsPath, settings);
                SettingsHelper.ChangeUpdateSettings(new UpdateSettingsInfo { UpdateType = UpdateType.WhenCafeSessionClosed });
                Directory.Delete(instanceFolder, true);
            }
        }

        [Fact]
        public void ForceUpdate_OfMainPluginRunsUpdater_OfUpdaterReplacesIt()
        {
            Assert.Equal("true", Command("ForceUpdate", new { component = "MainPlugin", version = "1.1.0.0" }).ToJsonString());
            Assert.Contains("PluginMain updated to 1.1.0.0, restart the front to load it", PluginLog());
            Assert.False(File.Exists(Path.Combine(PluginFolder, "PluginMain_1_1_0_0.zip")));

            File.Delete(SettingsHelper.UpdaterFileFullName);
            Assert.Equal("true", Command("ForceUpdate", new { component = "Updater", version = "1.0.0.0" }).ToJsonString());
            Assert.True(File.Exists(SettingsHelper.UpdaterFileFullName));
        }

        [Fact]
        public void FileCommands_ListSendDownloadDelete()
        {
            var listing = Command("GetDirectoryInfo", new { path = "pluginPath", source = "plugin" });
            Assert.Equal("pluginPath", (string)listing["path"]);
            Assert.Contains(listing["items"].AsArray(), x => (string)x["name"] == "PluginMain.dll" && (string)x["type"] == "FILE" && !(bool)x["readonly"]);
            Assert.Contains(listing["items"].AsArray(), x => (string)x["name"] == "Instance_1.0.0.0" && (string)x["type"] == "FOLDER");

            Assert.Equal("true", Command("SendFiles", new { url = Upload, files = new[] { "pluginPath/settings.json", "pluginPath/Data.dll" } }).ToJsonString());
            Assert.Equal("true", Command("SendFolder", new { url = Upload, path = "pluginPath/Instance_1.0.0.0" }).ToJsonString());
            Assert.Contains("upload: Files_", _monitoringService.Output);
            Assert.Contains("upload: Instance_1.0.0.0.zip", _monitoringService.Output);

            var downloads = Path.Combine(DataFolder, "downloads");
            Assert.Equal("true", Command("DownloadFile", new { url = "https://localhost:5443/repo/plugin/Instance_1_1_0_0.zip", path = downloads, extract = true }).ToJsonString());
            Assert.True(File.Exists(Path.Combine(downloads, "Instance_1.1.0.0.dll")));

            Assert.Equal("true", Command("DeletePath", new { path = downloads }).ToJsonString());
            Assert.False(Directory.Exists(downloads));
        }

        [Fact]
        public void FileCommands_MissingFolderAndEmptyFolder_AreRefused()
        {
            var empty = Directory.CreateDirectory(Path.Combine(PluginFolder, "empty")).FullName;

            Assert.Equal("Directory not available", (string)Command("GetDirectoryInfo", new { path = "pluginPath/missing", source = "plugin" })["Error"]);
            Assert.Equal("false", Command("SendFolder", new { url = Upload, path = "pluginPath/empty" }).ToJsonString());
            Assert.Equal("File or directory not available", (string)Command("SendFolder", new { url = Upload, path = "pluginPath/missing" })["Error"]);

            var escapingZip = Path.Combine(_monitoringService.DataFolder, "repo", "plugin", "Escaping.zip");
            using (var archive = ZipFile.Open(escapingZip, ZipArchiveMode.Create))
            {
                archive.CreateEntry("../escaped.txt");
            }
            Command("DownloadFile", new { url = "https://localhost:5443/repo/plugin/Escaping.zip", path = Path.Combine(DataFolder, "escaping"), extract = true });
            File.Delete(escapingZip);
            Assert.False(File.Exists(Path.Combine(DataFolder, "escaped.txt")));
        }

        [Fact]
        public void CurrentSystemInfo_IsSentOnRequest()
        {
            var info = Command("GetCurrentSystemInfo").AsObject();

            Assert.Contains("CpuUsage", info.Select(x => x.Key));
            Assert.Contains("RamUsage", info.Select(x => x.Key));
        }

        public void Dispose()
        {
            Stop(_updater, _handler);
        }
    }
}
