using System;
using UnityEngine;

/// <summary>
/// The player's equipped skin (appearance). Starts on the default skin, then on the one the save names (found in
/// skinDatabase); EquipSkin changes it, keeps it in the save and tells the characters and sprites that show it
/// through SkinEquippedEvent.
/// </summary>
public class SkinManager : MonoBehaviour
{
    public static event Action<Skin> SkinEquippedEvent;

    [Tooltip("The skin worn until another is equipped.")]
    public Skin defaultSkin;
    public Skin currentSkin;
    public SkinDatabase skinDatabase;

    void Awake()
    {
        if (currentSkin == null) currentSkin = defaultSkin;
    }

    void OnEnable() => SaveManager.DataLoadedEvent += LoadFromSave;
    void OnDisable() => SaveManager.DataLoadedEvent -= LoadFromSave;
    void Start() => LoadFromSave();

    void LoadFromSave()
    {
        string id = Singleton.Instance.saveManager.saveData.currentSkinID;
        SkinDatabase.SkinInfo saved = skinDatabase != null && !string.IsNullOrEmpty(id) ? skinDatabase.skinInfos.Find(i => i.skin != null && i.skin.dataName == id) : null;
        if (saved != null) currentSkin = saved.skin;
    }

    /// <summary>Wears skin (null goes back to the default skin).</summary>
    public void EquipSkin(Skin skin)
    {
        currentSkin = skin != null ? skin : defaultSkin;
        SaveManager save = Singleton.Instance.saveManager;
        save.saveData.currentSkinID = currentSkin != null ? currentSkin.dataName : null;
        save.SaveToDisk();
        SkinEquippedEvent?.Invoke(currentSkin);
    }
}
