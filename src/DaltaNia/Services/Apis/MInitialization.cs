/*
 * Forwards initialization, token refresh and consent reporting calls to the InitializationService
 * from MServiceManager, passing this instance with its Host set in the constructor. Every await
 * uses ConfigureAwait(false), so the code after each call does not resume on the caller's
 * synchronization context, and callers must not assume they are back on the UI thread.
 */
using DaltaNia.Models;
using System.Threading.Tasks;
using DaltaNia.Services.Core.Common;
using DaltaNia.Services.LogicService;

namespace DaltaNia.Services.Apis
{
    internal class MInitialization : AsyncObject
    {
        public MInitialization() => Host = "ad-api.example";

        /// <summary>
        /// Returns the service's result unchanged; nothing is retried or cached here.
        /// </summary>
        public async Task<ProcessResult> InitializeAsync(string appId)
        {
            return await MServiceManager.GetService<InitializationService>()
                .InitializeAsync(this, appId).ConfigureAwait(false);
        }

        public async Task<ProcessResult> RefreshTokenAsync(string refreshToken, string sessionId)
        {
            return await MServiceManager.GetService<InitializationService>().
                RefreshTokenAsync(this, refreshToken, sessionId).ConfigureAwait(false);
        }

        public async Task<ProcessResult> ReportCmpConsentAcceptAsync(CMPConsentAccept accept)
        {
            return await MServiceManager.GetService<InitializationService>().
                ReportCmpConsentAcceptAsync(this, accept).ConfigureAwait(false);
        }

        public async Task<ProcessResult> ReportCmpConsentDeclineAsync(CMPConsentDecline decline)
        {
            return await MServiceManager.GetService<InitializationService>().
                ReportCmpConsentDeclineAsync(this, decline).ConfigureAwait(false);
        }
    }
}
