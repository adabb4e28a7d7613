// Stands in for what the XAML compiler generates from CmpPopupWindow.xaml: the base class of the
// XAML root, a field for each x:Name, and InitializeComponent(), which builds the elements
// down to the named ones; the XAML has no event, binding or template.

namespace DaltaNia.Controls.Cmp
{
    internal sealed partial class CmpPopupWindow : global::Windows.UI.Xaml.Controls.UserControl
    {
        private global::Windows.UI.Xaml.Controls.Primitives.Popup Popup;
        private global::Windows.UI.Xaml.Controls.Grid LayoutRoot;
        private global::Windows.UI.Xaml.Controls.Frame Frame;

        public void InitializeComponent()
        {
            Popup = new global::Windows.UI.Xaml.Controls.Primitives.Popup();
            LayoutRoot = new global::Windows.UI.Xaml.Controls.Grid();
            Frame = new global::Windows.UI.Xaml.Controls.Frame();
            LayoutRoot.Children.Add(Frame);
            Popup.Child = LayoutRoot;
            Content = Popup;
        }
    }
}
