/*
 * Runs a page that shows a consent form in a WebView2 and records the user's choice. Navigation
 * supplies the page URL, the frame, a callback and a task source. When the WebView2 loads, it is
 * configured, its cookies for that URL are cleared, and it is navigated and given a bridge object
 * that page script can call. Bridge messages are decoded by MgExchanger into commands handled in
 * CmpAction. Accept or decline reports to the server, stores a consent expiry time, then runs the
 * callback and completes the task; a resize command fixes the view size. Until a resize command
 * arrives, the view is a 50-high strip across the window's width, refreshed on every window size
 * change.
 */
using DaltaNia.Bridge;
using DaltaNia.Models;
using DaltaNia.Services.Apis;
using DaltaNia.Services.Core.Common;
using DaltaNia.Services.Core.Transport;
using DaltaNia.ViewModels.Core;
using DaltaNia.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.System;
using Windows.UI.Core;
using Windows.UI.ViewManagement;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media.Animation;
using Windows.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;


namespace DaltaNia.ViewModels
{
	internal class CmpViewModel : BaseViewModel
	{
		private AdHostBridge _bridge;
		/// <summary>
		/// Set when the page sends CMPWindowResize; after that, updateContainerSize no longer
		/// changes the size, so window resizes cannot override the size the page asked for.
		/// </summary>
		private bool _resized = false;


		private string _url;
		public string Url
		{
			get => _url;
			set => SetProperty(ref _url, value);
		}

		private string _addressUrl;
		public string AddressUrl
		{
			get => _addressUrl;
			set => SetProperty(ref _addressUrl, value);
		}


		private double _progressValue;
		public double ProgressValue
		{
			get => _progressValue;
			set => SetProperty(ref _progressValue, value);
		}


		private bool _isProgressVisible;
		public bool IsProgressVisible
		{
			get => _isProgressVisible;
			set => SetProperty(ref _isProgressVisible, value);
		}

		private double _webviewHeight;
		public double WebviewHeight
		{
			get => _webviewHeight;
			set => SetProperty(ref _webviewHeight, value);
		}

		private double _webviewWidth;
		public double WebviewWidth
		{
			get => _webviewWidth;
			set => SetProperty(ref _webviewWidth, value);
		}

		private VerticalAlignment _verticalAlignment;
		public VerticalAlignment WebviewVerticalAlignment
		{
			get
			{
				return _verticalAlignment;
			}
			set => SetProperty(ref _verticalAlignment, value);
		}

		private HorizontalAlignment _horizontalAlignment = HorizontalAlignment.Stretch;
		public HorizontalAlignment WebviewHorizontalAlignment
		{
			get => _horizontalAlignment;
			set => SetProperty(ref _horizontalAlignment, value);
		}

		/// <summary>
		/// Frame that Close goes back on, plus the callback and task source that FireCallback
		/// completes once consent is decided.
		/// </summary>
		private Frame _navigateFrame;
		private Action _callback;
		private TaskCompletionSource<ProcessResult> _tcs;
		public override void OnNavigatedTo(NavigationMode e, object param, Type sourcePageType)
		{
			base.OnNavigatedTo(e, param, sourcePageType);
			// These fields are set only when the parameter is a CmpNavigationParam; any other
			// parameter leaves them unchanged.
			switch (param)
			{
				case CmpNavigationParam p:
					Url = p.Url;
					_navigateFrame = p.CurrentFrame;
					_callback = p.Callback;
					_tcs = p.Tcs;
					break;
			}
		}

		public override void OnNavigatedFrom(NavigationMode e, object param, Type sourcePageType)
		{
			base.OnNavigatedFrom(e, param, sourcePageType);
			if (e == NavigationMode.Back)
			{
				GC.Collect();
			}
		}



		public void Close()
		{
			// Without back history, Close does nothing.
			if (_navigateFrame.CanGoBack)
			{
				_navigateFrame.GoBack(new EntranceNavigationTransitionInfo());
			}
		}

