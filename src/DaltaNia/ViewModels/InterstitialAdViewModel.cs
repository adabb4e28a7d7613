/*
 * Shows one interstitial ad at a time. Init clears stale image and file caches and fetches one ad
 * through AdApi. The image, web or video path then builds an AdvertisementDisplayItem into AdList
 * and selects it. Any failed step ends in Close, which completes the shared TaskCompletionSource,
 * stops both timers, detaches window handlers and raises the close callback. Image and web ads can
 * be replaced when the refresh DispatcherTimer calls GetNextAd again, while a video ad turns
 * refresh off and runs a one-second countdown that starts once the media opens and pauses while
 * the window is hidden or deactivated.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Windows.UI.Core;
using Windows.UI.Xaml;
using DaltaNia.Models;
using DaltaNia.Services;
using DaltaNia.Services.Core.Common;
using DaltaNia.Services.Apis;
using DaltaNia.Utilities;
using DaltaNia.Utilities.Cache;
using Windows.Media.Core;
using Windows.UI.Xaml.Media.Imaging;

namespace DaltaNia.ViewModels
{
    internal class InterstitialAdViewModel : BaseAdViewModel
    {
        #region Private fields

        private bool _isFirstRequest = true;
        /// <summary>
        /// Written by OnWindowActivated and read by _tryUpdateCounterState; it starts false, so
        /// until an Activated event arrives the countdown is treated as belonging to an inactive
        /// window.
        /// </summary>
        private bool _isActivated = false;
        /// <summary>
        /// Checked by Init after the first fetch; ShowVideoAd sets it false so the refresh timer is
        /// not started for a video ad.
        /// </summary>
        private bool _isRefreshEnable = true;
        /// <summary>
        /// Seconds between refreshes, overwritten from AdRotationInterval on each successful fetch;
        /// zero or less makes StartTimer return without starting.
        /// </summary>
        private int _refreshInterval = 10;
        private DispatcherTimer _timer;
        private int _selectedIndex;
        private ObservableCollection<AdvertisementDisplayItem> _adList = new ObservableCollection<AdvertisementDisplayItem>();
        /// <summary>
        /// Set true when the countdown reaches zero, after which pause and resume no longer touch
        /// the media or the counter.
        /// </summary>
        private bool _isCompleted = false;
        private bool _isMuteVisible;
        private bool _isCountDownVisible;
        private string _tipsContent;
        private bool _isMute = true;
        private DispatcherTimer _countDownTimer;

        /// <summary>
        /// Click and in-app web view callbacks are copied into each item when it is built, so they
        /// must be set before the ad is fetched to reach it; the close callback is read at Close
        /// time.
        /// </summary>
        private Action<AdCloseEventArgs2> _closeHandler;
        private Action<AdClickEventArgs2> _clickHandler;
        private Action<AdWebArgs> _inAppWebViewHandler;

        #endregion

        /// <summary>
        /// Runs the base setup first, because AdUnitId, MediaType, CachePath and Tcs used below
        /// come from it, then clears expired cache entries before the first fetch.
        /// </summary>
        public async override void Init(string adUnit, AdCategory adType, TaskCompletionSource<ProcessResult> tcs, IAdSettingOptions options)
        {
            base.Init(adUnit, adType, tcs, options);
            // The same list is passed to both ClearAsync calls and emptied between them so the
            // file cache call starts from an empty list.
            var entries = new List<string>();
            // Image caches
            await ImageCache.Instance.ClearAsync(ImageCache.Instance.CacheDuration, CachePath, entries);
            entries.Clear();

            // File caches
            await FileCache.Instance.ClearAsync(FileCache.Instance.CacheDuration, CachePath, entries);

            await GetNextAd();
            // Close completes Tcs, so a completed task here means the first fetch already closed
            // the ad and no refresh should begin.
            if (!Tcs.Task.IsCompleted)
            {
                if (_isRefreshEnable)
                {
                    StartTimer();
                }
            }
        }

        public void SetOnCloseAction(Action<AdCloseEventArgs2> closeHandler)
        {
            _closeHandler = closeHandler;
        }

        public void SetOnClickAction(Action<AdClickEventArgs2> clickHandler)
        {
            _clickHandler = clickHandler;
        }

        public void SetOnInAppWebViewHandler(Action<AdWebArgs> inAppWebViewHandler)
        {
            _inAppWebViewHandler = inAppWebViewHandler;
        }

        /// <summary>
        /// Requests a single ad for AdUnitId, passing MediaType or null when it is empty; each
        /// guard below closes the ad instead of showing anything.
        /// </summary>
        async private Task GetNextAd()
        {
            if (string.IsNullOrEmpty(AdUnitId))
            {
                Close();
                return;
            }
            var api = new AdApi();
            var adResult = await api.GetAdAsync(AdUnitId, string.IsNullOrEmpty(MediaType) ? null : MediaType, 1);
            if (!adResult.ReturnValue)
            {
                Close();
                return;
            }

            // A Tag that is null or not a List<Advertisement> is treated as a failed request.
            if (!(adResult.Tag is List<Advertisement> ads))
            {
                Close();
                return;
            }

            var ad = ads.FirstOrDefault();
            if (ad?.Media == null)
            {
                Close();
                return;
            }
            // Example: an interval of 30 gives a 30 second refresh, while 0 or a negative value
            // gives 0, which StartTimer treats as no refresh; StartTimer applies it only when it
            // first creates the timer.
            if (ApplicationManager2.AccessToken.AdRotationInterval > 0)
            {
                _refreshInterval = ApplicationManager2.AccessToken.AdRotationInterval;
            }
            else
            {
                _refreshInterval = 0;
            }

            // Media kinds are tried in the order image, web, video, and the first non-null one
            // decides the display path.
            if (ad.Media.Image != null)
            {
                await ShowImageAd(ad, ad.Media.Image);
            }
            else if (ad.Media.Web != null)
            {
                ShowWebAd(ad, ad.Media.Web);
            }
            else if (ad.Media.Video != null)
            {
                await ShowVideoAd(ad, ad.Media.Video);
            }
            else
            {
                Close();
            }
        }

        /// <summary>
        /// Reports the close for the selected item first; ElementAtOrDefault returns null for an
        /// out-of-range index, so the report is then skipped.
        /// </summary>
        public void ManuallyClose()
        {
            var ad = AdList.ElementAtOrDefault(SelectedIndex);
            ad?.ReportClose();
            Close();
        }

        /// <summary>
        /// TrySetResult has no effect once the task holds a result, so repeated calls keep the
        /// first result, but the close callback is raised on every call.
        /// </summary>
        public void Close()
        {
            Tcs.TrySetResult(new ProcessResult());

            StopTimer();
            _stopCountDownTimer();
            // These handlers are attached in Media_OpenOperationCompleted; detaching them keeps
            // window events from pausing or resuming media after the ad closes.
            CoreWindow.GetForCurrentThread().Activated -= OnWindowActivated;
            CoreWindow.GetForCurrentThread().VisibilityChanged -= OnVisibilityChanged;

            _closeHandler?.Invoke(new AdCloseEventArgs2 { UnitId = AdUnitId });
        }

        /// <summary>
        /// Opens a fixed external page with the system launcher.
        /// </summary>
        async public void ShowProvider()
        {
            await Windows.System.Launcher.LaunchUriAsync(new Uri("https://www.adprovider.example/en/adcenter/principal.html"));
        }

        public void ShowFeedback()
        {
            var item = AdList.ElementAtOrDefault(SelectedIndex);
            if (item == null)
                return;
            // The query joins device, session, token, app, unit and the selected item's resource
            // and material ids; a null value from the conditional accesses interpolates as an
            // empty string.
            AdManager.ShowPopupWebView($"https://feedback.ad.adprovider.example?did={DeviceInfo.Info.DeviceId}&sessionId={ApplicationManager2.AccessToken?.SessionId}&token={ApplicationManager2.AccessToken?.Token}&appId={ApplicationManager2.AppId}&unitId={item.AdUnitId}&resourceId={item.Ad?.ResourceId}&materialId={item.Ad?.MaterialId}");
        }
        /// <summary>
        /// Unlike the web and video paths, AdList is not cleared first. Example: with [old] and
        /// SelectedIndex 0, adding gives two items, 0 differs from 1 so SelectedIndex becomes 1.
        /// Trimming then removes old and resets SelectedIndex to 0, the new item.
        /// </summary>
        async private Task ShowImageAd(Advertisement advertisement, ImageMedia media)
        {
            var url = media.Url;

            // Image caches
            var source = await ImageCache.Instance.GetFromCacheAsync(new Uri(url), CachePath);

            var item = new AdvertisementDisplayItem()
            {
                AdUnitId = AdUnitId,
                AdType = AdCategory.Interstitial,
                Ad = advertisement,
                Source = source,
                ClickHandler = _clickHandler
            };
            AdList.Add(item);
            // After a Clear the list holds one item, so an index of 0 stays 0.
            if (SelectedIndex == AdList.Count - 1)
            {
                SelectedIndex = 0;
            }
            else
            {
                SelectedIndex += 1;
            }
            _tryRemoveOutdatedItem(item);
            AdUnitEnable = true;
            _isFirstRequest = false;
            // Show reporting runs after all display state is set, so nothing below depends on
            // returning to the UI thread.
            await item.ReportShowAd().ConfigureAwait(false);
        }
        /// <summary>
        /// Shows a page from the ad's URL, falling back to a blank page when it is empty; this path
        /// sends no show report and is the only one that passes the in-app web view handler.
        /// </summary>
        private void ShowWebAd(Advertisement advertisement, WebMedia media)
        {
            AdList.Clear();
            var url = media.Url;
            var item = new AdvertisementDisplayItem()
            {
                AdUnitId = AdUnitId,
                AdType = AdCategory.Interstitial,
                Ad = advertisement,
                Url = new Uri(string.IsNullOrEmpty(url) ? "about:blank" : url),
                ClickHandler = _clickHandler,
                InAppWebViewHandler = _inAppWebViewHandler
            };
            AdList.Add(item);
            if (SelectedIndex == AdList.Count - 1)
            {
                SelectedIndex = 0;
            }
            else
            {
                SelectedIndex += 1;
            }
            _tryRemoveOutdatedItem(item);
            AdUnitEnable = true;
            _isFirstRequest = false;
        }
        /// <summary>
        /// Loads the video through the file cache and wraps it in a MediaSource; the countdown and
        /// window tracking begin only when opening completes.
        /// </summary>
        async private Task ShowVideoAd(Advertisement advertisement, VideoMedia media)
        {
            AdList.Clear();
            var url = media.Url;

            // File caches
            var file = await FileCache.Instance.GetFromCacheAsync(new Uri(url), CachePath);
            var mediaSource = MediaSource.CreateFromStorageFile(file);
            // Subscribed before the item is displayed so the open result is handled by
            // Media_OpenOperationCompleted.
            mediaSource.OpenOperationCompleted += Media_OpenOperationCompleted;

            var item = new AdvertisementDisplayItem()
            {
                AdUnitId = AdUnitId,
                AdType = AdCategory.Interstitial,
                Ad = advertisement,
                MediaSource = mediaSource,
                ClickHandler = _clickHandler
            };
            AdList.Add(item);
            if (SelectedIndex == AdList.Count - 1)
            {
                SelectedIndex = 0;
            }
            else
            {
                SelectedIndex += 1;
            }
            _tryRemoveOutdatedItem(item);
            AdUnitEnable = true;
            // On the first fetch this keeps Init from starting refresh; when a refresh tick brings
            // a video, the running timer is stopped here.
            _isRefreshEnable = false;
            StopTimer();
            _isFirstRequest = false;
            await item.ReportShowAd().ConfigureAwait(false);
        }
        /// <summary>
        /// On an open error the ad closes on the UI thread. Otherwise the first item gets volume 0
        /// or 1 from IsMute, and the countdown starts from the duration rounded up, so 14.2 seconds
        /// gives 15.
        /// </summary>
        private void Media_OpenOperationCompleted(MediaSource sender, MediaSourceOpenOperationCompletedEventArgs args)
        {
            if (args.Error != null)
            {
                DispatcherHelper.SafeInvoke(Close);
                return;
            }

            var item = AdList.FirstOrDefault();
            item?.SetMediaVolume(IsMute ? 0 : 1);
            var countDown = (int)Math.Ceiling(sender.Duration.Value.TotalSeconds);
            _startCountDownTimer(countDown);
            DispatcherHelper.SafeInvoke(() =>
            {
                IsMuteVisible = true;

                // Activated
                var window = CoreWindow.GetForCurrentThread();
                // Removing before adding keeps a single subscription when media opens more than
                // once.
                window.Activated -= OnWindowActivated;
                window.Activated += OnWindowActivated;

                // Visibility
                window.VisibilityChanged -= OnVisibilityChanged;
                window.VisibilityChanged += OnVisibilityChanged;
            });
        }
        private void OnWindowActivated(CoreWindow sender, WindowActivatedEventArgs args)
        {
            // Any state other than Deactivated counts as active.
            _isActivated = args.WindowActivationState != CoreWindowActivationState.Deactivated;
            _tryUpdateCounterState();
        }
        private void OnVisibilityChanged(CoreWindow sender, VisibilityChangedEventArgs args)
        {
            _tryUpdateCounterState();
        }
        /// <summary>
        /// The countdown and media run only when the window is both visible and activated; either
        /// condition failing pauses them.
        /// </summary>
        private void _tryUpdateCounterState()
        {
            if (!CoreWindow.GetForCurrentThread().Visible)
            {
                _pauseMediaAndCounter();
                return;
            }
            if (!_isActivated)
            {
                _pauseMediaAndCounter();
                return;
            }

            _resumeMediaAndCounter();
        }
        /// <summary>
        /// Does nothing once the countdown has finished or when there is no item to pause.
        /// </summary>
        private void _pauseMediaAndCounter()
        {
            if (IsCompleted)
            {
                return;
            }
            var item = AdList.FirstOrDefault();
            if (item == null)
            {
                return;
            }
            item.PauseMedia();
            _stopCountDownTimer();
        }
        private void _resumeMediaAndCounter()
        {
            if (IsCompleted)
            {
                return;
            }
            var item = AdList.FirstOrDefault();
            if (item == null)
            {
                return;
            }
            item.ResumeMedia();
            // The timer may not exist yet, in which case only the media resumes.
            _countDownTimer?.Start();
        }
        /// <summary>
        /// Runs on the UI thread and creates the timer once with a one second interval. The
        /// countdown is a local captured by the Tick handler. Example: 3 shows "3S", then ticks
        /// show 2S, 1S and 0S; at 0 the timer stops, IsCompleted becomes true and the counter
        /// hides.
        /// </summary>
        private void _startCountDownTimer(int duration)
        {
            DispatcherHelper.SafeInvoke(() =>
            {
                IsCompleted = false;
                _countDownTimer?.Stop();
                if (_countDownTimer == null)
                {
                    _countDownTimer = new DispatcherTimer();
                    _countDownTimer.Interval = TimeSpan.FromSeconds(1);
                }

                var countDown = duration;

                IsCountDownVisible = true;
                TipsContent = $"{countDown}S";

                _countDownTimer.Start();
                _countDownTimer.Tick += (sender, o) =>
                {
                    /* Prevent inaccurate numbers caused by time error */
                    if (countDown > 0)
                    {
                        countDown--;
                    }

                    TipsContent = $"{countDown}S";

                    if (countDown == 0)
                    {
                        _stopCountDownTimer();
                        IsCompleted = true;
                        IsCountDownVisible = false;
                    }
                };
            });
        }
        /// <summary>
        /// Stopping keeps the timer and its captured countdown value, so a later Start continues
        /// from where it paused.
        /// </summary>
        private void _stopCountDownTimer()
        {
            _countDownTimer?.Stop();
        }
        /// <summary>
        /// Changes the first item's volume only and leaves IsMute as it is.
        /// </summary>
        public void MediaMute()
        {
            var item = AdList.FirstOrDefault();
            if (item == null)
            {
                return;
            }

            item.SetMediaVolume(0);
        }
        public void MediaUnmute()
        {
            var item = AdList.FirstOrDefault();
            if (item == null)
            {
                return;
            }

            item.SetMediaVolume(1);
        }
        /// <summary>
        /// Keeps only refItem, disposing MediaSource on removed media items; with zero or one item
        /// it returns without changing SelectedIndex.
        /// </summary>
        private void _tryRemoveOutdatedItem(AdvertisementDisplayItem refItem)
        {
            if (AdList.Count <= 1)
                return;
            // The ToList snapshot is needed because removing from AdList while enumerating the
            // Where query would throw.
            var deleteItemList = AdList.Where(i => i != refItem).ToList();
            foreach (var item in deleteItemList)
            {
                if (item.IsMedia)
                {
                    item.MediaSource.Dispose();
                }

                AdList.Remove(item);
            }
            // refItem is now the only element, so index 0 selects it.
            SelectedIndex = 0;
        }

        /// <summary>
        /// Each setter below skips equal values and otherwise stores through SetProperty, which
        /// raises the change notification for bindings.
        /// </summary>
        public ObservableCollection<AdvertisementDisplayItem> AdList
        {
            get { return _adList; }
            set
            {
                if (_adList == value)
                    return;
                SetProperty(ref _adList, value);
            }
        }

        public int SelectedIndex
        {
            get { return _selectedIndex; }
            set
            {
                if (_selectedIndex == value)
                    return;
                SetProperty(ref _selectedIndex, value);
            }
        }

        public bool IsCompleted
        {
            get { return _isCompleted; }
            set
            {
                if (_isCompleted == value)
                    return;
                SetProperty(ref _isCompleted, value);
            }
        }
        public bool IsMuteVisible
        {
            get => _isMuteVisible;
            set
            {
                if (_isMuteVisible == value)
                    return;

                SetProperty(ref _isMuteVisible, value);
            }
        }
        public bool IsCountDownVisible
        {
            get => _isCountDownVisible;
            set
            {
                if (_isCountDownVisible == value)
                    return;

                SetProperty(ref _isCountDownVisible, value);
            }
        }
        public string TipsContent
        {
            get => _tipsContent;
            set
            {
                if (_tipsContent == value)
                    return;

                SetProperty(ref _tipsContent, value);
            }
        }
        /// <summary>
        /// Starts true, and Media_OpenOperationCompleted reads it to set the volume to 0 or 1.
        /// </summary>
        public bool IsMute
        {
            get => _isMute;
            set
            {
                if (_isMute == value)
                    return;

                SetProperty(ref _isMute, value);
            }
        }
        /// <summary>
        /// Any running timer is stopped first. A non-positive interval leaves refresh off, and the
        /// first call creates a timer whose tick fetches the next ad.
        /// </summary>
        private void StartTimer()
        {
            _timer?.Stop();

            if (_refreshInterval <= 0)
                return;
            if (_timer == null)
            {
                _timer = new DispatcherTimer();
                _timer.Interval = new TimeSpan(0, 0, _refreshInterval);
                _timer.Tick += async (sender, o) =>
                {
                    await GetNextAd();
                };
            }
            _timer.Start();
        }
        private void StopTimer()
        {
            _timer?.Stop();
        }
    }
}
