/*
 * Description provider that produces no text. GetDescription looks up a SpawnRBOnBonk component in
 * the prefab or its children and returns an empty string. GetLocalizedString returns null.
 */
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.SmartFormat.PersistentVariables;
using UnityEngine.Localization.Metadata;
using SmartFormat.Core.Parsing;

public class SpawnRBOnBonkDescription : LocalizedDescription
{
    public override string GetDescription(GameObject prefab)
    {
        SpawnRBOnBonk spawnRBOnBonk = prefab.GetComponentInChildren<SpawnRBOnBonk>();
        return "";
    }

    public override LocalizedString GetLocalizedString(GameObject prefab = null)
    {
        return null;
    }
}
