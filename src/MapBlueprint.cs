using UnityEngine;

/// <summary>
/// The plan of a run's map (an asset a RunData points to). Its layers are not in the build yet.
/// </summary>
[CreateAssetMenu(menuName = "Map/Map Blueprint")]
public class MapBlueprint : ScriptableObject
{
}
