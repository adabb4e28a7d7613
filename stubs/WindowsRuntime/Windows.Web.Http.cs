// Stand-in for the Windows Runtime namespaces Windows.Web.Http and Windows.Web.Http.Filters.
// The network here is this machine only: HttpBaseProtocolFilter sends a request for a host named
// in the environment variable STANDIN_HOSTS ("name=127.0.0.1:port,name2=127.0.0.1:port", read at
// each request), http or https, to that address over plain http with the same path and query,
// adding the header "X-Forwarded-Host: <host name>". A request for any other host fails as an
// unreachable host does. The requests themselves are made by System.Net.Http.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;
using Windows.Web.Http.Filters;
using DecompressionMethods = System.Net.DecompressionMethods;
using NetHttp = System.Net.Http;
using NetStatusCode = System.Net.HttpStatusCode;
using TextEncoding = System.Text.Encoding;
using UTF8Encoding = System.Text.UTF8Encoding;

namespace Windows.Web.Http
{
    /// <summary>The HTTP status; values other than those named are the numbers of the status line.</summary>
    public enum HttpStatusCode
    {
        None = 0,
        Ok = 200,
    }

    /// <summary>
    /// Has no fields in this stub, unlike Windows, whose HttpProgress carries the stage and the
    /// bytes sent and received; no operation here ever reports progress.
    /// </summary>
    public struct HttpProgress
    {
    }

    public sealed class HttpMethod
    {
        /// <summary>
        /// The constructor is private here, so only the four methods below can be used; Windows has
        /// a public constructor taking any method name and also offers Head, Options and Patch.
        /// </summary>
        private HttpMethod(string method) => Method = method;

        public static HttpMethod Get { get; } = new HttpMethod("GET");
        public static HttpMethod Post { get; } = new HttpMethod("POST");
        public static HttpMethod Put { get; } = new HttpMethod("PUT");
        public static HttpMethod Delete { get; } = new HttpMethod("DELETE");

        public string Method { get; }

        public override string ToString() => Method;
    }

    public sealed class HttpRequestHeaderCollection
    {
        internal List<KeyValuePair<string, string>> Items { get; } = new List<KeyValuePair<string, string>>();

        public void Add(string key, string value)
        {
            if (string.IsNullOrEmpty(key))
                throw new ArgumentException("A header needs a name.", nameof(key));
            Items.Add(new KeyValuePair<string, string>(key, value ?? string.Empty));
        }
    }

    public sealed class HttpRequestMessage
    {
        public HttpMethod Method { get; set; } = HttpMethod.Get;
        public Uri RequestUri { get; set; }
        public HttpRequestHeaderCollection Headers { get; } = new HttpRequestHeaderCollection();
        public IHttpContent Content { get; set; }
    }

    public sealed class HttpResponseMessage : IDisposable
    {
        public HttpResponseMessage(HttpStatusCode statusCode) => StatusCode = statusCode;

        public HttpStatusCode StatusCode { get; set; }

        public IHttpContent Content { get; set; }

        public bool IsSuccessStatusCode => (int)StatusCode >= 200 && (int)StatusCode <= 299;

        public HttpResponseMessage EnsureSuccessStatusCode()
        {
            if (!IsSuccessStatusCode)
                throw new NetHttp.HttpRequestException(
                    $"Response status code does not indicate success: {(int)StatusCode} ({StatusCode}).", null, (NetStatusCode)StatusCode);
            return this;
        }

        public void Dispose() => Content?.Dispose();
    }

    /// <summary>
    /// Only the two reads exist in this stub; Windows content also has Headers, BufferAllAsync,
    /// ReadAsInputStreamAsync, TryComputeLength and WriteToStreamAsync.
    /// </summary>
    public interface IHttpContent : IDisposable
    {
        IAsyncOperationWithProgress<string, ulong> ReadAsStringAsync();
        IAsyncOperationWithProgress<IBuffer, ulong> ReadAsBufferAsync();
    }

    /// <summary>Content this stand-in can send: it makes a fresh System.Net.Http content for each sending.</summary>
    internal interface ISendableContent
    {
        NetHttp.HttpContent CreateNetContent();
    }

    internal static class ContentReading
    {
        public static IAsyncOperationWithProgress<string, ulong> ReadAsString(ISendableContent content)
        {
            return AsyncInfo.Run<string, ulong>((token, progress) => content.CreateNetContent().ReadAsStringAsync(token));
        }

        public static IAsyncOperationWithProgress<IBuffer, ulong> ReadAsBuffer(ISendableContent content)
        {
            return AsyncInfo.Run<IBuffer, ulong>(async (token, progress) =>
                (await content.CreateNetContent().ReadAsByteArrayAsync(token)).AsBuffer());
        }

        public static NetHttp.HttpContent NetContentOf(IHttpContent content)
        {
            if (content is ISendableContent sendable)
                return sendable.CreateNetContent();
            throw new NotSupportedException("This content cannot be sent: " + content.GetType());
        }
    }

    public sealed class HttpStringContent : IHttpContent, ISendableContent
    {
        private readonly string _content;
        private readonly TextEncoding _encoding;
        private readonly string _mediaType;

