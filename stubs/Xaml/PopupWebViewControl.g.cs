// Stands in for what the XAML compiler generates from PopupWebViewControl.xaml: the base class of the
// XAML root, a field for each x:Name, and InitializeComponent(), which builds the elements that have
// an event or a binding that carries a page, and the panels that hold them, in the XAML's order, and
// runs its x:Bind bindings as the control starts loading.
using System;
using Microsoft.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls;
using static DaltaNia.DaltaNia_XamlTypeInfo.XamlBindings;

namespace DaltaNia.Controls.Advertising
{
    internal sealed partial class PopupWebViewControl : UserControl
    {
        private Grid LayoutRoot;

        public void InitializeComponent()
        {
            LayoutRoot = new Grid();
            var webView = new WebView2();
            webView.Loaded += (sender, e) => Vm?.OnWebViewControlLoaded(sender, e);
            webView.Unloaded += (sender, e) => Vm?.OnWebViewControlUnloaded(sender, e);
            LayoutRoot.Children.Add(webView);
            LayoutRoot.Children.Add(Button(Close));
            Content = LayoutRoot;

            Initialize(this, () =>
                OneWay(Vm, nameof(Vm.Url), () => webView.Source = Vm.Url == null ? null : new Uri(Vm.Url)));
        }
    }
}
