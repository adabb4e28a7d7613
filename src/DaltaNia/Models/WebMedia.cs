/*
 * Web entry with url and size keys, shaped like ImageMedia and VideoMedia.
 */
using System.Runtime.Serialization;

namespace DaltaNia.Models
{
    [DataContract]
    public sealed class WebMedia
    {
        [DataMember(Name = "url")]
        public string Url { get; set; }

        [DataMember(Name = "size")]
        public MediaSize Size { get; set; }
    }
}
