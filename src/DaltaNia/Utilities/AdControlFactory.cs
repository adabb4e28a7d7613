/*
 * Keeps at most one ad control per unit id in a static dictionary. CreateAdControl returns the
 * cached control when the unit id is known; otherwise it builds a control for the requested
 * category, wires its click, in-app web view, show and close callbacks, and caches it. Each close
 * callback runs the caller's close handler and then removes the cache entry, so a later request
 * for that unit id builds a fresh control. ForceCloseAdControl finds the cached entry and calls
 * Close on its control, cast by the stored category.
 */
using DaltaNia.Controls;
using DaltaNia.Controls.Advertising;
using DaltaNia.Models;
using System;
using System.Collections.Generic;
using Windows.UI.Xaml.Controls;

namespace DaltaNia.Utilities
{
    /// <summary>
    /// Cache entry pairing a unit id with the category it was created for and the built control;
    /// ForceCloseAdControl switches on AdType to choose the cast before calling Close.
    /// </summary>
    internal class AdControlItem
    {
        public string UnitId { get; set; }
        public AdCategory AdType { get; set; }
        public UserControl AdControl { get; set; }
    }

    /// <summary>
    /// 广告控件工厂
    /// </summary>
    internal static class AdControlFactory
    {
        /// <summary>
        /// Keyed by unit id. An entry lives from the end of CreateAdControl until that control's
        /// close callback or an outside call removes it through RemoveAdControlItem.
        /// </summary>
        private static Dictionary<string, AdControlItem> adControls = new Dictionary<string, AdControlItem>();

        /// <summary>
        /// 创建广告控件
        /// </summary>
        public static UserControl CreateAdControl(string unitId, AdCategory adType, Action onShowHandler, Action<AdCloseEventArgs2> onCloseHandler, Action<AdClickEventArgs2> onClickHandler, Action<AdWebArgs> onInAppWebViewHandler)
        {
            // On a cache hit the existing control is returned unchanged: the category and all four
            // handlers passed in this call are ignored, so a request for a different category
            // under a cached unit id still gets the old control. A null unitId makes the
            // dictionary lookup throw ArgumentNullException.
            if (adControls.TryGetValue(unitId, out var item))
            {
                return item.AdControl;
            }

            UserControl control;

            // Every case wires the click, web view and show handlers directly; only the close
            // handler is wrapped. An unsupported category throws before anything is cached.
            switch (adType)
            {
                case AdCategory.FullScreen:
                    {
                        var fullScreenAdControl = new FullScreenAdControl();
                        fullScreenAdControl.SetOnClickEvent(onClickHandler);
                        fullScreenAdControl.SetOnInAppWebViewHandler(onInAppWebViewHandler);
                        fullScreenAdControl.SetOnShowEvent(onShowHandler);
                        // The wrapper runs the caller's handler first, and a null handler is
                        // allowed. It then drops the entry for the captured unitId; without that
                        // step the cache would keep handing out a control that has already closed.
                        fullScreenAdControl.SetOnCloseEvent(e =>
                        {
                            onCloseHandler?.Invoke(e);
                            RemoveAdControlItem(unitId);
                        });
                        control = fullScreenAdControl;
                        break;
                    }
                case AdCategory.Interstitial:
                    {
                        var interstitialAdControl = new InterstitialAdControl();
                        interstitialAdControl.SetOnClickEvent(onClickHandler);
                        interstitialAdControl.SetOnInAppWebViewHandler(onInAppWebViewHandler);
                        interstitialAdControl.SetOnShowEvent(onShowHandler);
                        interstitialAdControl.SetOnCloseEvent(e =>
                        {
                            onCloseHandler?.Invoke(e);
                            RemoveAdControlItem(unitId);
                        });
                        control = interstitialAdControl;
                        break;
                    }
                case AdCategory.Banner:
                    {
                        var bannerAdControl = new BannerAdControl();
                        bannerAdControl.SetOnClickEvent(onClickHandler);
                        bannerAdControl.SetOnInAppWebViewHandler(onInAppWebViewHandler);
                        bannerAdControl.SetOnShowEvent(onShowHandler);
                        bannerAdControl.SetOnCloseEvent(e =>
                        {
                            onCloseHandler?.Invoke(e);
                            RemoveAdControlItem(unitId);
                        });
                        control = bannerAdControl;
                        break;
                    }
                case AdCategory.Couplet:
                    {
                        var coupletAdControl = new CoupletAdControl();
                        coupletAdControl.SetOnClickEvent(onClickHandler);
                        coupletAdControl.SetOnInAppWebViewHandler(onInAppWebViewHandler);
                        coupletAdControl.SetOnShowEvent(onShowHandler);
                        coupletAdControl.SetOnCloseEvent(e =>
                        {
                            onCloseHandler?.Invoke(e);
                            RemoveAdControlItem(unitId);
                        });
                        control = coupletAdControl;
                        break;
                    }
                case AdCategory.Reward:
                    {
                        var rewardAdControl = new RewardAdControl();
                        rewardAdControl.SetOnClickEvent(onClickHandler);
                        rewardAdControl.SetOnInAppWebViewHandler(onInAppWebViewHandler);
                        rewardAdControl.SetOnShowEvent(onShowHandler);
                        rewardAdControl.SetOnCloseEvent(e =>
                        {
                            onCloseHandler?.Invoke(e);
                            RemoveAdControlItem(unitId);
                        });
                        control = rewardAdControl;
                        break;
                    }
                case AdCategory.Feed:
                {
                        var feedAdControl = new FeedAdControl();
                        feedAdControl.SetOnClickEvent(onClickHandler);
                        feedAdControl.SetOnInAppWebViewHandler(onInAppWebViewHandler);
                        feedAdControl.SetOnShowEvent(onShowHandler);
                        feedAdControl.SetOnCloseEvent(e =>
                        {
                            onCloseHandler?.Invoke(e);
                            RemoveAdControlItem(unitId);
                        });
                        control = feedAdControl;
                        break;
                    }
                case AdCategory.Embeded:
                    {
                        var embedAdControl = new EmbedAdControl();
                        embedAdControl.SetOnClickEvent(onClickHandler);
                        embedAdControl.SetOnInAppWebViewHandler(onInAppWebViewHandler);
                        embedAdControl.SetOnShowEvent(onShowHandler);
                        embedAdControl.SetOnCloseEvent(e =>
                        {
                            onCloseHandler?.Invoke(e);
                            RemoveAdControlItem(unitId);
                        });
                        control = embedAdControl;
                        break;
                    }
                default:
                    throw new NotSupportedException($"Ad type {adType} is not supported.");
            }

            // 将创建的广告控件添加到字典中
            AdControlItem adControlItem = new AdControlItem();
            adControlItem.UnitId = unitId;
            adControlItem.AdType = adType;
            adControlItem.AdControl = control;
            // This point is reached only when the lookup at the top missed, so the key is new when
            // Add runs.
            adControls.Add(unitId, adControlItem);
            return control;
        }

