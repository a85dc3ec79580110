/*
 * Turns on the shared rhythm conductor when triggered and turns it off when the effect is
 * destroyed. The first trigger caches the conductor and initializes it with this effect's rhythm
 * database, hit-target prefab and target limit; later activations only enable it again.
 */
using UnityEngine;

public class RhythmModeEffect : ItemEffect
{
    [Header("Rhythm")]
    public RhythmDatabase rhythmDatabase;
    public PooledObjectData hitTargetPrefab;

    public static SmartDescription descriptionTemplate = new SmartDescription() { templateLoc = new UnityEngine.Localization.LocalizedString("Effects", "rhythmModeEffect")};

    
    public float bonkAmountPerfect = 3f;
    public float bonkAmountGreat = 2.0f;
    public float bonkAmountGood = 1f;
    public float missPenalty = 0f;

    [Tooltip("Max simultaneously spawned targets (safety).")]
    public int maxActiveTargets = 64;
    private RhythmConductor _conductor;

    /// <summary>
    /// Blocks repeat triggers while the conductor is running; only DestroyItemEffect clears it.
    /// </summary>
    private bool _active;

    public override void DestroyItemEffect()
    {
        base.DestroyItemEffect();

        if (_conductor != null)
        {
            _conductor.EnableConductor(false);
        }

        _active = false;
    }

    public override void TriggerItemEffect(TriggerContext tc)
    {
        if (_active)
            return;

        // Initialize runs once per effect instance because the cached reference stays set after
        // destruction, so a later trigger enables the conductor again without initializing it
        // again.
        if (_conductor == null)
        {
            _conductor = Singleton.Instance.rhythmConductor;
            _conductor.Initialize(rhythmDatabase, hitTargetPrefab, maxActiveTargets);
        }

        _conductor.EnableConductor(true);
        _active = true;
    }

    public override string GetDescription()
    {
        return descriptionTemplate.GetDescription();
    }
}
