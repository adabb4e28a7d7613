/*
 * Couplet ad options: a MediaType string, a XAML vertical alignment and a CoupletDisplayMode
 * value.
 */
using System;
using Windows.UI.Xaml;

namespace DaltaNia.Models
{
    public sealed class CoupletAdSettingOptions : IAdSettingOptions
    {
        public String MediaType { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }
        public CoupletDisplayMode CoupletDisplayMode { get; set; }
    }
}
