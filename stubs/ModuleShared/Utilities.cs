// Stand-in for the host SDK's utilities: a download that reports progress, and a zip extraction.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading.Tasks;

namespace ModuleShared
{
    public static class Utilities
    {
        private static readonly HttpClient Http = new();

        public static async Task<bool> DownloadFileWithProgressAsync(string url, string path, RunningTask task, bool skipIfExists, string userAgent)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.UserAgent.ParseAdd(userAgent);
                using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();
                var total = response.Content.Headers.ContentLength;
                await using var source = await response.Content.ReadAsStreamAsync();
                await using var target = File.Create(path);
                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read));
                    done += read;
                    if (total > 0)
                        task.Progress = 100.0 * done / total.Value;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static async Task ExtractZipArchiveAsync(string archivePath, string destinationPath, RunningTask? task, string? includePattern, string? excludePattern,
            bool overwrite, bool flatten, string? subfolder, List<string> extractedFiles)
        {
            await using var archive = await ZipFile.OpenReadAsync(archivePath);
            foreach (var file in archive.Entries)
            {
                if (file.Name.Length == 0)
                    continue;
                var target = Path.Combine(destinationPath, file.FullName);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                await file.ExtractToFileAsync(target, overwrite);
                extractedFiles.Add(Path.GetRelativePath(destinationPath, target));
            }
        }
    }
}
