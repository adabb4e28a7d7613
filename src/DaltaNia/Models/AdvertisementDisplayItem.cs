/*
 * Holds one ad's display state for data binding and carries out what happens when the ad is shown,
 * clicked, closed or rewarded. Setting Source or Url marks the item initialized and not media,
 * while setting MediaSource marks it initialized and media, so the source set last decides the
 * mode. A click builds a redirect address tagged with the unit and resource ids, launches it,
 * reports a "clicked" event and then calls ClickHandler. Web ads are wired through classic WebView
 * handlers or WebView2 handlers; for WebView2, loading registers a script bridge whose messages go
 * to MgExchanger, and reward commands from it go to RewardedAdCommandHandler. MediaPlayerLoaded
 * must run first, because the volume, pause and resume calls do nothing until a player has been
 * captured.
 */
using DaltaNia.Services.Apis;
using System;
using System.Threading.Tasks;
using WinRTAdAdapter;
using Microsoft.UI.Xaml.Controls;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media.Imaging;
using Windows.Media.Core;
using DaltaNia.Models.Core;
using DaltaNia.Bridge;
using Windows.Media.Playback;

#nullable enable
#pragma warning disable CC0100 // Convert to Pattern
namespace DaltaNia.Models
{
    /// <summary>
    /// View model for a single ad slot, whose values are stored through the base class SetProperty.
    /// </summary>
    class AdvertisementDisplayItem : NotifyBase
    {
        private BitmapImage? _source;
        private Uri? _url;
        private MediaSource? _mediaSource;
        private bool _isMedia;
        private bool _init;
        /// <summary>
        /// Null until MediaPlayerLoaded captures the player from a MediaPlayerElement.
        /// </summary>
        private MediaPlayer? _player;
        /// <summary>
        /// Created anew on each WebView2 Loaded event; the Unloaded handler unsubscribes from it
        /// but keeps the reference.
        /// </summary>
        private AdHostBridge? _bridge;

        public String? AdUnitId { set; get; }

        public AdCategory AdType { set; get; }        

        public Advertisement? Ad { set; get; }

        public Action<AdClickEventArgs2>? ClickHandler { set; get; }

        public Action<AdWebArgs>? InAppWebViewHandler { set; get; }

        public Action<GenericExchangeMessage>? RewardedAdCommandHandler { set; get; }
        
        public BitmapImage? Source
        {
            set
            {
                // Reference comparison, so assigning the same image again does not reset IsMedia.
                if (_source == value)
                {
                    return;
                }

                SetProperty(ref _source, value);

                Init = true;
                IsMedia = false;
            }

            get
            {
                return _source;
            }
        }

        public Uri? Url
        {
            set
            {
                // Static Equals accepts null on either side and compares Uri values, not
                // references.
                if (Equals(_url, value))
                {
                    return;
                }

                SetProperty(ref _url, value);

                Init = true;
                IsMedia = false;
            }

            get
            {
                return _url;
            }
        }

        public MediaSource? MediaSource
        {
            set
            {
                if (_mediaSource == value)
                {
                    return;
                }

                SetProperty(ref _mediaSource, value);

                Init = true;
                IsMedia = true;
            }

            get
            {
                return _mediaSource;
            }
        }

        public bool IsMedia
        {
            set
            {
                if (_isMedia == value)
                {
                    return;
                }

                SetProperty(ref _isMedia, value);
            }
            get
            {
                return _isMedia;
            }
        }

        public bool Init
        {
            set
            {
                if (_init == value)
                {
                    return;
                }

                SetProperty(ref _init, value);
            }
            get
            {
                return _init;
            }
        }

        /// <summary>
        /// Async void wrapper for binding or event use; callers cannot await it or observe its
        /// exceptions.
        /// </summary>
        public async void ClickAd()
        {
            await ClickAdAsync();
        }

