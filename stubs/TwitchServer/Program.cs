// Stand-in for the Twitch servers the game's Twitch mode talks to (id.twitch.tv, api.twitch.tv and the EventSub
// WebSocket), so that the mode runs on this machine: an HttpListener on 127.0.0.1 that answers the endpoints the game
// calls from the requests it gets. It knows one streamer, the one named on its command line. Visiting a device code's
// verification address stands for the streamer entering the code; each line typed on standard input
// ("login message text") is a chat line from that viewer in the streamer's chat. Standard input closed ends it.
// Usage: TwitchServer <port> <user id> <login> [display name] [access token lifetime in seconds]
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

static class TwitchServer
{
    class Device { public string clientId, userCode; public string[] scopes; public DateTime expires; public bool approved; }
    class Token { public string clientId, refresh; public string[] scopes; public DateTime expires; }
    class Session { public string id; public WebSocket socket; }
    class Subscription { public string id, type, version, sessionId; public JsonElement condition; public DateTime created; }
    class Prediction
    {
        public string id, title, status = "ACTIVE", winner;
        public string[][] outcomes; // id, title
        public int window;
        public DateTime created;
        public DateTime? locked, ended;
    }

    static readonly object Gate = new object();
    static readonly Dictionary<string, Device> devices = new Dictionary<string, Device>();
    static readonly Dictionary<string, Token> tokens = new Dictionary<string, Token>();
    static readonly List<Session> sessions = new List<Session>();
    static readonly List<Subscription> subscriptions = new List<Subscription>();
    static readonly List<Prediction> predictions = new List<Prediction>();
    static readonly Dictionary<string, string> chatterIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    static readonly List<string> chatters = new List<string>();
    static string baseUrl, userId, login, displayName;
    static int tokenSeconds = 14400;

    static async Task Main(string[] args)
    {
        if (args.Length < 3)
        {
            Console.Error.WriteLine("usage: TwitchServer <port> <user id> <login> [display name] [access token lifetime in seconds]");
            Environment.Exit(2);
        }
        baseUrl = $"http://127.0.0.1:{int.Parse(args[0])}/";
        userId = args[1];
        login = args[2];
        displayName = args.Length > 3 ? args[3] : login;
        if (args.Length > 4) tokenSeconds = int.Parse(args[4]);
        Chatter(login);

        var listener = new HttpListener();
        listener.Prefixes.Add(baseUrl);
        listener.Start();
        Log($"listening on {baseUrl} for {displayName} ({login}, id {userId}); type chat lines as: login message");
        _ = Task.Run(ReadChat);
        _ = Task.Run(LockClosedPredictions);
        while (true)
        {
            var context = await listener.GetContextAsync();
            _ = Task.Run(() => Handle(context));
        }
    }

    static void Log(string line)
    {
        lock (Gate) Console.WriteLine(line);
    }

    static string NewId(int bytes = 16) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

    static string Chatter(string name)
    {
        if (!chatterIds.TryGetValue(name, out var id))
        {
            chatterIds[name] = id = name == login ? userId : (100000 + chatters.Count).ToString();
            chatters.Add(name.ToLowerInvariant());
        }
        return id;
    }

    static async Task Handle(HttpListenerContext context)
    {
        var request = context.Request;
        int status = 200;
        object reply;
        try
        {
            if (request.IsWebSocketRequest && request.Url.AbsolutePath == "/ws")
            {
                await ServeSocket(context);
                return;
            }
            string body = new System.IO.StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            JsonElement json = default;
            var form = HttpUtility.ParseQueryString("");
            if ((request.ContentType ?? "").StartsWith("application/json")) json = JsonDocument.Parse(body).RootElement;
            else form = HttpUtility.ParseQueryString(body);
            string Field(string name) => json.ValueKind == JsonValueKind.Object
                ? (json.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null)
                : form[name];

            lock (Gate) { (status, reply) = Answer(request, Field, json); }
        }
        catch (Exception e) when (e is JsonException || e is FormatException || e is InvalidOperationException || e is KeyNotFoundException)
        {
            (status, reply) = Error(400, "Bad Request", e.Message);
        }
        var response = context.Response;
        response.StatusCode = status;
        byte[] bytes;
        if (reply is string page)
        {
            response.ContentType = "text/plain; charset=utf-8";
            bytes = Encoding.UTF8.GetBytes(page);
        }
        else
        {
            response.ContentType = "application/json";
            bytes = JsonSerializer.SerializeToUtf8Bytes(reply);
        }
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
        response.Close();
    }

