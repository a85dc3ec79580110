using UnityEngine;

/// <summary>
/// A kind of point a map layer can offer (a fight, a shop, a boss...), an asset the map blueprints list. The run
/// statistics remember which one each layer played; a boss point names its boss.
/// </summary>
[CreateAssetMenu(menuName = "Map/Map Point")]
public class MapPoint : ScriptableObject
{
    [Tooltip("The boss fought at this point, if any.")]
    public Boss boss;
}
