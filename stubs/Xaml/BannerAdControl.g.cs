// Stands in for what the XAML compiler generates from BannerAdControl.xaml: the base class of the
// XAML root, a field for each x:Name, and InitializeComponent(), which builds the elements that have
// an event, a binding that carries an ad or a choice, or a data template, and the panels that hold
// them, in the XAML's order, and runs its x:Bind bindings as the control starts loading.
// Display-only bindings (alignment, other visibilities) and the Viewbox are left out.
using DaltaNia.Utilities;
using Windows.UI.Xaml.Controls;
using static DaltaNia.DaltaNia_XamlTypeInfo.XamlBindings;

namespace DaltaNia.Controls.Advertising
{
    internal sealed partial class BannerAdControl : UserControl
    {
        private Grid LayoutRoot;

        public void InitializeComponent()
        {
            LayoutRoot = new Grid();
            var flipView = new FlipView { ItemTemplateSelector = new AdTemplateSelector { WebTemplate = WebTemplate(), ImageTemplate = ImageTemplate() } };
            var provider = Button(() => Vm?.ShowProvider());
            var close = Button(() => Vm?.ManuallyClose());
            var feedback = Button(() => Vm?.ShowFeedback());
            LayoutRoot.Children.Add(new Grid { Children = { flipView, new StackPanel { Children = { provider, close, feedback } } } });
            Content = LayoutRoot;

            Initialize(this, () =>
            {
                OneWay(Vm, nameof(Vm.BannerAdList), () => flipView.ItemsSource = Vm.BannerAdList);
                OneWay(Vm, nameof(Vm.SelectedIndex), () => flipView.SelectedIndex = Vm.SelectedIndex);
                OneWay(Vm, nameof(Vm.DisplayCloseButton), () => close.Visibility = Visible(Vm.DisplayCloseButton));
            });
        }
    }
}
