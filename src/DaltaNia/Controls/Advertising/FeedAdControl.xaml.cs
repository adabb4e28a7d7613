/*
 * Hosts a feed ad inside a container supplied by the caller and ties how long the ad stays on
 * screen to a TaskCompletionSource. Show places the control into a Panel, ContentControl or
 * UserControl taken from FeedAdSettingOptions and records that container's size. It then passes
 * the ad unit and the completion source to the view model and awaits the task. When the task's
 * ReturnValue is true, the control detaches itself. The close, click and web-view callbacks are
 * forwarded to the view model, while the show callback is stored here.
 */
using System;
using DaltaNia.Models;
using DaltaNia.Services.Core.Common;
using DaltaNia.Utilities;
using DaltaNia.ViewModels;
using Microsoft.UI.Xaml.Controls;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using System.Threading.Tasks;

namespace DaltaNia.Controls.Advertising
{
    internal sealed partial class FeedAdControl
    {
        /// <summary>
        /// Holds the host container while the ad is placed and is null otherwise; Show and Close
        /// both use it as the "currently showing" flag.
        /// </summary>
        private object _container;
        private Action _onShowAction;

        public FeedAdViewModel Vm { get; set; }

        public FeedAdControl()
        {
            InitializeComponent();
            Vm = new FeedAdViewModel();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        public double ContainerWidth { get; set; }
        public double ContainerHeight { get; set; }

        public async void Show(string adUnitId, TaskCompletionSource<ProcessResult> tcs,
            IAdSettingOptions options)
        {
            if (Vm is null)
            {
                return;
            }

            // A repeated Show while the ad is already placed closes the current ad and completes
            // the new tcs with a fresh ProcessResult instead of showing again.
            if (_container is not null)
            {
                Vm?.Close();
                tcs.TrySetResult(new ProcessResult());
                return;
            }

            // When options is not FeedAdSettingOptions, nothing is placed and _container stays
            // null, so Init still runs but a later Close returns early.
            if (options is FeedAdSettingOptions adSettingOptions)
            {
                _container = adSettingOptions.Container;

                if (adSettingOptions.Container is Panel panel)
                {
                    ContainerWidth = panel.ActualWidth;
                    ContainerHeight = panel.ActualHeight;
                    // Clearing the panel's children leaves the ad as the panel's only child.
                    panel.Children.Clear();
                    panel.Children.Add(this);
                }
                else if (adSettingOptions.Container is ContentControl contentControl)
                {
                    ContainerWidth = contentControl.ActualWidth;
                    ContainerHeight = contentControl.ActualHeight;
                    contentControl.Content = this;
                }
                else if (adSettingOptions.Container is UserControl userControl)
                {
                    ContainerWidth = userControl.ActualWidth;
                    ContainerHeight = userControl.ActualHeight;
                    userControl.Content = this;
                }
                else
                {
                    // For an unsupported container type, the field is reset so it does not block a
                    // later Show, and tcs gets the default result.
                    _container = null;
                    tcs.TrySetResult(ProcessResult.DefaultResult);
                    return;
                }
            }
            Vm.Init(adUnitId, AdCategory.Feed, tcs, options);
            _onShowAction?.Invoke();
            // Execution resumes only after something else completes tcs.
            var result = await tcs.Task;
            if (result.ReturnValue)
            {
                Close();
            }
        }

        internal void Close()
        {
            if (_container is null)
            {
                return;
            }

            if (_container is Panel panel)
            {
                panel.Children.Remove(this);
            }
            else if (_container is ContentControl contentControl)
            {
                contentControl.Content = null;
            }
            else if (_container is UserControl userControl)
            {
                userControl.Content = null;
            }
            _container = null;

            // After Show's await the task is already complete, so this skips Vm.Close; a direct
            // call while the task is pending closes through the view model.
            if (Vm?.Tcs?.Task.IsCompleted == false)
            {
                Vm.Close();
            }
        }

        /// <summary>
        /// This callback is not forwarded; it runs once for each Show, right after Vm.Init.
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

        /// <summary>
        /// Pauses playback and clears the source of the MediaPlayerElement found under the unloaded
        /// video item.
        /// </summary>
        private void OnVideoItemUnloaded(object sender, RoutedEventArgs e)
        {
            MediaPlayerElement mediaElement = DaltaNia.Utilities.VisualTreeHelper.GetChild<MediaPlayerElement>(sender);
            if (mediaElement is not null)
            {
                mediaElement.MediaPlayer?.Pause();
                mediaElement.Source = null;
            }
        }

        /// <summary>
        /// Forwards the control's load and unload lifecycle to the view model.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs args)
        {
            Vm?.OnLoaded();
        }

        private void OnUnloaded(object sender, RoutedEventArgs args)
        {
            Vm?.OnUnloaded();
        }
    }
}
