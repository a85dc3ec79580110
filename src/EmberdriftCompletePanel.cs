using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// UI panel shown when the level is complete. Exposes a single button
/// that returns the player to the Emberdrift start menu.
/// </summary>
public class EmberdriftCompletePanel : MonoBehaviour
{
    [Header("Buttons")]
    [Tooltip("Single button that returns the player to the Emberdrift start menu.")]
    public Button backToMenuButton;

    /// <summary>
    /// Fired when the player chooses to go back to the start menu.
    /// </summary>
    public static event Action BackToMenuClicked;

    /// <summary>
    /// The listener is added in Awake and removed in OnDestroy, so it stays wired while the panel
    /// is merely disabled.
    /// </summary>
    private void Awake()
    {
        if (backToMenuButton != null)
            backToMenuButton.onClick.AddListener(OnBackToMenuClicked);
    }

    private void OnDestroy()
    {
        if (backToMenuButton != null)
            backToMenuButton.onClick.RemoveListener(OnBackToMenuClicked);
    }

    private void OnBackToMenuClicked()
    {
        // Static event: subscribers hear clicks from every panel instance and must unsubscribe
        // themselves.
        BackToMenuClicked?.Invoke();
    }
}
