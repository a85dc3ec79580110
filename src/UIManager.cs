using System.Collections;
using TMPro;
using UnityEngine;

/// <summary>
/// The game's overlay: a notification line shown in the middle of the screen for a while, the coins-gained
/// counter and the blackout used by fades. Each element is optional; a missing one is skipped.
/// </summary>
public class UIManager : MonoBehaviour
{
    [Header("Notification")]
    public TMP_Text notificationText;
    public CanvasGroup notificationGroup;

    [Header("Coins")]
    public TMP_Text coinsGainedText;
    public Color coinsGainedColor = Color.yellow;
    public Color coinsLostColor = Color.red;
    public float coinsGainedShowTime = 1.5f;

    [Header("Blackout")]
    public CanvasGroup blackout;

    private Coroutine notificationRoutine;
    private Coroutine coinsRoutine;

    /// <summary>
    /// Shows text for holdTime seconds, then fades it out over fadeTime. A new notification replaces the one showing.
    /// </summary>
    public void ShowNotification(string text, float holdTime = 1.5f, float fadeTime = 0.5f)
    {
        if (notificationText == null) return;
        if (notificationRoutine != null) StopCoroutine(notificationRoutine);
        notificationRoutine = StartCoroutine(NotificationRoutine(text, holdTime, fadeTime));
    }

    private IEnumerator NotificationRoutine(string text, float holdTime, float fadeTime)
    {
        notificationText.text = text;
        notificationText.gameObject.SetActive(true);
        if (notificationGroup != null) notificationGroup.alpha = 1f;
        yield return new WaitForSeconds(holdTime);
        for (float t = 0f; t < fadeTime; t += Time.deltaTime)
        {
            if (notificationGroup != null) notificationGroup.alpha = 1f - t / fadeTime;
            yield return null;
        }
        notificationText.gameObject.SetActive(false);
        notificationRoutine = null;
    }

    /// <summary>
    /// Shows "+amount" (or "-amount" for a loss) by the coin counter for coinsGainedShowTime seconds.
    /// </summary>
    public void DisplayCoinsGainedAnimation(double amount)
    {
        if (coinsGainedText == null) return;
        if (coinsRoutine != null) StopCoroutine(coinsRoutine);
        coinsRoutine = StartCoroutine(CoinsRoutine(amount));
    }

    private IEnumerator CoinsRoutine(double amount)
    {
        coinsGainedText.text = (amount >= 0 ? "+" : "-") + System.Math.Abs(amount).ToString("0");
        coinsGainedText.color = amount >= 0 ? coinsGainedColor : coinsLostColor;
        coinsGainedText.gameObject.SetActive(true);
        yield return new WaitForSeconds(coinsGainedShowTime);
        coinsGainedText.gameObject.SetActive(false);
        coinsRoutine = null;
    }

    /// <summary>
    /// Fades the blackout from its current alpha to targetAlpha over duration seconds (unscaled time).
    /// </summary>
    public IEnumerator FadeBlackoutIn(float duration, float targetAlpha)
    {
        if (blackout == null) yield break;
        blackout.gameObject.SetActive(true);
        float start = blackout.alpha;
        for (float t = 0f; t < duration; t += Time.unscaledDeltaTime)
        {
            blackout.alpha = Mathf.Lerp(start, targetAlpha, t / duration);
            yield return null;
        }
        blackout.alpha = targetAlpha;
    }
}
