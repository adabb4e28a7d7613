/*
 * Runs the ad SDK end to end through AdManager.ShowAd. Each test initializes ApplicationManager2
 * if it is not set up yet, shows an ad for a unit, and finds the ad control in an open popup or in
 * a container panel. It then checks the cached media file and the shown, clicked, closed or
 * completed lines that StandIn logged, closes the unit with AdManager.CloseAd and awaits the
 * ProcessResult. The helpers Show, Open, Shown and CachePath carry that flow. The tests share
 * Window.Current, LocalSettings, the cache folder and static events, so tests that subscribe to
 * events or redirect Console.Out undo that in finally blocks.
 */
using DaltaNia.Controls.Advertising;
using DaltaNia.Models;
using DaltaNia.Services.Core.Common;
using DaltaNia.Utilities;
using DaltaNia.Utilities.Cache;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Xunit;
using XamlTree = Windows.UI.Xaml.Media.VisualTreeHelper;

namespace DaltaNia.Tests
{
    public class AdTests
    {
        /// <summary>
        /// Every expected media, web and landing URL in these tests is built from this prefix, so
        /// the cache file names computed here match the ones the SDK writes.
        /// </summary>
        private const string Media = "https://media.adservice.example/";

        [Fact]
        public async Task Banner_ShowsTheCachedImage_ReportsIt_AndTheNextAdReplacesItOnTime()
        {
            await Initialize();
            // The mark is taken before Show so that Shown counts only lines reported for this
            // show, not lines from earlier tests on the same unit.
            var mark = StandIn.LogMark;
            // Not awaited here: the returned task completes only once the ad is closed, so it is
            // awaited at the end, after CloseAd.
            var showing = Show("banner-1", AdType.Banner);
            // Open runs without waiting, so the control must already be in an open popup when
            // ShowAd hands back its task; Single fails if there is none or more than one.
            var vm = Open<BannerAdControl>().Vm;

            // Source stays null until the image has been fetched and cached, so this wait covers
            // the download.
            await StandIn.WaitUntil(() => vm.BannerAdList.FirstOrDefault()?.Source != null);
            var image = vm.BannerAdList[0];
            // The image control loads the app's cache folder by its ms-appdata address, not by a file path.
            var cached = CachePath("ImageCache", "Banner/banner-1", Media + "images/banner-728x90.png");
            Assert.Equal("ms-appdata:///localcache/" + Path.GetRelativePath(ApplicationData.Current.LocalCacheFolder.Path, cached), image.Source.UriSource.AbsoluteUri);
            // The file must really exist on disk, not just be named by the URI.
            Assert.True(File.Exists(cached));
            // The shown report is sent asynchronously, so it is awaited rather than asserted at
            // once.
            await StandIn.WaitUntil(() => Shown(mark, "banner-1").Contains("res-banner-image"));

            // The token's rotation interval (2 s) brings the unit's next ad: the web ad, in place of the image.
            var replacedAt = DateTime.UtcNow;
            // The replacement is detected by Url becoming non-null (the web item) rather than by
            // Source changing.
            await StandIn.WaitUntil(() => vm.BannerAdList.FirstOrDefault()?.Url != null);
            // replacedAt is read after the image was already shown, so some of the 2 s interval
            // may have passed. The range of 1 to 4 s allows for that and for timer jitter.
            Assert.InRange((DateTime.UtcNow - replacedAt).TotalSeconds, 1, 4);
            // Single checks that the web ad replaced the image instead of being appended to the
            // list.
            Assert.Equal(new Uri(Media + "web/banner.html"), Assert.Single(vm.BannerAdList).Url);
            Assert.Equal(0, vm.SelectedIndex);
            await StandIn.WaitUntil(() => Shown(mark, "banner-1").Contains("res-banner-web"));
            // Checks that the WebView2 in the control's visual tree really navigated to the web
            // ad, not only that the view model holds its URL.
            Assert.Equal(Media + "web/banner.html", StandIn.Tree(Open<BannerAdControl>()).OfType<WebView2>().Single().Source.AbsoluteUri);

            // CloseAd returns true because the unit is currently shown; closing it completes the
            // pending ShowAd task with true.
            Assert.True(AdManager.CloseAd("banner-1"));
            Assert.True((await showing).ReturnValue);
        }

