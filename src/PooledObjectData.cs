/*
 * Asset that holds a prefab and spawns it through whichever object pool manager has it registered.
 * Spawn checks the pool managers of four singletons in a fixed order and delegates to the first
 * whose pooledObjectsList has an entry referencing this asset. If none has such an entry, or no
 * singleton exists, it returns null and nothing is spawned.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "PooledObjectData", menuName = "Pooling/Pooled Object Data")]
public class PooledObjectData : ScriptableObject
{
    public GameObject prefab;

    public GameObject Spawn(Vector2 pos = new Vector2(), Quaternion rot = new Quaternion())
    {
        if (Singleton.Instance != null)
        {
            // An asset listed in several managers is always spawned by the earliest one in this
            // order.
            for (int i = 0; i < Singleton.Instance.objectPoolManager.pooledObjectsList.Count; i++)
            {
                // Matches by reference to this asset; the first matching entry ends the search.
                if (Singleton.Instance.objectPoolManager.pooledObjectsList[i].objectData == this)
                    return Singleton.Instance.objectPoolManager.Spawn(this, pos, rot);
            }
        }
        if (GameSingleton.Instance != null)
        {
            for (int i = 0; i < GameSingleton.Instance.objectPoolManager.pooledObjectsList.Count; i++)
            {
                if (GameSingleton.Instance.objectPoolManager.pooledObjectsList[i].objectData == this)
                    return GameSingleton.Instance.objectPoolManager.Spawn(this, pos, rot);
            }
        }
        if (MarbleSingleton.Instance != null)
        {
            for (int i = 0; i < MarbleSingleton.Instance.objectPoolManager.pooledObjectsList.Count; i++)
            {
                if (MarbleSingleton.Instance.objectPoolManager.pooledObjectsList[i].objectData == this)
                    return MarbleSingleton.Instance.objectPoolManager.Spawn(this, pos, rot);
            }
        }
        if (EmberdriftSingleton.Instance != null)
        {
            for (int i = 0; i < EmberdriftSingleton.Instance.objectPoolManager.pooledObjectsList.Count; i++)
            {
                if (EmberdriftSingleton.Instance.objectPoolManager.pooledObjectsList[i].objectData == this)
                    return EmberdriftSingleton.Instance.objectPoolManager.Spawn(this, pos, rot);
            }
        }
        return null;
    }
}
