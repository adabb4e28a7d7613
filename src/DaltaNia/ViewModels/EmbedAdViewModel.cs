/*
 * Runs an embedded ad slot. Init clears cached images and files for CachePath, fetches one ad for
 * the unit and shows it as an image, web or video item in AdList. The view binds to AdList,
 * SelectedIndex, size, mute and countdown properties. While refresh is on, a DispatcherTimer
 * fetches a new ad at the token's rotation interval, and each new item becomes the only one left
 * in the list. A video ad turns rotation off and runs a one-second countdown over the clip
 * instead; the countdown pauses and resumes with window activation and visibility. Any failed
 * fetch or media error ends in Close, which completes the task given to Init, stops both timers,
 * unhooks window events and calls the close callback.
 */
using DaltaNia.Models;
using DaltaNia.Services.Apis;
using DaltaNia.Services.Core.Common;
using DaltaNia.Utilities;
using DaltaNia.Utilities.Cache;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Media.Core;
using Windows.Storage;
using Windows.System;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media.Animation;
using Windows.UI.Xaml.Media.Imaging;

namespace DaltaNia.ViewModels
{
    /// <summary>
    /// AdUnitId, Tcs, CachePath, MediaType and AdUnitEnable used below come from BaseAdViewModel.
    /// </summary>
    internal class EmbedAdViewModel : BaseAdViewModel
    {
        /// <summary>
        /// Cleared after any ad has been put into AdList.
        /// </summary>
        bool _isFirstRequest = true;
        /// <summary>
        /// Gates StartTimer in Init. ShowVideoAd clears it, so a video ad is not replaced by the
        /// refresh timer.
        /// </summary>
        bool _isRefreshEnable = true;
        /// <summary>
        /// Seconds between fetches. Init reaches StartTimer only after GetNextAd got past its early
        /// closes, and by then GetNextAd has overwritten this default from the token.
        /// </summary>
        int _refreshInterval = 10;

        /// <summary>
        /// Starts false, so until the first Activated event arrives, _tryUpdateCounterState keeps
        /// the video and countdown paused.
        /// </summary>
        bool _isActivated;

        #region Binding Fields-related
        /// <summary>
        /// Rotation timer, created lazily by StartTimer and reused afterwards.
        /// </summary>
        DispatcherTimer _timer;
        int _selectedIndex;
        ObservableCollection<AdvertisementDisplayItem> _adList = new ObservableCollection<AdvertisementDisplayItem>();
        bool _isCompleted;
        bool _isMuteVisible;
        bool _isCountDownVisible;
        string _tipsContent;

        /// <summary>
        /// Default true, so a video opens silent. Only Media_OpenOperationCompleted reads it;
        /// setting it does not change the player's volume.
        /// </summary>
        bool _isMute = true;
        int _height;
        int _width;
        #endregion

        /// <summary>
        /// One-second timer for the video countdown, created on first use and reused for later
        /// videos.
        /// </summary>
        DispatcherTimer _countDownTimer;

