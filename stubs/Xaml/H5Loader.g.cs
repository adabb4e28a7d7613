// Stands in for what the XAML compiler generates from H5Loader.xaml: the base class of the
// XAML root, a field for each x:Name, and InitializeComponent(), which builds the elements
// down to the named ones.
// The web view gets the Loaded and Unloaded handlers the XAML binds; the XAML has no other binding.

namespace DaltaNia.Controls.Game
{
    internal sealed partial class H5Loader : global::Windows.UI.Xaml.Controls.UserControl
    {
        private global::Microsoft.UI.Xaml.Controls.WebView2 H5WebView;

        public void InitializeComponent()
        {
            H5WebView = new global::Microsoft.UI.Xaml.Controls.WebView2();
            H5WebView.Loaded += (sender, e) => Vm?.OnWebViewControlLoaded(sender, e);
            H5WebView.Unloaded += (sender, e) => Vm?.OnWebViewControlUnloaded(sender, e);
            Content = H5WebView;
        }
    }
}
