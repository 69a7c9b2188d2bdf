/*
 * Downloads and caches files by URL, returning their local paths.
 */
using System.Threading.Tasks;

namespace SOLBETEC.Service.Services.Interfaces
{
    internal interface IFileCache
    {
        Task<string> GetLocalFilePathAsync(string url);
        Task DownloadAndCacheFileAsync(string url);
    }
}
