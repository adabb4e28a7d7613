/*
 * Sends session initialization, token refresh and privacy consent requests, then parses their JSON
 * replies. The constructor registers three command names in the shared MService table. Each
 * request method creates a transport, sets its ParseCommand to one of those names, fills its path
 * and payload, and awaits RequestAsync. Initialization and refresh send signed parameters and are
 * parsed into an access-token result. The two consent reports send a hand-built JSON body with the
 * signature inside and are parsed into a base result.
 */
using System.Threading.Tasks;
using DaltaNia.Models;
using DaltaNia.Services.Apis;
using DaltaNia.Services.Core;
using DaltaNia.Services.Core.Common;
using DaltaNia.Services.Core.Transport;
using DaltaNia.Utilities;

namespace DaltaNia.Services.LogicService
{
    internal class InitializationService : MService
    {
        private const string INIT = "INIT";
        private const string REFRESHTOKEN = "REFRESHTOKEN";
        private const string REPORTCMPCONSENT = "REPORTCMPCONSENT";

        public InitializationService()
        {
            // INIT and REFRESHTOKEN share ParseAccessToken because both replies are read as
            // MResult<AccessToken2?>. The names go into the static table, so each can be
            // registered only once per process.
            RegisterCommand(INIT, ParseAccessToken);
            RegisterCommand(REFRESHTOKEN, ParseAccessToken);
            RegisterCommand(REPORTCMPCONSENT, ParseResult);
        }

        public async Task<ProcessResult> InitializeAsync(MInitialization sender, string appId)
        {
            var transport = MTransport.Create(this, MTransportType.Normal);
            transport.Sender = sender;
            // ParseCommand names the callback that MService.ProcessResult looks up for this
            // transport's result.
            transport.ParseCommand = INIT;
            transport.Path = "ad/session/initialize";
            transport.Parameters.Add("appId", appId);
            transport.Parameters.Add("appPackage", DeviceInfo.Info.PackageName);
            transport.Parameters.Add("appVersion", DeviceInfo.Info.AppVersion);
            transport.Parameters.Add("did", DeviceInfo.Info.DeviceId);
            transport.Parameters.Add("gatewayIpV4", DeviceInfo.Info.GatewayIpV4);
            transport.Parameters.Add("gatewayIpV6", DeviceInfo.Info.GatewayIpV6);
            transport.Parameters.Add("gatewayMacAddress", DeviceInfo.Info.GatewayMacAddress);
            transport.Parameters.Add("localIpV4", DeviceInfo.Info.LocalIpV4);
            transport.Parameters.Add("localIpV6", DeviceInfo.Info.LocalIpV6);
            transport.Parameters.Add("localMacAddress", DeviceInfo.Info.LocalMacAddress);
            transport.Parameters.Add("localNetmask", DeviceInfo.Info.LocalNetmask);
            transport.Parameters.Add("osLanguage", DeviceInfo.Info.Language);
            transport.Parameters.Add("osName", DeviceInfo.Info.OsName);
            transport.Parameters.Add("osRegion", DeviceInfo.Info.Region);
            transport.Parameters.Add("osVersion", DeviceInfo.Info.OsVersion);
            transport.Parameters.Add("sdkName", DeviceInfo.Info.SdkName);
            transport.Parameters.Add("sdkVersion", DeviceInfo.Info.SdkVersion);
            // The timestamp is added first so it is already in Parameters when TryAddSignParameter
            // calls Sign. That call appends the signature last.
            transport.TryAddDefaultParameters();
            transport.TryAddSignParameter();
            return await transport.RequestAsync();
        }

