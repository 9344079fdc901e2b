// Stand-in for the vendor's Updater.exe: reads a ConsoleAppMessageInfo from "--data <json>", logs what it does in
// [INFO]/[WARN]/[ERROR]/[*_MESSAGE] lines and ends with the result line. It answers from what it finds in the
// plugin folder and the plugin repository.
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Data;
using Data.Abstractions;
using Data.DTOs;
using Data.Enums;
using Data.Extentions;
using Data.ExternalServiceClients;
using Data.Helpers;

namespace Updater
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var logger = new ConsoleLogger();
            try
            {
                var message = JsonSerializer.Deserialize<ConsoleAppMessageInfo>(args[Array.IndexOf(args, "--data") + 1], JsonHelper.JsonSerializerOptions);
                IConsoleAppMessageData result = message.Method switch
                {
                    ConsoleAppMethod.CheckUpdate => CheckUpdate(message.Data.Deserialize<ConsoleAppDataCheckUpdateRequest>(JsonHelper.JsonSerializerOptions), logger),
                    ConsoleAppMethod.UpdateMainPlugin => UpdateMainPlugin(message.Data.Deserialize<ConsoleAppDataUpdateMainRequest>(JsonHelper.JsonSerializerOptions), logger),
                    _ => UpdateToVersion(message.Data.Deserialize<ConsoleAppDataForceUpdateRequest>(JsonHelper.JsonSerializerOptions), logger)
                };
                Console.WriteLine(JsonSerializer.Serialize(new ConsoleAppMessageInfo(ConsoleAppMessageType.Result, message.Method, result), JsonHelper.JsonSerializerOptions));
                return 0;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                return 1;
            }
        }

        private static ConsoleAppDataCheckUpdateResponse CheckUpdate(ConsoleAppDataCheckUpdateRequest request, ILoggerService logger)
        {
            logger.Info($"Checking updates in '{request.LocalPath}'");
            var updater = NewestZip(request.LocalPath, "Updater");
            var mainPlugin = NewestZip(request.LocalPath, request.PluginName);
            var instance = Directory.GetDirectories(request.LocalPath).Where(x => Path.GetFileName(x).ToLower().Contains("instance"))
                .Select(x => VersionOf(Path.GetFileName(x))).Where(x => x != null).Max();
            var response = new ConsoleAppDataCheckUpdateResponse
            {
                Success = true,
                IsNeedUpdateUpdater = updater.Version != null && (request.UpdaterPluginVersion == null || updater.Version > request.UpdaterPluginVersion),
                IsNeedUpdateMainPlugin = mainPlugin.Version != null && mainPlugin.Version > request.MainPluginVersion,
                IsNeedUpdateInstance = instance != null && (request.InstancePluginVersion == null || instance > request.InstancePluginVersion)
            };
            logger.Info($"Updater {updater.Version}, main plugin {mainPlugin.Version}, instance {instance} waiting");
            Console.WriteLine($"[INFO_MESSAGE] Updates waiting: Updater {(response.IsNeedUpdateUpdater ? "yes" : "no")}, main plugin {(response.IsNeedUpdateMainPlugin ? "yes" : "no")}, instance {(response.IsNeedUpdateInstance ? "yes" : "no")}");
            return response;
        }

        private static ConsoleAppDataSuccesResponse UpdateMainPlugin(ConsoleAppDataUpdateMainRequest request, ILoggerService logger)
        {
            var zip = NewestZip(request.LocalPath, request.PluginName);
            if (zip.Path == null)
            {
                Console.WriteLine($"[WARN_MESSAGE] No {request.PluginName} update is waiting");
                return new ConsoleAppDataSuccesResponse { Success = false };
            }
            ZipFileHalper.ExtractToDirectory(request.LocalPath, new() { Path.GetFileName(zip.Path) }, request.LocalPath, true);
            logger.Info($"Extracted '{zip.Path}' into '{request.LocalPath}'");
            Console.WriteLine($"[INFO_MESSAGE] {request.PluginName} updated to {zip.Version}{(request.RestartAfterUpdate ? ", restart the front to load it" : string.Empty)}");
            return new ConsoleAppDataSuccesResponse { Success = true };
        }

        private static ConsoleAppDataSuccesResponse UpdateToVersion(ConsoleAppDataForceUpdateRequest request, ILoggerService logger)
        {
            using var client = new RepositoryExternalServiceClient(logger);
            var success = client.TryGetZipFile(request.PluginPathUrl, $"Instance_{request.Version.TransformVersion()}.zip", request.LocalPath,
                Path.Combine(request.LocalPath, $"Instance_{VersionHelper.NormalizeVersion(request.Version)}")).GetAwaiter().GetResult();
            Console.WriteLine(success ? $"[INFO_MESSAGE] Instance {request.Version} downloaded" : $"[ERROR_MESSAGE] Instance {request.Version} could not be downloaded");
            return new ConsoleAppDataSuccesResponse { Success = success };
        }

        private static (string Path, Version Version) NewestZip(string folder, string prefix)
        {
            return Directory.GetFiles(folder, $"{prefix}_*.zip").Select(x => (x, VersionOf(Path.GetFileNameWithoutExtension(x).Substring(prefix.Length + 1).Replace('_', '.'))))
                .Where(x => x.Item2 != null).OrderBy(x => x.Item2).LastOrDefault();
        }

        private static Version VersionOf(string text)
        {
            return Version.TryParse(text.Substring(text.LastIndexOf('_') + 1), out var version) ? version : null;
        }

        private sealed class ConsoleLogger : ILoggerService
        {
            public void Info(string message) => Console.WriteLine($"[INFO] {message}");
            public void Warn(string message) => Console.WriteLine($"[WARN] {message}");
            public void Error(string message) => Console.WriteLine($"[ERROR] {message.Replace(Environment.NewLine, " ")}");
            public void Error(Exception exception) => Error(exception.ToString());
        }
    }
}
