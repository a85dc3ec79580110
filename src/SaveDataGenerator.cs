/*
 * Writes a set number of randomly generated run records into a SaveManager. It gathers the
 * non-null pets and chaos cabbages from the assigned assets. Each record gets a random run data
 * name, pet, 0 to 2 distinct cabbages, difficulty, run time and point total. It then passes them
 * to SaveManager.RecordRun with the demo and Twitch flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class SaveDataGenerator : MonoBehaviour
{
    [Header("References")]
    [Tooltip("If left null, will try Singleton.Instance.saveManager.")]
    public SaveManager saveManager;

    [Tooltip("Pet database to pull random pets from.")]
    public PetDatabase petDatabase;

    [Tooltip("Chaos cabbage collection to pull random cabbages from.")]
    public ChaosCabbageCollection chaosCabbageCollection;

    [Header("Generation Settings")]
    [Tooltip("How many fake run records to generate.")]
    public int numberOfRuns = 16;

    [Tooltip("If true, clears all existing run records before generating new ones.")]
    public bool clearExistingRunRecords = true;

    [Tooltip("Inclusive min difficulty level (1 = easiest).")]
    public int minDifficulty = 1;

    [Tooltip("Inclusive max difficulty level (3 = hardest).")]
    public int maxDifficulty = 3;

    [Tooltip("Minimum run length in minutes.")]
    public float minRunMinutes = 10f;

    [Tooltip("Maximum run length in minutes.")]
    public float maxRunMinutes = 30f;

    [Tooltip("Optional list of RunData to choose runDataName from. If empty, uses \"default\".")]
    public List<RunData> runDataOptions = new List<RunData>();

    [Tooltip("Mark generated runs as demo runs?")]
    public bool markAsDemo;

    [Tooltip("Mark generated runs as Twitch mode runs?")]
    public bool markAsTwitchMode;

    public void GenerateFakeRunRecords()
    {
        // The fallback is stored in the field, so later calls reuse it.
        if (saveManager == null)
        {
            saveManager = ((Singleton.Instance != null) ? Singleton.Instance.saveManager : null);
        }
        if (saveManager == null)
        {
            Debug.LogWarning("[SaveDataGenerator] No SaveManager assigned and Singleton.Instance.saveManager is null.");
            return;
        }
        // Clearing happens before the pet check, so with no pets the old records are still removed
        // and no new ones are added.
        if (clearExistingRunRecords)
        {
            saveManager.ClearAllRunRecords();
        }
        List<PetDefinition> pets = ((petDatabase != null && petDatabase.allPets != null) ? Enumerable.ToList(Enumerable.Where(petDatabase.allPets, (PetDefinition p) => p != null)) : new List<PetDefinition>());
        if (pets.Count == 0)
        {
            Debug.LogWarning("[SaveDataGenerator] No pets found in PetDatabase; cannot generate runs.");
            return;
        }
        // An empty cabbage list is allowed; the runs then carry no cabbage IDs.
        List<ChaosCabbageSO> cabbages = ((chaosCabbageCollection != null && chaosCabbageCollection.chaosCabbages != null) ? Enumerable.ToList(Enumerable.Where(chaosCabbageCollection.chaosCabbages, (ChaosCabbageSO c) => c != null)) : new List<ChaosCabbageSO>());
        // The swap writes back to the fields, so min 3 and max 1 become 1 and 3 for this call and
        // for later ones.
        if (maxDifficulty < minDifficulty)
        {
            int swap = maxDifficulty;
            maxDifficulty = minDifficulty;
            minDifficulty = swap;
        }
        // A negative count generates nothing.
        int runCount = Mathf.Max(0, numberOfRuns);
        for (int i = 0; i < runCount; i++)
        {
            string runDataName = "default";
            if (runDataOptions != null && runDataOptions.Count > 0)
            {
                // Integer Random.Range excludes the upper bound, so any index from 0 to Count-1
                // can be picked.
                RunData runData = runDataOptions[UnityEngine.Random.Range(0, runDataOptions.Count)];
                // A null entry or an empty name keeps "default".
                if (runData != null && !string.IsNullOrEmpty(runData.runDataName))
                {
                    runDataName = runData.runDataName;
                }
            }
            PetDefinition pet = pets[UnityEngine.Random.Range(0, pets.Count)];
            string petDataName = ((pet != null) ? pet.dataName : string.Empty);
            List<string> cabbageIDs = new List<string>();
            if (cabbages.Count > 0)
            {
                // Integer Random.Range excludes its upper bound, so the +1 allows a count of 0 up
                // to 2. With 5 cabbages the call is Range(0, 3), giving 0, 1 or 2; with 1 cabbage
                // it gives 0 or 1.
                int maxCabbages = Mathf.Min(2, cabbages.Count);
                int cabbageCount = UnityEngine.Random.Range(0, maxCabbages + 1);
                if (cabbageCount > 0)
                {
                    // Sorting by a random key shuffles the list, so taking the first entries
                    // yields distinct cabbages.
                    List<ChaosCabbageSO> shuffled = Enumerable.ToList(Enumerable.OrderBy(cabbages, (ChaosCabbageSO _) => UnityEngine.Random.value));
                    for (int j = 0; j < cabbageCount; j++)
                    {
                        cabbageIDs.Add(shuffled[j].dataName);
                    }
                }
            }
            // The +1 makes maxDifficulty reachable; for 1 to 3 the call is Range(1, 4).
            int difficultyLevel = UnityEngine.Random.Range(minDifficulty, maxDifficulty + 1);
            // Float Random.Range can return either bound. The minutes are converted to seconds, so
            // 12.5 becomes 750.
            float completedRunTimeSeconds = UnityEngine.Random.Range(minRunMinutes, maxRunMinutes) * 60f;
            // The random float is widened to a double.
            double finalTotalPoints = UnityEngine.Random.Range(1000f, 1000000f);
            saveManager.RecordRun(runDataName, petDataName, difficultyLevel, cabbageIDs, completedRunTimeSeconds, finalTotalPoints, markAsDemo, markAsTwitchMode);
        }
        Debug.Log($"[SaveDataGenerator] Generated {runCount} fake run records.");
    }
}
