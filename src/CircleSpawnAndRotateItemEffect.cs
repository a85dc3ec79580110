/*
 * Spawns a ring of pooled objects around the trigger point and keeps them circling it.
 * TriggerItemEffect picks the center, returns any earlier ring to the pool, spawns the number
 * given by quantity at equal angle steps, and stores each object with its base angle in
 * _orbitingObjects. OrbitRoutine then runs as a coroutine hosted on the game state machine: each
 * frame it advances one shared angle and places every object at that angle plus its own offset.
 * Events subscribed in InitializeItemEffect call KillOrbiters at the end of a shot or of a round,
 * depending on killType, and DestroyItemEffect unsubscribes them before cleaning up.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// On trigger: spawns `quantity` pooled objects evenly spaced around a circle around the trigger position.
/// All of them rotate around that position continuously.
/// </summary>
[Serializable]
public class CircleSpawnAndRotateItemEffect : ItemEffect
{
    /// <summary>
    /// Pairs a spawned object with its fixed place on the ring; the routine adds the shared
    /// rotation angle to this offset, so the spacing between objects stays constant.
    /// </summary>
    [Serializable]
    private struct OrbitRecord
    {
        public GameObject go;          // The spawned object
        public float angleOffsetDeg;   // Base angle in degrees around circle

        public OrbitRecord(GameObject g, float angle)
        {
            go = g;
            angleOffsetDeg = angle;
        }
    }

    /// <summary>
    /// Shared by the spawn, orbit, freeze and kill paths; entries whose object was destroyed are
    /// pruned lazily in OnItemFrozen and OrbitRoutine.
    /// </summary>
    private readonly List<OrbitRecord> _orbitingObjects = new List<OrbitRecord>();
    /// <summary>
    /// Handle of the coroutine running on the game state machine, kept so it can be stopped; null
    /// when no orbit is running.
    /// </summary>
    private Coroutine _orbitRoutine;
    /// <summary>
    /// Captured once per trigger, so the ring does not follow the ball afterwards.
    /// </summary>
    private Vector2 _center;
    /// <summary>
    /// Rotation accumulated since the last trigger, in degrees; it grows without wrapping, which
    /// Cos and Sin handle for any value.
    /// </summary>
    private float _currentAngleDeg;
    /// <summary>
    /// Makes HookEvents and UnhookEvents idempotent, so each handler is subscribed at most once.
    /// </summary>
    private bool _eventsHooked;

    public enum KillType
    {
        EndOfShot,
        EndOfRound
    }

    [Header("Orbiting Object Pool")]
    [Tooltip("Pooled prefab that will be spawned and rotated in a circle.")]
    public PooledObjectData pooledObject;

    [Header("Circle Settings")]
    [SmartValueInclude]
    public DifficultyInt quantity = new DifficultyInt();   // Minimum 1 enforced at runtime
    public float radius = 2f;                              // Circle radius in world units
    [Tooltip("Degrees per second, positive = CCW, negative = CW.")]
    public float angularVelocityDegPerSecond = 90f;        // Uniform angular speed

    [Header("Pause Options")]
    [Tooltip("If true, rotation pauses while the game is paused.")]
    public bool pauseWhilePaused = true;
    [Tooltip("If true, rotation pauses whenever we are NOT in Bounce state.")]
    public bool pauseWhileNotInBounceState;

    [Tooltip("When the circle should be killed (children returned to pool).")]
    public KillType killType;
    [Header("Lifetime")]
    [Tooltip("If true, spawned orbiters are returned to the pool when this ItemEffect is destroyed.")]
    public bool destroySpawnedOnItemDestroy = true;

    public override void InitializeItemEffect()
    {
        base.InitializeItemEffect();
        // Subscribing here keeps the kill events live for the item's lifetime, even before the
        // first trigger.
        HookEvents();
    }

    public override void DestroyItemEffect()
    {
        // Unhooking first stops shot-end or board-clear events from reaching this effect while it
        // is being torn down.
        UnhookEvents();

        // If we own kill behavior, we can clean up on destroy.
        if (destroySpawnedOnItemDestroy)
        {
            KillOrbiters(returnToPool: true);
        }
        else
        {
            // Orbiters stay where they are and stay in the list, but no longer move.
            StopOrbitRoutine();
        }

        base.DestroyItemEffect();
    }

    public override void OnItemFrozen()
    {
        // Walks backwards so that RemoveAt does not skip the next entry. The orbit loop also skips
        // hidden objects, because it ignores anything not active in the hierarchy.
        for (int i = _orbitingObjects.Count - 1; i >= 0; i--)
        {
            var rec = _orbitingObjects[i];
            if (rec.go == null)
            {
                _orbitingObjects.RemoveAt(i);
                continue;
            }

            rec.go.SetActive(false);
        }
    }

    public override void OnItemUnfrozen()
    {
        // The shared angle keeps advancing while objects are hidden, so reactivated objects jump
        // to their current ring position on the next frame.
        for (int i = 0; i < _orbitingObjects.Count; i++)
        {
            var rec = _orbitingObjects[i];
            if (rec.go != null)
            {
                rec.go.SetActive(true);
            }
        }
    }

    public override void TriggerItemEffect(TriggerContext tc)
    {
        // Without a prefab nothing can spawn, so any existing ring is left untouched.
        if (pooledObject == null)
        {
            return;
        }

        // Determine center: ball / point / fallback
        if (tc != null)
        {
            // A ball with a rigidbody takes priority over the context point; a null context puts
            // the ring at the world origin.
            if (tc.ball != null && tc.ball.rb != null)
            {
                _center = tc.ball.rb.position;
            }
            else
            {
                _center = tc.point;
            }
        }
        else
        {
            _center = Vector2.zero;
        }

        // Clear old orbiters (returning to pool)
        KillOrbiters(returnToPool: true);

        // Resetting the angle makes the new ring start with its first object at 0 degrees,
        // directly to the right of the center.
        _orbitingObjects.Clear();
        _currentAngleDeg = 0f;

        // For a quantity of 4 the step is 90 degrees, which places objects at 0, 90, 180 and 270;
        // Max keeps the divisor at least 1.
        int count = Mathf.Max(1, GetQuantity());
        float angleStepDeg = 360f / count;

        for (int i = 0; i < count; i++)
        {
            float angleDeg = angleStepDeg * i;
            float angleRad = angleDeg * Mathf.Deg2Rad;

            Vector2 startPos = _center + new Vector2(Mathf.Cos(angleRad), Mathf.Sin(angleRad)) * radius;
            GameObject go = pooledObject.Spawn(startPos, default(Quaternion));

            // A failed spawn is skipped without shifting the others, which leaves a gap at that
            // angle.
            if (go == null)
            {
                continue;
            }

            // Apply spawned object modifiers
            if (spawnedObjectModifiers != null)
            {
                for (int j = 0; j < spawnedObjectModifiers.Count; j++)
                {
                    var modifier = spawnedObjectModifiers[j];
                    // Null entries in the serialized modifier list are skipped.
                    modifier?.ApplyModifier(go);
                }
            }

            _orbitingObjects.Add(new OrbitRecord(go, angleDeg));
        }

        // No routine starts if every spawn failed.
        if (_orbitingObjects.Count > 0)
        {
            StartOrbitRoutine();
        }
    }

    #region Orbit Routine

    private void StartOrbitRoutine()
    {
        // The coroutine is hosted on the game state machine rather than on this effect; if that is
        // missing, the objects stay at their spawn positions.
        var gsm = GameSingleton.Instance != null ? GameSingleton.Instance.gameStateMachine : null;
        if (gsm == null)
        {
            return;
        }

        // Stopping the old handle first keeps two routines from advancing the angle at once.
        if (_orbitRoutine != null)
        {
            gsm.StopCoroutine(_orbitRoutine);
        }

        _orbitRoutine = gsm.StartCoroutine(OrbitRoutine());
    }

    private void StopOrbitRoutine()
    {
        var gsm = GameSingleton.Instance != null ? GameSingleton.Instance.gameStateMachine : null;
        if (gsm != null && _orbitRoutine != null)
        {
            gsm.StopCoroutine(_orbitRoutine);
        }

        // Cleared even when the state machine is gone, so a later start does not stop a stale
        // handle.
        _orbitRoutine = null;
    }

    private IEnumerator OrbitRoutine()
    {
        // Ends by itself once every orbiter is gone.
        while (_orbitingObjects.Count > 0)
        {
            // Remove null refs (e.g. destroyed externally)
            for (int i = _orbitingObjects.Count - 1; i >= 0; i--)
            {
                if (_orbitingObjects[i].go == null)
                {
                    _orbitingObjects.RemoveAt(i);
                }
            }

            if (_orbitingObjects.Count == 0)
            {
                break;
            }

            // ---- PAUSE GATING ----
            bool pausedByManager = Singleton.Instance != null
                                   && Singleton.Instance.pauseManager != null
                                   && Singleton.Instance.pauseManager.isPaused;

            // Skipped frames leave the angle unchanged, so rotation resumes where it stopped
            // instead of jumping ahead.
            if (pauseWhilePaused && pausedByManager)
            {
                // Completely idle while paused; no angle increment, no repositioning.
                yield return null;
                continue;
            }

            if (pauseWhileNotInBounceState && !GameStateMachine.IsInBounceState())
            {
                // Not in Bounce state, and caller wants pause outside Bounce.
                yield return null;
                continue;
            }
            // ---- END PAUSE GATING ----

            // Normal animated orbit
            _currentAngleDeg += angularVelocityDegPerSecond * Time.deltaTime;

            // At the default 90 degrees per second and a 0.02 s frame, the angle above advanced by
            // 1.8 degrees; positions use z = 0 around the 2D center.
            Vector3 center3 = _center;
            float r = radius;

            for (int i = 0; i < _orbitingObjects.Count; i++)
            {
                var rec = _orbitingObjects[i];
                GameObject go = rec.go;
                // Inactive objects, such as those hidden by OnItemFrozen, keep their entry but are
                // not moved.
                if (go == null || !go.activeInHierarchy)
                    continue;

                // Example: an offset of 120 at a shared angle of 30 gives 150 degrees, so the
                // object sits at radius times (cos 150, sin 150) from the center.
                float totalAngleDeg = _currentAngleDeg + rec.angleOffsetDeg;
                float angleRad = totalAngleDeg * Mathf.Deg2Rad;

                Vector3 pos = center3 + new Vector3(Mathf.Cos(angleRad) * r,
                                                    Mathf.Sin(angleRad) * r,
                                                    0f);

                go.transform.position = pos;
            }

            yield return null;
        }

        // Reached only when the list empties; a routine stopped from outside never gets here, so
        // StopOrbitRoutine clears the handle itself.
        _orbitRoutine = null;
    }

    #endregion

    #region Event Handling / Kill Logic

    private void HookEvents()
    {
        if (_eventsHooked)
        {
            return;
        }

        // Plug into events; purpose: decide when/if to kill this effect's orbiting objects.
        GameStateMachine.ExitingBounceStateAction += OnBounceStateExited;
        GameStateMachine.ClearBoardAction += OnBoardCleared;

        _eventsHooked = true;
    }

    private void UnhookEvents()
    {
        if (!_eventsHooked)
        {
            return;
        }

        GameStateMachine.ExitingBounceStateAction -= OnBounceStateExited;
        GameStateMachine.ClearBoardAction -= OnBoardCleared;

        _eventsHooked = false;
    }

    private void OnBounceStateExited()
    {
        // Only the kill type chosen in the inspector reacts; the other event does nothing.
        if (killType == KillType.EndOfShot)
        {
            KillOrbiters(returnToPool: true);
        }
    }

    private void OnBoardCleared()
    {
        if (killType == KillType.EndOfRound)
        {
            KillOrbiters(returnToPool: true);
        }
    }

    /// <summary>
    /// Common end point for trigger, shot end, round end and destroy. Motion is stopped first, so
    /// the routine does not move objects that are being returned. If no pool manager or prefab is
    /// available, objects are just deactivated.
    /// </summary>
    private void KillOrbiters(bool returnToPool)
    {
        // Stop orbit if it's running
        StopOrbitRoutine();

        var pool = GameSingleton.Instance != null ? GameSingleton.Instance.objectPoolManager : null;

        for (int i = 0; i < _orbitingObjects.Count; i++)
        {
            var rec = _orbitingObjects[i];
            var go = rec.go;
            if (go == null)
                continue;

            if (returnToPool && pool != null && pooledObject != null)
            {
                // The list is cleared right after this loop, so the effect drops its references
                // whenever the pool actually takes the object back.
                pool.ReturnToPoolDeferred(pooledObject, go);
            }
            else
            {
                go.SetActive(false);
            }
        }

        _orbitingObjects.Clear();
    }

    #endregion

    #region Misc Helpers

    /// <summary>
    /// Reads the difficulty-based count and clamps it to at least 1; a null quantity counts as 1.
    /// </summary>
    private int GetQuantity()
    {
        if (quantity == null)
        {
            return 1;
        }

        int q = quantity.GetInt();
        if (q < 1)
        {
            q = 1;
        }

        return q;
    }

    public override string GetDescription()
    {
        int q = GetQuantity();

        // The radius shows up to two decimals, for example "2.5" or "2".
        return $"Spawn {q} objects orbiting in a circle (radius {radius:0.##}).";
    }

    public override void RandomizePower()
    {
        base.RandomizePower();

        // The integer overload excludes the upper bound, so the new count is between 1 and 7.
        int rand_q = UnityEngine.Random.Range(1, 8);

        if (quantity == null)
        {
            quantity = new DifficultyInt();
            quantity.defaultValue = rand_q;
        }
        else
        {
            quantity.defaultValue = rand_q;
        }
    }

    [Header("Spawned Object Modifiers")]
    [SerializeReference]
    [SmartValueInclude]
    [Tooltip("Modifiers applied to each orbiting object when spawned.")]
    public List<SpawnedObjectModifier> spawnedObjectModifiers = new List<SpawnedObjectModifier>();

    #endregion
}
