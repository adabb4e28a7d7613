/*
 * Hosts an H5 ad page in a WebView2 and connects it to the native AdManager in both directions.
 * When the control loads, it subscribes to AdManager close and click events, initializes the core,
 * suppresses new windows, downloads a script and injects it for every new document, navigates to
 * Url, and exposes a bridge object to page script. Script calls arrive through the bridge's
 * MessageExchange event and an exchanger routes them to show an ad or report reward fulfilment. Ad
 * close and click events go back to the page as JSON arguments to page functions, and unloading
 * detaches the handlers again.
 */
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using DaltaNia.Bridge;
using DaltaNia.Models;
using DaltaNia.Services.Core.Common;
using DaltaNia.Utilities;
using DaltaNia.ViewModels.Core;
using System;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.UI.Xaml;
using Windows.Web.Http;
using WinRTAdAdapter;

namespace DaltaNia.ViewModels
{
    /// <summary>
    /// H5 广告加载器数据模型
    /// </summary>
    /// <seealso cref="DaltaNia.ViewModels.Core.BaseViewModel" />
    internal class H5LoaderViewModel : BaseViewModel
    {
        /// <summary>
        /// Created near the end of the load handler and kept so the unload handler can detach from
        /// its MessageExchange event.
        /// </summary>
        private AdHostBridge _bridge;
        private string _url;

        /// <summary>
        /// Used to call back into page script from the ad events, independent of the sender seen by
        /// the load handler.
        /// </summary>
        private readonly WebView2 _webView;
        /// <summary>
        /// Invoked only after a navigation that reports success.
        /// </summary>
        private Action _onWebViewNavigationCompleted;
        
