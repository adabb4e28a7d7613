/*
 * Wraps the ad server's HTTP endpoints: fetching ad materials for a unit, reporting ad events and
 * feedback, listing apps waiting to be installed, and reporting installed packages. Each public
 * method creates an MTransport bound to this service, sets a path, query parameters or a
 * hand-built JSON body, adds authorization and awaits the request. The constructor registers a
 * parser under each command name, and each request sets its ParseCommand to one of those names so
 * its response text goes to the matching parser. Event, feedback and install reports all share
 * ParseResult, which reads only the base result envelope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DaltaNia.Models;
using DaltaNia.Services.Apis;
using DaltaNia.Services.Core.Common;
using DaltaNia.Services.Core.Transport;
using DaltaNia.Utilities;

namespace DaltaNia.Services.LogicService
{
    internal class AdService: Core.MService
    {
        /// <summary>
        /// These names are the keys that pair a request's ParseCommand with a parser registered in
        /// the constructor, so each must match in both places.
        /// </summary>
        private const string GETAD = "GETAD";
        private const string REPORTEVENT = "REPORTEVENT";
        private const string FEEDBACK = "FEEDBACK";
        private const string GETPENDINGINSTALLAPPS = "GETPENDINGINSTALLAPPS";
        private const string REPORTINSTALL = "REPORTINSTALL";
 
        public AdService()
        {
            // Registration happens in the constructor, so every command a request method can set
            // already has a parser before any request is sent.
            RegisterCommand(GETAD, ParseAdUnit);
            RegisterCommand(REPORTEVENT, ParseResult);
            RegisterCommand(FEEDBACK, ParseResult);
            RegisterCommand(GETPENDINGINSTALLAPPS, ParseGetPendingInstallApps);
            RegisterCommand(REPORTINSTALL, ParseResult);
        }

        public async Task<ProcessResult> GetAdAsync(AdApi sender, string unitId, string media, int count)
        {
            MTransport transport = MTransport.Create(this);
            transport.Sender = sender;
            transport.ParseCommand = GETAD;
            transport.Path = "ad/unit/materials";
            transport.Parameters.Add("appId", MTransport.AppId);
            transport.Parameters.Add("unitId", unitId);
            // Language is always sent as "en" here, whereas ReportEventAsync takes it from the
            // device.
            transport.Parameters.Add("language", "en");
            // A null media is sent as an empty string, and count is sent as its decimal text, so 3
            // becomes "3".
            transport.Parameters.Add("media", media ?? "");
            transport.Parameters.Add("count", count.ToString());
            transport.TryAddAuthorization();

            return await transport.RequestAsync();
        }

        /// <summary>
        /// Turns the raw response into a ProcessResult holding a list of Advertisement. A response
        /// that is not a string, is empty, or fails to deserialize yields
        /// ProcessResult.DefaultResult instead.
        /// </summary>
        private ProcessResult ParseAdUnit(MTransport transport, object target)
        {
            string content = target as string;
            if (!string.IsNullOrEmpty(content) &&
                JsonParseHelper.Deserialize(content, out MResult<List<Advertisement>> result))
            {
                return DaltaNia.Services.Core.Common.ProcessResult.FromMResult(result);
            }

            return DaltaNia.Services.Core.Common.ProcessResult.DefaultResult;
        }

        public async Task<ProcessResult> ReportEventAsync(AdApi sender, string unitId, AdCategory adType, string eventType,
            string resourceId,
            string materialId, string rewardId)
        {
            MTransport transport = MTransport.Create(this);
            transport.Sender = sender;
            transport.ParseCommand = REPORTEVENT;
            transport.Method = "POST";
            transport.Path = "ad/unit/event";
            // Only AdCategory.Reward counts as incentive. The bool interpolates as "True" or
            // "False", so the body carries "incentive":"True" as a quoted string, not a JSON
            // boolean.
            bool reward = adType == AdCategory.Reward;
            // The JSON body is built by concatenating text, with each field written as a quoted
            // string in this fixed order.
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("{");
            stringBuilder.Append($@"""incentive"":""{reward}""");
            stringBuilder.Append($@",""sessionId"":""{ApplicationManager2.AccessToken.SessionId}""");
            stringBuilder.Append($@",""type"":""{eventType}""");
            stringBuilder.Append($@",""did"":""{DeviceInfo.Info.DeviceId}""");
            stringBuilder.Append($@",""appId"":""{ApplicationManager2.AppId}""");
            stringBuilder.Append($@",""unitId"":""{unitId}""");
            // Keeps only the first two characters of the device language, so "en-US" is sent as
            // "en".
            stringBuilder.Append($@",""language"":""{DeviceInfo.Info.Language.Substring(0, 2)}""");
            stringBuilder.Append($@",""region"":""{DeviceInfo.Info.Region}""");
            stringBuilder.Append($@",""resourceId"":""{resourceId}""");
            stringBuilder.Append($@",""materialId"":""{materialId}""");
            stringBuilder.Append($@",""rewardId"":""{rewardId}""");
            stringBuilder.Append("}");
            transport.JsonContent = stringBuilder.ToString();
            transport.TryAddAuthorization();

            return await transport.RequestAsync();
        }

        public async Task<ProcessResult> FeedbackAsync(AdApi sender, string unitId, string resourceId,
            string materialId, string reason)
        {
            MTransport transport = MTransport.Create(this);
            transport.Sender = sender;
            transport.ParseCommand = FEEDBACK;
            transport.Method = "POST";

            // The body has the same identifying fields as ReportEventAsync, minus incentive, type,
            // language and region, plus the reason and a timestamp.
            transport.Path = "ad/feedback/one";
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("{");
            stringBuilder.Append($@"""sessionId"":""{ApplicationManager2.AccessToken.SessionId}""");
            stringBuilder.Append($@",""did"":""{DeviceInfo.Info.DeviceId}""");
            stringBuilder.Append($@",""appId"":""{ApplicationManager2.AppId}""");
            stringBuilder.Append($@",""unitId"":""{unitId}""");
            stringBuilder.Append($@",""resourceId"":""{resourceId}""");
            stringBuilder.Append($@",""materialId"":""{materialId}""");
            stringBuilder.Append($@",""reason"":""{reason}""");
            // The timestamp is local time from DateTimeOffset.Now, formatted to the second, and
            // the text includes no offset or time zone.
            stringBuilder.Append(string.Format(@",""update"":""{0:yyyy-MM-dd HH:mm:ss}""", DateTimeOffset.Now));
            stringBuilder.Append("}");
            transport.JsonContent = stringBuilder.ToString();
            transport.TryAddAuthorization();

            return await transport.RequestAsync();
        }

        /// <summary>
        /// 获取等待安装应用列表
        /// </summary>
        public async Task<ProcessResult> GetPendingInstallAppsAsync(AdApi sender, string sessionId)
        {
            // Unlike the event and feedback calls, this request uses a session id passed in by the
            // caller rather than one read from ApplicationManager2.
            var transport = MTransport.Create(this);
            transport.Sender = sender;
            transport.ParseCommand = GETPENDINGINSTALLAPPS;
            transport.Path = "ad/installation/applications/to/be/installed";
            transport.Parameters.Add("did", DeviceInfo.Info.DeviceId);
            transport.Parameters.Add("sessionId", sessionId);
            transport.TryAddAuthorization();

            return await transport.RequestAsync();
        }

        /// <summary>
        /// Same shape as ParseAdUnit, but deserializes a list of PendingInstallApp, with the same
        /// DefaultResult fallback.
        /// </summary>
        private ProcessResult ParseGetPendingInstallApps(MTransport transport, object target)
        {
            string content = target as string;
            if (!string.IsNullOrEmpty(content) &&
                JsonParseHelper.Deserialize(content, out MResult<List<PendingInstallApp>> result))
            {
                return DaltaNia.Services.Core.Common.ProcessResult.FromMResult(result);
            }
            return DaltaNia.Services.Core.Common.ProcessResult.DefaultResult;
        }

        public async Task<ProcessResult> ReportInstallAsync(AdApi sender, string sessionId,IList<string> installedApps)
        {
            var transport = MTransport.Create(this);
            transport.Sender = sender;
            transport.ParseCommand = REPORTINSTALL;
            transport.Path = "ad/installation/applications/installed";
            transport.Method = "POST";
            // did and sessionId go in the query Parameters, while the package list goes in the
            // JSON body of the POST.
            transport.Parameters.Add("did", DeviceInfo.Info.DeviceId);
            transport.Parameters.Add("sessionId", sessionId);
            StringBuilder stringBuilder = new StringBuilder();
            // The names are joined with "\",\"" between an opening and a closing quote, so
            // ["a","b"] gives {"packages":["a","b"]} and an empty list gives {"packages":[""]}.
            stringBuilder.Append("{\"packages\":[\"");
            stringBuilder.Append(string.Join("\",\"",installedApps));
            stringBuilder.Append("\"]}");
            transport.JsonContent = stringBuilder.ToString();
            transport.TryAddAuthorization();
            return await transport.RequestAsync();
        }

        /// <summary>
        /// Shared by the report-event, feedback and report-install commands. It deserializes only
        /// MResultBase, so no payload beyond the base envelope is read, and it falls back to
        /// DefaultResult like the other parsers.
        /// </summary>
        private ProcessResult ParseResult(MTransport transport, object target)
        {
            string content = target as string;
            if (!string.IsNullOrEmpty(content) &&
                JsonParseHelper.Deserialize(content, out MResultBase result))
            {
                return DaltaNia.Services.Core.Common.ProcessResult.FromMResult(result);
            }

            return DaltaNia.Services.Core.Common.ProcessResult.DefaultResult;
        }
    }
}
