/*
 * Keeps at most one prefab instance under a parent that matches the run's current biome, swapping
 * it whenever the static RunManager.BiomeChangedEvent fires. OnEnable first either destroys
 * leftover children or adopts an existing one, then subscribes and can spawn for the current biome
 * right away. Every spawn goes through SpawnForBiome, which clears the tracked instance before
 * looking up the first matching entry in biomePrefabs. OnDisable unsubscribes and can clear the
 * instance, so enable and disable must stay paired.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Put this on an empty GameObject.
/// Automatically spawns/destroys a prefab depending on the current run biome.
/// </summary>
public class SpawnExclusiveObjectBasedOnBiome : MonoBehaviour
{
    /// <summary>
    /// One inspector row; rows with a null biome or null prefab are skipped during lookup.
    /// </summary>
    [Serializable]
    public class BiomePrefabPair
    {
        public Biome biome;
        public GameObject prefab;
    }

    [Header("Mapping")]
    [Tooltip("List of (Biome -> Prefab) mappings. First match wins if duplicates exist.")]
    public List<BiomePrefabPair> biomePrefabs = new List<BiomePrefabPair>();

    [Header("Spawn Options")]
    [Tooltip("Optional parent for the spawned instance. Defaults to this.transform when null.")]
    public Transform spawnParent;

    [Tooltip("If true, will attempt to spawn for the current biome as soon as this component enables.")]
    public bool spawnOnEnableFromCurrentBiome = true;

    [Tooltip("If true, the previous instance will be destroyed immediately on biome change. If false, Destroy() is still called (end of frame).")]
    public bool destroyImmediate = false;

    [Header("Lifecycle")]
    [Tooltip("If true, clears any spawned instance when this component is disabled.")]
    public bool destroyOnDisable = true;

    [Header("Editor Preview Cleanup")]
    [Tooltip("If true, destroys all current children in OnEnable before spawning. Useful to remove editor preview objects.")]
    public bool clearChildrenOnEnable = true;

    [Tooltip("If true, will keep the spawnParent (if it is a child of this transform) when clearing children.")]
    public bool excludeSpawnParentFromCleanup = true;

    /// <summary>
    /// The only instance this component destroys on a biome change or disable; ClearAllChildren
    /// handles other children.
    /// </summary>
    private GameObject _currentInstance;

    private void OnEnable()
    {
        // Remove any leftover children (eg, editor preview objects)
        if (clearChildrenOnEnable)
        {
            // When excludeSpawnParentFromCleanup is set but spawnParent is null, keepThis is null
            // and every direct child of this transform is destroyed; children nested under
            // spawnParent are not visited.
            ClearAllChildren(excludeSpawnParentFromCleanup ? spawnParent : null);
        }
        else
        {
            // Keep the currently present child instead of spawning a duplicate
            var parentRef = spawnParent != null ? spawnParent : this.transform;
            // The adopted child is later destroyed by ClearSpawned like any spawned instance.
            _currentInstance = FindExistingChild(parentRef);
        }

        // Subscribed before the initial spawn so a biome change fired afterwards is not missed.
        RunManager.BiomeChangedEvent += OnBiomeChanged;
        if (spawnOnEnableFromCurrentBiome)
        {
            var sm = Singleton.Instance;
            if (sm != null && sm.runManager != null)
            {
                // If we didn't clear on enable and we already have an instance, this will replace it.
                OnBiomeChanged(sm.runManager.currentBiome);
            }
        }
    }

    private void OnDisable()
    {
        RunManager.BiomeChangedEvent -= OnBiomeChanged;
        if (destroyOnDisable) ClearSpawned();
    }

    private void OnBiomeChanged(Biome biome, bool fade = true)
    {
        SpawnForBiome(biome);
    }

    private void SpawnForBiome(Biome biome)
    {
        // A null biome returns before ClearSpawned, so the existing instance stays.
        if (biome == null) return;
        // Clearing happens before the lookup, so a biome with no matching row leaves nothing
        // spawned.
        ClearSpawned();

        GameObject prefabToSpawn = null;
        for (int i = 0; i < biomePrefabs.Count; i++)
        {
            var pair = biomePrefabs[i];
            // The loop breaks on the first match, so with two rows for the same biome the earlier
            // row's prefab is used.
            if (pair != null && pair.biome == biome && pair.prefab != null)
            {
                prefabToSpawn = pair.prefab;
                break;
            }
        }

        if (prefabToSpawn != null)
        {
            var parent = spawnParent != null ? spawnParent : this.transform;
            // Instantiate with a parent keeps the prefab's local position, rotation and scale
            // relative to that parent.
            _currentInstance = Instantiate(prefabToSpawn, parent);
            // With a prefab named Tree and a biome whose string form is Forest, the instance is
            // named "Tree (Spawned for Forest)".
            _currentInstance.name = $"{prefabToSpawn.name} (Spawned for {biome})";
        }
    }

    private void ClearSpawned()
    {
        if (_currentInstance == null) return;

        // Destroy takes effect at end of frame, so the old object can still exist alongside the
        // new one for the rest of that frame.
        if (destroyImmediate) DestroyImmediate(_currentInstance);
        else Destroy(_currentInstance);

        _currentInstance = null;
    }

    // Remove all children (destroys them), optionally keeping one transform
    private void ClearAllChildren(Transform keepThis = null)
    {
        // Children are collected first and destroyed afterwards so destroying them cannot disturb
        // the index walk over transform.GetChild.
        var toDestroy = new List<Transform>();
        for (int i = 0; i < transform.childCount; i++)
        {
            var child = transform.GetChild(i);
            // Comparison is by reference to the kept transform itself; only direct children of
            // this transform are checked.
            if (keepThis != null && child == keepThis) continue;
            toDestroy.Add(child);
        }

        for (int i = 0; i < toDestroy.Count; i++)
        {
            var child = toDestroy[i];
            if (destroyImmediate) DestroyImmediate(child.gameObject);
            else Destroy(child.gameObject);
        }
    }

    // If there are pre-existing children (eg, editorPreview), try to adopt one as the current instance
    private GameObject FindExistingChild(Transform parent)
    {
        if (parent == null) return null;

        GameObject best = null;
        for (int i = 0; i < parent.childCount; i++)
        {
            var child = parent.GetChild(i).gameObject;
            // Prefer the first active child
            if (child.activeInHierarchy)
            {
                best = child;
                break;
            }
        }
        // With no active child, the first child is used even if inactive; with no children at all,
        // null is returned and nothing is adopted.
        var found = best != null ? best : (parent.childCount > 0 ? parent.GetChild(0).gameObject : null);
        if (found != null && parent.childCount > 1)
        {
            // If multiple, use the one picked above
            Debug.LogWarning($"[SpawnExclusiveObjectBasedOnBiome] Multiple children found under '{parent.name}'. Using '{found.name}' as current instance.");
        }
        return found;
    }
}
