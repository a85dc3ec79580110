/*
 * Spawns a ring of pooled objects as children of this object, spaces them evenly and spins them
 * around it every frame, then removes the ring and itself when a game-state event fires. Depending
 * on spawnTiming, the ring is built either in OnEnable or when something outside calls OnSpawn.
 * Both paths first clear the old ring, then SpawnCircle fills _spawnedChildren. Update moves each
 * listed child using the shared _currentAngleDeg. The GameStateMachine events subscribed in
 * OnEnable lead to Kill.
 */
using UnityEngine;
using System.Collections.Generic;

public class CircleSpawnAndRotate : MonoBehaviour, ISpawnBehavior
{
    public enum SpawnTiming { OnSpawn, OnEnable }
    public enum KillType { EndOfShot, EndOfRound }

    [Header("Spawn Settings")]
    public PooledObjectData pooledObjectToSpawn;

    [Min(1)]
    public int quantity = 4;
    public float radius = 1f;

    [Tooltip("Degrees per second, positive = CCW, negative = CW.")]
    public float angularVelocityDegPerSecond = 90f;

    public SpawnTiming spawnTiming;

    [Header("Kill / Lifetime")]
    [Tooltip("When to kill this controller (and return children to pool).")]
    public KillType killType = KillType.EndOfShot;

    [Tooltip("Pool data for this controller itself. If null, this GameObject is Destroyed on kill.")]
    public PooledObjectData selfPooledObject;

    [Header("Pause Options")]
    [Tooltip("If true, rotation pauses while the game is paused.")]
    public bool pauseWhilePaused = true;

    [Tooltip("If true, rotation pauses whenever we are NOT in Bounce state.")]
    public bool pauseWhileNotInBounceState = false;

    // Internals
    private readonly List<Transform> _spawnedChildren = new List<Transform>();
    /// <summary>
    /// Rotation of the whole ring in degrees. Update grows it and every enable resets it to zero,
    /// so child 0 starts on the local +X axis.
    /// </summary>
    private float _currentAngleDeg;

    private void OnEnable()
    {
        _currentAngleDeg = 0f;

        GameStateMachine.ExitingBounceStateAction += OnBounceStateExited;
        GameStateMachine.ClearBoardAction += OnBoardCleared;

        if (spawnTiming == SpawnTiming.OnEnable)
        {
            // Clears any leftover children, so the old ring is never left in place alongside the
            // new one.
            KillChildrenOnly();
            SpawnCircle();
        }
    }

    private void OnDisable()
    {
        GameStateMachine.ExitingBounceStateAction -= OnBounceStateExited;
        GameStateMachine.ClearBoardAction -= OnBoardCleared;

        // When Kill deactivates this object, this runs again but finds the list already empty and
        // returns at once.
        KillChildrenOnly();
    }

    public void OnSpawn()
    {
        if (spawnTiming == SpawnTiming.OnSpawn)
        {
            KillChildrenOnly();
            SpawnCircle();
        }
    }

    private void Update()
    {
        // Both pause checks skip the whole frame, so the angle stops advancing and the ring
        // resumes from the same spot afterward.
        if (pauseWhilePaused && Singleton.Instance != null &&
            Singleton.Instance.pauseManager != null &&
            Singleton.Instance.pauseManager.isPaused)
        {
            return;
        }

        if (pauseWhileNotInBounceState && !GameStateMachine.IsInBounceState())
        {
            return;
        }

        if (_spawnedChildren.Count == 0)
            return;

        // The angle is accumulated rather than recomputed from time. At 90 deg/s and a 0.02 s
        // frame it grows by 1.8 degrees.
        _currentAngleDeg += angularVelocityDegPerSecond * Time.deltaTime;

        // Spacing uses the real child count, which can be below quantity if a spawn returned null:
        // 4 children sit 90 degrees apart, 3 sit 120 apart.
        float angleStep = 360f / _spawnedChildren.Count;

        for (int i = 0; i < _spawnedChildren.Count; i++)
        {
            Transform child = _spawnedChildren[i];
            if (child == null)
                continue;

            // Example with radius 1 and current angle 0: child 1 of 4 sits at 90 degrees, which
            // gives local (0, 1, 0) in the local XY plane.
            float angleDeg = _currentAngleDeg + angleStep * i;
            float angleRad = angleDeg * Mathf.Deg2Rad;

            Vector3 localOffset = new Vector3(
                Mathf.Cos(angleRad) * radius,
                Mathf.Sin(angleRad) * radius,
                0f
            );

            child.localPosition = localOffset;
        }
    }

