/*
 * Minimal IAdSettingOptions implementation carrying just the MediaType string.
 */
using System;

namespace DaltaNia.Models
{
    public sealed class BasicAdSettingOptions : IAdSettingOptions
    {
        public String MediaType { get;  set; }
    }
}
