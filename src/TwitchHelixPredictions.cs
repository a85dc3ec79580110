/*
 * Drives Twitch Helix prediction calls as Unity coroutines that report through callbacks instead
 * of return values. CreateAutoClear opens a two-outcome prediction by trying Create first. When
 * the failure looks like an already-running prediction, it lists ACTIVE and LOCKED ones through
 * GetActivePredictions, cancels each through Resolve with status CANCELED, and tries Create once
 * more. Every request sends the client id and a bearer token as headers. Failures come back as
 * strings that begin with the HTTP code, which GuessHttpCodeFromErrorString reads back out. Nested
 * calls run by yielding their IEnumerator, so each step finishes before the next begins.
 */
using System;
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

public class TwitchHelixPredictions : MonoBehaviour
{
    const string CreateUrl = "https://api.twitch.tv/helix/predictions";
    /// <summary>
    /// Creating, listing and updating predictions share one endpoint and differ only by HTTP
    /// method.
    /// </summary>
    const string PatchUrl = "https://api.twitch.tv/helix/predictions";

    // ==== 创建预测 ====
    // title: 市场/预测标题
    // underTitle / overTitle: 两个 outcome 的显示名
    // windowSeconds: 投票进行的时间（秒），最少 5 秒。
    private IEnumerator Create(
        string clientId, string accessToken, string broadcasterId,
        string title, string underTitle, string overTitle,
        int windowSeconds,
        Action<bool /*ok*/, string /*predId*/, string /*underId*/, string /*overId*/, string /*err*/> done
    )
    {
        // Reports through done exactly once on every path. On success it passes the prediction id
        // and the ids of the first and second outcomes.
        if (string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(accessToken) || string.IsNullOrEmpty(broadcasterId))
        { done?.Invoke(false, null, null, null, "Missing clientId/token/broadcasterId"); yield break; }

        // The window is raised to at least 5 seconds, for example 3 becomes 5. The request always
        // has exactly two outcomes, under first and over second.
        var body = new CreateRequest
        {
            broadcaster_id = broadcasterId,
            title = title,
            prediction_window = Mathf.Max(5, windowSeconds),
            outcomes = new[] {
                new CreateRequest.Outcome { title = underTitle },
                new CreateRequest.Outcome { title = overTitle }
            }
        };
        // JsonUtility writes public fields by name, so the request field names must match the
        // Helix JSON keys.
        string json = JsonUtility.ToJson(body);
        var rawData = System.Text.Encoding.UTF8.GetBytes(json);

        using (var req = new UnityWebRequest(CreateUrl, "POST"))
        {
            req.uploadHandler   = new UploadHandlerRaw(rawData);
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Client-Id", clientId);
            req.SetRequestHeader("Authorization", "Bearer " + accessToken);
            req.SetRequestHeader("Content-Type", "application/json");

            yield return req.SendWebRequest();

            long http = req.responseCode;
            if (req.result != UnityWebRequest.Result.Success)
            {
                // This error string starts with the HTTP code, which CreateAutoClear relies on to
                // classify the failure.
                done?.Invoke(false, null, null, null, $"{http} {req.error} {req.downloadHandler?.text}");
                yield break;
            }

            PredictionRoot root = null;
            // An unparseable body leaves root null and falls into the parse error below.
            try { root = JsonUtility.FromJson<PredictionRoot>(req.downloadHandler.text); } catch { }

            var pred = (root != null && root.data != null && root.data.Length > 0) ? root.data[0] : null;
            if (pred == null || pred.outcomes == null || pred.outcomes.Length < 2)
            {
                done?.Invoke(false, null, null, null, "Parse error / no outcomes");
                yield break;
            }

            // Index 0 is taken as under and index 1 as over, matching the order in which the
            // titles were sent.
            string underId = pred.outcomes[0].id;
            string overId = pred.outcomes[1].id;

            done?.Invoke(true, pred.id, underId, overId, null);
        }
    }
    
