using System;
using UnityEngine;
using TMPro;

using UnityEngine.Localization;

[Serializable]
public class MetacurrencyCost
{
    [Tooltip("Which metacurrency this cost uses (e.g. Cabbage, Honeycomb, etc.)")]
    public Metacurrency metacurrency;

    [Tooltip("How much of the metacurrency is required.")]
    public double amount;

    /// <summary>
    /// Returns true if the player has at least amount of the chosen metacurrency.
    /// </summary>
    public bool PlayerCanAfford()
    {
        var singleton = Singleton.Instance;
        if (singleton == null)
        {
            return false;
        }

        var meta = singleton.metacurrencyManager;
        if (meta == null || metacurrency == null)
        {
            return false;
        }

        double have = meta.GetAmount(metacurrency);
        // Exactly equal balances count as affordable; a negative or zero amount is always
        // affordable.
        return have >= amount;
    }

    /// <summary>
    /// Subtracts amount from the player's metacurrency, if they can afford it.
    /// No-op if they can't.
    /// </summary>
    public void SubtractPlayerMetacurrency()
    {
        var singleton = Singleton.Instance;
        if (singleton == null)
        {
            return;
        }

        var meta = singleton.metacurrencyManager;
        if (meta == null || metacurrency == null)
        {
            return;
        }

        // Spending only happens after this affordability check, so the balance is never overdrawn
        // by this call; it fails silently otherwise.
        if (!PlayerCanAfford())
        {
            return;
        }

        meta.Spend(metacurrency, amount);
    }

    /// <summary>
    /// Formats "icon + amount" string using this cost's metacurrency and amount.
    /// </summary>
    public string GetIconAndCostString()
    {
        string amtString = GetCostAmountString();
        return GetIconString() + amtString;
    }

    public string GetIconString()
    {
        string sprite = (metacurrency != null) ? metacurrency.tmpSpriteTag : "";
        // Guards a null sprite tag on the currency so concatenation never prints "null".
        return sprite ?? "";
    }

    public string GetCostAmountString()
    {
        // F0 rounds to whole units, so 2.5 shows as "3" even though the full 2.5 is checked and
        // spent.
        return string.Format("{0:F0}", amount);
    }
}
