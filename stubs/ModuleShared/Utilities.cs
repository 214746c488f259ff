// Stand-in for AMP's SDK (ModuleShared): the download and archive helpers that plug-ins call.
using System.IO.Compression;

namespace ModuleShared
{
    public static class Utilities
    {
        private static readonly HttpClient Http = new();

        /// <summary>Downloads the URL to the file with the given User-Agent; false on failure, or throws when asked.</summary>
        public static async Task<bool> DownloadFileWithProgressAsync(string url, string path, RunningTask? task, bool throwOnError, string userAgent, CancellationToken cancellationToken = default)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.UserAgent.ParseAdd(userAgent);
                using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                response.EnsureSuccessStatusCode();
                await using var target = File.Create(path);
                await response.Content.CopyToAsync(target, cancellationToken);
                return true;
            }
            catch (Exception) when (!throwOnError)
            {
                File.Delete(path);
                return false;
            }
        }

        /// <summary>
        /// Extracts the archive into the target directory (or its subdirectory) and adds each file it wrote to
        /// extractedRelativePaths, relative to that directory. False on error, or throws when asked.
        /// </summary>
        public static async Task<bool> ExtractZipArchiveAsync(string archivePath, string targetDirectory, bool? purgeTargetDirectory, string? subdirectoryName,
            IEnumerable<string>? ignoredFiles, bool throwOnError, bool deleteArchiveWhenDone, RunningTask? task, List<string>? extractedRelativePaths)
        {
            string target = Path.GetFullPath(Path.Combine(targetDirectory, subdirectoryName ?? ""));
            try
            {
                if (purgeTargetDirectory == true && Directory.Exists(target))
                {
                    Directory.Delete(target, true);
                }
                using (ZipArchive archive = await ZipFile.OpenReadAsync(archivePath))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries.Where(e => e.Name != "" && ignoredFiles?.Contains(e.FullName) != true))
                    {
                        string destination = Path.GetFullPath(Path.Combine(target, entry.FullName));
                        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                        await entry.ExtractToFileAsync(destination, overwrite: true);
                        extractedRelativePaths?.Add(Path.GetRelativePath(target, destination));
                    }
                }
                if (deleteArchiveWhenDone)
                {
                    File.Delete(archivePath);
                }
                return true;
            }
            catch (Exception) when (!throwOnError)
            {
                return false;
            }
        }
    }
}
