/*
 * Gives a ball a one-time boost when the effect triggers, scaled by how far the hit point sits
 * above or below where that ball spawned, and can draw live measuring lines with a preview of that
 * boost. Each Ball.BallSpawnedEvent records the ball's spawn Y and, when both pools are assigned,
 * spawns four lines and a text and starts a per-frame tracking coroutine on Singleton.Instance.
 * TriggerItemEffect maps deltaY = hitY - spawnY onto a 0..1 factor between minY and maxY and uses
 * it for bonk value, optional scale and upward velocity, then makes the ball pierce and flashes
 * and fades that ball's visuals. Entering the aim state clears every per-ball dictionary and stops
 * the coroutines, so each shot starts fresh. The two event handlers are attached only between
 * InitializeItemEffect and DestroyItemEffect.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Per-ball state lives in the private collections below, keyed by Ball with at most one entry per
/// ball, and is shared by the event handlers, the trigger and the tracking coroutine.
/// </summary>
[System.Serializable]
public class BoostDependingOnBallDeltaYFromSpawn : ItemEffect
{
    /// <summary>
    /// The factor is clamped, so with the defaults any hit more than 5 units below spawn maps to 0
    /// and any more than 5 above maps to 1; if minY equals maxY the factor is fixed at 0.5.
    /// </summary>
    [Header("DeltaY → Bonk Value")]
    [Tooltip("Min delta Y (hitY - spawnY) for mapping.")]
    public float minY = -5f;
    [Tooltip("Max delta Y (hitY - spawnY) for mapping.")]
    public float maxY = 5f;

    /// <summary>
    /// Flips the factor after normalizing: with the defaults, deltaY 2 gives 0.7 normally and 0.3
    /// when set. The flip also reaches velocity, scale, line colour and the preview text, which all
    /// share the same factor.
    /// </summary>
    [Tooltip("If true, lower deltaY gives a bigger boost (curve is flipped).")]
    public bool lowerIsBetter = false;

    /// <summary>
    /// Both ends are lerped as floats and the result is multiplied by powerMult, so factor 0.7 with
    /// the defaults yields 1.4 × powerMult. A result of exactly zero skips the bonk, trail, scale,
    /// VFX, SFX and floaters, but not the velocity change or piercing.
    /// </summary>
    [SmartValueInclude]
    [Tooltip("Bonk value added at minY / min deltaY.")]
    public double minBonkValueAdd = 0d;
    [SmartValueInclude]
    [Tooltip("Bonk value added at maxY / max deltaY.")]
    public double maxBonkValueAdd = 2d;

    /// <summary>
    /// The target is lerped with the same factor (0.7 with the defaults gives 12) and only replaces
    /// the ball's y velocity when it is larger.
    /// </summary>
    [Header("DeltaY → Y Velocity")]
    [Tooltip("Y velocity applied at minY / min deltaY.")]
    public float minYVel = 5f;
    [Tooltip("Y velocity applied at maxY / max deltaY.")]
    public float maxYVel = 15f;

    /// <summary>
    /// Chooses between AddBonkValueUntilApex, which also receives the spawned trail object, and
    /// plain AddBonkValue.
    /// </summary>
    [Header("Bonk Duration")]
    [Tooltip("If true, the bonk value add only lasts until the ball reaches the apex of its trajectory.")]
    public bool bonkBoostUntilApex = false;
    /// <summary>
    /// When false, MakeBallPierce is called instead; one of the two runs on every trigger that gets
    /// past the early returns.
    /// </summary>
    [Tooltip("If true, the ball will pierce cabbages until it reaches the apex of its trajectory.")]
    public bool pierceUntilApex = true;

    /// <summary>
    /// Scale is added only inside the nonzero-bonk branch and only when the lerped amount exceeds
    /// 0.0001 in magnitude; with both ends at 0 by default nothing is added until RandomizePower
    /// raises maxScaleAdd.
    /// </summary>
    [Header("Scale Boost")]
    [Tooltip("If true, add scale to the ball until it reaches the apex of its trajectory.")]
    public bool scaleBoostUntilApex = false;
    [Tooltip("Scale added at minY / min deltaY.")]
    public float minScaleAdd = 0f;
    [Tooltip("Scale added at maxY / max deltaY.")]
    public float maxScaleAdd = 0f;

    /// <summary>
    /// These visuals exist only when both measuringLineRenderer and measuringText are assigned;
    /// without them the boost still works from the recorded spawn Y.
    /// </summary>
    [Header("Visual Measuring (debug / tuning)")]
    [Tooltip("LineRenderer pooled object used for the measuring lines.")]
    public PooledObjectData measuringLineRenderer;

    [Tooltip("Text pooled object used to show the deltaY value.")]
    public PooledObjectData measuringText;

    /// <summary>
    /// Evaluated once at trigger time with the final factor, so lowerIsBetter flips the colour end
    /// as well; a null gradient leaves the lines white.
    /// </summary>
    [Tooltip("Gradient used to color lines based on normalized t (0 = minY, 1 = maxY).")]
    public Gradient lineColorGradient;

    [Tooltip("How long the measuring visuals should fade out after trigger / end.")]
    public float measuringFadeDuration = 0.25f;

    [Tooltip("Intensity for GenericLineRenderer.PlayFlashFeel.")]
    public float measuringFlashIntensity = 1f;

    [Tooltip("Intensity for GenericSpawnableText.PlayBonkFeel.")]
    public float measuringTextBonkIntensity = 1f;

    /// <summary>
    /// Each vertical piece stops this far short of midY, leaving a gap of twice this value around
    /// the text in the first two layouts.
    /// </summary>
    [Tooltip("Vertical gap above/below the text for the vertical line endpoints.")]
    public float verticalGapFromText = 0.15f;

    /// <summary>
    /// Applied once at spawn through SetWidth; the horizontal width goes to both horizontal
    /// segments and the vertical width to both vertical ones.
    /// </summary>
    [Header("Measuring Line Widths")]
    [Tooltip("Width of the horizontal measuring lines. If <= 0, prefab default is used.")]
    public float horizontalLineWidth = 0.02f;
    [Tooltip("Width of the vertical measuring lines. If <= 0, prefab default is used.")]
    public float verticalLineWidth = 0.02f;

    [Tooltip("Which measuring-line layout to use.")]
    public MeasuringLayoutOption measuringLayout = MeasuringLayoutOption.SpawnHorizThenVertical;

    /// <summary>
    /// Chooses how TrackBallDeltaYCoroutine places the four segments and the text. In the first two
    /// layouts one horizontal segment is collapsed to zero length at the spawn point; the third
    /// uses all four.
    /// </summary>
    public enum MeasuringLayoutOption
    {
        SpawnHorizThenVertical,      // spawn→text horizontal + text→ball vertical
        VerticalAtSpawnThenHorizFromBall, // vertical at spawn X + ball→text horizontal
        DualHorizDualVertical        // Two horizontal + two vertical segments (midpoint based)
    }

    [Header("Boost Visuals")]
    [Tooltip("Trail pooled object to parent to the ball when it gets boosted.")]
    public PooledObjectData boostTrail;
    [Tooltip("VFX to spawn at the boost point.")]
    public PooledObjectData boostVFX;
    [Tooltip("SFX to play at the boost point.")]
    public SFXInfo boostSFX;

    [Header("Floaters")]
    [Tooltip("Color of the pop floater that shows the bonk value gained.")]
    public Color boostFloaterColor = Color.yellow;
    [Tooltip("Scale of the pop floater that shows the bonk value gained.")]
    public float boostFloaterScale = 1f;

    // tracks which balls were boosted during this spawn to prevent double-boost from multiple triggers.
    private readonly HashSet<Ball> boostedBallsThisSpawn = new HashSet<Ball>();

    // store spawn Y per ball so we can compute deltaY on trigger.
    private readonly Dictionary<Ball, float> ballSpawnY = new Dictionary<Ball, float>();

    // active per-ball visuals we’re currently tracking.
    private readonly Dictionary<Ball, MeasuringVisuals> measuringVisuals = new Dictionary<Ball, MeasuringVisuals>();

    // active per-ball measuring coroutines so they don’t persist between benches.
    private readonly Dictionary<Ball, Coroutine> measuringCoroutines = new Dictionary<Ball, Coroutine>();

    /// <summary>
    /// Keeps InitializeItemEffect from adding the handlers twice and lets DestroyItemEffect remove
    /// only handlers that were actually added.
    /// </summary>
    private bool eventsSubscribed = false;

    /// <summary>
    /// Holds one ball's pooled measuring objects. Any field can be null when a pool returned
    /// nothing or the object lacks the component, so every use goes through a null check.
    /// </summary>
    private class MeasuringVisuals
    {
        /// <summary>
        /// Names follow the first layout; the other layouts reposition the same four segments, so a
        /// name does not fix where its segment is drawn.
        /// </summary>
        public GenericLineRenderer horizontalSpawnToText;
        public GenericLineRenderer horizontalBallToText;
        public GenericLineRenderer verticalSpawnToText;
        public GenericLineRenderer verticalBallToText;
        public GenericSpawnableText text;
    }

    public override void InitializeItemEffect()
    {
        base.InitializeItemEffect();

        // Returning early stops a repeated call from attaching a second handler, which would spawn
        // two sets of visuals and start two coroutines per ball.
        if (eventsSubscribed)
            return;

        Ball.BallSpawnedEvent += OnBallSpawned;
        GameStateMachine.EnteringAimStateAction += OnEnteringAimState;

        eventsSubscribed = true;
    }

    public override void DestroyItemEffect()
    {
        // Handlers are detached before the base call, so spawn and aim-state events stop reaching
        // this effect once it is destroyed.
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
        // fresh state when the player can shoot again (e.g. after a bench/new aim).
        boostedBallsThisSpawn.Clear();
        ballSpawnY.Clear();

        // stop all per-ball measuring coroutines so nothing is left running between turns.
        if (Singleton.Instance != null)
        {
            // Stopping a coroutine skips the cleanup after its loop, so the fade loop below does
            // that work instead.
            foreach (var kvp in measuringCoroutines)
            {
                if (kvp.Value != null)
                    Singleton.Instance.StopCoroutine(kvp.Value);
            }
        }

        // make any remaining lines/text fade out quickly so nothing lingers between spawns
        foreach (var kvp in measuringVisuals)
        {
            var v = kvp.Value;
            v.horizontalSpawnToText?.FadeOut(measuringFadeDuration);
            v.horizontalBallToText?.FadeOut(measuringFadeDuration);
            v.verticalSpawnToText?.FadeOut(measuringFadeDuration);
            v.verticalBallToText?.FadeOut(measuringFadeDuration);
            v.text?.FadeOut(measuringFadeDuration);
        }

        // Cleared only after both loops finish, since the dictionaries cannot change while being
        // enumerated; the faded objects are no longer referenced from here.
        measuringCoroutines.Clear();
        measuringVisuals.Clear();
    }

    private void OnBallSpawned(Ball ball)
    {
        if (ball == null)
            return;

        // ensure this ball is not considered "already boosted" for this fresh spawn.
        boostedBallsThisSpawn.Remove(ball);

        // Overwrites any earlier value for the same ball, so a respawned ball is measured from its
        // newest spawn.
        float spawnY = ball.transform.position.y;
        ballSpawnY[ball] = spawnY;

        // spawn visuals: four measuring lines plus the text itself.
        if (measuringLineRenderer != null && measuringText != null && Singleton.Instance != null)
        {
            // All five pooled objects start at the spawn point; TrackBallDeltaYCoroutine moves
            // them as soon as it starts.
            float spawnX = ball.transform.position.x;

            // horizontal spawn → text
            GameObject hSpawnLineGo = measuringLineRenderer.Spawn(new Vector2(spawnX, spawnY), default(Quaternion));
            // horizontal ball → text
            GameObject hBallLineGo = measuringLineRenderer.Spawn(new Vector2(spawnX, spawnY), default(Quaternion));
            // vertical spawn → text
            GameObject vSpawnLineGo = measuringLineRenderer.Spawn(new Vector2(spawnX, spawnY), default(Quaternion));
            // vertical ball → text
            GameObject vBallLineGo = measuringLineRenderer.Spawn(new Vector2(spawnX, spawnY), default(Quaternion));

            // text at spawn position initially
            GameObject textGo = measuringText.Spawn(new Vector2(spawnX, spawnY), default(Quaternion));

            var visuals = new MeasuringVisuals();

            // Takes the GenericLineRenderer from a spawned object and fills in its
            // pooledObjectData when missing. It also forces the child LineRenderer to two
            // world-space points, because the coroutine writes exactly indices 0 and 1 in world
            // coordinates.
            void AssignLine(GameObject go, out GenericLineRenderer glr)
            {
                glr = null;
                if (go == null)
                    return;

                glr = go.GetComponent<GenericLineRenderer>();
                if (glr != null && glr.pooledObjectData == null)
                    glr.pooledObjectData = measuringLineRenderer;

                // Ensure a 2-point LineRenderer in world space for this visual
                var lr = go.GetComponentInChildren<LineRenderer>();
                if (lr != null)
                {
                    lr.positionCount = 2;
                    lr.useWorldSpace = true;
                }
            }

            // assign lines
            AssignLine(hSpawnLineGo, out visuals.horizontalSpawnToText);
            AssignLine(hBallLineGo, out visuals.horizontalBallToText);
            AssignLine(vSpawnLineGo, out visuals.verticalSpawnToText);
            AssignLine(vBallLineGo, out visuals.verticalBallToText);

            // optional explicit widths based on config, if > 0
            static void ApplyWidth(GenericLineRenderer glr, float width)
            {
                if (glr != null && width > 0f)
                    glr.SetWidth(width);
            }

            ApplyWidth(visuals.horizontalSpawnToText, horizontalLineWidth);
            ApplyWidth(visuals.horizontalBallToText, horizontalLineWidth);
            ApplyWidth(visuals.verticalSpawnToText, verticalLineWidth);
            ApplyWidth(visuals.verticalBallToText, verticalLineWidth);

            // assign text
            if (textGo != null)
            {
                var text = textGo.GetComponent<GenericSpawnableText>();
                visuals.text = text;

                if (text != null && text.pooledObjectData == null)
                    text.pooledObjectData = measuringText;
            }

            // Registered before the coroutine starts, because the coroutine looks these visuals up
            // on its first step and exits at once if none are found.
            measuringVisuals[ball] = visuals;

            // The handle is stored so a trigger or the next aim state can stop this ball's
            // tracking.
            var coroutine = Singleton.Instance.StartCoroutine(TrackBallDeltaYCoroutine(ball));
            measuringCoroutines[ball] = coroutine;
        }
    }

    public override void TriggerItemEffect(TriggerContext tc)
    {
        if (tc == null)
            return;

        // rb is needed for the velocity change below, so a ball without it gets no part of the
        // boost and is not marked as boosted.
        Ball ball = tc.ball;
        if (ball == null || ball.rb == null)
            return;

        // only boost once per bench/shot
        if (boostedBallsThisSpawn.Contains(ball))
            return;

        // Marked before any further work, so a second trigger for the same ball in this shot
        // returns above; the mark is cleared on the next aim state or on the ball's next spawn.
        boostedBallsThisSpawn.Add(ball);

        // compute deltaY relative to spawn
        float spawnY;
        // Fallback when no spawn Y is stored, for example after the aim-state clear: the ball's
        // current Y is used and stored, so deltaY becomes the hit point's height relative to the
        // ball at trigger time.
        if (!ballSpawnY.TryGetValue(ball, out spawnY))
        {
            spawnY = ball.transform.position.y;
            ballSpawnY[ball] = spawnY;
        }

        Vector2 hitPoint = tc.point;
        float deltaY = hitPoint.y - spawnY;

        // normalize deltaY
        float t01;
        // Worked example with the defaults (minY -5, maxY 5): deltaY 2 gives 0.7, deltaY 8 clamps
        // to 1 and deltaY -9 clamps to 0.
        if (Mathf.Abs(maxY - minY) < Mathf.Epsilon)
        {
            t01 = 0.5f; // avoid div by zero; treat as middle
        }
        else
        {
            t01 = Mathf.InverseLerp(minY, maxY, deltaY);
        }

        if (lowerIsBetter)
        {
            t01 = 1f - t01;
        }

        // Keeps the factor in 0..1 after the flip, so every lerp below stays between its
        // configured ends.
        t01 = Mathf.Clamp01(t01);

        // bonk value add
        // interpolate between min and max based on normalized deltaY
        double bonkLerped = Mathf.Lerp((float)minBonkValueAdd, (float)maxBonkValueAdd, t01);
        // powerMult scales only the bonk value, not velocity or scale. The absolute-value check
        // treats any nonzero result, negative included, as a boost.
        double bonkValueAdd = bonkLerped * powerMult;
        if (System.Math.Abs(bonkValueAdd) > double.Epsilon)
        {
            GameObject trailGo = null;

            // parent the boost trail to the ball (if assigned)
            if (boostTrail != null)
            {
                // Spawned only for a nonzero bonk; SetParent with worldPositionStays true keeps
                // the trail at its current world position while it follows the ball from now on.
                trailGo = boostTrail.Spawn(ball.transform.position, default(Quaternion));
                // parent it to the ball so it follows physics
                if (trailGo != null)
                    trailGo.transform.SetParent(ball.transform, true);
            }

            // Only the until-apex variant receives the trail object; with plain AddBonkValue the
            // trail stays parented to the ball with no further handling here.
            if (bonkBoostUntilApex)
                ball.AddBonkValueUntilApex(bonkValueAdd, trailGo);
            else
                ball.AddBonkValue(bonkValueAdd);

            // scale boost until apex (same lerped factor)
            if (scaleBoostUntilApex)
            {
                float scaleAdd = Mathf.Lerp(minScaleAdd, maxScaleAdd, t01);
                if (Mathf.Abs(scaleAdd) > 0.0001f)
                {
                    ball.AddScaleUntilApex(scaleAdd);
                }
            }

            // VFX at the hit point
            if (boostVFX != null)
            {
                boostVFX.Spawn(hitPoint, default(Quaternion));
            }

            // SFX at the hit point
            if (boostSFX != null)
            {
                boostSFX.Play(hitPoint);
            }

            if (Singleton.Instance != null && Singleton.Instance.floaterManager != null)
            {
                // F1 rounds to one decimal, so an add of 1.4 shows as "+1.4".
                string text = $"+{bonkValueAdd:F1}";

                // normal pop floater (text)
                Singleton.Instance.floaterManager.SpawnPopFloater(text, hitPoint, boostFloaterColor, boostFloaterScale);

                // optional sprite floater using the owning item's icon
                if (owningItem != null && owningItem.icon != null)
                {
                    // no extra text here, just the icon floats up near the boost
                    Singleton.Instance.floaterManager.SpawnSpriteFloater(
                        string.Empty,
                        hitPoint,
                        owningItem.icon,
                        boostFloaterColor,
                        boostFloaterScale,
                        owningItem.isHolofoil);
                }
            }
        }

        // compute y-velocity target mapped from deltaY
        float yVel = Mathf.Lerp(minYVel, maxYVel, t01);
        // Velocity example: factor 0.7 with the defaults gives 12; a ball rising at 3 is set to
        // 12, one already rising at 14 keeps 14, and x is never changed.
        Vector2 v = ball.rb.linearVelocity;

        // increase Y velocity, but don't fight the existing trajectory or pull it down.
        if (yVel > v.y)
        {
            v.y = yVel;
            ball.rb.linearVelocity = v;
        }

        // ensure the ball can hit cabbages after boosting.
        if (pierceUntilApex)
        {
            // Piercing is applied on every trigger that gets this far, even when the bonk add was
            // zero.
            ball.MakePiercingUntilApex();
        }
        else
        {
            ball.MakeBallPierce();
        }

        // finish the measuring visuals for this ball.
        HandleMeasurementTrigger(ball, t01);
    }

    public override string GetDescription()
    {
        return "";
    }

    /// <summary>
    /// Ends one ball's live measurement at trigger time: stops its coroutine, flashes every line in
    /// the gradient colour for the trigger factor and fades the lines and text. Balls without
    /// registered visuals return at once, whether no pools were assigned or the entry was already
    /// cleared.
    /// </summary>
    private void HandleMeasurementTrigger(Ball ball, float t)
    {
        if (!measuringVisuals.TryGetValue(ball, out MeasuringVisuals visuals))
            return;

        // stop the per-frame tracking coroutine so the line stops following the ball
        if (Singleton.Instance != null && measuringCoroutines.TryGetValue(ball, out var coroutine) && coroutine != null)
        {
            Singleton.Instance.StopCoroutine(coroutine);
        }
        // Removed whether or not StopCoroutine ran, so later lookups find no handle for this ball.
        measuringCoroutines.Remove(ball);

        Color lineColor = Color.white;

        // The local function reads lineColor when it is called, so the gradient colour assigned
        // below is the one applied to every line.
        void FlashLine(GenericLineRenderer glr)
        {
            if (glr == null)
                return;

            glr.SetColor(lineColor);
            glr.PlayFlashFeel(measuringFlashIntensity);
            glr.FadeOut(measuringFadeDuration);
        }

        if (lineColorGradient != null)
        {
            lineColor = lineColorGradient.Evaluate(t);
        }

        FlashLine(visuals.horizontalSpawnToText);
        FlashLine(visuals.horizontalBallToText);
        FlashLine(visuals.verticalSpawnToText);
        FlashLine(visuals.verticalBallToText);

        if (visuals.text != null)
        {
            visuals.text.PlayBonkFeel(measuringTextBonkIntensity);
            visuals.text.FadeOut(measuringFadeDuration);
        }

        // remove entry but leave visuals to fade out as spawned
        measuringVisuals.Remove(ball);
    }

    /// <summary>
    /// Redraws one ball's measuring lines and preview text every frame until the ball is destroyed
    /// or inactive in the hierarchy. When HandleMeasurementTrigger or OnEnteringAimState stops it
    /// first, the cleanup after the loop never runs.
    /// </summary>
    private IEnumerator TrackBallDeltaYCoroutine(Ball ball)
    {
        if (ball == null)
            yield break;

        float spawnY;
        // Same fallback as TriggerItemEffect: with no stored spawn Y, the ball's current Y is used
        // and stored.
        if (!ballSpawnY.TryGetValue(ball, out spawnY))
        {
            spawnY = ball.transform.position.y;
            ballSpawnY[ball] = spawnY;
        }

        // Exits at once when no visuals are registered; OnBallSpawned registers them before
        // starting this coroutine.
        if (!measuringVisuals.TryGetValue(ball, out var visuals))
            yield break;

        // cache tracked LineRenderers
        LineRenderer lrHSpawnText = visuals.horizontalSpawnToText != null ? visuals.horizontalSpawnToText.GetComponentInChildren<LineRenderer>() : null;
        LineRenderer lrHBallText = visuals.horizontalBallToText != null ? visuals.horizontalBallToText.GetComponentInChildren<LineRenderer>() : null;
        LineRenderer lrVSpawnText = visuals.verticalSpawnToText != null ? visuals.verticalSpawnToText.GetComponentInChildren<LineRenderer>() : null;
        LineRenderer lrVBallText = visuals.verticalBallToText != null ? visuals.verticalBallToText.GetComponentInChildren<LineRenderer>() : null;

        // Repeats the AssignLine settings so every SetPosition(1, …) below has a second point to
        // write to.
        void FinalizeLineRenderer(LineRenderer lr)
        {
            if (lr == null)
                return;

            lr.useWorldSpace = true;
            if (lr.positionCount < 2)
                lr.positionCount = 2;
        }

        FinalizeLineRenderer(lrHSpawnText);
        FinalizeLineRenderer(lrHBallText);
        FinalizeLineRenderer(lrVSpawnText);
        FinalizeLineRenderer(lrVBallText);

        // cache text for updates
        var tmpText = visuals.text != null ? visuals.text.GetComponentInChildren<TMPro.TMP_Text>() : null;

        // Read on the coroutine's first step, which runs inside StartCoroutine in OnBallSpawned,
        // so it matches the spawn position; every point is drawn at z 0.
        float spawnX = ball.transform.position.x;
        float z = 0f;

        // Unity's null check on ball also ends the loop once the ball object has been destroyed.
        while (ball != null && ball.gameObject.activeInHierarchy)
        {
            Vector3 ballPos = ball.transform.position;
            float ballX = ballPos.x;
            float hitY = ballPos.y;

            // compute midPoint and positions per layout
            float midX = 0f;
            float midY = 0f;

            // Used as both ends of the zero-length segments in the first two layouts.
            Vector3 spawnPos = new Vector3(spawnX, spawnY, z);

            switch (measuringLayout)
            {
                // Example: spawn (0,0), ball (3,4), gap 0.15: horizontal (0,0)→(3,0), vertical at
                // x 3 split into 0→1.85 and 2.15→4, text at (3,2).
                case MeasuringLayoutOption.SpawnHorizThenVertical:
                    // original: spawn→text horizontal, text→ball vertical
                    midX = ballX;
                    midY = (spawnY + hitY) * 0.5f;

                    if (lrHSpawnText != null)
                    {
                        lrHSpawnText.SetPosition(0, new Vector3(spawnX, spawnY, z));
                        lrHSpawnText.SetPosition(1, new Vector3(ballX, spawnY, z));
                    }

                    if (lrHBallText != null)
                    {
                        // not really used in this layout, but keep a harmless zero‑length line
                        lrHBallText.SetPosition(0, spawnPos);
                        lrHBallText.SetPosition(1, spawnPos);
                    }

                    // vertical: endpoints split around midPoint so the text is between
                    if (lrVSpawnText != null || lrVBallText != null)
                    {
                        float gap = verticalGapFromText;
                        // Below spawn the split swaps sides: spawnY 0 and hitY -4 give pieces
                        // 0→-1.85 and -2.15→-4.
                        if (hitY >= spawnY)
                        {
                            // ball is above spawn
                            Vector3 vStart = new Vector3(ballX, spawnY, z);
                            Vector3 vMidBelow = new Vector3(ballX, midY - gap, z);
                            Vector3 vMidAbove = new Vector3(ballX, midY + gap, z);
                            Vector3 vEnd = new Vector3(ballX, hitY, z);

                            if (lrVSpawnText != null)
                            {
                                lrVSpawnText.SetPosition(0, vStart);
                                lrVSpawnText.SetPosition(1, vMidBelow);
                            }
                            if (lrVBallText != null)
                            {
                                lrVBallText.SetPosition(0, vMidAbove);
                                lrVBallText.SetPosition(1, vEnd);
                            }
                        }
                        else
                        {
                            // ball is below spawn: flip the vertical ordering
                            Vector3 vStart = new Vector3(ballX, spawnY, z);
                            Vector3 vMidAbove = new Vector3(ballX, midY + gap, z);
                            Vector3 vMidBelow = new Vector3(ballX, midY - gap, z);
                            Vector3 vEnd = new Vector3(ballX, hitY, z);

                            if (lrVSpawnText != null)
                            {
                                lrVSpawnText.SetPosition(0, vStart);
                                lrVSpawnText.SetPosition(1, vMidAbove);
                            }
                            if (lrVBallText != null)
                            {
                                lrVBallText.SetPosition(0, vMidBelow);
                                lrVBallText.SetPosition(1, vEnd);
                            }
                        }
                    }
                    break;

                // Example: spawn (0,0), ball (3,4), gap 0.15: vertical at x 0 split into 0→1.85
                // and 2.15→4, horizontal (3,4)→(0,4), text at (0,2).
                case MeasuringLayoutOption.VerticalAtSpawnThenHorizFromBall:
                    // previous style: spawn→text vertical, text→ball horizontal

                    // recompute midPoint around X = spawnX and current Y midpoint
                    midX = spawnX;
                    midY = (spawnY + hitY) * 0.5f;

                    // horizontal: ball→text only
                    if (lrHBallText != null)
                    {
                        lrHBallText.SetPosition(0, new Vector3(ballX, hitY, z));
                        lrHBallText.SetPosition(1, new Vector3(spawnX, hitY, z));
                    }

                    // horizontal spawn→text kept as a harmless zero-length segment
                    if (lrHSpawnText != null)
                    {
                        lrHSpawnText.SetPosition(0, spawnPos);
                        lrHSpawnText.SetPosition(1, spawnPos);
                    }

                    // vertical: spawn→hit, but split into two pieces around midPoint
                    if (lrVSpawnText != null || lrVBallText != null)
                    {
                        float gap = verticalGapFromText;
                        if (hitY >= spawnY)
                        {
                            // ball is above spawn
                            Vector3 vStart = new Vector3(spawnX, spawnY, z);
                            Vector3 vMidBelow = new Vector3(spawnX, midY - gap, z);
                            Vector3 vMidAbove = new Vector3(spawnX, midY + gap, z);
                            Vector3 vEnd = new Vector3(spawnX, hitY, z);

                            if (lrVSpawnText != null)
                            {
                                lrVSpawnText.SetPosition(0, vStart);
                                lrVSpawnText.SetPosition(1, vMidBelow);
                            }
                            if (lrVBallText != null)
                            {
                                lrVBallText.SetPosition(0, vMidAbove);
                                lrVBallText.SetPosition(1, vEnd);
                            }
                        }
                        else
                        {
                            // ball is below spawn: flip the vertical ordering
                            Vector3 vStart = new Vector3(spawnX, spawnY, z);
                            Vector3 vMidAbove = new Vector3(spawnX, midY + gap, z);
                            Vector3 vMidBelow = new Vector3(spawnX, midY - gap, z);
                            Vector3 vEnd = new Vector3(spawnX, hitY, z);

                            if (lrVSpawnText != null)
                            {
                                lrVSpawnText.SetPosition(0, vStart);
                                lrVSpawnText.SetPosition(1, vMidAbove);
                            }
                            if (lrVBallText != null)
                            {
                                lrVBallText.SetPosition(0, vMidBelow);
                                lrVBallText.SetPosition(1, vEnd);
                            }
                        }
                    }
                    break;

                // Example: spawn (0,0), ball (4,6), gap 0.15: midX 2, midY 3; horizontals
                // (0,0)→(2,0) and (4,6)→(2,6); verticals (2,0)→(2,3.15) and (2,6)→(2,2.85); text
                // at (2,3).
                case MeasuringLayoutOption.DualHorizDualVertical:
                    // four segments split by a midpoint on the horizontal line only (x differs)
                    // horizontal midpoint for X split
                    midX = (spawnX + ballX) * 0.5f;
                    midY = (spawnY + hitY) * 0.5f;

                    // 1) spawn → (midX, spawnY)
                    if (lrHSpawnText != null)
                    {
                        Vector3 p1a = new Vector3(spawnX, spawnY, z);
                        Vector3 p1b = new Vector3(midX, spawnY, z);
                        lrHSpawnText.SetPosition(0, p1a);
                        lrHSpawnText.SetPosition(1, p1b);
                    }

                    // 2) (ballX, hitY) → (midX, hitY)
                    if (lrHBallText != null)
                    {
                        Vector3 p2a = new Vector3(ballX, hitY, z);
                        Vector3 p2b = new Vector3(midX, hitY, z);
                        lrHBallText.SetPosition(0, p2a);
                        lrHBallText.SetPosition(1, p2b);
                    }

                    // vertical: also split around midPoint so the text is middled
                    // 3) (midX, spawnY) → (midX, midY)
                    if (lrVSpawnText != null)
                    {
                        // Reads back the endpoint just written in step 1, so steps 1 and 2 must
                        // run before 3 and 4; if a horizontal line is missing, the same point is
                        // rebuilt from midX.
                        Vector3 v1 = lrHSpawnText != null
                            ? lrHSpawnText.GetPosition(1) // (midX, spawnY)
                            : new Vector3(midX, spawnY, z);
                        Vector3 v2 = new Vector3(midX, midY + verticalGapFromText, z);

                        lrVSpawnText.SetPosition(0, v1);
                        lrVSpawnText.SetPosition(1, v2);
                    }

                    // 4) (midX, hitY) → (midX, midY)
                    if (lrVBallText != null)
                    {
                        Vector3 v3 = lrHBallText != null
                            ? lrHBallText.GetPosition(1) // (midX, hitY)
                            : new Vector3(midX, hitY, z);
                        Vector3 v4 = new Vector3(midX, midY - verticalGapFromText, z);

                        lrVBallText.SetPosition(0, v3);
                        lrVBallText.SetPosition(1, v4);
                    }
                    break;
            }

            // middle text
            if (tmpText != null)
            {
                // Same mapping as TriggerItemEffect, so the preview shows the bonk a trigger would
                // add if its hit point were at the ball's current height, to two decimals (1.4 ×
                // powerMult 1 shows "+1.40").
                float deltaY = hitY - spawnY;

                float t;
                if (Mathf.Abs(maxY - minY) < Mathf.Epsilon)
                {
                    t = 0.5f; // avoid div by zero; treat as middle
                }
                else
                {
                    t = Mathf.InverseLerp(minY, maxY, deltaY);
                }

                if (lowerIsBetter)
                {
                    t = 1f - t;
                }

                t = Mathf.Clamp01(t);

                // what bonk the item would gain for this hit
                double lerped = Mathf.Lerp((float)minBonkValueAdd, (float)maxBonkValueAdd, t);
                double bonkPreview = lerped * powerMult;
                tmpText.text = $"+{bonkPreview:F2}";
                // The text sits at the layout's midpoint: ball X in the first layout, spawn X in
                // the second, halfway between them in the third, always at the mid height.
                tmpText.transform.position = new Vector3(midX, midY, z);
            }

            // Waits one frame between redraws.
            yield return null;
        }

        // ball destroyed/invalidated before we got a trigger:
        if (measuringVisuals.TryGetValue(ball, out var remaining))
        {
            // Reached only when the loop ended on its own, meaning the ball went away before a
            // trigger; its visuals are faded and their entry removed.
            remaining.horizontalSpawnToText?.FadeOut(measuringFadeDuration);
            remaining.horizontalBallToText?.FadeOut(measuringFadeDuration);
            remaining.verticalSpawnToText?.FadeOut(measuringFadeDuration);
            remaining.verticalBallToText?.FadeOut(measuringFadeDuration);
            remaining.text?.FadeOut(measuringFadeDuration);
            measuringVisuals.Remove(ball);
        }

        // The coroutine entry is removed only when the loop ended on its own; a stopped coroutine
        // never reaches this line.
        measuringCoroutines.Remove(ball);
    }

    /// <summary>
    /// Changes only the upper ends: maxBonkValueAdd becomes 0.25 to 50 and maxScaleAdd 0 to 5,
    /// while the min ends keep their values, so the factor-1 end of each mapping varies. Scale is
    /// still added only when scaleBoostUntilApex is set.
    /// </summary>
    public override void RandomizePower()
    {
        base.RandomizePower();
        // randomize our magnitude for the upper bonk end.
        maxBonkValueAdd = Random.Range(0.25f, 50f);

        // also randomize scale magnitude so runs feel different.
        maxScaleAdd = Random.Range(0f, 5f);
    }
}
