using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Lets several effects ask for a temporary 2D gravity at once. Each Begin returns a token; the
/// live request with the highest priority (ties: the most recent) sets Physics2D.gravity's y.
/// When the last request ends or is cancelled, the gravity from before the first one returns.
/// </summary>
public class GravityOverrideManager : MonoBehaviour
{
    public static GravityOverrideManager Instance { get; private set; }

    class Request
    {
        public int id;
        public float gravityY;
        public int priority;
        public bool unscaled;
        public float endTime;
    }

    readonly List<Request> requests = new List<Request>();
    int nextId = 1;
    bool overriding;
    Vector2 baseGravity;

    void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(this);
            return;
        }
        Instance = this;
    }

    void OnDestroy()
    {
        if (Instance != this) return;
        requests.Clear();
        Apply();
        Instance = null;
    }

    /// <summary>
    /// Starts an override of gravity y for duration seconds (scaled or unscaled time). Returns the
    /// token to Cancel it with; tokens are never 0.
    /// </summary>
    public int Begin(float duration, float gravityY, int priority, bool useUnscaledTime)
    {
        var r = new Request
        {
            id = nextId++,
            gravityY = gravityY,
            priority = priority,
            unscaled = useUnscaledTime,
            endTime = (useUnscaledTime ? Time.unscaledTime : Time.time) + Mathf.Max(0f, duration)
        };
        requests.Add(r);
        Apply();
        return r.id;
    }

    /// <summary>
    /// Ends the request with this token; unknown or finished tokens are ignored.
    /// </summary>
    public void Cancel(int tokenId)
    {
        if (requests.RemoveAll(r => r.id == tokenId) > 0) Apply();
    }

    void Update()
    {
        if (requests.RemoveAll(r => (r.unscaled ? Time.unscaledTime : Time.time) >= r.endTime) > 0) Apply();
    }

    void Apply()
    {
        Request top = null;
        foreach (var r in requests)
        {
            // >= lets a later request of equal priority win.
            if (top == null || r.priority >= top.priority) top = r;
        }

        if (top == null)
        {
            if (overriding) Physics2D.gravity = baseGravity;
            overriding = false;
            return;
        }

        if (!overriding)
        {
            baseGravity = Physics2D.gravity;
            overriding = true;
        }
        Physics2D.gravity = new Vector2(baseGravity.x, top.gravityY);
    }
}