        /// <summary>
        /// Each row gives the type, the unit, the media kind for the default options, the cache
        /// folder, the media URL and the expected resource id. The reward video goes to FileCache,
        /// and the images go to ImageCache.
        /// </summary>
        [Theory]
        [InlineData(AdType.Interstitial, "interstitial-1", null, "ImageCache", Media + "images/interstitial-640x480.png", "res-interstitial-image")]
        [InlineData(AdType.Reward, "reward-1", "video", "FileCache", Media + "video/reward-640x360.mp4", "res-reward-video")]
        [InlineData(AdType.Feed, "feed-1", null, "ImageCache", Media + "images/feed-600x400.png", "res-feed-image")]
        [InlineData(AdType.Embeded, "embed-1", null, "ImageCache", Media + "images/embed-300x250.png", "res-embed-image")]
        public async Task Ad_IsFetchedCachedShownAndReported(AdType type, string unit, string media, string cache, string url, string resource)
        {
            await Initialize();
            // The fixed 600x400 panel is the container for Feed and Embeded ads. Putting it in
            // Window.Current puts it in the visual tree.
            var panel = new Grid { Width = 600, Height = 400 };
            Window.Current.Content = new Grid { Children = { panel } };
            // The null-conditional assignments that follow set Container only when the options are
            // of that type; for other types they do nothing.
            var options = AdManager.GetDefaultSettingOptions(type, media, null);
            (options as FeedAdSettingOptions)?.Container = panel;
            (options as EmbedAdSettingOptions)?.Container = panel;
            var mark = StandIn.LogMark;

            var showing = Show(unit, type, options);

            // Waiting for the shown report means the media was fetched and displayed before the
            // cache file is checked.
            await StandIn.WaitUntil(() => Shown(mark, unit).Contains(resource));
            // The cache subfolder is the type name, a slash and the unit, for example
            // "Feed/feed-1" or "Reward/reward-1".
            Assert.True(File.Exists(CachePath(cache, type + "/" + unit, url)));
            // Feed and Embeded ads are placed in the container panel; the other types open in a
            // popup.
            var shownIn = type is AdType.Feed or AdType.Embeded ? panel.Children.Single() : OpenPopupChildren().Single();
            // AdType.Embeded + "AdControl" gives "EmbededAdControl", while the class is
            // EmbedAdControl. The Replace turns "EmbedAdControl" into "EmbededAdControl" so both
            // sides match.
            Assert.Equal(type + "AdControl", shownIn.GetType().Name.Replace("EmbedAd", "EmbededAd"));

            Assert.True(AdManager.CloseAd(unit));
            Assert.True((await showing).ReturnValue);
            // Closing removes a panel-hosted control. For popup types the panel was empty all
            // along, so this holds for them too.
            Assert.Empty(panel.Children);
        }

        /// <summary>
        /// Each row gives the display mode and how many ads the left and right sides are expected
        /// to hold.
        /// </summary>
        [Theory]
        [InlineData(CoupletDisplayMode.Both, 1, 1)]
        [InlineData(CoupletDisplayMode.LeftOnly, 1, 0)]
        [InlineData(CoupletDisplayMode.RightOnly, 0, 1)]
        public async Task Couplet_ShowsTheSidesItsDisplayModeAsksFor(CoupletDisplayMode mode, int left, int right)
        {
            await Initialize();
            var options = new CoupletAdSettingOptions { CoupletDisplayMode = mode };
            var mark = StandIn.LogMark;

            var showing = Show("couplet-1", AdType.Couplet, options);
            var vm = Open<CoupletAdControl>().Vm;

            // Waits until the number of distinct resources reported shown equals left + right. For
            // example, Both waits for 2 and LeftOnly for 1.
            await StandIn.WaitUntil(() => Shown(mark, "couplet-1").Count == left + right);
            Assert.Equal((left == 1, right == 1), (vm.LeftEnable, vm.RightEnable));
            Assert.Equal((left, right), (vm.LeftAdList.Count, vm.RightAdList.Count));
            // For LeftOnly the right list is empty, so Assert.All passes with nothing to check.
            Assert.All(vm.RightAdList, item => Assert.Equal("res-couplet-right", item.Ad.ResourceId));

            AdManager.CloseAd("couplet-1");
            await showing;
        }

