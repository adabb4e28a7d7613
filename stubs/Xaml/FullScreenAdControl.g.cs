// Stands in for what the XAML compiler generates from FullScreenAdControl.xaml: the base class of the
// XAML root, a field for each x:Name, and InitializeComponent(), which builds the elements that have
// an event, a binding that carries an ad or a choice, or a data template, and the panels that hold
// them, in the XAML's order, and runs its x:Bind bindings as the control starts loading.
// Display-only bindings (text, other visibilities) are left out. The storyboards in its resources
// are fields too, created with their duration.
using System;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media.Animation;
using static DaltaNia.DaltaNia_XamlTypeInfo.XamlBindings;

namespace DaltaNia.Controls.Advertising
{
    internal sealed partial class FullScreenAdControl : UserControl
    {
        private Grid LayoutRoot;
        private Storyboard FadeOutBehavior;
        private Storyboard FadeInBehavior;

        public void InitializeComponent()
        {
            LayoutRoot = new Grid();
            FadeOutBehavior = new Storyboard { Duration = new Duration(TimeSpan.FromMilliseconds(300)) };
            FadeInBehavior = new Storyboard { Duration = new Duration(TimeSpan.FromMilliseconds(300)) };
            var provider = Button(() => Vm?.ShowProvider());
            var close = Button(() => Vm?.ManuallyClose());
            var mute = MuteButton(value => Vm?.IsMute = value, () => Vm?.MediaMute(), () => Vm?.MediaUnmute());
            var feedback = Button(() => Vm?.ShowFeedback());
            var flipView = new FlipView { ItemTemplateSelector = AdTemplates(OnVideoItemUnloaded, bindsPlayerLoaded: false) };
            LayoutRoot.Children.Add(new StackPanel { Children = { provider, close, mute, feedback } });
            LayoutRoot.Children.Add(flipView);
            Content = LayoutRoot;

            Initialize(this, () =>
            {
                OneWay(Vm, nameof(Vm.IsMute), () => mute.IsChecked = Vm.IsMute);
                OneWay(Vm, nameof(Vm.AdList), () => flipView.ItemsSource = Vm.AdList);
                OneWay(Vm, nameof(Vm.SelectedIndex), () => flipView.SelectedIndex = Vm.SelectedIndex);
            });
        }
    }
}
