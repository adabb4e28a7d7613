/*
 * Internal enum of three transport modes, where Normal is 0 and therefore the default value.
 */
namespace DaltaNia.Services.Core.Transport
{
    using Windows.Foundation.Metadata;

    internal enum MTransportType
    {
        Normal,
        Stream,
        Multipart
    }
}
