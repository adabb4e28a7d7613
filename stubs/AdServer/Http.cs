// Stand-in for the DaltaNia ad service: one request as its handlers see it, and the reply they give.
using System.Collections.Specialized;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DaltaNiaAdService;

/// <summary>A request, with the host it was meant for (X-Forwarded-Host, else Host).</summary>
public sealed class Call
{
    public required string Method { get; init; }
    public required string Host { get; init; }
    public required string Path { get; init; }
    public required string PathAndQuery { get; init; }
    public required IReadOnlyDictionary<string, string> Query { get; init; }
    public required NameValueCollection Headers { get; init; }
    public required string Body { get; init; }

    /// <summary>A query parameter, or "" when absent.</summary>
    public string Q(string name) => Query.TryGetValue(name, out var value) ? value : "";

    /// <summary>The token of an "Authorization: Bearer ..." header, or "".</summary>
    public string BearerToken
    {
        get
        {
            var header = Headers["Authorization"] ?? "";
            return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : "";
        }
    }

    public static Call From(HttpListenerRequest request)
    {
        var host = request.Headers["X-Forwarded-Host"];
        if (string.IsNullOrWhiteSpace(host))
            host = request.Headers["Host"] ?? request.Url?.Authority ?? "";
        host = host.Trim().ToLowerInvariant();
        var colon = host.LastIndexOf(':');
        if (colon > 0 && !host.EndsWith(']'))
            host = host[..colon];

        var url = request.Url!;
        string body = "";
        if (request.HasEntityBody)
        {
            using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
            body = reader.ReadToEnd();
        }

        return new Call
        {
            Method = request.HttpMethod.ToUpperInvariant(),
            Host = host,
            Path = url.AbsolutePath,
            PathAndQuery = url.PathAndQuery,
            Query = ParseQuery(url.Query),
            Headers = request.Headers,
            Body = body,
        };
    }

    // The SDK escapes with Uri.EscapeDataString, so '+' is a plus sign (base64 signatures), not a space.
    static Dictionary<string, string> ParseQuery(string query)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            var key = Uri.UnescapeDataString(eq < 0 ? pair : pair[..eq]);
            var value = eq < 0 ? "" : Uri.UnescapeDataString(pair[(eq + 1)..]);
            result.TryAdd(key, value);
        }
        return result;
    }
}

/// <summary>An answer: status, content and a short note for the log.</summary>
public sealed record Reply(int Status, string ContentType, byte[] Body, string Note)
{
    const string JsonType = "application/json; charset=utf-8";

    /// <summary>{"success":true,"data":...}</summary>
    public static Reply Ok(JsonNode? data, string note) =>
        Json(200, new JsonObject { ["success"] = true, ["data"] = data }, note);

    /// <summary>{"success":false,"message":...} with an error status.</summary>
    public static Reply Fail(int status, string message) =>
        Json(status, new JsonObject { ["success"] = false, ["message"] = message }, message);

    public static Reply Text(int status, string text) =>
        new(status, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(text), text);

    static readonly JsonSerializerOptions Plain = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    static Reply Json(int status, JsonObject body, string note) =>
        new(status, JsonType, Encoding.UTF8.GetBytes(body.ToJsonString(Plain)), note);
}