        public string Url
        {
            get => _url;

            set => SetProperty(ref _url, value);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="H5LoaderViewModel" /> class.
        /// </summary>
        /// <param name="webView">The webview.</param>
        public H5LoaderViewModel(WebView2 webView) => _webView = webView;

        /// <summary>
        /// Sets the navigation completed callback.
        /// </summary>
        /// <param name="navigationCompleted">The navigation completed.</param>
        public void SetNavigationCompletedCallback(Action navigationCompleted) => _onWebViewNavigationCompleted = navigationCompleted;

        public async void OnWebViewControlLoaded(object sender, RoutedEventArgs e)
        {
            // A sender of any other type returns before any handler is registered.
            if(!(sender is WebView2 webview))
            {
                return;
            }

            // Subscribed before the awaits below, so ad events can reach the page callbacks even
            // while the core is still initializing.
            RegisterAdEvents();

            webview.NavigationCompleted += Webview_NavigationCompleted;

            // CoreWebView2 is only usable after this completes, so the NewWindowRequested hook,
            // script injection and navigation must come after it.
            await webview.EnsureCoreWebView2Async();
            webview.CoreWebView2.NewWindowRequested += OnNewWindowRequested;

            // A null or empty result from a failed download skips injection, but the page still
            // navigates.
            string jsCode = await PrepareScriptAsync();
            if (!string.IsNullOrEmpty(jsCode))
            {
                // Registered before Navigate so the script also runs in the first document, not
                // just later ones.
                await webview.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(jsCode);
            }
            webview.CoreWebView2.Navigate(Url);

            _bridge = new AdHostBridge();
            _bridge.MessageExchange += OnBridgeMessageExchange;
            var adapter = new DispatchAdapter();
            // Page script reaches the bridge under the name MGADSDK through the dispatch wrapper.
            webview.CoreWebView2.AddHostObjectToScript("MGADSDK", adapter.WrapObject(_bridge, adapter));
        }

        public void OnWebViewControlUnloaded(object sender, RoutedEventArgs e)
        {
            UnregisterAdEvents();

            if (sender is WebView2 webview)
            {
                webview.NavigationCompleted -= Webview_NavigationCompleted;
                // Null-conditional because the core may never have been initialized if the control
                // unloads early.
                webview.CoreWebView2?.NewWindowRequested -= OnNewWindowRequested;
            }

            // Null when the load handler never reached bridge creation.
            if (_bridge != null)
            {
                _bridge.MessageExchange -= OnBridgeMessageExchange;
            }
        }

        private async Task<string> PrepareScriptAsync()
        {
            var uriStr = @"https://ads.adprovider.example/ads/h5adsdk.js";
            try
            {
                using var httpClient = new HttpClient();
                using var response = await httpClient.GetAsync(new Uri(uriStr));
                // A non-success status throws, which lands in the catch and ends with a null
                // result.
                response?.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync();
            }
            catch
            {
            }
            return null;
        }

        private void Webview_NavigationCompleted(WebView2 sender, CoreWebView2NavigationCompletedEventArgs args)
        {
            // Failed navigations leave the callback uncalled.
            if(!args.IsSuccess)
            {
                return;
            }

            _onWebViewNavigationCompleted?.Invoke();
        }

        /// <summary>
        /// Called when [bridge message exchange].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="AdHostBridgeExchangeArgs"/> instance containing the event data.</param>
        private void OnBridgeMessageExchange(object sender, AdHostBridgeExchangeArgs e)
        {
            // The deferral keeps the exchange open until Result is set; finally completes it even
            // when the exchange throws.
            Deferral deferral = e.Deferral;
            string methodCall = e.Method;
            string param = e.Param;

            try
            {
                // A fresh exchanger per message, wired so its show and report commands route to
                // AdManager.
                var exchanger = new MgExchanger
                {
                    ShowAdAction = ShowAdAction,
                    ReportFulfilmentAction = ReportAdRewardFulfillmentAction
                };

                var result = exchanger.MgExchange(methodCall, param);
                e.Result = result;
            }
            finally
            {
                deferral.Complete();
            }
        }

        private async void ShowAdAction(ShowAdCommand command)
        {
            var id = command.UnitId;
            var type = command.AdType;
            var media = command.Media;
            var comment = command.Comment;

            // Settings come from the command's type, media and comment, then the ad is shown for
            // its unit id.
            var setting = AdManager.GetDefaultSettingOptions(type, media, comment);
            await AdManager.ShowAd(id, type, setting);
        }

        private async void ReportAdRewardFulfillmentAction(ReportAdRewardFulfillmentCommand command)
            => await AdManager.ReportAdRewardFulfillment(command.UnitId, command.ResourceId, command.MaterialId, command.RewardId);

        /// <summary>
        /// Called when new window requested.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="args">The <see cref="CoreWebView2NewWindowRequestedEventArgs" /> instance containing the event data.</param>
        private void OnNewWindowRequested(CoreWebView2 sender, CoreWebView2NewWindowRequestedEventArgs args) => args.Handled = true;

        /// <summary>
        /// Registers the ad events.
        /// </summary>
        private void RegisterAdEvents()
        {
            AdManager.CloseAdEvent += OnCloseAdEvent;
            AdManager.ClickAdEvent += OnClickAdEvent;
        }

        /// <summary>
        /// Unregisters the ad events.
        /// </summary>
        private void UnregisterAdEvents()
        {
            AdManager.CloseAdEvent -= OnCloseAdEvent;
            AdManager.ClickAdEvent -= OnClickAdEvent;
        }

        /// <summary>
        /// Hands off to an async method so the event handler returns at once.
        /// </summary>
        private void OnCloseAdEvent(object sender, AdCloseEventArgs2 e) => AdCloseCallback(e);

        private void OnClickAdEvent(object sender, AdClickEventArgs2 e) => AdClickCallback(e);

        private async void AdClickCallback(AdClickEventArgs2 e)
        {
            try
            {
                // If serialization fails, the page function is not called.
                if (!JsonParseHelper.Serialize(e, out string jsonStr)) return;
                // Passes the serialized click data to the page's global MgWebAdClickCallBack; any
                // exception is ignored.
                _ = await _webView.ExecuteScriptFunctionAsync("MgWebAdClickCallBack", jsonStr);
            }
            catch { }
        }
        private async void AdCloseCallback(AdCloseEventArgs2 e)
        {
            try
            {
                if (!JsonParseHelper.Serialize(e, out string jsonStr)) return;
                // Same pattern as the click path, using the page function MgWebAdCloseCallBack.
                _ = await _webView.ExecuteScriptFunctionAsync("MgWebAdCloseCallBack", jsonStr);
            }
            catch { }
        }
    }
}
