// Stand-in for the DaltaNia ad service: the ad API (sessions, ad unit materials, events, feedback, installs, privacy).
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DaltaNiaAdService;

/// <summary>The endpoints under /ad on the API host. Thread-safe.</summary>
public sealed class AdServiceApi
{
    static readonly string[] MediaKinds = ["image", "video", "web"];

    // Every endpoint path, to tell a wrong method (405) from an unknown path (404).
    static readonly string[] Paths =
    [
        "/ad/session/initialize", "/ad/session/refresh", "/ad/unit/materials", "/ad/unit/event", "/ad/feedback/one",
        "/ad/installation/applications/to/be/installed", "/ad/installation/applications/installed",
        "/ad/user/privacy/authorization",
    ];

    sealed class Session
    {
        public required string Id { get; init; }
        public required AppInfo App { get; init; }
        public required string Did { get; init; }
        public string Token { get; set; } = "";
        public string RefreshToken { get; set; } = "";
    }

    readonly ServiceData _data;
    readonly object _gate = new();
    readonly Dictionary<string, Session> _sessions = new();   // by session id
    readonly Dictionary<string, Session> _tokens = new();     // by current access token
    readonly Dictionary<string, int> _cursors = new();        // next ad of each unit

    public AdServiceApi(ServiceData data) => _data = data;

    public Reply Handle(Call call)
    {
        var path = call.Path.TrimEnd('/');
        return (call.Method, path) switch
        {
            ("GET", "/ad/session/initialize") => Initialize(call),
            ("GET", "/ad/session/refresh") => Refresh(call),
            ("GET", "/ad/unit/materials") => Materials(call),
            ("POST", "/ad/unit/event") => Event(call),
            ("POST", "/ad/feedback/one") => Feedback(call),
            ("GET", "/ad/installation/applications/to/be/installed") => PendingInstalls(call),
            ("POST", "/ad/installation/applications/installed") => Installed(call),
            ("PUT", "/ad/user/privacy/authorization") => PrivacyAuthorization(call),
            _ when Paths.Contains(path) => Reply.Fail(405, $"{call.Method} is not allowed on {path}"),
            _ => Reply.Fail(404, $"no endpoint {path}"),
        };
    }

    // GET /ad/session/initialize?appId&did&timestamp&signature (and device details)
    Reply Initialize(Call call)
    {
        var appId = call.Q("appId");
        var did = call.Q("did");
        if (appId == "")
            return Reply.Fail(400, "appId is missing");
        if (!_data.Apps.TryGetValue(appId, out var app))
            return Reply.Fail(404, $"unknown app {appId}");
        if (did == "")
            return Reply.Fail(400, "did is missing");
        if (!app.Verifies(did, call.Q("signature")))
            return Reply.Fail(401, $"signature not verified: it does not sign did with the key of app {appId}");

        var session = new Session { Id = NewId("s-", 8), App = app, Did = did };
        lock (_gate)
        {
            _sessions[session.Id] = session;
            IssueTokens(session);
        }
        return Reply.Ok(TokenData(session), $"signature verified, app={appId} session={session.Id}");
    }

    // GET /ad/session/refresh?refreshToken&sessionId&timestamp&signature
    Reply Refresh(Call call)
    {
        var sessionId = call.Q("sessionId");
        lock (_gate)
        {
            if (!_sessions.TryGetValue(sessionId, out var session))
                return Reply.Fail(401, $"unknown session {sessionId}");
            if (call.Q("refreshToken") != session.RefreshToken)
                return Reply.Fail(401, "refresh token is not the session's current one");
            if (!session.App.Verifies(session.Did, call.Q("signature")))
                return Reply.Fail(401, "signature not verified for the session's device");

            IssueTokens(session);
            return Reply.Ok(TokenData(session), $"session={session.Id} tokens rotated");
        }
    }

