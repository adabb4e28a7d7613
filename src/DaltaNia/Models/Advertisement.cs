/*
 * Data-contract model of one advertisement: resource, material and reward ids, a type string, a
 * homepage, and nested media and redirect content, each serialized under its lower camel-case key.
 */
using System.Runtime.Serialization;

namespace DaltaNia.Models
{
    [DataContract]
    public sealed class Advertisement
    {
        [DataMember(Name = "resourceId")]
        public string ResourceId { get; set; }

        [DataMember(Name = "materialId")]
        public string MaterialId { get; set; }

        [DataMember(Name = "rewardId")]
        public string RewardId { get; set; }

        [DataMember(Name = "type")]
        public string Type { get; set; }

        [DataMember(Name = "homepage")]
        public string Homepage { get; set; }

        /// <summary>
        /// Media and Redirect are nested contracts, so a payload missing either key leaves that
        /// property null.
        /// </summary>
        [DataMember(Name = "media")]
        public MediaContent Media { get; set; }

        [DataMember(Name = "redirect")]
        public RedirectContent Redirect { get; set; }
    }
}
