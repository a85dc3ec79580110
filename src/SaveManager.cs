/*
 * Keeps one SaveData object in memory and mirrors it to a single JSON file. LoadFromDisk replaces
 * that object wholesale and then raises DataLoadedEvent so listeners can re-read it. Every setter
 * changes the in-memory data and then calls SaveToDisk, which rewrites the whole file on the
 * calling thread. Keyed values are stored as lists of small entry objects and found by linear
 * search, because JsonUtility does not serialize dictionaries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// The player's save: saved ints, metacurrency balances, owned skins, run records, story flags, the patch notes
/// seen, the overworld clock (hour of day and day number), name card titles unlocked, pets owned and taken along and
/// chaos cabbages collected, kept in a JSON file under
/// Application.persistentDataPath. Loads on Awake (then raises DataLoadedEvent); every change is written through.
/// </summary>
public class SaveManager : MonoBehaviour
{
    /// <summary>
    /// One completed run. The chaos cabbage list belongs to this record alone, because RecordRun
    /// copies the caller's list.
    /// </summary>
    [Serializable]
    public class RunRecord
    {
        public string runDataName;
        public string petID;
        public int difficultyLevel;
        public List<string> chaosCabbageIDs = new List<string>();
        public float completedRunTimeSeconds;
        public double finalTotalPoints;
        public bool isDemo;
        public bool isTwitchMode;
    }

    [Serializable]
    public class IntEntry
    {
        public string key;
        public int value;
    }

    [Serializable]
    public class CurrencyEntry
    {
        public string id;
        public double amount;
    }

    [Serializable]
    public class SaveData
    {
        /// <summary>
        /// These are key/value pairs rather than a Dictionary so that JsonUtility can write them.
        /// </summary>
        public List<IntEntry> intVariables = new List<IntEntry>();
        public List<CurrencyEntry> metaCurrencies = new List<CurrencyEntry>();
        public List<string> ownedSkinIDs = new List<string>();
        public string currentSkinID;
        public List<RunRecord> runRecords = new List<RunRecord>();
        public float timeOfDayHour;
        public int dayNumber;
        public List<string> storyFlags = new List<string>();
        public string seenPatchNotesVersion;
        public List<string> unlockedTitleEffects = new List<string>();
        public List<string> unlockedTitlePlacards = new List<string>();
        public List<string> ownedPetIDs = new List<string>();
        public string currentPetID;
        public List<string> chaosCabbageIDs = new List<string>();
    }

    public static event Action DataLoadedEvent;

    public string saveFileName = "save.json";
    public SaveData saveData = new SaveData();

    /// <summary>
    /// Rebuilt on every access, so a change to saveFileName takes effect on the next load or save.
    /// </summary>
    string SavePath => Path.Combine(Application.persistentDataPath, saveFileName);

    void Awake()
    {
        LoadFromDisk();
    }

    public void LoadFromDisk()
    {
        // A missing file, or JSON that parses to null, gives a fresh SaveData. A read or parse
        // exception is not caught here, so it leaves before DataLoadedEvent is raised.
        saveData = File.Exists(SavePath) ? JsonUtility.FromJson<SaveData>(File.ReadAllText(SavePath)) ?? new SaveData() : new SaveData();
        // saveData is a new object after every load, so any list taken from the old one no longer
        // reflects the save.
        DataLoadedEvent?.Invoke();
    }

    /// <summary>
    /// Writes the save file at once. Quitting passes false (not in the background), so the file is whole before the
    /// game closes; no caller asks for a background write.
    /// </summary>
    public void SaveToDisk(bool inBackground = false)
    {
        // CreateDirectory does nothing when the folder exists. It matters only when saveFileName
        // contains subfolders.
        Directory.CreateDirectory(Path.GetDirectoryName(SavePath));
        // The whole file is overwritten on each call, even when a single value changed.
        File.WriteAllText(SavePath, JsonUtility.ToJson(saveData));
    }

    public int GetSavedInt(string key, int defaultValue = 0)
    {
        // Takes the first entry with this key. A file containing the key twice reads the first
        // copy.
        IntEntry entry = saveData.intVariables.Find(e => e.key == key);
        return entry != null ? entry.value : defaultValue;
    }

    public void SetSavedInt(string key, int value)
    {
        IntEntry entry = saveData.intVariables.Find(e => e.key == key);
        // The new entry is created, added and kept in entry in one step, so the next line fills in
        // its value.
        if (entry == null) saveData.intVariables.Add(entry = new IntEntry { key = key });
        entry.value = value;
        SaveToDisk();
    }

    public Dictionary<string, double> GetAllMetaCurrencies()
    {
        var all = new Dictionary<string, double>();
        // Uses the indexer, so a duplicated id in the file leaves the later amount. The setter's
        // Find, by contrast, updates the first entry with that id.
        foreach (CurrencyEntry entry in saveData.metaCurrencies) all[entry.id] = entry.amount;
        return all;
    }

    public void SetMetaCurrencyAmount(string id, double amount)
    {
        CurrencyEntry entry = saveData.metaCurrencies.Find(e => e.id == id);
        if (entry == null) saveData.metaCurrencies.Add(entry = new CurrencyEntry { id = id });
        entry.amount = amount;
        SaveToDisk();
    }

    public List<string> GetOwnedSkinIDs()
    {
        // A copy, so callers that add or remove IDs do not change the save.
        return new List<string>(saveData.ownedSkinIDs);
    }

    public float GetTimeOfDayHour() => saveData.timeOfDayHour;

    public void SetTimeOfDayHour(float hour)
    {
        saveData.timeOfDayHour = hour;
        SaveToDisk();
    }

    public int GetDayNumber() => saveData.dayNumber;

    public void SetDayNumber(int day)
    {
        saveData.dayNumber = day;
        SaveToDisk();
    }

    /// <summary>
    /// Only the list is copied. The RunRecord objects are shared, so editing one changes saveData,
    /// and that edit is not written until the next SaveToDisk.
    /// </summary>
    public List<RunRecord> GetAllRunRecords() => new List<RunRecord>(saveData.runRecords);

    /// <summary>Keeps the record of a completed run.</summary>
    public void RecordRun(string runDataName, string petID, int difficultyLevel, List<string> chaosCabbageIDs,
        float completedRunTimeSeconds, double finalTotalPoints, bool isDemo, bool isTwitchMode)
    {
        // Copies the caller's cabbage list, so later changes to it do not alter the record. Null
        // is stored as an empty list.
        saveData.runRecords.Add(new RunRecord
        {
            runDataName = runDataName, petID = petID, difficultyLevel = difficultyLevel,
            chaosCabbageIDs = chaosCabbageIDs != null ? new List<string>(chaosCabbageIDs) : new List<string>(),
            completedRunTimeSeconds = completedRunTimeSeconds, finalTotalPoints = finalTotalPoints,
            isDemo = isDemo, isTwitchMode = isTwitchMode,
        });
        SaveToDisk();
    }

    public void ClearAllRunRecords()
    {
        saveData.runRecords.Clear();
        SaveToDisk();
    }

    /// <summary>A story flag is set once its name is held; unset flags read false.</summary>
    public bool GetStoryFlag(string flag) => saveData.storyFlags.Contains(flag);

    public void SetStoryFlag(string flag, bool value)
    {
        // Skips both the change and the file write when the flag already matches. For example,
        // setting an already-held flag to true returns here without writing, and so does clearing
        // a flag that is absent.
        if (saveData.storyFlags.Contains(flag) == value) return;
        if (value) saveData.storyFlags.Add(flag);
        else saveData.storyFlags.Remove(flag);
        SaveToDisk();
    }

    /// <summary>
    /// Returns an empty string when the singleton or its buildManager is missing.
    /// </summary>
    string CurrentVersion() => Singleton.Instance != null && Singleton.Instance.buildManager != null
        ? Singleton.Instance.buildManager.version : string.Empty;

    /// <summary>True once the patch notes of this build's version were marked seen.</summary>
    public bool HasSeenCurrentPatchNotes() => saveData.seenPatchNotesVersion == CurrentVersion();

    public void MarkCurrentPatchNotesSeen()
    {
        saveData.seenPatchNotesVersion = CurrentVersion();
        SaveToDisk();
    }

    public bool IsEffectUnlocked(string titleName) => saveData.unlockedTitleEffects.Contains(titleName);

    public void UnlockEffect(PlayerTitleEffect effect)
    {
        // A null effect or an already-held title returns here without writing, so each title
        // appears in the list at most once.
        if (effect == null || IsEffectUnlocked(effect.titleName)) return;
        saveData.unlockedTitleEffects.Add(effect.titleName);
        SaveToDisk();
    }

    public bool IsPlacardUnlocked(string titleName) => saveData.unlockedTitlePlacards.Contains(titleName);

    public void UnlockPlacard(PlayerTitlePlacard placard)
    {
        if (placard == null || IsPlacardUnlocked(placard.titleName)) return;
        saveData.unlockedTitlePlacards.Add(placard.titleName);
        SaveToDisk();
    }
}
