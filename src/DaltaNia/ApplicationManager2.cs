/*
 * Keeps the app id, secret and current access token in static state, gets the token through
 * MInitialization, then renews it on a three-minute thread-pool timer. When a renewal fails, the
 * timer is cancelled and Initialize runs again, which starts a new timer if it succeeds. A consent
 * expiry time in Unix seconds is kept in local app settings and decides whether OpenCmp shows its
 * popup. Events are exposed through EventRegistrationTokenTable so WinRT callers can subscribe.
 * H5GameManager2.Start does nothing until a non-empty token exists.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.System.Threading;
using DaltaNia.Controls;
using DaltaNia.Controls.Cmp;
using DaltaNia.Controls.Game;
using DaltaNia.Models;
using DaltaNia.Services.Apis;
using DaltaNia.Services.Core.Common;
using DaltaNia.Services.Core.Transport;
using DaltaNia.Utilities;
using Microsoft.UI.Xaml;
using Windows.Storage;

namespace DaltaNia
{
    public sealed class ApplicationManager2
    {
        public static string Cid { get; set; } = String.Empty;
        
        /// <summary>
        /// Holds the running periodic timer so StopRefreshTokenTimer can cancel it; each
        /// StartRefreshTokenTimer call replaces it.
        /// </summary>
        private static ThreadPoolTimer? _refreshTokenTimer = null;
        private static readonly TimeSpan RefreshPeriod = TimeSpan.FromMinutes(3);
        
        // Entry
        static ApplicationManager2()
        {
            // The static constructor runs once, before any static member of this class is first
            // used, so the variable is in the process environment before any window here is
            // created.
            Environment.SetEnvironmentVariable("WEBVIEW2_DEFAULT_BACKGROUND_COLOR", "FFFFFFFF");
        }
        
        public static IAsyncOperation<ProcessResult> Initialize(string appId, string secretKey)
        {
            // The work runs on the thread pool and is wrapped with AsAsyncOperation so WinRT
            // callers get an IAsyncOperation.
            return Task.Run(async () =>
            {
                AppId = appId;
                SecretKey = secretKey;
                // The credentials are copied to MTransport as well, and AppId and SecretKey are
                // kept because the refresh timer reads them to initialize again.
                MTransport.AppId = appId;
                MTransport.SecretKey = secretKey;
                MInitialization initialization = new MInitialization();
                ProcessResult result = await initialization.InitializeAsync(appId).ConfigureAwait(false);
                if (result.ReturnValue)
                {
                    // The stored token is replaced only when Tag really is an AccessToken2;
                    // otherwise the previous token, and with it SetupCompletedSuccessfully, stays
                    // as it was.
                    AccessToken2? accessToken = result.Tag as AccessToken2;
                    if (accessToken != null)
                    {
                        AccessToken = accessToken;
                    }
                    // Both calls return at once without a token, so the token must be assigned
                    // first. CheckInstallTasks is not awaited, so Initialize returns without
                    // waiting for the install report.
                    CheckInstallTasks();
                    StartRefreshTokenTimer();
                }
                return result;
            }).AsAsyncOperation();
        }

        /// <summary>
        /// Gates token refresh, install checks, the timer and H5 game start.
        /// </summary>
        public static bool SetupCompletedSuccessfully => !string.IsNullOrEmpty(AccessToken?.Token);
        public static AccessToken2? AccessToken { get; set; }
        public static string? AppId { get; private set; }
        public static string? SecretKey { get; private set; }
        
        

        public static IAsyncOperation<ProcessResult> OpenCmp(string appId, string secretKey)
        {
            return Task.Run(async () =>
            {
                // When the stored expiry is still in the future, no popup is shown and the default
                // result comes back at once.
                if (IsCmpConstentExpired() == false)
                {
                    return ProcessResult.DefaultResult;
                }

                AppId = appId;
                SecretKey = secretKey;
                MTransport.AppId = appId;
                MTransport.SecretKey = secretKey;
                // The window gets this completion source, and the awaited task finishes only when
                // the window sets a result on it; the window itself is built on the UI thread.
                TaskCompletionSource<ProcessResult> tcs = new TaskCompletionSource<ProcessResult>();
                DispatcherHelper.SafeInvoke(() =>
                {
                    CmpPopupWindow cmpWindow = new CmpPopupWindow();
                    cmpWindow.Url = "https://cmp.example";
                    cmpWindow.Tcs = tcs;
                    cmpWindow.IsOpen = true;
                });
                return await tcs.Task;
            }).AsAsyncOperation();
        }
        
        internal static IAsyncOperation<ProcessResult> RefreshTokenAsync()
        {
            return Task.Run(async () =>
            {
                try
                {
                    if (!SetupCompletedSuccessfully)
                    {
                        return ErrorHandler.MakeErrorResult(ErrorType.NoInit);
                    }

                    MInitialization initialization = new MInitialization();
                    // Renewal uses the refresh token and session id of the current token.
                    ProcessResult result = await initialization.RefreshTokenAsync(AccessToken!.RefreshToken, AccessToken!.SessionId).ConfigureAwait(false);
                    if (result.ReturnValue)
                    {
                        AccessToken2? accessToken = result.Tag as AccessToken2;
                        if (accessToken != null)
                        {
                            AccessToken = accessToken;
                        }
                    }
                    return result;
                }
                catch
                {
                    // Any exception becomes a new ProcessResult instead of faulting the returned
                    // operation.
                    return new ProcessResult();
                }
            }).AsAsyncOperation();
        }

        /// <summary>
        /// Fetches pending installs for the current session and reports them; because the method is
        /// async void, its empty catch is what keeps exceptions from escaping.
        /// </summary>
        internal static async void CheckInstallTasks()
        {
            if (!SetupCompletedSuccessfully)
            {
                return;
            }

            try
            {
                AdApi adApi = new AdApi();
                ProcessResult result = await adApi.GetPendingInstallAppsAsync(AccessToken!.SessionId).ConfigureAwait(false);
                if (result.ReturnValue)
                {
                    List<PendingInstallApp>? apps = result.Tag as List<PendingInstallApp>;
                    // If Tag is not a List of PendingInstallApp, apps is null and is passed on as
                    // it is.
                    await adApi.ReportInstallAsync(AccessToken!.SessionId, apps).ConfigureAwait(false);
                }
            }
            catch
            {
            }
        }

        internal static void StartRefreshTokenTimer()
        {
            if (!SetupCompletedSuccessfully)
            {
                return;
            }
            // Cancelling first means a repeated start leaves only the newest timer running.
            StopRefreshTokenTimer();
            _refreshTokenTimer = ThreadPoolTimer.CreatePeriodicTimer(async timer =>
                {
                    // Each tick tries a refresh; on failure the timer stops and a full Initialize
                    // runs, which starts a fresh timer when it succeeds.
                    ProcessResult result = await RefreshTokenAsync();
                    if (!result.ReturnValue)
                    {
                        StopRefreshTokenTimer();
                        await Initialize(AppId!, SecretKey!);
                    }
                },
                RefreshPeriod
            );
        }

        internal static void StopRefreshTokenTimer()
        {
            // Cancel stops later ticks, but the field still keeps the cancelled timer.
            _refreshTokenTimer?.Cancel();
        }

        
        internal static void FireUnitySetInputEvent(bool isOpen)
        {
            // The invocation list is null when no handler is registered, so nothing is raised.
            EventHandler<OpenCloseArgs2>? handler = EventRegistrationTokenTable<EventHandler<OpenCloseArgs2>>
                .GetOrCreateEventRegistrationTokenTable(ref unitySetInputEvent).InvocationList;
            handler?.Invoke(null, new OpenCloseArgs2()
            {
                IsOpen = isOpen
            });
        }

        internal static void UpdateCmpConstentExpiredTime(long ts)
        {
            ApplicationDataContainer localSettings = ApplicationData.Current.LocalSettings;
            if (localSettings.Values.ContainsKey("CmpExpiredTs"))
            {
                // Values.Add fails for a key that is already present, so the old entry is removed
                // first.
                localSettings.Values.Remove("CmpExpiredTs");
            }
            localSettings.Values.Add("CmpExpiredTs", ts);
        }

        internal static bool IsCmpConstentExpired()
        {
            ApplicationDataContainer localSettings = ApplicationData.Current.LocalSettings;
            if (!localSettings.Values.ContainsKey("CmpExpiredTs"))
            {
                return true;
            }

            long ts = 0;
            // A stored value that is not a long leaves ts at 0, so any current time counts as
            // expired.
            if (localSettings.Values["CmpExpiredTs"] is long tsl)
            {
                ts = tsl;
            }
            // For example, with a stored ts of 1000, a current time of 1000 is not expired but
            // 1001 is.
            return (long)DateTimeOffset.UtcNow.ToUnixTimeSeconds() > ts;
        }
        
        
        #region Events
        /// <summary>
        /// Created lazily by GetOrCreateEventRegistrationTokenTable on the first add, remove or
        /// raise.
        /// </summary>
        private static EventRegistrationTokenTable<EventHandler<OpenCloseArgs2>>? unitySetInputEvent = null;
        public static event EventHandler<OpenCloseArgs2>? UnitySetInputEvent
        {
            add
            {
                EventRegistrationTokenTable<EventHandler<OpenCloseArgs2>>
                    .GetOrCreateEventRegistrationTokenTable(ref unitySetInputEvent).AddEventHandler(value);
            }
            remove
            {
                EventRegistrationTokenTable<EventHandler<OpenCloseArgs2>>
                    .GetOrCreateEventRegistrationTokenTable(ref unitySetInputEvent).RemoveEventHandler(value);
            }
        }
        #endregion Events
    }
    
    
    public sealed class H5GameManager2
    {
        #region Events
        private static EventRegistrationTokenTable<EventHandler<int>>? navigationCompletedEvent = null;
        public static event EventHandler<int>? NavigationCompletedEvent
        {
            add
            {
                EventRegistrationTokenTable<EventHandler<int>>
                    .GetOrCreateEventRegistrationTokenTable(ref navigationCompletedEvent).AddEventHandler(value);
            }
            remove
            {
                EventRegistrationTokenTable<EventHandler<int>>
                    .GetOrCreateEventRegistrationTokenTable(ref navigationCompletedEvent).RemoveEventHandler(value);
            }
        }
        #endregion Events
        
        public static void Start(string uri)
        {
            // Start silently does nothing until setup has produced a token.
            if (!ApplicationManager2.SetupCompletedSuccessfully)
            {
                return;
            }
            
            DispatcherHelper.SafeInvoke(() =>
            {
                H5Loader game = new H5Loader();
                // When navigation completes, NavigationCompletedEvent is raised with a null sender
                // and the value 1.
                game.SetNavigationCompletedCallback(() =>
                {
                    EventRegistrationTokenTable<EventHandler<int>>
                        .GetOrCreateEventRegistrationTokenTable(ref navigationCompletedEvent).InvocationList?.Invoke(null, 1);
                });
                game.Show(uri);
            });
        }
    }
}