		internal async void OnWebViewControlLoaded(object sender, RoutedEventArgs e)
		{


			if (sender is WebView2 webview)
			{
				// Settings, CookieManager and host objects exist only after the core is ready, so
				// every step below waits for this.
				await webview.EnsureCoreWebView2Async();
				webview.CoreWebView2.Settings.IsPinchZoomEnabled = false;
				webview.CoreWebView2.Settings.IsSwipeNavigationEnabled = false;
				webview.CoreWebView2.Settings.IsZoomControlEnabled = false;
				webview.CoreWebView2.Settings.IsStatusBarEnabled = false;
				webview.CoreWebView2.AddWebResourceRequestedFilter(Url, CoreWebView2WebResourceContext.All);
				var cookieManager = webview.CoreWebView2.CookieManager;
				// Every cookie stored for Url is deleted before navigating, so the form starts
				// without cookies from earlier visits.
				var cookies = await cookieManager.GetCookiesAsync(Url);
				foreach (var cookie in cookies)
				{
					cookieManager.DeleteCookie(cookie);
				}
				// New-window requests go to OnNewWindowRequested rather than opening another
				// WebView window.
				webview.CoreWebView2.NewWindowRequested += OnNewWindowRequested;
				webview.CoreWebView2.Navigate(Url);
				_bridge = new AdHostBridge();
				_bridge.MessageExchange += OnBridgeMessageExchange;
				var adapter = new WinRTAdAdapter.DispatchAdapter();
				// Exposes the bridge, wrapped by the dispatch adapter, to page script under a
				// fixed name; script calls raise MessageExchange, which OnBridgeMessageExchange
				// handles.
				webview.CoreWebView2.AddHostObjectToScript("MGADSDK", adapter.WrapObject(_bridge, adapter));
				// Sets the initial strip size, then re-applies it on each window resize until the
				// page sends its own size.
				updateContainerSize();
				Window.Current.SizeChanged += Current_SizeChanged;
			}
		}

		internal void OnWebViewControlUnloaded(object sender, RoutedEventArgs e)
		{
			// Removes the handlers added on load, so the window and the bridge stop calling into
			// this view model.
			Window.Current.SizeChanged -= Current_SizeChanged;

			if (_bridge != null)
			{
				_bridge.MessageExchange -= OnBridgeMessageExchange;
			}
		}

		async void OnNewWindowRequested(CoreWebView2 sender, CoreWebView2NewWindowRequestedEventArgs args)
		{
			// Marks the request handled so no WebView window opens; the link goes to the system
			// launcher instead.
			args.Handled = true;
			var url = args.Uri;
			// A link on another origin opens unchanged. A link on the same origin as the page gets
			// the device id, its signature and an api host appended as query parameters.
			if (!IsConsentOrigin(url))
			{
				await Launcher.LaunchUriAsync(new Uri(url));
				return;
			}
			var signature = MTransport.Sign(MTransport.SecretKey, DeviceInfo.Info.DeviceId);
			var dict = new Dictionary<string, string>
			{
				{"did", DeviceInfo.Info.DeviceId},
				{ "signature", signature},
				{"apihost", "https://ads-api.example/ad"},
			};

			// Each key and value is percent-escaped, and a null value becomes an empty string.
			var p = new List<string>(dict.Select(t => Uri.EscapeDataString(t.Key) + "=" + Uri.EscapeDataString(t.Value ?? string.Empty)));
			var sb = new StringBuilder();
			sb.Append(url + "?");
			sb.Append(string.Join("&", p));
			await Launcher.LaunchUriAsync(new Uri(sb.ToString()));
		}

