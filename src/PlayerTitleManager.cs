using UnityEngine;

/// <summary>
/// Whether the player's name card picks its top and bottom titles at random, kept in the save.
/// </summary>
public class PlayerTitleManager : MonoBehaviour
{
    const string TopRandomKey = "topTitleRandom";
    const string BottomRandomKey = "bottomTitleRandom";

    SaveManager Save => Singleton.Instance != null ? Singleton.Instance.saveManager : null;

    public bool IsTopTitleRandom() => Save != null && Save.GetSavedInt(TopRandomKey) != 0;
    public bool IsBottomTitleRandom() => Save != null && Save.GetSavedInt(BottomRandomKey) != 0;

    public void SetTopTitleRandom(bool value) => Save?.SetSavedInt(TopRandomKey, value ? 1 : 0);
    public void SetBottomTitleRandom(bool value) => Save?.SetSavedInt(BottomRandomKey, value ? 1 : 0);
}
