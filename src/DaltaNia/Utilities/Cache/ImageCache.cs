/*
 * Downloads images through the base class and loads them as BitmapImage from an ms-appdata
 * address, not from the file path.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.UI.Xaml.Media.Imaging;

namespace DaltaNia.Utilities.Cache
{
    /// <summary>
    /// 图片缓存
    /// </summary>
    internal sealed class ImageCache : CacheBase<BitmapImage>
    {
        public static ImageCache Instance { get; } = new ImageCache();

        /// <summary>
        /// 沙盒中的图片控件不加载本地文件路径, 用缓存目录的 ms-appdata 地址
        /// </summary>
        protected override Task<BitmapImage> LoadAsync(string filePath)
        {
            var relativePath = Path.GetRelativePath(ApplicationData.Current.LocalCacheFolder.Path, filePath).Replace('\\', '/');
            return Task.FromResult(new BitmapImage(new Uri("ms-appdata:///localcache/" + relativePath)));
        }
    }
}
