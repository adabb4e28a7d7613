using System;

namespace DaltaNia.Models
{
    public sealed class BannerAdSettingOptions : IAdSettingOptions
    {
        public String MediaType { get; set; }
    }
}
