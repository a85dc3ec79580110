using UnityEngine;

/// <summary>
/// One pool entry of an ObjectPoolManager: which pooled prefab it holds and how many copies are
/// made up front. The pool grows past that when more are asked for.
/// </summary>
[System.Serializable]
public class PooledObject
{
    public PooledObjectData objectData;

    [Tooltip("Copies made when the pool manager starts.")]
    public int amountToPool = 5;
}
