using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// The player's save: saved ints, metacurrency balances, owned skins and run records, kept in a JSON file under
/// Application.persistentDataPath, and the overworld clock (hour of day and day number). Loads on Awake (then raises DataLoadedEvent); every change is written through.
/// </summary>
public class SaveManager : MonoBehaviour
{
    [Serializable]
    public class RunRecord
    {
        public string runDataName;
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
        public List<IntEntry> intVariables = new List<IntEntry>();
        public List<CurrencyEntry> metaCurrencies = new List<CurrencyEntry>();
        public List<string> ownedSkinIDs = new List<string>();
        public List<RunRecord> runRecords = new List<RunRecord>();
        public float timeOfDayHour;
        public int dayNumber;
    }

    public static event Action DataLoadedEvent;

    public string saveFileName = "save.json";
    public SaveData saveData = new SaveData();

    string SavePath => Path.Combine(Application.persistentDataPath, saveFileName);

    void Awake()
    {
        LoadFromDisk();
    }

    public void LoadFromDisk()
    {
        saveData = File.Exists(SavePath) ? JsonUtility.FromJson<SaveData>(File.ReadAllText(SavePath)) ?? new SaveData() : new SaveData();
        DataLoadedEvent?.Invoke();
    }

    public void SaveToDisk()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SavePath));
        File.WriteAllText(SavePath, JsonUtility.ToJson(saveData));
    }

    public int GetSavedInt(string key, int defaultValue = 0)
    {
        IntEntry entry = saveData.intVariables.Find(e => e.key == key);
        return entry != null ? entry.value : defaultValue;
    }

    public void SetSavedInt(string key, int value)
    {
        IntEntry entry = saveData.intVariables.Find(e => e.key == key);
        if (entry == null) saveData.intVariables.Add(entry = new IntEntry { key = key });
        entry.value = value;
        SaveToDisk();
    }

    public Dictionary<string, double> GetAllMetaCurrencies()
    {
        var all = new Dictionary<string, double>();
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
}
