using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Asset that holds the placeable pieces for the brush, grouped by category.
/// </summary>
[CreateAssetMenu(menuName = "Tools/Prefab Brush Palette", fileName = "NewPrefabBrushPalette")]
public class PrefabBrushPalette : ScriptableObject
{
    /// <summary>
    /// One palette entry: which prefab to paint + how it should be transformed.
    /// </summary>
    [System.Serializable]
    public class TileInfo
    {
        [Tooltip("Optional label, defaults to prefab name if empty.")]
        public string name;

        [Tooltip("The prefab to place.")]
        public GameObject prefab;

        [Tooltip("Position offset applied after snapping to grid.")]
        public Vector3 positionOffset = Vector3.zero;

        [Tooltip("Rotation (Euler) applied when placing.")]
        public Vector3 rotationEuler = Vector3.zero;

        [Tooltip("Local scale override when placing.")]
        public Vector3 scale = Vector3.one;
    }

    /// <summary>
    /// Category grouping for palette entries.
    /// </summary>
    [System.Serializable]
    public class TileCategory
    {
        public string name = "Default";
        public List<TileInfo> tiles = new List<TileInfo>();
    }

    /// <summary>
    /// A flat list that stays serialized but is hidden in the Inspector. The categories below are
    /// what the Inspector shows.
    /// </summary>
    [HideInInspector]
    public List<TileInfo> tiles = new List<TileInfo>();

    // Actual categories — shown in inspector
    public List<TileCategory> categories = new List<TileCategory>();
}
