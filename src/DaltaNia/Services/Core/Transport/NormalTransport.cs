/*
 * Sends one HTTP request through the Windows HTTP stack, wrapped in a retrying filter, and hands
 * the outcome to EndRequest. The URL is rebuilt from the base URL or plain URL plus escaped query
 * Parameters. The body is JSON when JsonContent is set, and form-encoded ContentParameters
 * otherwise. A 200 response leaves the result null and passes the body text on, while other
 * statuses and thrown exceptions become error results.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace DaltaNia.Services.Core.Transport
{
    internal class NormalTransport : MTransport
    {
        public NormalTransport(MService service)
            : base(service)
        {
            Method = "GET";

            IsSecurityRequired = true;
        }

        protected override async Task<Common.ProcessResult> OnRequestAsync()
        {
            // RetryFilter makes up to three attempts before the client sees a response.
            using (var httpClient = new Windows.Web.Http.HttpClient(new RetryFilter(new Windows.Web.Http.Filters.HttpBaseProtocolFilter())))
            {
                var filledUri = BuildUrl();
                var request = new Windows.Web.Http.HttpRequestMessage();

                request.RequestUri = new Uri(filledUri);
                request.Method = GetHttpMethod(Method);

                request.Headers.Add("Cache-Control", "no-cache");
                request.Headers.Add("appkey", AppId);

                if (Service != null)
                {
                    foreach (var item in Service.AdditionalHeaders)
                    {
                        request.Headers.Add(item.Key, item.Value);
                    }
                }

                // A non-empty JsonContent takes precedence, and the form body is attached even for
                // GET.
                if (string.IsNullOrEmpty(JsonContent))
                    request.Content = new Windows.Web.Http.HttpFormUrlEncodedContent(ContentParameters);
                else
                    request.Content = new Windows.Web.Http.HttpStringContent(JsonContent, Windows.Storage.Streams.UnicodeEncoding.Utf8, "application/json");

                Common.ProcessResult result = null;
                string resultMessage = null;

                try
                {
                    using var response = await httpClient.SendRequestAsync(request);

                    if (response != null)
                    {
                        if (response.StatusCode == Windows.Web.Http.HttpStatusCode.Ok)
                        {
                            resultMessage = await response.Content.ReadAsStringAsync();
                        }
                        else
                        {
                            // A non-200 status such as 404 becomes the ErrorCode, with the
                            // response body as the message.
                            result = new Common.ProcessResult { ErrorCode = (int)response.StatusCode, ErrorMessage = await response.Content.ReadAsStringAsync() };
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Send failures, including those still thrown after retries, become a
                    // TransportError result that keeps the exception.
                    result = ErrorHandler.MakeErrorResult(ErrorHandler.ErrorCode.TransportError);
                    result.ErrorMessage = ex.Message;
                    result.InnerException = ex;
                }

                // After a 200, result is still null and resultMessage holds the body. EndRequest
                // takes result by ref and may replace it.
                EndRequest(ref result, resultMessage);

                return result;
            }
        }

        public override string GetBuildUrl()
        {
            return BuildUrl();
        }

        string BuildUrl()
        {
            BuildBaseUrl();

            var sb = new System.Text.StringBuilder();
            // BuildBaseUrl runs first, so a non-empty BaseUrl wins over Url.
            sb.Append(string.IsNullOrEmpty(BaseUrl) ? Url : BaseUrl);

            if (Parameters.Count > 0)
            {
                sb.Append("?");
                // Keys and values are percent-escaped and a null value becomes empty, so {q:"a b",
                // p:null} gives "?q=a%20b&p=".
                var query = from pair in Parameters
                            select string.Concat(Uri.EscapeDataString(pair.Key), "=", Uri.EscapeDataString(pair.Value ?? string.Empty));

                sb.Append(string.Join("&", query));
            }

            return sb.ToString();
        }
    }
}
