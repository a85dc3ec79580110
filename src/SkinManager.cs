using System;
using UnityEngine;

/// <summary>
/// The player's equipped skin (appearance). Starts on the default skin; EquipSkin changes it and tells the
/// characters and sprites that show it through SkinEquippedEvent.
/// </summary>
public class SkinManager : MonoBehaviour
{
    public static event Action<Skin> SkinEquippedEvent;

    [Tooltip("The skin worn until another is equipped.")]
    public Skin defaultSkin;
    public Skin currentSkin;

    void Awake()
    {
        if (currentSkin == null) currentSkin = defaultSkin;
    }

    /// <summary>Wears skin (null goes back to the default skin).</summary>
    public void EquipSkin(Skin skin)
    {
        currentSkin = skin != null ? skin : defaultSkin;
        SkinEquippedEvent?.Invoke(currentSkin);
    }
}
