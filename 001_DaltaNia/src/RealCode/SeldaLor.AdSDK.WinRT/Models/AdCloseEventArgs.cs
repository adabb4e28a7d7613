using System.Runtime.Serialization;

namespace DaltaNia.Models
{
    [DataContract]
    public sealed class AdCloseEventArgs2
    {
        public AdCloseEventArgs2()
        { 
        
        }
    }
}
