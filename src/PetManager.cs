using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The pets the player owns and the one taken along (currentPet), both kept in the save by dataName. Setting the
/// current pet makes it owned; OwnedPetsChangedEvent reports every change with the owned list. In the overworld each
/// owned pet is spawned, and the current one follows the player.
/// </summary>
public class PetManager : MonoBehaviour
{
    public static event Action<List<PetDefinition>> OwnedPetsChangedEvent;

    public PetDatabase petDatabase;
    public PetDefinition currentPet;
    public List<PetDefinition> ownedPets = new List<PetDefinition>();

    [Header("Overworld")]
    [Tooltip("The current pet stays this far behind the player.")]
    public float followDistance = 1f;
    public float followSpeed = 5f;

    readonly Dictionary<PetDefinition, GameObject> spawnedPets = new Dictionary<PetDefinition, GameObject>();
    GameObject followingPet;

    void OnEnable() => SaveManager.DataLoadedEvent += LoadFromSave;
    void OnDisable() => SaveManager.DataLoadedEvent -= LoadFromSave;

    void Start() => LoadFromSave();

    SaveManager Save => Singleton.Instance != null ? Singleton.Instance.saveManager : null;

    PetDefinition FindPet(string dataName) => petDatabase != null && petDatabase.allPets != null && !string.IsNullOrEmpty(dataName)
        ? petDatabase.allPets.Find(p => p != null && p.dataName == dataName) : null;

    void LoadFromSave()
    {
        SaveManager save = Save;
        if (save == null) return;
        ownedPets.Clear();
        foreach (string id in save.saveData.ownedPetIDs)
        {
            PetDefinition pet = FindPet(id);
            if (pet != null && !ownedPets.Contains(pet)) ownedPets.Add(pet);
        }
        currentPet = FindPet(save.saveData.currentPetID);
        OwnedPetsChangedEvent?.Invoke(ownedPets);
    }

    /// <summary>Takes this pet along (null for none), owning it from now on, and saves both.</summary>
    public void SetCurrentPet(PetDefinition pet)
    {
        currentPet = pet;
        if (pet != null && !ownedPets.Contains(pet)) ownedPets.Add(pet);
        SaveManager save = Save;
        if (save != null)
        {
            save.saveData.currentPetID = pet != null ? pet.dataName : null;
            save.saveData.ownedPetIDs = ownedPets.ConvertAll(p => p.dataName);
            save.SaveToDisk();
        }
        followingPet = null;
        if (pet != null && spawnedPets.TryGetValue(pet, out GameObject spawned) && spawned != null) followingPet = spawned;
        OwnedPetsChangedEvent?.Invoke(ownedPets);
    }

    /// <summary>Replaces the overworld pets with one of each owned pet, at the player's position.</summary>
    public void SpawnOwnedOverworldPets()
    {
        foreach (GameObject go in spawnedPets.Values)
            if (go != null) Destroy(go);
        spawnedPets.Clear();
        followingPet = null;
        OverworldManager om = Singleton.Instance != null ? Singleton.Instance.overworldManager : null;
        Transform parent = om != null && om.currentScene != null ? om.currentScene.transform : null;
        Vector3 pos = om != null && om.player != null ? om.player.transform.position : Vector3.zero;
        foreach (PetDefinition pet in ownedPets)
        {
            if (pet == null || pet.overworldPrefab == null) continue;
            GameObject go = Instantiate(pet.overworldPrefab, pos, Quaternion.identity, parent);
            go.name = "Pet_" + pet.dataName;
            spawnedPets[pet] = go;
        }
    }

    void Update()
    {
        if (followingPet == null) return;
        OverworldManager om = Singleton.Instance != null ? Singleton.Instance.overworldManager : null;
        if (om == null || om.player == null) return;
        Vector2 toPlayer = om.player.transform.position - followingPet.transform.position;
        float gap = toPlayer.magnitude - followDistance;
        if (gap <= 0f) return;
        followingPet.transform.position += (Vector3)(toPlayer.normalized * Mathf.Min(gap, followSpeed * Time.deltaTime));
    }
}
