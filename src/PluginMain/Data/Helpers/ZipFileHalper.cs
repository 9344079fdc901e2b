using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Data.Helpers
{
    public static class ZipFileHalper
    {
        /// <summary>
        /// Extracts every zip in <paramref name="sourcePath"/> whose name starts with one of <paramref name="names"/>, then deletes it.
        /// </summary>
        public static void ExtractToDirectory(string sourcePath, List<string> names, string destinationPath, bool overwrite)
        {
            var destinationFolder = Path.GetFullPath(destinationPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (var zipPath in Directory.GetFiles(sourcePath, "*.zip").Where(x => names.Any(Path.GetFileName(x).StartsWith)))
            {
                using (var archive = ZipFile.OpenRead(zipPath))
                {
                    foreach (var entry in archive.Entries)
                    {
                        var target = Path.GetFullPath(Path.Combine(destinationPath, entry.FullName));
                        if (!target.StartsWith(destinationFolder))
                        {
                            throw new IOException($"Zip entry '{entry.FullName}' is outside '{destinationPath}'");
                        }
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        if (!string.IsNullOrEmpty(entry.Name))
                        {
                            if (overwrite)
                            {
                                // a new file rather than the old one rewritten: a running process may have the old one loaded
                                File.Delete(target);
                            }
                            entry.ExtractToFile(target, overwrite);
                        }
                    }
                }
                File.Delete(zipPath);
            }
        }
    }
}
