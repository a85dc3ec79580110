using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Draws a quadratic Bezier from A to B that sags downward, optionally settles the sag with a
/// bounce, and moves pulses along it at a constant world-space speed.
/// </summary>
[RequireComponent(typeof(LineRenderer))]
public class PowerLine : MonoBehaviour
{
    [Header("Visuals")]
    [Min(3)] public int segments = 24;

    [Tooltip("Final sag amount for the catenary-style curve (after the settle animation).")]
    public float sag = 0.35f;

    [Tooltip("Curve mapping [0..1 time] → [0..1+ overshoot]. Default has a light bounce.")]
    public AnimationCurve sagAnimCurve;

    [Header("Sag Animation")]
    [Tooltip("Animate the sag from 0 to the target sag when this line is initialized.")]
    public bool animateSagOnSpawn = true;

    [Tooltip("Duration of the sag settle/bounce animation (seconds).")]
    [Min(0.01f)] public float sagAnimDuration = 0.45f;

    [Header("Pulse")]
    [Tooltip("Pooled object to spawn for each electrical pulse.")]
    public PooledObjectData pulsePrefab;

    [Tooltip("How long a pulse takes to traverse A→B (seconds).")]
    [Min(0.05f)] public float pulseTravelTime = 0.45f;

    [Header("Lifetime")]
    [Tooltip("Optional: auto-despawn after this many seconds (0 = never).")]
    public float autoDespawnAfter = 0f;

    private struct Pulse
    {
        public GameObject go;
        public float dist; // world-space distance travelled along the line
        public float speed;
        public bool valid => go != null;
    }

    private readonly List<Pulse> pulses = new List<Pulse>(16);

    private LineRenderer lr;
    private Vector2 a, b;
    private Coroutine pulseRoutine;

    private double bonkPower;
    private float pulsesPerSecond;

    // Cached geometry
    private Vector3[] curve;
    private float[]   segLen;
    private float     totalLen;

    // Sag settle animation runtime
    private float currentSag;   // sag used for building the curve right now
    private float sagAnimT = 0f;  // elapsed time
    private bool sagAnimating = false;
    
    private void Awake()
    {
        lr = GetComponent<LineRenderer>();
        lr.useWorldSpace = true;

        // Build a default bounce curve if none assigned in Inspector
        if (sagAnimCurve == null || sagAnimCurve.length == 0)
        {
            // The default curve overshoots to 1.15 at 60% of the time, dips to 0.92 at 82%, then
            // rests at 1, which gives the bounce.
            sagAnimCurve = new AnimationCurve(
                new Keyframe(0f, 0f, 0f, 8f),
                new Keyframe(0.6f, 1.15f, 0f, -6f),
                new Keyframe(0.82f, 0.92f, 0f, 3f),
                new Keyframe(1f, 1f)
            );
        }
    }

    /// <summary>
    /// The despawn timer restarts on every enable, so a pooled line gets a fresh lifetime each time
    /// it is reused.
    /// </summary>
    private void OnEnable()
    {
        // Intentionally NOT starting pulses here; InitializeLine will.
        if (autoDespawnAfter > 0f)
            StartCoroutine(AutoDespawnRoutine());
    }
    
    private void OnDisable()
    {
        if (pulseRoutine != null) StopCoroutine(pulseRoutine);
        pulseRoutine = null;

        for (int i = 0; i < pulses.Count; ++i)
        {
            if (pulses[i].go != null && pulses[i].go.activeSelf)
                pulses[i].go.SetActive(false);
        }
        pulses.Clear();
    }
    
    /// <summary>
    /// Must run after Awake, because building the curve writes to the LineRenderer. A negative rate
    /// is clamped to 0, which means no pulses are spawned.
    /// </summary>
    public void InitializeLine(Vector2 pointA, Vector2 pointB, double bonkerPower, float pulsesPerSecond)
    {
        a = pointA;
        b = pointB;

        bonkPower = bonkerPower;
        this.pulsesPerSecond = Mathf.Max(0f, pulsesPerSecond);

        // Start settle
        if (animateSagOnSpawn)
        {
            currentSag = 0f;
            sagAnimT = 0f;
            sagAnimating = true;
        }
        else
        {
            currentSag = sag;
            sagAnimating = false;
        }

        // First shape (sag starts at 0 if animating)
        BuildCurveWithSag(currentSag);

        // Start pulse loop now that we’re initialized
        if (pulseRoutine != null) StopCoroutine(pulseRoutine);
        pulseRoutine = (this.pulsesPerSecond > 0f) ? StartCoroutine(PulseLoop()) : null;
    }
    
