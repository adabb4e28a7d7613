/*
 * Banner ad options: a free-form MediaType string plus horizontal and vertical XAML alignment
 * values.
 */
using System;
using Windows.UI.Xaml;

namespace DaltaNia.Models
{
    public sealed class BannerAdSettingOptions : IAdSettingOptions
    {
        public String MediaType { get; set; }
        public HorizontalAlignment HorizontalAlignment { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }
    }
}
