// Stand-in for the vendor's monitoring service: the licence server, which never grants a licence (the licence check
// always answers 403 and no answer names a licence that passes it), the update rules, the plugin and Updater
// repository (the files of <data>/repo), the partners page, file uploads (into <data>/uploads) and the WebSocket
// side of the server mode (/ws), with one operator entry, POST /ws/send, that passes a command to the connected
// plugin and returns its reply. What it serves is written on its console.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var data = Path.GetFullPath(builder.Configuration["data"] ?? "data");
Directory.CreateDirectory(Path.Combine(data, "repo"));
var app = builder.Build();

app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(Path.Combine(data, "repo")), RequestPath = "/repo", ServeUnknownFileTypes = true });

app.MapPost("/api/v1/plugins/license/check", async (HttpRequest request) =>
{
    using var body = await JsonDocument.ParseAsync(request.Body);
    Console.WriteLine($"licence check refused: {body.RootElement.GetProperty("Plugin").GetProperty("Name")}, crmId {body.RootElement.GetProperty("Rms").GetProperty("CrmId")}");
    return Results.StatusCode(StatusCodes.Status403Forbidden);
});

app.MapGet("/api/v1/plugins/{id}/repo/get", (string id, HttpRequest request) =>
    new { DownloadPluginUrl = $"https://{request.Host}/repo/plugin", DownloadUpdaterUrl = $"https://{request.Host}/repo/updater" });

app.MapGet("/api/v1/plugins/{id}/rules/get", (string id) => Results.Text(File.ReadAllText(Path.Combine(data, "rules.json")), "application/json"));

app.MapGet("/api/v1/plugins/{id}/version/set/{version}", (string id, string version) =>
{
    Console.WriteLine($"started version: {id} {version}");
    return new { Success = true, LicenseType = "Unlicensed" };
});

app.MapGet("/partners", (int crmId, string salt) =>
{
    var dealers = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(data, "dealers.json")));
    return dealers.TryGetValue($"{crmId}", out var dealer)
        ? Results.Content($"<html><body><h1 class=\"dealer\">{dealer}</h1></body></html>", "text/html")
        : Results.NotFound();
});

app.MapPost("/upload", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    Directory.CreateDirectory(Path.Combine(data, "uploads"));
    foreach (var file in form.Files)
    {
        using var stream = File.Create(Path.Combine(data, "uploads", Path.GetFileName(file.FileName)));
        await file.CopyToAsync(stream);
        Console.WriteLine($"upload: {file.FileName} ({file.Length} bytes)");
    }
    return Results.Ok();
});

WebSocket plugin = null;
var sendLock = new SemaphoreSlim(1, 1);
var replies = new ConcurrentDictionary<string, TaskCompletionSource<JsonNode>>();
var config = JsonNode.Parse(File.ReadAllText(Path.Combine(data, "instance-config.json")));

async Task Send(WebSocket socket, JsonObject message)
{
    await sendLock.WaitAsync();
    try
    {
        await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, CancellationToken.None);
    }
    finally
    {
        sendLock.Release();
    }
}

app.UseWebSockets();
app.Map("/ws", async (HttpContext context) =>
{
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    plugin = socket;
    Console.WriteLine("plugin connected");
    var buffer = new byte[1 << 20];
    while (socket.State == WebSocketState.Open)
    {
        using var stream = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            stream.Write(buffer, 0, result.Count);
        }
        while (!result.EndOfMessage);
        if (result.MessageType == WebSocketMessageType.Close)
        {
            break;
        }
        var message = JsonNode.Parse(stream.ToArray());
        var (id, method) = ((string)message["Id"], (string)message["Method"]);
        if (replies.TryRemove(id, out var reply))
        {
            reply.SetResult(message["Data"]?.DeepClone());
            continue;
        }
        Console.WriteLine($"plugin request: {method} {message["Data"]?.ToJsonString()}");
        if (method == "UpdatedConfig")
        {
            config = message["Data"]?.DeepClone();
        }
        var answer = method switch
        {
            "GetRepoUrls" => JsonSerializer.SerializeToNode(new { DownloadPluginUrl = $"https://{context.Request.Host}/repo/plugin", DownloadUpdaterUrl = $"https://{context.Request.Host}/repo/updater" }),
            "GetUpdateRules" => JsonNode.Parse(File.ReadAllText(Path.Combine(data, "rules.json"))),
            "GetUpdateSettings" => JsonNode.Parse(File.ReadAllText(Path.Combine(data, "update-settings.json"))),
            "GetConfig" => config?.DeepClone(),
            "SetStartedVersion" => JsonSerializer.SerializeToNode(new { Success = true, LicenseType = "Unlicensed" }),
            _ => JsonSerializer.SerializeToNode(new { Success = true })
        };
        await Send(socket, new JsonObject { ["Id"] = id, ["Method"] = method, ["Data"] = answer });
    }
});

app.MapPost("/ws/send", async (JsonObject command) =>
{
    var id = Guid.NewGuid().ToString();
    var reply = new TaskCompletionSource<JsonNode>(TaskCreationOptions.RunContinuationsAsynchronously);
    replies[id] = reply;
    command["Id"] = id;
    Console.WriteLine($"command: {command.ToJsonString()}");
    await Send(plugin, command);
    return await Task.WhenAny(reply.Task, Task.Delay(TimeSpan.FromMinutes(1))) == reply.Task ? Results.Json(reply.Task.Result) : Results.StatusCode(StatusCodes.Status504GatewayTimeout);
});

app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine($"monitoring service ready, data '{data}'"));
app.Run();
