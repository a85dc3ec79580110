using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Keeps balances in memory by currency ID and writes every change through to SaveManager.
/// </summary>
public class MetacurrencyManager : MonoBehaviour
{
    [Header("Config")]
    [Tooltip("Database of all metacurrencies in the game.")]
    public MetacurrencyDatabase database;

    [Header("Legacy Migration")]
    [Tooltip("If true, legacy players (with < 1 of the first currency below) will be granted the configured amounts once.")]
    public bool giveLegacyPlayersMetacurrency;

    [Tooltip("One-time grant for legacy players. If the first entry's currency is < 1 for this player, we set ALL of these to their configured values.")]
    public List<LegacyMetacurrencyGrant> legacyMetacurrencyGrants = new List<LegacyMetacurrencyGrant>();

    [Serializable]
    public class LegacyMetacurrencyGrant
    {
        public Metacurrency currency;
        public double amount;
    }

    // In-memory cache: currency ID -> amount
    private readonly Dictionary<string, double> _amounts =
        new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

    public delegate void MetacurrencyChangedHandler(Metacurrency currency, double newAmount);
    public event MetacurrencyChangedHandler MetacurrencyChanged;

    private SaveManager Save => Singleton.Instance.saveManager;

    private void OnEnable()
    {
        SaveManager.DataLoadedEvent += OnSaveDataLoaded;

        // If SaveManager already loaded (e.g. scene loaded after game start)
        LoadFromSave();
    }

    private void OnDisable()
    {
        SaveManager.DataLoadedEvent -= OnSaveDataLoaded;
    }

    private void OnSaveDataLoaded()
    {
        LoadFromSave();
    }

    private void LoadFromSave()
    {
        // Clearing first stops IDs missing from the new save from keeping amounts from an earlier
        // load.
        _amounts.Clear();

        // Pull all metacurrencies from SaveData
        var saveDict = Save.GetAllMetaCurrencies(); // Dictionary<string, double>
        foreach (var kv in saveDict)
        {
            _amounts[kv.Key] = kv.Value;
        }

        // Runs after the saved values are copied, so detection sees the stored sentinel balance.
        // The grant is saved, so it does not repeat on later loads.
        MaybeGrantLegacyMetacurrency();

        // Notify anyone listening that values changed (initial load)
        if (database != null)
        {
            // Events go only to database currencies. Saved IDs with no asset stay in _amounts but
            // raise nothing, and currencies absent from the save report 0.
            foreach (var c in database.currencies)
            {
                if (c == null || string.IsNullOrEmpty(c.dataName))
                    continue;

                var amount = GetAmount(c);
                MetacurrencyChanged?.Invoke(c, amount);
            }
        }
    }

    private void MaybeGrantLegacyMetacurrency()
    {
        if (!giveLegacyPlayersMetacurrency)
            return;

        if (legacyMetacurrencyGrants == null || legacyMetacurrencyGrants.Count == 0)
            return;

        // Use the first entry as the "sentinel" for legacy detection
        var sentinel = legacyMetacurrencyGrants[0];
        if (sentinel == null || sentinel.currency == null || string.IsNullOrEmpty(sentinel.currency.dataName))
            return;

        var sentinelId = sentinel.currency.dataName;

        // A save holding an entry for the sentinel has had it, from play or from an earlier grant,
        // so treat it as existing/modern save – skip. Only a save with no entry receives the grant.
        if (_amounts.ContainsKey(sentinelId))
            return;

        Debug.Log("[MetacurrencyManager] Applying legacy metacurrency grant.");

        // Apply ALL configured legacy grants (not adding, but SETTING to the configured values)
        foreach (var grant in legacyMetacurrencyGrants)
        {
            if (grant == null || grant.currency == null || string.IsNullOrEmpty(grant.currency.dataName))
                continue;

            // Overwrites the balance: an existing 0.5 becomes the configured amount, not 0.5 plus
            // it. Negative amounts become 0.
            SetAmountInternal(grant.currency.dataName, grant.amount, grant.currency);
        }
    }

    // ---------- Public API ----------

    public double GetAmount(Metacurrency currency)
    {
        if (currency == null || string.IsNullOrEmpty(currency.dataName))
            return 0;

        return GetAmount(currency.dataName);
    }

    public double GetAmount(string id)
    {
        if (string.IsNullOrEmpty(id))
            return 0;

        if (_amounts.TryGetValue(id, out var val))
            return val;

        return 0;
    }

    public void SetAmount(Metacurrency currency, double amount)
    {
        if (currency == null || string.IsNullOrEmpty(currency.dataName))
            return;

        SetAmountInternal(currency.dataName, amount, currency);
    }

    public void Add(Metacurrency currency, double amount)
    {
        if (currency == null || string.IsNullOrEmpty(currency.dataName))
            return;

        // A zero amount neither writes nor raises MetacurrencyChanged. A negative amount
        // subtracts, floored at 0.
        if (Math.Abs(amount) < double.Epsilon)
            return;

        var current = GetAmount(currency);
        SetAmountInternal(currency.dataName, current + amount, currency);
    }

    /// <summary>
    /// An amount of 0 or less succeeds with no change. A short balance fails untouched: with 5,
    /// spending 7 returns false, while spending 5 leaves 0.
    /// </summary>
    public bool Spend(Metacurrency currency, double amount)
    {
        if (currency == null || string.IsNullOrEmpty(currency.dataName))
            return false;

        if (amount <= 0)
            return true;

        var current = GetAmount(currency);
        if (current < amount)
            return false;

        SetAmountInternal(currency.dataName, current - amount, currency);
        return true;
    }

    /// <summary>
    /// Returns the live cache, not a copy, including saved IDs that have no matching asset.
    /// </summary>
    public IReadOnlyDictionary<string, double> GetAllRaw()
    {
        return _amounts;
    }

    // ---------- Internal ----------

    private void SetAmountInternal(string id, double amount, Metacurrency currency)
    {
        // No negative values; clamp to 0
        amount = Math.Max(0, amount);

        // The cache is updated before the save call and the event, so handlers calling GetAmount
        // read the new value.
        _amounts[id] = amount;

        // Push into SaveManager/SaveData
        Save.SetMetaCurrencyAmount(id, amount);

        // Notify listeners
        MetacurrencyChanged?.Invoke(currency, amount);
    }
}
