using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// UI panel shown on Emberdrift startup.
/// Exposes a PLAY button (starts the run) and an EXIT button.
/// </summary>
public class EmberdriftStartPanel : MonoBehaviour
{
    [Header("Buttons")]
    public Button playButton;
    public Button exitButton;

    [Header("UI")]
    [Tooltip("TMP text that displays the icon + cost string for a run.")]
    public TMP_Text costText;

    /// <summary>
    /// Fired when the player clicks the PLAY button.
    /// </summary>
    public static event Action PlayGameClicked;

    /// <summary>
    /// Fired when the player clicks the EXIT button.
    /// </summary>
    public static event Action ExitClicked;

    /// <summary>
    /// Listeners are added in Awake and removed in OnDestroy, so they stay wired while the panel is
    /// disabled.
    /// </summary>
    private void Awake()
    {
        if (playButton != null)
            playButton.onClick.AddListener(OnPlayClicked);

        if (exitButton != null)
            exitButton.onClick.AddListener(OnExitClicked);
    }

    private void OnDestroy()
    {
        if (playButton != null)
            playButton.onClick.RemoveListener(OnPlayClicked);

        if (exitButton != null)
            exitButton.onClick.RemoveListener(OnExitClicked);
    }

    private void OnPlayClicked()
    {
        PlayGameClicked?.Invoke();
    }

    private void OnExitClicked()
    {
        ExitClicked?.Invoke();
    }

    /// <summary>
    /// Called by the EmberdriftGameManager to set the displayed cost string.
    /// </summary>
    public void SetCostText(string text)
    {
        // Null and empty text both display as an empty string.
        if (costText != null)
            costText.text = string.IsNullOrEmpty(text) ? "" : text;
    }
}
