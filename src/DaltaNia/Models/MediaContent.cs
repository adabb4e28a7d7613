/*
 * Groups image, video and web media under keys of the same names; any kind left unset stays null.
 */
using System.Runtime.Serialization;

namespace DaltaNia.Models
{
    [DataContract]
    public sealed class MediaContent
    {
        [DataMember(Name = "image")]
        public ImageMedia Image { get; set; }

        [DataMember(Name = "video")]
        public VideoMedia Video { get; set; }

        [DataMember(Name = "web")]
        public WebMedia Web { get; set; }
    }

}
