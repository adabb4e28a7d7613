/*
 * Shows an interstitial ad over the whole window by placing this control in a Popup sized to the
 * current window bounds. Show opens the popup, passes the ad unit, category, completion source and
 * options to the view model, signals ApplicationManager2 with true and follows window resizes.
 * Close undoes those steps and signals false. The _popup field marks whether an ad is on screen,
 * so Close does nothing before Show. The show callback is kept here and must be set before Show,
 * while the other callback setters pass straight to the view model.
 */
using System;
using System.Threading.Tasks;
using DaltaNia.Models;
using DaltaNia.Services.Core.Common;
using DaltaNia.Utilities;
using DaltaNia.ViewModels;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;

namespace DaltaNia.Controls.Advertising;

/// <summary>
/// 插屏广告控件
/// </summary>
internal sealed partial class InterstitialAdControl : UserControl
{
    /// <summary>
    /// 弹框
    /// </summary>
    private Popup _popup;

    /// <summary>
    /// 显示回调
    /// </summary>
    private Action _onShowAction;

    /// <summary>
    /// 获取或设置视图模型
    /// </summary>
    public InterstitialAdViewModel Vm { get; set; }

    public InterstitialAdControl()
    {
        InitializeComponent();
        Vm = new InterstitialAdViewModel();
        Loaded += OnControlLoaded;
        Unloaded += OnControlUnloaded;
    }

    /// <summary>
    /// 展示广告
    /// </summary>
    public async void Show(string adUnitId, TaskCompletionSource<ProcessResult> tcs, IAdSettingOptions options)
    {
        if (Vm == null) return;
        // If a popup is already open, a second Show does not open another one: it closes the view
        // model and completes the new caller's task with a default ProcessResult.
        if (_popup != null)
        {
            Vm.Close();
            tcs.TrySetResult(new ProcessResult());
            return;
        }

        _popup = new Popup
        {
            Child = this
        };
        LayoutRoot.Width = _popup.Width = Window.Current.Bounds.Width;
        LayoutRoot.Height = _popup.Height = Window.Current.Bounds.Height;
        _popup.IsOpen = true;
        ApplicationManager2.FireUnitySetInputEvent(true);
        Vm.Init(adUnitId, Models.AdCategory.Interstitial, tcs, options);
        Window.Current.SizeChanged += Current_SizeChanged;
        _onShowAction?.Invoke();
        // Waits for the view model to complete tcs. A true ReturnValue closes the popup here, and
        // a false one leaves it open.
        if ((await tcs.Task).ReturnValue)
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
        // A UIElement can have only one parent, so detaching this control lets the next Show put
        // it in a new Popup.
        _popup.Child = null;
        _popup = null;
        ApplicationManager2.FireUnitySetInputEvent(false);

        // The view model is closed only while its task is still pending, because a completed task
        // means it has already finished.
        if (Vm?.Tcs?.Task.IsCompleted == false)
        {
            Vm.Close();
        }
    }

    /// <summary>
    /// 当窗体尺寸发现变化
    /// </summary>
    private void Current_SizeChanged(object sender, WindowSizeChangedEventArgs e)
    {
        if(_popup == null)
        {
            return;
        }

        LayoutRoot.Width = _popup.Width = e.Size.Width;
        LayoutRoot.Height = _popup.Height = e.Size.Height;
    }

    /// <summary>
    /// 设置展示出现的回调
    /// </summary>
    public void SetOnShowEvent(Action onShow)
    {
        _onShowAction = onShow;
    }

    /// <summary>
    /// 设置关闭的回调
    /// </summary>
    public void SetOnCloseEvent(Action<AdCloseEventArgs2> onClose)
    {
        Vm?.SetOnCloseAction(onClose);
    }

    /// <summary>
    /// 设置点击的回调
    /// </summary>
    public void SetOnClickEvent(Action<AdClickEventArgs2> onClick)
    {
        Vm?.SetOnClickAction(onClick);
    }

    /// <summary>
    /// 设置内置浏览器处理方法
    /// </summary>
    public void SetOnInAppWebViewHandler(Action<AdWebArgs> inAppWebViewHandler)
    {
        Vm?.SetOnInAppWebViewHandler(inAppWebViewHandler);
    }

    /// <summary>
    /// 当展示中的视频控件被卸载时
    /// </summary>
    private void OnVideoItemUnloaded(object sender, RoutedEventArgs e)
    {
        var media = sender.GetChild<MediaPlayerElement>();
        if (media != null)
        {
            media.MediaPlayer?.Pause();
            // Pausing and then clearing Source stops the video once its item leaves the visual
            // tree.
            media.Source = null;
        }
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
