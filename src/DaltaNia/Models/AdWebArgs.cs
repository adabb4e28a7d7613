/*
 * Payload holding one settable Url string, with no serialization attributes applied.
 */
namespace DaltaNia.Models
{
    public sealed class AdWebArgs
    {
        public AdWebArgs()
        { 
        }

        public string Url { get; set; }
    }
}