    /// <summary>
    /// 先创建关键词市场；若命中“已有 ACTIVE 市场无法再创建”的错误，则自动取消所有现有 ACTIVE/LOCKED 市场后重试一次。
    /// </summary>
    public IEnumerator CreateAutoClear(
        string clientId, string accessToken, string broadcasterId,
        string title, string underTitle, string overTitle,
        int windowSeconds,
        Action<bool, string, string, string, string> done
    )
    {
        // 1) 先尝试创建
        bool firstOk = false;
        // These locals are captured by the callback, because an IEnumerator cannot return values;
        // they are read after the yield completes.
        string firstPredId = null, firstUnderId = null, firstOverId = null, firstErr = null;

        yield return Create(clientId, accessToken, broadcasterId, title, underTitle, overTitle, windowSeconds,
            (ok, predId, underId, overId, err) =>
            {
                firstOk      = ok;
                firstPredId  = predId;
                firstUnderId = underId;
                firstOverId  = overId;
                firstErr     = err;
            });

        if (firstOk)
        {
            done?.Invoke(true, firstPredId, firstUnderId, firstOverId, null);
            yield break;
        }

        // 2) 非“已有进行中市场”错误，直接结束并回传错误
        if (!IsAlreadyActiveError(GuessHttpCodeFromErrorString(firstErr), firstErr))
        {
            // The failure is classified by reparsing the code from the error text. "409 ..."
            // always counts as already active, "400 ..." counts only with matching wording, and
            // text without three digits gives code 0, which never matches.
            done?.Invoke(false, null, null, null, firstErr ?? "Create failed");
            yield break;
        }

        // 3) 命中“已有 ACTIVE 市场”的错误 —— 取消所有现有市场（ACTIVE/LOCKED）
        bool cleared = false;
        string clearErr = null;
        // Cancels every ACTIVE or LOCKED prediction for the broadcaster, not only ones this
        // component created.
        yield return CancelActivePredictions(clientId, accessToken, broadcasterId, (ok, e) => { cleared = ok; clearErr = e; });
        // Fails only when listing fails; individual cancel failures are just logged and still
        // count as cleared.
        if (!cleared)
        {
            done?.Invoke(false, null, null, null, clearErr ?? "Failed to cancel active predictions");
            yield break;
        }

        // 4) 重试一次创建
        bool retryOk = false;
        string retryPredId = null, retryUnderId = null, retryOverId = null, retryErr = null;

        yield return Create(clientId, accessToken, broadcasterId, title, underTitle, overTitle, windowSeconds,
            (ok, predId, underId, overId, err) =>
            {
                retryOk      = ok;
                retryPredId  = predId;
                retryUnderId = underId;
                retryOverId  = overId;
                retryErr     = err;
            });

        // The retry result is passed on as it is, with no further clearing, so a second conflict
        // ends as an error.
        done?.Invoke(retryOk, retryPredId, retryUnderId, retryOverId, retryErr);
    }

    // ==== 结果判定 LOCKED > RESOLVED ====
    public IEnumerator Resolve(
        string clientId, string accessToken, string broadcasterId,
        string predictionId, string newStatus /* LOCKED / RESOLVED / CANCELED */,
        string winningOutcomeId /* status=RESOLVED 时必填 */,
        Action<bool, string> done
    )
    {
        // Reports through done exactly once. Success carries a null message, and failure carries a
        // string that starts with the HTTP code.
        if (string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(accessToken))
        { done?.Invoke(false, "Missing clientId/token"); yield break; }
        if (string.IsNullOrEmpty(broadcasterId) || string.IsNullOrEmpty(predictionId) || string.IsNullOrEmpty(newStatus))
        { done?.Invoke(false, "Missing broadcasterId/predictionId/status"); yield break; }

        string json;
        // The match ignores case, so "resolved" also takes this path, but the status is sent
        // exactly as given.
        if (string.Equals(newStatus, "RESOLVED", StringComparison.OrdinalIgnoreCase))
        {
            if (string.IsNullOrEmpty(winningOutcomeId))
            { done?.Invoke(false, "Missing winning_outcome_id for RESOLVED"); yield break; }
            json = JsonUtility.ToJson(new PatchResolveRequest { broadcaster_id = broadcasterId, id = predictionId, status = newStatus, winning_outcome_id = winningOutcomeId });
        }
        else
        {
            // A separate request type leaves winning_outcome_id out of the body for every status
            // other than RESOLVED.
            json = JsonUtility.ToJson(new PatchRequest { broadcaster_id = broadcasterId, id = predictionId, status = newStatus });
        }
        var rawData = System.Text.Encoding.UTF8.GetBytes(json);

        using (var req = new UnityWebRequest(PatchUrl, "PATCH")) // Twitch 这里是 PATCH
        {
            req.uploadHandler   = new UploadHandlerRaw(rawData);
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Client-Id", clientId);
            req.SetRequestHeader("Authorization", "Bearer " + accessToken);
            req.SetRequestHeader("Content-Type", "application/json");

            yield return req.SendWebRequest();
            long http = req.responseCode;
            if (req.result != UnityWebRequest.Result.Success)
            {
                done?.Invoke(false, $"{http} {req.error} {req.downloadHandler?.text}");
                yield break;
            }
            // Any successful response counts, and the response body is not read.
            done?.Invoke(true, null);
        }
    }

