/*
 * Declares a sealed DataContract payload type with no members, only a constructor.
 */
namespace DaltaNia.Models
{
    using System.Runtime.Serialization;
    using Windows.Foundation.Metadata;

    [DataContract]
    public sealed class AdCloseEventArgs
    {
        public AdCloseEventArgs(){}
    }
}