        public HttpStringContent(string content)
            : this(content, UnicodeEncoding.Utf8, "text/plain")
        {
        }

        public HttpStringContent(string content, UnicodeEncoding encoding, string mediaType)
        {
            _content = content ?? throw new ArgumentNullException(nameof(content));
            _encoding = encoding switch
            {
                UnicodeEncoding.Utf16LE => TextEncoding.Unicode,
                UnicodeEncoding.Utf16BE => TextEncoding.BigEndianUnicode,
                _ => new UTF8Encoding(false),
            };
            _mediaType = mediaType;
        }

        NetHttp.HttpContent ISendableContent.CreateNetContent() => new NetHttp.StringContent(_content, _encoding, _mediaType);

        public IAsyncOperationWithProgress<string, ulong> ReadAsStringAsync() => ContentReading.ReadAsString(this);
        public IAsyncOperationWithProgress<IBuffer, ulong> ReadAsBufferAsync() => ContentReading.ReadAsBuffer(this);
        public void Dispose() { }
    }

    public sealed class HttpFormUrlEncodedContent : IHttpContent, ISendableContent
    {
        private readonly List<KeyValuePair<string, string>> _content;

        public HttpFormUrlEncodedContent(IEnumerable<KeyValuePair<string, string>> content)
        {
            _content = (content ?? throw new ArgumentNullException(nameof(content))).ToList();
        }

        NetHttp.HttpContent ISendableContent.CreateNetContent() => new NetHttp.FormUrlEncodedContent(_content);

        public IAsyncOperationWithProgress<string, ulong> ReadAsStringAsync() => ContentReading.ReadAsString(this);
        public IAsyncOperationWithProgress<IBuffer, ulong> ReadAsBufferAsync() => ContentReading.ReadAsBuffer(this);
        public void Dispose() { }
    }

    /// <summary>Content read from a stream. No stream of this runtime can be read, so it cannot be sent.</summary>
    public sealed class HttpStreamContent : IHttpContent
    {
        private readonly IInputStream _content;

        public HttpStreamContent(IInputStream content)
        {
            _content = content ?? throw new ArgumentNullException(nameof(content));
        }

        /// <summary>
        /// Windows reads the wrapped stream here; this stub throws NotSupportedException straight
        /// from the call, before any operation is returned.
        /// </summary>
        public IAsyncOperationWithProgress<string, ulong> ReadAsStringAsync() => throw Unreadable();
        public IAsyncOperationWithProgress<IBuffer, ulong> ReadAsBufferAsync() => throw Unreadable();
        public void Dispose() => _content.Dispose();

        private Exception Unreadable() => new NotSupportedException("This stream cannot be read: " + _content.GetType());
    }

    public sealed class HttpMultipartFormDataContent : IHttpContent, ISendableContent
    {
        private readonly string _boundary = Guid.NewGuid().ToString();
        private readonly List<(IHttpContent Content, string Name, string FileName)> _parts = new List<(IHttpContent, string, string)>();

        public void Add(IHttpContent content, string name)
        {
            _parts.Add((content ?? throw new ArgumentNullException(nameof(content)), name, null));
        }

        public void Add(IHttpContent content, string name, string fileName)
        {
            _parts.Add((content ?? throw new ArgumentNullException(nameof(content)), name, fileName));
        }

        NetHttp.HttpContent ISendableContent.CreateNetContent()
        {
            // Written as Windows writes it: quoted part names, an unquoted boundary.
            var multipart = new NetHttp.MultipartFormDataContent(_boundary);
            multipart.Headers.ContentType = MediaTypeHeaderValue.Parse("multipart/form-data; boundary=" + _boundary);
            foreach (var part in _parts)
            {
                var content = ContentReading.NetContentOf(part.Content);
                content.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
                {
                    Name = Quoted(part.Name),
                    FileName = part.FileName == null ? null : Quoted(part.FileName),
                };
                multipart.Add(content);
            }
            return multipart;
        }

        private static string Quoted(string value) => "\"" + value.Replace("\"", "\\\"") + "\"";

        public IAsyncOperationWithProgress<string, ulong> ReadAsStringAsync() => ContentReading.ReadAsString(this);
        public IAsyncOperationWithProgress<IBuffer, ulong> ReadAsBufferAsync() => ContentReading.ReadAsBuffer(this);
        public void Dispose() { }
    }

    /// <summary>A response body, read in full when the response arrived, so it can be read any number of times.</summary>
    internal sealed class BufferedContent : IHttpContent, ISendableContent
    {
        private readonly byte[] _bytes;
        private readonly List<KeyValuePair<string, IEnumerable<string>>> _headers;

        public BufferedContent(byte[] bytes, HttpContentHeaders headers)
        {
            _bytes = bytes;
            _headers = headers.ToList();
        }

        public NetHttp.HttpContent CreateNetContent()
        {
            var content = new NetHttp.ByteArrayContent(_bytes);
            foreach (var header in _headers)
                content.Headers.TryAddWithoutValidation(header.Key, header.Value);
            return content;
        }

