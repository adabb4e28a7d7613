/*
 * Drives a two-sided ad whose left and right sides each hold their own list of display items. Init
 * clears expired cached images, fetches ads once, then starts a DispatcherTimer whose ticks fetch
 * again. Each fetch adds an item to every enabled side and then trims that side's list down to the
 * new item. Any failed fetch or unusable media calls Close, which completes Tcs, stops the timer
 * and notifies the close handler. Handlers set through the Set methods are copied into items at
 * creation, so only items built after the call get them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using DaltaNia.Models;
using DaltaNia.Services.Apis;
using DaltaNia.Services.Core.Common;
using DaltaNia.Utilities;
using DaltaNia.Utilities.Cache;
using Windows.System;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Media.Imaging;

namespace DaltaNia.ViewModels
{
    internal class CoupletAdViewModel : BaseAdViewModel
    {
        /// <summary>
        /// Rotation period in seconds; GetNextAd replaces it from AdRotationInterval on each
        /// successful fetch, and a value of zero or less keeps StartTimer from starting the timer.
        /// </summary>
        private int _refreshInterval = 10;

        private bool _leftEnable = true;
        private ObservableCollection<AdvertisementDisplayItem> _leftAdList = new();
        private int _leftSelectedIndex;
        private bool _rightEnable = true;
        private ObservableCollection<AdvertisementDisplayItem> _rightAdList = new();
        private int _rightSelectedIndex;
        private DispatcherTimer? _timer;
        private Action<AdCloseEventArgs2>? _closeHandler;
        private Action<AdClickEventArgs2>? _clickHandler;
        private Action<AdWebArgs>? _inAppWebViewHandler;

        /// <summary>
        /// The timer starts only if Tcs is still open after the first fetch, so a fetch that ended
        /// in Close (no unit id is not one of these, it just returns) does not start rotation.
        /// </summary>
        public override async void Init(string adUnit, AdCategory adType, TaskCompletionSource<ProcessResult> tcs, IAdSettingOptions? options)
        {
            base.Init(adUnit, adType, tcs, options);

            var removeList = new List<string>();
            // Entries older than CacheDuration under CachePath are cleared before any new image is
            // loaded into that cache.
            await ImageCache.Instance.ClearAsync(ImageCache.Instance.CacheDuration, CachePath, removeList);

            await GetNextAd();
            if (!Tcs.Task.IsCompleted)
            {
                StartTimer();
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

        public bool LeftEnable
        {
            get => _leftEnable;
            set => SetProperty(ref _leftEnable, value);
        }

        public ObservableCollection<AdvertisementDisplayItem> LeftAdList
        {
            get => _leftAdList;
            set => SetProperty(ref _leftAdList, value);
        }

        public int LeftSelectedIndex
        {
            get => _leftSelectedIndex;
            set => SetProperty(ref _leftSelectedIndex, value);
        }

        public bool RightEnable
        {
            get => _rightEnable;
            set => SetProperty(ref _rightEnable, value);
        }

        public ObservableCollection<AdvertisementDisplayItem> RightAdList
        {
            get => _rightAdList;
            set => SetProperty(ref _rightAdList, value);
        }

        public int RightSelectedIndex
        {
            get => _rightSelectedIndex;
            set => SetProperty(ref _rightSelectedIndex, value);
        }

        /// <summary>
        /// Only CoupletAdSettingOptions changes anything here; LeftOnly disables the right side,
        /// RightOnly the left, and any other mode keeps both enabled.
        /// </summary>
        protected override void PrepareOptions(IAdSettingOptions? options)
        {
            base.PrepareOptions(options);

            if (options is CoupletAdSettingOptions coupletAdSetting)
            {
                ControlVerticalAlignment = coupletAdSetting.VerticalAlignment;

                switch ((CoupletSide)coupletAdSetting.CoupletDisplayMode)
                {
                    case CoupletSide.LeftOnly:
                        RightEnable = false;
                        break;
                    case CoupletSide.RightOnly:
                        LeftEnable = false;
                        break;
                }
            }
        }

        public async void ShowProvider()
        {
            await Windows.System.Launcher.LaunchUriAsync(new Uri("https://www.vendor.example/en/adcenter/principal.html"));
        }

        /// <summary>
        /// An empty list or a selected index past its end gives null, and nothing opens; null parts
        /// of the query become empty strings through string concatenation.
        /// </summary>
        public void ShowLeftFeedback()
        {
            AdvertisementDisplayItem item = LeftAdList.ElementAtOrDefault(LeftSelectedIndex);

            if (item == null)
            {
                return;
            }

            AdManager.ShowPopupWebView("https://feedback.ad.vendor.example?did=" +
                                       DeviceInfo.Info.DeviceId + "&sessionId=" +
                                       ApplicationManager2.AccessToken?.SessionId + "&token=" +
                                       ApplicationManager2.AccessToken?.Token + "&appId=" +
                                       ApplicationManager2.AppId + "&unitId=" +
                                       item.AdUnitId + "&resourceId=" +
                                       item.Ad?.ResourceId + "&materialId=" +
                                       item.Ad?.MaterialId);
        }

        public void ShowRightFeedback()
        {
            AdvertisementDisplayItem item = RightAdList.ElementAtOrDefault(RightSelectedIndex);

            if (item == null)
            {
                return;
            }

            AdManager.ShowPopupWebView("https://feedback.ad.vendor.example?did=" +
                                       DeviceInfo.Info.DeviceId + "&sessionId=" +
                                       ApplicationManager2.AccessToken?.SessionId + "&token=" +
                                       ApplicationManager2.AccessToken?.Token + "&appId=" +
                                       ApplicationManager2.AppId + "&unitId=" +
                                       item.AdUnitId + "&resourceId=" +
                                       item.Ad?.ResourceId + "&materialId=" +
                                       item.Ad?.MaterialId);
        }

        /// <summary>
        /// Returns false while the right side is still enabled, so only the last side to close
        /// reports close and ends the ad. Example: both enabled, LeftClose returns false, then
        /// RightClose reports the right item's close and returns true.
        /// </summary>
        public bool LeftClose()
        {
            LeftEnable = false;

            if (LeftEnable || RightEnable)
            {
                return false;
            }

            AdvertisementDisplayItem item = LeftAdList.ElementAtOrDefault(LeftSelectedIndex);
            item?.ReportClose();

            Close();

            return true;
        }

        public bool RightClose()
        {
            RightEnable = false;

            if (LeftEnable || RightEnable)
            {
                return false;
            }

            AdvertisementDisplayItem item = RightAdList.ElementAtOrDefault(RightSelectedIndex);
            item?.ReportClose();

            Close();

            return true;
        }

        /// <summary>
        /// TrySetResult leaves an already completed Tcs unchanged, but StopTimer and the close
        /// handler still run on every call.
        /// </summary>
        public void Close()
        {
            Tcs.TrySetResult(new ProcessResult());

            StopTimer();

            _closeHandler?.Invoke(new AdCloseEventArgs2 {
                UnitId = AdUnitId,
            });
        }

        /// <summary>
        /// Requests up to 2 ads, passing null instead of an empty MediaType; a failed call, an
        /// unexpected Tag type or an empty list each end the whole ad through Close.
        /// </summary>
        private async Task GetNextAd()
        {
            if (string.IsNullOrEmpty(AdUnitId))
            {
                return;
            }

            var advertisementApi = new AdApi();
            var result = await advertisementApi.GetAdAsync(AdUnitId, string.IsNullOrEmpty(MediaType) ? null : MediaType, 2);
            if (!result.ReturnValue)
            {
                Close();
                return;
            }

            if (!(result.Tag is List<Advertisement> list))
            {
                Close();
                return;
            }

            if (list.Count <= 0)
            {
                Close();
                return;
            }

            // Zero or a negative rotation interval from the token sets the period to 0, which
            // StartTimer treats as no rotation.
            if (ApplicationManager2.AccessToken.AdRotationInterval > 0)
            {
                _refreshInterval = ApplicationManager2.AccessToken.AdRotationInterval;
            }
            else
            {
                _refreshInterval = 0;
            }

            AdUnitEnable = true;

            // The sides are filled in order, left first; a disabled side gets no item.
            if (LeftEnable)
            {
                Advertisement leftAd = list[0];
                AddNewAd(leftAd, true);
            }

            if (RightEnable)
            {
                // With one ad both sides show list[0]; with exactly two the right side gets
                // list[1]; with any other count the right side also gets list[0].
                Advertisement rightAd = list.Count == 2 ? list[1] : list[0];
                AddNewAd(rightAd, false);
            }
        }

        /// <summary>
        /// Image media takes precedence over web media; an ad with no media, or media with neither
        /// part, closes the ad.
        /// </summary>
        private void AddNewAd(Advertisement? advertisement, bool left)
        {
            if (advertisement?.Media == null)
            {
                Close();
                return;
            }

            if (advertisement.Media.Image != null)
            {
                ShowImageAd(advertisement, advertisement.Media.Image, left);
                return;
            }

            if (advertisement.Media.Web != null)
            {
                ShowWebAd(advertisement, advertisement.Media.Web, left);
                return;
            }

            Close();
        }

        /// <summary>
        /// The item is added only after the image has been fetched through the cache, and the show
        /// is reported after the item is in its list.
        /// </summary>
        private async void ShowImageAd(Advertisement advertisement, ImageMedia media, bool left)
        {
            var url = media.Url;
            var source = await ImageCache.Instance.GetFromCacheAsync(new Uri(url), CachePath);

            AdvertisementDisplayItem item = new()
            {
                AdUnitId = AdUnitId,
                AdType = AdCategory.Couplet,
                Ad = advertisement,
                Source = source,
                ClickHandler = _clickHandler,
            };

            if (left)
            {
                LeftAdList.Add(item);

                // Trace from an empty list at index 0: the first add gives Count 1, index 0 equals
                // 0 so it stays 0; a later add gives Count 2, index 0 moves to 1, then the trim
                // below leaves one item and resets to 0.
                if (LeftSelectedIndex == LeftAdList.Count - 1)
                {
                    LeftSelectedIndex = 0;
                }
                else
                {
                    LeftSelectedIndex++;
                }

                _tryRemoveOutdatedItem(item, true);
            }
            else
            {
                RightAdList.Add(item);

                if (RightSelectedIndex == RightAdList.Count - 1)
                {
                    RightSelectedIndex = 0;
                }
                else
                {
                    RightSelectedIndex++;
                }

                _tryRemoveOutdatedItem(item, false);
            }
            await item.ReportShowAd().ConfigureAwait(false);
        }

        /// <summary>
        /// Same list handling as ShowImageAd, but the item carries a Uri instead of an image
        /// source, with about:blank when the url is empty, plus the in-app web view handler; no
        /// show is reported here.
        /// </summary>
        private void ShowWebAd(Advertisement advertisement, WebMedia media, bool left)
        {
            var url = media.Url;
            AdvertisementDisplayItem item = new()
            {
                AdUnitId = AdUnitId,
                AdType = AdCategory.Couplet,
                Ad = advertisement,
                Url = new Uri(string.IsNullOrEmpty(url) ? "about:blank" : url),
                ClickHandler = _clickHandler,
                InAppWebViewHandler = _inAppWebViewHandler,
            };

            if (left)
            {
                LeftAdList.Add(item);

                if (LeftSelectedIndex == LeftAdList.Count - 1)
                {
                    LeftSelectedIndex = 0;
                }
                else
                {
                    LeftSelectedIndex++;
                }

                _tryRemoveOutdatedItem(item, true);
            }
            else
            {
                RightAdList.Add(item);

                if (RightSelectedIndex == RightAdList.Count - 1)
                {
                    RightSelectedIndex = 0;
                }
                else
                {
                    RightSelectedIndex++;
                }

                _tryRemoveOutdatedItem(item, false);
            }
        }

        /// <summary>
        /// Removes every item except refItem, disposing the MediaSource of items where IsMedia is
        /// set, then selects index 0, which is where refItem then sits.
        /// </summary>
        private void _tryRemoveOutdatedItem(AdvertisementDisplayItem refItem, bool left)
        {
            var dataList = left ? LeftAdList : RightAdList;

            if (dataList.Count <= 1)
            {
                return;
            }

            // ToList snapshots the items first, because removing from the ObservableCollection
            // while enumerating it directly would throw.
            foreach (AdvertisementDisplayItem? item in dataList.Where(i => i != refItem).ToList())
            {
                if (item.IsMedia)
                {
                    item.MediaSource.Dispose();
                }

                dataList.Remove(item);
            }

            if (left)
            {
                LeftSelectedIndex = 0;
            }
            else
            {
                RightSelectedIndex = 0;
            }
        }

        /// <summary>
        /// Any running timer is stopped first, so a zero period leaves it stopped.
        /// </summary>
        private void StartTimer()
        {
            _timer?.Stop();

            if (_refreshInterval <= 0)
            {
                return;
            }

            // The timer and its Tick subscription are created once, so later calls do not attach a
            // second handler; the Interval is fixed here, and later changes to _refreshInterval do
            // not reach an existing timer.
            if (_timer == null)
            {
                _timer = new DispatcherTimer
                {
                    Interval = new TimeSpan(0, 0, _refreshInterval),
                };
                // Each tick runs a full fetch; a failed one calls Close, which stops this timer.
                _timer.Tick += async (sender, o) => await GetNextAd();
            }
            _timer.Start();
        }

        private void StopTimer()
        {
            _timer?.Stop();
        }
    }
}
