/*
 * Reward ad options: MediaType plus a free-form Comment string.
 */
using System;

namespace DaltaNia.Models
{
    public sealed class RewardAdSettingOptions : IAdSettingOptions
    {
        public String MediaType { get; set; }
        public String Comment { get; set; }
    }
}
