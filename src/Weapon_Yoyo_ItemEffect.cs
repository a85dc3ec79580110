using System.Collections;
using UnityEngine;

/// <summary>
/// Turns every active ball into its own yoyo. Each ball runs an independent coroutine, so releasing
/// the fire button ends all of them together.
/// </summary>
public class Weapon_Yoyo_ItemEffect : ItemEffect
{
    [Header("Spawn")]
    public PooledObjectData yoyoPooledObject;
    public Sprite overrideYoyoSprite;

    [SerializeReference, Tooltip("Optional modifiers applied to each spawned yoyo on spawn.")]
    public System.Collections.Generic.List<SpawnedObjectModifier> yoyoModifiers;


    [Header("Bonk Settings")]
    [Tooltip("Base bonk amount the yoyo's Bonker will use (scaled by WP at runtime).")]
    public float bonkValue = 1;
    [Tooltip("Bonks per second while overlapping during activation.")]
    public float bonksPerSecond = 6;

    [Header("Distance Settings")]
    public float minDistance = 0.5f;     // yank-back distance at end
    public float maxDistance = 6.0f;    // how far out when holding
    public float extendDuration = 0.6f; // time to go from current -> max while holding
    public float delayBeforeRetract = 0.8f; // idle max before auto retract
    public float retractDuration = 0.5f; // time to return to min

    [Header("Joint Options")]
    public bool collideConnected = false;

    [Header("Momentum Hold")]
    [Tooltip("How many physics steps to pin the preserved velocity after early release.")]
    public int momentumHoldFixedTicks = 2;

    [Header("FX (optional visuals)")]
    public PooledObjectData extendVFX;   // shown at start of extend
    public PooledObjectData retractVFX;  // shown at start of retract

    [Header("SFX")]
    public SFXInfo startSFX;      // when yoyo is first made active
    public SFXInfo loopSFX;       // while active/transform in progress (looping sample)
    public SFXInfo stopSFX;       // after yoyo is destroyed (early release or timeout)

    [Header("End Pop (optional)")]
    public SFXInfo yankImpactSFX; // right when snapping back (optional)

    // --- Localization ---

    private readonly UnityEngine.Localization.LocalizedString _templateLoc =
         new UnityEngine.Localization.LocalizedString("Effects", "weaponYoyo.template");
    
    public override void TriggerItemEffect(TriggerContext tc)
    {
        // Anchor where the mouse is right now (world)
        Vector2 anchorWorld = Singleton.Instance.playerInputManager.mousePosWorldSpace;

        // Apply to each active ball (starts when weapon pressed)
        foreach (var ball in GameSingleton.Instance.gameStateMachine.activeBalls)
        {
            // The anchor is captured once at trigger time, so moving the cursor afterwards does
            // not move the tether point.
            GameSingleton.Instance.gameStateMachine.StartCoroutine(YoyoRoutine(ball, anchorWorld));
        }
    }

    public override string GetDescription()
    {
        // Read localized tokens (with safe fallbacks)
        string holdTok = LanguageManager.LocalizedOrFallback(LanguageManager.holdWeaponFire, "Hold Weapon Fire");
        string releaseTok = LanguageManager.LocalizedOrFallback(LanguageManager.releaseWeaponFire, "Release Weapon Fire");
        string sBall = LanguageManager.LocalizedOrFallback(LanguageManager.ballSingular, "ball");
        string sBonkV = LanguageManager.LocalizedOrFallback(LanguageManager.bonkVerb, "bonk");
        string wpIcon = LanguageManager.LocalizedOrFallback(LanguageManager.weaponPowerIcon, "WP");

        // Bake numeric values into the template (use named numeric keys)
        if (!_templateLoc.IsEmpty)
        {
            // These named properties fill the template's placeholders. bonkValue shown here is the
            // base value; weapon power is applied only when the bonker is configured.
            return _templateLoc.GetLocalizedString(new {
                ball = sBall,
                hold = holdTok,
                release = releaseTok,
                bonk = sBonkV,
                bonkValue,
                bonksPerSecond,
                wp = wpIcon
            });
        }

        // Fallback format
        return $"Turn each {sBall} into a yoyo. {holdTok}: Extend toward max range. {releaseTok}: Lock and retract.\n" +
                       $"Yoyo will {sBonkV} for {bonkValue:F1}x{wpIcon} at {bonksPerSecond:F1}/s";
    }


