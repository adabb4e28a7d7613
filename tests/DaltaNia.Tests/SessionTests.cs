/*
 * Exercises ApplicationManager2 session setup and the request transport against the in-process ad
 * service that StandIn starts, checking the service's log to see which requests arrived.
 * AccessToken and the setup flag are static and shared, so these tests rely on StandIn's assembly
 * attribute that turns off parallel test runs. Each test reads StandIn.LogMark before acting and
 * LogSince afterwards, so only log lines from its own requests are checked. RefreshTimer reaches
 * the private static refresh timer by reflection so that a token refresh can be fired without
 * waiting.
 */
using System.Reflection;
using DaltaNia.Models;
using DaltaNia.Services.Apis;
using DaltaNia.Services.Core.Transport;
using DaltaNia.Services.LogicService;
using Windows.System.Threading;
using Xunit;

namespace DaltaNia.Tests
{
    public class SessionTests
    {
        [Fact]
        public async Task Initialize_WithTheTestApp_GivesAToken_ThenQueriesPendingInstalls()
        {
            // The token is static and shared by every test, so it is cleared to make sure the
            // session read below comes from this Initialize call.
            ApplicationManager2.AccessToken = null;
            var mark = StandIn.LogMark;

            var result = await ApplicationManager2.Initialize(StandIn.AppId, StandIn.SecretKey);

            Assert.True(result.ReturnValue);
            Assert.True(ApplicationManager2.SetupCompletedSuccessfully);
            var sessionId = ApplicationManager2.AccessToken.SessionId;
            // The pending-installs query can arrive after Initialize returns, so the log is polled
            // (up to WaitUntil's 10 seconds) for a line with that path and this session's id.
            await StandIn.WaitUntil(() => StandIn.LogSince(mark).Any(l => l.Contains("to/be/installed") && l.Contains(sessionId)));
            var log = StandIn.LogSince(mark);
            // Indexing log[0] and log[1] fixes the order: first the initialize request, whose
            // signature the service checked, then the query.
            Assert.Contains("/ad/session/initialize", log[0]);
            Assert.Contains("signature verified", log[0]);
            Assert.Contains("to/be/installed", log[1]);
        }

        [Fact]
        public async Task ScreenInfo_OnADesktop_IsTheVisibleWidthAndHeight()
        {
            await DaltaNia.Utilities.DeviceInfo.InitialScreenInfo();
            // InitialScreenInfo fills DeviceInfo.Info; comparing width and height as one tuple
            // reports both values if either is wrong.
            Assert.Equal((1280d, 720d), (DaltaNia.Utilities.DeviceInfo.Info.ViewWidth, DaltaNia.Utilities.DeviceInfo.Info.ViewHeight));
        }

        /// <summary>
        /// An app id unknown to the service gives 404, and the known app signing with a newly made
        /// key instead of its own gives 401.
        /// </summary>
        [Theory]
        [InlineData("no-such-app", false, 404)]
        [InlineData("test-app", true, 401)]
        public async Task Initialize_Refused_GivesTheServiceRefusal_AndNoSetup(string appId, bool otherKey, int status)
        {
            ApplicationManager2.AccessToken = null;
            using var other = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
            // The other key is exported as base64 PKCS#8, which is the same form that Sign takes,
            // so the key still loads and only the signature is wrong.
            var secretKey = otherKey ? Convert.ToBase64String(other.ExportPkcs8PrivateKey()) : StandIn.SecretKey;

            var result = await ApplicationManager2.Initialize(appId, secretKey);

            Assert.False(result.ReturnValue);
            Assert.Equal(status, result.ErrorCode);
            // The HTTP status becomes ErrorCode, and the service's JSON body is passed through as
            // ErrorMessage.
            Assert.Contains("\"success\":false", result.ErrorMessage);
            Assert.False(ApplicationManager2.SetupCompletedSuccessfully);
        }

        [Fact]
        public async Task RefreshTimer_RotatesTheToken_AndInitializesAgainWhenRefused()
        {
            Assert.True((await ApplicationManager2.Initialize(StandIn.AppId, StandIn.SecretKey)).ReturnValue);
            var first = ApplicationManager2.AccessToken;
            var mark = StandIn.LogMark;

            // Elapse fires the timer's handler now, and the refresh finishes in the background, so
            // the test waits for the AccessToken reference to change.
            RefreshTimer().Elapse();

            await StandIn.WaitUntil(() => ApplicationManager2.AccessToken != first);
            var refreshed = ApplicationManager2.AccessToken;
            // A successful refresh keeps the session id but brings a different token string.
            Assert.Equal(first.SessionId, refreshed.SessionId);
            Assert.NotEqual(first.Token, refreshed.Token);
            Assert.Contains(StandIn.LogSince(mark), l => l.Contains("/ad/session/refresh") && l.Contains("-> 200"));

            // The service refuses a stale refresh token: the SDK initializes again, with a new session.
            refreshed.RefreshToken = "stale";
            mark = StandIn.LogMark;
            RefreshTimer().Elapse();

            // A second Initialize gives a new session id, which tells it apart from another
            // refresh that kept the old one.
            await StandIn.WaitUntil(() => ApplicationManager2.AccessToken != refreshed);
            Assert.NotEqual(first.SessionId, ApplicationManager2.AccessToken.SessionId);
            var log = StandIn.LogSince(mark);
            Assert.Contains(log, l => l.Contains("/ad/session/refresh") && l.Contains("-> 401"));
            Assert.Contains(log, l => l.Contains("/ad/session/initialize") && l.Contains("-> 200"));
        }

        [Fact]
        public async Task Transport_SendsEscapedParametersAndTheBearerToken_AndAnHttpErrorBecomesTheErrorCode()
        {
            Assert.True((await ApplicationManager2.Initialize(StandIn.AppId, StandIn.SecretKey)).ReturnValue);
            // The transport is built by hand so that its URL and header can be read before
            // sending; "a b&c" becomes a%20b%26c, so the space and the ampersand cannot split the
            // query.
            var transport = MTransport.Create(MServiceManager.GetService<AdService>());
            transport.Sender = new AdApi();
            transport.Path = "ad/unit/materials";
            transport.Parameters.Add("unitId", "a b&c");
            transport.TryAddAuthorization();
            Assert.Equal("https://ad-api.example/ad/unit/materials?unitId=a%20b%26c", transport.GetBuildUrl());
            // TryAddAuthorization stores the current token as a Bearer value in the service's
            // AdditionalHeaders.
            Assert.Equal("Bearer " + ApplicationManager2.AccessToken.Token, transport.Service.AdditionalHeaders["Authorization"]);

            // A call with the valid token succeeds first, so the 401 below is caused only by the
            // changed token.
            Assert.True((await new AdApi().GetAdAsync("banner-1", null, 1)).ReturnValue);

            // Changing Token on the shared AccessToken object makes the next request carry a token
            // that the service rejects.
            ApplicationManager2.AccessToken.Token = "forged";
            var refused = await new AdApi().GetAdAsync("banner-1", null, 1);
            Assert.Equal(401, refused.ErrorCode);
            Assert.Contains("\"success\":false", refused.ErrorMessage);
        }

        /// <summary>
        /// Reads ApplicationManager2's private static _refreshTokenTimer, so a test can fire a
        /// refresh without waiting out its period.
        /// </summary>
        private static ThreadPoolTimer RefreshTimer() =>
            (ThreadPoolTimer)typeof(ApplicationManager2).GetField("_refreshTokenTimer", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
    }
}
