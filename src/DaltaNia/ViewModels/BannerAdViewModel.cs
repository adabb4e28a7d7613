/*
 * Drives a rotating banner ad. Init sets the base state and clears cached images under the unit's
 * cache path. It then fetches one ad and, unless that fetch already completed Tcs through Close,
 * starts a dispatcher timer whose ticks fetch the next ad. Each ad that is shown becomes the only
 * AdvertisementDisplayItem left in BannerAdList, and SelectedIndex ends on it. A missing unit id,
 * a failed request or unusable media all go through Close, which completes Tcs, stops the timer
 * and raises the close callback.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.System;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Media.Imaging;
using DaltaNia.Models;
using DaltaNia.Services.Apis;
using DaltaNia.Services.Core.Common;
using DaltaNia.Utilities;
using DaltaNia.Utilities.Cache;

namespace DaltaNia.ViewModels
{
    internal class BannerAdViewModel : BaseAdViewModel
    {
        #region Fields

        /// <summary>
        /// Created by the first StartTimer call that sees a positive interval; its Interval is read
        /// from _refreshInterval only at that moment.
        /// </summary>
        private DispatcherTimer _timer;
        /// <summary>
        /// Seconds between rotations. Each GetNextAd overwrites it from the access token, and zero
        /// means no rotation.
        /// </summary>
        private int _refreshInterval = 10;
        private ObservableCollection<AdvertisementDisplayItem> _bannerAdList = new ObservableCollection<AdvertisementDisplayItem>();

        /// <summary>
        /// Registered through the Set…Action methods. The click and in-app web view handlers are
        /// copied into each new display item, so setting them later only affects items created
        /// afterwards.
        /// </summary>
        private Action<AdCloseEventArgs2> _closeHandler;
        private Action<AdClickEventArgs2> _clickHandler;
        private Action<AdWebArgs> _inAppWebViewHandler;

        #endregion

        #region Properties

        public ObservableCollection<AdvertisementDisplayItem> BannerAdList
        {
            get => _bannerAdList;
            set => SetProperty(ref _bannerAdList, value);
        }

        private int _selectedIndex;
        public int SelectedIndex
        {
            get => _selectedIndex;
            set => SetProperty(ref _selectedIndex, value);
        }

        #endregion

        #region Public methods

        /// <summary>
        /// async void, so callers can't await it and learn the outcome through Tcs. The timer
        /// starts only if the first fetch didn't complete Tcs by closing.
        /// </summary>
        public override async void Init(string adUnit, AdCategory adType, TaskCompletionSource<ProcessResult> tcs, IAdSettingOptions options)
        {
            base.Init(adUnit, adType, tcs, options);

            //Clear cache
            var pathList = new List<string>();
            // Clears entries under this unit's CachePath with the cache's configured duration
            // before any new image is stored there.
            await ImageCache.Instance.ClearAsync(ImageCache.Instance.CacheDuration, CachePath, pathList);

            //Ad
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

        /// <summary>
        /// Adds banner placement on top of the base options; other option types keep the current
        /// alignments.
        /// </summary>
        protected override void PrepareOptions(IAdSettingOptions options)
        {
            base.PrepareOptions(options);

            if (options is BannerAdSettingOptions bannerAdOptions)
            {
                ControlHorizontalAlignment = bannerAdOptions.HorizontalAlignment;
                ControlVerticalAlignment = bannerAdOptions.VerticalAlignment;
            }
        }

        /// <summary>
        /// TrySetResult lets repeated closes pass without throwing; each call still stops rotation
        /// and raises the close callback with the unit id, and the result is always true.
        /// </summary>
        public bool Close()
        {
            Tcs.TrySetResult(new ProcessResult());

            StopTimer();

            _closeHandler?.Invoke(new AdCloseEventArgs2 { UnitId = AdUnitId });

            return true;
        }

        /// <summary>
        /// User-initiated close: reports the close on the item at SelectedIndex, if there is one,
        /// before taking the common Close path.
        /// </summary>
        public void ManuallyClose()
        {
            var displayItem = BannerAdList.ElementAtOrDefault(SelectedIndex);
            displayItem?.ReportClose();

            Close();
        }

        public async void ShowProvider()
        {
            await Launcher.LaunchUriAsync(new Uri(@"https://www.adnetwork.example/en/adcenter/principal.html"));
        }

        /// <summary>
        /// Does nothing when no item is at SelectedIndex. Otherwise it opens a popup web view with
        /// device, session, token, app, unit and ad identifiers in the query, and null token or ad
        /// fields become empty values.
        /// </summary>
        public void ShowFeedback()
        {
            var displayItem = BannerAdList.ElementAtOrDefault(SelectedIndex);
            if (displayItem == null)
            {
                return;
            }
            AdManager.ShowPopupWebView($"https://feedback.adnetwork.example?did={DeviceInfo.Info.DeviceId}&sessionId={ApplicationManager2.AccessToken?.SessionId}&token={ApplicationManager2.AccessToken?.Token}&appId={ApplicationManager2.AppId}&unitId={displayItem.AdUnitId}&resourceId={displayItem.Ad?.ResourceId}&materialId={displayItem.Ad?.MaterialId}");
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Requests one ad (count 1) for the unit and omits the media type filter when MediaType is
        /// empty. Every failure ends in Close, which stops the timer, so a failed tick ends
        /// rotation.
        /// </summary>
        private async Task GetNextAd()
        {
            if (string.IsNullOrEmpty(AdUnitId))
            {
                Close();
                return;
            }

            var adApi = new AdApi();
            var result = await adApi.GetAdAsync(AdUnitId, string.IsNullOrEmpty(MediaType) ? null : MediaType, 1);

            if (!result.ReturnValue)
            {
                Close();
                return;
            }

            var list = result.Tag as List<Advertisement>;
            if (list == null)
            {
                Close();
                return;
            }

            var advertisement = list.FirstOrDefault();
            if (advertisement?.Media == null)
            {
                Close();
                return;
            }

            // A non-positive AdRotationInterval turns rotation off. StartTimer reads this value,
            // while a timer that already exists keeps its first interval.
            if (ApplicationManager2.AccessToken.AdRotationInterval > 0)
            {
                _refreshInterval = ApplicationManager2.AccessToken.AdRotationInterval;
            }
            else
            {
                _refreshInterval = 0;
            }
            if (advertisement.Media.Image != null)
            {
                ShowImageAd(advertisement, advertisement.Media.Image);
            }
            else if (advertisement.Media.Web != null)
            {
                ShowWebAd(advertisement, advertisement.Media.Web);
            }
            else
            {
                Close();
            }
        }

        /// <summary>
        /// async void, so GetNextAd returns before the image is loaded and the item is added.
        /// </summary>
        private async void ShowImageAd(Advertisement advertisement, ImageMedia media)
        {
            var url = media.Url;
            var source =
                await ImageCache.Instance.GetFromCacheAsync(new Uri(url), CachePath, false);

            var advertisementDisplayItem = new AdvertisementDisplayItem
            {
                AdUnitId = AdUnitId,
                AdType = AdCategory.Banner,
                Ad = advertisement,
                Source = source,
                ClickHandler = _clickHandler
            };
            BannerAdList.Add(advertisementDisplayItem);
            // Moves to the new item. With one old item at index 0, adding makes Count 2, so the
            // index becomes 1; the removal below then leaves one item and resets the index to 0.
            if (SelectedIndex == BannerAdList.Count - 1)
            {
                SelectedIndex = 0;
            }
            else
            {
                SelectedIndex++;
            }

            _tryRemoveOutdatedItem(advertisementDisplayItem);
            AdUnitEnable = true;

            // Reported only after the item is in the list and the unit is enabled.
            await advertisementDisplayItem.ReportShowAd().ConfigureAwait(false);
        }

        /// <summary>
        /// The list is cleared first, so the new item is the only entry and the removal step
        /// returns early. An empty URL falls back to about:blank so that Uri construction doesn't
        /// throw.
        /// </summary>
        private void ShowWebAd(Advertisement advertisement, WebMedia media)
        {
            BannerAdList.Clear();
            var url = media.Url;

            var advertisementDisplayItem = new AdvertisementDisplayItem
            {
                AdUnitId = AdUnitId,
                AdType = AdCategory.Banner,
                Ad = advertisement,
                Url = new Uri(string.IsNullOrEmpty(url) ? "about:blank" : url),
                ClickHandler = _clickHandler,
                InAppWebViewHandler = _inAppWebViewHandler
            };
            BannerAdList.Add(advertisementDisplayItem);
            if (SelectedIndex == BannerAdList.Count - 1)
            {
                SelectedIndex = 0;
            }
            else
            {
                SelectedIndex++;
            }

            _tryRemoveOutdatedItem(advertisementDisplayItem);
            AdUnitEnable = true;
        }

        /// <summary>
        /// Keeps only refItem: every other item has its media source disposed if it is media and is
        /// then removed, and SelectedIndex points at the survivor. ToList takes a snapshot, so
        /// removing doesn't change the collection being enumerated.
        /// </summary>
        private void _tryRemoveOutdatedItem(AdvertisementDisplayItem refItem)
        {
            if (BannerAdList.Count <= 1)
            {
                return;
            }

            //Remove old ad
            foreach (var i in BannerAdList.Where(i => i != refItem).ToList())
            {
                if (i.IsMedia)
                {
                    i.MediaSource.Dispose();
                }

                BannerAdList.Remove(i);
            }

            SelectedIndex = 0;
        }

        /// <summary>
        /// Stops any running timer so that a restart can't leave two tick sources. With a zero
        /// interval the timer stays stopped, and each tick awaits GetNextAd, which may close the
        /// unit and stop it.
        /// </summary>
        private void StartTimer()
        {
            _timer?.Stop();

            if (_refreshInterval <= 0)
            {
                return;
            }
            
            if (_timer == null)
            {
                _timer = new DispatcherTimer { Interval = new TimeSpan(0, 0, _refreshInterval) };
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
