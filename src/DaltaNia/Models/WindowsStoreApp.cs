/*
 * Store app reference holding just a productId string, serialized as "productId".
 */
using System.Runtime.Serialization;

namespace DaltaNia.Models
{
    [DataContract]
    public sealed class WindowsStoreApp
    {
        [DataMember(Name = "productId")]
        public string ProductId { get; set; }
    }
}
