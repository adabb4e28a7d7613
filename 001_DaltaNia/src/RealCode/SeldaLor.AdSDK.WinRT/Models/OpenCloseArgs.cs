namespace DaltaNia.Models
{
    public sealed class OpenCloseArgs2
    {
        public OpenCloseArgs2()
        { 
        
        }
    }
}
