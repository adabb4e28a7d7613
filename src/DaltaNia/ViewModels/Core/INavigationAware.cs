/*
 * Lifecycle contract for view models: navigation to and from a page, with mode, parameter and
 * source page type, plus load, unload and cleanup hooks.
 */
namespace DaltaNia.ViewModels.Core
{
    using System;

    internal interface INavigationAware
    {
        void OnNavigatedTo(Windows.UI.Xaml.Navigation.NavigationMode e, object param, Type sourcePageType);
        void OnNavigatedFrom(Windows.UI.Xaml.Navigation.NavigationMode e, object param, Type sourcePageType);
        void OnLoaded();
        void OnUnloaded();
        void OnCleanUp();
    }
}
