/*
 * When the object is enabled, it can start a coroutine that asks the pet manager to spawn the
 * owned overworld pets and then re-select the current pet, and it raises a static event that
 * announces the town was entered. The same coroutine can also be started by hand from the context
 * menu.
 */
using System.Collections;
using UnityEngine;

public class Overworld_Town : MonoBehaviour
{
    public static System.Action OverworldTownEnteredEvent;

    [Header("Behavior")]
    [Tooltip("If true, spawn pets as soon as this scene (object) enables.")]
    public bool spawnOnEnable = true;

    [Tooltip("If true, after spawning, re-select the current pet so it starts following.")]
    public bool reselectCurrentPetOnSpawn = true;

    [Tooltip("Optional one-frame delay to ensure scene hierarchy & Singletons are initialized.")]
    public bool waitOneFrameBeforeSpawning = true;

    private void OnEnable()
    {
        if (spawnOnEnable)
            StartCoroutine(SpawnRoutine());

        // The event fires on every enable. If the coroutine waits a frame, listeners run before
        // the pets spawn. If it does not wait, the coroutine runs up to its end inside
        // StartCoroutine, so the pets already exist when the event fires.
        OverworldTownEnteredEvent?.Invoke();
    }

    [ContextMenu("Respawn Pets Now")]
    public void RespawnNow()
    {
        // This ignores spawnOnEnable and does not stop a routine that is already running, so two
        // calls close together spawn twice.
        StartCoroutine(SpawnRoutine());
    }

    private IEnumerator SpawnRoutine()
    {
        if (waitOneFrameBeforeSpawning)
            yield return null;

        var pm = Singleton.Instance?.petManager;
        if (pm == null)
        {
            Debug.LogWarning("OverworldPetSpawner: Singleton.Instance.petManager not found.");
            yield break;
        }

        // 1) (Re)spawn owned pets in the current overworld scene
        pm.SpawnOwnedOverworldPets();

        // 2) (Optional) Rebind the current pet so it will follow the player if active
        if (reselectCurrentPetOnSpawn)
        {
            var current = pm.currentPet;
            // The existing current pet is passed back to SetCurrentPet, so it is bound again after
            // the spawn step.
            if (current != null)
                pm.SetCurrentPet(current);
        }
    }
}
