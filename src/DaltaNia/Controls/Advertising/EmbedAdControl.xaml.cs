/*
 * Hosts an embedded ad inside a container supplied by the caller, and leaves the ad's state and
 * its close, click and web callbacks to the view model. Show records the container, puts this
 * control into it, and passes the ad unit id, completion source and options to the view model. It
 * then runs the show callback and awaits the completion source. When the result's ReturnValue is
 * true, Close detaches the control again. The _container field is the shared state: while it is
 * non-null, the ad counts as shown.
 */
using DaltaNia.Models;
using DaltaNia.ViewModels;
using System;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using DaltaNia.Services.Core.Common;
using System.Threading.Tasks;
using DaltaNia.Utilities;

namespace DaltaNia.Controls.Advertising
{
    sealed partial class EmbedAdControl : UserControl
    {
        public EmbedAdViewModel Vm { get; set; }

        public EmbedAdControl()
        {
            InitializeComponent();
            Vm = new EmbedAdViewModel();
            Loaded += EmbedAdControl_Loaded;
            Unloaded += EmbedAdControl_Unloaded;
        }

        public double ContainerWidth { get; set; }

        public double ContainerHeight { get; set; }

        object _container;

        Action _onShowAction;

        public async void Show(string adUnitId, TaskCompletionSource<ProcessResult> tcs, IAdSettingOptions options)
        {
            if (Vm != null)
            {
                // A second Show call made while a container is still recorded shows nothing new.
                // It calls Vm.Close, completes the new tcs with a fresh ProcessResult and returns.
                if (_container != null)
                {
                    Vm?.Close();
                    tcs.TrySetResult(new ProcessResult());

                    return;
                }

                if (options is EmbedAdSettingOptions embedded)
                {
                    // The container is recorded first so that Close can tell which kind of
                    // container to detach from.
                    _container = embedded.Container;
                    if (embedded.Container is Panel embededPanel)
                    {
                        // The sizes are read before this control is inserted. They are 0 if the
                        // container has not been laid out yet.
                        ContainerWidth = embededPanel.ActualWidth;
                        ContainerHeight = embededPanel.ActualHeight;

                        // Clearing the panel leaves the ad as its only child.
                        embededPanel.Children.Clear();
                        embededPanel.Children.Add(this);
                    }
                    else if (embedded.Container is ContentControl contentControl)
                    {
                        ContainerWidth = contentControl.ActualWidth;
                        ContainerHeight = contentControl.ActualHeight;

                        contentControl.Content = this;
                    }
                    else if (embedded.Container is UserControl userControl)
                    {
                        ContainerWidth = userControl.ActualWidth;
                        ContainerHeight = userControl.ActualHeight;

                        userControl.Content = this;
                    }
                    else
                    {
                        // The field is reset so an unsupported container does not block later Show
                        // calls.
                        _container = null;
                        tcs.TrySetResult(ProcessResult.DefaultResult);

                        return;
                    }
                }

                Vm.Init(adUnitId, AdCategory.Embeded, tcs, options);

                _onShowAction?.Invoke();
                // This awaits the same tcs that was handed to Init. The control removes itself
                // only when the result's ReturnValue is true.
                if ((await tcs.Task).ReturnValue)
                {
                    Close();
                }
            }
        }

        internal void Close()
        {
            // Calling Close on a control that is not shown does nothing, so repeated calls are
            // harmless.
            if (_container == null) return;

            if (_container is Panel embededPanel)
            {
                embededPanel.Children.Remove(this);
            }
            else if (_container is ContentControl embededContent)
            {
                embededContent.Content = null;
            }
            else if (_container is UserControl embededUserControl)
            {
                embededUserControl.Content = null;
            }
            // Clearing the field lets a later Show attach to a container again.
            _container = null;

            // Comparing with false also skips the call when Vm or Tcs is null, so Vm.Close runs
            // only while the task is still pending.
            if (Vm?.Tcs?.Task.IsCompleted == false)
            {
                Vm.Close();
            }
        }

        /// <summary>
        /// 设置广告展示事件
        /// </summary>
        public void SetOnShowEvent(Action onShow)
        {
            // The show callback is kept here rather than on the view model, and Show invokes it
            // right after Init.
            _onShowAction = onShow;
        }

        /// <summary>
        /// 设置关闭事件
        /// </summary>
        public void SetOnCloseEvent(Action<AdCloseEventArgs2> onClose)
        {
            Vm?.SetOnCloseAction(onClose);
        }

        /// <summary>
        /// 设置广告内容点击事件
        /// </summary>
        public void SetOnClickEvent(Action<AdClickEventArgs2> onClick)
        {
            Vm?.SetOnClickAction(onClick);
        }

        /// <summary>
        /// 设置自定义InAppWebView事件
        /// </summary>
        public void SetOnInAppWebViewHandler(Action<AdWebArgs> inAppWebViewHandler)
        {
            Vm?.SetOnInAppWebViewHandler(inAppWebViewHandler);
        }

        private void OnVideoItemUnloaded(object sender, RoutedEventArgs e)
        {
            // Pausing the player and clearing Source stops playback when a video item leaves the
            // tree. The null check covers items that have no player element.
            var mediaElement = VisualTreeHelper.GetChild<MediaPlayerElement>(sender);
            if (mediaElement != null)
            {
                mediaElement.MediaPlayer?.Pause();
                mediaElement.Source = null;
            }
        }

        private void EmbedAdControl_Loaded(object sender, RoutedEventArgs args)
        {
            // Loaded and Unloaded are both forwarded to the view model, which owns the ad's
            // lifecycle.
            Vm?.OnLoaded();
        }

        private void EmbedAdControl_Unloaded(object sender, RoutedEventArgs args)
        {
            Vm?.OnUnloaded();
        }
    }
}