    static (int, object) Error(int status, string error, string message) => (status, new { error, status, message });

    static (int, object) Answer(HttpListenerRequest request, Func<string, string> field, JsonElement json)
    {
        string route = request.HttpMethod + " " + request.Url.AbsolutePath;
        var query = request.QueryString;
        switch (route)
        {
            case "POST /oauth2/device":
                {
                    if (string.IsNullOrEmpty(field("client_id"))) return Error(400, "invalid_client", "missing client_id");
                    string code = NewId(20), userCode = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ", 8);
                    devices[code] = new Device
                    {
                        clientId = field("client_id"), userCode = userCode, expires = DateTime.UtcNow.AddMinutes(30),
                        scopes = (field("scopes") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    };
                    string uri = baseUrl + "activate?device-code=" + userCode;
                    Console.WriteLine($"device code {userCode} for client {field("client_id")}: open {uri}");
                    return (200, new { device_code = code, user_code = userCode, verification_uri = uri, expires_in = 1800, interval = 5 });
                }
            case "GET /activate":
                {
                    var device = devices.Values.FirstOrDefault(d => d.userCode == query["device-code"] && d.expires > DateTime.UtcNow);
                    if (device == null) return (404, "No such code, or it has expired.");
                    // Opening the address approves the device code at once, with no sign-in or
                    // consent step. On Twitch, the streamer signs in and authorizes the client on
                    // the activation page before polling can return a token.
                    device.approved = true;
                    Console.WriteLine($"device code {device.userCode} activated for {login}");
                    return (200, $"Device activated: the game may now act as {displayName}.");
                }
            case "POST /oauth2/token":
                return GrantToken(field);
            case "GET /oauth2/validate":
                {
                    var token = Bearer(request);
                    if (token == null) return Error(401, "Unauthorized", "invalid access token");
                    return (200, new { client_id = token.clientId, login, user_id = userId, scopes = token.scopes,
                        expires_in = (int)(token.expires - DateTime.UtcNow).TotalSeconds });
                }
        }

        if (!route.Contains(" /helix/")) return Error(404, "Not Found", "no such endpoint: " + route);
        var caller = Bearer(request);
        if (caller == null) return Error(401, "Unauthorized", "invalid OAuth token");
        if (request.Headers["Client-Id"] != caller.clientId) return Error(401, "Unauthorized", "Client-Id header does not match the token");
        string Missing(string scope) => caller.scopes.Contains(scope) ? null : "Missing scope: " + scope;
        string broadcaster = query["broadcaster_id"] ?? field("broadcaster_id");
        if (broadcaster != null && broadcaster != userId) return Error(403, "Forbidden", "the token's user is not broadcaster " + broadcaster);

        switch (route)
        {
            case "GET /helix/users":
                return (200, new { data = new[] { new { id = userId, login, display_name = displayName } } });
            case "GET /helix/chat/chatters":
                {
                    if (Missing("moderator:read:chatters") is string why) return Error(401, "Unauthorized", why);
                    if (broadcaster == null || query["moderator_id"] != userId) return Error(400, "Bad Request", "broadcaster_id and moderator_id must name the token's user");
                    int first = Math.Clamp(int.TryParse(query["first"], out int f) ? f : 100, 1, 1000);
                    int after = int.TryParse(query["after"], out int a) ? a : 0;
                    var page = chatters.Skip(after).Take(first).Select(c => new { user_id = Chatter(c), user_login = c, user_name = c }).ToArray();
                    // The cursor here is a plain offset into chatters, such as "100" after a first
                    // page of 100. Twitch gives an opaque string instead, so a client should only
                    // pass it back as "after" unchanged.
                    string cursor = after + page.Length < chatters.Count ? (after + page.Length).ToString() : null;
                    return (200, new { data = page, pagination = new { cursor }, total = chatters.Count });
                }
            case "POST /helix/eventsub/subscriptions":
                {
                    var transport = json.GetProperty("transport");
                    string sessionId = transport.GetProperty("session_id").GetString();
                    if (transport.GetProperty("method").GetString() != "websocket" || !sessions.Any(s => s.id == sessionId))
                        return Error(400, "Bad Request", "transport must name a connected websocket session");
                    // Only channel.chat.message subscriptions are accepted, and no scope is
                    // checked for them. Twitch accepts many other types and requires the
                    // user:read:chat scope on the token for this one.
                    if (field("type") != "channel.chat.message") return Error(400, "Bad Request", "unsupported subscription type " + field("type"));
                    var condition = json.GetProperty("condition");
                    if (condition.GetProperty("broadcaster_user_id").GetString() != userId || condition.GetProperty("user_id").GetString() != userId)
                        return Error(403, "Forbidden", "the condition must name the token's user");
                    var sub = new Subscription { id = NewId(), type = field("type"), version = field("version"), sessionId = sessionId, condition = condition.Clone(), created = DateTime.UtcNow };
                    subscriptions.Add(sub);
                    Console.WriteLine($"subscribed {sub.type} for session {sessionId}");
                    return (202, new { data = new[] { Json(sub) }, total = subscriptions.Count, total_cost = 0, max_total_cost = 10 });
                }
            case "GET /helix/eventsub/subscriptions":
                return (200, new { data = subscriptions.Select(Json).ToArray(), total = subscriptions.Count, total_cost = 0, max_total_cost = 10 });
            case "POST /helix/predictions":
                {
                    if (Missing("channel:manage:predictions") is string why) return Error(401, "Unauthorized", why);
                    var outcomes = json.GetProperty("outcomes").EnumerateArray().Select(o => o.GetProperty("title").GetString()).ToArray();
                    int window = json.GetProperty("prediction_window").GetInt32();
                    // A missing broadcaster_id passes here, because the broadcaster check above
                    // only runs when one is given. Twitch requires broadcaster_id in the body of
                    // this request.
                    if (string.IsNullOrWhiteSpace(field("title")) || outcomes.Length < 2 || outcomes.Length > 10 || outcomes.Any(string.IsNullOrWhiteSpace) || window < 1 || window > 1800)
                        return Error(400, "Bad Request", "a prediction needs a title, 2 to 10 named outcomes and a window of 1 to 1800 seconds");
                    if (predictions.Any(p => p.status == "ACTIVE" || p.status == "LOCKED"))
                        return Error(400, "Bad Request", "prediction is already active");
                    var made = new Prediction
                    {
                        id = NewId(), title = field("title"), window = window, created = DateTime.UtcNow,
                        outcomes = outcomes.Select(t => new[] { NewId(), t }).ToArray()
                    };
                    predictions.Insert(0, made);
                    Console.WriteLine($"prediction {made.id} ACTIVE: {made.title} ({string.Join(" / ", outcomes)}), locks in {window} s");
                    return (200, new { data = new[] { Json(made) } });
                }
            case "GET /helix/predictions":
                {
                    // No scope is checked for reading predictions. Twitch requires
                    // channel:read:predictions or channel:manage:predictions for this endpoint.
                    var ids = query.GetValues("id");
                    int first = Math.Clamp(int.TryParse(query["first"], out int f) ? f : 20, 1, 25);
                    var listed = predictions.Where(p => ids == null || ids.Contains(p.id)).Take(first).Select(Json).ToArray();
                    return (200, new { data = listed, pagination = new { } });
                }
            case "PATCH /helix/predictions":
                {
                    if (Missing("channel:manage:predictions") is string why) return Error(401, "Unauthorized", why);
                    var p = predictions.FirstOrDefault(x => x.id == field("id"));
                    if (p == null) return Error(404, "Not Found", "no prediction " + field("id"));
                    string to = field("status"), winner = field("winning_outcome_id");
                    bool open = p.status == "ACTIVE" || p.status == "LOCKED";
                    if (to == "LOCKED" && p.status == "ACTIVE") Lock(p);
                    else if (to == "CANCELED" && open) End(p, "CANCELED", null);
                    else if (to == "RESOLVED" && open && p.outcomes.Any(o => o[0] == winner)) End(p, "RESOLVED", winner);
                    else return Error(400, "Bad Request", $"a {p.status} prediction can't become {to}" + (to == "RESOLVED" ? " with outcome " + winner : ""));
                    return (200, new { data = new[] { Json(p) } });
                }
        }
        return Error(404, "Not Found", "no such endpoint: " + route);
    }

    static (int, object) GrantToken(Func<string, string> field)
    {
        string[] scopes;
        string clientId = field("client_id");
        switch (field("grant_type"))
        {
            case "urn:ietf:params:oauth:grant-type:device_code":
                {
                    if (!devices.TryGetValue(field("device_code") ?? "", out var device) || device.clientId != clientId)
                        return Error(400, "invalid_device_code", "unknown device code for this client");
                    if (device.expires <= DateTime.UtcNow)
                    {
                        devices.Remove(field("device_code"));
                        return Error(400, "expired_token", "the device code has expired");
                    }
                    if (!device.approved)
                    {
                        Console.WriteLine($"device code {device.userCode} polled: not entered yet");
                        return Error(400, "authorization_pending", "the code has not been entered yet");
                    }
                    devices.Remove(field("device_code"));
                    scopes = device.scopes;
                    break;
                }
            case "refresh_token":
                {
                    var old = tokens.FirstOrDefault(t => t.Value.refresh == field("refresh_token") && t.Value.clientId == clientId);
                    if (old.Value == null) return Error(400, "invalid_grant", "unknown refresh token for this client");
                    tokens.Remove(old.Key);
                    scopes = old.Value.scopes;
                    break;
                }
            default:
                return Error(400, "unsupported_grant_type", "unsupported grant_type " + field("grant_type"));
        }
        string access = NewId(15);
        var token = tokens[access] = new Token { clientId = clientId, scopes = scopes, refresh = NewId(25), expires = DateTime.UtcNow.AddSeconds(tokenSeconds) };
        Console.WriteLine($"access token issued to client {clientId} for {login} ({field("grant_type")}), scopes: {string.Join(" ", scopes)}");
        return (200, new { access_token = access, refresh_token = token.refresh, expires_in = tokenSeconds, scope = scopes, token_type = "bearer" });
    }

    /// <summary>The live token the request's Authorization header carries ("Bearer x" or "OAuth x"), or null.</summary>
    static Token Bearer(HttpListenerRequest request)
    {
        // Any word before the first space is taken as the scheme, so "Bearer x", "OAuth x" and
        // "Foo x" all work on every endpoint. Twitch's Helix endpoints take only Bearer.
        string header = request.Headers["Authorization"] ?? "";
        int space = header.IndexOf(' ');
        string access = space > 0 ? header[(space + 1)..].Trim() : "";
        return tokens.TryGetValue(access, out var token) && token.expires > DateTime.UtcNow ? token : null;
    }

    static object Json(Subscription s) => new
    {
        s.id, status = "enabled", s.type, s.version, cost = 0, s.condition,
        transport = new { method = "websocket", session_id = s.sessionId }, created_at = s.created.ToString("o")
    };

    /// <summary>
    /// Every outcome always reports 0 users and 0 channel points, and the top_predictors and color
    /// fields are left out. Twitch fills these from viewers' real votes.
    /// </summary>
    static object Json(Prediction p) => new
    {
        p.id, broadcaster_id = userId, broadcaster_login = login, broadcaster_name = displayName, p.title,
        winning_outcome_id = p.winner, prediction_window = p.window, p.status,
        outcomes = p.outcomes.Select(o => new { id = o[0], title = o[1], users = 0, channel_points = 0 }).ToArray(),
        created_at = p.created.ToString("o"), locked_at = p.locked?.ToString("o"), ended_at = p.ended?.ToString("o")
    };

    static void Lock(Prediction p)
    {
        p.status = "LOCKED";
        p.locked = DateTime.UtcNow;
        Console.WriteLine($"prediction {p.id} LOCKED");
    }

    static void End(Prediction p, string status, string winner)
    {
        p.status = status;
        p.winner = winner;
        p.ended = DateTime.UtcNow;
        Console.WriteLine($"prediction {p.id} {status}" + (winner == null ? "" : ": " + p.outcomes.First(o => o[0] == winner)[1] + " wins"));
    }

    /// <summary>A prediction stops taking votes once its window has passed.</summary>
    static async Task LockClosedPredictions()
    {
        while (true)
        {
            await Task.Delay(200);
            lock (Gate)
                foreach (var p in predictions.Where(p => p.status == "ACTIVE" && p.created.AddSeconds(p.window) <= DateTime.UtcNow))
                    Lock(p);
        }
    }

    static object Metadata(string type) => new { message_id = NewId(), message_type = type, message_timestamp = DateTime.UtcNow.ToString("o") };

    static Task Send(WebSocket socket, object message)
        => socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, CancellationToken.None);

