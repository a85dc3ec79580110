using System;
using UnityEngine;

/// <summary>
/// The run in progress. So far: the biome the player is in, changed with ChangeBiome, which tells the biome-dependent
/// objects (backgrounds, sprites, names) through BiomeChangedEvent; RunEndedEvent tells listeners a run is over.
/// </summary>
public class RunManager : MonoBehaviour
{
    /// <summary>
    /// The new biome, and whether the change fades in (false for an instant change).
    /// </summary>
    public static event Action<Biome, bool> BiomeChangedEvent;

    public static event Action RunEndedEvent;

    public Biome currentBiome;

    public void ChangeBiome(Biome biome, bool instant = false)
    {
        currentBiome = biome;
        BiomeChangedEvent?.Invoke(biome, !instant);
    }
}
