using System;
using UnityEngine;

/// <summary>
/// A small object (a pooled light with a trail) that flies from one point to another along an arc, then calls back and
/// switches itself off.
/// </summary>
public class Tracer : MonoBehaviour
{
    public SpriteRenderer sr;
    public TrailRenderer trail;

    Vector2 start;
    Vector2 end;
    float duration;
    float arcHeight;
    float elapsed;
    bool running;
    Action onArrived;

    /// <summary>
    /// Flies from start to end in duration seconds, bowing sideways by arcHeight at the middle; onArrived runs at the end.
    /// </summary>
    public void StartTracer(Vector2 start, Vector2 end, float duration, float arcHeight, Action onArrived, Color color)
    {
        this.start = start;
        this.end = end;
        this.duration = Mathf.Max(0.0001f, duration);
        this.arcHeight = arcHeight;
        this.onArrived = onArrived;
        elapsed = 0f;
        running = true;
        if (sr != null) sr.color = color;
        if (trail != null)
        {
            trail.Clear();
            trail.startColor = color;
            trail.endColor = new Color(color.r, color.g, color.b, 0f);
        }
        transform.position = start;
    }

    public Vector2 PositionAt(float t)
    {
        Vector2 dir = end - start;
        Vector2 side = new Vector2(-dir.y, dir.x).normalized;
        return Vector2.Lerp(start, end, t) + side * (Mathf.Sin(t * Mathf.PI) * arcHeight);
    }

    void Update()
    {
        if (!running) return;
        elapsed += Time.deltaTime;
        float t = Mathf.Clamp01(elapsed / duration);
        transform.position = PositionAt(t);
        if (t < 1f) return;
        running = false;
        Action done = onArrived;
        onArrived = null;
        done?.Invoke();
        gameObject.SetActive(false);
    }
}