                /// <summary>
                /// Phases: extend until extendDuration or release, wait until delayBeforeRetract
                /// seconds after the extend began, then retract to minDistance. A release during
                /// retract keeps the ball's momentum. Every exit after the layer change restores
                /// originalLayer and returns the visual to the pool.
                /// </summary>
                IEnumerator YoyoRoutine(Ball ball, Vector2 anchorWorld)
    {
        // Nothing is spawned or changed before this check, so an early exit needs no cleanup.
        if (ball == null || !ball.gameObject.activeInHierarchy) yield break;

        // ---- Spawn pooled yoyo visual ----
        GameObject yoyoGO = null;
        var lr = (LineRenderer)null;

        if (yoyoPooledObject != null)
        {
            yoyoGO = yoyoPooledObject.Spawn((Vector2)ball.transform.position, Quaternion.identity);
            // Parenting with worldPositionStays keeps the visual on the ball without a jump when
            // it attaches.
            yoyoGO.transform.SetParent(ball.transform, worldPositionStays: true);

            // optional sprite override
            if (overrideYoyoSprite != null)
            {
                var sr = yoyoGO.GetComponentInChildren<SpriteRenderer>();
                if (sr != null) sr.sprite = overrideYoyoSprite;
            }

            // Apply modifiers
            if (this.yoyoModifiers != null)
            {
                for (int i = 0; i < this.yoyoModifiers.Count; i++)
                {
                    var m = this.yoyoModifiers[i];
                    if (m == null) continue;
                    // A throwing modifier is logged and skipped, so the remaining modifiers still
                    // apply and the run continues.
                    try
                    {
                        m.ApplyModifier(yoyoGO);
                    }
                    catch (System.Exception e)
                    {
                        Debug.LogWarning($"Yoyo modifier {m?.GetType().Name} threw an exception: {e.Message}");
                    }
                }
            }

            // Ensure bonker is configured

            var bonker = yoyoGO.GetComponentInChildren<Bonker>();
            if (bonker != null)
            {
                // Weapon power is sampled once at spawn. For example, bonkValue 1 with a
                // multiplier of 1.5 gives 1.5 per bonk for the whole run.
                bonker.bonkValue = bonkValue * Singleton.Instance.playerStats.GetWeaponPowerMult();
                bonker.bonksPerSecond = bonksPerSecond;
                bonker.bonkOverlappingOnTimer = true;
            }

            // grab line renderer if any
            lr = yoyoGO.GetComponent<LineRenderer>();
            // Two points, anchor and ball, rewritten every frame by UpdateLineRenderers.
            if (lr != null) lr.positionCount = 2;
        }

        int originalLayer = ball.gameObject.layer;
        // The ball stays on this layer for the whole run, so any new exit path must restore
        // originalLayer.
        ball.gameObject.layer = LayerMask.NameToLayer("BallWallsOnly");
       
        // ---- Dynamic DistanceJoint2D to a temporary anchor ----
        // We attach a joint to the BALL and anchor at world 'anchorWorld'.
        // We use 'joint.connectedAnchor' set to anchorWorld and keep connectedBody = null.
        var ballRB = ball.rb;
        // This exit happens before the joint exists, so it only undoes the spawn and the layer
        // change.
        if (ballRB == null)
        {
            Cleanup(yoyoGO);
            ball.gameObject.layer = originalLayer;
            yield break;
        }

        // Extension starts from the ball's current distance, so creating the joint never yanks the
        // ball. initialMax is never below that distance. For example, a ball 8 from the anchor
        // with maxDistance 6 gives min = max = 8, and extending changes nothing.
        float initialMin = Vector2.Distance(ballRB.position, anchorWorld);
        float initialMax = Mathf.Max(maxDistance, initialMin);

        var dj = ball.gameObject.AddComponent<DistanceJoint2D>();
        dj.autoConfigureDistance = false; // we'll control distance
        // Acts as a rope, not a rod: the ball moves freely anywhere inside the radius.
        dj.maxDistanceOnly = true;        // only tether upper bound; no pull to reach target distance
        dj.connectedBody = null;
        dj.autoConfigureConnectedAnchor = false;
        dj.connectedAnchor = anchorWorld; // world anchor
        // The floor keeps the joint distance positive when the ball sits on the anchor.
        dj.distance = Mathf.Max(0.01f, initialMin);
        dj.enableCollision = collideConnected;

        // ---- SFX: start + loop ----
        startSFX?.Play(ball.transform.position);
        FMOD.Studio.EventInstance loopInst = default;
        if (loopSFX != null)
        {
            // play for as long as the yoyo lives (we'll also stop explicitly on release or after lifetime)
            float lifetimeEstimate = Mathf.Max(0.05f, extendDuration) + Mathf.Max(0f, delayBeforeRetract) + Mathf.Max(0.05f, retractDuration) + 0.25f;
            loopInst = loopSFX.Play(lifetimeEstimate, ball.transform.position);
        }

        // 1) Extend while holding
        if (extendVFX != null)
            extendVFX.Spawn((Vector2)ball.transform.position, default(Quaternion));

        float startTime = Time.time;
        float t = 0f;
        // The extend phase ends when extendDuration elapses, when the ball is destroyed or
        // inactive, or when weaponFireUp is set.
        while (t < extendDuration && ball && ball.gameObject.activeInHierarchy && !Singleton.Instance.playerInputManager.weaponFireUp)
        {
            // While paused, the timer does not advance but the line is still redrawn. Every branch
            // yields exactly one frame.
            if (Singleton.Instance.pauseManager.isPaused) { UpdateLineRenderers(ref lr); yield return null; continue; }

            t += Time.deltaTime;
            // The Max guards against division by zero when extendDuration is 0.
            float u = Mathf.Clamp01(t / Mathf.Max(0.0001f, extendDuration));
            dj.distance = Mathf.Lerp(initialMin, initialMax, u);

            UpdateLineRenderers(ref lr);
            yield return null;
        }

        // Ensure we sit at max once extension ends without a release
        if (ball && !Singleton.Instance.playerInputManager.weaponFireUp)
            dj.distance = initialMax;

        // 2) Wait at max for a short time
        while (ball && ball.gameObject.activeInHierarchy && (Time.time - startTime) < (delayBeforeRetract))
        {
            if (Singleton.Instance.pauseManager.isPaused) { UpdateLineRenderers(ref lr); yield return null; continue; }
            UpdateLineRenderers(ref lr);
            yield return null;
        }

        // 3) Retract while holding; if released early, preserve velocity and destroy
        if (retractVFX != null && ball)
            retractVFX.Spawn((Vector2)ball.transform.position, default(Quaternion));

        float rt = 0f;
        // If the button was released during extend, this is below initialMax, and retract starts
        // from there.
        float startDist = dj ? dj.distance : minDistance; // may equal initialMax
        while (ball && ball.gameObject.activeInHierarchy && rt < retractDuration)
        {
            // released early -> preserve velocity for a short window, then destroy
            if (Singleton.Instance.playerInputManager.weaponFireUp)
            {
                // The velocity is read before the joint is disabled, then written back so the
                // release keeps the swing.
                var keep = ballRB.linearVelocity;

                // Stop this run's joint and its FX/SFX, but keep the ball from any other yoyo joints intact.
                dj.enabled = false;                 // break this specific connection only
                                                    // (don't touch other components or other joints)
                ballRB.linearVelocity = keep;       // ensure the velocity is preserved at the moment of release
                ballRB.WakeUp();

                // Add a tiny preserver that re-applies the velocity every FixedUpdate for N ticks.
                var preserver = ball.gameObject.AddComponent<VelocityPreserver2D>();
                // Mathf.Max guarantees at least one held physics step even if
                // momentumHoldFixedTicks is 0 or negative.
                preserver.Init(ballRB, keep, ticks: Mathf.Max(1, momentumHoldFixedTicks));

                // Stop loop, play stop SFX, hide line, despawn the visual
                if (loopInst.isValid()) loopInst.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
                stopSFX?.Play(ball.transform.position);
                if (lr != null) lr.positionCount = 0;
                Cleanup(yoyoGO);
                if (ball) ball.gameObject.layer = originalLayer;

                // Destroy only *this* DistanceJoint so other moves/joints are unaffected.
                Object.Destroy(dj);
                yield break;
            }

            // Release is checked before pause, so releasing while paused still ends the run.
            if (Singleton.Instance.pauseManager.isPaused) { UpdateLineRenderers(ref lr); yield return null; continue; }

            rt += Time.deltaTime;
            float u = Mathf.Clamp01(rt / Mathf.Max(0.0001f, retractDuration));
            dj.distance = Mathf.Lerp(startDist, minDistance, u);

            UpdateLineRenderers(ref lr);
            yield return null;
        }

        // Released during retract or after retract: ensure we land on minDistance
        if (ball && ball.gameObject.activeInHierarchy)
        {
            // Same positive floor as at creation.
            dj.distance = Mathf.Max(0.01f, minDistance);
            yankImpactSFX?.Play(ball.transform.position);
        }

        // Stop loop, play stop SFX, hide line, despawn the visual
        if (loopInst.isValid()) loopInst.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
        if (ball) stopSFX?.Play(ball.transform.position);
        if (lr != null) lr.positionCount = 0;
        Cleanup(yoyoGO);
        if (ball) ball.gameObject.layer = originalLayer;
        if (dj != null) Object.Destroy(dj);

        void UpdateLineRenderers(ref LineRenderer lr)
        {
            if (lr == null) return;
            lr.SetPosition(0, anchorWorld);
            lr.SetPosition(1, ballRB.position);
        }
    }

    /// <summary>
    /// Only returns objects to the pool when a pool entry is set. A null yoyoGO is a no-op.
    /// </summary>
    void Cleanup(GameObject yoyoGO)
    {
        // despawn back to pool if we spawned one
        if (yoyoPooledObject != null && yoyoGO != null)
        {
            GameSingleton.Instance.objectPoolManager.ReturnToPool(yoyoPooledObject, yoyoGO);
        }
    }
}
