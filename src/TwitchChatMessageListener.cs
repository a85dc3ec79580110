/*
 * Listens for Twitch chat over an EventSub WebSocket and republishes each chat message through the
 * static OnChatMessage event as (chatter login, message text). Listening needs two things:
 * SetTwitchModeActive(true), and a token, client id and user id from the authorization manager.
 * OnAuthChanged and SetTwitchModeActive both lead to TryStart, which starts a single SocketLoop
 * coroutine. SocketLoop runs ConnectAndRunOnce repeatedly; each run opens the socket, waits for
 * session_welcome, registers a channel.chat.message subscription over HTTP with that session id,
 * then dispatches notifications until the socket ends. _ws and _cts are shared between the receive
 * loop and SafeCloseSocket, which tears both down.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.Networking;

public class TwitchChatMessageListener : MonoBehaviour
{
    [Header("Debug")]
    [Tooltip("Verbose logs for connection, subscription, and notifications.")]
    public bool logInfo = false;
    [Tooltip("Log warnings and errors.")]
    public bool logErrors = true;

    [Header("Reconnects")]
    [Min(1f)] public float retryBackoffSeconds = 5f;

    /// <summary>
    /// Static, so subscribers need no reference to a listener instance. Handlers run on the main
    /// thread inside the receive coroutine, and SafeInvoke logs an exception from a handler instead
    /// of letting it end the connection attempt.
    /// </summary>
    public static Action<string, string> OnChatMessage;

    // ---------------- internals ----------------
    TwitchAuthorizationManager _auth;
    /// <summary>
    /// Replaced on every connection attempt and set to null by SafeCloseSocket, so both are null
    /// between attempts.
    /// </summary>
    ClientWebSocket _ws;
    CancellationTokenSource _cts;
    Coroutine _socketLoop;
    /// <summary>
    /// Filled from session_welcome and needed for the subscription POST; StopListening clears it.
    /// </summary>
    string _sessionId;
    /// <summary>
    /// Gates everything: TryStart refuses to start, and SocketLoop exits, while this is false.
    /// </summary>
    bool _active;

    string _accessToken, _clientId, _userId;
    string _overrideWsUrl; // used when EventSub sends session_reconnect

    const string DefaultWsUrl = "wss://eventsub.wss.twitch.tv/ws";
    const string SubscriptionsUrl = "https://api.twitch.tv/helix/eventsub/subscriptions";

    public bool IsActive => _active;

    void Awake()
    {
        // Awake runs before OnEnable, so the subscription there sees this reference. If the
        // singleton or manager is missing, no credentials ever arrive and listening never starts.
        _auth = Singleton.Instance?.twitchAuthorizationManager;
    }

    void OnEnable()
    {
        if (_auth != null)
        {
            _auth.OnAuthChanged += OnAuthChanged;
            // Replayed once right away, so credentials that existed before subscribing are picked
            // up without waiting for a change.
            OnAuthChanged(_auth.CurrentStatus, _auth.CurrentScopes, _auth.CurrentDisplayName);
        }
    }

    void OnDisable()
    {
        if (_auth != null) _auth.OnAuthChanged -= OnAuthChanged;
        // _active is left as it was, so re-enabling the component restarts listening through the
        // OnAuthChanged replay in OnEnable.
        StopListening();
    }

    public void SetTwitchModeActive(bool on)
    {
        _active = on;
        if (on) TryStart();
        else StopListening();
    }

    /// <summary>
    /// Status and scopes are ignored, and credentials are re-read from the manager on every change.
    /// If any of them is empty, new starts are refused, but a loop that is already running is left
    /// untouched.
    /// </summary>
    void OnAuthChanged(TwitchSDK.Interop.AuthStatus? status, string[] scopes, string _)
    {
        _accessToken = _auth?.AccessToken;
        _clientId = _auth?.ClientId;
        _userId = _auth?.UserId;
        TryStart();
    }

    void TryStart()
    {
        if (!_active) { StopListening(); return; } // if not in Twitch mode, don't listen

        if (string.IsNullOrEmpty(_accessToken) || string.IsNullOrEmpty(_clientId) || string.IsNullOrEmpty(_userId))
        {
            if (logInfo) Debug.Log("[ChatMsg] Waiting for auth info (token/clientId/userId)...");
            return;
        }

        // The null check keeps at most one SocketLoop running. SocketLoop clears _socketLoop when
        // it ends by itself, and StopListening clears it when it stops the loop.
        if (_socketLoop == null)
            _socketLoop = StartCoroutine(SocketLoop());
    }

    void StopListening()
    {
        if (_socketLoop != null) { StopCoroutine(_socketLoop); _socketLoop = null; }
        SafeCloseSocket();
        // Clearing both means the next start connects fresh to the environment or default
        // endpoint.
        _sessionId = null;
        _overrideWsUrl = null;
    }

    IEnumerator SocketLoop()
    {
        while (_active)
        {
            // A reconnect URL from session_reconnect is used for exactly one attempt, then cleared
            // so later retries fall back to the default endpoint.
            // TWITCH_EVENTSUB_WS, when set, names the EventSub server in place of Twitch's (e.g. a stand-in on this machine).
            string url = string.IsNullOrEmpty(_overrideWsUrl) ? Environment.GetEnvironmentVariable("TWITCH_EVENTSUB_WS") ?? DefaultWsUrl : _overrideWsUrl;
            _overrideWsUrl = null;

            yield return ConnectAndRunOnce(url);

            // A stop requested during the attempt skips the wait. Otherwise every ended
            // connection, including one closed by session_reconnect, waits retryBackoffSeconds
            // before the next attempt.
            if (!_active) break;
            if (logInfo) Debug.Log($"[ChatMsg] Reconnect in {retryBackoffSeconds:0.##}s...");
            yield return new WaitForSeconds(retryBackoffSeconds);
        }
        // Reached only when _active turns false between attempts; a loop ended by StopCoroutine
        // never gets here.
        _socketLoop = null;
    }

    IEnumerator ConnectAndRunOnce(string wsUrl)
    {
        // A fresh token source and socket per attempt; SafeCloseSocket cancels this token, which
        // also aborts a pending ConnectAsync or ReceiveAsync.
        _cts = new CancellationTokenSource();
        _ws = new ClientWebSocket();

        try
        {
            var uri = new Uri(wsUrl);
            var connectTask = _ws.ConnectAsync(uri, _cts.Token);
            while (!connectTask.IsCompleted) yield return null;

            if (_ws.State != WebSocketState.Open)
            {
                if (logErrors) Debug.LogWarning("[ChatMsg] WebSocket failed to open.");
                SafeCloseSocket();
                yield break;
            }

            if (logInfo) Debug.Log("[ChatMsg] WS connected: " + wsUrl);

            // One 64 KiB buffer is reused for every read. A message longer than that arrives over
            // several reads, and each is appended to sb until EndOfMessage.
            var buffer = new ArraySegment<byte>(new byte[64 * 1024]);
            var sb = new StringBuilder();

            // receive loop
            while (_ws.State == WebSocketState.Open)
            {
                var readTask = _ws.ReceiveAsync(buffer, _cts.Token);
                while (!readTask.IsCompleted) yield return null;
                if (readTask.IsFaulted || readTask.IsCanceled)
                {
                    if (logErrors) Debug.LogWarning("[ChatMsg] WebSocket receive failed.");
                    break;
                }

                var res = readTask.Result;
                if (res.MessageType == WebSocketMessageType.Close)
                    break;

                sb.Append(Encoding.UTF8.GetString(buffer.Array, 0, res.Count));
                if (!res.EndOfMessage) continue;

                string msg = sb.ToString();
                // Resetting the length reuses the builder for the next message.
                sb.Length = 0;

                if (logInfo) Debug.Log("[ChatMsg] WS <= " + msg);

                // Only metadata.message_type is needed for routing, and each branch re-parses msg
                // into the model for its own payload. Messages without metadata, and types not
                // handled below, are ignored.
                var env = JsonUtility.FromJson<WsEnvelope>(msg);
                if (env?.metadata == null) continue;

                switch (env.metadata.message_type)
                {
                    case "session_welcome":
                        // The chat subscription must be created with this id, and its
                        // notifications then arrive on this socket.
                        _sessionId = env.payload?.session?.id;
                        if (logInfo) Debug.Log("[ChatMsg] session_welcome. session_id=" + _sessionId);
                        if (string.IsNullOrEmpty(_sessionId))
                        {
                            if (logErrors) Debug.LogWarning("[ChatMsg] No session id in welcome – cannot subscribe.");
                            // yield break still runs the finally block, so the socket closes and
                            // SocketLoop retries after the backoff.
                            yield break;
                        }
                        // Subscribe & list
                        yield return CreateChatMessageSubscription(_sessionId);
                        // Both HTTP calls run inside the receive coroutine, so no frames are read
                        // until they finish.
                        yield return GetAndLogCurrentSubscriptions();
                        break;

                    case "session_reconnect":
                        {
                            var reconnect = JsonUtility.FromJson<WsReconnect>(msg);
                            string next = reconnect?.payload?.session?.reconnect_url;
                            if (logInfo) Debug.Log("[ChatMsg] session_reconnect → " + next);
                            // SocketLoop uses this for the next attempt only. A message without a
                            // URL leaves next null, and the default endpoint is used.
                            _overrideWsUrl = next;
                            SafeCloseSocket();
                            yield break;
                        }

                    case "notification":
                        {
                            var notif = JsonUtility.FromJson<WsNotification>(msg);
                            string subType = notif?.payload?.subscription?.type;
                            if (logInfo) Debug.Log("[ChatMsg] NOTIFICATION type=" + subType);

                            if (subType == "channel.chat.message")
                            {
                                var ev = notif.payload.@event;
                                string chatter = ev?.chatter_user_login;
                                string text = ev?.message?.text;
                                if (logInfo) Debug.Log($"[ChatMsg] CHAT {chatter}: {text}");
                                // A message with no chatter login is dropped, while an empty text
                                // still raises the event.
                                if (!string.IsNullOrEmpty(chatter) && text != null)
                                    SafeInvoke(OnChatMessage, chatter, text);
                            }
                            break;
                        }
                }
            }
        }
        finally
        {
            // Runs when this attempt ends by leaving the loop or by yield break, and closes
            // whatever socket the attempt opened.
            SafeCloseSocket();
        }
    }

    /// <summary>
    /// Posts a channel.chat.message subscription bound to this WebSocket session. A failure is only
    /// logged, so the socket stays open but delivers no chat.
    /// </summary>
    IEnumerator CreateChatMessageSubscription(string sessionId)
    {
        if (string.IsNullOrEmpty(sessionId))
        {
            if (logErrors) Debug.LogWarning("[ChatMsg] CreateSub called with empty sessionId.");
            yield break;
        }
        // A subscription for a session whose socket has already gone would receive nothing, so the
        // POST is skipped.
        if (_ws == null || _ws.State != WebSocketState.Open)
        {
            if (logInfo) Debug.Log("[ChatMsg] Socket not open; skipping CreateSub.");
            yield break;
        }


        // Build JSON
        var bodyObj = new CreateSubBody
        {
            type = "channel.chat.message",
            version = "1",
            condition = new Condition { broadcaster_user_id = _userId, user_id = _userId },
            transport = new Transport { method = "websocket", session_id = sessionId }
        };
        // JsonUtility writes public fields by name, so the model field names are the JSON keys
        // that get sent.
        string json = JsonUtility.ToJson(bodyObj);
        var bytes = Encoding.UTF8.GetBytes(json);

        using (UnityWebRequest req = new UnityWebRequest(SubscriptionsUrl, "POST"))
        {
            req.uploadHandler = new UploadHandlerRaw(bytes);
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Client-Id", _clientId);
            req.SetRequestHeader("Authorization", "Bearer " + _accessToken);
            req.SetRequestHeader("Content-Type", "application/json");

            // Yields until the response arrives; the token and client id are those from the last
            // OnAuthChanged.
            yield return req.SendWebRequest();

            if (req.result != UnityWebRequest.Result.Success)
            {
                Debug.LogWarning($"[ChatMsg] Create sub failed: {req.responseCode} {req.error} {req.downloadHandler?.text}");
            }
            else if (logInfo)
            {
                Debug.Log($"[ChatMsg] Create sub OK: {req.responseCode} {req.downloadHandler?.text}");
            }
        }
    }

    /// <summary>
    /// For diagnostics only: lists the subscriptions these credentials can see, logs them when
    /// logInfo is on, and never affects the connection.
    /// </summary>
    IEnumerator GetAndLogCurrentSubscriptions()
    {
        using (UnityWebRequest req = UnityWebRequest.Get(SubscriptionsUrl))
        {
            req.SetRequestHeader("Client-Id", _clientId);
            req.SetRequestHeader("Authorization", "Bearer " + _accessToken);
            yield return req.SendWebRequest();

            bool ok = (req.result == UnityWebRequest.Result.Success);
            if (logInfo) Debug.Log($"[ChatMsg] SUB LIST {(ok ? "OK" : "FAIL")} {req.responseCode}\n{req.downloadHandler?.text}");
        }
    }

    void SafeCloseSocket()
    {
        // Cancelling first makes any pending connect or receive task complete, so the coroutine
        // polling it can move on.
        try { _cts?.Cancel(); } catch { }
        try
        {
            if (_ws != null && (_ws.State == WebSocketState.Open || _ws.State == WebSocketState.CloseReceived))
                _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None).Wait(50);
        }
        catch { }
        finally
        {
            // Clearing in finally leaves no socket behind even when the close throws, and it makes
            // a second call a no-op.
            _ws = null;
            _cts = null;
        }
    }

    /// <summary>
    /// A throwing subscriber is logged instead of escaping into the receive coroutine, where it
    /// would end the connection attempt.
    /// </summary>
    static void SafeInvoke(Action<string, string> a, string u, string t)
    {
        try { a?.Invoke(u, t); } catch (Exception e) { Debug.LogException(e); }
    }

    // ---------- JSON models ----------
    [Serializable] class WsEnvelope { public Meta metadata; public WelcomePayload payload; }
    [Serializable] class Meta { public string message_type; }
    [Serializable] class WelcomePayload { public Session session; }
    /// <summary>
    /// Shared by both message kinds: session_welcome fills id, and session_reconnect fills
    /// reconnect_url.
    /// </summary>
    [Serializable] class Session { public string id; public string reconnect_url; }

    [Serializable] class WsReconnect { public Meta metadata; public ReconnectPayload payload; }
    [Serializable] class ReconnectPayload { public Session session; }

    [Serializable] class WsNotification { public Meta metadata; public NotifPayload payload; }
    /// <summary>
    /// The @ lets the C# field use the keyword event, so JsonUtility maps it to the JSON key event.
    /// </summary>
    [Serializable] class NotifPayload { public Subscription subscription; public ChatEvent @event; }
    [Serializable] class Subscription { public string type; public string version; public string status; }
    [Serializable] class ChatEvent { public string broadcaster_user_login; public string chatter_user_login; public ChatMessage message; }
    [Serializable] class ChatMessage { public string text; }

    [Serializable]
    class CreateSubBody
    {
        public string type;
        public string version;
        public Condition condition;
        public Transport transport;
    }

    /// <summary>
    /// Both condition fields get the same user id, so the listener reads its own channel's chat as
    /// the authorizing user.
    /// </summary>
    [Serializable] class Condition { public string broadcaster_user_id; public string user_id; }
    [Serializable] class Transport { public string method; public string session_id; }
}
