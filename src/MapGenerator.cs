using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Builds a map's layers from a blueprint: the blueprint's layers in order, with each inserted layer (this
/// generator's own, plus those listeners add through CollectInsertedLayersEvent) after every everyXLayer-th layer.
/// </summary>
public class MapGenerator : MonoBehaviour
{
    /// <summary>
    /// Raised at each generation with the list of inserted layers; listeners add theirs to it.
    /// </summary>
    public static event Action<List<MapInsertedLayers>> CollectInsertedLayersEvent;

    public List<MapInsertedLayers> insertedLayers = new List<MapInsertedLayers>();

    public List<MapBlueprint.MapLayer> GenerateLayers(MapBlueprint blueprint)
    {
        var inserts = new List<MapInsertedLayers>(insertedLayers);
        CollectInsertedLayersEvent?.Invoke(inserts);

        var generatedLayers = new List<MapBlueprint.MapLayer>();
        if (blueprint == null) return generatedLayers;
        for (int i = 0; i < blueprint.mapLayers.Count; i++)
        {
            generatedLayers.Add(blueprint.mapLayers[i]);
            foreach (MapInsertedLayers insert in inserts)
            {
                // everyXLayer 3 puts the layer after the 3rd, 6th, 9th... blueprint layer.
                if (insert != null && insert.layer != null && (i + 1) % Mathf.Max(1, insert.everyXLayer) == 0)
                    generatedLayers.Add(insert.layer);
            }
        }
        return generatedLayers;
    }
}
