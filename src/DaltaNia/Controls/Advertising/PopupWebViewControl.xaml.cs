/*
 * Shows a web page in a popup that fills the whole window, using a view model to drive the page.
 * Show puts the control inside a new popup sized to the window, starts the view model with the URL
 * and gives it Close as its close callback. It then follows window resizes until Close undoes
 * those steps. The control's load and unload events are passed on to the view model.
 */
using global::Windows.Foundation;
using global::Windows.UI.Core;
using global::Windows.UI.Xaml;
using global::Windows.UI.Xaml.Controls;
using global::Windows.UI.Xaml.Controls.Primitives;

namespace DaltaNia.Controls.Advertising
{
    internal sealed partial class PopupWebViewControl : UserControl
    {
        public ViewModels.PopupWebViewViewModel? Vm { get; set; }

        Popup? _popup;

        public PopupWebViewControl()
        {
            InitializeComponent();
            Vm = new ViewModels.PopupWebViewViewModel();
            Loaded += OnControlLoaded;
            Unloaded += OnControlUnloaded;
        }

        public void Show(string url)
        {
            if (Vm is null) { return; }

            // The control makes itself the popup's child, and the popup and LayoutRoot both take
            // the window size so the overlay covers the whole window.
            _popup = new Popup()
            {
                Child = this,
                Width = LayoutRoot.Width = Window.Current.Bounds.Width,
                Height = LayoutRoot.Height = Window.Current.Bounds.Height,
                IsOpen = true,
            };

            Vm.Init(url);
            // Lets the view model close the popup itself through the same path as an outside call
            // to Close.
            Vm.SetOnCloseAction(this.Close);

            Window.Current.SizeChanged += Current_SizeChanged;
        }

        public void Close()
        {
            if (_popup is null) { return; }

            Window.Current.SizeChanged -= Current_SizeChanged;
            _popup.IsOpen = false;
            // Clearing Child frees this control from the old popup, so a later Show can place it
            // in a new one.
            _popup.Child = null;
            _popup = null;
        }

        private void Current_SizeChanged(object sender, WindowSizeChangedEventArgs e)
        {
            // Skips resize events that arrive after Close has dropped the popup.
            if (_popup is null) { return; }

            _popup.Width = LayoutRoot.Width = e.Size.Width;
            _popup.Height = LayoutRoot.Height = e.Size.Height;
        }

        private void OnControlLoaded(object sender, RoutedEventArgs args)
        {
            Vm?.OnLoaded();
        }

        private void OnControlUnloaded(object sender, RoutedEventArgs args)
        {
            Vm?.OnUnloaded();
        }
    }
}
