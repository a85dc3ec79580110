/*
 * Serializable board-populate settings: spawner root prefabs and an optional starting-cabbage
 * override, negative meaning unused.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class BoardPopulateInfo
{
    public List<GameObject> spawnerRootPrefabs;
    [Tooltip("If ≥ 0, this will replace the normal calculation of numberPegs.")]
    public int overrideStartingCabbages = -1;
}
