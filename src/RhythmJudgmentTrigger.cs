/*
 * Listens for RhythmConductor judgment hits and counts those whose judgment is at or below
 * minimumJudgmentRequired. After everyXHit such hits it fires the owning item and starts counting
 * again from zero. The description looks up the judgment's display names through the conductor on
 * the shared Singleton instance.
 */
using UnityEngine;
using UnityEngine.Localization;

public class RhythmJudgmentTrigger : Trigger
{
    public static LocalizedString descriptionTemplate = new("Triggers", "rhythmJudgmentHit");
    public JudgmentSettings.JudgmentEnum minimumJudgmentRequired;

    public int everyXHit = 1;
    int _qualifyingHitCounter;

    public override void InitializeTrigger(Item item)
    {
        base.InitializeTrigger(item);
        owningItem = item;
        RhythmConductor.JudgmentHitEvent += JudgmentHitListener;
        // The counter is cleared on each initialization, so partial progress does not carry over.
        _qualifyingHitCounter = 0;
    }

    public override void RemoveTrigger(Item item)
    {
        RhythmConductor.JudgmentHitEvent -= JudgmentHitListener;
    }

    public override string GetTriggerDescription()
    {
        var judgment = Singleton.Instance.rhythmConductor.GetJudgmentSettings(minimumJudgmentRequired);
        // If there are no settings for the chosen judgment, the description is an empty string.
        if (judgment == null)
            return "";
        // Whether the singular or plural name is used depends on everyXHit being exactly 1; the
        // template receives the count first, then the name.
        string judgmentName = everyXHit == 1 ? judgment.judgmentNameSingular.GetLocalizedString()
                                             : judgment.judgmentNamePlural.GetLocalizedString();
        return descriptionTemplate.GetLocalizedString(new object[] {everyXHit, judgmentName });
    }

    void JudgmentHitListener(JudgmentSettings.JudgmentEnum judgment, Vector2 pos, Cabbage cabbage)
    {
        // Judgments compare by enum order, so any value at or below the minimum qualifies. Higher
        // values are ignored and leave the counter unchanged.
        if (judgment <= minimumJudgmentRequired)
        {
            _qualifyingHitCounter++;
            if (_qualifyingHitCounter >= everyXHit)
            {
                var context = new TriggerContext();
                context.point = pos;
                context.cabbage = cabbage;
                owningItem?.TryTriggerItem(context);
                _qualifyingHitCounter = 0;
            }
        }
    }
}
