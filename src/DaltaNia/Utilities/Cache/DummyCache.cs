/*
 * Keeps web ad addresses instead of their content. Storing writes the URI text into the cache
 * file, and loading reads that text back.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace DaltaNia.Utilities.Cache
{
    /// <summary>
    /// 网页广告缓存: 只记录网址, 不下载
    /// </summary>
    internal sealed class DummyCache : CacheBase<string>
    {
        public static DummyCache Instance { get; } = new DummyCache();

        protected override Task StoreAsync(Uri uri, string filePath)
        {
            // No request is made, so this never fails for network reasons.
            File.WriteAllText(filePath, uri.ToString());
            return Task.CompletedTask;
        }

        protected override Task<string> LoadAsync(string filePath)
        {
            return Task.FromResult(File.ReadAllText(filePath));
        }
    }
}