		private bool IsConsentOrigin(string link)
		{
			// Compares scheme, host and port only, ignoring case; if either string is not an
			// absolute URI, the link counts as another origin.
			return Uri.TryCreate(Url, UriKind.Absolute, out var page)
				&& Uri.TryCreate(link, UriKind.Absolute, out var target)
				&& Uri.Compare(page, target, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
		}

		void OnBridgeMessageExchange(object sender, AdHostBridgeExchangeArgs e)
		{
			// The deferral holds the script call until Result is set; completing it in finally
			// releases the caller even if MgExchange throws.
			var deferral = e.Deferral;
			var method = e.Method;
			var param = e.Param;
			try
			{
				// A fresh exchanger is built for each message, with CmpAction handling the
				// commands it decodes.
				var mgExchanger = new MgExchanger
				{
					CmpAction = CmpAction,
				};
				var result = mgExchanger.MgExchange(method, param);
				e.Result = result;
			}
			finally
			{
				deferral.Complete();
			}
		}

		/// <summary>
		/// Because this is async void, its caller does not wait for the server reports awaited
		/// below.
		/// </summary>
		async void CmpAction(GenericExchangeMessage commandObject)
		{
			var commandType = commandObject.CommandType;
			var payload = commandObject.Payload;
			switch (commandType)
			{
				case "CMPConsentDecline":
					{

						// The server report is sent only if the payload parses; the local expiry
						// and the callback run either way.
						if (JsonParseHelper.Deserialize(payload, out CMPConsentDecline value))
						{
							await new MInitialization().ReportCmpConsentDeclineAsync(value);
						}
						declineConstent();
						FireCallback();
					}
					break;
				case "CMPConsentAccept":
					{

						if (JsonParseHelper.Deserialize(payload, out CMPConsentAccept value))
						{
							await new MInitialization().ReportCmpConsentAcceptAsync(value);
						}
						acceptConsent();

						FireCallback();

					}
					break;
				case "CMPWindowResize":
					{
						if (JsonParseHelper.Deserialize(payload, out CMPWindowResize value))
						{
							// The page's width and height are used, centered both ways, and
							// _resized stops later window changes from replacing them.
							_resized = true;
							WebviewHeight = value.Height;
							WebviewWidth = value.Width;
							WebviewHorizontalAlignment = HorizontalAlignment.Center;
							WebviewVerticalAlignment = VerticalAlignment.Center;
						}
					}
					break;
				default:
					break;
			}
		}


		public void OnNavigationStarting(WebView2 sender, CoreWebView2NavigationStartingEventArgs args)
		{
			if (args.Uri == null)
			{
				return;
			}

			AddressUrl = args.Uri.ToString();
		}

		public void OnNavigationCompleted(WebView2 sender, CoreWebView2NavigationCompletedEventArgs args)
		{
		}

		private void Current_SizeChanged(object sender, WindowSizeChangedEventArgs e)
		{
			updateContainerSize();
		}

		private void updateContainerSize()
		{
			var bound = Window.Current.Bounds;
			var width = bound.Width;
			if (_resized)
			{
				return;
			}
			// Default layout: a 50-high strip stretched across the window width and pinned to the
			// top.
			WebviewHeight = 50;
			WebviewWidth = width;
			WebviewVerticalAlignment = VerticalAlignment.Top;
			WebviewHorizontalAlignment = HorizontalAlignment.Stretch;
		}

		void FireCallback()
		{
			_callback?.Invoke();
			// TrySetResult does not throw if the task is already complete, so a second accept or
			// decline is harmless.
			_tcs.TrySetResult(ProcessResult.DefaultResult);
		}

		void acceptConsent()
		{
			// Expiry is stored in Unix seconds: 30 days from now when the region is "DE",
			// otherwise 100 years from now.
			long expiredTime = 0;
			if (DeviceInfo.Info.Region == "DE")
			{
				expiredTime = DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeSeconds();
			}
			else
			{
				expiredTime = DateTimeOffset.UtcNow.AddYears(100).ToUnixTimeSeconds();
			}

			ApplicationManager2.UpdateCmpConstentExpiredTime(expiredTime);
		}

		void declineConstent()
		{
			// A decline expires six months from now, whatever the region.
			var expiredTime = DateTimeOffset.UtcNow.AddMonths(6);
			ApplicationManager2.UpdateCmpConstentExpiredTime(expiredTime.ToUnixTimeSeconds());
		}
	}
}
