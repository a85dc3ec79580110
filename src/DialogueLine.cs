using System.Collections;
using UnityEngine;
using UnityEngine.Localization;

/// <summary>
/// One line said by a character: shows the speaker's name and portrait (or overrideSprite), types the
/// text out, then waits for the player to advance. A press while the text is still typing shows it all
/// at once; the next press ends the line. The localized text, when set, wins over dialogueLine.
/// </summary>
[System.Serializable]
public class DialogueLine : DialogueTask
{
    public DialogueCharacter dialogueCharacter;
    [TextArea] public string dialogueLine;
    public LocalizedString dialogueLineLoc;
    [Tooltip("Shown instead of the character's portrait.")]
    public Sprite overrideSprite;
    [Tooltip("Play the dialogue box's line sound when the line appears.")]
    public bool playSFX;

    public string GetText()
    {
        if (dialogueLineLoc != null && !dialogueLineLoc.IsEmpty)
            return dialogueLineLoc.GetLocalizedString();
        return dialogueLine ?? "";
    }

    public override IEnumerator RunTask(DialogueContext dc)
    {
        DialogueBox box = dc.dialogueBox;
        box.SetCharacterNameText(dialogueCharacter != null ? dialogueCharacter.GetDisplayName() : "");
        Sprite portrait = overrideSprite != null ? overrideSprite : dialogueCharacter != null ? dialogueCharacter.sprite : null;
        box.SetCharacterSprite(portrait);
        if (playSFX && box.lineSFX != null)
            box.lineSFX.Play();

        box.SetDialogueText(GetText(), true);

        // One frame passes first, so the press that ended the previous line doesn't also end this one.
        yield return null;
        while (true)
        {
            if (box.AdvancePressed())
            {
                if (box.IsTyping())
                    box.SkipTyping();
                else
                    break;
            }
            yield return null;
        }
    }
}