        /// <summary>
        /// Sends only the refresh token and session id, plus timestamp and signature. The reply
        /// goes through the same ParseAccessToken callback as initialization.
        /// </summary>
        public async Task<ProcessResult> RefreshTokenAsync(MInitialization sender, string refreshToken, string sessionId)
        {
            var transport = MTransport.Create(this, MTransportType.Normal);
            transport.Sender = sender;
            transport.ParseCommand = REFRESHTOKEN;
            transport.Path = "ad/session/refresh";
            transport.Parameters.Add("refreshToken", refreshToken);
            transport.Parameters.Add("sessionId", sessionId);
            transport.TryAddDefaultParameters();
            transport.TryAddSignParameter();
            return await transport.RequestAsync();
        }

        /// <summary>
        /// Returns DefaultResult when the target is not a string, is empty, or fails to
        /// deserialize, for example when exception information is passed instead of a response
        /// body. Exceptions thrown here are caught by MService.ProcessResult and become error 4105.
        /// </summary>
        private ProcessResult ParseAccessToken(MTransport transport, object target)
        {
            // HTTP response and parse
            if (target is string source && !string.IsNullOrEmpty(source) &&
                JsonParseHelper.Deserialize(source, out MResult<AccessToken2?> result))
            {
                return DaltaNia.Services.Core.Common.ProcessResult.FromMResult(result);
            }

            return DaltaNia.Services.Core.Common.ProcessResult.DefaultResult;
        }

        public async Task<ProcessResult> ReportCmpConsentAcceptAsync(MInitialization sender, CMPConsentAccept accept)
        {
            var transport = MTransport.Create(this, MTransportType.Normal);
            transport.Sender = sender;
            transport.ParseCommand = REPORTCMPCONSENT;
            transport.Method = "PUT";
            transport.Path = "ad/user/privacy/authorization";
            // The serialized permissions are inserted below as a raw JSON value, not quoted, so
            // conjson has to be valid JSON on its own.
            JsonParseHelper.Serialize(accept.ConsentPermissions, out string conjson);
            var body = new System.Text.StringBuilder();
            body.Append("{");
            body.Append("\"did\":\"" + DeviceInfo.Info.DeviceId + "\"");
            body.Append(",\"status\":\"" + accept.ConsentStatus + "\"");
            body.Append(",\"permissions\":" + conjson);
            // Sign is called while the body is built, before JsonContent is set and with no
            // timestamp parameter added, unlike the parameter-based requests.
            body.Append(",\"signature\":\"" + transport.Sign() + "\"");
            body.Append("}");
            // The result has the form
            // {"did":"d1","status":"S","permissions":[...],"signature":"x"}, where status is the
            // string form of ConsentStatus.
            transport.JsonContent = body.ToString();
            return await transport.RequestAsync();
        }

        public async Task<ProcessResult> ReportCmpConsentDeclineAsync(MInitialization sender, CMPConsentDecline decline)
        {
            var transport = MTransport.Create(this, MTransportType.Normal);
            transport.Sender = sender;
            transport.ParseCommand = REPORTCMPCONSENT;
            transport.Method = "PUT";
            transport.Path = "ad/user/privacy/authorization";
            var body = new System.Text.StringBuilder();
            body.Append("{");
            body.Append("\"did\":\"" + DeviceInfo.Info.DeviceId + "\"");
            // Builds the same body as the accept report minus the permissions field, giving
            // {"did":...,"status":...,"signature":...}.
            body.Append(",\"status\":\"" + decline.ConsentStatus + "\"");
            body.Append(",\"signature\":\"" + transport.Sign() + "\"");
            body.Append("}");
            transport.JsonContent = body.ToString();
            return await transport.RequestAsync();
        }

        /// <summary>
        /// Applies the same checks as ParseAccessToken but deserializes into MResultBase, so only
        /// the base result fields are kept.
        /// </summary>
        private ProcessResult ParseResult(MTransport transport, object target)
        {
            // HTTP response and parse
            if (target is string source && !string.IsNullOrEmpty(source) &&
                JsonParseHelper.Deserialize(source, out MResultBase? result))
            {
                return DaltaNia.Services.Core.Common.ProcessResult.FromMResult(result);
            }

            return DaltaNia.Services.Core.Common.ProcessResult.DefaultResult;
        }
    }
}
