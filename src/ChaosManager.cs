using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The chaos cabbages the player has collected (one per pet), kept in the save by dataName. Every collected cabbage
/// is equipped: it is in equippedChaosCabbages, whose count dialogue conditions and achievements read.
/// </summary>
public class ChaosManager : MonoBehaviour
{
    public ChaosCabbageCollection chaosCabbageCollection;
    public List<ChaosCabbageSO> equippedChaosCabbages = new List<ChaosCabbageSO>();

    void OnEnable() => SaveManager.DataLoadedEvent += LoadFromSave;
    void OnDisable() => SaveManager.DataLoadedEvent -= LoadFromSave;

    void Start() => LoadFromSave();

    SaveManager Save => Singleton.Instance != null ? Singleton.Instance.saveManager : null;

    List<ChaosCabbageSO> All => chaosCabbageCollection != null && chaosCabbageCollection.chaosCabbages != null
        ? chaosCabbageCollection.chaosCabbages : new List<ChaosCabbageSO>();

    void LoadFromSave()
    {
        SaveManager save = Save;
        if (save == null) return;
        equippedChaosCabbages.Clear();
        foreach (string id in save.saveData.chaosCabbageIDs)
        {
            ChaosCabbageSO cabbage = All.Find(c => c != null && c.dataName == id);
            if (cabbage != null && !equippedChaosCabbages.Contains(cabbage)) equippedChaosCabbages.Add(cabbage);
        }
    }

    public List<ChaosCabbageSO> GetEquippedChaosCabbages() => equippedChaosCabbages;

    /// <summary>The chaos cabbage won from this pet, or null when the collection holds none for it.</summary>
    public ChaosCabbageSO GetChaosCabbageFromPetDef(PetDefinition pet)
    {
        return pet != null ? All.Find(c => c != null && c.pet == pet) : null;
    }

    /// <summary>Collects the cabbage: it is equipped and saved (once).</summary>
    public void AddChaosCabbageToSaveFile(ChaosCabbageSO cabbage)
    {
        if (cabbage == null) return;
        if (!equippedChaosCabbages.Contains(cabbage)) equippedChaosCabbages.Add(cabbage);
        SaveManager save = Save;
        if (save == null || save.saveData.chaosCabbageIDs.Contains(cabbage.dataName)) return;
        save.saveData.chaosCabbageIDs.Add(cabbage.dataName);
        save.SaveToDisk();
    }
}
