/*
 * Downloads through the base class and hands back the cached file as a StorageFile opened from its
 * path.
 */
using System;
using System.Threading.Tasks;
using Windows.Storage;

namespace DaltaNia.Utilities.Cache
{
    /// <summary>
    /// 文件 (视频) 缓存
    /// </summary>
    internal sealed class FileCache : CacheBase<StorageFile>
    {
        public static FileCache Instance { get; } = new FileCache();

        protected override async Task<StorageFile> LoadAsync(string filePath)
        {
            return await StorageFile.GetFileFromPathAsync(filePath);
        }
    }
}
