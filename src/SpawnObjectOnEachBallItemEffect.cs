/*
 * Spawns one pooled object on each live active ball when the item effect fires. Each object is
 * bound to its ball through IBallAssign, scaled, optionally rotated, passed through modifiers and
 * tagged with the owning item. Optionally a FollowBallUntilInactive component keeps it on the
 * ball. That follower moves the object in the chosen update phase until the ball dies, then
 * unassigns the ball and returns the object to its pool. Modifiers are initialized and removed
 * together with the effect itself.
 */
using Febucci.UI.Styles;
using UnityEngine;
using System;
using System.Collections.Generic;
using Random = UnityEngine.Random;
using UnityEngine.Events;
using UnityEngine.Localization;
using Febucci.UI.Core;
using Febucci.UI.Core.Parsing;

[Serializable]
public class SpawnObjectOnEachBallItemEffect : ItemEffect
{

    /// <summary>
    /// Selects which Unity callback the follower moves in. Only one of its three callbacks does
    /// work.
    /// </summary>
    public enum UpdatePhase { Update, LateUpdate, FixedUpdate }

    [Header("What to spawn")]
    public PooledObjectData pooledObject;
    [Tooltip("Scale applied to each spawned object (ignored if the prefab enforces its own).")]
    public float scale = 1f;
    [Tooltip("Rotate each spawned object randomly within this range (degrees).")]
    public bool randomRotation = false;
    /// <summary>
    /// Read only when randomRotation is set. Each object draws its own angle from this range.
    /// </summary>
    public Vector2 rotationAngleRange = new Vector2(0f, 360f);

    [Header("Tracking")]
    [Tooltip("If true, each spawned object will follow its ball's position without parenting.")]
    public bool trackWithBall = true;
    [Tooltip("Optional offset applied to the followed position.")]
    public Vector2 followOffset = Vector2.zero;
    [Tooltip("How the follower updates its position. Use FixedUpdate if your spawned object has a Rigidbody2D.")]
    public UpdatePhase updatePhase = UpdatePhase.FixedUpdate;

    [Header("Object Modifiers")]
    [SerializeReference]
    public List<SpawnedObjectModifier> objectModifiers = new List<SpawnedObjectModifier>();

    [Header("Optional SFX/Screen Shake")]
    public bool shakeScreenOnSpawn = false;
    public float shakeIntensity = 0.05f;

    public LocalizedString objectNameLoc;
    private static SmartDescription templateSmartDesc = new SmartDescription()
    {
        templateLoc = new LocalizedString("Effects", "spawnOnEachBall.template")
    };
    public SmartDescription objectDescriptionLoc;

    /// <summary>
    /// Modifiers receive the owning item and this effect here, before any ApplyModifier call made
    /// during triggering.
    /// </summary>
    public override void InitializeItemEffect()
    {
        base.InitializeItemEffect();
        if (objectModifiers != null)
        {
            foreach (var modifier in objectModifiers)
            {
                modifier?.InitializeModifier(owningItem, this);
            }
        }
    }

    /// <summary>
    /// Each initialized modifier gets RemoveModifier, which pairs with the initialization above.
    /// </summary>
    public override void DestroyItemEffect()
    {
        base.DestroyItemEffect();
        if (objectModifiers != null)
        {
            foreach (var modifier in objectModifiers)
            {
                modifier?.RemoveModifier();
            }
        }
    }

    // Common trigger entry point
    public override void TriggerItemEffect(TriggerContext tc)
    {
        if (pooledObject == null)
        {
            return;
        }

        var gsm = GameSingleton.Instance?.gameStateMachine;
        if (gsm == null)
        {
            return;
        }

        // The list is read directly by index. Balls that are dead or inactive are skipped rather
        // than removed.
        var balls = gsm.activeBalls;
        if (balls == null || balls.Count == 0)
        {
            return;
        }

        // Spawn exactly one object per (live) ball
        for (int i = 0; i < balls.Count; i++)
        {
            var ball = balls[i];
            if (ball == null || ball.rb == null || !ball.gameObject.activeInHierarchy)
            {
                continue;
            }

            // 1) Spawn at ball position
            Vector2 spawnPos = ball.rb.position;

            // The object spawns at the ball's Rigidbody2D position, not at its transform.
            var go = pooledObject.Spawn(spawnPos, default(Quaternion));
            if (go == null)
            {
                continue;
            }

            // Ball components are assigned before scale, rotation and modifiers are applied. By
            // default GetComponentsInChildren skips inactive children.
            foreach (IBallAssign iBallAssign in go.GetComponentsInChildren<IBallAssign>())
            {
                iBallAssign.AssignBall(ball);
            }

            // Scale
            go.transform.localScale = new Vector3(scale, scale, 1f);

            // Rotation
            if (randomRotation)
            {
                float ang = Random.Range(rotationAngleRange.x, rotationAngleRange.y);
                go.transform.rotation = Helpers.AngleDegToRotation(ang);
            }

            // Null modifier entries are skipped here.
            if (objectModifiers != null)
            {
                foreach (var modifier in objectModifiers)
                {
                    if (modifier == null) continue;
                    modifier.ApplyModifier(go);
                }
            }

            // Records which item spawned the object, when the prefab has a SpawnedGameObject
            // component.
            var pto = go.GetComponent<SpawnedGameObject>();
            if (pto != null)
            {
                pto.spawnerItem = owningItem;
            }

            // Tracking
            if (trackWithBall)
            {
                // A pooled object that is reused keeps its follower, which is re-initialised here.
                var follower = go.GetComponent<FollowBallUntilInactive>();
                if (follower == null)
                    follower = go.AddComponent<FollowBallUntilInactive>();
                // Init is called on every spawn, so a reused follower is pointed at the new ball,
                // pool, offset and phase.
                follower.Init(ball, pooledObject, followOffset, updatePhase);
            }
        }

        // The screen shakes once per trigger, even if every ball was skipped, provided the ball
        // list was not empty.
        if (shakeScreenOnSpawn)
        {
            Singleton.Instance.screenShaker.ShakeScreen(shakeIntensity);
        }
    }
    
