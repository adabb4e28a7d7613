/*
 * Keeps app-wide state in static members: read-only identifiers and a setup flag, plus a shared
 * Cid and AccessToken, and a static event carrying OpenCloseArgs.
 */
namespace DaltaNia
{
    using DaltaNia.Models;
    using DaltaNia.Services.Core.Common;
    using System;
    using Windows.Services.Store;
    public sealed class ApplicationManager
    {
        public static event EventHandler<OpenCloseArgs> UnitySetInputEvent;
        public ApplicationManager(){}
        public static string AppId { get; }
        public static string SecretKey { get; }
        public static bool SetupCompletedSuccessfully { get; }
        /// <summary>
        /// Cid and AccessToken have public setters, so any caller can replace them.
        /// </summary>
        public static string Cid { get; set; }
        public static AccessToken AccessToken { get; set; }
    }
}
