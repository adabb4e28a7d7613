// Stands in for what the XAML compiler generates from CmpPage.xaml: the base class of the
// XAML root, a field for each x:Name, and InitializeComponent(), which builds the elements that have
// an event or a binding that carries a size, and the panels that hold them, and runs its x:Bind
// bindings as the page starts loading. Display-only bindings (alignment) are left out.
using Microsoft.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls;
using static DaltaNia.DaltaNia_XamlTypeInfo.XamlBindings;

namespace DaltaNia.Controls.Cmp
{
    internal sealed partial class CmpPage : Page
    {
        public void InitializeComponent()
        {
            var grid = new Grid();
            var webView = new WebView2();
            webView.Loaded += (sender, e) => Vm?.OnWebViewControlLoaded(sender, e);
            webView.Unloaded += (sender, e) => Vm?.OnWebViewControlUnloaded(sender, e);
            webView.NavigationStarting += (sender, e) => Vm?.OnNavigationStarting(sender, e);
            webView.NavigationCompleted += (sender, e) => Vm?.OnNavigationCompleted(sender, e);
            grid.Children.Add(webView);
            Content = grid;

            Initialize(this, () =>
            {
                OneWay(Vm, nameof(Vm.WebviewHeight), () => grid.Height = Vm.WebviewHeight);
                OneWay(Vm, nameof(Vm.WebviewWidth), () => grid.Width = Vm.WebviewWidth);
            });
        }
    }
}