    // GET /ad/unit/materials?appId&unitId&language&media&count, Bearer
    Reply Materials(Call call)
    {
        if (!TryAuthorize(call, out var session, out var refusal))
            return refusal;
        var appId = call.Q("appId");
        if (appId != "" && appId != session.App.AppId)
            return Reply.Fail(401, $"the token was issued for app {session.App.AppId}, not {appId}");

        var unitId = call.Q("unitId");
        if (!session.App.Units.Contains(unitId) || !_data.Units.TryGetValue(unitId, out var ads))
            return Reply.Fail(404, $"unknown unit '{unitId}' of app {session.App.AppId}");

        var count = 1;
        if (call.Q("count") != "" && (!int.TryParse(call.Q("count"), out count) || count < 1))
            return Reply.Fail(400, $"count must be a positive number, not '{call.Q("count")}'");

        var media = call.Q("media").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(m => m.ToLowerInvariant()).ToArray();
        var unknown = media.FirstOrDefault(m => !MediaKinds.Contains(m));
        if (unknown != null)
            return Reply.Fail(400, $"unknown media '{unknown}': use image, video or web");

        var picked = new JsonArray();
        int available;
        lock (_gate) // the data's JSON nodes are read under the lock: they are not safe to read from two threads
        {
            var candidates = ads.OfType<JsonObject>()
                .Where(ad => media.Length == 0 || media.Any(m => ad["media"]?[m] != null))
                .ToList();
            available = candidates.Count;
            _cursors.TryGetValue(unitId, out var cursor);
            var take = Math.Min(count, candidates.Count);
            for (var i = 0; i < take; i++)
                picked.Add(candidates[(cursor + i) % candidates.Count].DeepClone());
            _cursors[unitId] = cursor + take;
        }

        var names = picked.Select(ad => (string?)ad!["resourceId"]);
        return Reply.Ok(picked, $"unit={unitId} media={(media.Length == 0 ? "any" : string.Join(",", media))} " +
            $"ads={picked.Count}/{available} [{string.Join(" ", names)}]");
    }

    // POST /ad/unit/event {incentive, sessionId, type, did, appId, unitId, language, region, resourceId, materialId, rewardId}, Bearer
    Reply Event(Call call)
    {
        if (!TryAuthorize(call, out var session, out var refusal) || !TryReadBody(call, session, out var body, out refusal))
            return refusal;
        var type = Str(body, "type");
        if (type == "")
            return Reply.Fail(400, "type is missing");

        var note = $"type={type} unit={Str(body, "unitId")} resource={Str(body, "resourceId")} material={Str(body, "materialId")}";
        if (Str(body, "rewardId") != "")
            note += $" reward={Str(body, "rewardId")}";
        if (Str(body, "incentive").Equals("true", StringComparison.OrdinalIgnoreCase))
            note += " incentive";
        return Reply.Ok(new JsonObject { ["sessionId"] = session.Id, ["type"] = type, ["unitId"] = Str(body, "unitId") }, note);
    }

    // POST /ad/feedback/one {sessionId, did, appId, unitId, resourceId, materialId, reason, update}, Bearer
    Reply Feedback(Call call)
    {
        if (!TryAuthorize(call, out var session, out var refusal) || !TryReadBody(call, session, out var body, out refusal))
            return refusal;
        var reason = Str(body, "reason");
        return Reply.Ok(new JsonObject { ["sessionId"] = session.Id, ["unitId"] = Str(body, "unitId") },
            $"unit={Str(body, "unitId")} resource={Str(body, "resourceId")} material={Str(body, "materialId")} " +
            $"reason={(reason == "" ? "(none)" : reason)}");
    }

    // GET /ad/installation/applications/to/be/installed?did&sessionId, Bearer
    Reply PendingInstalls(Call call)
    {
        if (!TryAuthorize(call, out var session, out var refusal) || !TryCheckSessionQuery(call, session, out refusal))
            return refusal;

        var apps = new JsonArray();
        lock (_gate)
        {
            foreach (var item in _data.PendingInstalls.OfType<JsonObject>().Where(p => Str(p, "appId") == session.App.AppId))
            {
                var copy = (JsonObject)item.DeepClone();
                copy["did"] = call.Q("did");
                apps.Add(copy);
            }
        }
        var names = apps.Select(a => (string?)a!["productPackageName"]);
        return Reply.Ok(apps, $"app={session.App.AppId} pending={apps.Count} [{string.Join(" ", names)}]");
    }

