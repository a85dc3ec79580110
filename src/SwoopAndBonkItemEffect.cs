/*
 * Turns two hits of one ball into a swoop. The first accepted hit stores a pivot point for that
 * ball and, when measuring is on, starts a coroutine. Each frame that coroutine draws a line, a
 * distance label and ruler ticks from the pivot to the moving ball. The second hit removes the
 * pivot, picks a spin direction from the ball's offset and pre-physics velocity, spawns a
 * SwoopAndBonk at the pivot, and flashes and fades the measuring visuals. All state is kept in
 * collections keyed by Ball: a respawn resets that ball's entries, and entering the aim state
 * clears every entry and stops every tracking coroutine.
 */
using UnityEngine;
using System.Collections.Generic;

[System.Serializable]
public class SwoopAndBonkItemEffect : ItemEffect
{
    [Header("Swoop Settings")]
    [Tooltip("Pooled object that has the SwoopAndBonk script on it.")]
    public PooledObjectData swoopAndBonkPooledObject;

    [Tooltip("Base bonk power to use for the swoop. Multiplied by powerMult.")]
    [SmartValueInclude] public double bonkPower = 1f;

    [Tooltip("How long the swoop lasts (in seconds).")]
    public float swoopDuration = 1f;

    [Tooltip("How many full circles the swoop should make (1=360°, 2=720°, etc).")]
    public float numberCircles = 1f;