        public IAsyncOperationWithProgress<string, ulong> ReadAsStringAsync() => ContentReading.ReadAsString(this);
        public IAsyncOperationWithProgress<IBuffer, ulong> ReadAsBufferAsync() => ContentReading.ReadAsBuffer(this);
        public void Dispose() { }
    }

    public sealed class HttpClient : IDisposable
    {
        private readonly IHttpFilter _filter;

        public HttpClient()
            : this(new HttpBaseProtocolFilter())
        {
        }

        public HttpClient(IHttpFilter filter)
        {
            _filter = filter ?? throw new ArgumentNullException(nameof(filter));
        }

        public IAsyncOperationWithProgress<HttpResponseMessage, HttpProgress> SendRequestAsync(HttpRequestMessage request)
        {
            return _filter.SendRequestAsync(request ?? throw new ArgumentNullException(nameof(request)));
        }

        public IAsyncOperationWithProgress<HttpResponseMessage, HttpProgress> GetAsync(Uri uri)
        {
            return SendRequestAsync(new HttpRequestMessage { Method = HttpMethod.Get, RequestUri = uri });
        }

        public void Dispose() => _filter.Dispose();
    }
}

namespace Windows.Web.Http.Filters
{
    public interface IHttpFilter : IDisposable
    {
        IAsyncOperationWithProgress<HttpResponseMessage, HttpProgress> SendRequestAsync(HttpRequestMessage request);
    }

    /// <summary>Sends requests to the hosts of this machine named in STANDIN_HOSTS, following redirects.</summary>
    public sealed class HttpBaseProtocolFilter : IHttpFilter
    {
        private const int MaxRedirects = 10;

        /// <summary>
        /// Cookies are neither sent nor kept, unlike Windows, whose filter keeps a cookie store by
        /// default; redirects are followed by SendAsync below rather than by the handler.
        /// </summary>
        private static readonly NetHttp.HttpClient Client = new NetHttp.HttpClient(new NetHttp.SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            AutomaticDecompression = DecompressionMethods.All,
        });

        public IAsyncOperationWithProgress<HttpResponseMessage, HttpProgress> SendRequestAsync(HttpRequestMessage request)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));
            return AsyncInfo.Run<HttpResponseMessage, HttpProgress>((token, progress) => SendAsync(request, token));
        }

        public void Dispose()
        {
        }

        private static async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            if (request.RequestUri == null || !request.RequestUri.IsAbsoluteUri)
                throw new ArgumentException("The request needs an absolute URI.", nameof(request));

            Uri uri = request.RequestUri;
            string method = request.Method.Method;
            IHttpContent content = request.Content;
            for (int redirects = 0; ; redirects++)
            {
                using (var message = CreateNetRequest(uri, method, request.Headers, content))
                using (var response = await Client.SendAsync(message, token))
                {
                    int status = (int)response.StatusCode;
                    Uri location = response.Headers.Location;
                    if (status >= 300 && status <= 399 && status != 304 && location != null && redirects < MaxRedirects)
                    {
                        // Browsers and Windows repeat a 307/308 request as it was; the others become a GET.
                        uri = new Uri(uri, location);
                        if (status != 307 && status != 308)
                        {
                            method = "GET";
                            content = null;
                        }
                        continue;
                    }

                    byte[] body = await response.Content.ReadAsByteArrayAsync(token);
                    // Only the status and the body with its content headers are kept; Windows also
                    // fills the response's Headers, ReasonPhrase and RequestMessage, which this
                    // stub's response lacks.
                    return new HttpResponseMessage((HttpStatusCode)status)
                    {
                        Content = new BufferedContent(body, response.Content.Headers),
                    };
                }
            }
        }

        private static NetHttp.HttpRequestMessage CreateNetRequest(Uri uri, string method, HttpRequestHeaderCollection headers, IHttpContent content)
        {
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                throw new NotSupportedException("Only http and https URIs can be requested: " + uri);

            string address = MappedAddress(uri.Host);
            if (address == null)
                throw new NetHttp.HttpRequestException(NetHttp.HttpRequestError.NameResolutionError,
                    "The server name or address could not be resolved: " + uri.Host);

            var message = new NetHttp.HttpRequestMessage(new NetHttp.HttpMethod(method), "http://" + address + uri.PathAndQuery);
            if (content != null)
                message.Content = ContentReading.NetContentOf(content);
            foreach (var header in headers.Items)
            {
                if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value))
                    message.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            message.Headers.TryAddWithoutValidation("X-Forwarded-Host", uri.Host);
            return message;
        }

        /// <summary>The address STANDIN_HOSTS gives for a host name, or null.</summary>
        private static string MappedAddress(string host)
        {
            string hosts = Environment.GetEnvironmentVariable("STANDIN_HOSTS") ?? string.Empty;
            foreach (string entry in hosts.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                int equals = entry.IndexOf('=');
                // Host names match without regard to case and the first matching entry wins: with
                // STANDIN_HOSTS set to "api=A,api=B", a request for host API is sent to A.
                if (equals > 0 && string.Equals(entry.Substring(0, equals).Trim(), host, StringComparison.OrdinalIgnoreCase))
                    return entry.Substring(equals + 1).Trim();
            }
            return null;
        }
    }
}