    /// <summary>An EventSub session: the welcome with its id, then notifications until the client closes it.</summary>
    static async Task ServeSocket(HttpListenerContext context)
    {
        var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
        var session = new Session { id = NewId(), socket = socket };
        lock (Gate) sessions.Add(session); // before the welcome, which lets the client subscribe with its id
        // The welcome announces a 10-second keepalive timeout, but this stub never sends
        // session_keepalive messages. Twitch sends them whenever a session is quiet. A client that
        // enforces the timeout will treat a stretch of no chat lines as a lost connection. Twitch
        // also closes a session that gets no subscription soon after its welcome, which this stub
        // never does.
        await Send(socket, new
        {
            metadata = Metadata("session_welcome"),
            payload = new { session = new { session.id, status = "connected", connected_at = DateTime.UtcNow.ToString("o"), keepalive_timeout_seconds = 10, reconnect_url = (string)null } }
        });
        Log("session " + session.id + " connected");
        try
        {
            var buffer = new byte[4096];
            while (socket.State == WebSocketState.Open)
                if ((await socket.ReceiveAsync(buffer, CancellationToken.None)).MessageType == WebSocketMessageType.Close)
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
        }
        catch (WebSocketException) { }
        lock (Gate)
        {
            sessions.Remove(session);
            subscriptions.RemoveAll(s => s.sessionId == session.id);
            Console.WriteLine("session " + session.id + " closed");
        }
    }