    /// <summary>
    /// The static template is shared by all instances, and its fields are overwritten before each
    /// render.
    /// </summary>
    public override string GetDescription()
    {
        templateSmartDesc.objectLoc = objectNameLoc;
        templateSmartDesc.description = objectDescriptionLoc.GetLocalizedString();
        
        return templateSmartDesc.GetDescription();
    }

    // --- Follower component (no parenting) ---
    // This gets attached to each spawned instance. It follows (pos + offset) each frame
    // until the ball becomes invalid/inactive, then returns the spawned object to its pool.
    private class FollowBallUntilInactive : MonoBehaviour
    {
        Ball ball;
        PooledObjectData poolRef;
        Vector2 offset;
        UpdatePhase phase;
        Rigidbody2D rbSelf;
        /// <summary>
        /// Init never resets this flag, so a pooled object warns at most once over its lifetime.
        /// </summary>
        bool warnedNoRB;

        /// <summary>
        /// Init moves the object onto the ball straight away, so it does not sit at the spawn point
        /// for one frame before the first tick.
        /// </summary>
        public void Init(Ball b, PooledObjectData pool, Vector2 offs, UpdatePhase p)
        {
            ball = b;
            poolRef = pool;
            offset = offs;
            phase = p;
            // rbSelf is looked up only for FixedUpdate. Other phases always move the transform.
            if (phase == UpdatePhase.FixedUpdate)
                rbSelf = GetComponent<Rigidbody2D>(); // if null, FixedUpdate will fall back to transform

            // Snap immediately
            if (ball != null && ball.rb != null)
            {
                var target = ball.rb.position + offs;
                if (phase == UpdatePhase.FixedUpdate && rbSelf != null)
                    rbSelf.position = target;
                else
                    transform.position = target;
            }
        }

        /// <summary>
        /// All three callbacks run, but each one checks the phase, so the object moves only once
        /// per chosen step.
        /// </summary>
        void Update()
        {
            if (phase == UpdatePhase.Update) TickFrame();
        }

        void LateUpdate()
        {
            if (phase == UpdatePhase.LateUpdate) TickFrame();
        }

        void FixedUpdate()
        {
            if (phase == UpdatePhase.FixedUpdate) TickFixed();
        }

        void TickFrame()
        {
            if (!BallAlive())
            {
                Despawn();
                return;
            }
            // Uses the ball's rigidbody position plus the offset, which matches how Init snaps the
            // object.
            transform.position = ball.rb.position + offset;
        }

        void TickFixed()
        {
            if (!BallAlive())
            {
                Despawn();
                return;
            }

            var target = ball.rb.position + offset;

            // MovePosition moves the rigidbody during the physics step instead of teleporting its
            // transform.
            if (rbSelf != null)
            {
                // Respect physics stepping
                rbSelf.MovePosition(target);
            }
            else
            {
                if (!warnedNoRB)
                {
                    warnedNoRB = true;
                    Debug.LogWarning($"[SpawnObjectOnEachBall] FixedUpdate selected but no Rigidbody2D found on {name}. Falling back to transform.position.");
                }
                transform.position = target;
            }
        }

        /// <summary>
        /// The ball counts as dead once it is destroyed, loses its Rigidbody2D, or is inactive in
        /// the hierarchy.
        /// </summary>
        bool BallAlive()
        {
            return ball != null && ball.rb != null && ball.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// Unassigns every IBallAssign before releasing the object, so a pooled object does not
        /// keep a link to the dead ball.
        /// </summary>
        void Despawn()
        {
            foreach (IBallAssign iBallAssign in gameObject.GetComponentsInChildren<IBallAssign>())
            {
                iBallAssign.UnAssignBall();
            }

            var poolMgr = GameSingleton.Instance?.objectPoolManager;
            if (poolMgr != null && poolRef != null)
            {
                // The object goes back to the same pool data it was spawned from, with the pool
                // manager's deferred return.
                poolMgr.ReturnToPoolDeferred(poolRef, gameObject);
            }
            else
            {
                // Without a pool manager or pool reference the object is only deactivated, which
                // also stops its update callbacks.
                gameObject.SetActive(false);
            }
        }
    }
}
