/*
 * Exposes ad operations as async methods that forward to the AdService obtained from
 * MServiceManager, passing this instance as the first argument; its Host is set in the
 * constructor. Install reporting filters the pending apps locally before calling the service. Each
 * app's package family name is probed as a folder beside this app's own package folder, and only
 * the apps that are detected are sent.
 */
using System;
using DaltaNia.Models;
using System.Threading.Tasks;
using DaltaNia.Services.Core.Common;
using DaltaNia.Services.LogicService;
using System.Collections.Generic;
using System.IO;

namespace DaltaNia.Services.Apis
{
    internal class AdApi : AsyncObject
    {
        public AdApi() => Host = "ad-api.example";

        public async Task<ProcessResult> GetAdAsync(
            string unitId,
            string media,
            int count = 1)
        {
            return await MServiceManager.GetService<AdService>().GetAdAsync(this, unitId, media, count);
        }

        public async Task<ProcessResult> ReportEventAsync(
            string unitId,
            AdCategory adType,
            string eventType,
            string resourceId,
            string materialId,
            string rewardId)
        {
            return await MServiceManager.GetService<AdService>().ReportEventAsync(
                this,
                unitId,
                adType, 
                eventType, 
                resourceId, 
                materialId,
                rewardId);
        }

        public async Task<ProcessResult> FeedbackAsync(
            string unitId,
            string resourceId,
            string materialId,
            string reason)
        {
            return await MServiceManager.GetService<AdService>().FeedbackAsync(this,
                unitId,
                resourceId,
                materialId,
                reason);
        }

        public async Task<ProcessResult> GetPendingInstallAppsAsync(string sessionId)
        {
            return await MServiceManager.GetService<AdService>().GetPendingInstallAppsAsync(this, sessionId);
        }

        public async Task<ProcessResult> ReportInstallAsync(string sessionId, IList<PendingInstallApp> pendingInstallApps)
        {
            var reportData = new List<string>();

            foreach (var app in pendingInstallApps)
            {
                if (DetectInstall(app.ProductPackageName))
                {
                    reportData.Add(app.ProductId);
                }
            }

            // When nothing is detected, including when the input list is empty, no request is made
            // and the default result is returned.
            if (reportData.Count == 0)
                return ProcessResult.DefaultResult;

            return await MServiceManager.GetService<AdService>().ReportInstallAsync(
                this,
                sessionId, 
                reportData);
        }

        internal bool DetectInstall(string pfn)
        {
            try
            {
                if (string.IsNullOrEmpty(pfn))
                {
                    return false;
                }

                var localFolderPath = Windows.Storage.ApplicationData.Current.LocalFolder.Path;
                // Strips the last path segment twice. For a local folder ending in
                // ...\Packages\Pkg\LocalState this gives ...\Packages\Pkg and then ...\Packages\,
                // with the trailing backslash kept by the +1 so the package family name can be
                // appended directly.
                var packageFolderPath = localFolderPath.Substring(0, localFolderPath.LastIndexOf("\\", StringComparison.Ordinal));
                var packagesFolderPath = packageFolderPath.Substring(0, packageFolderPath.LastIndexOf("\\", StringComparison.Ordinal) + 1);

                // Only whether this call throws matters; the returned directory names are
                // discarded.
                Directory.GetDirectories(packagesFolderPath + pfn);
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                // Access denied means the folder exists, so the app counts as installed.
                return true;
            }
            catch
            {
                // Any other failure, such as the folder not existing, counts as not installed.
                return false;
            }
        }
    }
}
