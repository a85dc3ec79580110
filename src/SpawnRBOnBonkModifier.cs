/*
 * Forwards optional overrides to the first SpawnRBOnBonk under a spawned object. These cover the
 * spawned object, the sprites, the material, the spawn rate, nested modifiers for what it spawns,
 * and the quantity. Each override is sent only when set, so unset fields leave the spawner's own
 * configuration in place.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class SpawnRBOnBonkModifier : SpawnedObjectModifier
{
    public int overrideQuantity = -1;
    public PooledObjectData overrideObject;
    public Sprite overrideSprite;
    public Material overrideMaterial;
    public Sprite overrideSubObjectSprite;
    public bool multiplyQuantityByTag;
    public SpecialTag tagToMultiply;
    public float overrideQuantityPerSecond = 0f;
    /// <summary>
    /// SerializeReference lets the list hold instances of different SpawnedObjectModifier
    /// subclasses, which plain serialization of an abstract element type cannot.
    /// </summary>
    [SerializeReference]
    public List<SpawnedObjectModifier> subObjectModifiers = new List<SpawnedObjectModifier>();

    public override void ApplyModifier(GameObject go)
    {
        SpawnRBOnBonk spawner = go.GetComponentInChildren<SpawnRBOnBonk>();
        if (spawner == null) return;
        if (overrideObject)
        {
            spawner.SetObject(overrideObject);
        }
        if (overrideSprite != null)
        {
            spawner.SetSprite(overrideSprite);
        }
        if (overrideMaterial != null)
        {
            spawner.SetMaterial(overrideMaterial);
        }
        if (overrideSubObjectSprite != null)
        {
            spawner.SetOverrideSprite(overrideSubObjectSprite);
        }
        // Rates of 0.01 or less are treated as unset.
        if (overrideQuantityPerSecond > 0.01f)
        {
            spawner.SetQuantityPerSecond(overrideQuantityPerSecond);
        }
        // An empty list leaves the spawner's existing modifiers untouched.
        if (subObjectModifiers.Count > 0)
        {
            spawner.SetSpawnedObjectModifiers(subObjectModifiers);
        }
        if (overrideQuantity > 0) 
        {
            int newQuantity = overrideQuantity;
            if (multiplyQuantityByTag)
            {
                // Rounded to the nearest integer; e.g. 3 with a tag count of 2 gives 6, while a
                // tag count of 0 gives 0, which is still passed to SetQuantity.
                newQuantity = Mathf.RoundToInt(overrideQuantity * Singleton.Instance.itemManager.GetItemTagCount(tagToMultiply));
            }
            spawner.SetQuantity(newQuantity);
        }
    }
}
