using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Keeps reusable copies of pooled prefabs, one pool per PooledObjectData. Spawn hands out an idle
/// copy (or makes a new one), places it, activates it and calls OnSpawn on its ISpawnBehaviors.
/// ReturnToPool deactivates a copy and parks it under this object at the off-screen position;
/// ReturnToPoolDeferred does the same after this frame's Update, for callers that are inside
/// OnDisable or still need the object this frame.
/// </summary>
public class ObjectPoolManager : MonoBehaviour
{
    public List<PooledObject> pooledObjectsList = new List<PooledObject>();

    /// <summary>
    /// False until the initial copies exist, so their own OnDisable while being made does not
    /// hand them back to a pool that is still being built.
    /// </summary>
    public bool IsInitialized { get; private set; }

    class Pool
    {
        public readonly List<GameObject> all = new List<GameObject>();
        public readonly List<GameObject> idle = new List<GameObject>();
    }

    readonly Dictionary<PooledObjectData, Pool> pools = new Dictionary<PooledObjectData, Pool>();
    readonly List<(PooledObjectData data, GameObject go)> deferred = new List<(PooledObjectData, GameObject)>();

    /// <summary>
    /// The pool manager that lists this pooled asset, looked up in the order PooledObjectData.Spawn uses
    /// (the Singleton's, then the game scene's), or null.
    /// </summary>
    public static ObjectPoolManager Listing(PooledObjectData data)
    {
        if (data == null) return null;
        if (Singleton.Instance != null && Lists(Singleton.Instance.objectPoolManager, data)) return Singleton.Instance.objectPoolManager;
        if (GameSingleton.Instance != null && Lists(GameSingleton.Instance.objectPoolManager, data)) return GameSingleton.Instance.objectPoolManager;
        return null;
    }

    /// <summary>Returns the object to the pool manager that lists its asset, or just deactivates it when none does.</summary>
    public static void ReturnOrDeactivate(PooledObjectData data, GameObject go)
    {
        ObjectPoolManager mgr = Listing(data);
        if (mgr != null) mgr.ReturnToPool(data, go);
        else go.SetActive(false);
    }

    static bool Lists(ObjectPoolManager mgr, PooledObjectData data)
        => mgr != null && mgr.pooledObjectsList.Exists(e => e != null && e.objectData == data);

    void Awake()
    {
        foreach (var entry in pooledObjectsList)
        {
            if (entry == null || entry.objectData == null || entry.objectData.prefab == null) continue;
            Pool pool = GetPool(entry.objectData);
            for (int i = pool.all.Count; i < entry.amountToPool; i++)
            {
                GameObject go = Create(entry.objectData, ParkPosition(), Quaternion.identity);
                go.SetActive(false);
                pool.idle.Add(go);
            }
        }
        IsInitialized = true;
    }

    Pool GetPool(PooledObjectData data)
    {
        if (!pools.TryGetValue(data, out Pool pool))
        {
            pool = new Pool();
            pools[data] = pool;
        }
        return pool;
    }

    /// <summary>
    /// A new copy, made inactive and listed in its pool before it wakes, so its Awake (on first activation) finds
    /// the whole pool, as flocking members look their flock up there.
    /// </summary>
    GameObject Create(PooledObjectData data, Vector3 pos, Quaternion rot)
    {
        bool prefabActive = data.prefab.activeSelf;
        data.prefab.SetActive(false);
        GameObject go = Instantiate(data.prefab, pos, rot, transform);
        data.prefab.SetActive(prefabActive);
        go.name = data.prefab.name;
        GetPool(data).all.Add(go);
        return go;
    }

    Vector3 ParkPosition()
    {
        return Singleton.Instance != null ? Singleton.Instance.offScreenPosition : transform.position;
    }

    /// <summary>
    /// Returns an active copy of the pooled prefab at pos, or null when the data has no prefab.
    /// A default (all-zero) rotation counts as no rotation.
    /// </summary>
    public GameObject Spawn(PooledObjectData data, Vector3 pos, Quaternion rot = default)
    {
        if (data == null || data.prefab == null) return null;
        if (rot.x == 0f && rot.y == 0f && rot.z == 0f && rot.w == 0f) rot = Quaternion.identity;

        Pool pool = GetPool(data);
        GameObject go = null;
        while (pool.idle.Count > 0 && go == null)
        {
            GameObject candidate = pool.idle[pool.idle.Count - 1];
            pool.idle.RemoveAt(pool.idle.Count - 1);
            // Destroyed copies are dropped; one reactivated by someone else is in use, not idle.
            if (candidate == null)
            {
                pool.all.Remove(candidate);
                continue;
            }
            if (candidate.activeSelf) continue;
            go = candidate;
        }

        if (go == null)
        {
            go = Create(data, pos, rot);
            go.SetActive(true);
        }
        else
        {
            go.transform.SetParent(transform, false);
            go.transform.SetPositionAndRotation(pos, rot);
            go.transform.localScale = data.prefab.transform.localScale;
            go.SetActive(true);
        }

        foreach (var spawnBehavior in go.GetComponentsInChildren<ISpawnBehavior>())
        {
            spawnBehavior.OnSpawn();
        }
        return go;
    }

    /// <summary>
    /// Deactivates the object and parks it as an idle copy of the data's pool. An object that did
    /// not come from the pool joins it; one already idle is left as it is.
    /// </summary>
    public void ReturnToPool(PooledObjectData data, GameObject go)
    {
        if (data == null || go == null) return;
        Pool pool = GetPool(data);
        if (pool.idle.Contains(go)) return;
        if (!pool.all.Contains(go)) pool.all.Add(go);

        // Listed as idle first, so a ReturnToPoolDeferred from the object's own OnDisable finds
        // it already returned.
        pool.idle.Add(go);
        go.SetActive(false);
        go.transform.SetParent(transform, true);
        go.transform.position = ParkPosition();
    }

    /// <summary>
    /// Queues the return for after this frame's Update.
    /// </summary>
    public void ReturnToPoolDeferred(PooledObjectData data, GameObject go)
    {
        if (data == null || go == null) return;
        foreach (var d in deferred)
        {
            if (d.go == go) return;
        }
        deferred.Add((data, go));
    }

    void LateUpdate()
    {
        if (deferred.Count == 0) return;
        var batch = deferred.ToArray();
        deferred.Clear();
        foreach (var d in batch)
        {
            ReturnToPool(d.data, d.go);
        }
    }

    /// <summary>
    /// Adds the T component of every live copy in the data's pool, idle or in use, to results.
    /// The list is not cleared first.
    /// </summary>
    public void GetComponentsInPoolNonAlloc<T>(PooledObjectData data, List<T> results)
    {
        if (data == null || results == null) return;
        if (!pools.TryGetValue(data, out Pool pool)) return;
        foreach (var go in pool.all)
        {
            if (go == null) continue;
            T component = go.GetComponent<T>();
            if (component != null) results.Add(component);
        }
    }
}
