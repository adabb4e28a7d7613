/*
 * Embed ad options: MediaType plus a Container typed as plain Object.
 */
using System;

namespace DaltaNia.Models
{
    public sealed class EmbedAdSettingOptions : IAdSettingOptions
    {
        public String MediaType { get; set; }
        public Object Container { get; set; }
    }
}
