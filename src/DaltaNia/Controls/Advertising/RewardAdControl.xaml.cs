/*
 * Hosts this control in a full-window popup to show a reward ad and returns the outcome through
 * the caller's TaskCompletionSource. Show opens the popup, notifies the game through
 * FireUnitySetInputEvent(true), hands the ad unit and tcs to the view model, then awaits the tcs.
 * Close undoes each of those steps. The close, click and web-view callbacks go to the view model,
 * but the show callback is kept here and only fires if SetOnShowEvent was called before Show.
 */
using System;
using System.Threading.Tasks;
using DaltaNia.Models;
using DaltaNia.Services.Core.Common;
using DaltaNia.Utilities;
using DaltaNia.ViewModels;
using Windows.Foundation;
using Windows.Media.Core;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Navigation;
using Windows.UI.Xaml.Media.Imaging;

namespace DaltaNia.Controls.Advertising;

internal sealed partial class RewardAdControl
{
    private Popup? _popup;
    private Action? _onShowAction;
    public RewardAdViewModel? Vm { get; set; }

    public RewardAdControl()
    {
        InitializeComponent();
        Vm = new RewardAdViewModel();
        Loaded += RewardAdControl_Loaded;
        Unloaded += RewardAdControl_Unloaded;
    }

    public async void Show(string adUnitId, TaskCompletionSource<ProcessResult> tcs,
        IAdSettingOptions options)
    {
        if (Vm == null)
        {
            return;
        }
        // A second Show while a popup is open does not open another. It closes the current view
        // model and completes the new tcs with a fresh ProcessResult.
        if (_popup != null)
        {
            Vm?.Close();
            tcs.TrySetResult(new ProcessResult());
            return;
        }
        // The chained assignments size both the popup and LayoutRoot to the current window bounds.
        _popup = new Popup()
        {
            Child = this,
            Width = LayoutRoot.Width = Window.Current.Bounds.Width,
            Height = LayoutRoot.Height = Window.Current.Bounds.Height,
            IsOpen = true,
        };
        ApplicationManager2.FireUnitySetInputEvent(true);
        Vm.Init(adUnitId, AdCategory.Reward, tcs, options);
        Window.Current.SizeChanged += Current_SizeChanged;
        _onShowAction?.Invoke();
        // Only a true ReturnValue closes the popup here. Otherwise it stays open until Close is
        // called.
        var result = await tcs.Task;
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
        if (_popup == null)
        {
            return;
        }

        Window.Current.SizeChanged -= Current_SizeChanged;
        _popup.IsOpen = false;
        // Clearing Child detaches this control so that a later Show can set it as a popup's Child
        // again.
        _popup.Child = null;
        _popup = null;
        ApplicationManager2.FireUnitySetInputEvent(false);

        // Closes the view model only while its task is still pending. On the path from Show, the
        // task has already completed, so this call is skipped.
        if (Vm?.Tcs?.Task.IsCompleted == false)
        {
            Vm.Close();
        }
    }

    private void Current_SizeChanged(object sender, WindowSizeChangedEventArgs e)
    {
        if (_popup == null)
        {
            return;
        }
        // Keeps the popup and LayoutRoot matching the window as it resizes.
        _popup.Width = LayoutRoot.Width = e.Size.Width;
        _popup.Height = LayoutRoot.Height = e.Size.Height;
    }

    public void SetOnShowEvent(Action onShow)
    {
        // Only one show callback is kept. A later call replaces the earlier one.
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

    /// <summary>
    /// https://github.com/Microsoft/Windows-universal-samples/issues/178#issuecomment-213399237
    /// Gridview's item is aggressively stored in memory,when the video item out of screen,the item not actually destroyed.
    /// So we must create an unloaded event for media player to stop background music and to prevent video referenced by image item.
    /// </summary>
    private void OnVideoItemUnloaded(object sender, RoutedEventArgs e)
    {
        // Pausing and clearing Source stops playback and releases the video when the item leaves
        // the visual tree.
        var player = VisualTreeHelper.GetChild<MediaPlayerElement>(sender);
        if (player != null)
        {
            player.MediaPlayer?.Pause();
            player.Source = null;
        }
    }

    private void RewardAdControl_Loaded(object sender, RoutedEventArgs args)
    {
        Vm?.OnLoaded();
    }

    private void RewardAdControl_Unloaded(object sender, RoutedEventArgs args)
    {
        Vm?.OnUnloaded();
    }
}
