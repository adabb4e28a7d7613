/*
 * Hosts the consent page and hands each navigation event to its view model, passing along the
 * navigation mode, parameter and source page type. When the page is left by back navigation, it
 * also tells the view model to clean up.
 */
using DaltaNia.Services.Core.Common;
using DaltaNia.ViewModels;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;

namespace DaltaNia.Controls.Cmp
{
    /// <summary>
    /// GDPR의 유형과 동의 여부를 입력 받는 창
    /// </summary>
    internal sealed partial class CmpPage : Page
    {
        public CmpPage()
        {
            InitializeComponent();
            // The view model is built right after the XAML loads, so it already exists before the
            // first OnNavigatedTo call.
            Vm = new CmpViewModel();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            Vm?.OnNavigatedTo(e.NavigationMode, e.Parameter, e.SourcePageType);
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            Vm?.OnNavigatedFrom(e.NavigationMode, e.Parameter, e.SourcePageType);
        }

        protected override void OnNavigatingFrom(NavigatingCancelEventArgs e)
        {
            base.OnNavigatingFrom(e);

            // Cleanup runs only on back navigation, so leaving the page forward keeps the view
            // model's state.
            if (e.NavigationMode == NavigationMode.Back)
                Vm?.OnCleanUp();
        }

        /// <summary>
        /// The setter is public, so Vm could be replaced or set to null; the ?. calls then skip the
        /// view model.
        /// </summary>
        public CmpViewModel Vm { get; set; }
    }
}
