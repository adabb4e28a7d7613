/*
 * Data contract for a window-resize message, with width and height read as doubles.
 */
using System.Runtime.Serialization;

namespace DaltaNia.Models
{
    [DataContract]
    internal class CMPWindowResize
    {
        [DataMember(Name = "width")]
        public double Width { get; set; }

        [DataMember(Name = "height")]
        public double Height { get; set; }
    }
}
