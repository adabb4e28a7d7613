using System;
using System.Threading.Tasks;
using Windows.UI.Xaml.Media.Imaging;

namespace DaltaNia.Utilities.Cache
{
    /// <summary>
    /// 图片缓存
    /// </summary>
    internal sealed class ImageCache : CacheBase<BitmapImage>
    {
        public static ImageCache Instance { get; } = new ImageCache();

        protected override Task<BitmapImage> LoadAsync(string filePath)
        {
            return Task.FromResult(new BitmapImage(new Uri(filePath)));
        }
    }
}
