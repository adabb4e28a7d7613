/*
 * Declares a sealed payload type with no members and no DataContract attribute.
 */
namespace DaltaNia.Models
{
    using Windows.Foundation.Metadata;

    public sealed class AdOpenEventArgs
    {
        public AdOpenEventArgs(){}
    }
}
