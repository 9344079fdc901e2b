using System.Collections.Generic;
using System.Threading.Tasks;
using PluginMain.Dtos;

namespace PluginMain.Abstractions
{
    public interface IFileRepositoryService
    {
        PathInfo GetDirectoryInfo(string directoryPath, string source);
        Task<bool> SendFolderAsync(string url, string folderPath);
        Task<bool> SendFilesAsync(string url, List<string> filesFullNames);
        Task<bool> SendFileAsync(string url, string requestedFileFullPath);
        Task<bool> DownloadFileAsync(string fileUrl, string path, bool isNeedExtractArchive);
        Task<bool> DeletePathAsync(string path);
    }
}