    private void SpawnCircle()
    {
        if (pooledObjectToSpawn == null || quantity <= 0)
            return;

        _spawnedChildren.Clear();

        for (int i = 0; i < quantity; i++)
        {
            GameObject instance = pooledObjectToSpawn.Spawn(transform.position, default(Quaternion));
            if (instance == null)
                continue;

            Transform t = instance.transform;
            // Passing false keeps the child's local values, and the child then orbits in this
            // object's local space, so moving the controller carries the whole ring with it.
            t.SetParent(transform, false);
            _spawnedChildren.Add(t);
        }

        // Places the children right away; otherwise they would sit at the centre until the next
        // Update, which is skipped while paused.
        RepositionCircleOnce();
    }

    private void RepositionCircleOnce()
    {
        if (_spawnedChildren.Count == 0)
            return;

        float angleStep = 360f / _spawnedChildren.Count;

        for (int i = 0; i < _spawnedChildren.Count; i++)
        {
            Transform child = _spawnedChildren[i];
            if (child == null)
                continue;

            float angleDeg = _currentAngleDeg + angleStep * i;
            float angleRad = angleDeg * Mathf.Deg2Rad;

            Vector3 localOffset = new Vector3(
                Mathf.Cos(angleRad) * radius,
                Mathf.Sin(angleRad) * radius,
                0f
            );

            child.localPosition = localOffset;
        }
    }

    private void KillChildrenOnly()
    {
        if (_spawnedChildren.Count == 0)
            return;

        for (int i = 0; i < _spawnedChildren.Count; i++)
        {
            Transform t = _spawnedChildren[i];
            if (t == null)
                continue;

            GameObject go = t.gameObject;
            // The list is cleared afterward in every case, so these children are no longer moved
            // or tracked here.
            if (go.activeSelf)
            {
                go.SetActive(false);
            }
        }

        _spawnedChildren.Clear();
    }

    private void Kill()
    {
        KillChildrenOnly();

        // If the pool manager exists and is initialized, this object goes back to the pool;
        // otherwise it is only deactivated. With no pool data it is destroyed.
        if (selfPooledObject != null)
        {
            var manager = GameSingleton.Instance != null
                ? GameSingleton.Instance.objectPoolManager
                : null;

            if (manager != null && manager.IsInitialized)
            {
                manager.ReturnToPoolDeferred(selfPooledObject, gameObject);
            }
            else
            {
                gameObject.SetActive(false);
            }
        }
        else
        {
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// Runs on every exit from Bounce state, so an EndOfShot ring lasts one shot.
    /// </summary>
    private void OnBounceStateExited()
    {
        if (killType == KillType.EndOfShot)
        {
            Kill();
        }
    }

    private void OnBoardCleared()
    {
        if (killType == KillType.EndOfRound)
        {
            Kill();
        }
    }

    private void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.yellow;
        Gizmos.DrawWireSphere(transform.position, radius);

        if (quantity <= 0 || radius <= 0f)
            return;

        // Outside play mode the preview starts at angle 0, which is where OnEnable spawns the
        // ring.
        float angle = Application.isPlaying ? _currentAngleDeg : 0f;
        // The preview uses quantity, not the live child count. Dots are 8% of the radius but at
        // least 0.05, for example 0.08 at radius 1.
        float angleStep = 360f / Mathf.Max(1, quantity);

        float dotSize = Mathf.Max(0.05f, radius * 0.08f);

        for (int i = 0; i < quantity; i++)
        {
            float angleDeg = angle + angleStep * i;
            float angleRad = angleDeg * Mathf.Deg2Rad;

            Vector3 localOffset = new Vector3(
                Mathf.Cos(angleRad) * radius,
                Mathf.Sin(angleRad) * radius,
                0f
            );

            // The offset is added in world space, so the preview ignores this transform's rotation
            // and scale.
            Vector3 worldPos = transform.position + localOffset;
            Gizmos.DrawSphere(worldPos, dotSize);
        }
    }
}