    // POST /ad/installation/applications/installed?did&sessionId {"packages":[...]}, Bearer
    Reply Installed(Call call)
    {
        if (!TryAuthorize(call, out var session, out var refusal) || !TryCheckSessionQuery(call, session, out refusal))
            return refusal;
        if (!TryParseObject(call.Body, out var body) || body["packages"] is not JsonArray packages
            || packages.Any(p => p?.GetValueKind() != JsonValueKind.String))
            return Reply.Fail(400, "body must be {\"packages\":[\"...\"]}");

        var names = packages.Select(p => (string)p!).ToList();
        return Reply.Ok(new JsonObject { ["received"] = names.Count }, $"packages=[{string.Join(" ", names)}]");
    }

    // PUT /ad/user/privacy/authorization {did, status, permissions?, signature}, app from the appkey header
    Reply PrivacyAuthorization(Call call)
    {
        var appId = call.Headers["appkey"] ?? "";
        if (appId == "")
            return Reply.Fail(400, "appkey header is missing");
        if (!_data.Apps.TryGetValue(appId, out var app))
            return Reply.Fail(404, $"unknown app {appId}");
        if (!TryParseObject(call.Body, out var body))
            return Reply.Fail(400, "body is not a JSON object");
        var did = Str(body, "did");
        var status = Str(body, "status");
        if (did == "" || status == "")
            return Reply.Fail(400, "did and status are required");
        if (!app.Verifies(did, Str(body, "signature")))
            return Reply.Fail(401, $"signature not verified: it does not sign did with the key of app {appId}");

        var note = $"app={appId} status={status}";
        if (body["permissions"] is JsonObject permissions)
        {
            var granted = permissions.Where(p => p.Value?.GetValueKind() == JsonValueKind.True).Select(p => p.Key).ToList();
            note += $" permissions={(granted.Count == 0 ? "none" : string.Join(",", granted))}";
        }
        return Reply.Ok(new JsonObject { ["did"] = did, ["status"] = status }, note);
    }

    // --- helpers ---

    void IssueTokens(Session session)
    {
        _tokens.Remove(session.Token);
        session.Token = NewId("at-", 16);
        session.RefreshToken = NewId("rt-", 16);
        _tokens[session.Token] = session;
    }

    static JsonObject TokenData(Session session) => new()
    {
        ["token"] = session.Token,
        ["refreshToken"] = session.RefreshToken,
        ["sessionId"] = session.Id,
        ["region"] = session.App.Region,
        ["adClosable"] = session.App.AdClosable,
        ["adRotationInterval"] = session.App.AdRotationInterval,
    };

    bool TryAuthorize(Call call, out Session session, out Reply refusal)
    {
        var token = call.BearerToken;
        lock (_gate)
        {
            if (token != "" && _tokens.TryGetValue(token, out session!))
            {
                refusal = null!;
                return true;
            }
        }
        session = null!;
        refusal = Reply.Fail(401, token == "" ? "Authorization: Bearer token is missing" : "unknown or replaced token");
        return false;
    }

    // The sessionId sent in a body, when given, must be the token's session.
    static bool TryReadBody(Call call, Session session, out JsonObject body, out Reply refusal)
    {
        refusal = null!;
        if (!TryParseObject(call.Body, out body))
            refusal = Reply.Fail(400, "body is not a JSON object");
        else if (Str(body, "sessionId") is var id && id != "" && id != session.Id)
            refusal = Reply.Fail(401, $"sessionId {id} is not the token's session");
        return refusal == null;
    }

    static bool TryCheckSessionQuery(Call call, Session session, out Reply refusal)
    {
        refusal = null!;
        if (call.Q("did") == "" || call.Q("sessionId") == "")
            refusal = Reply.Fail(400, "did and sessionId are required");
        else if (call.Q("sessionId") != session.Id)
            refusal = Reply.Fail(401, $"sessionId {call.Q("sessionId")} is not the token's session");
        return refusal == null;
    }

    static bool TryParseObject(string text, out JsonObject body)
    {
        JsonObject? parsed = null;
        try
        {
            parsed = JsonNode.Parse(text) as JsonObject;
        }
        catch (JsonException)
        {
        }
        body = parsed ?? new JsonObject();
        return parsed != null;
    }

    // A member as text: strings as they are, other values (true, 3) as JSON, absent as "".
    static string Str(JsonObject obj, string name) => obj[name] switch
    {
        null => "",
        JsonValue v when v.GetValueKind() == JsonValueKind.String => (string)v!,
        var other => other.ToJsonString(),
    };

    static string NewId(string prefix, int bytes) =>
        prefix + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(bytes));
}
