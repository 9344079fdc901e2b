using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Data;
using Data.Abstractions;
using Data.DTOs;
using Data.Enums;
using Data.Extentions;
using Data.Helpers;
using PluginMain.Abstractions;
using PluginMain.Helpers;
using Resto.Front.Api;

namespace PluginMain.Services
{
    internal class ConsoleAppHandler : IConsoleAppHandler
    {
        private readonly IPluginLogger? _logger;

        public ConsoleAppHandler(IPluginLogger logger)
        {
            _logger = logger;
        }

        public V? LaunchConsoleAppUpdater<V>(ConsoleAppMethod method, IConsoleAppMessageData data) where V : IConsoleAppMessageData
        {
            ConsoleAppMessageInfo message = new(ConsoleAppMessageType.New, method, data);

            ProcessStartInfo startInfo = new()
            {
                FileName = SettingsHelper.UpdaterFileFullName!,
                RedirectStandardOutput = true,
                Arguments = $"--data \"{EscapeArgument(JsonSerializer.Serialize(message, JsonHelper.JsonSerializerOptions))}\"",
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using (var process = Process.Start(startInfo))
            {
                using (StreamReader? reader = process.StandardOutput)
                {
                    string? line;

                    while (!process.StandardOutput.EndOfStream)
                    {
                        line = reader?.ReadLine();

                        if (line == null)
                        {
                            _logger!.Warn($"Line is null");

                            continue;
                        }

                        LoggingConsoleMessage(line);

                        if (line.Contains($"\"{method}\"") && line.Contains($"\"{ConsoleAppMessageType.Result}\""))
                        {
                            ConsoleAppMessageInfo? result = JsonSerializer.Deserialize<ConsoleAppMessageInfo>(line, JsonHelper.JsonSerializerOptions);

                            if (result?.Data == null)
                            {
                                break;
                            }
                            else
                            {
                                return result.Data.Deserialize<V>();
                            }
                        }
                    }

                    _logger!.Warn($"Process has exited");

                    return default;
                }
            }
        }

        private static string EscapeArgument(string value)
        {
            return Regex.Replace(value, @"(\\*)""", match => match.Groups[1].Value + match.Groups[1].Value + "\\\"");
        }

        private void LoggingConsoleMessage(string message)
        {
            if (message.Contains("[INFO]"))
            {
                _logger?.Info(message.Replace("[INFO] ", ""));
            }
            else if (message.Contains("[WARN]"))
            {
                _logger?.Warn(message.Replace("[WARN] ", ""));
            }
            else if (message.Contains("[ERROR]"))
            {
                _logger?.Error(message.Replace("[ERROR] ", ""));
            }
            else if (message.Contains("[INFO_MESSAGE]"))
            {
                message = GetDecodedString(message.Replace("[INFO_MESSAGE] ", ""));

                _logger?.Info(message);

                PluginContext.Operations.AddNotificationMessage(message, SettingsHelper.PluginName);
            }
            else if (message.Contains("[WARN_MESSAGE]"))
            {
                message = GetDecodedString(message.Replace("[WARN_MESSAGE] ", ""));

                _logger?.Warn(message);

                PluginContext.Operations.AddWarningMessage(message, SettingsHelper.PluginName);
            }
            else if (message.Contains("[ERROR_MESSAGE]"))
            {
                message = GetDecodedString(message.Replace("[ERROR_MESSAGE] ", ""));

                _logger?.Error(message);

                PluginContext.Operations.AddErrorMessage(message, SettingsHelper.PluginName);
            }
            else
            {
                _logger?.Info(message);
            }
        }

        private string GetDecodedString(string text)
        {
            byte[] win1251Bytes = Encoding.GetEncoding(1251).GetBytes(text);
            
            return Encoding.GetEncoding("CP866").GetString(win1251Bytes);
        }
    }
}
