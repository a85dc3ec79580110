using System;

/// <summary>
/// A map layer inserted into a generated map after every everyXLayer-th layer of its blueprint.
/// </summary>
[Serializable]
public class MapInsertedLayers
{
    public int everyXLayer = 1;
    public MapBlueprint.MapLayer layer = new MapBlueprint.MapLayer();
}
