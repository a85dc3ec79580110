/*
 * Opens the full build's store page when pressed: inside the Steam overlay if the client is valid
 * and the overlay is enabled, otherwise in the system browser.
 */
using Steamworks;
using UnityEngine;

public class SteamWishlistButton : MonoBehaviour, IButtonBehavior
{
    public void OnClick_AddToWishlist()
    {
        uint appId = Singleton.Instance.steamManager.FullAppId;
        AppId steamAppId = new AppId { Value = appId };

        // Prefer Steam overlay if available & running
        if (SteamClient.IsValid && SteamUtils.IsOverlayEnabled)
        {
            SteamFriends.OpenStoreOverlay(steamAppId);
        }

        // Fallback: open Steam store page in browser
        else
        {
            Application.OpenURL($"https://store.steampowered.com/app/{appId}/");
        }
    }

    public void ButtonEntered()
    {
        
    }

    public void ButtonExited()
    {
        
    }

    /// <summary>
    /// Only pressing down acts; entering and exiting do nothing.
    /// </summary>
    public void ButtonDown()
    {
        OnClick_AddToWishlist();
    }
}
