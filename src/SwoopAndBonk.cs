using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A missile that swoops around a pivot: StartSwoop puts it on the circle through the start point and sweeps it
/// round the pivot (turns full circles, eased by the curve, clockwise or counterclockwise) over the duration. Each
/// bonkable within bonkRadius of its path is bonked once per swoop for the given power. At the end it stops its
/// trail and goes back to its pool (or just deactivates when it has none).
/// </summary>
public class SwoopAndBonk : MonoBehaviour
{
    public PooledObjectData pooledObjectReference;
    public TrailRenderer trailRenderer;
    public float bonkRadius = 0.4f;
    public SFXInfo bonkSFX;

    private readonly HashSet<IBonkable> bonkedThisSwoop = new HashSet<IBonkable>();
    private Coroutine swoopRoutine;

    void OnDisable()
    {
        swoopRoutine = null;
    }

    public void StartSwoop(Vector2 center, Vector2 startPoint, double power, float duration, AnimationCurve curve, bool counterclockwise, float turns)
    {
        if (swoopRoutine != null) StopCoroutine(swoopRoutine);
        bonkedThisSwoop.Clear();
        if (trailRenderer != null)
        {
            trailRenderer.Clear();
            trailRenderer.emitting = true;
        }
        swoopRoutine = StartCoroutine(Swoop(center, startPoint, power, duration, curve, counterclockwise, turns));
    }

    IEnumerator Swoop(Vector2 center, Vector2 startPoint, double power, float duration, AnimationCurve curve, bool counterclockwise, float turns)
    {
        Vector2 offset = startPoint - center;
        float radius = offset.magnitude;
        float startDeg = Mathf.Atan2(offset.y, offset.x) * Mathf.Rad2Deg;
        float sign = counterclockwise ? 1f : -1f;
        float elapsed = 0f;
        while (true)
        {
            float t = Mathf.Clamp01(elapsed / duration);
            float deg = startDeg + sign * curve.Evaluate(t) * 360f * turns;
            Vector2 pos = center + Helpers.AngleDegToVector2(deg) * radius;
            transform.position = pos;
            BonkAt(pos, power);
            if (t >= 1f) break;
            yield return null;
            if (!PauseManager.IsPaused()) elapsed += Time.deltaTime;
        }
        swoopRoutine = null;
        if (trailRenderer != null) trailRenderer.emitting = false;
        ObjectPoolManager.ReturnOrDeactivate(pooledObjectReference, gameObject);
    }

    void BonkAt(Vector2 pos, double power)
    {
        foreach (Collider2D col in Physics2D.OverlapCircleAll(pos, bonkRadius))
        {
            if (col == null) continue;
            foreach (IBonkable bonkable in col.GetComponents<IBonkable>())
            {
                if (!bonkedThisSwoop.Add(bonkable)) continue;
                Vector2 point = col.ClosestPoint(pos);
                bonkable.Bonk(new BonkParams
                {
                    bonkable = bonkable,
                    bonkerPower = power,
                    collisionPos = point,
                    normal = ((Vector2)col.transform.position - pos).normalized,
                    overrideSFX = bonkSFX != null
                });
                if (bonkSFX != null) bonkSFX.Play(point);
            }
        }
    }
}