        internal async Task ClickAdAsync()
        {
            // Without a unit id and a redirect, nothing happens: no launch, no report and no
            // handler call.
            if (!string.IsNullOrEmpty(AdUnitId) && Ad?.Redirect != null)
            {
                string url = Ad.Redirect.Webpage;
                if (Ad.Redirect.Target == "windows.appstore")
                {
                    // An app store target replaces the webpage with the store product page for the
                    // given product id.
                    url = $"ms-windows-store://pdp/?ProductId={Ad.Redirect.WindowsApp.ProductId}";
                }
                
                if (!string.IsNullOrEmpty(url))
                {
                    // Appends the tracking id with the separator the address needs, e.g. unit "u1"
                    // and resource "r9" turn "page?a=1" into "page?a=1&cid=ad-u1:r9", and "page"
                    // into "page?cid=ad-u1:r9".
                    if(url.Contains("?"))
                    {
                        url = $"{url}&cid=ad-{AdUnitId}:{Ad.ResourceId}";
                    }
                    else
                    {
                        url = $"{url}?cid=ad-{AdUnitId}:{Ad.ResourceId}";
                    }
                    await Windows.System.Launcher.LaunchUriAsync(new Uri(url));
                }

                // The click is reported even when no address could be launched, and always before
                // ClickHandler runs.
                await ReportClickAd();

                if (ClickHandler != null)
                {
                    var clickArgs = new AdClickEventArgs2();
                    clickArgs.UnitId = AdUnitId;
                    clickArgs.ResourceId = Ad.ResourceId;
                    clickArgs.MaterialId = Ad.MaterialId;
                    // A missing reward id becomes an empty string.
                    clickArgs.RewardId = Ad.RewardId ?? string.Empty;

                    ClickHandler(clickArgs);
                }
            }
        }

        /// <summary>
        /// Shared by every Report method; it sends nothing when the unit id is empty or Ad is null,
        /// and it resumes off the captured context.
        /// </summary>
        internal async Task InternalReportEvent(string eventType)
        {
            if (!string.IsNullOrEmpty(AdUnitId) && Ad != null)
            {
                var rewardId = Ad.RewardId ?? string.Empty;
                await new AdApi().ReportEventAsync(AdUnitId, AdType, eventType, Ad.ResourceId, Ad.MaterialId, rewardId).ConfigureAwait(false);
            }
        }

        internal async Task ReportShowAd()
        {
            await InternalReportEvent("shown");
        }

        internal async Task ReportClickAd()
        {
            await InternalReportEvent("clicked");
        }

        internal async Task ReportRewardCompleted()
        {
            await InternalReportEvent("completed");
        }

        /// <summary>
        /// Unlike the other reports, this one is fire-and-forget and cannot be awaited.
        /// </summary>
        internal async void ReportClose()
        {
            await InternalReportEvent("closed");
        }

        /// <summary>
        /// Guarded like the reports, and also fire-and-forget.
        /// </summary>
        internal async void Feedback()
        {
            if (!string.IsNullOrEmpty(AdUnitId) && Ad != null)
            {
                await new AdApi().FeedbackAsync(AdUnitId, Ad.ResourceId, Ad.MaterialId, "");
            }
        }

        internal async void OnNavigationCompleted(WebView sender, WebViewNavigationCompletedEventArgs args)
        {
            // Only a successful navigation to the ad's own Url counts as shown; the scripts hide
            // the scrollbars and turn off touch zooming before the show is reported.
            if (args.Uri == Url && args.IsSuccess)
            {
                var scriptText = "document.body.style.overflow = 'hidden';";

                await sender.InvokeScriptAsync("eval", new[] { scriptText });


                var scriptTextShowAd = "document.body.style['-ms-content-zooming'] = 'none';";
                await sender.InvokeScriptAsync("eval", new[] { scriptTextShowAd });

                await ReportShowAd().ConfigureAwait(false);
            }
        }

        internal async void OnNewWindowRequested(WebView sender, WebViewNewWindowRequestedEventArgs args)
        {
            // With a handler set, the new window is suppressed and its address goes to the in-app
            // handler; a click is reported either way.
            if (InAppWebViewHandler != null)
            {
                var uri = args.Uri;

                InAppWebViewHandler(new AdWebArgs()
                {
                    Url = uri.ToString()
                });

                args.Handled = true;
            }

            await ReportClickAd().ConfigureAwait(false);
        }