        /// <summary>
        /// Returns false when no entry exists for the unit id, and true once Close has been called
        /// on the cached control. It does not remove the entry itself; removal happens only if
        /// Close raises the close callback wired in CreateAdControl.
        /// </summary>
        public static bool ForceCloseAdControl(string unitId)
        {
            if (adControls.TryGetValue(unitId, out var item))
            {
                var adType = item.AdType;

                // The as-casts with ?. skip a control whose type does not match its stored
                // category, and the method still returns true. A category outside the handled
                // cases throws NotSupportedException.
                switch (adType)
                {
                    case AdCategory.FullScreen:
                        {
                            (item.AdControl as FullScreenAdControl)?.Close();
                            break;
                        }
                    case AdCategory.Interstitial:
                        {
                            (item.AdControl as InterstitialAdControl)?.Close();
                            break;
                        }
                    case AdCategory.Banner:
                        {
                            (item.AdControl as BannerAdControl)?.Close();
                            break;
                        }
                    case AdCategory.Couplet:
                        {
                            (item.AdControl as CoupletAdControl)?.Close();
                            break;
                        }
                    case AdCategory.Reward:
                        {
                            (item.AdControl as RewardAdControl)?.Close();
                            break;
                        }
                    case AdCategory.Feed:
                        {
                            (item.AdControl as FeedAdControl)?.Close();
                            break;
                        }
                    case AdCategory.Embeded:
                        {
                            (item.AdControl as EmbedAdControl)?.Close();
                            break;
                        }
                    default:
                        throw new NotSupportedException($"Ad type {adType} is not supported.");
                }
                return true;
            }
            return false;
        }

        // 移除
        public static void RemoveAdControlItem(string unitId)
        {
            // An unknown unit id leaves the dictionary unchanged, so both the close callbacks and
            // outside callers can call this in any order.
            if (adControls.ContainsKey(unitId))
            {
                adControls.Remove(unitId);
            }
        }
    }
}
