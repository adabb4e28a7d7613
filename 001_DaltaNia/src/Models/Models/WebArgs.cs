namespace DaltaNia.Models
{
    public sealed class AdWebArgs
    {
        public AdWebArgs()
        { 
        }
    }
}
