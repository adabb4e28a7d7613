// Stands in for what the XAML compiler generates from EmbedAdControl.xaml: the base class of the
// XAML root, a field for each x:Name, and InitializeComponent(), which builds the elements that have
// an event, a binding that carries an ad, a size or a choice, or a data template, and the panels that
// hold them, in the XAML's order, and runs its x:Bind bindings as the control starts loading.
// Display-only bindings (text, other visibilities) are left out.
using Windows.UI.Xaml.Controls;
using static DaltaNia.DaltaNia_XamlTypeInfo.XamlBindings;

namespace DaltaNia.Controls.Advertising
{
    sealed partial class EmbedAdControl : UserControl
    {
        private Grid LayoutRoot;

        public void InitializeComponent()
        {
            LayoutRoot = new Grid();
            var provider = Button(() => Vm?.ShowProvider());
            var close = Button(() => Vm?.ManuallyClose());
            var mute = MuteButton(value => Vm?.IsMute = value, () => Vm?.MediaMute(), () => Vm?.MediaUnmute());
            var feedback = Button(() => Vm?.ShowFeedback());
            var flipView = new FlipView { ItemTemplateSelector = AdTemplates(OnVideoItemUnloaded) };
            var adArea = new Grid { Children = { flipView } };
            LayoutRoot.Children.Add(new Grid
            {
                Children = { new StackPanel { Children = { provider, close } }, mute, new Grid { Children = { feedback } }, adArea },
            });
            Content = LayoutRoot;

            Initialize(this, () =>
            {
                OneWay(Vm, nameof(Vm.DisplayCloseButton), () => close.Visibility = Visible(Vm.DisplayCloseButton));
                OneWay(Vm, nameof(Vm.IsMute), () => mute.IsChecked = Vm.IsMute);
                adArea.Width = ContainerWidth;
                adArea.Height = ContainerHeight;
                OneWay(Vm, nameof(Vm.AdList), () => flipView.ItemsSource = Vm.AdList);
                OneWay(Vm, nameof(Vm.SelectedIndex), () => flipView.SelectedIndex = Vm.SelectedIndex);
            });
        }
    }
}
