/*
 * Command with a unit id, an AdType value, and media and comment strings matching the MediaType
 * and Comment members of RewardAdSettingOptions.
 */
using System.Runtime.Serialization;

namespace DaltaNia.Models
{
    [DataContract]
    public sealed class ShowAdCommand
    {
        [DataMember(Name = "unitId")]
        public string UnitId { get; set; }

        [DataMember(Name = "adType")]
        public AdType AdType { get; set; }

        [DataMember(Name = "media")]
        public string Media { get; set; }

        [DataMember(Name = "comment")]
        public string Comment { get; set; }
    }
}
