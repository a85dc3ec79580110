/*
 * Asset holding a list of entries, each pairing a Skin asset with an InDemo flag; it only stores
 * them and does no lookups.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "SkinDatabase", menuName = "Scriptable Objects/SkinDatabase")]
public class SkinDatabase : ScriptableObject
{
    public List<SkinInfo> skinInfos = new List<SkinInfo>();

    [System.Serializable]
    public class SkinInfo
    {
        [Tooltip("The skin asset")]
        public Skin skin;

        [Tooltip("If true, this skin is hidden/disabled in the demo build")]
        public bool InDemo = false;
    }
}
