using System.Collections;
using System.Collections.Generic;
using Febucci.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The dialogue panel: speaker portrait and name, the typed-out text, the choice buttons and a spot for
/// item slots. Its CanvasGroup shows or hides the whole box. Fades run in unscaled time, since a dialogue
/// may pause the game.
/// </summary>
public class DialogueBox : MonoBehaviour
{
    public CanvasGroup canvasGroup;
    public Image characterImage;
    public TMP_Text characterNameText;
    public TMP_Text dialogueText;
    public TypewriterByCharacter dialogueTypewriter;
    public List<DialogueButton> choiceButtons = new List<DialogueButton>();
    [Tooltip("Where item slots offered by a dialogue are placed.")]
    public Transform itemSlotParent;
    public float fadeDuration = 0.25f;
    [Tooltip("Played by lines that ask for a sound.")]
    public SFXInfo lineSFX;

    /// <summary>
    /// With useTypewriter the text is typed out, otherwise it is shown whole at once (any typing stops).
    /// </summary>
    public void SetDialogueText(string text, bool useTypewriter)
    {
        if (useTypewriter && dialogueTypewriter != null && dialogueTypewriter.isActiveAndEnabled)
        {
            dialogueTypewriter.ShowText(text);
            return;
        }
        if (dialogueTypewriter != null)
            dialogueTypewriter.SkipTypewriter();
        if (dialogueText != null)
        {
            dialogueText.text = text;
            dialogueText.maxVisibleCharacters = 99999;
        }
    }

    public void SetCharacterNameText(string characterName)
    {
        if (characterNameText != null)
            characterNameText.text = characterName;
    }

    /// <summary>
    /// Shows the portrait; with no sprite the image is hidden rather than drawn as a blank rectangle.
    /// </summary>
    public void SetCharacterSprite(Sprite sprite)
    {
        if (characterImage == null) return;
        characterImage.sprite = sprite;
        characterImage.enabled = sprite != null;
    }

    public bool IsTyping()
    {
        return dialogueTypewriter != null && dialogueTypewriter.isShowingText;
    }

    public void SkipTyping()
    {
        if (dialogueTypewriter != null)
            dialogueTypewriter.SkipTypewriter();
    }

    /// <summary>
    /// True on the frame the player clicks (or presses Space) or presses Enter.
    /// </summary>
    public bool AdvancePressed()
    {
        PlayerInputManager input = Singleton.Instance != null ? Singleton.Instance.playerInputManager : null;
        if (input != null && input.fireDown) return true;
        return Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.Space);
    }

    /// <summary>
    /// Shows the first count choice buttons, unpressed, and hides the rest.
    /// </summary>
    public void ActivateButtons(int count)
    {
        for (int i = 0; i < choiceButtons.Count; i++)
        {
            if (choiceButtons[i] == null) continue;
            choiceButtons[i].buttonPressed = false;
            choiceButtons[i].gameObject.SetActive(i < count);
        }
    }

    public void HideAllChoiceButtons()
    {
        ActivateButtons(0);
    }

    public void ShowDialogueBox()
    {
        gameObject.SetActive(true);
        SetVisible(1f);
    }

    /// <summary>
    /// Hides the box at once: invisible, not clickable, no choice buttons.
    /// </summary>
    public void HideDialogueBox()
    {
        HideAllChoiceButtons();
        SetVisible(0f);
    }

    public IEnumerator FadeInDialogueBox()
    {
        gameObject.SetActive(true);
        yield return Fade(1f);
    }

    public IEnumerator FadeOutDialogueBox()
    {
        yield return Fade(0f);
    }

    IEnumerator Fade(float target)
    {
        if (canvasGroup == null) yield break;
        float start = canvasGroup.alpha;
        for (float t = 0f; t < fadeDuration; t += Time.unscaledDeltaTime)
        {
            canvasGroup.alpha = Mathf.Lerp(start, target, t / fadeDuration);
            yield return null;
        }
        SetVisible(target);
    }

    void SetVisible(float alpha)
    {
        if (canvasGroup == null) return;
        canvasGroup.alpha = alpha;
        canvasGroup.interactable = alpha > 0f;
        canvasGroup.blocksRaycasts = alpha > 0f;
    }
}
