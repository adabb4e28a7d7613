// Stands in for what the XAML compiler generates from CoupletAdControl.xaml: the base class of the
// XAML root, a field for each x:Name, and InitializeComponent(), which builds the elements that have
// an event, a binding that carries an ad or a choice, or a data template, and the panels that hold
// them, in the XAML's order, and runs its x:Bind bindings as the control starts loading.
// Display-only bindings (alignment, other visibilities) and the Viewbox are left out.
using Windows.UI.Xaml.Controls;
using static DaltaNia.DaltaNia_XamlTypeInfo.XamlBindings;

namespace DaltaNia.Controls.Advertising
{
    internal sealed partial class CoupletAdControl : UserControl
    {
        private Grid LayoutRoot;

        public void InitializeComponent()
        {
            LayoutRoot = new Grid();
            var rightFlipView = new FlipView { ItemTemplate = ImageTemplate() };
            var rightProvider = Button(() => Vm?.ShowProvider());
            var rightClose = Button(() => Vm?.RightClose());
            var rightFeedback = Button(() => Vm?.ShowRightFeedback());
            var leftFlipView = new FlipView { ItemTemplate = ImageTemplate() };
            var leftProvider = Button(() => Vm?.ShowProvider());
            var leftClose = Button(() => Vm?.LeftClose());
            var leftFeedback = Button(() => Vm?.ShowLeftFeedback());
            var sides = new Grid
            {
                Children =
                {
                    new Grid { Children = { rightFlipView, new Grid { Children = { rightProvider, rightClose, rightFeedback } } } },
                    leftFlipView,
                    new Grid { Children = { leftProvider, leftClose, leftFeedback } },
                },
            };
            LayoutRoot.Children.Add(new Grid { Children = { sides } });
            Content = LayoutRoot;

            Initialize(this, () =>
            {
                OneWay(Vm, nameof(Vm.RightAdList), () => rightFlipView.ItemsSource = Vm.RightAdList);
                OneWay(Vm, nameof(Vm.RightSelectedIndex), () => rightFlipView.SelectedIndex = Vm.RightSelectedIndex);
                OneWay(Vm, nameof(Vm.DisplayCloseButton), () => rightClose.Visibility = leftClose.Visibility = Visible(Vm.DisplayCloseButton));
                OneWay(Vm, nameof(Vm.LeftAdList), () => leftFlipView.ItemsSource = Vm.LeftAdList);
                OneWay(Vm, nameof(Vm.LeftSelectedIndex), () => leftFlipView.SelectedIndex = Vm.LeftSelectedIndex);
            });
        }
    }
}
