using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Data.Abstractions;
using Data.Helpers;

namespace Data.ExternalServiceClients
{
    /// <summary>
    /// HTTP client of the monitoring service and of the plugin repositories.
    /// </summary>
    public class RepositoryExternalServiceClient : IExternalServiceClient
    {
        private readonly ILoggerService _logger;
        private readonly HttpClient _httpClient = new HttpClient();

        public RepositoryExternalServiceClient(ILoggerService logger)
        {
            _logger = logger;
        }

        public async Task<T> Get<T>(string url)
        {
            try
            {
                var response = await _httpClient.GetAsync(url);
                var content = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    _logger.Warn($"GET '{url}' answered '{response.StatusCode}'");
                    return default;
                }
                return JsonSerializer.Deserialize<T>(content, JsonHelper.JsonSerializerOptions);
            }
            catch (Exception ex)
            {
                _logger.Error($"GET '{url}' failed: {ex.Message}");
                return default;
            }
        }

        public async Task<(HttpStatusCode, TResponse)> Post<TRequest, TResponse>(string url, TRequest body)
        {
            try
            {
                var json = JsonSerializer.Serialize(body, JsonHelper.JsonSerializerOptions);
                var response = await _httpClient.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json"));
                var content = await response.Content.ReadAsStringAsync();
                var result = response.IsSuccessStatusCode && !string.IsNullOrWhiteSpace(content) ? JsonSerializer.Deserialize<TResponse>(content, JsonHelper.JsonSerializerOptions) : default;
                return (response.StatusCode, result);
            }
            catch (Exception ex)
            {
                _logger.Error($"POST '{url}' failed: {ex.Message}");
                return (HttpStatusCode.ServiceUnavailable, default);
            }
        }

        public async Task<bool> TryGetFile(string url, string fileName, string path)
        {
            var fileUrl = Uri.UnescapeDataString(new Uri(url).Segments.Last()) == fileName ? url : $"{url.TrimEnd('/')}/{fileName}";
            try
            {
                using (var response = await _httpClient.GetAsync(fileUrl))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        _logger.Warn($"GET '{fileUrl}' answered '{response.StatusCode}'");
                        return false;
                    }
                    Directory.CreateDirectory(path);
                    File.WriteAllBytes(Path.Combine(path, fileName), await response.Content.ReadAsByteArrayAsync());
                }
                _logger.Info($"Downloaded '{fileUrl}' to '{path}'");
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error($"GET '{fileUrl}' failed: {ex.Message}");
                return false;
            }
        }

        public async Task<bool> TryGetZipFile(string url, string fileName, string downloadPath, string extractPath)
        {
            if (!await TryGetFile(url, fileName, downloadPath))
            {
                return false;
            }
            if (string.IsNullOrWhiteSpace(extractPath))
            {
                return true;
            }
            try
            {
                ZipFileHalper.ExtractToDirectory(downloadPath, new List<string> { fileName }, extractPath, true);
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return false;
            }
        }

        public void Dispose()
        {
            _httpClient.Dispose();
        }
    }
}
