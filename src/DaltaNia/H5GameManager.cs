/*
 * Declares a static NavigationCompletedEvent whose subscribers receive an int argument.
 */
namespace DaltaNia
{
    using System;
    public sealed class H5GameManager
    {
        public H5GameManager(){}
        
        public static event EventHandler<int> NavigationCompletedEvent;
    }
}
