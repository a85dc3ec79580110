using System.Collections;
using UnityEngine;
using UnityEngine.Localization;

public class BossStrikeTask : DialogueTask
{
    /// <summary>
    /// The notification is shown before any boss checks, so it appears even if the sprite can't be
    /// set.
    /// </summary>
    private static readonly LocalizedString bossPhaseBeatLoc = new LocalizedString("UI", "bossPhaseBeatNotification");

    public override IEnumerator RunTask(DialogueContext dc)
    {
        Singleton.Instance.uiManager.ShowNotification(bossPhaseBeatLoc.GetLocalizedString(), 1f, 1f);
        var mgr = Singleton.Instance.bossFightManager;
        var boss = mgr.boss;

        // Reference design resolution (what you're authoring art against)
        // Adjust these if your reference is different (e.g. 720x960).
        const float ReferenceWidth = 1024f;
        const float ReferenceHeight = 1536f;

        // 1. Pick the correct boss strike sprite (character-based)
        var charData = boss != null ? boss.bossCharacter : null;
        Sprite sprite = null;
        if (charData != null)
        {
            // Uses the "BossStrike" expression when the character has one, otherwise its base
            // sprite. With no character, the renderer keeps whatever sprite it already had.
            sprite = charData.GetExpressionSpriteByLabel("BossStrike");
            if (sprite == null)
                sprite = charData.sprite; // fallback to base sprite if no expression
        }

        // 2. Set that sprite on the SpriteRenderer
        var strikeRenderer = mgr.bossStrikeAnimator.GetComponentInChildren<SpriteRenderer>();
        // When there is no renderer or no sprite, the scale is left as it was and the animation
        // still plays.
        if (strikeRenderer != null && sprite != null)
        {
            strikeRenderer.sprite = sprite;

            // Pick which transform to scale.
            // By default we scale the parent if it exists so animations on the child
            // are not fighting the scale. If you'd rather scale the child, swap this.
            Transform scaleTarget = strikeRenderer.transform.parent != null
                ? strikeRenderer.transform.parent
                : strikeRenderer.transform;

            // The scale is recomputed on every run, so a different boss sprite gets its own size.
            ApplyScaleFromSpriteSize(scaleTarget, sprite, ReferenceWidth, ReferenceHeight);
        }

        // 3. Play animation
        mgr.bossStrikeAnimator.gameObject.SetActive(true);
        // The object is activated before Play, because an Animator on an inactive object does not
        // play.
        mgr.bossStrikeAnimator.Play("BossBeat");

        // 4. Wait for animation to complete
        yield return new WaitForSeconds(2f);
    }

    /// <summary>
    /// Scales the target uniformly so the sprite's pixel size fits within the reference size.
    /// </summary>
    private void ApplyScaleFromSpriteSize(Transform target, Sprite sprite, float refWidth, float refHeight)
    {
        if (target == null || sprite == null) return;

        // rect is in texture pixels
        Rect spriteRect = sprite.rect;
        float px = spriteRect.width;
        float py = spriteRect.height;

        // Zero width or height would make the division below infinite.
        if (px <= 0f || py <= 0f)
        {
            // fallback, just reset to 1x1 scale to avoid NaNs
            target.localScale = Vector3.one;
            return;
        }

        // How much this sprite would need to scale to match the reference resolution
        float targetX = refWidth  / px;
        float targetY = refHeight / py;

        // Uniform scale: choose the smaller of the two so the whole sprite fits inside.
        // If you want it to cover instead of fit, use Mathf.Max instead of Mathf.Min.
        float uniformScale = Mathf.Min(targetX, targetY);

        target.localScale = new Vector3(
            uniformScale,
            uniformScale,
            1f
        );
    }
}
