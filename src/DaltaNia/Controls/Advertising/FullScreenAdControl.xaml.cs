/*
 * Shows a full-screen ad by hosting this control in a window-sized popup that follows window
 * resizes. Show opens the popup, plays a fade-out animation and, once it finishes, passes the ad
 * unit, completion source and options to the view model, along with a fade-in callback run on the
 * dispatcher. Close reverses the popup, resize hook and input event, and closes the view model
 * only if its source is still pending.
 */
using DaltaNia.Controls.Advertising;
using Microsoft.UI.Xaml.Controls;
using DaltaNia.Models;
using DaltaNia.Services.Core.Common;
using System;
using System.Threading.Tasks;
using DaltaNia.Utilities;
using DaltaNia.ViewModels;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Media.Animation;

namespace DaltaNia.Controls.Advertising
{
    internal sealed partial class FullScreenAdControl
    {
        private Popup _popup;
        private Action _onShowAction;
        public FullScreenAdViewModel Vm { get; set; }

        public FullScreenAdControl()
        {
            InitializeComponent();
            Vm = new FullScreenAdViewModel();
            Loaded += OnControlLoaded;
            Unloaded += OnControlUnloaded;
        }

        public void Show(string adUnitId, TaskCompletionSource<ProcessResult> tcs, IAdSettingOptions options)
        {
            if(Vm == null) return;
            // A second Show while a popup is open displays nothing; it closes the view model and
            // completes the new source with a default result.
            if (_popup != null)
            {
                Vm?.Close();
                tcs.TrySetResult(new ProcessResult());
                return;
            }

            // The popup and LayoutRoot both take the window bounds, so the ad covers the whole
            // window.
            _popup = new Popup { Child = this, Width = LayoutRoot.Width = Window.Current.Bounds.Width, Height = LayoutRoot.Height = Window.Current.Bounds.Height, IsOpen = true };
            ApplicationManager2.FireUnitySetInputEvent(true);
            Window.Current.SizeChanged += Current_SizeChanged;
            void FadeInHandler() => DispatcherHelper.SafeInvoke(() => FadeInBehavior.Begin());

            FadeOutBehavior.Begin();
            EventHandler<object> fadeOutCompleted = null;
            // The handler removes itself on first run, so each Show initializes the view model
            // once even though Completed gets a new subscription per call.
            FadeOutBehavior.Completed += fadeOutCompleted = async (sender, o) =>
            {
                FadeOutBehavior.Completed -= fadeOutCompleted;
                Vm.Init(adUnitId, AdCategory.FullScreen, tcs, options, FadeInHandler);
                _onShowAction?.Invoke();
                var result = await tcs.Task;
                // A false ReturnValue leaves the popup open.
                if (result.ReturnValue)
                {
                    Close();
                }
            };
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

            // Unhooking resize here pairs with the subscription made in Show.
            Window.Current.SizeChanged -= Current_SizeChanged;
            _popup.IsOpen = false;
            _popup.Child = null;
            _popup = null;
            ApplicationManager2.FireUnitySetInputEvent(false);

            // Only a still-pending source triggers Vm.Close, so an ad that already completed is
            // not closed again.
            if (Vm?.Tcs?.Task.IsCompleted == false)
            {
                Vm.Close();
            }
        }

        /// <summary>
        /// The show handler is invoked only if it is set before the fade-out in Show completes.
        /// </summary>
        public void SetOnShowEvent(Action onShow) => _onShowAction = onShow;
        public void SetOnCloseEvent(Action<AdCloseEventArgs2> onClose) => Vm?.SetOnCloseAction(onClose);
        public void SetOnClickEvent(Action<AdClickEventArgs2> onClick) => Vm?.SetOnClickAction(onClick);
        public void SetOnInAppWebViewHandler(Action<AdWebArgs> inAppWebViewHandler) => Vm?.SetOnInAppWebViewHandler(inAppWebViewHandler);

        private void Current_SizeChanged(object sender, WindowSizeChangedEventArgs e)
        {
            if(_popup == null) return;
            _popup.Width = LayoutRoot.Width = e.Size.Width;
            _popup.Height = LayoutRoot.Height = e.Size.Height;
        }

        /// <summary>
        /// 视频项卸载时暂停播放并释放媒体源
        /// </summary>
        private void OnVideoItemUnloaded(object sender, RoutedEventArgs e)
        {
            var player = sender.GetChild<MediaPlayerElement>();
            if(player == null) return;
            player.MediaPlayer?.Pause();
            player.Source = null;
        }

        private void OnControlLoaded(object sender, RoutedEventArgs args) => Vm?.OnLoaded();

        private void OnControlUnloaded(object sender, RoutedEventArgs args) => Vm?.OnUnloaded();
    }
}