    // ==== 查询当前活动预测（用于取消逻辑）====
    // 说明：broadcaster_id 必填 + 可选 first（1~20）。我们只取 ACTIVE/LOCKED 的项。
    public IEnumerator GetActivePredictions(
        string clientId, string accessToken, string broadcasterId,
        Action<bool /*ok*/, Prediction[] /*items*/, string /*err*/> done,
        int first = 20)
    {
        // Reports through done once. On success the items hold only the ACTIVE or LOCKED
        // predictions from the single page fetched, possibly none.
        if (string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(accessToken) || string.IsNullOrEmpty(broadcasterId))
        { done?.Invoke(false, null, "Missing clientId/token/broadcasterId"); yield break; }

        // first is clamped to 1..20, for example 50 becomes 20 and 0 becomes 1.
        string url = $"{PatchUrl}?broadcaster_id={broadcasterId}&first={Mathf.Clamp(first, 1, 20)}";

        using (var req = UnityWebRequest.Get(url))
        {
            req.SetRequestHeader("Client-Id", clientId);
            req.SetRequestHeader("Authorization", "Bearer " + accessToken);

            yield return req.SendWebRequest();

            if (req.result != UnityWebRequest.Result.Success)
            {
                done?.Invoke(false, null, $"{req.responseCode} {req.error} {req.downloadHandler?.text}");
                yield break;
            }

            PredictionRoot root = null;
            // A body that fails to parse is treated as an empty list, so the call still reports
            // success.
            try { root = JsonUtility.FromJson<PredictionRoot>(req.downloadHandler.text); } catch { }

            // The status comparison is exact and case-sensitive; a null data array yields an empty
            // result.
            var items = (root?.data ?? Array.Empty<Prediction>())
                .Where(p => p != null && (p.status == "ACTIVE" || p.status == "LOCKED"))
                .ToArray();

            done?.Invoke(true, items, null);
        }
    }
    
