using UnityEngine;

public class HexagonalBonkableSpawner : BonkableSlotSpawner
{
    [Header("Hex Grid Settings")]
    [Tooltip("Minimum hex distance (in cells) from center to exclude slots")]
    public int innerHexRadius = 1;

    [Tooltip("Maximum hex distance (in cells) from center to include slots")]
    public int outerHexRadius = 3;

    [Tooltip("Size of each hex cell (distance between centers)")]
    public float cellSize = 1.0f;

    private void Start()
    {
        SpawnBonkableSlots();
    }

    public override void SpawnBonkableSlots()
    {
        // Clean up existing slots
        foreach (BonkableSlot slot in bonkableSlots)
        {
            // Slots already destroyed elsewhere compare equal to null. Destroy is deferred to the
            // end of the frame, so old slots stay in the hierarchy until then.
            if (slot != null)
                Destroy(slot.gameObject);
        }
        bonkableSlots.Clear();

        // Generate hex grid positions
        for (int q = -outerHexRadius; q <= outerHexRadius; q++)
        {
            // Cells exactly at innerHexRadius are skipped as well. With inner 1 and outer 3, rings
            // 2 and 3 give 12 + 18 = 30 slots.
            for (int r = -outerHexRadius; r <= outerHexRadius; r++)
            {
                // Calculate s coordinate from q and r
                int s = -q - r;

                // Skip if s is out of bounds
                if (Mathf.Abs(s) > outerHexRadius) continue;

                // Calculate hex distance from center using cube coordinates
                int hexDistance = (Mathf.Abs(q) + Mathf.Abs(r) + Mathf.Abs(s)) / 2;

                // Only create slots if they're outside the inner radius
                if (hexDistance > innerHexRadius)
                {
                    Vector3 localHexPos = HexToWorldPosition(q, r);
                    CreateSlotAt(localHexPos);
                }
            }
        }
    }

    /// <summary>
    /// Converts hex coordinates (q, r) to world position
    /// Uses pointy-top hexagon orientation
    /// </summary>
    private Vector3 HexToWorldPosition(int q, int r)
    {
        // For pointy-top hexagons, spacing between centers:
        // - Horizontally: cellSize * sqrt(3)
        // - Vertically: cellSize * 1.5
        float x = cellSize * (Mathf.Sqrt(3f) * q + Mathf.Sqrt(3f) / 2f * r);
        // With cellSize 1, (q 1, r 0) lands at (1.73, 0) and (q 0, r 1) at (0.87, 1.5).
        float y = cellSize * (3f / 2f * r);

        // The grid lies in the local XY plane.
        return new Vector3(x, y, 0);
    }

    private void CreateSlotAt(Vector3 localPos)
    {
        GameObject slotObj = new GameObject("BonkableSlot");
        // Passing false makes the local position relative to the spawner, so slots move, rotate
        // and scale with it.
        slotObj.transform.SetParent(transform, false);
        slotObj.transform.localPosition = localPos;

        BonkableSlot slot = slotObj.AddComponent<BonkableSlot>();
        bonkableSlots.Add(slot);
    }

    /// <summary>
    /// Must use the same filter as SpawnBonkableSlots so the count matches what gets created. For
    /// outer R above inner I ≥ 0 it equals 3R(R+1) - 3I(I+1), and 0 when inner is not below outer.
    /// </summary>
    public override int GetTotalNumberStartingSlots()
    {
        // Count slots based on hex distance criteria
        // Using axial coordinates (q, r), s is derived as s = -q - r
        int count = 0;

        for (int q = -outerHexRadius; q <= outerHexRadius; q++)
        {
            for (int r = -outerHexRadius; r <= outerHexRadius; r++)
            {
                // Calculate s coordinate from q and r
                int s = -q - r;

                // Skip if s is out of bounds
                if (Mathf.Abs(s) > outerHexRadius) continue;

                // Calculate hex distance from center using cube coordinates
                int hexDistance = (Mathf.Abs(q) + Mathf.Abs(r) + Mathf.Abs(s)) / 2;

                // Count if hex distance is greater than inner radius
                if (hexDistance > innerHexRadius)
                {
                    count++;
                }
            }
        }

        return count;
    }

    private void OnDrawGizmosSelected()
    {
        // Visualize hex grid
        Gizmos.color = Color.cyan;

        for (int q = -outerHexRadius; q <= outerHexRadius; q++)
        {
            for (int r = -outerHexRadius; r <= outerHexRadius; r++)
            {
                // Calculate s coordinate from q and r
                int s = -q - r;

                // Skip if s is out of bounds
                if (Mathf.Abs(s) > outerHexRadius) continue;

                // Calculate hex distance from center using cube coordinates
                int hexDistance = (Mathf.Abs(q) + Mathf.Abs(r) + Mathf.Abs(s)) / 2;

                // Only draw if outside inner radius
                if (hexDistance > innerHexRadius)
                {
                    Vector3 localHexPos = HexToWorldPosition(q, r);
                    // Apply spawner's transform for proper gizmo visualization
                    Vector3 worldPos = transform.TransformPoint(localHexPos);
                    // Scaling to 0.9 leaves a gap between neighbouring boxes.
                    Gizmos.DrawWireCube(worldPos, Vector3.one * (cellSize * 0.9f));
                }
            }
        }
    }
}
