/*
 * Button behavior that opens the set invite URL when the button is pressed; hover enter and exit
 * do nothing.
 */
using UnityEngine;

public class DiscordJoinButton: MonoBehaviour, IButtonBehavior
{
    [Header("Discord Invite")]
    [Tooltip("Paste your Discord invite URL here.")]
    public string inviteUrl = "https://discord.com/invite/example-invite";

    public void OnClick_JoinDiscord()
    {
        // A null or empty URL only logs a warning, and nothing is opened.
        if (string.IsNullOrEmpty(inviteUrl))
        {
            Debug.LogWarning("[DiscordJoinButton] Invite URL is empty.");
            return;
        }

        // Opens the invite link in the player's default web browser
        Application.OpenURL(inviteUrl);
    }

    public void ButtonEntered() { }
    public void ButtonExited() { }

    public void ButtonDown()
    {
        OnClick_JoinDiscord();
    }
}
