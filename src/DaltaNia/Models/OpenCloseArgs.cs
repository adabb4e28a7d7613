/*
 * Declares the memberless payload type that ApplicationManager.UnitySetInputEvent passes to
 * subscribers.
 */
namespace DaltaNia.Models
{
    using Windows.Foundation.Metadata;

    public sealed class OpenCloseArgs
    {
        public OpenCloseArgs(){}
    }
}