        [Fact]
        public async Task FullScreen_FirstCallFindsNoCachedAdAndCachesTheNext_ALaterCallShowsIt()
        {
            await Initialize();
            // The cache file name of the image URL is also the LocalSettings key under which the
            // cached ad's metadata is stored.
            var key = ImageCache.GetCacheFileName(new Uri(Media + "images/fullscreen-1280x720.png"));

            // Awaited without CloseAd: with nothing cached yet, this call completes by itself.
            // Caching for the next call carries on afterwards, hence the wait for the file on the
            // following line.
            Assert.True((await Show("fullscreen-1", AdType.FullScreen)).ReturnValue);
            await StandIn.WaitUntil(() => File.Exists(CachePath("ImageCache", "FullScreen/fullscreen-1", Media + "images/fullscreen-1280x720.png")));
            // The metadata is stored as an ApplicationDataCompositeValue holding the ResourceId of
            // the ad that was cached.
            var info = Assert.IsType<ApplicationDataCompositeValue>(ApplicationData.Current.LocalSettings.Values[key]);
            Assert.Equal("res-fullscreen-image", info["ResourceId"]);

            var mark = StandIn.LogMark;
            // This second call finds the cached ad and shows it, so it stays pending until
            // CloseAd.
            var showing = Show("fullscreen-1", AdType.FullScreen);
            await StandIn.WaitUntil(() => Shown(mark, "fullscreen-1").Contains("res-fullscreen-image"));
            var control = Open<FullScreenAdControl>();
            var vm = control.Vm;
            Assert.Equal("res-fullscreen-image", vm.CurrentAdvertisement.Ad.ResourceId);
            // The redirect comes from the stored metadata and keeps its own query string.
            Assert.Equal(Media + "landing/racing.html?from=fullscreen", vm.CurrentAdvertisement.Ad.Redirect.Webpage);

            AdManager.CloseAd("fullscreen-1");
            Assert.True((await showing).ReturnValue);

            // The same control shown again keeps its new ad open: the first show's fade-out handler is gone.
            mark = StandIn.LogMark;
            // A fresh completion source is handed straight to the same control, bypassing
            // AdManager. This reuses the instance whose first show was just closed.
            var again = new TaskCompletionSource<ProcessResult>();
            control.Show("fullscreen-1", again, AdManager.GetDefaultSettingOptions(AdType.FullScreen, null, null));
            // vm.Tcs == again confirms that the view model took the new completion source rather
            // than keeping the old one.
            await StandIn.WaitUntil(() => vm.Tcs == again && Shown(mark, "fullscreen-1").Contains("res-fullscreen-image"));
            Assert.Contains(control, OpenPopupChildren());
            Assert.False(again.Task.IsCompleted);
            // Close completes the new completion source with true and leaves the earlier one
            // untouched.
            control.Close();
            Assert.True((await again.Task).ReturnValue);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task PopupAd_OpensThenClosesOnce_ByUnitIdOrByItsCloseButton(bool byUnitId)
        {
            await Initialize();
            var events = new List<string>();
            // The three handlers record each event as a string, so their order and count can be
            // compared afterwards.
            EventHandler<AdOpenEventArgs2> open = (s, e) => events.Add("open");
            EventHandler<AdCloseEventArgs2> close = (s, e) => events.Add("close " + e.UnitId);
            EventHandler<OpenCloseArgs2> input = (s, e) => events.Add("input " + e.IsOpen);
            AdManager.OpenAdEvent += open;
            AdManager.CloseAdEvent += close;
            // UnitySetInputEvent reports IsOpen true when an ad takes the screen and false when it
            // gives it back.
            ApplicationManager2.UnitySetInputEvent += input;
            try
            {
                var mark = StandIn.LogMark;
                var showing = Show("interstitial-1", AdType.Interstitial);
                var control = Open<InterstitialAdControl>();
                await StandIn.WaitUntil(() => control.Vm.AdList.Count == 1);
                // Input is switched before the open event is raised, and each is raised only once.
                Assert.Equal(new[] { "input True", "open" }, events);
                // Asking the factory for a unit that is already showing returns the same control
                // instead of a new one.
                Assert.Same(control, AdControlFactory.CreateAdControl("interstitial-1", AdCategory.Interstitial, null, null, null, null));

                if (byUnitId)
                {
                    Assert.True(AdManager.CloseAd("interstitial-1"));
                }
                else
                {
                    StandIn.Press(control, 1);
                    // Pressing the button does not hand back a result, so the closed report is
                    // awaited instead.
                    await StandIn.WaitUntil(() => StandIn.LogSince(mark).Any(l => l.Contains("type=closed unit=interstitial-1")));
                }

                Assert.True((await showing).ReturnValue);
                Assert.DoesNotContain(control, OpenPopupChildren());
                // Sorting makes the check ignore the order of the closing events while still
                // requiring each event exactly once.
                Assert.Equal(new[] { "close interstitial-1", "input False", "input True", "open" }, events.OrderBy(e => e));
                // A second CloseAd returns false because the unit is no longer open.
                Assert.False(AdManager.CloseAd("interstitial-1"));
            }
            finally
            {
                // The events are static, so the handlers are removed even when an assertion fails;
                // otherwise they would record into later tests.
                AdManager.OpenAdEvent -= open;
                AdManager.CloseAdEvent -= close;
                ApplicationManager2.UnitySetInputEvent -= input;
            }
        }

        [Fact]
        public async Task Click_LaunchesTheRedirectWithTheCampaignId_ReportsIt_AndRaisesClickAdEvent()
        {
            await Initialize();
            AdClickEventArgs2 clicked = null;
            EventHandler<AdClickEventArgs2> click = (s, e) => clicked = e;
            AdManager.ClickAdEvent += click;
            // URI launches are observed as "Launcher.LaunchUriAsync: <uri>" lines on Console.Out.
            // The writer is synchronized because launches may write from another thread.
            var output = Console.Out;
            var launched = new StringWriter();
            try
            {
                var panel = new Grid();
                Window.Current.Content = panel;
                // Two units are shown at once so that each click can be told apart by its unit id.
                var showingFeed = Show("feed-1", AdType.Feed, new FeedAdSettingOptions { Container = panel });
                var showingInterstitial = Show("interstitial-1", AdType.Interstitial);
                var feed = (FeedAdControl)panel.Children.Single();
                var interstitial = Open<InterstitialAdControl>();
                await StandIn.WaitUntil(() => feed.Vm.AdList.Count == 1 && interstitial.Vm.AdList.Count == 1);
                // The mark is taken after both ads are loaded, so only the click reports follow
                // it.
                var mark = StandIn.LogMark;

                Console.SetOut(TextWriter.Synchronized(launched));
                StandIn.Tap(feed);
                await StandIn.WaitUntil(() => clicked != null);
                // RewardId is the empty string for ads that are not rewards.
                Assert.Equal(("feed-1", "res-feed-image", "mat-feed-image", ""), (clicked.UnitId, clicked.ResourceId, clicked.MaterialId, clicked.RewardId));
                StandIn.Tap(interstitial);
                await StandIn.WaitUntil(() => clicked.UnitId == "interstitial-1");
                // The console is restored before asserting, so a failing assertion is not written
                // into the captured writer.
                Console.SetOut(output);

                // Each redirect gets a cid parameter of the form ad-<unit>:<resource>. It is added
                // after any parameters the redirect already has, with & or ? as needed.
                Assert.Equal(new[]
                {
                    "Launcher.LaunchUriAsync: ms-windows-store://pdp/?ProductId=9NPUZZLEQST1&cid=ad-feed-1:res-feed-image",
                    "Launcher.LaunchUriAsync: " + Media + "landing/racing.html?cid=ad-interstitial-1:res-interstitial-image",
                }, launched.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
                Assert.Contains(StandIn.LogSince(mark), l => l.Contains("type=clicked unit=feed-1 resource=res-feed-image"));
                Assert.Contains(StandIn.LogSince(mark), l => l.Contains("type=clicked unit=interstitial-1"));

                AdManager.CloseAd("feed-1");
                AdManager.CloseAd("interstitial-1");
                // Both ShowAd tasks complete once their units are closed.
                await Task.WhenAll(showingFeed, showingInterstitial);
            }
            finally
            {
                Console.SetOut(output);
                AdManager.ClickAdEvent -= click;
            }
        }

        [Fact]
        public async Task Click_OnAnAdWithoutARedirectPage_LaunchesNothing_AndStillReportsIt()
        {
            await Initialize();
            // This JSON node is the shared redirect of the unit's first ad, so it is restored in
            // finally for later tests.
            var redirect = StandIn.Server.Data.Units["interstitial-1"][0]["redirect"];
            var webpage = redirect["webpage"].GetValue<string>();
            // With an empty webpage, the click is expected to launch nothing.
            redirect["webpage"] = "";
            var output = Console.Out;
            var launched = new StringWriter();
            try
            {
                var showing = Show("interstitial-1", AdType.Interstitial);
                var interstitial = Open<InterstitialAdControl>();
                await StandIn.WaitUntil(() => interstitial.Vm.AdList.Count == 1);
                var mark = StandIn.LogMark;

                Console.SetOut(TextWriter.Synchronized(launched));
                StandIn.Tap(interstitial);
                await StandIn.WaitUntil(() => StandIn.LogSince(mark).Any(l => l.Contains("type=clicked unit=interstitial-1")));
                Console.SetOut(output);

                // Only the absence of a launch is checked; the click report was already awaited
                // above.
                Assert.DoesNotContain("Launcher.LaunchUriAsync", launched.ToString());
                AdManager.CloseAd("interstitial-1");
                Assert.True((await showing).ReturnValue);
            }
            finally
            {
                Console.SetOut(output);
                redirect["webpage"] = webpage;
                // Runs when an assertion failed before the close. If the ad was already closed,
                // CloseAd just returns false.
                AdManager.CloseAd("interstitial-1");
            }
        }

        [Fact]
        public async Task PopupAd_ItsFeedbackAndCloseButtons_PressedBeforeItsAdArrives_CloseIt()
        {
            await Initialize();
            var showing = Show("interstitial-1", AdType.Interstitial);
            var control = Open<InterstitialAdControl>();
            // The empty list proves that both presses happen before the ad has arrived.
            Assert.Empty(control.Vm.AdList);

            StandIn.Press(control, 3);
            StandIn.Press(control, 1);

            // Both presses together complete the show with true and take the popup down, even
            // though no ad was ever displayed.
            Assert.True((await showing).ReturnValue);
            Assert.DoesNotContain(control, OpenPopupChildren());
        }

        [Theory]
        [InlineData(AdType.Interstitial, "interstitial-1")]
        [InlineData(AdType.Embeded, "embed-1")]
        public async Task ShowAd_ForAUnitAlreadyShown_ClosesIt_AndBothCallsComplete(AdType type, string unit)
        {
            await Initialize();
            var panel = new Grid();
            Window.Current.Content = panel;
            var options = AdManager.GetDefaultSettingOptions(type, null, null);
            (options as EmbedAdSettingOptions)?.Container = panel;
            var first = Show(unit, type, options);

            // The second show for the same unit closes the first one; both tasks are then expected
            // to complete with true.
            var second = Show(unit, type, options);

            Assert.True((await first).ReturnValue);
            Assert.True((await second).ReturnValue);
            // No show is left open for the unit after the second call completes.
            Assert.False(AdManager.CloseAd(unit));
        }

        [Theory]
        [InlineData(AdType.Feed)]
        [InlineData(AdType.Embeded)]
        public async Task FeedAndEmbeddedAds_WithoutAContainerToGoInto_CompleteAtOnceAsNotShown(AdType type)
        {
            await Initialize();

            // Default options leave Container unset, so the call is expected to complete with
            // false without waiting for a close.
            var result = await Show("unplaced-" + type, type, AdManager.GetDefaultSettingOptions(type, null, null));

            Assert.False(result.ReturnValue);
        }

        /// <summary>
        /// earlyCloseAnswer is null for no early close, 0 to keep watching after the warning and 1
        /// to close from the warning.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData(0)]
        [InlineData(1)]
        public async Task RewardVideo_CountsDownItsDuration_ToCompleted_AnEarlierCloseWarnsAndDoesAsAnswered(int? earlyCloseAnswer)
        {
            await Initialize();
            var mark = StandIn.LogMark;
            var showing = Show("reward-1", AdType.Reward, AdManager.GetDefaultSettingOptions(AdType.Reward, "video", null));
            var control = Open<RewardAdControl>();
            await StandIn.WaitUntil(() => control.Vm.TipsContent == "3S"); // the video's duration, from its file
            // The countdown's start time; the completed report is measured against it.
            var opened = DateTime.UtcNow;
            var output = Console.Out;
            var dialog = new StringWriter();
            try
            {
                if (earlyCloseAnswer != null)
                {
                    Console.SetOut(TextWriter.Synchronized(dialog));
                    StandIn.Press(control, 1);
                    // 1.5 s is long enough for the countdown to have moved if it were running. The
                    // next asserts show it stays at 3S while the dialog is up.
                    await Task.Delay(1500);
                    Assert.StartsWith("[MessageDialog] Close the ad?", dialog.ToString());
                    Assert.Equal("3S", control.Vm.TipsContent);
                    Assert.False(showing.IsCompleted);
                    Assert.Same(control, Open<RewardAdControl>());

                    if (earlyCloseAnswer == 1)
                    {
                        // Closed unrewarded: the window's later activation neither resumes its countdown nor reports it completed.
                        Assert.Equal("Close", Windows.UI.Popups.MessageDialog.Answer(1).Label);
                        Assert.True((await showing).ReturnValue);
                        // Activating the window afterwards must not restart the closed ad's
                        // countdown.
                        Windows.UI.Core.CoreWindow.GetForCurrentThread().Activate(Windows.UI.Core.CoreWindowActivationState.CodeActivated);
                        // 4 s is longer than the 3 s video, so a resumed countdown would have
                        // reported completed by now.
                        await Task.Delay(4000);
                        Assert.DoesNotContain(StandIn.LogSince(mark), l => l.Contains("type=completed unit=reward-1"));
                        Assert.DoesNotContain(control, OpenPopupChildren());
                        return;
                    }

                    Assert.Equal("Keep watching", Windows.UI.Popups.MessageDialog.Answer(0).Label);
                    // The countdown is paused at 3S during the dialog, so the full 3 s run from
                    // the answer. The clock is reset here, which gives the 2.5 to 5 s range below.
                    opened = DateTime.UtcNow;
                }

                await StandIn.WaitUntil(() => StandIn.LogSince(mark).Any(l => l.Contains("type=completed unit=reward-1 resource=res-reward-video")));
                Assert.InRange((DateTime.UtcNow - opened).TotalSeconds, 2.5, 5);
                // After completion, the close button closes the ad without another warning.
                StandIn.Press(control, 1);
                Assert.True((await showing).ReturnValue);
                await StandIn.WaitUntil(() => StandIn.LogSince(mark).Any(l => l.Contains("type=closed unit=reward-1 resource=res-reward-video")));
                Assert.DoesNotContain(control, OpenPopupChildren());
            }
            finally
            {
                Console.SetOut(output);
                // Closes the unit if an assertion failed while it was open.
                AdManager.CloseAd("reward-1");
            }
        }

        [Fact]
        public async Task RewardVideo_ThatCantBeOpened_ClosesTheAd()
        {
            await Initialize();
            // A non-video file is planted at the reward's cache path, so the show finds a cached
            // file that cannot be played.
            var cached = CachePath("FileCache", "Reward/reward-1", Media + "video/reward-640x360.mp4");
            Directory.CreateDirectory(Path.GetDirectoryName(cached));
            File.WriteAllText(cached, "not a video");
            try
            {
                // The show is expected to complete with true on its own, with no CloseAd, and to
                // leave no RewardAdControl open.
                Assert.True((await Show("reward-1", AdType.Reward, AdManager.GetDefaultSettingOptions(AdType.Reward, "video", null))).ReturnValue);
                Assert.DoesNotContain(OpenPopupChildren(), c => c is RewardAdControl);
            }
            finally
            {
                // The planted file is deleted so that later tests fetch the real video again.
                File.Delete(cached);
            }
        }

        [Theory]
        [InlineData("empty-1")]
        [InlineData("no-such-unit")]
        public async Task UnitWithoutAds_ShowAdCompletesAsTheViewModelClosesIt_NothingLeftOpen(string unit)
        {
            await Initialize();
            AdCloseEventArgs2 closed = null;
            EventHandler<AdCloseEventArgs2> close = (s, e) => closed = e;
            AdManager.CloseAdEvent += close;
            try
            {
                // 10 s is tighter than Show's own 20 s limit: a unit without ads must close
                // quickly.
                var result = await Show(unit, AdType.Banner).WaitAsync(TimeSpan.FromSeconds(10));

                Assert.True(result.ReturnValue);
                // The close event may follow the task's completion, so it is awaited separately.
                await StandIn.WaitUntil(() => closed?.UnitId == unit);
                Assert.DoesNotContain(OpenPopupChildren(), c => c is BannerAdControl);
                Assert.False(AdManager.CloseAd(unit));
            }
            finally
            {
                AdManager.CloseAdEvent -= close;
            }
        }

        [Fact]
        public async Task Cache_KeysByUrl_ExpiresAfterItsDuration_AndPicksOnlyLiveItemsAtRandom()
        {
            // A unique path keeps files from earlier runs out of the picks and expiry checks.
            var path = "Rules/" + Guid.NewGuid().ToString("N");
            var first = new Uri(Media + "web/a.html?x=1");
            var second = new Uri(Media + "web/a.html?x=2");
            // An empty path yields the pair (string.Empty, null) rather than throwing.
            Assert.Equal((string.Empty, null), (await DummyCache.Instance.GetRandomFromCacheAsync(path)).ToValueTuple());
            // DummyCache names files the same way as FileCache, and the query string is part of
            // the name, so ?x=1 and ?x=2 get different files.
            Assert.Equal(FileCache.GetCacheFileName(first), DummyCache.GetCacheFileName(first));
            Assert.NotEqual(DummyCache.GetCacheFileName(first), DummyCache.GetCacheFileName(second));

            await DummyCache.Instance.PreCacheAsync(first, path, true);
            await DummyCache.Instance.PreCacheAsync(second, path, true);
            var picked = new HashSet<string>();
            // If each pick is equally likely, the chance that one of the two items is never picked
            // in 40 tries is 2 × 2^-40, about 1.8e-12.
            for (var i = 0; i < 40; i++)
            {
                var (key, url) = (await DummyCache.Instance.GetRandomFromCacheAsync(path)).ToValueTuple();
                // The key returned is always the cache file name of the URL returned with it.
                Assert.Equal(key, DummyCache.GetCacheFileName(new Uri(url)));
                picked.Add(url);
            }
            Assert.Equal(new[] { first.ToString(), second.ToString() }, picked.OrderBy(u => u));

            var expired = Path.Combine(ApplicationData.Current.LocalCacheFolder.Path, "DummyCache", path, DummyCache.GetCacheFileName(first));
            // Setting the last write time one minute beyond CacheDuration makes the first file
            // expired while it stays on disk.
            File.SetLastWriteTimeUtc(expired, DateTime.UtcNow - DummyCache.Instance.CacheDuration - TimeSpan.FromMinutes(1));
            // Expired files are skipped when picking, so only the second URL can come back.
            Assert.Equal(second.ToString(), (await DummyCache.Instance.GetRandomFromCacheAsync(path)).Item2);

            var removed = new List<string>();
            // ClearAsync deletes only files older than the given duration and adds their file
            // names to removed.
            await DummyCache.Instance.ClearAsync(DummyCache.Instance.CacheDuration, path, removed);
            Assert.Equal(new[] { DummyCache.GetCacheFileName(first) }, removed);
            Assert.False(File.Exists(expired));
        }

        private static async Task Initialize()
        {
            // Setup is shared across tests, so initialization runs only until it has succeeded
            // once.
            if (!ApplicationManager2.SetupCompletedSuccessfully)
            {
                Assert.True((await ApplicationManager2.Initialize(StandIn.AppId, StandIn.SecretKey)).ReturnValue);
            }
        }

        /// <summary>
        /// Default options are used when none are given. AsTask turns the WinRT operation into a
        /// Task, and the 20 s limit makes a hung show fail the test instead of blocking it.
        /// </summary>
        private static Task<ProcessResult> Show(string unit, AdType type, IAdSettingOptions options = null) =>
            AdManager.ShowAd(unit, type, options ?? AdManager.GetDefaultSettingOptions(type, null, null)).AsTask().WaitAsync(TimeSpan.FromSeconds(20));

        /// <summary>
        /// Returns the content of every popup open on the current window; ad controls are looked up
        /// here.
        /// </summary>
        private static IEnumerable<UIElement> OpenPopupChildren() =>
            XamlTree.GetOpenPopups(Window.Current).Select(p => p.Child);

        /// <summary>
        /// Throws unless exactly one open popup holds a T.
        /// </summary>
        private static T Open<T>() where T : UIElement => OpenPopupChildren().OfType<T>().Single();

        /// <summary>The resources the service was told were shown for the unit since the mark.</summary>
        private static List<string> Shown(int mark, string unit) =>
            StandIn.LogSince(mark).Where(l => l.Contains("type=shown unit=" + unit + " "))
                .Select(l => l.Split("resource=")[1].Split(' ')[0]).Distinct().ToList();

        private static string CachePath(string cache, string cachePath, string url) =>
            Path.Combine(ApplicationData.Current.LocalCacheFolder.Path, cache, cachePath, ImageCache.GetCacheFileName(new Uri(url)));
    }
}
