/*
 * Adds one AI chatter participant through the AI chatter manager when triggered. Its intelligence
 * and quiz answer time are drawn at random from the configured ranges, and if the list is set, a
 * randomly chosen archetype is forced. The id returned by the manager is kept so that
 * DestroyItemEffect can remove that participant again.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class CreateAIChatterItemEffect : ItemEffect
{
    [Header("AI Ranges")]
    [Range(0f, 1f)] public float intelligenceMin = 0.5f;
    [Range(0f, 1f)] public float intelligenceMax = 0.9f;
    [Min(0.25f)] public float quizSecondsPerAnswerMin = 1f;
    [Min(0.25f)] public float quizSecondsPerAnswerMax = 3f;

    [Header("Optional")]
    public List<AIChatterArchetype> forceFromArchetypes;

    public SmartDescription smartDescription;

    /// <summary>
    /// Holds only the latest id; a second trigger overwrites it, so only the last participant is
    /// removed on destroy.
    /// </summary>
    private string _spawnedId;

    public override void TriggerItemEffect(TriggerContext tc)
    {
        if (Singleton.Instance.aiChatterManager == null)
            return;

        var p = new AIChatterManager.AIChatterParams
        {
            intelligence01 = UnityEngine.Random.Range(intelligenceMin, intelligenceMax),
            quizSecondsPerAnswer = UnityEngine.Random.Range(quizSecondsPerAnswerMin, quizSecondsPerAnswerMax)
        };

        AIChatterArchetype forcedArchetype = null;
        if (forceFromArchetypes != null && forceFromArchetypes.Count > 0)
        {
            // The integer overload excludes the upper bound, so every index in the list can be
            // picked.
            int idx = UnityEngine.Random.Range(0, forceFromArchetypes.Count);
            forcedArchetype = forceFromArchetypes[idx];
        }

        _spawnedId = Singleton.Instance.aiChatterManager.AddAIChatter(p, forcedArchetype);
    }

    public override void DestroyItemEffect()
    {
        if (string.IsNullOrEmpty(_spawnedId))
            return;

        Singleton.Instance.aiChatterManager?.RemoveAIChatter(_spawnedId);

        _spawnedId = null;
        base.DestroyItemEffect();
    }

    public override string GetDescription()
    {
        // Shown as percentages: for example, 0.5 and 0.9 become 50 and 90.
        smartDescription.amount = (intelligenceMin * 100);
        smartDescription.amount2 = (intelligenceMax * 100);

        return smartDescription.GetDescription();
    }
}
