/*
 * Declares a sealed DataContract payload type with no members, only a constructor.
 */
namespace DaltaNia.Models
{
    using Windows.Foundation.Metadata;
    using System.Runtime.Serialization;

    [DataContract]
    public sealed class AdClickEventArgs
    {
        public AdClickEventArgs(){}
    }
}
