/*
 * Shows a banner ad full-window in a popup, passes the caller's callbacks to a BannerAdViewModel,
 * and takes the popup down again. Show builds the popup, tells the game through
 * ApplicationManager2 that the ad has the input, starts the view model with the caller's
 * TaskCompletionSource, then awaits that task. Close undoes these steps. The popup field marks the
 * ad as open and is checked by Show, Close and the resize handler.
 */
using System;
using System.Runtime.CompilerServices;
using Windows.Foundation;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Markup;
using DaltaNia.Models;
using System.Threading.Tasks;
using DaltaNia.Services.Core.Common;
using DaltaNia.ViewModels;
using Windows.UI.Core;
using Windows.UI.Xaml;

namespace DaltaNia.Controls.Advertising
{
    internal sealed partial class BannerAdControl : UserControl
    {
        private Popup _popup;
        private Action _onShowAction;

        public BannerAdControl()
        {
            InitializeComponent();
            Vm = new BannerAdViewModel();
            Loaded += BannerAdControl_Loaded;
            Unloaded += BannerAdControl_Unloaded;
        }
        
        /// <summary>
        /// If Vm is null, nothing happens and this method never completes tcs.
        /// </summary>
        public async void Show(string adUnitId, TaskCompletionSource<ProcessResult> tcs, IAdSettingOptions options)
        {
            if (Vm != null)
            {
                // A second Show while a popup is open opens no new one. It closes the view model
                // and completes the new tcs with a default ProcessResult.
                if (_popup != null)
                {
                    Vm?.Close();
                    tcs.TrySetResult(new ProcessResult());
                    return;
                }
                _popup = new Popup
                {
                    Child = this,
                    Width = LayoutRoot.Width = Window.Current.Bounds.Width,
                    Height = LayoutRoot.Height = Window.Current.Bounds.Height,
                    IsOpen = true,
                };
                ApplicationManager2.FireUnitySetInputEvent(true);
                Vm.Init(adUnitId, AdCategory.Banner, tcs, options);
                Window.Current.SizeChanged += Current_SizeChanged;
                _onShowAction?.Invoke();
                var result = await tcs.Task;
                // Only a true ReturnValue closes the popup here. With false, it stays open until
                // Close is called elsewhere.
                if(!result.ReturnValue) return;
                Close();

            }
        }

        /// <summary>
        /// 关闭: 撤销 Show 所做的 (弹框, 通知游戏), 视图模型尚未关闭时关闭它
        /// </summary>
        internal void Close()
        {
            if (_popup == null)
            {
                return;
            }

            Window.Current.SizeChanged -= Current_SizeChanged;
            _popup.IsOpen = false;
            _popup.Child = null;
            _popup = null;
            ApplicationManager2.FireUnitySetInputEvent(false);

            // Vm.Close runs only while its task is still pending, so Close after a finished Show
            // does not call it again.
            if (Vm?.Tcs?.Task.IsCompleted == false)
            {
                Vm.Close();
            }
        }

        /// <summary>
        /// Kept on the control, not on Vm. Show calls it once the popup is open and Vm is
        /// initialised.
        /// </summary>
        public void SetOnShowEvent(Action onShow) => _onShowAction = onShow;

        public void SetOnCloseEvent(Action<AdCloseEventArgs2> onClose) => Vm?.SetOnCloseAction(onClose);

        public void SetOnClickEvent(Action<AdClickEventArgs2> onClick) => Vm?.SetOnClickAction(onClick);

        public void SetOnInAppWebViewHandler(Action<AdWebArgs> inAppWebViewHandler) => Vm?.SetOnInAppWebViewHandler(inAppWebViewHandler);

        private void Current_SizeChanged(object sender, WindowSizeChangedEventArgs e)
        {
            // Ignores resize events after Close has cleared the popup.
            if (_popup == null)
            {
                return;
            }
            _popup.Width = LayoutRoot.Width = e.Size.Width;
            _popup.Height = LayoutRoot.Height = e.Size.Height;
        }

        private void BannerAdControl_Loaded(object sender, RoutedEventArgs args)
        {
            Vm?.OnLoaded();
        }

        private void BannerAdControl_Unloaded(object sender, RoutedEventArgs args)
        {
            Vm?.OnUnloaded();
        }

        public BannerAdViewModel Vm { get; set; }
    }
}
