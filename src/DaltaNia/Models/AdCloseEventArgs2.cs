/*
 * Serializable close-event payload holding only the ad unit id, written under the key "unitId".
 */
using System.Runtime.Serialization;

namespace DaltaNia.Models
{
    [DataContract]
    public sealed class AdCloseEventArgs2
    {
        public AdCloseEventArgs2()
        { 
        
        }

        [DataMember(Name = "unitId")]
        public string UnitId { get; set; }
    }
}
