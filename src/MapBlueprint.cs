using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The plan of a run's map (an asset a RunData points to): its layers in order, each listing the kinds of point
/// (MapPoint) it may offer.
/// </summary>
[CreateAssetMenu(menuName = "Map/Map Blueprint")]
public class MapBlueprint : ScriptableObject
{
    [Serializable]
    public class PointInfo
    {
        public MapPoint mapPoint;
    }

    [Serializable]
    public class MapLayer
    {
        public List<PointInfo> possiblePointInfos = new List<PointInfo>();
    }

    public List<MapLayer> mapLayers = new List<MapLayer>();
}
