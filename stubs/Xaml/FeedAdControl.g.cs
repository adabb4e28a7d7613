// Stands in for what the XAML compiler generates from FeedAdControl.xaml: the base class of the
// XAML root, a field for each x:Name, and InitializeComponent(), which builds the elements
// down to the named ones. Property bindings, data templates and clicks are left out.

namespace DaltaNia.Controls.Advertising
{
    internal sealed partial class FeedAdControl : global::Windows.UI.Xaml.Controls.UserControl
    {
        private global::Windows.UI.Xaml.Controls.Grid LayoutRoot;

        public void InitializeComponent()
        {
            LayoutRoot = new global::Windows.UI.Xaml.Controls.Grid();
            Content = LayoutRoot;
        }
    }
}
