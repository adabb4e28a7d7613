/*
 * Drives the SDK's web pages through the MGADSDK host object. Helpers open the consent window or
 * an H5 game, feedback or reward popup and wait until its WebView2 holds the bridge and a loaded
 * document. PageCalls then plays the page's side by invoking MgExchange with a method name and
 * JSON. The effects are checked in the logged server requests, the stored CmpExpiredTs, URIs
 * printed as launched on the console, scripts run back in the page and the set of open popups.
 * Consent tests change DeviceInfo.Region by reflection and restore it and close consent windows in
 * finally.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Web;
using DaltaNia.Bridge;
using DaltaNia.Controls.Advertising;
using DaltaNia.Controls.Cmp;
using DaltaNia.Controls.Game;
using DaltaNia.Models;
using DaltaNia.Services.Core.Common;
using DaltaNia.Utilities;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using WinRTAdAdapter;
using Xunit;
using XamlTree = Windows.UI.Xaml.Media.VisualTreeHelper;

namespace DaltaNia.Tests
{
    /// <summary>The SDK's web pages (consent window, H5 game, feedback, rewarded web ad) and the MGADSDK bridge they talk through.</summary>
    public class PageTests
    {
        private const string Game = "https://h5.adservice.example/game.html";
        /// <summary>
        /// Only necessary and preferences are true, and the server line expects exactly those two
        /// as permissions.
        /// </summary>
        private const string Accept = "{\"consentStatus\":\"accepted\",\"consentPermissions\":{\"necessary\":true,\"preferences\":true,\"statistics\":false,\"marketing\":false}}";
        private const string Decline = "{\"consentStatus\":\"declined\"}";

        [Fact]
        public async Task OpenCmp_ShowsTheConsentPage_AndItsAcceptReportsStoresAndClosesTheWindow()
        {
            Window.Current.Content = new Grid();
            // A concurrent queue, since the input event may be raised off the test's thread.
            var inputs = new ConcurrentQueue<bool>();
            EventHandler<OpenCloseArgs2> onInput = (s, e) => inputs.Enqueue(e.IsOpen);
            ApplicationManager2.UnitySetInputEvent += onInput;
            var region = SetRegion("US");
            try
            {
                var mark = StandIn.LogMark;
                var (open, page, view) = await OpenConsent();
                // Opening the window raises exactly one input event, with IsOpen true.
                await StandIn.WaitUntil(() => inputs.Count == 1);
                Assert.True(inputs.Single());
                Assert.Equal("https://cmp.example/", view.Source.AbsoluteUri);
                Assert.Contains("<title>Your privacy</title>", view.DocumentText);
                Assert.Contains(StandIn.LogSince(mark), l => l.StartsWith("GET cmp.example / -> 200"));

                // The page asks for 640x360, and the view model takes the size as given.
                PageCalls(view, "CMP", Cmp("CMPWindowResize", "{\"width\":640,\"height\":360}"));
                Assert.Equal((640d, 360d), (page.Vm.WebviewWidth, page.Vm.WebviewHeight));

                PageCalls(view, "CMP", Cmp("CMPConsentAccept", Accept));
                await StandIn.WaitUntil(() => open.IsCompleted);
                Assert.Contains(StandIn.LogSince(mark), l => l.StartsWith(
                    "PUT ad-api.example /ad/user/privacy/authorization -> 200 app=test-app status=accepted permissions=necessary,preferences"));
                // In the US an accepted consent is stored as holding for about 100 years.
                AssertConsentExpires(DateTimeOffset.UtcNow.AddYears(100));
                // Closing the window gives input back, which is the second, false event.
                Assert.Equal(new[] { true, false }, inputs);
                Assert.DoesNotContain(OpenPopups(), p => Tree(p).Contains(page));
                // The private backing field of Window.SizeChanged is read by reflection to prove
                // that the closed window removed its handler. The ?? [] covers a field that is
                // null when nothing is subscribed.
                var sizeChanged = (Delegate)typeof(Window).GetField(nameof(Window.SizeChanged), BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Window.Current);
                Assert.DoesNotContain(sizeChanged?.GetInvocationList() ?? [], d => d.Target is CmpPopupWindow);

                // While the stored consent holds, OpenCmp completes at once, without a window.
                var again = ApplicationManager2.OpenCmp(StandIn.AppId, StandIn.SecretKey).AsTask();
                await StandIn.WaitUntil(() => again.IsCompleted);
                Assert.Equal(2, inputs.Count);
                Assert.DoesNotContain(OpenPopups(), p => Tree(p).OfType<CmpPage>().Any());
            }
            finally
            {
                // Closes the window if the test failed before the page closed it, so that
                // OpenConsent in a later test cannot find this one.
                CloseConsentWindows();
                ApplicationManager2.UnitySetInputEvent -= onInput;
                SetRegion(region);
            }
        }

        /// <summary>
        /// Each row gives the page command, its payload, the expected server note and how long the
        /// stored consent should hold.
        /// </summary>
        [Theory]
        [InlineData("CMPConsentAccept", Accept, "status=accepted", "30 days")]
        [InlineData("CMPConsentDecline", Decline, "status=declined", "6 months")]
        public async Task ConsentInGermany_AcceptHoldsThirtyDays_DeclineSixMonths(string command, string payload, string note, string lasts)
        {
            Window.Current.Content = new Grid();
            var region = SetRegion("DE");
            try
            {
                var mark = StandIn.LogMark;
                var (open, _, view) = await OpenConsent();

                PageCalls(view, "CMP", Cmp(command, payload));

                await StandIn.WaitUntil(() => open.IsCompleted);
                Assert.Contains(StandIn.LogSince(mark), l => l.Contains("/ad/user/privacy/authorization -> 200 app=test-app " + note));
                // The label picks the expected expiry: 30 days for accept, 6 months for decline.
                AssertConsentExpires(lasts == "30 days" ? DateTimeOffset.UtcNow.AddDays(30) : DateTimeOffset.UtcNow.AddMonths(6));
            }
            finally
            {
                CloseConsentWindows();
                SetRegion(region);
            }
        }

        /// <summary>
        /// CmpExpiredTs holds Unix seconds. A missing value counts as expired, now + 60 holds, and
        /// now - 1 is already past.
        /// </summary>
        [Fact]
        public void CmpConsent_HoldsUntilItsStoredTime_AndHasExpiredWhenMissingOrPast()
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            ApplicationData.Current.LocalSettings.Values.Remove("CmpExpiredTs");
            Assert.True(ApplicationManager2.IsCmpConstentExpired());

            ApplicationManager2.UpdateCmpConstentExpiredTime(now + 60);
            Assert.False(ApplicationManager2.IsCmpConstentExpired());

            ApplicationManager2.UpdateCmpConstentExpiredTime(now - 1);
            Assert.True(ApplicationManager2.IsCmpConstentExpired());
        }

        [Fact]
        public async Task ConsentPage_NewWindowOnItsOrigin_GetsDidSignatureAndApiHost_OtherOriginsOpenAsTheyAre()
        {
            Window.Current.Content = new Grid();
            var (_, _, view) = await OpenConsent();
            var output = new StringWriter();
            var stdout = Console.Out;
            Console.SetOut(TextWriter.Synchronized(output));
            try
            {
                // A request on the consent page's own origin is handled and launched with did,
                // signature and apihost added.
                Assert.True(view.CoreWebView2.RequestNewWindow("https://cmp.example/details.html").Handled);
                await StandIn.WaitUntil(() => Launched(output).Length == 1);
                // A host that only starts with the consent host's name is expected to be launched
                // unchanged, without the added parameters.
                view.CoreWebView2.RequestNewWindow("https://cmp.example.tracker.example/details.html?lang=en");
                await StandIn.WaitUntil(() => Launched(output).Length == 2);
            }
            finally
            {
                Console.SetOut(stdout);
                CloseConsentWindows();
            }

            var launched = Launched(output);
            var uri = new Uri(launched[0]);
            var query = HttpUtility.ParseQueryString(uri.Query);
            Assert.Equal("https://cmp.example/details.html", uri.GetLeftPart(UriPartial.Path));
            Assert.Equal(DeviceInfo.Info.DeviceId, query["did"]);
            // The signature must verify against the device id for the app's credentials.
            Assert.True(StandIn.Server.Data.Apps[StandIn.AppId].Verifies(query["did"], query["signature"]));
            Assert.Equal("https://ads-api.example/ad", query["apihost"]);
            Assert.Equal("https://cmp.example.tracker.example/details.html?lang=en", launched[1]);
        }

        [Fact]
        public async Task Bridge_ReturnsTheHandlersResult_OnlyOnceItCompletesTheDeferral_AndEmptyWithoutAHandler()
        {
            var bridge = new AdHostBridge();
            // With no MessageExchange handler, MgExchange returns the empty string at once.
            Assert.Equal(string.Empty, bridge.MgExchange("CMP", "{}"));

            var exchange = new TaskCompletionSource<AdHostBridgeExchangeArgs>();
            bridge.MessageExchange += (s, e) => exchange.TrySetResult(e);
            // MgExchange blocks until the deferral completes, so it runs on another thread.
            var call = Task.Run(() => bridge.MgExchange("CMP", "{\"a\":1}"));
            var args = await exchange.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(("CMP", "{\"a\":1}"), (args.Method, args.Param));

            // After 200 ms the call is still blocked, which shows it waits for the deferral and
            // not just for the handler to return.
            await Task.Delay(200);
            Assert.False(call.IsCompleted);
            // Result must be set before Complete; the call returns whatever Result holds at that
            // point.
            args.Result = "answer";
            await Task.Run(() => args.Deferral.Complete());
            Assert.Equal("answer", await call.WaitAsync(TimeSpan.FromSeconds(10)));
        }

        [Fact]
        public async Task H5Game_StartsOnlyAfterInitialize_AndLoadsTheGameWithTheH5SdkScriptAndTheBridge()
        {
            var root = new Grid();
            Window.Current.Content = root;
            var navigated = 0;
            EventHandler<int> onNavigated = (s, e) => Interlocked.Increment(ref navigated);
            H5GameManager2.NavigationCompletedEvent += onNavigated;
            try
            {
                // With no access token, Start is expected to add nothing to the window.
                ApplicationManager2.AccessToken = null;
                H5GameManager2.Start(Game);
                Assert.Empty(root.Children);

                await ApplicationManager2.Initialize(StandIn.AppId, StandIn.SecretKey);
                var mark = StandIn.LogMark;
                H5GameManager2.Start(Game);

                // Start puts a single H5Loader into the window's content, and the WebView2 is
                // found inside it.
                var view = Find<WebView2>(Assert.IsType<H5Loader>(Assert.Single(root.Children)));
                await StandIn.WaitUntil(() => navigated == 1 && HasBridge(view));
                Assert.Equal(Game, view.Source.AbsoluteUri);
                Assert.Contains("<title>Block Hop</title>", view.DocumentText);
                // The expected script is the file the server serves from its h5sdk site folder; it
                // must run exactly once.
                var script = File.ReadAllText(Path.Combine(StandIn.Server.Data.SiteFolder("h5sdk"), "ads", "h5adsdk.js"));
                Assert.Equal(new[] { script }, view.ExecutedScripts);
                Assert.Contains(StandIn.LogSince(mark), l => l.StartsWith("GET ads.adprovider.example /ads/h5adsdk.js -> 200"));
                // New-window requests from the game are handled by the host rather than opening a
                // new window.
                Assert.True(view.CoreWebView2.RequestNewWindow(Game + "#popup").Handled);

                // The script runs on each new document, so the game's page keeps the H5 SDK when it loads again.
                view.CoreWebView2.Navigate(Game);
                await StandIn.WaitUntil(() => navigated == 2);
                Assert.Equal(new[] { script }, view.ExecutedScripts);
            }
            finally
            {
                H5GameManager2.NavigationCompletedEvent -= onNavigated;
                // Clears the window so that later tests do not find this game's WebView2.
                Window.Current.Content = null;
            }
        }

        [Fact]
        public async Task H5Game_PageShowsAnAdAndReportsAReward_AndHearsOfTheAdsClickAndClose()
        {
            var root = new Grid();
            Window.Current.Content = root;
            await ApplicationManager2.Initialize(StandIn.AppId, StandIn.SecretKey);
            var opened = 0;
            EventHandler<AdOpenEventArgs2> onOpen = (s, e) => Interlocked.Increment(ref opened);
            AdManager.OpenAdEvent += onOpen;
            try
            {
                H5GameManager2.Start(Game);
                var view = Find<WebView2>(root);
                await StandIn.WaitUntil(() => HasBridge(view) && view.DocumentText != null);
                var mark = StandIn.LogMark;

                // The page asks the host to show the interstitial unit, as a game would through
                // the bridge.
                PageCalls(view, "showAd", "{\"unitId\":\"interstitial-1\",\"adType\":4}");
                InterstitialAdControl ad = null;
                // ad is assigned inside the predicate so the loop can also wait until the
                // control's ad has loaded.
                await StandIn.WaitUntil(() => opened == 1 && (ad = InPopups<InterstitialAdControl>()) != null && ad.Vm.AdList.Count == 1);

                // The page reports a reward fulfillment, which the host forwards to the server as
                // a completed event with the given ids.
                PageCalls(view, "reportAdRewardFulfillment",
                    "{\"unitId\":\"reward-1\",\"resourceId\":\"res-reward-web\",\"materialId\":\"mat-reward-web\",\"rewardId\":\"reward-5-gems\"}");
                await StandIn.WaitUntil(() => StandIn.LogSince(mark).Any(l => l.Contains("/ad/unit/event -> 200 type=completed unit=reward-1 resource=res-reward-web material=mat-reward-web reward=reward-5-gems")));

                StandIn.Tap(ad);
                // The first executed script is the H5 SDK itself, so a count of 2 means the click
                // callback has run; Skip(1) leaves it out below.
                await StandIn.WaitUntil(() => view.ExecutedScripts.Count == 2);
                Assert.True(AdManager.CloseAd("interstitial-1"));
                await StandIn.WaitUntil(() => view.ExecutedScripts.Count == 3);
                Assert.Equal(new[]
                {
                    "MgWebAdClickCallBack({\"materialId\":\"mat-interstitial-image\",\"resourceId\":\"res-interstitial-image\",\"rewardId\":\"\",\"unitId\":\"interstitial-1\"});",
                    "MgWebAdCloseCallBack({\"unitId\":\"interstitial-1\"});",
                }, view.ExecutedScripts.Skip(1));
            }
            finally
            {
                AdManager.OpenAdEvent -= onOpen;
                AdManager.CloseAd("interstitial-1");
                Window.Current.Content = null;
            }
        }

        [Fact]
        public async Task FeedbackPage_OpensInAPopupWithTheBridge_AndItsCloseWindowCommandClosesIt()
        {
            Window.Current.Content = new Grid();
            const string url = "https://feedback.adcenter.example/";

            AdManager.ShowPopupWebView(url);

            // ShowPopupWebView adds its popup at once, so the control is looked up without
            // waiting.
            var control = InPopups<PopupWebViewControl>();
            var popup = OpenPopups().Single(p => p.Child == control);
            var view = Find<WebView2>(control);
            await StandIn.WaitUntil(() => HasBridge(view) && view.DocumentText != null);
            Assert.Equal(new Uri(url), view.Source);
            Assert.True(view.CoreWebView2.RequestNewWindow(url + "#new").Handled);

            PageCalls(view, "feedback", "{\"commandType\":\"closeWindow\"}");

            // The closeWindow command closes the popup before MgExchange returns, so no wait is
            // needed.
            Assert.False(popup.IsOpen);
            Assert.DoesNotContain(popup, OpenPopups());
            // After closing, new-window requests are no longer handled by the control.
            Assert.False(view.CoreWebView2.RequestNewWindow(url).Handled);
        }

        [Theory]
        [InlineData(0)] // "Keep watching": the page goes on, grants the reward and closes the ad
        [InlineData(1)] // "Close": the ad closes at once
        public async Task RewardWebAd_PageHidesTheCloseButton_AsksBeforeTheReward_AndClosesTheAdOnceGrantedOrAnswered(int answer)
        {
            Window.Current.Content = new Grid();
            await ApplicationManager2.Initialize(StandIn.AppId, StandIn.SecretKey);
            var mark = StandIn.LogMark;
            // Default reward options with the web media kind load the web reward page instead of
            // the video.
            var shown = AdManager.ShowAd("reward-1", AdType.Reward, AdManager.GetDefaultSettingOptions(AdType.Reward, "web", null)).AsTask();
            try
            {
                RewardAdControl control = null;
                await StandIn.WaitUntil(() => (control = InPopups<RewardAdControl>()) != null && control.Vm.AdList.Count == 1);
                var view = Find<WebView2>(control);
                await StandIn.WaitUntil(() => HasBridge(view)
                    && StandIn.LogSince(mark).Any(l => l.Contains("/ad/unit/event -> 200 type=shown unit=reward-1 resource=res-reward-web")));
                Assert.Equal("https://media.adservice.example/web/reward.html", view.Source.AbsoluteUri);
                var popup = OpenPopups().Single(p => p.Child == control);

                // Once the page reports its slot ready, the native close button is hidden and the
                // page owns closing.
                PageCalls(view, "rewardedAd", "{\"commandType\":\"rewardedSlotReady\"}");
                Assert.False(control.Vm.DisplayCloseButton);

                var output = new StringWriter();
                var stdout = Console.Out;
                Console.SetOut(TextWriter.Synchronized(output));
                try
                {
                    // Closing before the reward is granted makes the host show a warning dialog,
                    // which is printed as a console line.
                    PageCalls(view, "rewardedAd", "{\"commandType\":\"rewardedSlotClosed\"}");
                    await StandIn.WaitUntil(() => output.ToString().Contains("[MessageDialog]"));
                }
                finally
                {
                    Console.SetOut(stdout);
                }
                Assert.Contains("[MessageDialog] Close the ad?: If you close the ad now, you will not get the reward. [Keep watching] [Close]", output.ToString());
                Assert.False(shown.IsCompleted);
                Assert.True(popup.IsOpen);

                // Answer(index) picks the dialog's button; its Id equals the index passed.
                Assert.Equal(answer, Windows.UI.Popups.MessageDialog.Answer(answer).Id);
                if (answer == 0)
                {
                    Assert.True(popup.IsOpen);
                    // A grant marks the view model completed, so the following close reports
                    // closed and ends the show without another dialog.
                    PageCalls(view, "rewardedAd", "{\"commandType\":\"rewardedSlotGranted\"}");
                    Assert.True(control.Vm.IsCompleted);
                    PageCalls(view, "rewardedAd", "{\"commandType\":\"rewardedSlotClosed\"}");
                    await StandIn.WaitUntil(() => StandIn.LogSince(mark).Any(l => l.Contains("/ad/unit/event -> 200 type=closed unit=reward-1 resource=res-reward-web")));
                }

                await StandIn.WaitUntil(() => shown.IsCompleted);
                Assert.False(popup.IsOpen);
                Assert.DoesNotContain(popup, OpenPopups());
            }
            finally
            {
                AdManager.CloseAd("reward-1");
            }
        }

        // The consent window opened with no stored consent, once its page has loaded and holds MGADSDK.
        private static async Task<(Task<ProcessResult> Open, CmpPage Page, WebView2 View)> OpenConsent()
        {
            // Removing the stored consent makes OpenCmp open its window instead of completing at
            // once.
            ApplicationData.Current.LocalSettings.Values.Remove("CmpExpiredTs");
            // The popups open beforehand are kept so that only a newly opened consent page is
            // matched.
            var before = OpenPopups();
            var open = ApplicationManager2.OpenCmp(StandIn.AppId, StandIn.SecretKey).AsTask();
            CmpPage page = null;
            WebView2 view = null;
            await StandIn.WaitUntil(() => (page = OpenPopups().Except(before).SelectMany(Tree).OfType<CmpPage>().FirstOrDefault()) != null
                && HasBridge(view = Find<WebView2>(page)) && view.DocumentText != null);
            return (open, page, view);
        }

        // Closes consent windows left open (by a failed test, or on purpose), so that none stands in for a later one.
        private static void CloseConsentWindows()
        {
            // The popups are closed through their CmpPopupWindow parent, which is what the consent
            // tests look for.
            foreach (var popup in OpenPopups().Where(p => p.Parent is CmpPopupWindow))
                ((CmpPopupWindow)popup.Parent).IsOpen = false;
        }

        // The page's CMP command: GenericExchangeMessage, its payload a JSON string.
        private static string Cmp(string commandType, string payload) =>
            System.Text.Json.JsonSerializer.Serialize(new { commandType, payload });

        // Plays the page's side: MGADSDK.MgExchange(method, json).
        private static string PageCalls(WebView2 view, string method, string json) =>
            (string)((DispatchObject)view.CoreWebView2.HostObjects["MGADSDK"]).Invoke("MgExchange", method, json);

        /// <summary>
        /// A missing view or CoreWebView2 counts as no bridge instead of throwing.
        /// </summary>
        private static bool HasBridge(WebView2 view) => view?.CoreWebView2?.HostObjects.ContainsKey("MGADSDK") == true;

        private static void AssertConsentExpires(DateTimeOffset expected)
        {
            // The value must be stored as a long. Expected is computed after the store, so the
            // stored value may be up to 60 s earlier. For example, expected 1,000,060 accepts
            // 1,000,000 to 1,000,060.
            var stored = Assert.IsType<long>(ApplicationData.Current.LocalSettings.Values["CmpExpiredTs"]);
            Assert.InRange(stored, expected.ToUnixTimeSeconds() - 60, expected.ToUnixTimeSeconds());
        }

        /// <summary>
        /// Sets DeviceInfo.Info.Region by reflection and returns the old value so that the caller
        /// can restore it.
        /// </summary>
        private static string SetRegion(string region)
        {
            var property = typeof(DeviceInfo).GetProperty(nameof(DeviceInfo.Region));
            var old = (string)property.GetValue(DeviceInfo.Info);
            property.SetValue(DeviceInfo.Info, region);
            return old;
        }

        /// <summary>
        /// Splits on '\n' and trims, so CRLF line endings lose their '\r'. It then keeps only the
        /// launched URIs, without the prefix.
        /// </summary>
        private static string[] Launched(StringWriter output) => output.ToString()
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(l => l.StartsWith("Launcher.LaunchUriAsync: ")).Select(l => l.Substring("Launcher.LaunchUriAsync: ".Length)).ToArray();

        private static IReadOnlyList<Popup> OpenPopups() => XamlTree.GetOpenPopups(Window.Current);

        private static IEnumerable<DependencyObject> Tree(DependencyObject element) => StandIn.Tree(element);

        /// <summary>
        /// Returns the first T in the element's tree, or null while it has not been created yet.
        /// </summary>
        private static T Find<T>(DependencyObject root) where T : class => Tree(root).OfType<T>().FirstOrDefault();

        /// <summary>
        /// Returns the last T found across all open popups' trees, or null, so the loops above can
        /// wait for it to appear.
        /// </summary>
        private static T InPopups<T>() where T : class => OpenPopups().SelectMany(Tree).OfType<T>().LastOrDefault();
    }
}