    private void Update()
    {
        if (PauseManager.IsPaused())
            return;

        // 1) Animate the sag first (if enabled)
        if (sagAnimating)
        {
            sagAnimT += Time.deltaTime;
            // The floor on the duration avoids dividing by zero, and u stays within [0,1].
            float u = Mathf.Clamp01(sagAnimT / Mathf.Max(0.0001f, sagAnimDuration));
            float anim = (sagAnimCurve != null) ? sagAnimCurve.Evaluate(u) : u;

            // For example, with sag 0.35 at the 1.15 peak, the target is about 0.40.
            float sagTarget = sag * anim;           // may overshoot a bit if you keep the bounce curve
            if (!Mathf.Approximately(sagTarget, currentSag))
            {
                currentSag = sagTarget;
                BuildCurveWithSag(currentSag);      // animates by REBUILDING (does not touch existing pulses)
            }

            // Snaps to exactly the target sag, whatever the curve's last key evaluates to.
            if (u >= 1f)
            {
                sagAnimating = false;
                currentSag = sag;                   // clamp to final
                BuildCurveWithSag(currentSag);
            }
        }

        if (curve == null || curve.Length < 2 || totalLen <= 0f || pulses.Count == 0)
            return;

        // 2) Move pulses along the *already-built* (possibly animating) curve
        float dt = Time.deltaTime;

        // Compacts the list in place while keeping order. Destroyed or inactive pulses are dropped
        // without being deactivated here.
        int write = 0;
        for (int i = 0; i < pulses.Count; ++i)
        {
            var pl = pulses[i];
            if (!pl.valid || !pl.go.activeInHierarchy) continue;

            // Speed is fixed at spawn time. If the line lengthens while it settles, a pulse takes
            // longer than pulseTravelTime. Distance is re-mapped onto the current curve every
            // frame.
            pl.dist += pl.speed * dt;
            if (pl.dist >= totalLen)
            {
                // Reached end: teleport to end, then despawn
                pl.go.transform.position = curve[curve.Length - 1];
                pl.go.SetActive(false);
                continue; // don't copy (i.e., drop from list)
            }

            pl.go.transform.position = PositionAtDistance(pl.dist);
            pulses[write++] = pl;
        }

        // Trim the tail
        if (write < pulses.Count)
            pulses.RemoveRange(write, pulses.Count - write);
    }
    
    private IEnumerator PulseLoop()
    {
        if (pulsesPerSecond <= 0f) yield break;

        // For example, 2 pulses per second gives an interval of 0.5 s.
        float interval = 1f / pulsesPerSecond;
        float timer = 0f;

        while (enabled && gameObject.activeInHierarchy)
        {
            if (PauseManager.IsPaused())
            {
                yield return null; // Wait until unpaused
                continue;
            }

            timer += Time.deltaTime;
            if (timer >= interval)
            {
                SpawnPulse();
                // At most one pulse spawns per frame. Any backlog larger than one interval is
                // discarded.
                timer -= interval;

                // If frame hiccups, don't “catch up” too hard
                if (timer > interval) timer = 0f;
            }

            yield return null;
        }
    }
    
    private void SpawnPulse()
    {
        if (PauseManager.IsPaused()) return;

        // Ensure we have a valid curve to start from
        if (pulsePrefab == null || curve == null || curve.Length < 2 || totalLen <= 0f)
            return;
        
        // Only spawn pulses while the player is in a bounce state
        if (!GameStateMachine.IsInBounceState()) return;
        
        // Spawned at point A. Its real position is set by the next Update.
        var go = pulsePrefab.Spawn((Vector2)curve[0], default(Quaternion));
        if (go == null) return;

        var bonker = go.GetComponent<Bonker>();
        if (bonker != null) bonker.SetBonkValue(bonkPower);

        var p = new Pulse
        {
            go = go,
            dist = 0f,
            speed = totalLen / Mathf.Max(0.05f, pulseTravelTime),
        };

        pulses.Add(p);
        // IMPORTANT: we do NOT reposition here. Next Update() will position it
        // using PositionAtDistance() each frame even while the line is animating.
    }

    private void BuildCurveWithSag(float sagValue)
    {
        // At least 3 points are used, even if segments was set lower in code.
        int count = Mathf.Max(3, segments);
        if (curve == null || curve.Length != count)
        {
            curve = new Vector3[count];
            // The position count is only reassigned when the point count changes.
            lr.positionCount = count;
        }

        Vector3 p0 = a;           // start at A
        Vector3 p2 = b;           // end at B
        // The midpoint of the curve lies halfway between the chord and this control point. So a
        // sag of 0.35 lowers the lowest point by 0.175.
        Vector3 mid = (p0 + p2) * 0.5f + Vector3.down * sagValue; // control point

        // Quadratic Bezier: B(t) = (1-t)^2 P0 + 2(1-t)t P1 + t^2 P2
        for (int i = 0; i < count; i++)
        {
            // t is spaced evenly in parameter, not in length, so segments differ in length. That
            // is why per-segment lengths are stored.
            float t = i / (float)(count - 1);
            // Three nested lerps (de Casteljau) give the same point as the formula above.
            Vector3 p   = Vector3.Lerp(p0, mid, t);
            Vector3 q   = Vector3.Lerp(mid, p2, t);
            Vector3 pos = Vector3.Lerp(p, q, t);

            curve[i] = pos;
            lr.SetPosition(i, pos);
        }

        // Rebuild segment lengths
        if (segLen == null || segLen.Length != count - 1)
            segLen = new float[count - 1];

        totalLen = 0f;
        for (int i = 0; i < count - 1; i++)
        {
            float l = Vector3.Distance(curve[i], curve[i + 1]);
            segLen[i] = l;
            totalLen  += l;
        }
    }
    
    /// <summary>
    /// Maps an arc distance to a point by linear scan over segments. Distances outside [0,
    /// totalLen] clamp to the ends.
    /// </summary>
    private Vector3 PositionAtDistance(float d)
    {
        if (d <= 0f) return curve[0];
        if (d >= totalLen) return curve[curve.Length - 1];

        float acc = 0f;
        for (int i = 0; i < segLen.Length; ++i)
        {
            float nextAcc = acc + segLen[i];
            if (d <= nextAcc)
            {
                float seg01 = Mathf.InverseLerp(acc, nextAcc, d);
                return Vector3.Lerp(curve[i], curve[i + 1], seg01);
            }
            acc = nextAcc;
        }
        // Fallback (shouldn't happen)
        return curve[curve.Length - 1];
    }
    
    private IEnumerator AutoDespawnRoutine()
    {
        yield return new WaitForSeconds(autoDespawnAfter);
        gameObject.SetActive(false);
    }
}
