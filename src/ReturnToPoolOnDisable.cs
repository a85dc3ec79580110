/*
 * Hands this object back to an object pool manager whenever it is disabled, taking the manager
 * from one of two singletons as poolSource selects.
 */
using UnityEngine;

public class ReturnToPoolOnDisable : MonoBehaviour
{
    public enum PoolSource { GameSingleton, Singleton }

    [Tooltip("The pool entry this object belongs to.")]
    public PooledObjectData pooledObject;

    public PoolSource poolSource;

    private ObjectPoolManager GetMgr()
    {
        switch (poolSource)
        {
            case PoolSource.GameSingleton: return GameSingleton.Instance?.objectPoolManager;
            case PoolSource.Singleton: return Singleton.Instance?.objectPoolManager;
            default: return null;
        }
    }

    private void OnDisable()
    {
        var mgr = GetMgr();
        // If the manager is missing or uninitialized, or no pool entry is set, the object stays
        // disabled but is not returned to any pool.
        if (mgr == null || !mgr.IsInitialized || pooledObject == null)
            return;

        mgr.ReturnToPoolDeferred(pooledObject, gameObject);
    }
}
