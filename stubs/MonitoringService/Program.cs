// Stand-in for the vendor's monitoring service: the licence server, which never grants a licence (the licence check
// always answers 403 and no answer names a licence that passes it), the update rules, the plugin and Updater
// repository (the files of <data>/repo) and the partners page. Each request it serves is written on its console.
using System.Text.Json;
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

app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine($"monitoring service ready, data '{data}'"));
app.Run();
