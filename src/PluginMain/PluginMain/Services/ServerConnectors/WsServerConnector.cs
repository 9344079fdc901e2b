using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Data.DTOs;
using Data.Helpers;
using PluginMain.Abstractions;
using PluginMain.Dtos;
using PluginMain.Helpers;

namespace PluginMain.Services.ServerConnectors
{
    /// <summary>
    /// The WebSocket connection to the monitoring service: the plugin's requests and the server's commands,
    /// one message form both ways (Id, Method, Data), replies carrying the request's Id.
    /// </summary>
    internal class WsServerConnector : IServerConnector
    {
        private readonly IPluginLogger _logger;
        private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonNode>> _requests = new ConcurrentDictionary<string, TaskCompletionSource<JsonNode>>();
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        private ClientWebSocket _socket;
        private EventHandler _initialized;

        public WsServerConnector(IPluginLogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Raised once connected; the connection starts with the first subscriber, so that none misses it.
        /// </summary>
        public event EventHandler Initialized
        {
            add
            {
                var first = _initialized is null;
                _initialized += value;
                if (first)
                {
                    Task.Run(ConnectAsync);
                }
            }
            remove
            {
                _initialized -= value;
            }
        }

        public event EventHandler UpdateRulesChanged;

        public async Task GetPluginsRepoUrls()
        {
            var response = await RequestAsync<PluginsRepoUrlsInfo>("GetRepoUrls");
            SettingsHelper.PluginRepoPathUrl = response.DownloadPluginUrl;
            SettingsHelper.UpdaterRepoPathUrl = response.DownloadUpdaterUrl;
        }

        public async Task<UpdateRulesInfo> GetUpdateRules()
        {
            var response = await RequestAsync<List<PluginUpdateRuleInfo>>("GetUpdateRules");
            return response is null ? null : new UpdateRulesInfo(response);
        }

        public async Task GetUpdateSettings()
        {
            SettingsHelper.ChangeUpdateSettings(await RequestAsync<UpdateSettingsInfo>("GetUpdateSettings"));
        }

        public Task<InstanceConfigurations> GetConfig()
        {
            return RequestAsync<InstanceConfigurations>("GetConfig");
        }

        public Task<SetStartedInstanceResponse> SendStartedInstanceVersion(Version instanceVersion)
        {
            return RequestAsync<SetStartedInstanceResponse>("SetStartedVersion", new { Version = instanceVersion });
        }

        public Task SendInstanceDisposed()
        {
            return RequestAsync<JsonNode>("InstanceDisposed");
        }

        public Task SendUpdatedConfig(InstanceConfigurations newConfig)
        {
            return RequestAsync<JsonNode>("UpdatedConfig", newConfig);
        }

        private async Task ConnectAsync()
        {
            while (true)
            {
                try
                {
                    _socket = new ClientWebSocket();
                    await _socket.ConnectAsync(new Uri(SettingsHelper.WsUrl), CancellationToken.None);
                    _logger.Info($"Connected to '{SettingsHelper.WsUrl}'");
                    _ = Task.Run(ReceiveAsync);
                    _initialized?.Invoke(this, EventArgs.Empty);
                    return;
                }
                catch (Exception ex)
                {
                    _logger.Warn($"Cannot connect to '{SettingsHelper.WsUrl}': {ex.Message}");
                    await Task.Delay(TimeSpan.FromSeconds(5));
                }
            }
        }

        private async Task ReceiveAsync()
        {
            var buffer = new byte[8192];
            try
            {
                while (_socket.State == WebSocketState.Open)
                {
                    using (var stream = new MemoryStream())
                    {
                        WebSocketReceiveResult result;
                        do
                        {
                            result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                            stream.Write(buffer, 0, result.Count);
                        }
                        while (!result.EndOfMessage);
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            break;
                        }
                        var message = JsonSerializer.Deserialize<ServerMessage>(stream.ToArray(), JsonHelper.JsonSerializerOptions);
                        if (_requests.TryRemove(message.Id, out var request))
                        {
                            request.SetResult(message.Data);
                        }
                        else
                        {
                            _ = Task.Run(() => HandleCommandAsync(message));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            _logger.Warn("Disconnected from the server");
            foreach (var id in _requests.Keys)
            {
                if (_requests.TryRemove(id, out var request))
                {
                    request.TrySetException(new WebSocketException("Disconnected from the server"));
                }
            }
            await ConnectAsync();
        }

        private async Task HandleCommandAsync(ServerMessage command)
        {
            object result;
            try
            {
                _logger.Info($"Server command '{command.Method}'");
                var args = command.Data?.Deserialize<CommandArgs>(JsonHelper.JsonSerializerOptions) ?? new CommandArgs();
                switch (command.Method)
                {
                    case "UpdateRulesChanged":
                        UpdateRulesChanged?.Invoke(this, EventArgs.Empty);
                        result = true;
                        break;
                    case "ForceUpdate":
                        await DependencyInjectionHelper.GetService<IUpdateService>().UpdateToVersion(command.Data.Deserialize<ForceUpdateRequestDto>(JsonHelper.JsonSerializerOptions));
                        result = true;
                        break;
                    case "UpdateConfig":
                        DependencyInjectionHelper.GetService<IPluginInstanceHandler>().UpdateConfig(command.Data.Deserialize<InstanceConfigurations>(JsonHelper.JsonSerializerOptions));
                        result = true;
                        break;
                    case "GetDirectoryInfo":
                        result = DependencyInjectionHelper.GetScopedService<IFileRepositoryService>().GetDirectoryInfo(args.Path, args.Source);
                        break;
                    case "SendFiles":
                        result = await DependencyInjectionHelper.GetScopedService<IFileRepositoryService>().SendFilesAsync(args.Url, args.Files);
                        break;
                    case "SendFolder":
                        result = await DependencyInjectionHelper.GetScopedService<IFileRepositoryService>().SendFolderAsync(args.Url, args.Path);
                        break;
                    case "DownloadFile":
                        result = await DependencyInjectionHelper.GetScopedService<IFileRepositoryService>().DownloadFileAsync(args.Url, args.Path, args.Extract);
                        break;
                    case "DeletePath":
                        result = await DependencyInjectionHelper.GetScopedService<IFileRepositoryService>().DeletePathAsync(args.Path);
                        break;
                    case "GetCurrentSystemInfo":
                        result = DependencyInjectionHelper.GetScopedService<ISystemHandler>().GetCurrentSystemInfo();
                        break;
                    default:
                        result = new { Error = $"Unknown command '{command.Method}'" };
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                result = new { Error = ex.Message };
            }
            await SendAsync(new ServerMessage { Id = command.Id, Method = command.Method, Data = ToNode(result) });
        }

        private async Task<T> RequestAsync<T>(string method, object data = null)
        {
            var message = new ServerMessage { Id = Guid.NewGuid().ToString(), Method = method, Data = ToNode(data) };
            var answer = new TaskCompletionSource<JsonNode>(TaskCreationOptions.RunContinuationsAsynchronously);
            _requests[message.Id] = answer;
            await SendAsync(message);
            var response = await answer.Task;
            return response is null ? default : response.Deserialize<T>(JsonHelper.JsonSerializerOptions);
        }

        private async Task SendAsync(ServerMessage message)
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(message, JsonHelper.JsonSerializerOptions);
            await _sendLock.WaitAsync();
            try
            {
                await _socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            finally
            {
                _sendLock.Release();
            }
        }

        private static JsonNode ToNode(object value)
        {
            return value is null ? null : JsonSerializer.SerializeToNode(value, value.GetType(), JsonHelper.JsonSerializerOptions);
        }

        private class ServerMessage
        {
            public string Id { get; set; }
            public string Method { get; set; }
            public JsonNode Data { get; set; }
        }

        private class CommandArgs
        {
            public string Path { get; set; }
            public string Source { get; set; }
            public string Url { get; set; }
            public List<string> Files { get; set; }
            public bool Extract { get; set; }
        }
    }
}
