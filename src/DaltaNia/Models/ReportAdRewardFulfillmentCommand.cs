/*
 * Data-contract command naming the unit, resource, material and reward ids; the last three match
 * the same-named keys on Advertisement.
 */
using System.Runtime.Serialization;

namespace DaltaNia.Models
{
    [DataContract]
    public sealed class ReportAdRewardFulfillmentCommand
    {
        [DataMember(Name = "unitId")]
        public string UnitId { get; set; }

        [DataMember(Name = "resourceId")]
        public string ResourceId { get; set; }

        [DataMember(Name = "materialId")]
        public string MaterialId { get; set; }

        [DataMember(Name = "rewardId")]
        public string RewardId { get; set; }
    }
}
