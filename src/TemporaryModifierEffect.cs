using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Serialization;

/// <summary>
/// Apply a TemporaryModifier.
/// - Tries to apply it instantly through the GameStateMachine first.
/// - Otherwise adds a fresh copy to the TemporaryModifierManager.
/// </summary>
[System.Serializable]
public class TemporaryModifierEffect : ItemEffect
{
    // Which modifier to create (polymorphic)
    [SerializeReference]
    public TemporaryModifier modifierTemplate;

    /// <summary>
    /// Keeps values saved under the old field name "smartDescription".
    /// </summary>
    [FormerlySerializedAs("smartDescription")]
    public SmartDescription modSmartDescription;

    // How much to add when triggered
    public int stacksToAdd = 1;

    public override void InitializeItemEffect()
    {
        base.InitializeItemEffect();
    }

    public override void DestroyItemEffect()
    {
        base.DestroyItemEffect();
    }

    /// <summary>
    /// Stack count is at least 1 even if stacksToAdd is 0 or negative. When the instant path
    /// reports success, the manager is not touched.
    /// </summary>
    public override void TriggerItemEffect(TriggerContext tc)
    {
        if (modifierTemplate == null)
            return;

        GameStateMachine gsm = GameSingleton.Instance != null ? GameSingleton.Instance.gameStateMachine : null;
        if (gsm != null && modifierTemplate.TryApplyInstant(gsm, Mathf.Max(1, stacksToAdd)))
            return;

        // Fallback: add a fresh copy to the modifier manager.
        TemporaryModifierManager gm = Singleton.Instance.temporaryModifierManager;
        // Singleton.Instance itself is used without a null check here.
        if (gm == null)
            return;

        // The manager receives the clone, never the template.
        TemporaryModifier clone = Helpers.DeepClone(modifierTemplate);
        gm.AddModifier(clone, Mathf.Max(1, stacksToAdd));
    }

    public override string GetDescription()
    {
        if (modSmartDescription != null)
            return modSmartDescription.GetDescription(null, null);

        // e.g. "Apply X x2" for a modifier of type X. This shows stacksToAdd as set, not clamped.
        return $"Apply {modifierTemplate?.GetType().Name} x{stacksToAdd}";
    }
}
