/*
 * Shows a couplet ad as a full-window Popup whose lifetime is tied to a view model and a
 * TaskCompletionSource. Show opens the popup at the window's size, calls
 * ApplicationManager2.FireUnitySetInputEvent with true, initialises the view model with the task
 * source and subscribes to window resizes. It then runs the show callback and awaits the task.
 * Close undoes those steps. The click, close and web-view callbacks are passed to the view model,
 * while the show callback is kept here.
 */
using System;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using DaltaNia.ViewModels;
using Microsoft.UI.Xaml.Controls;
using Windows.UI.Core;
using Windows.UI.Xaml;
using DaltaNia.Models;
using Microsoft.Web.WebView2.Core;
using DaltaNia.Services.Core.Common;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml.Navigation;

namespace DaltaNia.Controls.Advertising
{
    /// <summary>
    /// 对联广告
    /// </summary>
    internal sealed partial class CoupletAdControl
    {
        /// <summary>
        /// A non-null popup marks the ad as showing, and Show, Close and the resize handler all
        /// test it.
        /// </summary>
        private Popup _popup;
        private Action _onShowAction;

        public CoupletAdControl()
        {
            InitializeComponent();
            Vm = new CoupletAdViewModel();
            Loaded += CoupletAdControl_Loaded;
            Unloaded += CoupletAdControl_Unloaded;
        }

        /// <summary>
        /// 显示
        /// </summary>
        /// <param name="tcs"></param>
        /// <param name="options"></param>
        public async void Show(string adUnitId, TaskCompletionSource<ProcessResult> tcs, IAdSettingOptions options)
        {
            if (Vm == null) return;

            // Popup
            if (_popup is not null)
            {
                // If Show is called while a popup is already open, it closes the view model and
                // completes the new tcs with a default ProcessResult instead of opening a second
                // popup.
                Vm?.Close();
                tcs.TrySetResult(new ProcessResult());
                return;
            }

            // The popup's child is this control, and the current window bounds are copied to both
            // the popup and LayoutRoot.
            _popup = new Popup
            {
                Child = this,
                Width = LayoutRoot.Width = Windows.UI.Xaml.Window.Current.Bounds.Width,
                Height = LayoutRoot.Height = Windows.UI.Xaml.Window.Current.Bounds.Height,
                IsOpen = true
            };
            ApplicationManager2.FireUnitySetInputEvent(true);

            Vm.Init(adUnitId, Models.AdCategory.Couplet, tcs, options);

            Windows.UI.Xaml.Window.Current.SizeChanged += Current_SizeChanged;
            // The show callback runs after Init, so the view model is already set up when it
            // fires.
            _onShowAction?.Invoke();

            var result = await tcs.Task;
            // When ReturnValue is false, the popup stays open after the await.
            if (result.ReturnValue)
            {
                Close();
            }
        }

        /// <summary>
        /// 关闭: 撤销 Show 所做的 (弹框, 通知游戏), 视图模型尚未关闭时关闭它
        /// </summary>
        internal void Close()
        {
            // Returning early here lets Close be called more than once without effect.
            if (_popup == null)
            {
                return;
            }

            Windows.UI.Xaml.Window.Current.SizeChanged -= Current_SizeChanged;
            _popup.IsOpen = false;
            _popup.Child = null;
            _popup = null;
            ApplicationManager2.FireUnitySetInputEvent(false);

            // The view model is closed only while its task is still pending. A null Vm or Tcs
            // makes the comparison false, so Vm.Close is skipped.
            if (Vm?.Tcs?.Task.IsCompleted == false)
            {
                Vm.Close();
            }
        }

        /// <summary>
        /// This callback is stored on the control, unlike the setters below, which depend on Vm
        /// being non-null.
        /// </summary>
        public void SetOnShowEvent(Action onShow)
        {
            _onShowAction = onShow;
        }

        public void SetOnCloseEvent(Action<AdCloseEventArgs2> onClose)
        {
            Vm?.SetOnCloseAction(onClose);
        }

        public void SetOnClickEvent(Action<AdClickEventArgs2> onClick)
        {
            Vm?.SetOnClickAction(onClick);
        }

        public void SetOnInAppWebViewHandler(Action<AdWebArgs> inAppWebViewHandler)
        {
            Vm?.SetOnInAppWebViewHandler(inAppWebViewHandler);
        }

        private void Current_SizeChanged(object sender, WindowSizeChangedEventArgs e)
        {
            if (_popup is null) return;

            // Keeps the popup and LayoutRoot the same size as the window.
            LayoutRoot.Width = _popup.Width = e.Size.Width;
            LayoutRoot.Height = _popup.Height = e.Size.Height;
        }

        public CoupletAdViewModel Vm { get; set; }

        private void CoupletAdControl_Loaded(object sender, RoutedEventArgs args)
        {
            Vm?.OnLoaded();
        }

        private void CoupletAdControl_Unloaded(object sender, RoutedEventArgs args)
        {
            Vm?.OnUnloaded();
        }
    }
}
