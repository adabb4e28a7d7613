/*
 * Feed ad options with the same two members as EmbedAdSettingOptions.
 */
using System;

namespace DaltaNia.Models
{
    public sealed class FeedAdSettingOptions : IAdSettingOptions
    {
        public String MediaType { get; set; }
        public Object Container { get; set; }
    }
}
