/*
 * Defines the base for effect descriptions, which give a prefab's text either as a plain string or
 * as a LocalizedString.
 */
using System;
using UnityEngine;
using UnityEngine.Localization;

[Serializable]
public abstract class LocalizedDescription
{
    public abstract string GetDescription(GameObject prefab = null);
    public abstract LocalizedString GetLocalizedString(GameObject prefab = null);
}
