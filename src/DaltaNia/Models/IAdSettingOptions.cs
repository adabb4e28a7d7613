/*
 * The options passed to ShowAd; every kind carries a media type.
 */
using System;

namespace DaltaNia.Models
{
    public interface IAdSettingOptions
    {
        String MediaType { get; set; }
    }
}
