using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using NLog;
using SOLBETEC.Service.Data;
using SOLBETEC.Service.Services.Interfaces;

namespace SOLBETEC.Service.Services
{
    /// <summary>
    /// Keeps downloaded files in the files cache folder, which the browser reads through the
    /// "file-cache" scheme. A file is named by the SHA-256 of its URL plus the URL's extension.
    /// </summary>
    internal sealed class FileCache : IFileCache
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private static readonly HttpClient _httpClient = new HttpClient();

        /// <summary>
        /// Null when the file is not cached yet.
        /// </summary>
        public Task<string> GetLocalFilePathAsync(string url)
        {
            var filePath = GetFilePath(url);
            return Task.FromResult(File.Exists(filePath) ? filePath : null);
        }

        /// <summary>
        /// Downloads to a temporary file first, so a half-written file is never found in the cache.
        /// </summary>
        public async Task DownloadAndCacheFileAsync(string url)
        {
            var filePath = GetFilePath(url);
            var temporaryFilePath = filePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                Directory.CreateDirectory(Paths.Directories.Data.Caches.Files);
                using (var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    using (var fileStream = File.Create(temporaryFilePath))
                        await response.Content.CopyToAsync(fileStream).ConfigureAwait(false);
                }

                if (File.Exists(filePath))
                    File.Delete(temporaryFilePath);
                else
                    File.Move(temporaryFilePath, filePath);
                _logger.Info("Cached '{url}' at '{path}'.", url, filePath);
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "Tried caching '{url}'.", url);
                try
                {
                    File.Delete(temporaryFilePath);
                }
                catch (Exception) { }
            }
        }

        private static string GetFilePath(string url)
        {
            string hash;
            using (var sha256 = SHA256.Create())
                hash = string.Concat(sha256.ComputeHash(Encoding.UTF8.GetBytes(url)).Select(value => value.ToString("x2")));

            var extension = Uri.TryCreate(url, UriKind.Absolute, out var uri) ? Path.GetExtension(uri.AbsolutePath) : string.Empty;
            return Path.Combine(Paths.Directories.Data.Caches.Files, hash + extension);
        }
    }
}
