// Stand-in for the DaltaNia ad service: an HttpListener on 127.0.0.1 that answers for every host the SDK calls.
using System.Net;

namespace DaltaNiaAdService;

/// <summary>
/// The stand-in ad service. Requests come to one local address; the host each was meant for is in
/// X-Forwarded-Host (else Host). The API hosts go to <see cref="AdServiceApi"/>; the hosts in data/sites.json
/// are served from data/www. Writes one line per request to <see cref="Log"/>.
/// </summary>
public sealed class AdServer : IDisposable
{
    /// <summary>Hosts of the ad API. ads-api.example is the one the CMP page is given for its own calls.</summary>
    public static readonly string[] ApiHosts = ["ad-api.example", "ads-api.example"];

    readonly AdServiceApi _api;
    readonly object _logGate = new();
    HttpListener? _listener;

    /// <summary>Loads the data folder (default: data beside the program).</summary>
    public AdServer(string? dataFolder = null)
    {
        Data = ServiceData.Load(dataFolder ?? Path.Combine(AppContext.BaseDirectory, "data"));
        _api = new AdServiceApi(Data);
    }

    public ServiceData Data { get; }

    /// <summary>Where the one-line-per-request log goes.</summary>
    public TextWriter Log { get; set; } = Console.Out;

    /// <summary>The prefix listened on, e.g. http://127.0.0.1:5080/ (null until started).</summary>
    public string? Prefix { get; private set; }

    /// <summary>Every host name this server answers for.</summary>
    public IEnumerable<string> HostNames => ApiHosts.Concat(Data.Sites.Keys);

    /// <summary>The STANDIN_HOSTS value that maps every host name to this server: name=127.0.0.1:port,...</summary>
    public string StandInHosts
    {
        get
        {
            var address = new Uri(Prefix ?? throw new InvalidOperationException("not started")).Authority;
            return string.Join(",", HostNames.Select(host => $"{host}={address}"));
        }
    }

    /// <summary>Starts listening on a prefix such as http://127.0.0.1:5080/ and returns.</summary>
    public void Start(string prefix)
    {
        if (_listener != null)
            throw new InvalidOperationException("already started");
        if (!prefix.EndsWith('/'))
            prefix += "/";

        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        _listener = listener;
        Prefix = prefix;
        _ = Task.Run(() => AcceptLoop(listener));
    }

    public void Stop()
    {
        var listener = Interlocked.Exchange(ref _listener, null);
        if (listener == null)
            return;
        try
        {
            listener.Stop();
            listener.Close();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    public void Dispose() => Stop();

    async Task AcceptLoop(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return; // stopped
            }
            _ = Task.Run(() => Serve(context));
        }
    }

    // The log line is written before the answer goes out, so a caller that has the answer finds its line.
    void Serve(HttpListenerContext context)
    {
        try
        {
            var call = Call.From(context.Request);
            Reply reply;
            try
            {
                reply = Route(call);
            }
            catch (Exception e)
            {
                reply = Reply.Fail(500, $"{e.GetType().Name}: {e.Message}");
            }
            WriteLog($"{call.Method} {(call.Host == "" ? "-" : call.Host)} {call.PathAndQuery} -> {reply.Status} {reply.Note}");

            var response = context.Response;
            response.StatusCode = reply.Status;
            response.ContentType = reply.ContentType;
            response.ContentLength64 = reply.Body.Length;
            if (call.Method != "HEAD")
                response.OutputStream.Write(reply.Body);
            response.Close();
        }
        catch (Exception e)
        {
            WriteLog($"{context.Request.HttpMethod} {context.Request.Url} -> failed: {e.Message}");
            try { context.Response.Abort(); } catch { }
        }
    }

    Reply Route(Call call)
    {
        if (ApiHosts.Contains(call.Host))
            return _api.Handle(call);
        if (Data.Sites.TryGetValue(call.Host, out var site))
            return call.Method is "GET" or "HEAD"
                ? StaticFiles.Serve(Data.SiteFolder(site), call.Path)
                : Reply.Text(405, $"{call.Method} is not allowed on {call.Host}");
        return Reply.Fail(404, call.Host == "" ? "no host given" : $"unknown host {call.Host}");
    }

    void WriteLog(string line)
    {
        lock (_logGate)
        {
            Log.WriteLine(line.ReplaceLineEndings(" ").TrimEnd());
            Log.Flush();
        }
    }
}
