/*
 * Picks a template for each ad item by its kind of content.
 */
using DaltaNia.Models;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace DaltaNia.Utilities
{
    /// <summary>
    /// 按广告媒体类型选择模板
    /// </summary>
    internal class AdTemplateSelector : DataTemplateSelector
    {
        public DataTemplate VideoTemplate { get; set; }

        public DataTemplate WebTemplate { get; set; }

        public DataTemplate ImageTemplate { get; set; }

        protected override DataTemplate SelectTemplateCore(object item, DependencyObject container)
        {
            if (item is AdvertisementDisplayItem ad)
            {
                // Media takes priority, so an item that is media and has a Url still gets
                // VideoTemplate. Non-ad items, and ads with neither, get ImageTemplate.
                if (ad.IsMedia)
                {
                    return VideoTemplate;
                }

                if (ad.Url != null)
                {
                    return WebTemplate;
                }
            }

            return ImageTemplate;
        }
    }
}
