/*
 * Holds six pooled-object references and one 2D shadow material as public fields, set in the
 * Inspector, for other code to read.
 */
using UnityEngine;

public class PrefabReferences : MonoBehaviour
{
    public PooledObjectData firePrefab;
    public PooledObjectData ballFirePrefab;
    public PooledObjectData bonkMarkerPrefab;
    public PooledObjectData poisonBehavior;
    public PooledObjectData npcDialogueStartButton;
    public PooledObjectData speechBubble;
    public Material directional2DShadowMaterial;
}