    /// <summary>
    /// 查询 ACTIVE/LOCKED 的预测（一次最多 first 个）；逐个调用 Resolve(status=CANCELED)。
    /// 结束前等待 settleDelaySeconds（实时秒）。
    /// </summary>
    public IEnumerator CancelActivePredictions(
        string clientId, string accessToken, string broadcasterId,
        Action<bool, string> done = null, int first = 20, float settleDelaySeconds = 0.25f)
    {
        // These locals are set by the list callback and read after the yield.
        bool listed = false;
        Prediction[] actives = null;
        string listErr = null;

        // 先列一遍
        yield return GetActivePredictions(clientId, accessToken, broadcasterId,
            (ok, arr, e) => { listed = ok; actives = arr; listErr = e; }, first);

        if (!listed)
        {
            done?.Invoke(false, listErr ?? "Failed to list predictions");
            yield break;
        }

        // 如果没有活动预测，直接返回成功
        if (actives == null || actives.Length == 0)
        {
            // The settle delay uses real time, so it still elapses when Time.timeScale is zero.
            if (settleDelaySeconds > 0f)
                yield return new WaitForSecondsRealtime(settleDelaySeconds);
            done?.Invoke(true, null);
            yield break;
        }

        // 对每个活动预测发起 CANCELED
        foreach (var p in actives)
        {
            bool canceled = false;
            string err = null;

            // Cancels one prediction at a time, in list order, with no winning outcome.
            yield return Resolve(clientId, accessToken, broadcasterId, p.id, "CANCELED", null,
                (ok, e) => { canceled = ok; err = e; });

            // 即使某个取消失败，也继续尝试其他。
            if (!canceled && !string.IsNullOrEmpty(err))
            {
                // Failures reported without any error text are skipped silently.
                Debug.LogWarning($"[TwitchPredictions] Cancel existing prediction failed: {err}");
            }
            yield return null; // 抹平帧，顺序执行
        }

        if (settleDelaySeconds > 0f)
            yield return new WaitForSecondsRealtime(settleDelaySeconds);

        // Reports success whenever listing succeeded, even if every cancel failed.
        done?.Invoke(true, null);
    }

    // 简单判断错误是否属于“已有活动预测”的语义
    private static bool IsAlreadyActiveError(long httpCode, string errorBody)
    {
        // Helix 通常 400/409；不同情况会带 message。这里做较宽松的匹配。
        if (httpCode == 409) return true;                // 常见于并发/已存在进行中的资源
        // For example, code 400 with a body containing "Prediction is already active" matches
        // after lowercasing. A 400 without such wording, or any other code such as 500, returns
        // false.
        if (httpCode == 400 && !string.IsNullOrEmpty(errorBody))
        {
            var body = errorBody.ToLowerInvariant();
            if (body.Contains("prediction is already") && body.Contains("active")) return true;
            if (body.Contains("already active") && body.Contains("prediction"))  return true;
        }
        return false;
    }

    // 从 err 字符串里猜一个 http code（取第一个连续三位数字）
    private static long GuessHttpCodeFromErrorString(string err)
    {
        // Scans left to right for the first three consecutive digits, so "409 Conflict" gives 409.
        // Null, empty or text with no such run gives 0. A longer number yields only its first
        // three digits, so "4001" gives 400.
        if (string.IsNullOrEmpty(err)) return 0;
        // 形如 "400 Bad Request" / "409 Conflict ..."
        for (int i = 0; i + 2 < err.Length; i++)
        {
            if (char.IsDigit(err[i]) && char.IsDigit(err[i + 1]) && char.IsDigit(err[i + 2])
                && long.TryParse(err.Substring(i, 3), out var code))
                return code;
        }
        return 0;
    }

    // ==== JSON 结构 ====
    [Serializable] public class CreateRequest
    {
        /// <summary>
        /// Field names match the JSON keys that JsonUtility writes into the create request.
        /// </summary>
        public string broadcaster_id;
        public string title;
        public Outcome[] outcomes;
        public int prediction_window;
        [Serializable] public class Outcome { public string title; }
    }
    [Serializable] private class PatchRequest
    {
        public string broadcaster_id;
        public string id;
        public string status;
    }
    /// <summary>
    /// Used only for RESOLVED, where the winning outcome id is required.
    /// </summary>
    [Serializable] private class PatchResolveRequest
    {
        public string broadcaster_id;
        public string id;
        public string status;
        public string winning_outcome_id;
    }
    /// <summary>
    /// Helix wraps results in a data array. Create reads only its first element, while
    /// GetActivePredictions filters all of them.
    /// </summary>
    [Serializable] public class PredictionRoot { public Prediction[] data; }
    [Serializable] public class Prediction
    {
        public string id;
        public string broadcaster_id;
        public string title;
        public string status; // ACTIVE/LOCKED/RESOLVED/CANCELED
        public Outcome[] outcomes;
        public string winning_outcome_id;
        [Serializable] public class Outcome { public string id; public string title; }
    }
}
