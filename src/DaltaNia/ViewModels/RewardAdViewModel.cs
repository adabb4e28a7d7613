/*
 * Runs one rewarded ad. Init clears expired cached images and files, then fetches one ad and
 * builds a single display item for either a video or a web page. For a video, opening the media
 * starts a one-second countdown. Window activation and visibility events pause and resume both the
 * media and that countdown, and reaching zero marks the ad completed and reports the reward. A web
 * ad instead sends ready, granted and closed commands through _rewardAdCommandHandler. Close
 * completes the shared TaskCompletionSource, stops the timer, unhooks the window events and
 * invokes the close callback.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Windows.Graphics.Display;
using Windows.Media.Core;
using Windows.Storage;
using Windows.System;
using Windows.UI;
using Windows.UI.Xaml;
using Windows.UI.Core;
using Windows.ApplicationModel.Resources;
using Windows.UI.Popups;
using Windows.UI.Xaml.Media;
using Windows.Foundation;
using DaltaNia.Models;
using DaltaNia.Services.Apis;
using DaltaNia.Services.Core.Common;
using DaltaNia.Utilities;
using static DaltaNia.Utilities.DeviceInfo;
using DaltaNia.Utilities.Cache;

namespace DaltaNia.ViewModels
{
    internal class RewardAdViewModel : BaseAdViewModel
    {
        /// <summary>
        /// Each Show method clears this list before adding to it, so it holds one item in practice.
        /// The pause, resume, volume and report methods all act on its first element.
        /// </summary>
        private ObservableCollection<AdvertisementDisplayItem> _adList = new ObservableCollection<AdvertisementDisplayItem>();
        private int _selectedIndex;
        private bool _isProviderVisible;
        private bool _isFeedbackVisible;
        private bool _isCompleted;
        private bool _isMuteVisible;
        private bool _isCountDownVisible;
        /// <summary>
        /// Starts true, so the video's volume is set to 0 when the media opens. This value is read
        /// only at that moment.
        /// </summary>
        private bool _isMute = true;
        private string _tipsContent;

        /// <summary>
        /// Written only by OnWindowActivated and false until the first activation event. Until
        /// then, any visibility change pauses playback.
        /// </summary>
        private bool _isActivated;
        /// <summary>
        /// Created on the first countdown start and reused afterwards. Stopping it is how pause,
        /// the warning dialog and Close halt the countdown.
        /// </summary>
        private DispatcherTimer _countDownTimer;

        /// <summary>
        /// 显示的媒体
        /// </summary>
        public ObservableCollection<AdvertisementDisplayItem> AdList
        {
            get => _adList;
            set
            {
                // ObservableCollection does not override Equals, so this compares references and
                // only skips assigning the same instance again.
                if (_adList.Equals(value)) return;
                SetProperty(ref _adList, value);
            }
        }

        /// <summary>
        /// 当前选中
        /// </summary>
        public int SelectedIndex
        {
            get => _selectedIndex;
            set
            {
                if (_selectedIndex.Equals(value)) return;
                SetProperty(ref _selectedIndex, value);
            }
        }

        /// <summary>
        /// 描述
        /// </summary>
        public string Comment { get; private set; }

        /// <summary>
        /// 展示供应商按钮
        /// </summary>
        public bool IsProviderVisible
        {
            get => _isProviderVisible;
            set
            {
                if (_isProviderVisible.Equals(value)) return;
                SetProperty(ref _isProviderVisible, value);
            }
        }

        /// <summary>
        /// 展示反馈按钮
        /// </summary>
        public bool IsFeedbackVisible
        {
            get => _isFeedbackVisible;
            set
            {
                if (_isFeedbackVisible.Equals(value)) return;
                SetProperty(ref _isFeedbackVisible, value);
            }
        }

        /// <summary>
        /// 广告播放完成
        /// </summary>
        public bool IsCompleted
        {
            get => _isCompleted;
            set
            {
                if (_isCompleted.Equals(value)) return;
                SetProperty(ref _isCompleted, value);
            } 
        }

        /// <summary>
        /// 展示静音按钮
        /// </summary>
        public bool IsMuteVisible
        {
            get => _isMuteVisible;
            set
            {
                if (_isMuteVisible.Equals(value)) return;
                SetProperty(ref _isMuteVisible, value);
            }
        }
        /// <summary>
        /// 展示倒计时
        /// </summary>
        public bool IsCountDownVisible
        {
            get => _isCountDownVisible;
            set
            {
                if (_isCountDownVisible.Equals(value)) return;
                SetProperty(ref _isCountDownVisible, value);
            }
        }

        /// <summary>
        /// 提醒内容
        /// </summary>
        public string TipsContent
        {
            get => _tipsContent;
            set
            {
                if (_tipsContent == value) return;
                SetProperty(ref _tipsContent, value);
            }
        }

        /// <summary>
        /// 开启静音
        /// </summary>
        public bool IsMute
        {
            get => _isMute;
            set
            {
                if (_isMute.Equals(value)) return;
                SetProperty(ref _isMute, value);
            }
        }

        private Action<AdCloseEventArgs2> _closeHandler;
        private Action<AdClickEventArgs2> _clickHandler;
        private Action<AdWebArgs> _inAppWebViewHandler;

        /// <summary>
        /// The base call comes first because later steps read base members such as IsCn, CachePath
        /// and AdUnitId. As async void, the caller regains control at the first await and learns
        /// the outcome only through the TaskCompletionSource.
        /// </summary>
        public async override void Init(string adUnit, AdCategory adType, TaskCompletionSource<ProcessResult> tcs, IAdSettingOptions options)
        {
            base.Init(adUnit, adType, tcs, options);
            // The feedback button starts visible only when IsCn is true, and ShowWebAd hides it
            // again for web ads.
            IsFeedbackVisible = IsCn;

            var removedKeys = new List<string>();
            await ImageCache.Instance.ClearAsync(ImageCache.Instance.CacheDuration, CachePath, removedKeys);
            // The list is reused for the second cache clear, so it is emptied in between. Its keys
            // are not read afterwards.
            removedKeys.Clear();
            await FileCache.Instance.ClearAsync(FileCache.Instance.CacheDuration, CachePath, removedKeys);

            await GetNextAd();
        }
        /// <summary>
        /// These delegates are copied into the display item when it is built, so one set afterwards
        /// does not reach an item already shown. The close handler is the exception, being read at
        /// close time.
        /// </summary>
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

        protected override void PrepareOptions(IAdSettingOptions options)
        {
            base.PrepareOptions(options);

            // Comment changes only for RewardAdSettingOptions; any other options type leaves it as
            // it was.
            if (options is RewardAdSettingOptions ao)
            {
                Comment = ao.Comment;
            }
        }

        /// <summary>
        /// Before completion this shows a confirmation dialog instead of closing. After completion
        /// it reports the close to the ad first and then closes without asking.
        /// </summary>
        public void ManullyClose()
        {
            if (IsCompleted)
            {
                ReportClose();
                Close();
            }
            else
            {
                _showWarningDialog();
            }
        }

        public void Close()
        {
            // TrySetResult keeps the first result if Close runs more than once, but the close
            // handler below is invoked on every call.
            Tcs.TrySetResult(new ProcessResult());

            _stopCountDownTimer();
            CoreWindow.GetForCurrentThread().Activated -= OnWindowActivated;
            CoreWindow.GetForCurrentThread().VisibilityChanged -= OnVisibilityChanged;

            _closeHandler?.Invoke(new AdCloseEventArgs2 { UnitId = AdUnitId });
        }

        /// <summary>
        /// Pauses media and countdown while the dialog is open. Cancel (id 0) resumes them, while
        /// confirm (id 1) calls Close directly, skipping the ReportClose that a close after
        /// completion sends.
        /// </summary>
        private async void _showWarningDialog()
        {
            _pauseMediaAndCounter();

            var title = ResourceLoaderHelper.GetString("CloseRewardAdTipsTitle");
            var content = ResourceLoaderHelper.GetString("CloseRewardAdTipsContent");
            var confirm = ResourceLoaderHelper.GetString("CloseRewardAdTipsConfirm");
            var cancel = new UICommand(ResourceLoaderHelper.GetString("CloseRewardAdTipsCancel"), cmd =>
            {
                _resumeMediaAndCounter();
            }, 0);
            var confirmCommand = new UICommand(confirm, cmd =>
            {
                Close();
            }, 1);

            var messageDialog = new MessageDialog(content, title);
            messageDialog.Commands.Add(cancel);
            messageDialog.Commands.Add(confirmCommand);

            await messageDialog.ShowAsync();
        }

        /// <summary>
        /// Called from the countdown tick right after IsCompleted is set. The guard keeps the
        /// reward report from being sent in any other state.
        /// </summary>
        private async void ReportCompleted()
        {
            if (!IsCompleted) return;
            var adv = AdList.FirstOrDefault();
            if (adv != null)
            {
                await adv.ReportRewardCompleted();
            }
        }
        private void ReportClose()
        {
            var adv = AdList.FirstOrDefault();
            if (adv == null) return;
            adv.ReportClose();
        }

        public async void ShowProvider()
        {
            await Launcher.LaunchUriAsync(new Uri("https://www.adcenter.example/en/adcenter/principal.html"));
        }
        /// <summary>
        /// Uses the selected item rather than the first one, which is the same after
        /// _tryRemoveOutdatedItem resets the index to 0. Null session or token values interpolate
        /// as empty strings in the query.
        /// </summary>
        public void ShowFeedback()
        {
            var reportItem = AdList.ElementAtOrDefault(SelectedIndex);
            if (reportItem == null) return;
            AdManager.ShowPopupWebView($"https://feedback.adcenter.example?did={Info.DeviceId}&sessionId={ApplicationManager2.AccessToken?.SessionId}&token={ApplicationManager2.AccessToken?.Token}&appId={ApplicationManager2.AppId}&unitId={reportItem.AdUnitId}&resourceId={reportItem.Ad?.ResourceId}&materialId={reportItem.Ad?.MaterialId}");
        }

        /// <summary>
        /// Every failure closes the ad, which completes the task: no unit id, an unsuccessful call,
        /// a Tag that is not a list of Advertisement, an empty list or missing Media, or media with
        /// neither video nor web. Only the first ad is used, and video wins over web.
        /// </summary>
        private async Task GetNextAd()
        {
            if (string.IsNullOrEmpty(AdUnitId))
            {
                Close();
                return;
            }

            var apiService = new AdApi();
            // An empty MediaType is sent as null.
            var result = await apiService.GetAdAsync(AdUnitId, string.IsNullOrEmpty(MediaType) ? null : MediaType);
            if (!result.ReturnValue)
            {
                Close();
                return;
            }

            if (!(result.Tag is List<Advertisement> advertisementList))
            {
                Close();
                return;
            }

            var adv = advertisementList.FirstOrDefault();
            if (adv?.Media == null)
            {
                Close();
                return;
            }

            if (adv.Media.Video != null)
            {
                await ShowVideoAd(adv, adv.Media.Video);
            }
            else if (adv.Media.Web != null)
            {
                ShowWebAd(adv, adv.Media.Web);
            }
            else
            {
                Close();
            }
        }

        private async Task ShowVideoAd(Advertisement advertisement, VideoMedia media)
        {
            IsProviderVisible = true;
            AdList.Clear();

            var mediaUrl = media.Url;
            // The video is fetched through the file cache under CachePath and played from the
            // local file. The open handler is attached before the item exists, so the countdown
            // starts only once the player has opened the source.
            var file = await FileCache.Instance.GetFromCacheAsync(new Uri(mediaUrl), CachePath);
            var mediaSource = MediaSource.CreateFromStorageFile(file);
            mediaSource.OpenOperationCompleted += Media_OpenOperationCompleted;

            var item = new AdvertisementDisplayItem
            {
                AdUnitId = AdUnitId,
                AdType = AdCategory.Reward,
                Ad = advertisement,
                MediaSource = mediaSource,
                ClickHandler = _clickHandler
            };
            AdList.Add(item);

            // The list was just cleared, so Count - 1 is 0: an index of 0 stays 0, and any other
            // index is incremented.
            SelectedIndex = (SelectedIndex == AdList.Count - 1) ? 0 : (SelectedIndex += 1);
            // With one item this returns at once. It only disposes and removes other items when
            // more than one is present.
            _tryRemoveOutdatedItem(item);
            AdUnitEnable = true;

            // Reporting the show is the last step. ConfigureAwait(false) lets its completion run
            // off the UI thread, since nothing after it touches the UI.
            await item.ReportShowAd().ConfigureAwait(false);
        }

        private void ShowWebAd(Advertisement advertisement, WebMedia media)
        {
            // Web ads hide both the provider and feedback buttons. An empty URL becomes
            // about:blank so the Uri constructor gets a valid address. Only the web item receives
            // the reward command handler, which is how a web ad reaches completion.
            IsFeedbackVisible = false;
            IsProviderVisible = false;
            AdList.Clear();
            var mediaUrl = media.Url;
            var item = new AdvertisementDisplayItem
            {
                AdUnitId = AdUnitId,
                AdType = AdCategory.Reward,
                Ad = advertisement,
                Url = new Uri(string.IsNullOrEmpty(mediaUrl) ? "about:blank" : mediaUrl),
                ClickHandler = _clickHandler,
                InAppWebViewHandler = _inAppWebViewHandler,
                RewardedAdCommandHandler = _rewardAdCommandHandler
            };
            AdList.Add(item);

            SelectedIndex = (SelectedIndex == AdList.Count - 1) ? 0 : (SelectedIndex += 1);
            _tryRemoveOutdatedItem(item);
            AdUnitEnable = true;
        }

        /// <summary>
        /// Close and UI property changes are marshalled through DispatcherHelper. A failed open
        /// closes the ad without starting any countdown.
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

            // Rounded up so a fractional second still counts: a 15.2-second video gives a
            // 16-second countdown.
            var duration = (int)Math.Ceiling(sender.Duration.Value.TotalSeconds);

            _startCountDownTimer(duration);
            DispatcherHelper.SafeInvoke(() =>
            {
                IsMuteVisible = true;
                // Removing before adding leaves a single subscription even if the open event fires
                // more than once.
                CoreWindow.GetForCurrentThread().Activated -= OnWindowActivated;
                CoreWindow.GetForCurrentThread().Activated += OnWindowActivated;
                CoreWindow.GetForCurrentThread().VisibilityChanged -= OnVisibilityChanged;
                CoreWindow.GetForCurrentThread().VisibilityChanged += OnVisibilityChanged;
            });
        }

        private void OnWindowActivated(CoreWindow sender, Windows.UI.Core.WindowActivatedEventArgs args)
        {
            // Any state other than Deactivated, whether code- or pointer-activated, counts as
            // active.
            _isActivated = args.WindowActivationState != CoreWindowActivationState.Deactivated;
            _tryUpdateCounterState();
        }

        private void OnVisibilityChanged(CoreWindow sender, Windows.UI.Core.VisibilityChangedEventArgs args)
        {
            _tryUpdateCounterState();
        }

        /// <summary>
        /// Playback resumes only when the window is both visible and activated. Losing either one
        /// pauses media and countdown.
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
            // Once completed, this and the resume method do nothing, so later focus or visibility
            // changes leave the finished media and the stopped timer alone.
            if (IsCompleted) return;

            var advItem = AdList.FirstOrDefault();
            if (advItem == null)
                return;

            advItem.PauseMedia();
            _stopCountDownTimer();
        }

        private void _resumeMediaAndCounter()
        {
            if (IsCompleted) return;

            var advItem = AdList.FirstOrDefault();
            if (advItem == null)
                return;

            advItem.ResumeMedia();
            // The remaining seconds live in the Tick closure rather than the timer, so restarting
            // continues from where it paused. The null check covers the case where no countdown
            // was ever started, as with web ads.
            _countDownTimer?.Start();
        }

        private void _tryRemoveOutdatedItem(AdvertisementDisplayItem refItem)
        {
            if (AdList.Count <= 1) return;
            // Keeps only refItem, disposing the media source of each removed video item, then
            // points the selection back at index 0.
            var removeList = AdList.Where(i => i != refItem)?.ToList();
            foreach (var removeItem in removeList)
            {
                if (removeItem.IsMedia)
                {
                    removeItem.MediaSource.Dispose();
                }
                AdList.Remove(removeItem);
            }
            SelectedIndex = 0;
        }

        /// <summary>
        /// Runs on the dispatcher because DispatcherTimer and the bound properties belong to the UI
        /// thread. countDown is a local captured by the Tick lambda. With a duration of 3, ticks
        /// show 3S, 2S, 1S and then 0S, at which point the timer stops, completion is set, the
        /// countdown hides and the reward is reported. A duration of 0 completes on the first tick.
        /// </summary>
        private void _startCountDownTimer(int duration)
        {
            DispatcherHelper.SafeInvoke(() =>
            {
                IsCompleted = false;

                _countDownTimer?.Stop();
                if (_countDownTimer == null)
                {
                    _countDownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                }

                var countDown = duration;
                IsCountDownVisible = true;
                TipsContent = $"{countDown}S";

                // Starting before attaching Tick is harmless here: the first tick arrives only
                // after one interval, on this same thread.
                _countDownTimer.Start();
                _countDownTimer.Tick += (sender, o) =>
                {
                    if (countDown > 0)
                    {
                        countDown -= 1;
                    }

                    TipsContent = $"{countDown}S";

                    if (countDown == 0)
                    {
                        _stopCountDownTimer();

                        IsCompleted = true;
                        IsCountDownVisible = false;
                        ReportCompleted();
                    }
                };
            });
        }
        private void _stopCountDownTimer()
        {
            _countDownTimer?.Stop();
        }

        /// <summary>
        /// Both methods set the volume on the item directly and leave IsMute unchanged, even though
        /// IsMute sets the volume when the media opens.
        /// </summary>
        public void MediaMute()
        {
            var advItem = AdList.FirstOrDefault();
            advItem?.SetMediaVolume(0);
        }
        public void MediaUnmute()
        {
            var advItem = AdList.FirstOrDefault();
            advItem?.SetMediaVolume(1);
        }

        /// <summary>
        /// Handles commands from the web ad. Ready hides the close button, and granted marks the ad
        /// completed so a later close skips the warning. Closed goes through ManullyClose, so
        /// closing before a grant still shows the dialog. Unknown command types are ignored.
        /// </summary>
        private void _rewardAdCommandHandler(GenericExchangeMessage commandObject)
        {
            switch (commandObject.CommandType)
            {
                case "rewardedSlotReady":
                    DisplayCloseButton = false;
                    break;
                case "rewardedSlotGranted":
                    IsCompleted = true;
                    break;
                case "rewardedSlotClosed":
                    ManullyClose();
                    break;
            }
        }
    }
}
