/*
 * Fades the character portrait's alpha from its current value to 0 or 1 over duration seconds. The
 * colour's RGB channels are kept, and the alpha is set to the exact target after the loop.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
public class FadeCharacterTask : DialogueTask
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
        float oldAlpha = dc.dialogueBox.characterImage.color.a;
        float newAlpha = 0f;

        switch (fadeType)
        {
            case FadeType.fadeOut:
                newAlpha = 0f;
                break;
            case FadeType.fadeIn:
                newAlpha = 1f;
                break;
        }

        float elapsedTime = 0f;

        // Time.deltaTime is added only after each step, so the last value set in the loop usually
        // falls short of the target. For example, duration 1 with 0.3 s frames sets t to 0, 0.3,
        // 0.6 and 0.9 before the final assignment. A duration of zero or less skips the loop and
        // sets the target directly.
        while (elapsedTime < duration)
        {
            float t = elapsedTime / duration;
            float curveT = easeCurve.Evaluate(t);
            float alpha = Mathf.Lerp(oldAlpha, newAlpha, curveT);

            dc.dialogueBox.characterImage.color = new Color(dc.dialogueBox.characterImage.color.r, dc.dialogueBox.characterImage.color.g, dc.dialogueBox.characterImage.color.b, alpha);

            elapsedTime += Time.deltaTime;
            yield return null;
        }

        // Ensure its exact
        dc.dialogueBox.characterImage.color = new Color(dc.dialogueBox.characterImage.color.r, dc.dialogueBox.characterImage.color.g, dc.dialogueBox.characterImage.color.b, newAlpha);
    }
}
