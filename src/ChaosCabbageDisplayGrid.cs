/*
 * Builds a grid of UI icons from the chaos manager's equipped cabbage list, which it reaches
 * through Singleton, spawning one icon at a time in a coroutine. Refresh checks the hookups, stops
 * any running build, destroys the icons it spawned before, and then starts BuildIconsRoutine. For
 * each non-null entry, the routine instantiates the prefab under the grid parent and fills its
 * image, optional label, pooled VFX and MMF_Player before it waits. The _spawned list and the
 * _buildRoutine handle are shared state: ClearAll empties the list, and Refresh and OnDisable stop
 * the handle.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using MoreMountains.Tools;
using MoreMountains.Feedbacks;

/// <summary>
/// Spawns one icon per equipped ChaosCabbageSO in a UI GridLayoutGroup.
/// Optionally spawns a pooled VFX and plays an attached MMF_Player per icon.
/// This is a one-shot/visual display (not bound to items).
/// </summary>
public class ChaosCabbageDisplayGrid : MonoBehaviour
{
    [Header("UI Hookups")]
    [Tooltip("Parent under which icons will be spawned (usually has a GridLayoutGroup).")]
    public RectTransform gridParent;

    [Tooltip("Prefab containing an Image (and optionally a TMP_Text) to represent one Chaos Cabbage.")]
    public GameObject iconPrefab;

    [Tooltip("Also set a name label if a TMP_Text is found on the prefab.")]
    public bool showNames = false;

    [Header("Build Options")]
    [Tooltip("Clear and rebuild when this object enables.")]
    public bool refreshOnEnable = true;

    [Tooltip("Optional size override for the icon Image (leave zero to keep prefab defaults).")]
    public Vector2 overrideIconSize = Vector2.zero;

    [Tooltip("Fallback tint if an icon sprite is missing; set alpha=0 to leave as-is.")]
    public Color fallbackTintIfNoIcon = new Color(1, 1, 1, 0.25f);

    [Header("Staggered Spawn")]
    [Tooltip("Initial delay before spawning begins (seconds).")]
    [Min(0f)]
    public float initialSpawnDelay = 0f;

    [Tooltip("Delay between each icon spawn (seconds).")]
    [Min(0f)]
    public float spawnInterval = 0.06f;

    [Header("Feedbacks & VFX")]
    [Tooltip("Optional pooled VFX to spawn once per icon.")]
    public PooledObjectData vfxPerIcon;

    [Tooltip("If true, will search for an MMF_Player on the spawned icon prefab and play it.")]
    public bool playMMFIfPresent = true;

    [Tooltip("If true, parent the spawned VFX under the icon's transform (keeps it on top of the UI element).")]
    public bool parentVFXUnderIcon = true;

    /// <summary>
    /// Holds every icon the routine instantiates so that ClearAll can destroy them later.
    /// </summary>
    private readonly List<GameObject> _spawned = new List<GameObject>();
    /// <summary>
    /// Handle of the build in progress, or null when idle; Refresh and OnDisable null it when they
    /// stop the build.
    /// </summary>
    private Coroutine _buildRoutine;

    void OnEnable()
    {
        if (refreshOnEnable) Refresh();
    }

    void OnDisable()
    {
        // Stopping here leaves any icons already spawned in place; the next Refresh clears them.
        if (_buildRoutine != null)
        {
            StopCoroutine(_buildRoutine);
            _buildRoutine = null;
        }
    }

    [ContextMenu("Refresh")]
    public void Refresh()
    {
        if (!gridParent || !iconPrefab)
        {
            Debug.LogWarning("ChaosCabbageDisplayGrid: Missing gridParent or iconPrefab.");
            return;
        }

        // Cancel any ongoing staggered spawn and clear existing children
        if (_buildRoutine != null)
        {
            StopCoroutine(_buildRoutine);
            _buildRoutine = null;
        }
        ClearAll();

        var cm = Singleton.Instance != null ? Singleton.Instance.chaosManager : null;
        if (cm == null)
        {
            Debug.LogWarning("ChaosCabbageDisplayGrid: ChaosManager not found on Singleton.");
            return;
        }

        // The list is passed by reference, so the routine reads its Count again on each pass of
        // the staggered loop.
        List<ChaosCabbageSO> equipped = cm.equippedChaosCabbages;
        _buildRoutine = StartCoroutine(BuildIconsRoutine(equipped));
    }

    private IEnumerator BuildIconsRoutine(List<ChaosCabbageSO> equipped)
    {
        if (equipped == null) yield break;

        // Optional initial delay before starting spawns
        if (initialSpawnDelay > 0f)
            yield return new WaitForSeconds(initialSpawnDelay);

        for (int i = 0; i < equipped.Count; i++)
        {
            var cabbage = equipped[i];
            // Null entries are skipped without spawning and without waiting for spawnInterval.
            if (cabbage == null) continue;

            // Instantiate under the grid so GridLayoutGroup lays it out
            GameObject go = Instantiate(iconPrefab, gridParent);
            _spawned.Add(go);

            // --- Icon image ---
            Image img = go.GetComponentInChildren<Image>(true);
            if (img != null)
            {
                // A missing item gives a null sprite too, which leads to the fallback tint below.
                Sprite icon = (cabbage.item != null) ? cabbage.item.icon : null;
                img.sprite = icon;

                // Optional size override
                if (overrideIconSize.sqrMagnitude > 0.0001f)
                {
                    // Any nonzero component turns the override on, so (64, 64) sizes the image 64
                    // by 64 relative to its current anchors.
                    RectTransform r = img.rectTransform;
                    r.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, overrideIconSize.x);
                    r.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, overrideIconSize.y);
                }

                // Visual fallback if no icon
                img.color = (icon == null && fallbackTintIfNoIcon.a > 0f) ? fallbackTintIfNoIcon : Color.white;

                // Optional VFX at icon position (before WaitForSeconds so effect starts ASAP)
                if (vfxPerIcon != null)
                {
                    // Spawned at the image's world position cast to Vector2, which drops z;
                    // reparenting with worldPositionStays true keeps that spot.
                    GameObject vfxGO = vfxPerIcon.Spawn((Vector2)img.transform.position, Quaternion.identity);
                    if (vfxGO && parentVFXUnderIcon)
                        vfxGO.transform.SetParent(img.transform, true);
                }
            }

            // --- Optional name label ---
            if (showNames)
            {
                var txt = go.GetComponentInChildren<TMP_Text>(true);
                if (txt != null)
                {
                    // The localized name is used first, and displayName only when the localized
                    // reference is empty.
                    string name = !cabbage.displayNameLoc.IsEmpty
                        ? cabbage.displayNameLoc.GetLocalizedString()
                        : cabbage.displayName;
                    txt.text = name;
                }
            }

            // --- Optional Feel animation on the prefab itself ---
            if (playMMFIfPresent)
            {
                var mmf = go.GetComponentInChildren<MMF_Player>(true);
                if (mmf != null)
                {
                    // Stopping before playing restarts the feedbacks from their beginning.
                    mmf.StopFeedbacks();
                    mmf.PlayFeedbacks();
                }
            }

            // Wait between spawns
            if (spawnInterval > 0f)
                yield return new WaitForSeconds(spawnInterval);
        }

        // Reached only when the loop finishes; when the build is stopped early, the caller clears
        // the handle.
        _buildRoutine = null;
    }

    public void ClearAll()
    {
        for (int i = 0; i < _spawned.Count; i++)
        {
            // Unity's bool check skips objects already destroyed, and Destroy is deferred, so old
            // icons stay children until the end of the frame.
            if (_spawned[i]) Destroy(_spawned[i]);
        }
        _spawned.Clear();
    }

}