    /// <summary>Each line typed is a chat line: the viewer joins the chatters and every chat subscription hears it.</summary>
    static async Task ReadChat()
    {
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string[] parts = line.Trim().Split(' ', 2, StringSplitOptions.TrimEntries);
            if (parts.Length < 2 || parts[1].Length == 0) continue;
            List<(WebSocket, object)> sends;
            lock (Gate)
            {
                string chatterId = Chatter(parts[0]);
                sends = subscriptions.Where(s => s.type == "channel.chat.message").Select(s => (sessions.First(x => x.id == s.sessionId).socket, (object)new
                {
                    metadata = Metadata("notification"),
                    payload = new
                    {
                        subscription = Json(s),
                        @event = new
                        {
                            broadcaster_user_id = userId, broadcaster_user_login = login, broadcaster_user_name = displayName,
                            chatter_user_id = chatterId, chatter_user_login = parts[0].ToLowerInvariant(), chatter_user_name = parts[0],
                            message_id = NewId(), message = new { text = parts[1], fragments = new[] { new { type = "text", text = parts[1] } } }
                        }
                    }
                })).ToList();
                Console.WriteLine($"chat {parts[0]}: {parts[1]} (to {sends.Count} subscription(s))");
            }
            foreach (var (socket, message) in sends)
                try { await Send(socket, message); } catch (WebSocketException) { }
        }
        Environment.Exit(0);
    }
}
