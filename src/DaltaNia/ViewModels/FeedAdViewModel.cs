/*
 * Drives a feed advertisement slot that fetches one ad at a time and shows it as an image, a web
 * page or a video. Init clears the caches, loads the first ad through GetNextAd, and may start a
 * refresh timer that calls GetNextAd again at each interval. Each Show method adds a display item
 * to AdList and then removes every other item, so the slot ends up holding only the newest ad.
 * Video ads switch off refreshing and instead run a per-second countdown, which pauses and resumes
 * with the window's activation and visibility. Close completes the shared TaskCompletionSource,
 * stops both timers, unhooks the window events and notifies the close handler.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using DaltaNia.Models;
using DaltaNia.Services.Apis;
using DaltaNia.Services.Core.Common;
using DaltaNia.Utilities;
using DaltaNia.Utilities.Cache;
using static DaltaNia.Utilities.DeviceInfo;
using Windows.Media.Core;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Media.Imaging;

#nullable enable


namespace DaltaNia.ViewModels
{
    internal class FeedAdViewModel : BaseAdViewModel
    {
        /// <summary>
        /// Set only by OnWindowActivated and false until the first activation event arrives, so
        /// until then any counter update pauses playback.
        /// </summary>
        private bool _isActivated;
        private DispatcherTimer? _timer;
        private int _selectedIndex;

        /// <summary>
        /// Cleared after each ad is shown; nothing in this class reads it.
        /// </summary>
        private bool _isFirstRequest = true;
        /// <summary>
        /// Turned off once a video ad is shown, so Init will not start the refresh timer
        /// afterwards.
        /// </summary>
        private bool _isRefreshEnable = true;
        private bool _isCompleted;

        /// <summary>
        /// Seconds between refreshes. Each GetNextAd overwrites it from the access token, and a
        /// value of zero or less stops StartTimer from creating a timer at all.
        /// </summary>
        private int _refreshInterval = 10;
        private ObservableCollection<AdvertisementDisplayItem> _adList = new ObservableCollection<AdvertisementDisplayItem>();
        private bool _isMuteVisible;
        private bool _isCountDownVisible;
        private string _tipsContent;
        private double _height;
        private double _width;
        private DispatcherTimer? _countDownTimer;
        private bool _isMute = true;

        /// <summary>
        /// These handlers are copied into each display item when the item is built, so they must be
        /// set before the ad loads to take effect.
        /// </summary>
        private Action<AdCloseEventArgs2>? _closeHandler;
        private Action<AdClickEventArgs2>? _clickHandler;
        private Action<AdWebArgs>? _inAppWebViewHandler;

        public FeedAdViewModel()
        {
        }

        /// <summary>
        /// Cache clearing finishes before the first request. The timer starts only if that request
        /// did not already close the slot, because Close completes Tcs.
        /// </summary>
        public override async void Init(string adUnit, AdCategory adType, TaskCompletionSource<ProcessResult> tcs, IAdSettingOptions options)
        {
            base.Init(adUnit, adType, tcs, options);

            // A fresh list goes to each ClearAsync call, and it is emptied between the two calls
            // so the image cache's entries are not handed to the file cache.
            List<string> removeKeys = new List<string>();
            await ImageCache.Instance.ClearAsync(ImageCache.Instance.CacheDuration, CachePath, removeKeys);
            removeKeys.Clear();
            await FileCache.Instance.ClearAsync(FileCache.Instance.CacheDuration, CachePath, removeKeys);

            await GetNextAd();
            if (!Tcs.Task.IsCompleted)
            {
                if (_isRefreshEnable) StartTimer();
            }
        }

        public ObservableCollection<AdvertisementDisplayItem> AdList
        {
            get => _adList;
            set
            {
                if (_adList == value) return;
                // Every setter below has the same shape: it returns early on an equal value and
                // otherwise calls SetProperty to store the value and raise the change
                // notification.
                SetProperty(ref _adList, value);
            }
        }

        public int SelectedIndex
        {
            get => _selectedIndex;

            set
            {
                if (_selectedIndex == value) return;
                SetProperty(ref _selectedIndex, value);
            }
        }

        public bool IsCompleted
        {
            get => _isCompleted;
            set
            {
                if (_isCompleted == value) return;
                SetProperty(ref _isCompleted, value);
            }
        }

        public bool IsMuteVisible
        {
            get => _isMuteVisible;
            set
            {
                if (_isMuteVisible == value) return;
                SetProperty(ref _isMuteVisible, value);
            }
        }

        public bool IsCountDownVisible
        {
            get => _isCountDownVisible;
            set
            {
                if (_isCountDownVisible == value) return;
                SetProperty(ref _isCountDownVisible, value);
            }
        }

        public string TipsContent
        {
            get => _tipsContent;
            set
            {
                if (_tipsContent == value) return;
                SetProperty(ref _tipsContent, value);
            }
        }

        public bool IsMute
        {
            get => _isMute;
            set
            {
                if (_isMute == value) return;
                SetProperty(ref _isMute, value);
            }
        }

        public double Height
        {
            get => _height;
            set
            {
                if (_height == value) return;
                SetProperty(ref _height, value);
            }
        }

        public double Width
        {
            get => _width;
            set
            {
                if (_width == value) return;
                SetProperty(ref _width, value);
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

        private void OnWindowActivated(CoreWindow sender, WindowActivatedEventArgs args)
        {
            // Any state except Deactivated, such as CodeActivated or PointerActivated, counts as
            // active.
            _isActivated = args.WindowActivationState != CoreWindowActivationState.Deactivated;

            _tryUpdateCounterState();
        }

        private void OnVisibilityChanged(CoreWindow sender, VisibilityChangedEventArgs args)
        {
            _tryUpdateCounterState();
        }

        /// <summary>
        /// Playback and countdown run only while the window is both visible and activated; either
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

        private void _pauseMediaAndCounter()
        {
            // After the countdown has finished, pause and resume requests are ignored.
            if (IsCompleted) return;
            var ad = AdList.FirstOrDefault();
            if (ad == null) return;
            ad.PauseMedia();
            _stopCountDownTimer();
        }

        private void _resumeMediaAndCounter()
        {
            if (IsCompleted) return;
            var ad = AdList.FirstOrDefault();
            if (ad == null) return;
            ad.ResumeMedia();
            // Restarts the existing countdown timer without resetting its remaining seconds; if no
            // countdown was ever started this does nothing.
            _countDownTimer?.Start();
        }

        /// <summary>
        /// Runs on the UI thread through DispatcherHelper. One DispatcherTimer is created lazily
        /// and reused. For a duration of 13, TipsContent reads "13S", and after 13 ticks it reaches
        /// "0S", the timer stops, IsCompleted becomes true and the countdown is hidden.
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
                // The tick handler keeps its own copy of countDown, so the remaining seconds
                // belong to this call only.
                _countDownTimer.Tick += (sender, o) =>
                {
                    // The guard keeps the value from going below zero.
                    if (countDown > 0) countDown--;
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

        private void _stopCountDownTimer()
        {
            _countDownTimer?.Stop();
        }
        
        public async void ShowProvider()
        {
            await Windows.System.Launcher.LaunchUriAsync(new Uri("https://www.adcenter.example/en/adcenter/principal.html"));
        }
        
        public void ShowFeedback()
        {
            // Uses the selected item, not the first one, so the feedback query carries that ad's
            // unit, resource and material identifiers.
            var ad = AdList.ElementAtOrDefault(SelectedIndex);
            if (ad == null) return;
            // Query values come from the device id and the access token's session and token, plus
            // the app, unit, resource and material ids; values that are null become empty strings
            // in the interpolation.
            AdManager.ShowPopupWebView($"https://feedback.adcenter.example?did={Info.DeviceId}&sessionId={ApplicationManager2.AccessToken?.SessionId}&token={ApplicationManager2.AccessToken?.Token}&appId={ApplicationManager2.AppId}&unitId={ad.AdUnitId}&resourceId={ad.Ad?.ResourceId}&materialId={ad.Ad?.MaterialId}");
        }

        /// <summary>
        /// Reports the close for the selected ad first, then runs the normal Close path.
        /// </summary>
        public void ManuallyClose()
        {
            var ad = AdList.ElementAtOrDefault(SelectedIndex);
            if (ad != null)
            {
                ad.ReportClose();
            }
            Close();
        }

        public void Close()
        {
            // TrySetResult lets Close run more than once without throwing, and Init checks this
            // task to learn whether loading already ended the slot.
            Tcs.TrySetResult(new ProcessResult());

            StopTimer();
            _stopCountDownTimer();
            // Removing handlers that were never added has no effect, so this holds for image and
            // web ads too.
            CoreWindow.GetForCurrentThread().Activated -= OnWindowActivated;
            CoreWindow.GetForCurrentThread().VisibilityChanged -= OnVisibilityChanged;

            _closeHandler?.Invoke(new AdCloseEventArgs2 { UnitId = AdUnitId });
        }

        /// <summary>
        /// Volume is changed on the first item only; the IsMute property is left as it was.
        /// </summary>
        public void MediaMute()
        {
            var ad = AdList.FirstOrDefault();
            if (ad == null) return;
            ad.SetMediaVolume(0);
        }

        public void MediaUnmute()
        {
            var ad = AdList.FirstOrDefault();
            if (ad == null) return;
            ad.SetMediaVolume(1);
        }

        /// <summary>
        /// Each failure path closes the slot: no unit id, a failed request, a result that is not an
        /// ad list, an ad with no media, or media with no known kind. When several media kinds are
        /// present, image wins over web, and web wins over video.
        /// </summary>
        private async Task GetNextAd()
        {
            if (string.IsNullOrEmpty(AdUnitId))
            {
                Close();
                return;
            }

            var adApi = new AdApi();
            var result = await adApi.GetAdAsync(AdUnitId, string.IsNullOrEmpty(MediaType) ? null : MediaType);
            if (!result.ReturnValue)
            {
                Close();
                return;
            }

            var ads = result.Tag as List<Advertisement>;
            if (ads == null)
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

            // The rotation interval is read on every fetch, but a running refresh timer keeps the
            // interval it was created with.
            if (ApplicationManager2.AccessToken.AdRotationInterval > 0)
            {
                _refreshInterval = ApplicationManager2.AccessToken.AdRotationInterval;
            }
            else
            {
                _refreshInterval = 0;
            }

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
        /// The new item is added before the old ones are dropped, so the list briefly holds both.
        /// For example, with one old item and SelectedIndex 0, adding makes Count 2, SelectedIndex
        /// becomes 1, then _tryRemoveOutdatedItem removes the old item and resets SelectedIndex to
        /// 0.
        /// </summary>
        private async Task ShowImageAd(Advertisement advertisement, ImageMedia media)
        {
            Width = media.Size.Width;
            Height = media.Size.Height;
            var url = media.Url;
            var img = await ImageCache.Instance.GetFromCacheAsync(new Uri(url), CachePath);
            var model = new AdvertisementDisplayItem()
            {
                AdUnitId = AdUnitId,
                AdType = AdCategory.Feed,
                Ad = advertisement,
                Source = img,
                ClickHandler = _clickHandler
            };
            AdList.Add(model);
            if (SelectedIndex == AdList.Count - 1)
            {
                SelectedIndex = 0;
            }
            else
            {
                SelectedIndex++;
            }

            _tryRemoveOutdatedItem(model);

            AdUnitEnable = true;
            _isFirstRequest = false;
            // ConfigureAwait(false) lets the rest of the method resume off the UI thread; nothing
            // runs after this await.
            await model.ReportShowAd().ConfigureAwait(false);
        }

        /// <summary>
        /// The list is cleared first, so the new item is the only one and _tryRemoveOutdatedItem
        /// finds nothing to remove.
        /// </summary>
        private void ShowWebAd(Advertisement advertisement, WebMedia media)
        {
            Width = media.Size.Width;
            Height = media.Size.Height;
            AdList.Clear();
            var url = media.Url;
            var model = new AdvertisementDisplayItem()
            {
                AdUnitId = AdUnitId,
                AdType = AdCategory.Feed,
                Ad = advertisement,
                Url = new Uri(string.IsNullOrEmpty(url) ? "about:blank" : url),
                ClickHandler = _clickHandler,
                InAppWebViewHandler = _inAppWebViewHandler
            };
            AdList.Add(model);
            
            if (SelectedIndex == AdList.Count - 1)
            {
                SelectedIndex = 0;
            }
            else
            {
                SelectedIndex++;
            }
            
            _tryRemoveOutdatedItem(model);

            AdUnitEnable = true;
            _isFirstRequest = false;
        }

        /// <summary>
        /// The video file is fetched through the file cache and wrapped in a MediaSource. Its
        /// duration, volume and window hooks are handled only when the source finishes opening.
        /// </summary>
        private async Task ShowVideoAd(Advertisement advertisement, VideoMedia media)
        {
            Width = media.Size.Width;
            Height = media.Size.Height;
            AdList.Clear();
            var url = media.Url;
            var file = await FileCache.Instance.GetFromCacheAsync(new Uri(url), CachePath);
            var source = MediaSource.CreateFromStorageFile(file);
            source.OpenOperationCompleted += Media_OpenOperationCompleted;
            var model = new AdvertisementDisplayItem()
            {
                AdUnitId = AdUnitId,
                AdType = AdCategory.Feed,
                Ad = advertisement,
                MediaSource = source,
                ClickHandler = _clickHandler
            };
            AdList.Add(model);
            if (SelectedIndex == AdList.Count - 1)
            {
                SelectedIndex = 0;
            }
            else
            {
                SelectedIndex++;
            }

            _tryRemoveOutdatedItem(model);

            AdUnitEnable = true;
            // A video disables rotation: the refresh timer is stopped and Init will not start it
            // again.
            _isRefreshEnable = false;
            StopTimer();
            _isFirstRequest = false;
            await model.ReportShowAd().ConfigureAwait(false);
        }

        /// <summary>
        /// This handler need not run on the UI thread, so Close and the window subscriptions are
        /// marshalled through DispatcherHelper.
        /// </summary>
        private void Media_OpenOperationCompleted(MediaSource sender, MediaSourceOpenOperationCompletedEventArgs args)
        {
            if (args.Error != null)
            {
                DispatcherHelper.SafeInvoke(Close);
                return;
            }

            var ad = AdList.FirstOrDefault();
            if (ad != null)
            {
                ad.SetMediaVolume(IsMute ? 0 : 1);
            }

            // The duration is rounded up to whole seconds, for example 12.3 seconds gives a
            // 13-second countdown.
            var countDown = (int)Math.Ceiling(sender.Duration.Value.TotalSeconds);
            _startCountDownTimer(countDown);
            DispatcherHelper.SafeInvoke(() =>
            {
                IsMuteVisible = true;
                var window = CoreWindow.GetForCurrentThread();
                // Each handler is removed before it is added, so opening another source does not
                // attach the same handler twice.
                window.Activated -= OnWindowActivated;
                window.Activated += OnWindowActivated;
                window.VisibilityChanged -= OnVisibilityChanged;
                window.VisibilityChanged += OnVisibilityChanged;
            });
        }

        #region private

        /// <summary>
        /// The items are copied with ToList before removal, so AdList is not changed while it is
        /// being enumerated. Media items have their MediaSource disposed before they leave the
        /// list.
        /// </summary>
        private void _tryRemoveOutdatedItem(AdvertisementDisplayItem refItem)
        {
            if (AdList.Count <= 1) return;
            var items = AdList.Where(i => i != refItem).ToList();
            foreach (var item in items)
            {
                if (item.IsMedia)
                {
                    item.MediaSource.Dispose();
                }

                AdList.Remove(item);
            }

            SelectedIndex = 0;
        }

        /// <summary>
        /// The Tick handler is attached only when the timer is first created, so calling StartTimer
        /// again does not duplicate refreshes. Each tick awaits GetNextAd, which adds the next ad
        /// and drops the previous one.
        /// </summary>
        private void StartTimer()
        {
            _timer?.Stop();
            if (_refreshInterval <= 0) return;
            if (_timer == null)
            {
                _timer = new DispatcherTimer();
                // Built from whole seconds, for example an interval of 10 gives a ten-second tick.
                _timer.Interval = new TimeSpan(0, 0, _refreshInterval);
                _timer.Tick += async (sender, o) => { await GetNextAd(); };
            }

            _timer.Start();
        }

        private void StopTimer()
        {
            _timer?.Stop();
        }

        #endregion
    }
}
