/*
 * Hosts a WebView2 page as a user control. The constructor builds an H5LoaderViewModel around the
 * H5WebView element. Show passes a URL to that view model and attaches the control to the root
 * returned by VisualTreeHelper.GetRoot(). The navigation-completed callback is only stored by the
 * view model; the control keeps no state of its own.
 */
using System;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Documents;
using DaltaNia.ViewModels;
using DaltaNia.Bridge;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml.Controls;
using DaltaNia.Utilities;
using Windows.Foundation;
using Windows.Foundation.Collections;
using DaltaNia.Services.Core;


// https://learn.microsoft.com/zh-cn/windows/apps/design/controls/web-view-2

namespace DaltaNia.Controls.Game
{
    internal sealed partial class H5Loader : UserControl
    {
        public H5Loader()
        {
            this.InitializeComponent();

            // This must follow InitializeComponent, because H5WebView is only assigned there and
            // the view model would otherwise receive null.
            Vm = new H5LoaderViewModel(this.H5WebView);
        }

        public void Show(string uri)
        {
            if (this.Vm == null)
            {
                return;
            }

            this.Vm.Url = uri;

            // If the root is not a Panel, nothing is attached and the control stays off screen,
            // even though Url was already set.
            var parent = VisualTreeHelper.GetRoot() as Panel;
            parent?.Children.Add(this);
        }

        public void SetNavigationCompletedCallback(Action navigationCompleted)
        {
            this.Vm?.SetNavigationCompletedCallback(navigationCompleted);
        }

        public H5LoaderViewModel Vm { get; set; }
    }
}
