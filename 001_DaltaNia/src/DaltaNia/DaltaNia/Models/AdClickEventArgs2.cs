using Windows.Foundation.Metadata;
using System.Runtime.Serialization;

namespace DaltaNia.Models
{
    [MarshalingBehavior(MarshalingType.Agile)]
    [Threading(ThreadingModel.Both)]
    [Version(16777216u)]
    [Activatable(16777216u)]
    [DataContract]
    internal sealed class AdClickEventArgs2 : IAdClickEventArgsClass
    {
        public AdClickEventArgs2() { }
    }
}
