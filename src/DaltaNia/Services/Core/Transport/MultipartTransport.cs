/*
 * Sends a multipart form request, POST over HTTPS by default: OnRequestAsync builds the URL with
 * escaped query parameters and a millisecond timestamp, adds the appkey, no-cache and service
 * headers, packs string and stream parameters as form parts, and sends through a retrying HTTP
 * client. A 200 response body goes to EndRequest for parsing; any other status becomes a result
 * with that code and the body as its message, and a thrown exception becomes error 4104.
 * EndRequest then reports the result to the sender.
 */
using DaltaNia.Services.Core.Common;
using DaltaNia.Services.Core.Transport;
using System;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using Windows.Storage.Streams;
using Windows.Web.Http;
using Windows.Web.Http.Filters;

namespace DaltaNia.Services.Core.Transport
{
    internal class MultipartTransport : MTransport
    {
        /// <summary>
        /// These are defaults only; setting IsSecurityRequired false afterwards makes BuildUrl use
        /// http.
        /// </summary>
        public MultipartTransport(MService service)
            : base(service)
        {
            Method = "POST";
            IsSecurityRequired = true;
        }

        protected override async Task<ProcessResult> OnRequestAsync()
        {
            ProcessResult result = null;
            
            var requestUri = BuildUrl();
            
            // RetryFilter wraps the base protocol filter, so every send goes through it; the
            // client is disposed only after EndRequest has run.
            using (var httpClient = new HttpClient(new RetryFilter(new HttpBaseProtocolFilter())))
            {
                string response = null;

                try
                {
                    var httpRequestMessage = new HttpRequestMessage();

                    httpRequestMessage.RequestUri = new Uri(requestUri);
                    httpRequestMessage.Method = GetHttpMethod(Method);

                    httpRequestMessage.Headers.Add("Cache-Control", "no-cache");
                    httpRequestMessage.Headers.Add("appkey", AppId);

                    if (Service != null)
                    {
                        foreach (var header in Service.AdditionalHeaders)
                            httpRequestMessage.Headers.Add(header.Key, header.Value);
                    }

                    var multipart = new HttpMultipartFormDataContent();
                    // Parts of any other MultipartParameter type are skipped without notice.
                    foreach (var parameter in MultipartParameters)
                    {
                        var stringParameter = parameter as StringParameter;
                        if (stringParameter != null)
                        {
                            multipart.Add(new HttpStringContent(stringParameter.Value), stringParameter.Key);
                            continue;
                        }
                        var streamParameter = parameter as StreamParameter;
                        if (streamParameter != null)
                        {
                            // Stream parts carry FileName so the part is sent as a file upload.
                            multipart.Add(new HttpStreamContent(streamParameter.Value), streamParameter.Key, streamParameter.FileName);
                        }
                    }

                    httpRequestMessage.Content = multipart;

                    using var httpResponse = await httpClient.SendRequestAsync(httpRequestMessage);

                    // If no response object comes back, result and response stay null and
                    // EndRequest hands null to Service.ProcessResult.
                    if (httpResponse != null)
                    {
                        // Only status 200 counts as success; 201 or 204, for example, yield a
                        // result with ErrorCode 201 or 204 and the body as ErrorMessage, which
                        // EndRequest passes on without parsing.
                        if (httpResponse.StatusCode == HttpStatusCode.Ok)
                        {
                            response = await httpResponse.Content.ReadAsStringAsync();
                        }
                        else
                        {
                            result = new ProcessResult()
                            {
                                ErrorCode = (int)httpResponse.StatusCode
                            };
                            result.ErrorMessage = await httpResponse.Content.ReadAsStringAsync();
                        }
                        
                    }
                }
                catch (Exception exception)
                {
                    // Network or URI errors use 4104, the same code EndRequest uses for an empty
                    // body.
                    result = ErrorHandler.MakeErrorResult(4104);
                    result.ErrorMessage = exception.Message;
                    result.InnerException = exception;
                }

                EndRequest(ref result, response);
            }

            return result;
        }

        /// <summary>
        /// Uses Url verbatim when set, else scheme, DomainName and Path; each parameter is escaped
        /// and followed by "&amp;", then "_=" and the current Unix time in milliseconds. Example:
        /// Parameters {q: "a b"} gives ".../path?q=a%20b&amp;_=&lt;ms&gt;"; with none it gives
        /// ".../path?_=&lt;ms&gt;".
        /// </summary>
        private string BuildUrl()
        {
            var sb = new StringBuilder();
            
            if (string.IsNullOrEmpty(Url))
            {
                sb.Append(IsSecurityRequired ? "https://" : "http://");
                sb.Append(DomainName);
                sb.Append("/").Append(Path);
            }
            else
            {
                sb.Append(Url);
            }

            if (Parameters.Count > 0)
            {
                sb.Append("?");
                foreach (var parameter in Parameters)
                {
                    sb.Append(Uri.EscapeDataString(parameter.Key ?? string.Empty));
                    sb.Append("=");
                    sb.Append(Uri.EscapeDataString(parameter.Value ?? string.Empty));
                    sb.Append("&");
                }
            }
            
            // The timestamp makes each URL unique, so caches cannot serve an earlier response for
            // it.
            sb.Append(Parameters.Count > 0 ? "_=" : "?_=");
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
            sb.Append(timestamp);

            return sb.ToString();
        }

        /// <summary>
        /// Builds a fresh URL on each call, so its timestamp differs from the URL actually sent.
        /// </summary>
        public override string GetBuildUrl()
        {
            return BuildUrl();
        }
    }
}
