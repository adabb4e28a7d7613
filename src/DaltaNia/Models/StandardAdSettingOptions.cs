/*
 * Standard ad options carrying only a MediaType string, like BasicAdSettingOptions.
 */
using System;

namespace DaltaNia.Models
{
    public sealed class StandardAdSettingOptions : IAdSettingOptions
    {
        public String MediaType { get; set; }
    }
}
