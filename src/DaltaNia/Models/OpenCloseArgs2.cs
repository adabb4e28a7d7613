/*
 * Payload carrying one IsOpen flag, which is false unless set.
 */
namespace DaltaNia.Models
{
    public sealed class OpenCloseArgs2
    {
        public OpenCloseArgs2()
        { 
        
        }

        public bool IsOpen { get; set; }
    }
}
