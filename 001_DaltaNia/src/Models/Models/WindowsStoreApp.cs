using System.Runtime.Serialization;

namespace DaltaNia.Models
{
    [DataContract]
    sealed class WindowsStoreApp
    {
    }
}
