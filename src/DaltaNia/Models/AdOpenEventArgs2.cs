/*
 * Open-event payload with no members, so it carries no data beyond its type.
 */
namespace DaltaNia.Models
{
    public sealed class AdOpenEventArgs2
    {
        public AdOpenEventArgs2()
        { 

        }
    }
}
