/*
 * Asset holding a list of ChaosCabbageSO references, created from the asset menu.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "ChaosCabbageCollection", menuName = "Scriptable Objects/ChaosCabbageCollection")]
public class ChaosCabbageCollection : ScriptableObject
{
    public List<ChaosCabbageSO> chaosCabbages;
}
