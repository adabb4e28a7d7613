/*
 * Drives a full-screen ad view. On Init it picks one of three cached ad kinds (image, video, web)
 * at random to try first, falls back to the other two, and closes if none is cached; it then
 * fetches one new ad from the API and pre-caches it for a later showing. Ad metadata lives in
 * local app settings keyed by the cache file name: SaveAdInfo writes it after a fetch, LoadAdInfo
 * reads it when a cached file is shown, and RemoveAdInfo deletes it when the cache clears files.
 * Two dispatcher timers run: a skip countdown from five seconds, and for video a countdown over
 * the media length that pauses while the window is hidden or inactive. Close completes the task
 * given to Init, stops both timers, detaches the window handlers and raises the close callback.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Windows.Media.Core;
using Windows.Storage;
using Windows.System;
using Windows.UI.Core;
using Windows.UI.Xaml;
using DaltaNia.Models;
using DaltaNia.Services.Apis;
using DaltaNia.Services.Core.Common;
using DaltaNia.Utilities;
using DaltaNia.Utilities.Cache;

namespace DaltaNia.ViewModels
{
    /// <summary>
    /// Bindable state for the full-screen ad page. Each property setter returns early on an equal
    /// value before calling SetProperty.
    /// </summary>
    internal class FullScreenAdViewModel : BaseAdViewModel
    {
        /// <summary>
        /// Starts true, so a video opens at volume 0 unless IsMute has been set false before
        /// Media_OpenOperationCompleted reads it.
        /// </summary>
        private bool _isMute = true;
        /// <summary>
        /// Only OnWindowActivated sets this. Until the first activation event arrives it stays
        /// false, so _tryUpdateCounterState pauses on any earlier visibility change.
        /// </summary>
        private bool _isActivated;

        /// <summary>
        /// Number of seconds the skip timer counts down before StopTimer shows the skip text.
        /// StopTimer resets _countDown to this value, so the next StartTimer begins at five again.
        /// </summary>
        private const int SkipCountDownSeconds = 5;
        private int _countDown = SkipCountDownSeconds;

        /// <summary>
        /// Created lazily by the first StartTimer call and reused afterwards, so its Tick handler
        /// is attached only once.
        /// </summary>
        private DispatcherTimer _skipTimer;

        /// <summary>
        /// False while the skip countdown runs and true once StopTimer has ended it.
        /// </summary>
        private bool _isTipsEnable;
        
        /// <summary>
        /// A single instance that whichever TryGetCache method succeeds fills in. The same object
        /// is then added to AdList.
        /// </summary>
        public AdvertisementDisplayItem CurrentAdvertisement { get; set; } =
            new AdvertisementDisplayItem();

        private bool _isTipsVisible;

        private bool _isSkipIconVisible;

        private ObservableCollection<AdvertisementDisplayItem> _adList =
            new ObservableCollection<AdvertisementDisplayItem>();

        private int _selectedIndex;

        /// <summary>
        /// Becomes true when the video countdown reaches zero. After that, pause and resume
        /// requests do nothing.
        /// </summary>
        private bool _isCompleted;

        private bool _isMuteVisible;

        private bool _isCountDownVisible;

        private string _tipsContent;

        /// <summary>
        /// Counts down the video length in one-second ticks. It is created on the first media open
        /// and reused.
        /// </summary>
        private DispatcherTimer _countDownTimer;

        /// <summary>
        /// Invoked as soon as a cached ad is found, before the show report is sent.
        /// </summary>
        private Action _fadeInHandler;

        private Action<AdCloseEventArgs2> _closeHandler;

        private Action<AdClickEventArgs2> _clickHandler;

        private Action<AdWebArgs> _inAppWebViewHandler;

        /// <summary>
        /// Stores the fade-in callback before running the main Init, because the TryGetCache
        /// methods invoke it during that call.
        /// </summary>
        public void Init(string adUnit, AdCategory adType, TaskCompletionSource<ProcessResult> tcs,
            IAdSettingOptions options, Action fadeInHandler)
        {
            _fadeInHandler = fadeInHandler;
            Init(adUnit, adType, tcs, options);
        }

        /// <summary>
        /// Declared async void, so callers cannot await it. The task completion source is completed
        /// only through Close. The order of cache kinds is randomised, and the ad fetch for the
        /// next showing runs after this one has been chosen.
        /// </summary>
        public override async void Init(string adUnit, AdCategory adType, TaskCompletionSource<ProcessResult> tcs, IAdSettingOptions options)
        {
            base.Init(adUnit, adType, tcs, options);

            // Next(3) yields 0, 1 or 2. For example, 1 tries video first, then image, then web.
            var random = new Random().Next(3);

            if (random == 0)
            {
                if (!await TryGetCacheImageAd())
                {
                    // 读取视频
                    if (!await TryGetCacheVideoAd())
                    {
                        // 读取网页
                        if (!await TryGetCacheWebAd())
                        {
                            // Reached only when no kind of ad is cached. GetNextAd still runs
                            // afterwards, so an ad fetched now can be shown on a later open.
                            Close();
                        }
                    }
                }
            }
            else if (random == 1)
            {
                if (!await TryGetCacheVideoAd())
                {
                    // 读取图片
                    if (!await TryGetCacheImageAd())
                    {
                        // 读取网页
                        if (!await TryGetCacheWebAd())
                        {
                            Close();
                        }
                    }
                }
            }
            else
            {
                if (!await TryGetCacheWebAd())
                {
                    // 读取图片
                    if (!await TryGetCacheImageAd())
                    {
                        // 读取视频
                        if (!await TryGetCacheVideoAd())
                        {
                            Close();
                        }
                    }
                }
            }

            // Runs whether or not a cached ad was shown, and refills the cache with one fresh ad.
            await GetNextAd();
        }

        /// <summary>
        /// The handler is copied into CurrentAdvertisement only when a cached ad is found. It must
        /// be set before Init to reach the ad shown.
        /// </summary>
        public void SetOnCloseAction(Action<AdCloseEventArgs2> closeHandler)
        {
            _closeHandler = closeHandler;
        }

        public void SetOnClickAction(Action<AdClickEventArgs2> clickHandler)
        {
            _clickHandler = clickHandler;
        }

        /// <summary>
        /// Copied only into web ads in TryGetCacheWebAd, so it has to be set before Init as well.
        /// </summary>
        public void SetOnInAppWebViewHandler(Action<AdWebArgs> inAppWebViewHandler)
        {
            _inAppWebViewHandler = inAppWebViewHandler;
        }

        /// <summary>
        /// Picks a random cached video. Item1 is the settings key and Item2 is the storage file,
        /// and an empty key means nothing is cached, so the method returns false. Whether or not an
        /// ad was found, expired cache entries are then cleared and their stored metadata is
        /// removed.
        /// </summary>
        private async Task<bool> TryGetCacheVideoAd()
        {
            var isAdded = true;
            var deleteKeys = new List<string>();
            var adTuple = await FileCache.Instance.GetRandomFromCacheAsync(CachePath);

            if (!string.IsNullOrEmpty(adTuple.Item1))
            {
                var source = MediaSource.CreateFromStorageFile(adTuple.Item2);
                // Video duration is known only after the source opens, so the countdown and the
                // window handlers are set up in this event handler.
                source.OpenOperationCompleted += Media_OpenOperationCompleted;

                IsTipsVisible = true;

                StartTimer();

                CurrentAdvertisement.AdUnitId = AdUnitId;
                CurrentAdvertisement.AdType = AdCategory.FullScreen;
                CurrentAdvertisement.Ad = LoadAdInfo(adTuple.Item1);
                CurrentAdvertisement.MediaSource = source;
                CurrentAdvertisement.ClickHandler = _clickHandler;

                _fadeInHandler?.Invoke();

                // ConfigureAwait(false) lets the continuation run off the UI thread, which is why
                // the AdList update below goes through DispatcherHelper.
                await CurrentAdvertisement.ReportShowAd().ConfigureAwait(false);
                
                DispatcherHelper.SafeInvoke(() => {
                    AdList.Add(CurrentAdvertisement);
                    // Wraps the selection. With an empty list and SelectedIndex 0, adding one item
                    // gives Count 1, so 0 equals 0 and the index stays 0. With SelectedIndex 0 and
                    // Count becoming 2, the index moves to 1.
                    if (SelectedIndex == AdList.Count - 1)
                    {
                        SelectedIndex = 0;
                    }
                    else
                    {
                        SelectedIndex++;
                    }
                });
            }
            else
            {
                isAdded = false;
            }
            // 清除
            await FileCache.Instance.ClearAsync(FileCache.Instance.CacheDuration, CachePath, deleteKeys);
            // The list passed to ClearAsync is read only after that call, so any keys it collects
            // have their settings entries removed here.
            foreach (var key in deleteKeys)
            {
                RemoveAdInfo(key);
            }

            return isAdded;
        }

        /// <summary>
        /// Same flow as the video path, except the cached file is bound directly as Source and no
        /// open event is awaited.
        /// </summary>
        private async Task<bool> TryGetCacheImageAd()
        {
            var isAdded = true;
            var deleteKeys = new List<string>();
            var adTuple = await ImageCache.Instance.GetRandomFromCacheAsync(CachePath);
            if (!string.IsNullOrEmpty(adTuple.Item1))
            {
                IsTipsVisible = true;

                StartTimer();

                CurrentAdvertisement.AdUnitId = AdUnitId;
                CurrentAdvertisement.AdType = AdCategory.FullScreen;
                CurrentAdvertisement.Ad = LoadAdInfo(adTuple.Item1);

                CurrentAdvertisement.Source = adTuple.Item2;
                CurrentAdvertisement.ClickHandler = _clickHandler;

                _fadeInHandler?.Invoke();

                await CurrentAdvertisement.ReportShowAd().ConfigureAwait(false);

                DispatcherHelper.SafeInvoke(() =>
                {
                    AdList.Add(CurrentAdvertisement);
                    if (SelectedIndex == AdList.Count - 1)
                    {
                        SelectedIndex = 0;
                    }
                    else
                    {
                        SelectedIndex++;
                    }
                });
            }
            else
            {
                isAdded = false;
            }
            // 清除
            await ImageCache.Instance.ClearAsync(ImageCache.Instance.CacheDuration, CachePath, deleteKeys);
            foreach (var key in deleteKeys)
            {
                RemoveAdInfo(key);
            }

            return isAdded;
        }

        /// <summary>
        /// Web ads need their stored metadata to know the URL. If LoadAdInfo returns null, the
        /// method returns false straight away, before the clear step.
        /// </summary>
        private async Task<bool> TryGetCacheWebAd()
        {
            var isAdded = true;
            var deleteKeys = new List<string>();
            var adTuple = await DummyCache.Instance.GetRandomFromCacheAsync(CachePath);
            if (!string.IsNullOrEmpty(adTuple.Item1))
            {
                IsTipsVisible = true;

                StartTimer();

                CurrentAdvertisement.AdUnitId = AdUnitId;
                CurrentAdvertisement.AdType = AdCategory.FullScreen;
                CurrentAdvertisement.Ad = LoadAdInfo(adTuple.Item1);
                if (CurrentAdvertisement.Ad == null)
                {
                    return false;
                }
                // Uses about:blank when the stored media has no web part or URL.
                CurrentAdvertisement.Url = new Uri(CurrentAdvertisement.Ad.Media?.Web?.Url ?? "about:blank");
                CurrentAdvertisement.ClickHandler = _clickHandler;
                CurrentAdvertisement.InAppWebViewHandler = _inAppWebViewHandler;

                _fadeInHandler?.Invoke();

                await CurrentAdvertisement.ReportShowAd().ConfigureAwait(false);

                DispatcherHelper.SafeInvoke(() =>
                {
                    AdList.Add(CurrentAdvertisement);
                    if (SelectedIndex == AdList.Count - 1)
                    {
                        SelectedIndex = 0;
                    }
                    else
                    {
                        SelectedIndex++;
                    }
                });
            }
            else
            {
                isAdded = false;
            }
            // 清除
            await DummyCache.Instance.ClearAsync(DummyCache.Instance.CacheDuration, CachePath, deleteKeys);
            foreach (var key in deleteKeys)
            {
                RemoveAdInfo(key);
            }

            return isAdded;
        }

        /// <summary>
        /// Requests one ad for the unit, sending a null media type when MediaType is empty. Nothing
        /// happens when the unit id is empty, the call fails or no ad comes back. The first
        /// non-null media kind, checked in the order image, video, web, decides which cache
        /// pre-loads the URL.
        /// </summary>
        private async Task GetNextAd()
        {
            if (!string.IsNullOrEmpty(AdUnitId))
            {
                var adApi = new AdApi();
                var apiReturn = await adApi.GetAdAsync(AdUnitId, string.IsNullOrEmpty(MediaType)?null:MediaType, 1);
                if (apiReturn.ReturnValue)
                {
                    if (apiReturn.Tag is List<Advertisement> ads)
                    {
                        var ad = ads.FirstOrDefault();
                        if (ad?.Media != null)
                        {
                            if (ad.Media.Image != null)
                            {
                                // 预缓存图片
                                await ImageCache.Instance.PreCacheAsync(new Uri(ad.Media.Image.Url),
                                    CachePath, false);
                            } 
                            else if (ad.Media.Video != null)
                            {
                                // 预缓存视频
                                await FileCache.Instance.PreCacheAsync(new Uri(ad.Media.Video.Url),
                                    CachePath, false);
                            }
                            else if (ad.Media.Web != null)
                            {
                                // 预缓存网页
                                await DummyCache.Instance.PreCacheAsync(new Uri(ad.Media.Web.Url),
                                    CachePath, false);
                            }
                            // Saved even when none of the three media kinds is set. In that case
                            // SaveAdInfo finds no key and returns without writing anything.
                            SaveAdInfo(ad);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// An open error closes the ad on the UI thread. Otherwise the first list item gets volume
        /// 0 or 1 from IsMute. The countdown length is the duration rounded up to whole seconds, so
        /// 14.2 seconds gives 15.
        /// </summary>
        private void Media_OpenOperationCompleted(MediaSource sender, MediaSourceOpenOperationCompletedEventArgs args)
        {
            if (args.Error != null)
            {
                DispatcherHelper.SafeInvoke(Close);
                return;
            }
            var adItem = AdList.FirstOrDefault();
            adItem?.SetMediaVolume(IsMute ? 0 : 1);
            var duration =(int)(Math.Ceiling(sender.Duration.Value.TotalSeconds));
            _startCountDownTimer(duration);
            DispatcherHelper.SafeInvoke(() =>
            {
                IsMuteVisible = true;
                var coreWindow = CoreWindow.GetForCurrentThread();
                // Removing each handler before adding it keeps a second media open from
                // subscribing twice.
                coreWindow.Activated -= OnWindowActivated;
                coreWindow.Activated += OnWindowActivated;
                coreWindow.VisibilityChanged -= OnVisibilityChanged;
                coreWindow.VisibilityChanged += OnVisibilityChanged;
            });
        }

        /// <summary>
        /// Any state other than Deactivated counts as active. Every change re-evaluates whether
        /// playback should run.
        /// </summary>
        private void OnWindowActivated(CoreWindow sender, WindowActivatedEventArgs args)
        {
            _isActivated = args.WindowActivationState != CoreWindowActivationState.Deactivated;
            _tryUpdateCounterState();
        }

        private void OnVisibilityChanged(CoreWindow sender, VisibilityChangedEventArgs args)
        {
            _tryUpdateCounterState();
        }

        /// <summary>
        /// Playback and the countdown run only while the window is both visible and activated. If
        /// either is false, both pause.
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
        /// Does nothing once the countdown has completed or while no ad is in the list. Otherwise
        /// it pauses the first item's media and stops the countdown timer.
        /// </summary>
        private void _pauseMediaAndCounter()
        {
            if (IsCompleted)
            {
                return;
            }

            var mediaInfo = AdList.FirstOrDefault();
            if (mediaInfo == null)
            {
                return;
            }

            mediaInfo.PauseMedia();
            _stopCountDownTimer();
        }

        private void _resumeMediaAndCounter()
        {
            if (IsCompleted)
            {
                return;
            }

            var mediaInfo = AdList.FirstOrDefault();
            if (mediaInfo == null)
            {
                return;
            }

            mediaInfo.ResumeMedia();
            // Restarting the timer continues from the remaining seconds, because the count is held
            // in the closure created by _startCountDownTimer and not reset here.
            _countDownTimer?.Start();
        }

        /// <summary>
        /// Runs on the UI thread. The remaining seconds live in a local captured by the Tick
        /// handler. With a duration of 3, it shows "3S", then ticks to 2, 1 and 0; at 0 it stops
        /// the timer, sets IsCompleted and hides the countdown.
        /// </summary>
        private void _startCountDownTimer(int duration)
        {
            DispatcherHelper.SafeInvoke(() => {
                IsCompleted = false;
                _countDownTimer?.Stop();

                if (_countDownTimer == null)
                {
                    _countDownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                }
                var countDown = duration;
                IsCountDownVisible = true;
                TipsContent = string.Format("{0}S", countDown);
                // The timer is started before the Tick handler is attached. The first tick comes
                // one interval later, so no tick is missed.
                _countDownTimer.Start();
                _countDownTimer.Tick += (sender, o) =>
                {
                    if (countDown > 0)
                    {
                        countDown--;
                    }

                    TipsContent = string.Format("{0}S", countDown);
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

        /// <summary>
        /// Acts only on the first ad in the list. IsMute is not changed here.
        /// </summary>
        public void MediaMute()
        {
            var mediaInfo = AdList.FirstOrDefault();
            if (mediaInfo == null)
            {
                return;
            }
            mediaInfo.SetMediaVolume(0);
        }

        public void MediaUnmute()
        {
            var mediaInfo = AdList.FirstOrDefault();
            if (mediaInfo == null)
            {
                return;
            }
            mediaInfo.SetMediaVolume(1);
        }

        /// <summary>
        /// Opens a fixed external page with the system default handler through Launcher.
        /// </summary>
        public async void ShowProvider()
        {
            await Launcher.LaunchUriAsync(new Uri("https://www.adprovider.example/en/adcenter/principal.html"));
        }

        /// <summary>
        /// Uses the ad at SelectedIndex and returns when the index is out of range. Device,
        /// session, token, app, unit, resource and material ids go into the query string, and any
        /// null value becomes an empty string in the interpolation.
        /// </summary>
        public void ShowFeedback()
        {
            var model = AdList.ElementAtOrDefault(SelectedIndex);
            if (model == null)
            {
                return;
            }
            AdManager.ShowPopupWebView($"https://feedback.ad.adprovider.example?did={DeviceInfo.Info.DeviceId}&sessionId={ApplicationManager2.AccessToken?.SessionId}&token={ApplicationManager2.AccessToken?.Token}&appId={ApplicationManager2.AppId}&unitId={model.AdUnitId}&resourceId={model.Ad?.ResourceId}&materialId={model.Ad?.MaterialId}");
        }

        /// <summary>
        /// Stores the scalar fields directly. Redirect and Media are stored as JSON strings, and
        /// only when serialization succeeds. The key is the cache file name of the media URL, so it
        /// matches the key that the cache's random pick returns later.
        /// </summary>
        private void SaveAdInfo(Advertisement advertisement)
        {
            var localSettings = Windows.Storage.ApplicationData.Current.LocalSettings;
            var compositeValue = new ApplicationDataCompositeValue
            {
                ["ResourceId"] = advertisement.ResourceId,
                ["MaterialId"] = advertisement.MaterialId,
                ["Type"] = advertisement.Type,
                ["Homepage"] = advertisement.Homepage,
            };

            if (JsonParseHelper.Serialize(advertisement.Redirect, out var redirect))
            {
                compositeValue["Redirect"] = redirect;
            }

            if (JsonParseHelper.Serialize(advertisement.Media, out var media))
            {
                compositeValue["Media"] = media;
            }

            var key = string.Empty;
            // GetNextAd calls this only when Media is not null. If Media has no image, video or
            // web part, the key stays empty and nothing is saved.
            if (advertisement.Media.Image != null)
            {
                key = ImageCache.GetCacheFileName(new Uri(advertisement.Media.Image.Url));
            } 
            else if (advertisement.Media.Video != null)
            {
                key = FileCache.GetCacheFileName(new Uri(advertisement.Media.Video.Url));
            }
            else if (advertisement.Media.Web != null)
            {
                key = FileCache.GetCacheFileName(new Uri(advertisement.Media.Web.Url));
            }
            if (string.IsNullOrEmpty(key))
            {
                return;
            }

            localSettings.Values[key] = compositeValue;  
        }

        /// <summary>
        /// Returns null when the key is missing or does not hold a composite value. Redirect or
        /// Media stay unset when their JSON cannot be parsed.
        /// </summary>
        private Advertisement LoadAdInfo(string hashId)
        {
            var localSettings = Windows.Storage.ApplicationData.Current.LocalSettings;

            if (!(localSettings.Values[hashId] is ApplicationDataCompositeValue composite))
            {
                return null;
            }

            var advertisement = new Advertisement
            {
                ResourceId = (string)composite["ResourceId"],
                MaterialId = (string)composite["MaterialId"],
                Type = (string)composite["Type"],
                Homepage = (string)composite["Homepage"],
            };

            if (JsonParseHelper.Deserialize<RedirectContent>((string)composite["Redirect"],out var redirect))
            {
                advertisement.Redirect = redirect;
            }
            
            if (JsonParseHelper.Deserialize<MediaContent>((string)composite["Media"], out var media))
            {
                advertisement.Media = media;
            }

            return advertisement;
        }

        /// <summary>
        /// Checks first so a key that has already been removed does nothing.
        /// </summary>
        private void RemoveAdInfo(string hashId)
        {
            var localSettings = Windows.Storage.ApplicationData.Current.LocalSettings;

            if (localSettings.Values.ContainsKey(hashId))
            {
                localSettings.Values.Remove(hashId);
            }
        }

        /// <summary>
        /// Hides the skip icon and restarts the countdown from the current _countDown. Starting
        /// from 5, five ticks show "4s" through "0s", and at 0 StopTimer replaces the text with the
        /// localized skip string and shows the icon.
        /// </summary>
        private void StartTimer()
        {
            IsSkipIconVisible = false;
            _skipTimer?.Stop();
            if (_skipTimer == null)
            {
                _skipTimer = new DispatcherTimer();
                _skipTimer.Interval = new TimeSpan(0, 0, 1);
                _skipTimer.Tick += (sender, o) =>
                {
                    if (_countDown > 0)
                    {
                        _countDown--;
                    }

                    TipsContent = string.Format("{0}s", _countDown);
                    if (_countDown == 0)
                    {
                        StopTimer();
                    }
                };
            }

            _skipTimer.Start();
            _isTipsEnable = false;
        }

        /// <summary>
        /// Also called from Close, so the skip state is reset whenever the ad closes.
        /// </summary>
        private void StopTimer()
        {
            _countDown = SkipCountDownSeconds;
            _isTipsEnable = true;
            _skipTimer?.Stop();
            TipsContent = ResourceLoaderHelper.GetString("SkipAd");
            IsSkipIconVisible = true;
        }

        /// <summary>
        /// Sends the close report before closing. Close on its own, as used when no ad is found or
        /// media fails to open, sends no report.
        /// </summary>
        public void ManuallyClose()
        {
            if (CurrentAdvertisement != null)
            {
                CurrentAdvertisement.ReportClose();
            }
            Close();
        }

        /// <summary>
        /// TrySetResult lets repeated closes pass without throwing. Window handlers are removed
        /// from the current thread's window, so this must run on the UI thread.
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
        /// Shown once any cached ad is found. It is never set back to false in this class.
        /// </summary>
        public bool IsTipsVisible
        {
            get => _isTipsVisible;
            set
            {
                if (_isTipsVisible == value)
                {
                    return;
                }

                SetProperty(ref _isTipsVisible, value);
            }
        }

        public bool IsSkipIconVisible
        {
            get => _isSkipIconVisible;
            set
            {
                if (_isSkipIconVisible == value)
                {
                    return;
                }

                SetProperty(ref _isSkipIconVisible, value);
            }
        }

        /// <summary>
        ///  可收集广告的视图模型集合类属性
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
        /// Index of the displayed ad, advanced or wrapped each time an ad is added to AdList.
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

        /// <summary>
        /// Changing this does not change the volume by itself. It is read when media opens, and
        /// MediaMute and MediaUnmute set the volume separately.
        /// </summary>
        public bool IsMute {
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
    }
}
