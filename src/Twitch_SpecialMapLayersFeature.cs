using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// General-purpose MapGenerator layer contributor for Twitch features.
/// Component starts disabled; your Twitch feature calls StartTwitchFeature() to enable it.
/// When enabled, subscribes to MapGenerator.CollectInsertedLayersEvent and
/// adds this feature's MapInsertedLayers entries to the map.
/// </summary>
public class Twitch_SpecialMapLayersFeature : MonoBehaviour, ITwitchFeature
{
    [Header("Enable")]
    [Tooltip("Feature is controlled by TwitchModeManager via StartTwitchFeature / StopTwitchFeature.")]
    public bool featureEnabled = false;

    [Header("Inserted Layers")]
    [Tooltip("One or more layer insertions to add while this feature is active.")]
    public List<MapInsertedLayers> specialMapLayers = new List<MapInsertedLayers>();

    [Header("Debug")]
    public bool logWhenApplied = false;

    private bool _subscribed = false;

    // ---------------------- ITwitchFeature ----------------------
    public void StartTwitchFeature()
    {
        // Repeated start or stop calls are no-ops, so subscription never doubles.
        if (featureEnabled) return;
        featureEnabled = true;
        Subscribe();
    }

    public void StopTwitchFeature()
    {
        if (!featureEnabled) return;
        featureEnabled = false;
        Unsubscribe();
    }
    // ------------------------------------------------------------

    void OnEnable()
    {
        // If someone manually enabled the component, respect featureEnabled
        if (featureEnabled && !_subscribed)
            Subscribe();
    }

    /// <summary>
    /// Unsubscribes but leaves featureEnabled set, so OnEnable re-subscribes if the feature is
    /// still on.
    /// </summary>
    void OnDisable()
    {
        // Always unsubscribe when GameObject disables to prevent leaks
        Unsubscribe();
    }

    void Subscribe()
    {
        if (_subscribed) return;
        MapGenerator.CollectInsertedLayersEvent += CollectInsertedLayersListener;
        _subscribed = true;
    }

    void Unsubscribe()
    {
        if (!_subscribed) return;
        MapGenerator.CollectInsertedLayersEvent -= CollectInsertedLayersListener;
        _subscribed = false;
    }

    void CollectInsertedLayersListener(List<MapInsertedLayers> insertedLayers)
    {
        // Re-checked here in case the event fires while the feature is off but the subscription
        // remains.
        if (!featureEnabled) return;
        if (insertedLayers == null) return;
        if (specialMapLayers == null || specialMapLayers.Count == 0) return;

        int added = 0;
        for (int i = 0; i < specialMapLayers.Count; i++)
        {
            var layer = specialMapLayers[i];
            if (layer == null) continue;

            // (Optional) guard against silly values
            if (layer.everyXLayer < 1) layer.everyXLayer = 1;

            // Adds the same entry instances, not copies, on every map generation.
            insertedLayers.Add(layer);
            added++;
        }

        if (logWhenApplied && added > 0)
            Debug.Log($"[Twitch_MarbleRaceFeature] Contributed {added} marble-race layer insertion(s).");
    }
}
