/*
 * Holds the settings for one kind of run as an asset: starting biome, map blueprints,
 * difficulties, starting coins and hearts, its metacurrency and switches for features.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Serialization;

[CreateAssetMenu(fileName = "RunData", menuName = "Scriptable Objects/RunData")]
public class RunData : ScriptableObject
{
    public LocalizedString runDisplayName;
    public Biome startingBiome;
    public MapBlueprint mapBlueprint;
    public MapBlueprint demoBlueprint;
    public List<Difficulty> difficulties;
    public int startingCoins;
    public Metacurrency metacurrencyType;
    public string runDataName = "default";

    public bool recordRun = true;
    public int startingHearts = 3;
    public bool allowChaosCabbages = true;
    public bool allowPets = true;
    public int metacurrencyLayerPeriod = 4;

    /// <summary>
    /// FormerlySerializedAs lets assets whose data is stored under victoryScreen load into this
    /// field.
    /// </summary>
    [FormerlySerializedAs("victoryScreen")] public bool showRunCompleteScreen = true;
    public bool restartable = true;

    [Tooltip("The run's rules: game modifiers added when the run starts and dropped when it ends.")]
    [SerializeReference] public List<GameModifier> gameModifiers = new List<GameModifier>();
}
