/*
 * Finds metacurrency assets by their save ID through a case-insensitive dictionary that is built
 * from the list on first use.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(menuName = "Welvezo/Metacurrency Database", fileName = "MetacurrencyDatabase")]
public class MetacurrencyDatabase : ScriptableObject
{
    [Tooltip("List of all metacurrencies in the game.")]
    public List<Metacurrency> currencies = new List<Metacurrency>();

    private Dictionary<string, Metacurrency> _byId;

    public void Init()
    {
        // The dictionary is built only once, so later changes to the currencies list are not seen
        // by lookups on this instance.
        if (_byId != null) return;

        _byId = new Dictionary<string, Metacurrency>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in currencies)
        {
            // Entries without an ID are skipped, so they are never returned by GetById or GetAll.
            if (c == null || string.IsNullOrEmpty(c.dataName)) continue;
            // Assigning through the indexer means a later entry with the same ID in any letter
            // case replaces the earlier one, e.g. "Cabbage" after "cabbage".
            _byId[c.dataName] = c;
        }
    }

    public Metacurrency GetById(string id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        Init();
        _byId.TryGetValue(id, out var result);
        return result;
    }

    public IEnumerable<Metacurrency> GetAll()
    {
        Init();
        return _byId.Values;
    }
}
