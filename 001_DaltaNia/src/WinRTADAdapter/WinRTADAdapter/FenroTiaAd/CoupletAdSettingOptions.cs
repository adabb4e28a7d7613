using System;

namespace DaltaNia.Models
{
    public sealed class CoupletAdSettingOptions : IAdSettingOptions
    {
        public String MediaType { get; set; }
    }
}
