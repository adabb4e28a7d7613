/*
 * Exposes the SDK's static ad calls. ShowAd builds a control through AdControlFactory, links its
 * open, close and click callbacks to this class's static events, and gives the control a
 * TaskCompletionSource. That source's task goes back to the caller as a WinRT async operation.
 * CloseAd, the default options, reward reporting and the popup web view each pass straight to
 * another SDK class. The events are shared by every ad shown, so handlers of close and click must
 * tell units apart by UnitId.
 */
namespace DaltaNia
{
    using DaltaNia.Controls.Advertising;
    using DaltaNia.Models;
    using DaltaNia.Services.Apis;
    using DaltaNia.Services.Core.Common;
    using DaltaNia.Utilities;
    using System;
    using System.Threading.Tasks;
    using Windows.Foundation;

    public sealed class AdManager
    {
        /// <summary>
        /// Every member is static, so an instance holds no state.
        /// </summary>
        public AdManager(){}
        
        /// <summary>
        /// These are raised with a null sender. AdOpenEventArgs2 is created empty, so an open
        /// handler cannot tell which unit opened.
        /// </summary>
        public static event EventHandler<AdOpenEventArgs2> OpenAdEvent;
        public static event EventHandler<AdClickEventArgs2> ClickAdEvent;
        public static event EventHandler<AdCloseEventArgs2> CloseAdEvent;

        /// <summary>
        /// 展示广告, 广告关闭时完成
        /// </summary>
        public static IAsyncOperation<ProcessResult> ShowAd(string unitId, AdType adType, IAdSettingOptions options)
        {
            // The ad control completes this, not ShowAd itself. The caller's await ends only when
            // the control sets a result.
            var tcs = new TaskCompletionSource<ProcessResult>();
            // A numeric cast, so each AdType becomes the AdCategory with the same underlying
            // value.
            var category = (AdCategory)adType;

            DispatcherHelper.SafeInvoke(() =>
            {
                // The fourth callback opens the Url carried by its argument in a popup, through
                // ShowPopupWebView.
                var control = AdControlFactory.CreateAdControl(unitId, category,
                    () => OpenAdEvent?.Invoke(null, new AdOpenEventArgs2()),
                    e => CloseAdEvent?.Invoke(null, e),
                    e => ClickAdEvent?.Invoke(null, e),
                    e => ShowPopupWebView(e.Url));

                // Each listed control type gets the same tcs and options. A control of any other
                // type matches no case and gets neither.
                switch (control)
                {
                    case FullScreenAdControl fullScreen:
                        fullScreen.Show(unitId, tcs, options);
                        break;
                    case InterstitialAdControl interstitial:
                        interstitial.Show(unitId, tcs, options);
                        break;
                    case BannerAdControl banner:
                        banner.Show(unitId, tcs, options);
                        break;
                    case CoupletAdControl couplet:
                        couplet.Show(unitId, tcs, options);
                        break;
                    case RewardAdControl reward:
                        reward.Show(unitId, tcs, options);
                        break;
                    case FeedAdControl feed:
                        feed.Show(unitId, tcs, options);
                        break;
                    case EmbedAdControl embed:
                        embed.Show(unitId, tcs, options);
                        break;
                }
            });

            // This is returned whether or not the delegate given to SafeInvoke has run yet.
            return tcs.Task.AsAsyncOperation();
        }

        /// <summary>
        /// 关闭展示中的广告
        /// </summary>
        public static bool CloseAd(string unitId)
        {
            // Returns the factory's result unchanged.
            return AdControlFactory.ForceCloseAdControl(unitId);
        }

        /// <summary>
        /// Interstitial, FullScreen and any other type get StandardAdSettingOptions. The media
        /// value is copied as given, null included. The comment is kept only for Reward. Example:
        /// (Feed, "video", "x") gives FeedAdSettingOptions with MediaType "video" and no comment.
        /// </summary>
        public static IAdSettingOptions GetDefaultSettingOptions(AdType adType, string media, string comment)
        {
            switch (adType)
            {
                case AdType.Banner:
                    return new BannerAdSettingOptions { MediaType = media };
                case AdType.Couplet:
                    return new CoupletAdSettingOptions { MediaType = media };
                case AdType.Reward:
                    return new RewardAdSettingOptions { MediaType = media, Comment = comment };
                case AdType.Feed:
                    return new FeedAdSettingOptions { MediaType = media };
                case AdType.Embeded:
                    return new EmbedAdSettingOptions { MediaType = media };
                default:
                    return new StandardAdSettingOptions { MediaType = media };
            }
        }

        /// <summary>
        /// 报告奖励已发放
        /// </summary>
        public static IAsyncOperation<ProcessResult> ReportAdRewardFulfillment(string unitId, string resourceId, string materialId, string rewardId)
        {
            // Sends a "completed" event in the Reward category with the given ids, through a new
            // AdApi on each call.
            return new AdApi().ReportEventAsync(unitId, AdCategory.Reward, "completed", resourceId, materialId, rewardId).AsAsyncOperation();
        }

        /// <summary>
        /// 在弹出的网页窗口中打开
        /// </summary>
        public static void ShowPopupWebView(string url)
        {
            // Each call creates and shows its own PopupWebViewControl.
            DispatcherHelper.SafeInvoke(() => new PopupWebViewControl().Show(url));
        }
    }
}
