/*
 * Spawns groups of pooled objects evenly spaced along straight lines, optionally rotated to each
 * line, reparented, and passed through that group's modifiers in list order. Each spawned object
 * is recorded in _spawned; ForgetSpawnedList only empties that list and does not touch the objects
 * themselves.
 */
using System.Collections.Generic;
using UnityEngine;

public class LineGroupSpawner : MonoBehaviour
{
    [System.Serializable]
    public class GroupSpawnInfo
    {
        [Header("Prefab / Pool")]
        public PooledObjectData pool;  // pool to spawn from
        [Min(1)] public int count = 4; // how many to spawn

        [Header("Line Placement")]
        [Tooltip("World-space center of the line.")]
        public Vector2 lineCenter = Vector2.zero;
        [Tooltip("Angle (degrees) of the line (0 = +X, 90 = +Y).")]
        public float angleDeg = 0f;
        [Tooltip("Distance between adjacent spawns.")]
        public float spacing = 2f;

        [Header("Rotation")]
        [Tooltip("If true, rotate each spawn to align with the line axis.")]
        public bool alignRotationToLineAxis = false;
        [Tooltip("Which local axis of the spawned object should align to the line axis.")]
        public LocalAxis localAxisToAlign = LocalAxis.Up;
        [Tooltip("Additional Z rotation to apply after alignment (degrees).")]
        public float rotationOffsetDeg = 0f;

        [Header("Per-Spawn Modifiers")]
        [SerializeReference] public List<SpawnedObjectModifier> modifiers = new List<SpawnedObjectModifier>();

        public Vector3 GetPositionAlongLine(int index, int total)
        {
            // One or no spawns sit on lineCenter.
            if (total <= 1) return lineCenter;
            float centerOffset = (spacing * (total - 1)) * 0.5f;   // center the group
            // Offsets are symmetric about the centre: with total 4 and spacing 2, centerOffset is
            // 3 and indices 0–3 land at -3, -1, 1 and 3 along the line direction.
            float t = -centerOffset + spacing * index;

            float rad = angleDeg * Mathf.Deg2Rad;
            Vector2 dir = new Vector2(Mathf.Cos(rad), Mathf.Sin(rad));
            return lineCenter + dir * t;
        }

        public Quaternion GetAlignedRotation()
        {
            // 0 = rotate so local +X aligns; 1 = rotate so local +Y aligns
            float offset = (localAxisToAlign == LocalAxis.Right) ? 0f : -90f;
            float z = angleDeg + offset + rotationOffsetDeg;
            return Quaternion.Euler(0f, 0f, z);
        }

        public enum LocalAxis { Right, Up }
    }

    [Header("Options")]
    public bool spawnOnEnable = false;
    public Transform parentForSpawns; // optional parent for all spawns

    [Header("Groups")]
    public List<GroupSpawnInfo> groups = new List<GroupSpawnInfo> { new GroupSpawnInfo() };

    private readonly List<GameObject> _spawned = new List<GameObject>();

    private void OnEnable()
    {
        // Each enable spawns the full set again, adding to any earlier spawns.
        if (spawnOnEnable) SpawnAll();
    }

    [ContextMenu("Spawn All")]
    public void SpawnAll()
    {
        if (groups == null) return;

        for (int g = 0; g < groups.Count; g++)
        {
            var info = groups[g];
            // Groups with no pool or a non-positive count are skipped, and a null result from
            // Spawn skips just that one object.
            if (info == null || info.pool == null || info.count <= 0) continue;

            for (int i = 0; i < info.count; i++)
            {
                Vector3 pos = info.GetPositionAlongLine(i, info.count);
                Quaternion rot = info.alignRotationToLineAxis ? info.GetAlignedRotation() : Quaternion.identity;

                GameObject go = info.pool.Spawn(pos, rot);
                if (go == null) continue;

                // worldPositionStays true keeps the computed world position and rotation after
                // reparenting.
                if (parentForSpawns != null) go.transform.SetParent(parentForSpawns, true);

                if (info.modifiers != null)
                {
                    for (int m = 0; m < info.modifiers.Count; m++)
                    {
                        var mod = info.modifiers[m];
                        if (mod == null) continue;
                        // Modifiers run after placement and parenting, so they see the final
                        // transform.
                        mod.ApplyModifier(go);
                    }
                }

                _spawned.Add(go);
            }
        }
    }

    public void ForgetSpawnedList() => _spawned.Clear();
}
