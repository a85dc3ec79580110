/*
 * Fades the whole dialogue box through its CanvasGroup alpha, from the current value to 0 or 1
 * over duration seconds. Each frame it samples a linear curve, and it sets the exact target once
 * time runs out.
 */
using System.Collections;
using UnityEngine;

public class FadeDialogueBoxTask : DialogueTask
{

    public float duration = 1f;
    public FadeType fadeType;
    private AnimationCurve easeCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);

    public enum FadeType
    {
        fadeOut,
        fadeIn
    }

    public override IEnumerator RunTask(DialogueContext dc)
    {
        float oldAlpha = dc.dialogueBox.canvasGroup.alpha;
        float newAlpha = 0f;

        switch (fadeType)
        {
            case FadeType.fadeOut:
                newAlpha = 0f;
                break;
            case FadeType.fadeIn:
                // Before fading in, the dialogue text and the character name are cleared so the
                // previous line does not show again as the box becomes visible.
                dc.dialogueBox.SetDialogueText("", false);
                dc.dialogueBox.SetCharacterNameText("");
                newAlpha = 1f;
                break;
        }

        float elapsedTime = 0f;

        while (elapsedTime < duration)
        {
            float t = elapsedTime / duration;
            float curveT = easeCurve.Evaluate(t);
            float alpha = Mathf.Lerp(oldAlpha, newAlpha, curveT);
            dc.dialogueBox.canvasGroup.alpha = alpha;

            elapsedTime += Time.deltaTime;
            yield return null;
        }

        // Ensure its exact
        dc.dialogueBox.canvasGroup.alpha = newAlpha;
    }
}