    [Tooltip("Animation curve that drives the sweep angle (0→1 mapped to 0→360° * numberCircles).")]
    public AnimationCurve swoopCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);

    [Tooltip("If true, only one swoop per ball per shot.")]
    public bool oneSwoopPerBallPerSpawn = true;

    [Header("Swoop Visuals")]
    [Tooltip("Optional material to apply to the SwoopAndBonk's TrailRenderer. If null, the prefab's material is used.")]
    public Material swoopTrailMaterial;

    [Header("Visual Measuring (First Hit → Ball)")]
    [Tooltip("If true, we draw a single line between the first-hit point (A) and the ball until the next hit.")]
    public bool enableMeasuring = true;

    [Tooltip("LineRenderer pooled object for the A→ball line.")]
    public PooledObjectData measuringLineRenderer;

    [Tooltip("Text pooled object to show the distance between first-hit point and the ball.")]
    public PooledObjectData measuringText;

    [Tooltip("Width of the measuring line. If <= 0, prefab default is used.")]
    public float measuringLineWidth = 0.02f;

    [Tooltip("If true, overrides the measuring line color when the ruler starts.")]
    public bool overrideMeasuringLineColor = false;
    public Color measuringLineColor = Color.white;

    [Tooltip("How long the measuring visuals should fade out after trigger / end.")]
    public float measuringFadeDuration = 0.25f;

    [Tooltip("Intensity for GenericLineRenderer.PlayFlashFeel when we trigger.")]
    public float measuringFlashIntensity = 1f;

    [Tooltip("Intensity for GenericSpawnableText.PlayBonkFeel when we trigger.")]
    public float measuringTextBonkIntensity = 1f;

    [Header("Ruler Ticks")]
    [Tooltip("If true, draw small perpendicular ruler ticks from the pivot out toward the ball.")]
    public bool enableRulerTicks = true;

    [Tooltip("Spacing between ruler ticks in world units.")]
    public float tickSpacing = 1f;

    [Tooltip("Length of each ruler tick in world units.")]
    public float tickLength = 0.1f;

    [Tooltip("Width of the ruler ticks. If <= 0, uses the main line width.")]
    public float tickWidth = 0.015f;

    [Tooltip("Maximum number of ticks to draw.")]
    public int maxTickCount = 32;

    // Runtime state
    private readonly Dictionary<Ball, Vector2> firstHitPointByBall = new Dictionary<Ball, Vector2>();
    /// <summary>
    /// Holds balls that have already swooped; it is filled only when oneSwoopPerBallPerSpawn is
    /// true, and it sits beside firstHitPointByBall, which holds the pivot of each ball waiting for
    /// its second hit.
    /// </summary>
    private readonly HashSet<Ball> swoopedBallsThisSpawn = new HashSet<Ball>();

    // One pair of measuring visuals per ball
    private class MeasuringVisuals
    {
        public GenericLineRenderer line;
        public GenericSpawnableText text;
        /// <summary>
        /// The renderer whose two world-space positions are set every frame to the pivot and the
        /// ball.
        /// </summary>
        public LineRenderer mainLine;
        /// <summary>
        /// Entry i draws the tick at distance (i+1)*spacing from the pivot; these renderers are
        /// children of the pooled line object, so they can be found again on a later spawn of that
        /// object.
        /// </summary>
        public readonly List<LineRenderer> tickLines = new List<LineRenderer>();
    }

    private readonly Dictionary<Ball, MeasuringVisuals> measuringVisuals = new Dictionary<Ball, MeasuringVisuals>();
    /// <summary>
    /// The coroutines run on Singleton.Instance, so their handles are kept here to stop them there.
    /// </summary>
    private readonly Dictionary<Ball, Coroutine> measuringCoroutines = new Dictionary<Ball, Coroutine>();

    /// <summary>
    /// Guards against adding the handlers twice when InitializeItemEffect runs more than once,
    /// which would make each event call them twice.
    /// </summary>
    private bool eventsSubscribed = false;

    public override void InitializeItemEffect()
    {
        base.InitializeItemEffect();

        if (eventsSubscribed)
            return;

        Ball.BallSpawnedEvent += OnBallSpawned;
        GameStateMachine.EnteringAimStateAction += OnEnteringAimState;
        eventsSubscribed = true;
    }

    public override void DestroyItemEffect()
    {
        if (eventsSubscribed)
        {
            Ball.BallSpawnedEvent -= OnBallSpawned;
            GameStateMachine.EnteringAimStateAction -= OnEnteringAimState;
            eventsSubscribed = false;
        }

        base.DestroyItemEffect();
    }

    private void OnEnteringAimState()
    {
        swoopedBallsThisSpawn.Clear();

        // Clear any partial measurements that didn't see a second hit
        firstHitPointByBall.Clear();

        if (Singleton.Instance != null)
        {
            // Stop any tracking coroutines in case something went out of bounds or never got a second hit
            foreach (var kvp in measuringCoroutines)
            {
                if (kvp.Value != null)
                    Singleton.Instance.StopCoroutine(kvp.Value);
            }
        }

        // Hides the ticks and fades the line and text of every ball before both maps are emptied;
        // after the Clear calls below, nothing here refers to those objects any more.
        foreach (var kvp in measuringVisuals)
        {
            var vis = kvp.Value;
            DisableAllTicks(vis); // this hides the ticks
            vis.line?.FadeOut(measuringFadeDuration);
            vis.text?.FadeOut(measuringFadeDuration);
        }

        measuringCoroutines.Clear();
        measuringVisuals.Clear();
    }

    private void OnBallSpawned(Ball ball)
    {
        if (ball == null)
            return;

        // A respawned ball starts with no swoop mark, no pivot and no visuals; its old line and
        // text are dropped without a fade, although their ticks are still hidden.
        swoopedBallsThisSpawn.Remove(ball);
        firstHitPointByBall.Remove(ball);
        ClearMeasuringForBall(ball, fadeOut: false);
    }

    public override void TriggerItemEffect(TriggerContext tc)
    {
        if (tc == null)
            return;

        Ball ball = tc.ball;
        if (ball == null)
            return;

        // With the flag on, a ball that has swooped ignores all further triggers, including the
        // trigger feel below, until it respawns or the aim state begins.
        if (oneSwoopPerBallPerSpawn && swoopedBallsThisSpawn.Contains(ball))
            return;

        // Plays on both the pivot hit and the swoop hit.
        owningItem.itemWrapper.triggerFeel.PlayFeedbacks();

        Vector2 hitPoint = tc.point;

        // First hit for this ball in this shot?
        if (!firstHitPointByBall.TryGetValue(ball, out Vector2 centerPoint))
        {
            // Stored before StartMeasuringForBall because the coroutine body runs at once inside
            // StartCoroutine and exits straight away if it finds no pivot for the ball.
            firstHitPointByBall[ball] = hitPoint;

            if (enableMeasuring &&
                measuringLineRenderer != null &&
                measuringText != null &&
                Singleton.Instance != null)
            {
                StartMeasuringForBall(ball, hitPoint);
            }
            // The first hit only sets the pivot; it never swoops.
            return;
        }

        // Second hit → do the swoop + trigger measuring visuals
        Vector2 secondHit = hitPoint;
        // Removing the pivot means the next trigger for this ball starts a new pivot, unless the
        // swoop mark below blocks it.
        firstHitPointByBall.Remove(ball);

        if (oneSwoopPerBallPerSpawn)
            swoopedBallsThisSpawn.Add(ball);

        // ---- Direction of collision relative to the pivot ensures CC/CW ----

        bool counterclockwise = false;

        // vector from pivot (center of collision) → ball center
        Vector2 offset = (Vector2)ball.transform.position - centerPoint;

        // ball's velocity just before physics pushed it out
        Vector2 prePhysVel = ball.lastPrePhysicsVelocity;

        // If we have a meaningful offset and a non-tiny velocity, decide via 2D cross product:
        // cross < 0 → counterclockwise
        float dirCross = offset.sqrMagnitude > 0.0001f && prePhysVel.sqrMagnitude > 0.0001f
            ? offset.x * prePhysVel.y - offset.y * prePhysVel.x
            : 0f;

        // Example: an offset of (1,0) and a velocity of (0,-1) give a cross of 1*(-1) - 0*0 = -1,
        // so counterclockwise is true; if either vector has a squared length at or below 0.0001
        // (length 0.01), the cross is 0 and the flag stays false.
        counterclockwise = dirCross < 0;

        if (swoopAndBonkPooledObject != null)
        {
            // Spawn the scripted missile at the collision pivot
            GameObject missileGO = swoopAndBonkPooledObject.Spawn(centerPoint, default(Quaternion));
            if (missileGO != null)
            {
                SwoopAndBonk swoop = missileGO.GetComponent<SwoopAndBonk>();
                if (swoop != null)
                {
                    if (swoopTrailMaterial != null && swoop.trailRenderer != null)
                        swoop.trailRenderer.material = swoopTrailMaterial;

                    // For example, bonkPower 2 with powerMult 1.5 gives a power of 3.
                    double power = bonkPower * powerMult;

                    // Keeps the duration positive even for a zero or negative inspector value: 0
                    // becomes 0.01 seconds.
                    float duration = Mathf.Max(0.01f, swoopDuration);
                    AnimationCurve curve = swoopCurve != null
                        ? swoopCurve
                        : AnimationCurve.Linear(0f, 0f, 1f, 1f);

                    // Likewise, numberCircles of 0 or below becomes 0.01 turns.
                    float turns = Mathf.Max(0.01f, numberCircles);

                    // Pass the direction into the missile so it spins the correct way
                    swoop.StartSwoop(centerPoint, secondHit, power, duration, curve, counterclockwise, turns);
                }
            }
        }

        // Handle end-of-swoop visuals
        HandleMeasurementTrigger(ball);
    }

    public override string GetDescription()
    {
        return "";
    }

    // ========= Measuring coroutine + helpers =========

    private void StartMeasuringForBall(Ball ball, Vector2 centerPoint)
    {
        if (measuringLineRenderer == null || measuringText == null || Singleton.Instance == null)
            return;

        // Spawn the line object (ticks are added as its children) and the text object.
        GameObject lineGO = measuringLineRenderer.Spawn(centerPoint, default(Quaternion));
        // Both objects spawn at the pivot; the coroutine moves the label to the line's midpoint
        // every frame.
        GameObject textGO = measuringText.Spawn(centerPoint, default(Quaternion));

        var vis = new MeasuringVisuals();

        // Either spawn may return null; the record is still stored with the missing parts, and
        // every later use checks for null.
        if (lineGO != null)
        {
            var genericLine = lineGO.GetComponent<GenericLineRenderer>();
            vis.line = genericLine;

            // Ensure the GenericLineRenderer knows which pooled style it uses,
            // so its Despawn() can correctly return it to the pool.
            if (genericLine != null && genericLine.pooledObjectData == null)
                genericLine.pooledObjectData = measuringLineRenderer;

            if (genericLine != null && overrideMeasuringLineColor)
                genericLine.SetColor(measuringLineColor);

            // ---- BIND MAIN LINERENDERER INTO VIS ----
            // Use the first LineRenderer found on the object or its children as the main line.
            LineRenderer rootLR = lineGO.GetComponentInChildren<LineRenderer>();
            if (rootLR != null)
            {
                // Two positions in world space, so the coroutine can write the pivot and ball
                // coordinates directly.
                rootLR.positionCount = 2;
                rootLR.useWorldSpace = true;
                vis.mainLine = rootLR;
            }

            // A width of 0 or below keeps the prefab's width.
            if (genericLine != null && measuringLineWidth > 0f)
                genericLine.SetWidth(measuringLineWidth);
        }

        if (textGO != null)
        {
            var genericText = textGO.GetComponent<GenericSpawnableText>();
            vis.text = genericText;

            // Ensure the text also knows which pooled style it uses
            if (genericText != null && genericText.pooledObjectData == null)
                genericText.pooledObjectData = measuringText;
        }

        // Must be stored before the coroutine starts, because its first pass runs during
        // StartCoroutine and exits if this record is missing.
        measuringVisuals[ball] = vis;

        // Start coroutine to track line endpoints and ticks
        Coroutine coroutine = Singleton.Instance.StartCoroutine(TrackDistanceCoroutine(ball));
        measuringCoroutines[ball] = coroutine;
    }

    private void HandleMeasurementTrigger(Ball ball)
    {
        // No record means measuring was off or its pooled objects were unset; the swoop has
        // already been spawned by then.
        if (!measuringVisuals.TryGetValue(ball, out var vis))
            return;

        // Stop tracking
        if (Singleton.Instance != null &&
            measuringCoroutines.TryGetValue(ball, out var coroutine) &&
            coroutine != null)
        {
            Singleton.Instance.StopCoroutine(coroutine);
        }

        measuringCoroutines.Remove(ball);

        // The ticks disappear at once, while the line and text fade over measuringFadeDuration.
        DisableAllTicks(vis);

        // Flash and fade the line
        if (vis.line != null)
        {
            vis.line.PlayFlashFeel(measuringFlashIntensity);
            vis.line.FadeOut(measuringFadeDuration);
        }

        // Fun bonk on the text before disappearing
        if (vis.text != null)
        {
            vis.text.PlayBonkFeel(measuringTextBonkIntensity);
            vis.text.FadeOut(measuringFadeDuration);
        }

        // Removed so that the aim-state cleanup does not fade these objects a second time.
        measuringVisuals.Remove(ball);
    }

    private void ClearMeasuringForBall(Ball ball, bool fadeOut)
    {
        if (!measuringVisuals.TryGetValue(ball, out var vis))
            return;

        if (Singleton.Instance != null &&
            measuringCoroutines.TryGetValue(ball, out var coroutine) &&
            coroutine != null)
        {
            Singleton.Instance.StopCoroutine(coroutine);
        }

        measuringCoroutines.Remove(ball);
        DisableAllTicks(vis);

        // The only caller, OnBallSpawned, passes false, so the line and text are left as they are
        // and only the ticks are hidden.
        if (fadeOut)
        {
            vis.line?.FadeOut(measuringFadeDuration);
            vis.text?.FadeOut(measuringFadeDuration);
        }

        measuringVisuals.Remove(ball);
    }

    private System.Collections.IEnumerator TrackDistanceCoroutine(Ball ball)
    {
        if (ball == null)
            yield break;

        // The pivot is copied once; after that the loop only checks that the key still exists.
        if (!firstHitPointByBall.TryGetValue(ball, out Vector2 centerPoint))
            yield break;

        if (!measuringVisuals.TryGetValue(ball, out var vis))
            yield break;

        // Find per-ball tick renderers and configure visibility
        InitializeLineAndTicks(vis);

        LineRenderer lr = vis.mainLine;
        // The label is the first TMP_Text found under the spawned text object.
        TMPro.TMP_Text tmpText = vis.text != null ? vis.text.GetComponentInChildren<TMPro.TMP_Text>() : null;

        // Continuously update while the ball is still alive and hasn't hit again
        if (lr != null)
        {
            lr.useWorldSpace = true;
            if (lr.positionCount < 2)
                lr.positionCount = 2;
        }

        // The second hit, a respawn and the aim state also stop this coroutine directly, so the
        // code after the loop mostly runs when the ball is destroyed or deactivated.
        while (ball != null &&
               ball.gameObject.activeInHierarchy &&
               firstHitPointByBall.ContainsKey(ball))
        {
            Vector3 ballPos = ball.transform.position;
            // Z is flattened to 0 so the line lies in the 2D plane.
            Vector3 center3 = new Vector3(centerPoint.x, centerPoint.y, 0f);

            // Update the measuring line
            if (lr != null)
            {
                lr.SetPosition(0, center3);
                lr.SetPosition(1, new Vector3(ballPos.x, ballPos.y, 0f));
            }

            // Update ruler ticks
            if (enableMeasuring && enableRulerTicks)
            {
                UpdateTickLines(center3, ballPos, vis);
            }

            // Update text distance
            if (tmpText != null)
            {
                // The distance is measured in 2D and shown with two decimals: 3.14159 becomes
                // "3.14".
                float dist = Vector2.Distance(centerPoint, ballPos);
                tmpText.text = string.Format("{0:F2}", dist);

                // Put the number at the midpoint of the line
                Vector3 mid = (center3 + ballPos) * 0.5f;
                tmpText.transform.position = mid;
            }

            // Waits one frame, so the visuals refresh once per frame.
            yield return null;
        }

        // Safety: if coroutineends but we still have visuals (e.g. they went out of bounds),
        // fade them out gracefully.
        DisableAllTicks(vis);
        if (measuringVisuals.TryGetValue(ball, out var vis2))
        {
            vis2.line?.FadeOut(measuringFadeDuration);
            vis2.text?.FadeOut(measuringFadeDuration);
            measuringVisuals.Remove(ball);
        }

        // Drops the handle so the aim-state cleanup does not try to stop a coroutine that has
        // already ended.
        measuringCoroutines.Remove(ball);
    }

    private void DisableAllTicks(MeasuringVisuals vis)
    {
        if (vis == null || vis.tickLines == null)
            return;

        foreach (var lr in vis.tickLines)
        {
            if (lr == null)
                continue;

            // Hard-disable so no one can see leftovers
            lr.positionCount = 0;
            lr.enabled = false;
        }
    }

    private void InitializeLineAndTicks(MeasuringVisuals vis)
    {
        if (vis == null || vis.line == null)
            return;

        // Ensure main line is bound (auto-detect if needed)
        if (vis.mainLine == null)
        {
            // Passing true includes inactive children, so hidden ticks left from an earlier use
            // are found; the first renderer is taken as the main line.
            LineRenderer[] renderers = vis.line.GetComponentsInChildren<LineRenderer>(true);
            if (renderers != null && renderers.Length > 0)
            {
                vis.mainLine = renderers[0];
                for (int i = 1; i < renderers.Length; i++)
                {
                    vis.tickLines.Add(renderers[i]);
                }
            }
        }
        else if (vis.tickLines.Count == 0)
        {
            // Reuse ticks left on a pooled line from an earlier measurement.
            foreach (LineRenderer r in vis.line.GetComponentsInChildren<LineRenderer>(true))
            {
                if (r != vis.mainLine)
                    vis.tickLines.Add(r);
            }
        }

        // If ticks or measuring are disabled, bail
        if (!enableRulerTicks || !enableMeasuring)
        {
            return;
        }

        if (vis.mainLine == null)
            return;

        // A negative maxTickCount counts as 0, so no ticks are created.
        int count = Mathf.Max(0, maxTickCount);
        if (count == 0)
            return;

        // If ticks don't exist yet, create them from the main line settings.
        while (vis.tickLines.Count < count)
        {
            GameObject tickGO = new GameObject("RulerTick");
            // Parented to the pooled line object so the ticks stay with it and the reuse branch
            // above finds them on its next spawn.
            tickGO.transform.SetParent(vis.line.transform, false);

            LineRenderer baseLR = vis.mainLine;
            LineRenderer tickLR = tickGO.AddComponent<LineRenderer>();

            // Copies the main line's look so the ticks match it.
            tickLR.material = baseLR.material;
            tickLR.textureMode = baseLR.textureMode;
            tickLR.numCapVertices = baseLR.numCapVertices;
            tickLR.numCornerVertices = baseLR.numCornerVertices;
            tickLR.sortingLayerID = baseLR.sortingLayerID;
            tickLR.sortingOrder = baseLR.sortingOrder;
            tickLR.alignment = baseLR.alignment;
            tickLR.shadowCastingMode = baseLR.shadowCastingMode;
            tickLR.receiveShadows = baseLR.receiveShadows;
            tickLR.useWorldSpace = true;
            tickLR.startColor = baseLR.startColor;
            tickLR.endColor = baseLR.endColor;

            float w = tickWidth > 0f ? tickWidth : baseLR.startWidth;
            tickLR.startWidth = w;
            tickLR.endWidth = w;

            // Created hidden; UpdateTickLines enables only the ticks it places.
            tickLR.enabled = false;
            tickLR.positionCount = 0;

            vis.tickLines.Add(tickLR);
        }
    }

    private void UpdateTickLines(Vector3 center3, Vector3 ballPos, MeasuringVisuals vis)
    {
        if (vis == null || vis.mainLine == null || vis.tickLines == null)
            return;

        // If ticks are disabled globally for this effect, hide everything and bail.
        if (!enableRulerTicks || !enableMeasuring)
        {
            DisableAllTicks(vis);
            return;
        }

        float dist = Vector3.Distance(center3, ballPos);
        // At zero distance there is no direction, so every tick is hidden.
        if (dist <= Mathf.Epsilon)
        {
            DisableAllTicks(vis);
            return;
        }

        Vector3 dir = (ballPos - center3).normalized;
        // Rotates dir by 90 degrees in the XY plane.
        Vector3 perp = new Vector3(-dir.y, dir.x, 0f); // perpendicular

        float spacing = Mathf.Max(0.001f, tickSpacing);
        // Example: dist 3.5 with spacing 1 gives floor 3, so ticks at 1, 2 and 3; at dist exactly
        // 3.0, the third tick hits the d >= dist break, so only 2 are drawn and no tick ever sits
        // on the ball.
        int maxTicks = Mathf.Min(maxTickCount, Mathf.FloorToInt(dist / spacing));

        int used = 0;

        // Also capped by the existing renderer count, since ticks are created only in
        // InitializeLineAndTicks.
        for (int i = 0; i < maxTicks && i < vis.tickLines.Count; i++)
        {
            float d = spacing * (i + 1);
            if (d >= dist)
                break;

            // Center point for this tick
            Vector3 basePoint = center3 + dir * d;

            // Two endpoints, shifted both ways from the center
            Vector3 p0 = basePoint - perp * (tickLength * 0.5f);
            // The tick is centred on the line: a tickLength of 0.1 reaches 0.05 to each side.
            Vector3 p1 = basePoint + perp * (tickLength * 0.5f);

            LineRenderer tickLR = vis.tickLines[i];
            if (tickLR == null)
                continue;

            tickLR.enabled = true;
            tickLR.useWorldSpace = true;
            tickLR.positionCount = 2;
            tickLR.SetPosition(0, p0);
            tickLR.SetPosition(1, p1);

            float w = tickWidth > 0f ? tickWidth : vis.mainLine.startWidth;
            tickLR.startWidth = w;
            tickLR.endWidth = w;

            // Renderers from index used onward are hidden below, so as the ball moves closer the
            // surplus ticks vanish.
            used = i + 1;
        }

        for (int i = used; i < vis.tickLines.Count; i++)
        {
            var tickLR = vis.tickLines[i];
            if (tickLR == null)
                continue;

            tickLR.positionCount = 0;
            tickLR.enabled = false;
        }
    }
    public override void RandomizePower()
    {
        base.RandomizePower();

        // Replaces the base power with a random value from 0.1 to 10.
        bonkPower = Random.Range(.1f, 10f);
        
    }
}