        /// <summary>
        /// Callbacks may be null; the click and web handlers are copied into each new display item,
        /// and the close handler is called from Close.
        /// </summary>
        Action<AdCloseEventArgs2> _closeHandler;
        Action<AdClickEventArgs2> _clickHandler;
        Action<AdWebArgs> _inAppWebViewHandler;
        #region Properties
        /// <summary>
        /// Each setter here returns early when the value is unchanged, so SetProperty is only
        /// reached on a real change.
        /// </summary>
        public ObservableCollection<AdvertisementDisplayItem> AdList
        {
            get => _adList;
            set
            {
                if (_adList == value)
                {
                    return;
                }

                SetProperty(ref _adList, value);
            }
        }
        /// <summary>
        /// Index of the item the view shows. After every display step it ends at 0, because the
        /// list is cut back to one item.
        /// </summary>
        public int SelectedIndex
        {
            get => _selectedIndex;
            set
            {
                if (_selectedIndex == value)
                {
                    return;
                }

                SetProperty(ref _selectedIndex, value);
            }
        }
        /// <summary>
        /// Set true when the video countdown reaches zero. After that, the pause and resume helpers
        /// do nothing.
        /// </summary>
        public bool IsCompleted
        {
            get => _isCompleted;
            set
            {
                if (_isCompleted == value)
                {
                    return;
                }

                SetProperty(ref _isCompleted, value);
            }
        }
        public bool IsMuteVisible
        {
            get => _isMuteVisible;
            set
            {
                if (_isMuteVisible == value)
                {
                    return;
                }

                SetProperty(ref _isMuteVisible, value);
            }
        }
        public bool IsCountDownVisible
        {
            get => _isCountDownVisible;
            set
            {
                if (_isCountDownVisible == value)
                {
                    return;
                }

                SetProperty(ref _isCountDownVisible, value);
            }
        }
        public string TipsContent
        {
            get => _tipsContent;
            set
            {
                if (_tipsContent == value)
                {
                    return;
                }

                SetProperty(ref _tipsContent, value);
            }
        }

        public bool IsMute
        {
            get => _isMute;
            set
            {
                if (_isMute == value)
                {
                    return;
                }

                SetProperty(ref _isMute, value);
            }
        }

        /// <summary>
        /// Height and Width are copied from the size of the media being shown.
        /// </summary>
        public int Height
        {
            get => _height;
            set
            {
                if (_height == value)
                {
                    return;
                }

                SetProperty(ref _height, value);
            }
        }

        public int Width
        {
            get => _width;
            set
            {
                if (_width == value)
                {
                    return;
                }

                SetProperty(ref _width, value);
            }
        }
        #endregion