        internal async void OnWebViewControlLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is Microsoft.UI.Xaml.Controls.WebView2 webView)
            {
                // CoreWebView2 is only usable after this completes, so the settings and
                // subscriptions must follow it.
                await webView.EnsureCoreWebView2Async();

                webView.CoreWebView2.Settings.IsPinchZoomEnabled = false;
                webView.CoreWebView2.Settings.IsSwipeNavigationEnabled = false;
                webView.CoreWebView2.Settings.IsZoomControlEnabled = false;
                webView.CoreWebView2.Settings.IsStatusBarEnabled = false;

                webView.CoreWebView2.NewWindowRequested += OnNewWindowRequested2;
                
                _bridge = new AdHostBridge();
                _bridge.MessageExchange += OnBridgeMessageExchange;

                var dispatchAdapter = new DispatchAdapter();
                // Exposes the bridge to page script as "MGADSDK", so calls from the page raise
                // MessageExchange on this item.
                webView.CoreWebView2.AddHostObjectToScript("MGADSDK", dispatchAdapter.WrapObject(_bridge, dispatchAdapter));
            }
        }

        internal void OnWebViewControlUnloaded(object sender, RoutedEventArgs e)
        {
            // CoreWebView2 can still be null if the control unloads before its initialization
            // finishes.
            if (sender is Microsoft.UI.Xaml.Controls.WebView2 webView && webView.CoreWebView2 != null)
            {
                webView.CoreWebView2.NewWindowRequested -= OnNewWindowRequested2;
            }

            if (_bridge != null)
            {
                _bridge.MessageExchange -= OnBridgeMessageExchange;
            }
        }

        internal async void OnNavigationCompleted2(Microsoft.UI.Xaml.Controls.WebView2 sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs args)
        {
            // Only one script is needed here, because zooming is already turned off in the
            // WebView2 settings.
            if (args.IsSuccess && sender.Source == Url)
            {
                var scriptText = "document.body.style.overflow = 'hidden';";

                await sender.ExecuteScriptAsync(scriptText);                
                await ReportShowAd().ConfigureAwait(false);
            }
        }

        private async void OnNewWindowRequested2(Microsoft.Web.WebView2.Core.CoreWebView2 sender, Microsoft.Web.WebView2.Core.CoreWebView2NewWindowRequestedEventArgs args)
        {
            if (this.InAppWebViewHandler != null)
            {
                args.Handled = true;

                // The deferral is held while the handler runs, and disposing it completes it.
                using (var deferral = args.GetDeferral())
                {
                    this.InAppWebViewHandler(new AdWebArgs()
                    {
                        Url = args.Uri.ToString()
                    });
                }
            }            

            await ReportClickAd().ConfigureAwait(false);
        }

        void OnBridgeMessageExchange(Object sender, AdHostBridgeExchangeArgs e)
        {
            // Completing the deferral in finally releases the waiting script call even if
            // MgExchange throws; in that case Result stays unset.
            var deferral = e.Deferral;
            var method = e.Method;
            var param = e.Param;

            try
            {
                var exchanger = new MgExchanger();
                // Reward commands from the exchanger travel through RewardedAdAction to
                // RewardedAdCommandHandler, which may be null.
                exchanger.RewardedAdAction = RewardedAdAction;

                var result = exchanger.MgExchange(method, param);
                e.Result = result;
            }
            finally
            {
                deferral.Complete();
            }
        }

        void RewardedAdAction(GenericExchangeMessage commandObject)
        {
            RewardedAdCommandHandler?.Invoke(commandObject);
        }

        public void MediaPlayerLoaded(Object sender, RoutedEventArgs e)
        {
            // Senders that are not a MediaPlayerElement are ignored, leaving any earlier player in
            // place.
            var mediaPlayerElement = sender as MediaPlayerElement;
            if (mediaPlayerElement == null)
            {
                return;
            }

            _player = mediaPlayerElement.MediaPlayer;
        }

        public void SetMediaVolume(Double volume)
        {
            if (_player == null)
            {
                return;
            }

            // The value is passed unchanged to MediaPlayer.Volume.
            _player.Volume = volume;
        }

        public void PauseMedia()
        {
            if (_player == null)
            {
                return;
            }

            // Pausing and resuming act on the captured player directly, whatever the IsMedia flag
            // says.
            _player.Pause();
        }

        public void ResumeMedia()
        {
            if (_player == null)
            {
                return;
            }

            _player.Play();
        }
    }
}
