/*
 * Backs a popup web view. It holds the URL being shown, turns any request for a new window into a
 * change of that URL, and exposes a bridge object to page script. On load it waits for the core to
 * initialise, then subscribes to new-window requests and registers the bridge; on unload it
 * removes those handlers. Script calls pass through the bridge to an exchanger, and a closeWindow
 * feedback runs the close action stored earlier.
 */
using System;
using DaltaNia.Bridge;
using DaltaNia.ViewModels.Core;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using DaltaNia.Models;
using WinRTAdAdapter;
using Windows.UI.Xaml.Controls;

#nullable enable
namespace DaltaNia.ViewModels
{
    internal class PopupWebViewViewModel : BaseViewModel

    {
        private AdHostBridge? _bridge;
        private string _url;
                public string Url
        {
            get => _url;
            set => SetProperty(ref _url, value);
        }
        private Action? _closeHandler;
        public void Init(string url)
        {
            Url = url;
        }

        /// <summary>
        /// A later call replaces the earlier action; without one, closeWindow does nothing.
        /// </summary>
        public void SetOnCloseAction(Action closeHandler)
        {
            _closeHandler = closeHandler;

        }
        public void OnNewWindowRequested(WebView sender, WebViewNewWindowRequestedEventArgs args)
        {
            // Marking the request handled stops a separate window from opening; the requested
            // address replaces Url instead.
            args.Handled = true;
            Url = args.Uri.ToString();
        }



        public async void OnWebViewControlLoaded(object sender, Windows.UI.Xaml.RoutedEventArgs e)
        {
            var webView = sender as WebView2;
            if (webView == null)
                return;
            // CoreWebView2 is not ready until this await completes, so the handlers and host
            // object can only be attached after it.
            await webView.EnsureCoreWebView2Async();
            var core = webView.CoreWebView2;
            core.NewWindowRequested += OnNewWindowRequested;
            _bridge = new AdHostBridge();
            _bridge.MessageExchange += OnBridgeMessageExchange;
            var dispatchAdapter = new DispatchAdapter();
            // Page script reaches the bridge under the name MGADSDK.
            webView.CoreWebView2.AddHostObjectToScript("MGADSDK", dispatchAdapter.WrapObject(_bridge, dispatchAdapter));
        }

        public void OnWebViewControlUnloaded(object sender, Windows.UI.Xaml.RoutedEventArgs e)
        {
            if (_bridge != null)
            {
                _bridge.MessageExchange -= OnBridgeMessageExchange;
            }
            (sender as WebView2)?.CoreWebView2?.NewWindowRequested -= OnNewWindowRequested;
        }

        private void OnNewWindowRequested(CoreWebView2 sender, CoreWebView2NewWindowRequestedEventArgs args)
        {
            args.Handled = true;
            Url = args.Uri.ToString();
        }
        private void OnBridgeMessageExchange(object sender, AdHostBridgeExchangeArgs e)
        {
            // Each script call builds a new exchanger, whose returned string becomes the call's
            // result.
            var deferral = e.Deferral;
            var method = e.Method;
            var param = e.Param;
            try
            {
                var exchanger = new MgExchanger
                {
                    FeedbackAction = FeedbackAction
                };
                string result = exchanger.MgExchange(method, param);
                e.Result = result;
            }
            finally
            {
                // Completing in finally releases the waiting script call even when the exchange
                // throws, leaving Result unset.
                deferral!.Complete();
            }
        }

        private void FeedbackAction(GenericExchangeMessage command)
        {
            // Any other command type is ignored.
            if (command.CommandType == "closeWindow")
            {
                _closeHandler?.Invoke();
            }
        }

    }
}