        /// <summary>
        /// Clears both caches, then does the first fetch. The rotation timer starts only if that
        /// fetch did not close the slot (Tcs still pending) and refresh is still on (a video ad
        /// turns it off).
        /// </summary>
        public async override void Init(string adUnit, AdCategory adType, TaskCompletionSource<ProcessResult> tcs, IAdSettingOptions options)
        {
            base.Init(adUnit, adType, tcs, options);

            // Receives the keys reported by the image cache clear; it is emptied before being
            // passed to the file cache clear.
            var removedKeys = new List<string>();
            await ImageCache.Instance.ClearAsync(ImageCache.Instance.CacheDuration, CachePath, removedKeys);
            removedKeys.Clear();
            await FileCache.Instance.ClearAsync(FileCache.Instance.CacheDuration, CachePath, removedKeys);

            await GetNextAd();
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
        /// <summary>
        /// To set the inAppWebview handler directly.
        /// </summary>
        /// <param name="inAppWebViewHandler"></param>
        public void SetOnInAppWebViewHandler(Action<AdWebArgs> inAppWebViewHandler)
        {
            _inAppWebViewHandler = inAppWebViewHandler;
        }

        /// <summary>
        /// Reports the close for the current item, then closes. The failure paths call Close
        /// directly and report nothing.
        /// </summary>
        public void ManuallyClose()
        {
            var adItem = AdList.ElementAtOrDefault(SelectedIndex);
            if (adItem != null)
            {
                adItem.ReportClose();
            }

            Close();
        }

        /// <summary>
        /// May run more than once. TrySetResult keeps the first result only, but the close callback
        /// is invoked on every call.
        /// </summary>
        public void Close()
        {
            Tcs.TrySetResult(new ProcessResult());

            StopTimer();
            _stopCountDownTimer();
            CoreWindow.GetForCurrentThread().Activated -= OnWindowActivated;
            CoreWindow.GetForCurrentThread().VisibilityChanged -= OnVisibilityChanged;

            _closeHandler?.Invoke(new AdCloseEventArgs2 { UnitId = AdUnitId });
        }

        /// <summary>
        /// Opens the ad provider's information page in the system's default browser.
        /// </summary>
        public async void ShowProvider()
        {
            await Launcher.LaunchUriAsync(new Uri("https://www.adprovider.example/en/adcenter/principal.html"));
        }

        /// <summary>
        /// Does nothing when no item is at SelectedIndex. Otherwise builds a feedback URL from
        /// device, session, token, app, unit, resource and material ids, and shows it in a popup
        /// web view; null tokens or ads interpolate as empty values.
        /// </summary>
        public void ShowFeedback()
        {
            var adItem = AdList.ElementAtOrDefault(SelectedIndex);

            if (adItem == null)
            {
                return;
            }

            string url = @$"https://feedback.adprovider.example?did={DeviceInfo.Info.DeviceId}&sessionId={ApplicationManager2.AccessToken?.SessionId}&token={ApplicationManager2.AccessToken?.Token}&appId={ApplicationManager2.AppId}&unitId={adItem.AdUnitId}&resourceId={adItem.Ad?.ResourceId}&materialId={adItem.Ad?.MaterialId}";

            AdManager.ShowPopupWebView(url);
        }

        /// <summary>
        /// Called by Init and by every rotation tick. Each failure (no unit id, failed call, a Tag
        /// that is not a list, an ad without media, an unknown media kind) closes the slot, which
        /// also stops rotation.
        /// </summary>
        async Task GetNextAd()
        {
            if (string.IsNullOrEmpty(AdUnitId))
            {
                Close();
                return;
            }

            AdApi adApi = new AdApi();
            // Asks for one ad; an empty MediaType is sent as null.
            ProcessResult result = await adApi.GetAdAsync(AdUnitId,
                                         string.IsNullOrEmpty(MediaType) ? null : MediaType,
                                         1);
            if (!result.ReturnValue)
            {
                Close();
                return;
            }

            var data = result.Tag as List<Advertisement>;
            if (data == null)
            {
                Close();
                return;
            }

            Advertisement ad = data.FirstOrDefault();
            if (ad?.Media == null)
            {
                Close();
                return;
            }

            // A zero or negative rotation interval becomes 0, which makes StartTimer return
            // without starting the timer.
            if (ApplicationManager2.AccessToken.AdRotationInterval > 0)
            {
                _refreshInterval = ApplicationManager2.AccessToken.AdRotationInterval;
            }
            else
            {
                _refreshInterval = 0;
            }

            // When several media kinds are present, image wins over web, and web over video.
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
        /// Downloads the image through the image cache, adds the new item next to the old one, then
        /// prunes the old one.
        /// </summary>
        async Task ShowImageAd(Advertisement advertisement, ImageMedia media)
        {
            Width = media.Size.Width;
            Height = media.Size.Height;
            string imageUrl = media.Url;
            var bitmapImage = await ImageCache.Instance.GetFromCacheAsync(new Uri(imageUrl), CachePath);

            AdvertisementDisplayItem adItem = new AdvertisementDisplayItem
            {
                AdUnitId = AdUnitId,
                AdType = AdCategory.Embeded,
                Ad = advertisement,
                Source = bitmapImage,
                ClickHandler = _clickHandler
            };
            AdList.Add(adItem);
            // Example: the list held one item at index 0. After the add, Count is 2, so
            // SelectedIndex moves to 1; the prune then removes the old item and resets the index
            // to 0. On the first ad, Count is 1 and the index stays 0.
            if (SelectedIndex == AdList.Count - 1)
            {
                SelectedIndex = 0;
            }
            else
            {
                SelectedIndex = SelectedIndex + 1;
            }

            _tryRemoveOutdatedItem(adItem);

            AdUnitEnable = true;

            _isFirstRequest = false;

            // Nothing follows the impression report, so resuming off the UI thread does not matter
            // here.
            await adItem.ReportShowAd().ConfigureAwait(false);
        }

        /// <summary>
        /// Clears the list before adding, so the prune step below finds one item and returns early.
        /// It gets the in-app web view handler as well as the click handler.
        /// </summary>
        void ShowWebAd(Advertisement advertisement, WebMedia media)
        {
            Width = media.Size.Width;
            Height = media.Size.Height;
            AdList.Clear();
            string url = media.Url;
            var adItem = new AdvertisementDisplayItem
            {
                AdUnitId = AdUnitId,
                AdType = AdCategory.Embeded,
                Ad = advertisement,
                Url = new Uri(string.IsNullOrEmpty(url) ? "about:blank" : url),
                ClickHandler = _clickHandler,
                InAppWebViewHandler = _inAppWebViewHandler
            };
            AdList.Add(adItem);
            if (SelectedIndex == AdList.Count - 1)
            {
                SelectedIndex = 0;
            }
            else
            {
                SelectedIndex++;
            }

            _tryRemoveOutdatedItem(adItem);

            AdUnitEnable = true;

            _isFirstRequest = false;
        }

        /// <summary>
        /// Downloads the video file through the file cache and wraps it in a MediaSource. The
        /// countdown and window hooks wait for the source's open event.
        /// </summary>
        async Task ShowVideoAd(Advertisement advertisement, VideoMedia media)
        {
            Width = media.Size.Width;
            Height = media.Size.Height;

            AdList.Clear();

            string url = media.Url;
            var storageFile = await FileCache.Instance.GetFromCacheAsync(new Uri(url), CachePath);
            var source = MediaSource.CreateFromStorageFile(storageFile);

            // Subscribed before the item is added, so the open result is not missed.
            source.OpenOperationCompleted += Media_OpenOperationCompleted;
            var adItem = new AdvertisementDisplayItem
            {
                AdUnitId = AdUnitId,
                AdType = AdCategory.Embeded,
                Ad = advertisement,
                MediaSource = source,
                ClickHandler = _clickHandler
            };
            AdList.Add(adItem);
            if (SelectedIndex == AdList.Count - 1)
            {
                SelectedIndex = 0;
            }
            else
            {
                SelectedIndex++;
            }

            _tryRemoveOutdatedItem(adItem);

            AdUnitEnable = true;
            // Disables rotation for the rest of this instance's life, so the refresh timer cannot
            // replace a running video.
            _isRefreshEnable = false;
            StopTimer();

            _isFirstRequest = false;

            await adItem.ReportShowAd().ConfigureAwait(false);
        }


        /// <summary>
        /// Can run off the UI thread, so Close and all bound state changes go through
        /// DispatcherHelper.SafeInvoke.
        /// </summary>
        void Media_OpenOperationCompleted(MediaSource sender, MediaSourceOpenOperationCompletedEventArgs args)
        {
            if (args.Error != null)
            {
                DispatcherHelper.SafeInvoke(Close);
                return;
            }

            var adItem = AdList.FirstOrDefault();
            if (adItem != null)
            {
                adItem.SetMediaVolume(IsMute ? 0 : 1);
            }

            // The countdown length rounds the clip up to whole seconds; 14.2 s gives 15.
            int duration = (int)Math.Ceiling(sender.Duration.Value.TotalSeconds);
            _startCountDownTimer(duration);

            DispatcherHelper.SafeInvoke(() =>
            {
                IsMuteVisible = true;

                var window = CoreWindow.GetForCurrentThread();
                // Removing each handler before adding it keeps one subscription even if the open
                // event fires again.
                window.Activated -= OnWindowActivated;
                window.Activated += OnWindowActivated;
                window.VisibilityChanged -= OnVisibilityChanged;
                window.VisibilityChanged += OnVisibilityChanged;
            });
        }

        #region WindowActivatedEvent
        /// <summary>
        /// Any state other than Deactivated (pointer or code activation) counts as active.
        /// </summary>
        void OnWindowActivated(CoreWindow sender, WindowActivatedEventArgs args)
        {
            _isActivated = args.WindowActivationState != CoreWindowActivationState.Deactivated;
            _tryUpdateCounterState();
        }

        void OnVisibilityChanged(CoreWindow sender, VisibilityChangedEventArgs args)
        {
            _tryUpdateCounterState();
        }

        /// <summary>
        /// Playback and countdown continue only while the window is both visible and activated;
        /// either condition failing pauses them.
        /// </summary>
        void _tryUpdateCounterState()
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
        /// Stopping the timer keeps the remaining count, because that count lives in the Tick
        /// closure.
        /// </summary>
        void _pauseMediaAndCounter()
        {
            if (IsCompleted) return;

            var adItem = AdList.FirstOrDefault();
            if (adItem == null)
            {
                return;
            }
            adItem.PauseMedia();

            _stopCountDownTimer();
        }

        void _resumeMediaAndCounter()
        {
            if (IsCompleted) return;

            var adItem = AdList.FirstOrDefault();
            if (adItem == null)
            {
                return;
            }
            adItem.ResumeMedia();

            // Null until a countdown has been started, so the ?. check avoids a failure before the
            // first video opens.
            _countDownTimer?.Start();
        }
        #endregion

        #region CountDownEvent
        /// <summary>
        /// Example: with a duration of 3, the text shows 3S, then 2S, 1S and 0S on each tick. At 0
        /// the timer stops, IsCompleted becomes true and the countdown hides. A duration of 0
        /// completes on the first tick.
        /// </summary>
        void _startCountDownTimer(int duration)
        {
            DispatcherHelper.SafeInvoke(() =>
            {
                IsCompleted = false;
                _countDownTimer?.Stop();

                if (_countDownTimer == null)
                {
                    _countDownTimer = new DispatcherTimer
                    {
                        Interval = TimeSpan.FromSeconds(1)
                    };
                }

                int countDown = duration;
                IsCountDownVisible = true;
                TipsContent = $"{countDown}S";
                _countDownTimer.Start();
                _countDownTimer.Tick += (object sender, object o) =>
                {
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
        /// Stops the timer but keeps it and its handler, so resuming starts the same countdown
        /// again.
        /// </summary>
        void _stopCountDownTimer()
        {
            _countDownTimer?.Stop();
        }

        #endregion
        #region MediaControl
        /// <summary>
        /// MediaMute and MediaUnmute set the first item's volume to 0 or 1 directly and leave
        /// IsMute unchanged.
        /// </summary>
        public void MediaMute()
        {
            var adItem = AdList.FirstOrDefault();
            if (adItem == null)
            {
                return;
            }
            adItem.SetMediaVolume(0);
        }

        public void MediaUnmute()
        {
            var adItem = AdList.FirstOrDefault();
            if (adItem == null)
            {
                return;
            }
            adItem.SetMediaVolume(1);
        }
        #endregion

        /// <summary>
        /// Keeps only refItem, disposes the MediaSource of each removed media item, and resets
        /// SelectedIndex to 0. With one item or fewer it returns at once.
        /// </summary>
        void _tryRemoveOutdatedItem(AdvertisementDisplayItem refItem)
        {
            if (AdList.Count <= 1) return;
            // ToList takes a snapshot, because removing from the collection while enumerating it
            // would throw.
            foreach (var item in AdList.Where(i => i != refItem).ToList())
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
        /// Stops any running timer first. With a zero interval it stays stopped; otherwise the
        /// timer is created once, with a tick that awaits GetNextAd, and then started.
        /// </summary>
        void StartTimer()
        {
            _timer?.Stop();

            if (_refreshInterval <= 0)
            {
                return;
            }

            if (_timer == null)
            {
                _timer = new DispatcherTimer
                {
                    Interval = new TimeSpan(0, 0, _refreshInterval)
                };
                _timer.Tick += async (object sender, object o) =>
                {
                    await GetNextAd();
                };
            }

            _timer.Start();
        }

        void StopTimer()
        {
            _timer?.Stop();
        }
    }
}
