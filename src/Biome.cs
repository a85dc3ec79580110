using UnityEngine;

/// <summary>
/// A place the run can be in: the background prefab BiomeManager spawns for it and the global
/// light colour, either fixed or following the time of day.
/// </summary>
[CreateAssetMenu(fileName = "Biome", menuName = "Biomes/Biome")]
public class Biome : ScriptableObject
{
    [Tooltip("Background prefab spawned while this biome is current.")]
    public GameObject biomeBG;

    [Header("Lighting")]
    [Tooltip("Global light colour when the time-of-day gradient is off or missing.")]
    public Color baseLightColor = Color.white;

    [Tooltip("If true, the global light follows timeOfDayGradient over the day.")]
    public bool useTimeOfDayGradient;

    [Tooltip("Global light colour over the day, 0 = start of day, 1 = end.")]
    public Gradient timeOfDayGradient;
}
