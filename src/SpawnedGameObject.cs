/*
 * Controls the life of a pooled spawned object: Update counts down its lifetime, watches fixed Y
 * limits and play bounds, and raises a floor-fall event, calling Kill when a limit is hit.
 * OnEnable subscribes to pause and game-state events and OnDisable unsubscribes them and hands the
 * object back to the pool manager picked by poolSource, so Kill only needs to play death effects
 * and deactivate. The spawner calls OnSpawn, which plays spawn effects and starts frame-delayed
 * coroutines that settle the floor flag, death-FX suppression and temporary collider disabling.
 * IgnoreCollider keeps per-collider reference counts so overlapping ignore timers restore
 * collisions only when the last one ends.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using Random = UnityEngine.Random;

public class SpawnedGameObject : MonoBehaviour, ISpawnBehavior
{
    public bool destroyOnOutOfBounds = true;
    [Tooltip("Time in seconds before deactivation")]
    public bool limitedLifetime = true;
    /// <summary>
    /// Copied into lifetimeCountdown on enable and by SetNewLifetime; Update subtracts frame time
    /// from the copy, not from this value.
    /// </summary>
    public float lifetime = 3f;

    [HeaderAttribute("Handles all pause and deactivation logic")]
    public PooledObjectData pooledObject;

    private Rigidbody2D rb;
    private Vector2 prePauseVelocity;

    public enum PoolSource
    {
        GameSingleton,
        Singleton,
        MarbleSingleton
    }

    /// <summary>
    /// Chooses which singleton's ObjectPoolManager OnDisable returns this object to.
    /// </summary>
    public PoolSource poolSource;

    
    public bool destroyOnLeaveYUpperBound;

    public bool canHaveBallAsChild;
    public bool onlyCountdownWhileBouncing;
    public TMP_Text lifeTimeText;
    float lifetimeCountdown;

    /// <summary>
    /// True means the floor-fall event must not fire now, either because it already fired for this
    /// drop or the object has not settled yet.
    /// </summary>
    private bool hasFallenThroughFloor = true;
    public bool callFallThruFloor = true;

    public enum DeactivateType
    {
        endOfShot,
        endOfRound
    }

    public DeactivateType deactivateType;

    /// <summary>
    /// The fall event triggers below -4.5 and the flag re-arms only above -4.0, a 0.5 band that
    /// stops jitter around the floor from firing repeated events.
    /// </summary>
    private const float floorY = -4.5f;

    [HideInInspector]
    public Item spawnerItem;

    [Tooltip("If true, disables all attached Collider2D on spawn, then re-enables after a short delay.")]
    public bool disableCollidersOnSpawn;

    [Tooltip("Seconds to wait before restoring colliders.")]
    public float reactivateCollidersDelay = 0.1f;

    /// <summary>
    /// Kept in a field so OnDisable can re-enable colliders when the object is deactivated before
    /// the delay coroutine finishes.
    /// </summary>
    List<Collider2D> _collidersToggledOff;

    private Coroutine deactivateRoutine = null;

    public bool pauseRigidbodyOnShotEnd;
    /// <summary>
    /// Set while the body is frozen at shot end; GameUnPausedListener reads it so unpausing does
    /// not re-simulate a body frozen at shot end.
    /// </summary>
    bool _pausedByShotEnd;
    Vector2 _shotEndSavedVel;
    float _shotEndSavedAngularVel;

    [Tooltip("If true, restores the saved velocity when Bounce state starts again.")]
    public bool restoreVelocityOnBounceEnter = true;

    public bool immuneFromKilling;

    public SFXInfo spawnSFX;
    public PooledObjectData
        spawnVFX;

    public MoreMountains.Feedbacks.MMF_Player spawnFeel;
    public PooledObjectData deathVFX;
    public SFXInfo deathSFX;
    /// <summary>
    /// Set on enable and cleared one frame after OnSpawn, so a Kill in that first frame deactivates
    /// without death effects.
    /// </summary>
    private bool _suppressDeathFXThisFrame;

    public bool shakeScreenOnSpawn;
    public float screenShakeIntensity;
    public float fadeOutSpriteDuration = .4f;
    public float fadeOutSpriteIntensity = 1f;
    public enum FadeOutSpriteType
    {
        none,
        scaleUp,
        floatUp
    }

    public FadeOutSpriteType fadeOutSpriteType;

    public SpriteRenderer srForFadeOut;
    
    private void Update()
{
    // While paused nothing counts down or checks bounds, so no Kill happens from Update.
    if (Singleton.Instance.pauseManager.isPaused) return;

    if (limitedLifetime)
    {
        if (onlyCountdownWhileBouncing)
        {
            if (GameStateMachine.IsInBounceState())
                lifetimeCountdown -= Time.deltaTime;
        }
        else
        {
            lifetimeCountdown -= Time.deltaTime;
        }

        if (lifeTimeText)
        {
            if (GameStateMachine.IsInBounceState()) lifeTimeText.gameObject.SetActive(true);
            else lifeTimeText.gameObject.SetActive(false);
            // F0 rounds to whole seconds, for example 2.6 shows "3" and 0.4 shows "0".
            lifeTimeText.text = string.Format("{0:F0}", lifetimeCountdown);
        }

        if (lifetimeCountdown <= 0f)
        {
            Kill();
        }
    }

    if (destroyOnLeaveYUpperBound)
    {
        if (transform.position.y > 5f)
        {
            Kill();
        }
    }

    if (callFallThruFloor)
    {
        // Mark as "fallen through" when we drop below the floor and still have negative Y velocity
        if (transform.position.y < floorY && !hasFallenThroughFloor && rb != null && rb.linearVelocity.y < 0f)
        {
            // Setting the flag before invoking means the event fires once per drop below the
            // floor.
            hasFallenThroughFloor = true;
            if (GameSingleton.Instance != null)
            {
                GameStateMachine.rbFellThroughFloorEvent?.Invoke(rb, spawnerItem);
            }
        }
    }

    // Reset flag when we go back above the floor
    if (transform.position.y > floorY + 0.5f && hasFallenThroughFloor)
    {
        hasFallenThroughFloor = false;
    }

    // Deactivating here skips Kill, so no death effects play and child balls are not detached;
    // OnDisable still returns the object to the pool.
    if (transform.position.y < -15f)
    {
        gameObject.SetActive(false);
        return;
    }
    
    if (destroyOnOutOfBounds)
    {
        bool inBounds = Singleton.Instance.boundsManager.IsObjectInPlayBounds(gameObject);
        if (!inBounds)
        {
            Kill();
        }
    }
}


    void OnEnable()
    {
        lifetimeCountdown = lifetime;
        // Takes the first Rigidbody2D found on this object or its children; every physics freeze
        // and restore below acts on that one body.
        rb = GetComponentInChildren<Rigidbody2D>();
        // An object enabled below the floor starts flagged so it does not immediately report a
        // fall.
        if (transform.position.y < floorY)
            hasFallenThroughFloor = true;
        else
            hasFallenThroughFloor = false;

        _suppressDeathFXThisFrame = true;

        // Static events hold references to this instance, so each subscription has a matching
        // removal in OnDisable.
        PauseManager.GamePausedEvent += GamePausedListener;
        PauseManager.GameUnPausedEvent += GameUnPausedListener;
        GameStateMachine.ExitingBounceStateAction += BounceStateExitedListener;
        GameStateMachine.ClearBoardAction += BoardClearedListener;
        GameStateMachine.EnteringBounceStateAction += EnteringBounceStateListener;
    }

    void OnDisable()
    {
        PauseManager.GamePausedEvent -= GamePausedListener;
        PauseManager.GameUnPausedEvent -= GameUnPausedListener;
        GameStateMachine.ExitingBounceStateAction -= BounceStateExitedListener;
        GameStateMachine.ClearBoardAction -= BoardClearedListener;
        GameStateMachine.EnteringBounceStateAction -= EnteringBounceStateListener;

        if (_collidersToggledOff != null)
        {
            for (int i = 0; i < _collidersToggledOff.Count; i++)
                if (_collidersToggledOff[i]) _collidersToggledOff[i].enabled = true;
            _collidersToggledOff = null;
        }
        // Deactivation stops pending UnignoreAfter coroutines, so their counts are dropped here
        // too.
        _ignoreRefCounts.Clear();

        var mgr = GetMgr();
        // Without an initialized manager or a pooledObject, the object just stays inactive instead
        // of being pooled.
        if (mgr == null || !mgr.IsInitialized || pooledObject == null)
        {
            return;
        }

        mgr.ReturnToPoolDeferred(pooledObject, gameObject);
    }

    IEnumerator ClearDeathFXSuppressionNextFrame()
    {
        yield return null;
        _suppressDeathFXThisFrame = false;
    }

    void PlayDeathFX()
    {
        if (_suppressDeathFXThisFrame)
        {
            return;
        }

        if (deathVFX != null)
        {
            deathVFX.Spawn(transform.position, default(Quaternion));
        }

        deathSFX.Play(transform.position);
        if (fadeOutSpriteType == FadeOutSpriteType.none)
        {
            return;
        }

        //try for inspector sprite first, then in children
        var sr = srForFadeOut;
        if (!sr)
        {
            sr = GetComponentInChildren<SpriteRenderer>();
        }
        if (!sr)
        {
            return;
        }

        switch (fadeOutSpriteType)
        {
            case FadeOutSpriteType.none:
                return;
            case FadeOutSpriteType.scaleUp:
                Singleton.Instance.floaterManager.SpawnScaleSpriteFadeOut(sr, fadeOutSpriteIntensity, fadeOutSpriteDuration);
                return;
            case FadeOutSpriteType.floatUp:
                Singleton.Instance.floaterManager.SpawnFloatUpSpriteFadeOut(sr, fadeOutSpriteIntensity, fadeOutSpriteDuration);
                return;
            default:
                // Reached only by an enum value outside the declared members.
                throw new System.ArgumentOutOfRangeException();
        }
    }



    void GamePausedListener()
    {
        if (rb != null)
        {
            // Saved so unpausing restores the same velocity after simulation was off.
            prePauseVelocity = rb.linearVelocity;
            rb.simulated = false;
        }
    }

    void GameUnPausedListener()
    {
        if (rb != null)
        {
            rb.linearVelocity = prePauseVelocity;
            rb.simulated = !_pausedByShotEnd;
        }
    }

    ObjectPoolManager GetMgr()
    {
        switch (poolSource)
        {
            case PoolSource.GameSingleton:
                return GameSingleton.Instance?.objectPoolManager;
            case PoolSource.Singleton:
                return Singleton.Instance?.objectPoolManager;
            case PoolSource.MarbleSingleton:
                return MarbleSingleton.Instance?.objectPoolManager;
        }

        // An undeclared poolSource value yields null, which makes OnDisable skip pooling.
        return null;
    }


    void BounceStateExitedListener()
    {
        if (deactivateType == DeactivateType.endOfShot)
        {
            Kill();
        }

        // The activeInHierarchy check skips objects that Kill just deactivated above.
        if (pauseRigidbodyOnShotEnd && rb != null && gameObject.activeInHierarchy)
        {
             // When restoring is off, velocity is zeroed first, so the saved values are zero.
             if (!restoreVelocityOnBounceEnter)
                 {
                     rb.linearVelocity = Vector2.zero;
                     rb.angularVelocity = 0f;
                 }

             _shotEndSavedVel = rb.linearVelocity;
            _shotEndSavedAngularVel = rb.angularVelocity;
            rb.simulated = false;
            _pausedByShotEnd = true;
        }
    }

    void BoardClearedListener()
    {
        if (deactivateType == DeactivateType.endOfRound)
        {
            Kill();
        }
    }

    // ----------- calls from spawner script -----------

    public void OnSpawn()
    {
        spawnSFX.Play(transform.position);

        if (spawnVFX!=null)
        {
            spawnVFX.Spawn(transform.position, default(Quaternion));
        }

        if (spawnFeel != null)
        {
            spawnFeel.PlayFeedbacks();
        }

        if (shakeScreenOnSpawn)
        {
            Singleton.Instance.screenShaker.ShakeScreen(screenShakeIntensity);
        }

        // Held true for two frames by the coroutine, then cleared only if the object sits above
        // floorY, so a fresh spawn cannot report a fall during those frames.
        hasFallenThroughFloor = true;
        // A reused pooled instance may still run coroutines from its last life; this stops them
        // all, including pending UnignoreAfter timers, before new ones start.
        StopAllCoroutines();
        StartCoroutine(ResetFellThroughFloorRoutine());
        StartCoroutine(ClearDeathFXSuppressionNextFrame());

        if (disableCollidersOnSpawn)
        {
            StartCoroutine(TemporarilyDisableColliders2D());
        }
    }
    IEnumerator ResetFellThroughFloorRoutine()
    {
        yield return null;
        yield return null;
        if (transform.position.y > floorY)
            hasFallenThroughFloor = false;
    }
        /// <summary>
        /// Turns the limit on and restarts the countdown at the new value.
        /// </summary>
        public void SetNewLifetime(float newLifetime)
        {
            limitedLifetime = true;
            lifetime = newLifetime;
            lifetimeCountdown = newLifetime;
        }

        IEnumerator TemporarilyDisableColliders2D()
        {
            // Gather all 2D colliders on this object and its children
            var cols = GetComponentsInChildren<Collider2D>(includeInactive: false);

            var toggledOff = new List<Collider2D>(cols.Length);
            _collidersToggledOff = toggledOff;
            for (int i = 0; i < cols.Length; i++)
            {
                var c = cols[i];
                if (c && c.enabled)
                {
                    c.enabled = false;
                    toggledOff.Add(c);
                }
            }

            // Use unscaled time so timer still works if time scale changes
            float t = 0f;
            // For example, a 0.1 second delay at 60 frames per second takes about six frames.
            while (t < reactivateCollidersDelay)
            {
                t += Time.unscaledDeltaTime;
                yield return null;
            }

            // Guard: object might have been despawned to pool during the wait
            if (!gameObject || !gameObject.activeInHierarchy)
                yield break;

            // Re-enable only the ones we turned off (keeps disabled ones disabled)
            for (int i = 0; i < toggledOff.Count; i++)
            {
                if (toggledOff[i]) toggledOff[i].enabled = true;
            }
            _collidersToggledOff = null;
        }
        
        /// <summary>
        /// Counts how many ignore requests are active per foreign collider; collisions return only
        /// when a collider's count reaches zero.
        /// </summary>
        Dictionary<Collider2D, int> _ignoreRefCounts = new();
        public void IgnoreCollider(Collider2D other, float duration)
        {
            if (other == null) return;

            // Ensure our list is initialized (works pooled/inactive)
            if (_ownCols == null || _ownCols.Count == 0)
                _ownCols = new List<Collider2D>(GetComponentsInChildren<Collider2D>(true));

            for (int i = 0; i < _ownCols.Count; i++)
            {
                var myCol = _ownCols[i];
                if (myCol != null)
                    Physics2D.IgnoreCollision(myCol, other, true);
            }
            
            if (_ignoreRefCounts.TryGetValue(other, out int rc))
                _ignoreRefCounts[other] = rc + 1;
            else
                _ignoreRefCounts[other] = 1;

            // With a duration of zero or less, or while inactive, no timer starts and the pair
            // stays ignored.
            if (duration > 0f && isActiveAndEnabled)
                StartCoroutine(UnignoreAfter(other, duration));
        }

        public void IgnoreColliders(IEnumerable<Collider2D> others, float duration)
        {
            if (others == null) return;
            foreach (var c in others) IgnoreCollider(c, duration);
        }

        /// <summary>
        /// For example, ignore calls of 1 and 2 seconds on the same collider make the count 2;
        /// after 1 second it drops to 1 and stays ignored, after 2 seconds it reaches 0 and
        /// collisions resume.
        /// </summary>
        IEnumerator UnignoreAfter(Collider2D other, float duration)
        {
            yield return new WaitForSeconds(duration);

            if (!_ignoreRefCounts.TryGetValue(other, out int rc))
                yield break;

            rc--;
            if (rc > 0)
            {
                // Someone else (or another hit) still wants it ignored
                _ignoreRefCounts[other] = rc;
                yield break;
            }

            _ignoreRefCounts.Remove(other);

            if (_ownCols == null || _ownCols.Count == 0)
                _ownCols = new List<Collider2D>(GetComponentsInChildren<Collider2D>(true));

            for (int i = 0; i < _ownCols.Count; i++)
            {
                var myCol = _ownCols[i];
                if (myCol != null && other != null)
                    Physics2D.IgnoreCollision(myCol, other, false);
            }
        }

        /// <summary>
        /// Cached colliders of this object and its children, inactive ones included, filled lazily
        /// by the ignore methods.
        /// </summary>
        List<Collider2D> _ownCols;
        
        void EnteringBounceStateListener()
        {
            // Only a body frozen by BounceStateExitedListener is resumed; other bodies are left as
            // they are.
            if (!_pausedByShotEnd || rb == null) return;
            rb.simulated = true;
            if (restoreVelocityOnBounceEnter)
                {
                    rb.linearVelocity = _shotEndSavedVel;
                    rb.angularVelocity = _shotEndSavedAngularVel;
                }

            _pausedByShotEnd = false;
        }

        /// <summary>
        /// Balls are unparented and given physics and colliders back before deactivation so they
        /// are not hidden along with this object; SetActive(false) then runs OnDisable, which
        /// returns the object to the pool.
        /// </summary>
        public void Kill()
        {
            if (canHaveBallAsChild)
            {
                var balls = GetComponentsInChildren<Ball>();
                foreach (var ball in balls)
                {
                    ball.transform.SetParent(null);
                    if (ball.rb != null)
                    {
                        ball.rb.simulated = true; // Re-enable physics for detached ball
                    }

                    if (ball.col != null)
                    {
                        ball.col.enabled = true; // Re-enable collider for detached ball
                    }
                }
            }

            PlayDeathFX();
            gameObject.SetActive(false);
        }
}
