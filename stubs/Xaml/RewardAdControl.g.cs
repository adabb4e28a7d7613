// Stands in for what the XAML compiler generates from RewardAdControl.xaml: the base class of the
// XAML root, a field for each x:Name, and InitializeComponent(), which builds the elements that have
// an event, a binding that carries an ad or a choice, or a data template, and the panels that hold
// them, in the XAML's order, and runs its x:Bind bindings as the control starts loading.
// Display-only bindings (text, other visibilities) are left out.
using Windows.UI.Xaml.Controls;
using static DaltaNia.DaltaNia_XamlTypeInfo.XamlBindings;

namespace DaltaNia.Controls.Advertising
{
    internal sealed partial class RewardAdControl : UserControl
    {
        private Grid LayoutRoot;

        public void InitializeComponent()
        {
            LayoutRoot = new Grid();
            var provider = Button(() => Vm?.ShowProvider());
            var close = Button(() => Vm?.ManullyClose());
            var mute = MuteButton(value => Vm?.IsMute = value, () => Vm?.MediaMute(), () => Vm?.MediaUnmute());
            var feedback = Button(() => Vm?.ShowFeedback());
            var flipView = new FlipView { ItemTemplateSelector = AdTemplates(OnVideoItemUnloaded) };
            LayoutRoot.Children.Add(provider);
            LayoutRoot.Children.Add(close);
            LayoutRoot.Children.Add(new Grid { Children = { mute } });
            LayoutRoot.Children.Add(feedback);
            LayoutRoot.Children.Add(flipView);
            Content = LayoutRoot;

            Initialize(this, () =>
            {
                OneWay(Vm, nameof(Vm.DisplayCloseButton), () => close.Visibility = Visible(Vm.DisplayCloseButton));
                OneWay(Vm, nameof(Vm.IsMute), () => mute.IsChecked = Vm.IsMute);
                OneWay(Vm, nameof(Vm.AdList), () => flipView.ItemsSource = Vm.AdList);
                OneWay(Vm, nameof(Vm.SelectedIndex), () => flipView.SelectedIndex = Vm.SelectedIndex);
            });
        }
    }
}
