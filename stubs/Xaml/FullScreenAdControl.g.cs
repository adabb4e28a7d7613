// Stands in for what the XAML compiler generates from FullScreenAdControl.xaml: the base class of the
// XAML root, a field for each x:Name, and InitializeComponent(), which builds the elements
// down to the named ones. Property bindings, data templates and clicks are left out.
// The storyboards in its resources are fields too, created with their duration.

namespace DaltaNia.Controls.Advertising
{
    internal sealed partial class FullScreenAdControl : global::Windows.UI.Xaml.Controls.UserControl
    {
        private global::Windows.UI.Xaml.Controls.Grid LayoutRoot;
        private global::Windows.UI.Xaml.Media.Animation.Storyboard FadeOutBehavior;
        private global::Windows.UI.Xaml.Media.Animation.Storyboard FadeInBehavior;

        public void InitializeComponent()
        {
            LayoutRoot = new global::Windows.UI.Xaml.Controls.Grid();
            FadeOutBehavior = new global::Windows.UI.Xaml.Media.Animation.Storyboard
            {
                Duration = new global::Windows.UI.Xaml.Duration(global::System.TimeSpan.FromMilliseconds(300)),
            };
            FadeInBehavior = new global::Windows.UI.Xaml.Media.Animation.Storyboard
            {
                Duration = new global::Windows.UI.Xaml.Duration(global::System.TimeSpan.FromMilliseconds(300)),
            };
            Content = LayoutRoot;
        }
    }
}
