/*
 * Runs a Twitch device-code sign-in as a coroutine on a MonoBehaviour. BeginLogin stores the
 * client id and space-joined scopes. RunDeviceCodeFlow then requests a device code, reports it
 * through OnCodeReady and opens the verification page, and polls the token endpoint until it gets
 * a token, hits a terminal error or is cancelled. Results leave only through the OnTokenReceived
 * and OnError actions, each guarded so that a throwing subscriber is logged instead of breaking
 * the flow. _deviceCode and _pollIntervalSeconds are written by the request step and read by the
 * polling step, so the two steps must run in that order.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

public class TwitchDeviceCodePKCE : MonoBehaviour
{
    [Header("Debug")]
    public bool logInfo = false;
    public bool logErrors = true;

    // 侧信道：稳定向 UI/外部订阅
    public System.Action<DisplayCode> OnCodeReady;
    /// <summary>
    /// Raised at most once per flow, with the parsed token fields copied into a Tokens value.
    /// </summary>
    public System.Action<Tokens> OnTokenReceived;
    /// <summary>
    /// Receives every error text, whether or not logErrors also writes it to the console.
    /// </summary>
    public System.Action<string> OnError;

    // 运行时保存
    private string _clientId;
    private string _scopes;
    private string _deviceCode;
    /// <summary>
    /// Seconds between token polls. It starts from the server's interval, or 5 when that is missing
    /// or not positive, and grows by 5 on each slow_down reply.
    /// </summary>
    private float  _pollIntervalSeconds;
    /// <summary>
    /// Set by Cancel and cleared by BeginLogin; the flow checks it after the device-code step and
    /// before each poll.
    /// </summary>
    private bool   _cancelled;
    /// <summary>
    /// Handle of the running flow, so that a new login or Cancel can stop it; cleared when a token
    /// arrives.
    /// </summary>
    private Coroutine _flow; // 记录当前协程，方便中断

    const string DeviceCodeEndpoint = "https://id.twitch.tv/oauth2/device";
    const string TokenEndpoint = "https://id.twitch.tv/oauth2/token";
    /// <summary>
    /// Grant type sent with every token poll to mark the request as a device-code exchange.
    /// </summary>
    const string GrantTypeDevice = "urn:ietf:params:oauth:grant-type:device_code";

    // Twitch 响应结构
    [Serializable]
    private class DeviceCodeResponse
    {
        public string device_code;
        public string user_code;
        public string verification_uri;
        public string verification_uri_complete;
        public int    expires_in;
        public int    interval; // 建议轮询间隔（秒）
    }

    [Serializable]
    private class TokenResponse
    {
        public string access_token;
        public string refresh_token;
        public int    expires_in;
        public string[] scope;
        public string token_type;
    }

    [Serializable]
    private class ErrorResponse
    {
        public string error;
        public string error_description;
    }

    // 对外显示
    [Serializable]
    public struct DisplayCode
    {
        public string user_code;
        public string verification_uri;
        public string verification_uri_complete;
        public int    expires_in;
    }

    // 最终令牌
    [Serializable]
    public struct Tokens
    {
        public string access_token;
        public string refresh_token;
        public int    expires_in;
        public string[] scope;
        public string token_type;
    }

    /// <summary>
    /// Starts a fresh flow and first stops any earlier one, so two flows never poll at once through
    /// the shared fields. Scopes are joined with spaces, for example {"a","b"} becomes "a b". Null
    /// or empty scopes give an empty string, and then no scope field is sent.
    /// </summary>
    public void BeginLogin(string clientId, string[] scopes)
    {
        if (_flow != null)
        {
            StopCoroutine(_flow);
            _flow = null;
        }

        _cancelled = false;
        _clientId  = clientId;
        _scopes    = (scopes != null && scopes.Length > 0) ? string.Join(" ", scopes) : string.Empty;

        _flow = StartCoroutine(RunDeviceCodeFlow());
    }

    /// <summary>
    /// Stops the running flow and sets the cancelled flag without raising any event, so subscribers
    /// get neither a token nor an error.
    /// </summary>
    public void Cancel()
    {
        _cancelled = true;
        if (_flow != null)
        {
            StopCoroutine(_flow);
            _flow = null;
        }
    }

    /// <summary>
    /// Disabling the component cancels any flow in progress, so polling does not go on while the
    /// component is off.
    /// </summary>
    void OnDisable()
    {
        Cancel();
    }

    // ===== 主流程 =====
    private IEnumerator RunDeviceCodeFlow()
    {
        // 1) 申请设备码
        yield return RequestDeviceCode();
        // Stops here when cancelled or when no device code has been stored, skipping the polling
        // step.
        if (_cancelled || string.IsNullOrEmpty(_deviceCode)) yield break;

        // 2) 轮询令牌
        yield return PollForToken();
    }

    private IEnumerator RequestDeviceCode()
    {
        // Without a client id no request is sent; the error goes to OnError and the flow stops at
        // the check after this step.
        if (string.IsNullOrEmpty(_clientId))
        {
            EmitError("Missing client_id.");
            yield break;
        }

        var form = new WWWForm();
        form.AddField("client_id", _clientId);
        if (!string.IsNullOrEmpty(_scopes))
            form.AddField("scopes", _scopes);

        using (var req = UnityWebRequest.Post(DeviceCodeEndpoint, form))
        {
            yield return req.SendWebRequest();

            if (req.result != UnityWebRequest.Result.Success)
            {
                // Reports the HTTP status, the transport error and any response body together in
                // one message.
                EmitError($"Device code request failed: {req.responseCode} {req.error} {req.downloadHandler?.text}");
                yield break;
            }

            var raw = req.downloadHandler.text;
            DeviceCodeResponse obj;
            try { obj = JsonUtility.FromJson<DeviceCodeResponse>(raw); }
            catch (Exception e)
            {
                EmitError("Parse device code response failed: " + e.Message + ". Raw: " + raw);
                yield break;
            }

            // Both codes are required: the device code for polling and the user code for display.
            if (obj == null || string.IsNullOrEmpty(obj.device_code) || string.IsNullOrEmpty(obj.user_code))
            {
                EmitError("Invalid device code response. Raw: " + raw);
                yield break;
            }

            _deviceCode          = obj.device_code;
            // A missing, zero or negative interval falls back to 5 seconds; otherwise the server
            // value is kept, with 1 as the floor. For example, interval 0 gives 5 and interval 3
            // gives 3.
            _pollIntervalSeconds = Mathf.Max(1, obj.interval > 0 ? obj.interval : 5);

            var display = new DisplayCode
            {
                user_code = obj.user_code,
                verification_uri = obj.verification_uri,
                verification_uri_complete = obj.verification_uri_complete,
                expires_in = obj.expires_in
            };

            // Subscribers get the code before the browser opens, so the code can still be shown
            // when no page can be opened.
            SafeInvoke(OnCodeReady, display);

            // Prefers the complete verification URI, which under the device-grant standard already
            // carries the user code, and falls back to the plain page.
            var uri = !string.IsNullOrEmpty(obj.verification_uri_complete)
                ? obj.verification_uri_complete
                : obj.verification_uri;

            if (!string.IsNullOrEmpty(uri))
                Application.OpenURL(uri);

            if (logInfo) Debug.Log($"[TwitchPKCE] Device code ok. interval={_pollIntervalSeconds}s code={display.user_code} uri={uri}");
        }
    }

    /// <summary>
    /// Waits one interval before the first poll, then repeats the token request. Only
    /// authorization_pending and slow_down keep the loop going. Every other outcome ends it with
    /// exactly one event, and _cancelled ends it silently.
    /// </summary>
    private IEnumerator PollForToken()
    {
        yield return new WaitForSeconds(_pollIntervalSeconds);

        while (!_cancelled)
        {
            var form = new WWWForm();
            form.AddField("client_id", _clientId);
            form.AddField("device_code", _deviceCode);
            form.AddField("grant_type", GrantTypeDevice);

            using (var req = UnityWebRequest.Post(TokenEndpoint, form))
            {
                yield return req.SendWebRequest();

                // Read before the success check because error replies carry their JSON error code
                // in the body.
                var raw = req.downloadHandler.text;
                if (req.result == UnityWebRequest.Result.Success)
                {
                    TokenResponse obj;
                    try { obj = JsonUtility.FromJson<TokenResponse>(raw); }
                    catch (Exception e)
                    {
                        EmitError("Token parse failed: " + e.Message + ". Raw: " + raw);
                        yield break;
                    }

                    if (string.IsNullOrEmpty(obj.access_token))
                    {
                        EmitError("Token response missing access_token. Raw: " + raw);
                        yield break;
                    }

                    var tokens = new Tokens
                    {
                        access_token  = obj.access_token,
                        refresh_token = obj.refresh_token,
                        expires_in    = obj.expires_in,
                        scope         = obj.scope,
                        token_type    = obj.token_type
                    };

                    if (logInfo) Debug.Log("[TwitchPKCE] Token obtained.");
                    SafeInvoke(OnTokenReceived, tokens);
                    // Clearing the handle marks the flow as finished, so a later Cancel or
                    // BeginLogin has nothing to stop.
                    _flow = null;
                    yield break;
                }
                else
                {
                    ErrorResponse maybeErr = null;
                    // A body that is not JSON is ignored, which leaves the transport error text to
                    // decide the branch below.
                    try { maybeErr = JsonUtility.FromJson<ErrorResponse>(raw); } catch { }

                    // For example, a 400 reply whose body has error authorization_pending yields
                    // that code. An empty body falls back to req.error, which lands in the default
                    // case.
                    var errCode = maybeErr?.error ?? req.error;

                    switch (errCode)
                    {
                        case "authorization_pending":
                            if (logInfo) Debug.Log("[TwitchPKCE] authorization_pending…");
                            yield return new WaitForSeconds(_pollIntervalSeconds);
                            break;

                        case "slow_down":
                            // Each slow_down adds 5 seconds for the rest of this flow, for example
                            // 5s, then 10s, then 15s.
                            _pollIntervalSeconds += 5f;
                            if (logInfo) Debug.Log($"[TwitchPKCE] slow_down → interval now {_pollIntervalSeconds}s");
                            yield return new WaitForSeconds(_pollIntervalSeconds);
                            break;

                        case "access_denied":
                            EmitError("User denied access.");
                            yield break;

                        case "expired_token":
                            EmitError("Device code expired. Please start again.");
                            yield break;

                        // Unknown error codes end the flow instead of retrying.
                        default:
                            EmitError($"Token request failed: {req.responseCode} {errCode} {maybeErr?.error_description}");
                            yield break;
                    }
                }
            }
        }
    }

    // ===== 工具方法 =====
    private void EmitError(string msg)
    {
        // Errors go to the console as warnings, not errors, and always go to OnError.
        if (logErrors) Debug.LogWarning("[TwitchPKCE] " + msg);
        SafeInvoke(OnError, msg);
    }

    /// <summary>
    /// Invokes the subscribers and logs any exception they throw, so a failing handler cannot abort
    /// the coroutine that raised the event.
    /// </summary>
    private static void SafeInvoke<T>(Action<T> action, T arg)
    {
        try { action?.Invoke(arg); }
        catch (Exception e) { Debug.LogException(e); }
    }
}
