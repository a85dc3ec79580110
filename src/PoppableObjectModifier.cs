/*
 * Adjusts the first PoppableObject under a spawned object, inactive children included. It can
 * reset the object's health and refresh its health text, then rewrite each spawn-on-pop entry's
 * count and spawned object. An empty or missing spawn list ends the method after health has been
 * handled.
 */
using System;
using UnityEngine;

[System.Serializable]
public class PoppableObjectModifier : SpawnedObjectModifier
{
    [Header("Conditional Overrides (set to -1 to skip)")]
    [Tooltip("If >= 0, sets PoppableObject.maxHealth (and currentHealth to match).")]
    public int maxHealth = -1;

    [Tooltip("If >= 0, sets the spawn count for all entries in spawnsOnPop.")]
    public int spawnCount = -1;

    [Header("Optional Pooled Object Override")]
    [Tooltip("If assigned, replaces objectToSpawn for all spawnsOnPop entries.")]
    public PooledObjectData spawnOverride;

    public override void ApplyModifier(GameObject spawnedRoot)
    {
        if (spawnedRoot == null) return;

        // Find the component (on this object or its children)
        PoppableObject poppable = spawnedRoot.GetComponentInChildren<PoppableObject>(true);
        if (poppable == null) return;

        // Max Health override
        if (maxHealth >= 0)
        {
            // Clamped to at least 1, so an override of 0 yields 1.
            poppable.maxHealth = Mathf.Max(1, maxHealth);
            // Current health is refilled to the new maximum, which also heals a partly damaged
            // object.
            poppable.currentHealth = poppable.maxHealth;

            // Keep UI in sync if present
            if (poppable.hpText != null)
                poppable.hpText.text = Helpers.FormatWithSuffix(poppable.currentHealth);
        }

        // Spawn override(s)
        if (poppable.spawnsOnPop == null || poppable.spawnsOnPop.Count == 0)
            return;

        for (int i = 0; i < poppable.spawnsOnPop.Count; i++)
        {
            var entry = poppable.spawnsOnPop[i];
            // Null entries are skipped and left in the list.
            if (entry == null) continue;

            // An override of 0 is applied as given.
            if (spawnCount >= 0)
                entry.count = spawnCount;

            if (spawnOverride != null)
                entry.objectToSpawn = spawnOverride;
        }
    }
}
