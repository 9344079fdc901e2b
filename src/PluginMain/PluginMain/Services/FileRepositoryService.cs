/*
 * Lets a caller browse local folders, upload single files, file sets or whole folders to an HTTP
 * endpoint, download files through an external service client, and delete paths. A request path
 * may begin with the token "cashServer" or "pluginPath", and ResolvePathName swaps that token for
 * a configured root before the disk is touched. Uploads never read the originals directly: each
 * file is first copied, with retries, into the temp folder, optionally zipped there, posted as
 * multipart form data by SendFile, and then removed by Cleanup in a finally block. The size limits
 * decide between a raw upload, a single zip and several zip batches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using PluginMain.Abstractions;
using PluginMain.Dtos;
using PluginMain.Helpers;
using Data.Abstractions;

namespace PluginMain.Services
{
    internal class FileRepositoryService : IFileRepositoryService, IDisposable
    {
        /// <summary>
        /// Created in the constructor and reused for every upload, so the Basic authorization
        /// header set there goes with each POST; Dispose releases it.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly ILoggerService _logger;
        
        /// <summary>
        /// Tokens a request path may start with; ResolvePathName maps them to real roots and
        /// IsReadonly uses them to decide write access.
        /// </summary>
        private const string _pluginPath = "pluginPath";
        private const string _cashServerPath = "cashServer";
        /// <summary>
        /// Prefixes in request-path form, not resolved disk paths, because IsReadonly compares them
        /// against the path as the caller sent it, e.g. "cashServer/PluginConfigs/" followed by the
        /// plugin's full name.
        /// </summary>
        private readonly string _pluginConfigPath = $"{_cashServerPath}/PluginConfigs/{SettingsHelper.FullPluginName}";
        private readonly string _pluginEntitiesStoragePath = $"{_cashServerPath}/EntitiesStorage/Plugins/{SettingsHelper.FullPluginName}";
        
        /// <summary>
        /// Files up to this size are uploaded as they are; larger ones are zipped.
        /// </summary>
        private const long MaxSingleFileSizeBytes = 20 * 1024 * 1024; // 20 MB
        /// <summary>
        /// Upper bound per file and per zip batch in SendFilesAsync and SendFileAsync; a file above
        /// it is skipped, never split.
        /// </summary>
        private const long MaxArchiveSizeBytes = 200 * 1024 * 1024;   // 200 MB

        public FileRepositoryService(ILoggerService logger)
        {
            _logger = logger;
            _httpClient = new HttpClient();
            // Basic authentication value: the "user:password" pair is ASCII-encoded and then
            // Base64-encoded, as that scheme requires.
            var authValue = Convert.ToBase64String(Encoding.ASCII.GetBytes("<USERNAME>:<PASSWORD>"));
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", authValue);
        }

        /// <summary>
        /// Lists the subfolders and then the files of one folder, each marked read-only or not from
        /// the request path. With an empty path and source "terminal" it returns the ready drives
        /// instead; an empty path from any other source, or a folder that does not exist, ends in
        /// the ArgumentException thrown by ResolveFullPath.
        /// </summary>
        public PathInfo GetDirectoryInfo(string directoryPath, string source)
        {
            var result = new PathInfo
            {
                Path = directoryPath,
                Items = new List<PathItem>()
            };

            if (string.IsNullOrWhiteSpace(directoryPath) && source.Equals("terminal"))
            {
                // Drives that are not ready, such as an empty removable drive, are left out; drive
                // roots are always listed as read-only.
                foreach (DriveInfo drive in DriveInfo.GetDrives()?.Where(x => x.IsReady))
                {
                    result.Items.Add(new PathItem()
                    {
                        Name = drive.Name,
                        Type = PathItemType.FOLDER,
                        IsReadonly = true
                    });
                }

                return result;
            }

            string fullPath = ResolveFullPath(directoryPath);

            // Every entry gets IsReadonly of the caller's directoryPath, so children inherit the
            // flag of the folder being listed.
            foreach (var directory in Directory.GetDirectories(fullPath))
            {
                var info = new DirectoryInfo(directory);
                result.Items.Add(new PathItem()
                {
                    Name = info.Name,
                    Type = PathItemType.FOLDER,
                    IsReadonly = IsReadonly(directoryPath)
                });
            }

            foreach (var file in Directory.GetFiles(fullPath))
            {
                var info = new FileInfo(file);
                // Size is human-readable text, e.g. 1536 bytes becomes "1,5 KB" (see
                // GetFormatedSize); the time is the local last-write time.
                result.Items.Add(new PathItem
                {
                    Name = info.Name,
                    Type = PathItemType.FILE,
                    IsReadonly = IsReadonly(directoryPath),
                    Size = GetFormatedSize(info.Length),
                    LastUpdate = info.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss")
                });
            }
            
            return result;
        }

        /// <summary>
        /// Zips a whole folder tree, keeping relative subfolder paths, and posts the archive named
        /// after the folder, e.g. "logs" becomes "logs.zip". Returns false when the resolved path
        /// is not a folder or holds no files.
        /// </summary>
        public async Task<bool> SendFolderAsync(string url, string folderPath)
        {
            // ResolveFullName throws ArgumentException when neither a file nor a folder exists at
            // the resolved path, so the Directory.Exists check below only rejects a path that
            // resolves to a file.
            folderPath = ResolveFullName(folderPath);
            
            if (!Directory.Exists(folderPath))
            {
                _logger?.Warn($"Folder '{folderPath}' does not exist");
                return false;
            }
            
            var allFiles = Directory.GetFiles(folderPath, "*.*", SearchOption.AllDirectories)
                .Where(File.Exists)
                .ToList();
            
            if (allFiles.Count == 0)
            {
                _logger?.Warn($"Folder '{folderPath}' is empty");
                return false;
            }

            var validFiles = new List<string>();
            // Re-checks each file, since files can vanish between the listing and this loop; a
            // file whose check throws is logged and left out.
            foreach (var file in allFiles)
            {
                try
                {
                    var fileInfo = new FileInfo(file);
                    if (fileInfo.Exists)
                    {
                        validFiles.Add(file);
                    }
                }
                catch(Exception ex)
                {
                    _logger?.Warn($"Failed to get size of file '{file}': {ex.Message}");
                }
            }

            string archiveName = Path.GetFileName(folderPath) + ".zip";
            
            return await ProcessAndSendFolderAsZip(url, folderPath, validFiles, archiveName);
        }

        /// <summary>
        /// Sends one file through SendFileAsync, or several as zip archives whose total raw size
        /// each stays within MaxArchiveSizeBytes. Returns true only when every batch was posted; a
        /// failed batch does not stop the later ones.
        /// </summary>
        public async Task<bool> SendFilesAsync(string url, List<string> filesFullNames)
        {
            if (filesFullNames == null || !filesFullNames.Any())
            {
                return false;
            }

            if (filesFullNames.Count == 1)
            {
                return await SendFileAsync(url, filesFullNames.First());
            }

            // An ArgumentException from ResolveFullName for a path that does not exist propagates
            // to the caller; the File.Exists filter then drops paths that resolve to folders.
            var validFiles = filesFullNames
                .Select(ResolveFullName)
                .Where(File.Exists)
                .ToList();

            if (!validFiles.Any())
            {
                _logger?.Warn("No existing files to send");
                return false;
            }

            // Each file is measured on its own; a single file above 200 MB can never fit a batch,
            // so it is logged and dropped here while the rest are still sent.
            var oversize = validFiles.Where(f => new FileInfo(f).Length > MaxArchiveSizeBytes).ToList();
            if (oversize.Any())
            {
                foreach (var file in oversize)
                {
                    _logger?.Warn($"File {Path.GetFileName(file)} exceeds maximum size limit of 200MB and will not be sent");
                }
                validFiles = validFiles.Except(oversize).ToList();
            }

            if (!validFiles.Any())
            {
                return false;
            }
            
            var batches = CreateFileBatches(validFiles, MaxArchiveSizeBytes);
            var allSucceeded = true;
            int batchIndex = 0;

            foreach (var batch in batches)
            {
                // The index suffix appears only with more than one batch: two batches give
                // "Files_[0]_<time>.zip" and "Files_[1]_<time>.zip", one batch gives
                // "Files_<time>.zip". The index keeps names apart when batches share the same
                // second.
                var zipName = $"Files{(batches.Count > 1 ? $"_[{batchIndex}]" : "")}_{DateTime.Now:dd-MM-yyyy_HH-mm-ss}.zip";

                if (!await ProcessAndSendFilesAsZip(url, batch, zipName))
                {
                    allSucceeded = false;
                }
                
                batchIndex++;
            }
            return allSucceeded;
        }

        /// <summary>
        /// Posts one file: empty files and files above 200 MB are refused; files up to 20 MB are
        /// copied to the temp folder under their own name and posted raw; files between 20 and 200
        /// MB are zipped into "&lt;name&gt;.zip", e.g. "trace.log" becomes "trace.zip".
        /// </summary>
        public async Task<bool> SendFileAsync(string url, string requestedFileFullPath)
        {
            string fileFullPath = ResolveFullName(requestedFileFullPath);
            
            if (!File.Exists(fileFullPath))
            {
                return false;
            }

            var fileInfo = new FileInfo(fileFullPath);

            if (fileInfo.Length > MaxArchiveSizeBytes || fileInfo.Length == 0)
            {
                _logger?.Warn($"File {Path.GetFileName(fileFullPath)} exceeds maximum size limit of 200MB or its size is 0MB and will not be sent");
                return false;
            }
            
            if (fileInfo.Length <= MaxSingleFileSizeBytes)
            {
                // The upload reads this copy, not the source, so the posted content is a fixed
                // snapshot and the source is not held open during the HTTP call.
                var tempFilePath = Path.Combine(Path.GetTempPath(), fileInfo.Name);
                
                if (!await TryCopyFileWithRetriesAsync(fileFullPath, tempFilePath))
                {
                    return false;
                }

                try
                {
                    return await SendFile(url, tempFilePath);
                }
                finally
                {
                    // Null directory because only the copied file exists here; Cleanup skips the
                    // null argument.
                    Cleanup(null, tempFilePath);
                }
            }

            var zipFileName = Path.ChangeExtension(Path.GetFileName(fileFullPath), ".zip");
            
            return await ProcessAndSendFilesAsZip(url, new List<string> { fileFullPath }, zipFileName);
        }

        
        /// <summary>
        /// Copies the chosen files into a fresh GUID-named temp folder with their subfolders, zips
        /// that folder and posts the zip. Failures on some files are tolerated; only an empty copy
        /// aborts. The finally block removes both the temp folder and the zip whether the post
        /// succeeded, failed or threw.
        /// </summary>
        private async Task<bool> ProcessAndSendFolderAsZip(string url, string sourceFolder, List<string> files, string zipFileName)
        {
            string zipFilePath = string.Empty;
            string tempDirectory = null;

            try
            {
                tempDirectory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
                Directory.CreateDirectory(tempDirectory);

                var copySucceeded = await CopyFolderStructureToTempAsync(sourceFolder, files, tempDirectory);
                if (!copySucceeded)
                {
                    _logger?.Warn("Failed to copy some files to temporary directory");
                }

                // Recursive check, because copied files may sit only in subfolders.
                if (!Directory.EnumerateFileSystemEntries(tempDirectory, "*", SearchOption.AllDirectories).Any())
                {
                    _logger?.Warn("No files were copied to the temporary directory. Aborting zip creation.");
                    return false;
                }

                // The zip goes in the temp root, outside tempDirectory, so it is not archived into
                // itself.
                zipFilePath = Path.Combine(Path.GetTempPath(), zipFileName);
                
                if (!CreateZipArchiveFromDirectory(tempDirectory, zipFilePath, sourceFolder))
                {
                    return false;
                }

                return await SendFile(url, zipFilePath);
            }
            catch (Exception ex)
            {
                _logger?.Error(ex);
                return false;
            }
            finally
            {
                Cleanup(tempDirectory, zipFilePath);
            }
        }

        /// <summary>
        /// Recreates each file's path relative to sourceFolder under tempDirectory and copies it
        /// there. Keeps going after a failed file and returns false if any file failed, so the
        /// caller can warn yet still zip what arrived.
        /// </summary>
        private async Task<bool> CopyFolderStructureToTempAsync(string sourceFolder, List<string> files, string tempDirectory)
        {
            bool allCopiedSuccessfully = true;
            
            foreach (var filePath in files)
            {
                try
                {
                    string relativePath = GetRelativePath(sourceFolder, filePath);
                    string destinationPath = Path.Combine(tempDirectory, relativePath);
                    
                    string destinationDir = Path.GetDirectoryName(destinationPath);
                    // Subfolders are created before the copy because File.Create does not create
                    // missing folders.
                    if (!string.IsNullOrEmpty(destinationDir) && !Directory.Exists(destinationDir))
                    {
                        Directory.CreateDirectory(destinationDir);
                    }

                    if (!await TryCopyFileWithRetriesAsync(filePath, destinationPath))
                    {
                        _logger?.Warn($"Failed to copy file '{filePath}' after multiple attempts");
                        allCopiedSuccessfully = false;
                    }
                }
                catch (Exception ex)
                {
                    _logger?.Warn($"Error copying file '{filePath}': {ex.Message}");
                    allCopiedSuccessfully = false;
                }
            }
            return allCopiedSuccessfully;
        }

        /// <summary>
        /// Zips the temp folder without its own name as a top entry, so archive entries start at
        /// the copied relative paths. Any failure, including an existing zip of the same name, is
        /// logged and gives false.
        /// </summary>
        private bool CreateZipArchiveFromDirectory(string sourceDirectory, string zipFilePath, string rootFolder)
        {
            try
            {
                ZipFile.CreateFromDirectory(sourceDirectory, zipFilePath, CompressionLevel.Optimal, includeBaseDirectory: false);
                _logger?.Info($"Successfully created zip archive: {zipFilePath}");
                return true;
            }
            catch (Exception ex)
            {
                _logger?.Error($"Failed to create zip archive: {ex.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// Flattens the given files into a fresh temp folder by file name only, zips it under
        /// zipArName and posts the zip. The finally block deletes the temp folder and the zip in
        /// every outcome, and any exception becomes false.
        /// </summary>
        private async Task<bool> ProcessAndSendFilesAsZip(string url, List<string> filesFullNames, string zipArName)
        {
            string zipFilePath = string.Empty;
            string tempDirectory = null;

            try
            {
                tempDirectory = await CopyFilesToTempDirectoryAsync(filesFullNames);

                // CopyFilesToTempDirectoryAsync does not report single copy failures, so an empty
                // folder is the only sign that nothing was copied.
                if (!Directory.EnumerateFileSystemEntries(tempDirectory).Any())
                {
                    _logger?.Warn("No files were copied to the temporary directory. Aborting zip creation.");
                    return false;
                }

                zipFilePath = Path.Combine(Path.GetTempPath(), zipArName);
                if (!await CreateZipArchive(tempDirectory, zipFilePath))
                {
                    return false;
                }

                return await SendFile(url, zipFilePath);
            }
            catch (Exception ex)
            {
                _logger?.Error(ex);
                return false;
            }
            finally
            {
                Cleanup(tempDirectory, zipFilePath);
            }
        }
        
        /// <summary>
        /// Returns the new folder even when some or all copies failed; the result of each copy is
        /// not checked here.
        /// </summary>
        private async Task<string> CopyFilesToTempDirectoryAsync(List<string> filesFullNames)
        {
            string tempDirectory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(tempDirectory);
            
            foreach (var sourceFilePath in filesFullNames)
            {
                string destinationFilePath = Path.Combine(tempDirectory, Path.GetFileName(sourceFilePath));
                
                await TryCopyFileWithRetriesAsync(sourceFilePath, destinationFilePath);
            }
            return tempDirectory;
        }

        /// <summary>
        /// Copies a file in up to five attempts. An IOException on attempts one to four is logged
        /// and retried after 500, 1000, 1500 and 2000 ms, about five seconds in all; an IOException
        /// on the fifth attempt, or any other exception at once (such as access denied), is logged
        /// as an error and gives false. The destination is created or overwritten on each attempt.
        /// </summary>
        private async Task<bool> TryCopyFileWithRetriesAsync(string sourcePath, string destinationPath)
        {
            int maxAttempts = 5;
            int attempt = 1;
            
            while (attempt <= maxAttempts)
            {
                try
                {
                    // Используем FileMode.Open и FileShare.ReadWrite для возможности копирования "живых" логов
                    using (var sourceStream = File.Open(sourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var destStream = File.Create(destinationPath))
                    {
                        await sourceStream.CopyToAsync(destStream);
                    }
                    return true;
                }
                catch (IOException ioEx) when (attempt < maxAttempts)
                {
                    _logger?.Warn($"Attempt {attempt} to copy '{Path.GetFileName(sourcePath)}' failed: {ioEx.Message}. Retrying...");
                    await Task.Delay(500 * attempt);
                }
                catch (Exception ex)
                {
                    _logger?.Error($"Failed to copy '{Path.GetFileName(sourcePath)}' after {attempt} attempts. Error: {ex.Message}");
                    return false;
                }
                attempt++;
            }
            return false;
        }

        /// <summary>
        /// Groups files, in their given order, into batches whose summed sizes stay within
        /// maxBatchSizeBytes, closing the current batch when the next file would overflow it. With
        /// a 200 MB limit and files of 150, 80 and 60 MB: 150 fits; 150+80 overflows, so [150] is
        /// closed; 80+60 = 140 fits, giving [150] and [80, 60]. The currentBatch.Any() test lets a
        /// file larger than the limit form a batch of its own instead of an empty batch being
        /// emitted.
        /// </summary>
        private List<List<string>> CreateFileBatches(List<string> files, long maxBatchSizeBytes)
        {
            var batches = new List<List<string>>();
            var currentBatch = new List<string>();
            long currentBatchSize = 0;

            foreach (var file in files)
            {
                long fileSize = new FileInfo(file).Length;

                if (currentBatchSize + fileSize > maxBatchSizeBytes && currentBatch.Any())
                {
                    batches.Add(currentBatch);
                    currentBatch = new List<string>();
                    currentBatchSize = 0;
                }

                currentBatch.Add(file);
                currentBatchSize += fileSize;
            }

            if (currentBatch.Any())
            {
                batches.Add(currentBatch);
            }

            return batches;
        }

        /// <summary>
        /// Builds the zip in up to five attempts, waiting 500 ms times the attempt number after an
        /// IOException on attempts one to four. An IOException on the fifth attempt, or any other
        /// exception, is not caught here and reaches the caller's catch, which logs it and returns
        /// false.
        /// </summary>
        private async Task<bool> CreateZipArchive(string sourceDirectory, string zipFilePath)
        {
            bool archiveCreated = false;
            int maxAttempts = 5;
            int attempt = 1;

            while (attempt <= maxAttempts)
            {
                try
                {
                    ZipFile.CreateFromDirectory(sourceDirectory, zipFilePath, CompressionLevel.Optimal, false);
                    archiveCreated = true;
                    break;
                }
                catch (IOException ioEx) when (attempt < maxAttempts)
                {
                    _logger?.Warn($"Archive attempt {attempt} failed: {ioEx.Message}");
                    await Task.Delay(500 * attempt);
                }
                attempt++;
            }

            if (!archiveCreated)
            {
                _logger?.Error($"Failed to create archive after multiple attempts");
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// Posts the file as one multipart part named "file", uploaded under fileName or else the
        /// file's own name. A non-success status is turned into an exception by
        /// EnsureSuccessStatusCode, so it is logged with the status in the message just like
        /// network and file errors, and the method returns false.
        /// </summary>
        private async Task<bool> SendFile(string url, string filePath, string fileName = null)
        {
            try
            {
                await Task.Delay(500); // Небольшая задержка, чтобы дать файловой системе освободить хэндлы

                using (var formData = new MultipartFormDataContent())
                using (var fileStream = File.OpenRead(filePath))
                {
                    var fileContent = new StreamContent(fileStream);
                    fileContent.Headers.ContentType = MediaTypeHeaderValue.Parse("multipart/form-data");
                    formData.Add(fileContent, "file", fileName ?? Path.GetFileName(filePath));
                    
                    var response = await _httpClient.PostAsync(url, formData);
                    
                    if (response.IsSuccessStatusCode)
                    {
                        return true;
                    }
                    
                    response.EnsureSuccessStatusCode();
                }
            }
            catch (Exception ex)
            {
                _logger?.Error($"Failed to send file {Path.GetFileName(filePath)}: {ex.Message}");
            }
            
            return false;
        }

        /// <summary>
        /// Deletes the temp folder recursively and then the zip or temp file; each step has its own
        /// try, so a failed folder delete still lets the file be removed. Null or blank arguments
        /// are skipped.
        /// </summary>
        private void Cleanup(string tempDirectory, string zipFilePath)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(tempDirectory) && Directory.Exists(tempDirectory))
                {
                    Directory.Delete(tempDirectory, true);
                }
            }
            catch (Exception ex)
            {
                _logger?.Warn($"Failed to delete temp directory: {ex.Message}");
            }

            try
            {
                if (!string.IsNullOrWhiteSpace(zipFilePath) && File.Exists(zipFilePath))
                {
                    File.Delete(zipFilePath);
                }
            }
            catch (Exception ex)
            {
                _logger?.Warn($"Failed to delete zip file: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Maps a request path to a disk path and requires a file or folder to exist there;
        /// otherwise, and for a blank name, it throws ArgumentException rather than returning null.
        /// </summary>
        private string ResolveFullName(string relativeFullName)
        {
            if (string.IsNullOrWhiteSpace(relativeFullName))
            {
                throw new ArgumentException("File full name cannot be empty", nameof(relativeFullName));
            }
                
            string fullName = ResolvePathName(relativeFullName);

            if (File.Exists(fullName) || Directory.Exists(fullName))
            {
                return fullName;
            }
            
            throw new ArgumentException("File or directory not available");
        }

        /// <summary>
        /// Same as ResolveFullName, but accepts only an existing folder.
        /// </summary>
        private string ResolveFullPath(string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                throw new ArgumentException("Path cannot be empty", nameof(relativePath));
            }
            
            string path = ResolvePathName(relativePath);
            if (Directory.Exists(path))
            {
                return path;
            }
            
            throw new ArgumentException("Directory not available");
        }

        /// <summary>
        /// Swaps a leading "cashServer" token for SettingsHelper.CashServerPath or a leading
        /// "pluginPath" token for SettingsHelper.LocalPath, e.g. "pluginPath/logs" becomes the
        /// LocalPath value followed by "/logs". Any other path, such as an absolute one, is
        /// returned as given; the cashServer check runs first.
        /// </summary>
        private string ResolvePathName(string relativePath)
        {
            if (relativePath.StartsWith(_cashServerPath, StringComparison.OrdinalIgnoreCase))
            {
                return relativePath.Replace(_cashServerPath, SettingsHelper.CashServerPath);
            }

            if (relativePath.StartsWith(_pluginPath, StringComparison.OrdinalIgnoreCase))
            {
                return relativePath.Replace(_pluginPath, SettingsHelper.LocalPath);
            }

            return relativePath;
        }

        /// <summary>
        /// Works on the request path, not the resolved one: anything under "pluginPath" is
        /// writable; under "cashServer" only the plugin's own config and entities-storage folders
        /// are writable; every other path, including absolute ones, is read-only.
        /// </summary>
        private bool IsReadonly(string directoryPath)
        {
            if (directoryPath.StartsWith(_pluginPath, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (directoryPath.StartsWith(_cashServerPath, StringComparison.OrdinalIgnoreCase))
            {
                if (directoryPath.StartsWith(_pluginConfigPath, StringComparison.OrdinalIgnoreCase) ||
                    directoryPath.StartsWith(_pluginEntitiesStoragePath, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                
                return true;
            }
            
            return true;
        }

        /// <summary>
        /// Divides by 1024 until the value is below 1024 or the unit reaches TB, keeps up to two
        /// decimals and uses a comma as the decimal mark. Examples: 5 gives "5 B", 1536 gives "1,5
        /// KB", 1048576 gives "1 MB", and 3 × 1024^5 bytes stops at TB as "3072 TB".
        /// </summary>
        private string GetFormatedSize(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            double len = bytes;
            int order = 0;
            
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len /= 1024;
            }

            return len.ToString("0.##").Replace('.', ',') + " " + sizes[order];
        }

        /// <summary>
        /// Builds a path relative to a folder with Uri.MakeRelativeUri. The trailing separator is
        /// added because without it the Uri treats the last folder name as a file name and drops it
        /// from the base, so results would start with that folder again. Example: folder
        /// C:\data\logs and file C:\data\logs\a\b.txt give "a\b.txt". Unescaping restores
        /// characters such as spaces that the Uri encodes as %20.
        /// </summary>
        private string GetRelativePath(string relativeTo, string path)
        {
            var endWithSeparator = relativeTo.EndsWith(Path.DirectorySeparatorChar.ToString());
            
            var relativeToPath = endWithSeparator ? relativeTo : relativeTo + Path.DirectorySeparatorChar;
            var relativeToUri = new Uri(relativeToPath);
            var pathUri = new Uri(path);

            // When the schemes differ, the absolute path is returned unchanged.
            if (relativeToUri.Scheme != pathUri.Scheme)
            {
                return path;
            }

            var src = relativeToUri.MakeRelativeUri(pathUri);

            return Uri.UnescapeDataString(src.ToString()).Replace('/', Path.DirectorySeparatorChar);
        }
        
        /// <summary>
        /// Hands the download to a scoped IExternalServiceClient, which is disposed after the call.
        /// A URL containing ".zip" anywhere goes to TryGetZipFile, whose last argument is the
        /// extraction folder (path) or an empty string when no extraction is wanted. The saved name
        /// comes from ExtractFileName. Any exception is logged and gives false; otherwise the
        /// result is true.
        /// </summary>
        public async Task<bool> DownloadFileAsync(string fileUrl, string path, bool isNeedExtractArchive)
        {
            try
            {
                using (var externalServiceClient = DependencyInjectionHelper.GetScopedService<IExternalServiceClient>())
                {
                    if (fileUrl.Contains(".zip"))
                    {
                        await externalServiceClient.TryGetZipFile(fileUrl, ExtractFileName(fileUrl), path, isNeedExtractArchive ? path : string.Empty);
                    }
                    else
                    {
                        await externalServiceClient.TryGetFile(fileUrl, ExtractFileName(fileUrl), path);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Deletes a file, or else a whole folder tree, at the path exactly as given; request-path
        /// tokens are not resolved here. A path matching neither is not an error and still returns
        /// true. The one-second wait runs before the method reports back.
        /// </summary>
        public async Task<bool> DeletePathAsync(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }
            
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                else if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
                
                await Task.Delay(TimeSpan.FromSeconds(1));
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return false;
            }

            return true;
        }
        
        /// <summary>
        /// Takes the last URL segment as the file name after stripping the query and fragment and
        /// unescaping, e.g. a URL ending in "/files/report%20a.txt?x=1" gives "report a.txt". Falls
        /// back to "unknown_file_&lt;local time&gt;.info" for a blank URL, a URL without a slash or
        /// ending in one, or a last segment without a dot.
        /// </summary>
        private static string ExtractFileName(string url)
        {
            var guessFileName = "unknown_file_" + DateTime.Now.ToString("yyyy-MM-dd_HH_mm_ss") + ".info";
            if (string.IsNullOrWhiteSpace(url))
            {
                return guessFileName;
            }

            url = RemoveQueryParameters(url);
            url = Uri.UnescapeDataString(url);
            int lastSlashIndex = url.LastIndexOf('/');
            if (lastSlashIndex == -1 || lastSlashIndex == url.Length - 1)
            {
                return guessFileName;
            }
            
            var guessName = url.Substring(lastSlashIndex + 1);
            // The length test rejects a segment that is only ".".
            if (guessName.Contains(".") && guessName.Length > 1)
            {
                return guessName;
            }
            
            return guessFileName;
        }
        
        /// <summary>
        /// Cuts the URL at the first '?' or '#', whichever comes first, e.g. "a/b.zip#f?x" gives
        /// "a/b.zip"; a URL with neither is returned unchanged.
        /// </summary>
        private static string RemoveQueryParameters(string url)
        {
            int queryIndex = url.IndexOf('?');
            int fragmentIndex = url.IndexOf('#');
            
            int cutOffIndex = -1;
            if (queryIndex != -1 && fragmentIndex != -1)
            {
                cutOffIndex = Math.Min(queryIndex, fragmentIndex);
            }
            else if (queryIndex != -1)
            {
                cutOffIndex = queryIndex;
            }
            else if (fragmentIndex != -1)
            {
                cutOffIndex = fragmentIndex;
            }

            return cutOffIndex != -1 ? url.Substring(0, cutOffIndex) : url;
        }

        /// <summary>
        /// Releases the HttpClient created in the constructor; no upload can run on this instance
        /// afterwards.
        /// </summary>
        public void Dispose()
        {   
            _httpClient?.Dispose();
        }
    }
}
