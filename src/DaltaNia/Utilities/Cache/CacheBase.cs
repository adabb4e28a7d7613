/*
 * Stores downloaded content as files under the app's local cache folder, in a subfolder named for
 * the concrete cache class and then cachePath. Each file is named by the MD5 of its URI.
 * GetFromCacheAsync and PreCacheAsync both go through DownloadAsync. That method reuses a file
 * while it is younger than CacheDuration and otherwise fetches it again through StoreAsync, which
 * subclasses may replace. Subclasses turn a file into a T in LoadAsync. Age is measured from a
 * file's last write time, and ClearAsync and GetRandomFromCacheAsync also use it to delete or skip
 * old files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using DaltaNia.Common;
using Windows.Storage;
using Windows.Web.Http;

namespace DaltaNia.Utilities.Cache
{
    /// <summary>
    /// 缓存基类: 文件下载到应用本地缓存目录 (缓存类型/cachePath) 下, 以 GetCacheFileName 命名, 超过 CacheDuration 过期.
    /// 缓存项的键即文件名.
    /// </summary>
    internal abstract class CacheBase<T>
    {
        /// <summary>
        /// Used for reuse on download and for random picks; ClearAsync takes its own duration
        /// instead.
        /// </summary>
        public TimeSpan CacheDuration { get; set; } = TimeSpan.FromDays(1);

        /// <summary>
        /// 缓存文件名 (键)
        /// </summary>
        public static string GetCacheFileName(Uri uri)
        {
            // The whole URI text is hashed, so two URIs that differ only in their query give
            // different files.
            return SecurityHelper.Md5Hash(uri.ToString());
        }

        /// <summary>
        /// 删除 cachePath 下超过 duration 的缓存, 被删除的键加入 removedKeys
        /// </summary>
        public Task ClearAsync(TimeSpan duration, string cachePath, List<string> removedKeys)
        {
            // Runs on the thread pool. removedKeys may be null, and then nothing is recorded.
            return Task.Run(() =>
            {
                foreach (var file in GetFiles(cachePath).Where(f => IsExpired(f, duration)))
                {
                    File.Delete(file);
                    removedKeys?.Add(Path.GetFileName(file));
                }
            });
        }

        public async Task<T> GetFromCacheAsync(Uri uri, string cachePath, bool throwOnError = false)
        {
            try
            {
                // Any failure in download or load gives default(T), which is null for the
                // reference types used here, unless throwOnError is set.
                return await LoadAsync(await DownloadAsync(uri, cachePath));
            }
            catch when (!throwOnError)
            {
                return default(T);
            }
        }

        public async Task PreCacheAsync(Uri uri, string cachePath, bool throwOnError)
        {
            try
            {
                await DownloadAsync(uri, cachePath);
            }
            catch when (!throwOnError)
            {
            }
        }

        /// <summary>
        /// 随机取一个未过期的缓存项: (键, 项); 没有时键为空
        /// </summary>
        public async Task<Tuple<string, T>> GetRandomFromCacheAsync(string cachePath)
        {
            var files = GetFiles(cachePath).Where(f => !IsExpired(f, CacheDuration)).ToList();
            if (files.Count == 0)
            {
                return Tuple.Create(string.Empty, default(T));
            }

            // A uniform pick among the fresh files, with a new Random made on each call.
            var file = files[new Random().Next(files.Count)];
            return Tuple.Create(Path.GetFileName(file), await LoadAsync(file));
        }

        /// <summary>
        /// 把 uri 的内容保存到 filePath
        /// </summary>
        protected virtual async Task StoreAsync(Uri uri, string filePath)
        {
            using (var httpClient = new HttpClient())
            {
                using var response = await httpClient.GetAsync(uri);
                // A non-success status throws before any bytes are written, so an older file at
                // filePath stays as it was.
                response.EnsureSuccessStatusCode();
                var buffer = await response.Content.ReadAsBufferAsync();
                File.WriteAllBytes(filePath, buffer.ToArray());
            }
        }

        /// <summary>
        /// 由缓存文件得到缓存项
        /// </summary>
        protected abstract Task<T> LoadAsync(string filePath);

        private async Task<string> DownloadAsync(Uri uri, string cachePath)
        {
            var folder = GetFolder(cachePath);
            Directory.CreateDirectory(folder);
            var filePath = Path.Combine(folder, GetCacheFileName(uri));
            // A fresh file is reused without a request. Writing a new copy resets its age.
            if (!File.Exists(filePath) || IsExpired(filePath, CacheDuration))
            {
                await StoreAsync(uri, filePath);
            }
            return filePath;
        }

        private string GetFolder(string cachePath)
        {
            // Example: ImageCache with cachePath "ads" uses LocalCacheFolder/ImageCache/ads, so
            // caches of different classes never share files.
            return Path.Combine(ApplicationData.Current.LocalCacheFolder.Path, GetType().Name, cachePath);
        }

        private string[] GetFiles(string cachePath)
        {
            var folder = GetFolder(cachePath);
            // A folder that was never created counts as empty instead of throwing.
            return Directory.Exists(folder) ? Directory.GetFiles(folder) : new string[0];
        }

        private static bool IsExpired(string filePath, TimeSpan duration)
        {
            // Example: a file last written at 10:00 UTC, with a one-day duration, counts as
            // expired from just after 10:00 UTC the next day.
            return File.GetLastWriteTimeUtc(filePath) + duration < DateTime.UtcNow;
        }
    }
}
