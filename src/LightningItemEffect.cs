/*
 * Counts bounces per ball and turns them into voltage, shown on a pooled counter parented to each
 * ball. Ball spawn, disable and collision events are subscribed when the effect is initialized and
 * unsubscribed when it is destroyed. The four Ball-keyed dictionaries are the state those handlers
 * share. A collision raises the ball's count, and a trigger discharges one ball or all active
 * balls. Each discharge spawns a pooled strike from the ball to the mouse cursor and resets the
 * count to zero, and the counter's text, tint and visibility are recomputed after every change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>
/// Accumulates voltage on balls with each bounce.
/// Shows a voltage counter under each ball and, when triggered, discharges the
/// accumulated voltage as a lightning strike from the ball to the mouse cursor.
/// </summary>
[Serializable]
public class LightningItemEffect : ItemEffect
{
    [Header("Voltage Settings")]
    [Tooltip("Voltage gained per bounce (multiplied by the number of bounces).")]
    public double voltagePerBounce = 1;

    [Tooltip("Minimum voltage required to discharge. If current voltage < this, no strike occurs.")]
    public double voltageThresholdForDischarge = 1;

    [Header("Strike Settings")]
    [Tooltip("How thick the lightning's damage rectangle is (passed into LightningStrike).")]
    public float strikeWidth = 0.5f;

    [Header("Pooled Prefabs")]
    [Tooltip("Pooled object for the LightningStrike. Must have a LightningStrike component.")]
    public PooledObjectData lightningStrikePooled;

    [Tooltip("Pooled object for the per-ball voltage counter. Must have a TMP_Text in children.")]
    public PooledObjectData lightningCounterObject;

    [Header("Counter Display")]
    [Tooltip("Hide the counter object when voltage is zero.")]
    public bool hideCounterWhenZero = true;

    [Tooltip("Local offset for the voltage counter under each ball.")]
    public Vector3 counterLocalOffset = new Vector3(0f, 0.6f, 0f);

    [Tooltip("Sprite color when voltage == 0.")]
    public Color zeroColor = new Color(1f, 1f, 1f, 0.45f);

    [Tooltip("Sprite color when 0 < voltage < threshold.")]
    public Color unchargedColor = new Color(1f, 1f, 1f, 0.85f);

    [Tooltip("Sprite color when voltage >= threshold.")]
    public Color readyColor = new Color(1f, 0.95f, 0.3f, 1f);

    [Tooltip("If true, smoothly lerp from Uncharged → Ready as voltage approaches threshold (color only).")]
    public bool gradientToThreshold = true;

    [Header("Counter Sprite Look")]
    [Tooltip("SpriteRenderer material when voltage < threshold (also used for zero).")]
    public Material unchargedMaterial;

    [Tooltip("SpriteRenderer material when voltage >= threshold.")]
    public Material chargedMaterial;

    /// <summary>
    /// Voltage is never stored; it is derived each time as count times voltagePerBounce times
    /// powerMult, so changing a multiplier rescales every ball's voltage at its next update.
    /// </summary>
    private readonly Dictionary<Ball, int> _bounceCounts = new();
    /// <summary>
    /// These three counter dictionaries are filled together in SafeAttachCounter and emptied
    /// together in OnBallDisabled; a key in _counterGOs means the ball already has a counter.
    /// </summary>
    private readonly Dictionary<Ball, GameObject> _counterGOs = new();
    private readonly Dictionary<Ball, TMP_Text> _counterTexts = new();
    private readonly Dictionary<Ball, SpriteRenderer> _counterSprites = new();

    private GameStateMachine _gsm;

    public SmartDescription descriptionTemplate;

    public override void InitializeItemEffect()
    {
        // If the game singleton is missing, balls already in play get no counter now; only balls
        // spawned later are attached.
        _gsm = GameSingleton.Instance?.gameStateMachine;

        Ball.BallSpawnedEvent += OnBallSpawned;
        Ball.BallDisabledEvent += OnBallDisabled;
        Ball.BallCollidedEvent += OnBallCollided;

        if (_gsm != null)
        {
            // Balls active before this effect was initialized raise no spawn event, so they are
            // attached here.
            foreach (Ball b in _gsm.activeBalls)
            {
                SafeAttachCounter(b);
            }
        }

        base.InitializeItemEffect();
    }

    public override void DestroyItemEffect()
    {
        Ball.BallSpawnedEvent -= OnBallSpawned;
        Ball.BallDisabledEvent -= OnBallDisabled;
        Ball.BallCollidedEvent -= OnBallCollided;

        // Clearing drops all counts, so a later initialization starts every ball at zero voltage.
        _bounceCounts.Clear();
        _counterGOs.Clear();
        _counterTexts.Clear();
        _counterSprites.Clear();

        base.DestroyItemEffect();
    }

    private void OnBallSpawned(Ball b)
    {
        SafeAttachCounter(b);
    }

    private void OnBallDisabled(Ball b)
    {
        _bounceCounts.Remove(b);

        if (_counterGOs.TryGetValue(b, out GameObject counterGO) && counterGO != null)
        {
            // The counter is handed back to the pool only at the end of the frame, while the
            // dictionary entries below are removed at once, so the ball stops being tracked
            // immediately.
            Singleton.Instance.StartCoroutine(ReturnCounterDeferred(counterGO));
        }
        _counterGOs.Remove(b);
        _counterTexts.Remove(b);
        _counterSprites.Remove(b);
    }

    private IEnumerator ReturnCounterDeferred(GameObject go)
    {
        yield return new WaitForEndOfFrame();
        ObjectPoolManager pool = GameSingleton.Instance?.objectPoolManager;
        // Checked after the wait, since the pool, the prefab data or the object itself may be gone
        // by the end of the frame.
        if (pool != null && lightningCounterObject != null && go != null)
        {
            pool.ReturnToPool(lightningCounterObject, go);
        }
    }

    private void OnBallCollided(Ball b, Collision2D _)
    {
        if (b == null) return;

        // An unknown ball yields 0, so a ball without a counter still accumulates and its first
        // bounce gives a count of 1.
        _bounceCounts.TryGetValue(b, out int count);
        count += 1;
        _bounceCounts[b] = count;

        UpdateCounterFor(b);
    }

    public override void TriggerItemEffect(TriggerContext tc)
    {
        if (GameSingleton.Instance == null) return;
        _gsm = GameSingleton.Instance.gameStateMachine;

        // A context ball limits the discharge to that one ball, even if others are charged.
        if (tc != null && tc.ball != null)
        {
            TryDischargeBall(tc.ball);
            return;
        }

        // Iterating a copy keeps the loop valid if activeBalls changes while strikes are spawned.
        var snapshot = new List<Ball>(_gsm.activeBalls);
        foreach (Ball b in snapshot)
        {
            TryDischargeBall(b);
        }
    }

    private void TryDischargeBall(Ball b)
    {
        if (b == null) return;

        double voltage = GetVoltageFor(b);
        // Example: voltagePerBounce 1, powerMult 1, threshold 3 and two bounces give 2 < 3, so no
        // strike occurs and only the counter is refreshed.
        if (voltage < voltageThresholdForDischarge)
        {
            UpdateCounterFor(b);
            return;
        }

        Vector2 start = b.transform.position;
        Vector2 end = Singleton.Instance.playerInputManager.mousePosWorldSpace;

        if (lightningStrikePooled != null)
        {
            // The strike object is placed at the segment's midpoint, while the strike itself
            // receives both endpoints and the voltage.
            GameObject strikeGO = lightningStrikePooled.Spawn((start + end) * 0.5f, Quaternion.identity);
            if (strikeGO != null)
            {
                var strike = strikeGO.GetComponent<LightningStrike>();
                if (strike != null)
                {
                    strike.strikeWidth = strikeWidth;
                    strike.ActivateLightningStrike(start, end, voltage);
                }
            }
        }

        // The count resets even when no strike prefab is set or spawning fails, so the voltage is
        // consumed either way.
        _bounceCounts[b] = 0;
        UpdateCounterFor(b);
    }

    private double GetVoltageFor(Ball b)
    {
        _bounceCounts.TryGetValue(b, out int c);
        // Example: 5 bounces, voltagePerBounce 2 and powerMult 1.5 give 15.
        return c * voltagePerBounce * powerMult;
    }

    private void SafeAttachCounter(Ball b)
    {
        if (b == null || lightningCounterObject == null) return;

        // An already-attached ball only has its placement and look refreshed, so it never gets a
        // second counter.
        if (_counterGOs.ContainsKey(b))
        {
            PositionCounter(b);
            UpdateCounterFor(b);
            return;
        }

        GameObject go = lightningCounterObject.Spawn(b.transform.position, Quaternion.identity);
        if (go == null) return;

        // Parenting with worldPositionStays false makes the counter follow the ball and makes the
        // offset set in PositionCounter relative to it.
        go.transform.SetParent(b.transform, false);

        // Searching inactive children too finds the text and sprite even while the counter is
        // hidden.
        TMP_Text tmp = go.GetComponentInChildren<TMP_Text>(true);
        SpriteRenderer sr = go.GetComponentInChildren<SpriteRenderer>(true);

        _counterGOs[b] = go;
        _counterTexts[b] = tmp;
        _counterSprites[b] = sr;

        // An existing count is kept, so bounces made before the counter existed still show.
        if (!_bounceCounts.ContainsKey(b))
            _bounceCounts[b] = 0;

        PositionCounter(b);
        UpdateCounterFor(b);
    }

    private void PositionCounter(Ball b)
    {
        if (!_counterGOs.TryGetValue(b, out GameObject go) || go == null) return;
        go.transform.localPosition = counterLocalOffset;
        go.transform.localRotation = Quaternion.identity;
        // Rotation and scale are fixed as well, so the counter looks the same whatever transform
        // it was spawned with.
        go.transform.localScale = Vector3.one;
    }

    private void UpdateCounterFor(Ball b)
    {
        if (b == null) return;

        double voltage = GetVoltageFor(b);

        if (_counterTexts.TryGetValue(b, out TMP_Text tmp) && tmp != null)
        {
            // The "0" format shows a whole number, e.g. 2.6 displays as 3.
            tmp.text = voltage.ToString("0");
        }

        ApplyCounterLook(b, voltage);

        if (_counterGOs.TryGetValue(b, out GameObject go) && go != null && hideCounterWhenZero)
        {
            // With hideCounterWhenZero off, visibility is never changed here.
            go.SetActive(voltage > 0);
        }
    }

    private void ApplyCounterLook(Ball b, double voltage)
    {
        if (!_counterSprites.TryGetValue(b, out SpriteRenderer sr) || sr == null) return;

        // Three states follow: zero, charging (above zero but below the threshold) and ready.
        bool isZero = voltage <= 0.0;
        bool isReady = !isZero && voltage >= voltageThresholdForDischarge;

        Material mat = isReady ? chargedMaterial : unchargedMaterial;
        // A missing material leaves the sprite's current material in place.
        if (mat != null) sr.material = mat;

        Color tint;
        if (isZero)
        {
            tint = zeroColor;
        }
        else if (isReady || !gradientToThreshold)
        {
            tint = isReady ? readyColor : unchargedColor;
        }
        else
        {
            double denom = voltageThresholdForDischarge;
            // Example: threshold 4 and voltage 1 give t = 0.25, a quarter of the way from
            // unchargedColor to readyColor; a threshold of 0 or less gives unchargedColor.
            float t = denom > 0 ? Mathf.Clamp01((float)(voltage / denom)) : 0f;
            tint = Color.Lerp(unchargedColor, readyColor, t);
        }

        sr.color = tint;
    }

    public override string GetDescription()
    {
        // The double settings are cast to float for the template's amount fields.
        descriptionTemplate.amount = (float)voltagePerBounce;
        descriptionTemplate.amount2 = (float)voltageThresholdForDischarge;
        return descriptionTemplate.GetDescription(null);
    }
}
