/*
 * Grants name-card title effects and placards during a dialogue and then reports them. It shows a
 * notification, plays a sound and waits one second. It then unlocks each listed item the save
 * manager does not already hold, and types up to three localized lines into the dialogue box.
 * Effect and placard names are joined with commas and passed as the argument of their localized
 * lines, and the equip hint comes last. When waitForSkipInput is set, each line waits in
 * WaitForAdvance for the player before the next one appears.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Febucci.UI.Core;   // TypewriterCore
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Tables;

[System.Serializable]
public class AwardTitleEffectsDialogueTask : DialogueTask
{
    [Header("Awards")]
    public List<PlayerTitleEffect> effectsToAward = new List<PlayerTitleEffect>();
    public List<PlayerTitlePlacard> placardsToAward = new List<PlayerTitlePlacard>();
    public SFXInfo awardSound;
    [Header("Localized Lines (Smart String recommended)")]
    [Tooltip("Shown if any effects awarded. Use {0} for the comma-separated list.")]
    private static LocalizedString effectsUnlockedLine = new LocalizedString("Dialogue", "nameCardEffectsUnlocked");
    [Tooltip("Shown if any placards awarded. Use {0} for the comma-separated list.")]
    private static LocalizedString placardsUnlockedLine = new LocalizedString("Dialogue", "nameCardPlacardsUnlocked");
    [Tooltip("Always shown as the final hint line.")]
    private static LocalizedString equipHintLine = new LocalizedString("Dialogue", "nameCardHint");
    private static LocalizedString nameCardNotification = new LocalizedString("Dialogue", "nameCardNotification");

    [Header("Flow")]
    public bool waitForSkipInput = true;

    public override IEnumerator RunTask(DialogueContext dc)
    {
        Singleton.Instance.uiManager.ShowNotification(nameCardNotification.GetLocalizedString(), 1f, 1f);
        awardSound.Play(Vector3.zero);

        yield return new WaitForSeconds(1f);
        // Grant awards
        var save = Singleton.Instance.saveManager;

        if (effectsToAward != null)
        {
            foreach (var e in effectsToAward)
            {
                if (e == null || string.IsNullOrEmpty(e.titleName)) continue;
                // Checking first means an item the player already owns is not unlocked a second
                // time.
                if (!save.IsEffectUnlocked(e.titleName))
                    save.UnlockEffect(e);
            }
        }

        if (placardsToAward != null)
        {
            foreach (var p in placardsToAward)
            {
                if (p == null || string.IsNullOrEmpty(p.titleName)) continue;
                if (!save.IsPlacardUnlocked(p.titleName))
                    save.UnlockPlacard(p);
            }
        }

        // Names for notices
        var effectNames = (effectsToAward ?? new List<PlayerTitleEffect>())
            .Where(e => e != null)
            .Select(GetEffectDisplayName)
            .Where(s => !string.IsNullOrEmpty(s))
            .ToList();

        // Both name lists are built from the full award lists, so awards the player already owned
        // are still named. An entry skipped during granting for an empty titleName still appears
        // if it has a display name.
        var placardNames = (placardsToAward ?? new List<PlayerTitlePlacard>())
            .Where(p => p != null)
            .Select(GetPlacardDisplayName)
            .Where(s => !string.IsNullOrEmpty(s))
            .ToList();

        // Line 1: effects unlocked (if any)
        if (effectNames.Count > 0 && effectsUnlockedLine != null)
        {
            // Example: effects named Sparkle and Glow become "Sparkle, Glow", which fills {0} of
            // the effects line.
            string formatted = string.Join(", ", effectNames);
            string line = effectsUnlockedLine.GetLocalizedString(formatted);
            dc.dialogueBox.dialogueTypewriter.ShowText(line);
            if (waitForSkipInput) yield return WaitForAdvance(dc);
        }

        // Line 2: placards unlocked (if any)
        yield return new WaitForSeconds(.1f);
        // The 0.1 second pause before this check runs even when no placard line is shown.
        if (placardNames.Count > 0 && placardsUnlockedLine != null)
        {
            string formatted = string.Join(", ", placardNames);
            string line = placardsUnlockedLine.GetLocalizedString(formatted);
            dc.dialogueBox.dialogueTypewriter.ShowText(line);
            if (waitForSkipInput)
            {
                yield return WaitForAdvance(dc);
                // Let the advancing key press end before the next line starts waiting.
                yield return null;
            }
        }

        // Final: equip hint
        if (equipHintLine != null)
        {
            string line = equipHintLine.GetLocalizedString();
            dc.dialogueBox.dialogueTypewriter.ShowText(line);
            if (waitForSkipInput) yield return WaitForAdvance(dc);
        }
    }

    /// <summary>
    /// Polls once per frame until the player advances. A fire press from the player input manager
    /// counts only when the mouse lies inside the dialogue box's screen rectangle, tested with the
    /// main camera. Enter or Space count anywhere. There is no timeout, so the dialogue waits as
    /// long as the player does.
    /// </summary>
    private IEnumerator WaitForAdvance(DialogueContext dc)
    {
        var rect = dc.dialogueBox.GetComponent<RectTransform>();
        while (true)
        {
            // Mouse click inside dialogue box
            if (Singleton.Instance.playerInputManager != null &&
                Singleton.Instance.playerInputManager.fireDown &&
                RectTransformUtility.RectangleContainsScreenPoint(rect, Input.mousePosition, Camera.main))
                break;

            // Enter or Space anywhere
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.Space))
                break;

            yield return null;
        }
    }

    // Localized display name, falling back to the title name
    internal static string GetEffectDisplayName(PlayerTitleEffect e)
    {
        // A null entry yields an empty string, which the callers' filter then drops from the name
        // list.
        if (e == null) return "";
        if (e.displayName.IsEmpty) return e.titleName;
        return e.displayName.GetLocalizedString();
    }

    internal static string GetPlacardDisplayName(PlayerTitlePlacard p)
    {
        if (p == null) return "";
        if (p.displayName.IsEmpty) return p.titleName;
        return p.displayName.GetLocalizedString();
    }
}
