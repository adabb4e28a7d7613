/*
 * Carries four string identifiers (unit, resource, material and reward) as a data contract with
 * fixed camel-case serialized names, and implements an interface that exposes the same properties.
 */
using Windows.Foundation.Metadata;
using System.Runtime.Serialization;

namespace DaltaNia.Models
{
    [MarshalingBehavior(MarshalingType.Agile)]
    [Threading(ThreadingModel.Both)]
    [Version(16777216u)]
    [Activatable(16777216u)]
    [DataContract]
    public sealed class AdClickEventArgs2 : IAdClickEventArgsClass
    {
        public AdClickEventArgs2() { }

        [DataMember(Name = "unitId")]
        public string UnitId { get; set; }

        [DataMember(Name = "resourceId")]
        public string ResourceId { get; set; }

        [DataMember(Name = "materialId")]
        public string MaterialId { get; set; }

        [DataMember(Name = "rewardId")]
        public string RewardId { get; set; }
    }

    /// <summary>
    /// A change here must also be made in the sealed class, which implements every member.
    /// </summary>
    public interface IAdClickEventArgsClass
    {
        string UnitId { get; set; }
        string ResourceId { get; set; }
        string MaterialId { get; set; }
        string RewardId { get; set; }
    }
}
