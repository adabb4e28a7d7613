// Stands in for what the XAML compiler generates from CmpPage.xaml: the base class of the
// XAML root, a field for each x:Name, and InitializeComponent(), which builds the elements
// down to the named ones. Property bindings, data templates and clicks are left out.
// Its web view is built too, with the Loaded, Unloaded and navigation handlers the XAML binds.

namespace DaltaNia.Controls.Cmp
{
    internal sealed partial class CmpPage : global::Windows.UI.Xaml.Controls.Page
    {
        public void InitializeComponent()
        {
            var grid = new global::Windows.UI.Xaml.Controls.Grid();
            var webView = new global::Microsoft.UI.Xaml.Controls.WebView2();
            webView.Loaded += (sender, e) => Vm?.OnWebViewControlLoaded(sender, e);
            webView.Unloaded += (sender, e) => Vm?.OnWebViewControlUnloaded(sender, e);
            webView.NavigationStarting += (sender, e) => Vm?.OnNavigationStarting(sender, e);
            webView.NavigationCompleted += (sender, e) => Vm?.OnNavigationCompleted(sender, e);
            grid.Children.Add(webView);
            Content = grid;
        }
    }
}
