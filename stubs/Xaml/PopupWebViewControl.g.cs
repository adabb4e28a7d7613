// Stands in for what the XAML compiler generates from PopupWebViewControl.xaml: the base class of the
// XAML root, a field for each x:Name, and InitializeComponent(), which builds the elements
// down to the named ones. Property bindings, data templates and clicks are left out.
// Its web view is built too, with the Loaded and Unloaded handlers the XAML binds.

namespace DaltaNia.Controls.Advertising
{
    internal sealed partial class PopupWebViewControl : global::Windows.UI.Xaml.Controls.UserControl
    {
        private global::Windows.UI.Xaml.Controls.Grid LayoutRoot;

        public void InitializeComponent()
        {
            LayoutRoot = new global::Windows.UI.Xaml.Controls.Grid();
            var webView = new global::Microsoft.UI.Xaml.Controls.WebView2();
            webView.Loaded += (sender, e) => Vm?.OnWebViewControlLoaded(sender, e);
            webView.Unloaded += (sender, e) => Vm?.OnWebViewControlUnloaded(sender, e);
            LayoutRoot.Children.Add(webView);
            Content = LayoutRoot;
        }
    }
}
