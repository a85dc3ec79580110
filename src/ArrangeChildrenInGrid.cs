using UnityEngine;

/// <summary>
/// Lays the active children out in rows of `columns`, left to right and top to bottom, `spacing` apart, each row
/// centred on this transform.
/// </summary>
public class ArrangeChildrenInGrid : MonoBehaviour
{
    [Min(1)] public int columns = 5;
    public Vector2 spacing = new Vector2(1f, 1f);

    [ContextMenu("Arrange Now")]
    public void ArrangeNow()
    {
        int count = 0;
        for (int i = 0; i < transform.childCount; i++)
            if (transform.GetChild(i).gameObject.activeSelf) count++;
        int cols = Mathf.Max(1, columns);
        int rows = (count + cols - 1) / cols;
        int index = 0;
        for (int i = 0; i < transform.childCount; i++)
        {
            Transform child = transform.GetChild(i);
            if (!child.gameObject.activeSelf) continue;
            int row = index / cols, col = index % cols;
            int inRow = Mathf.Min(cols, count - row * cols);
            float x = (col - (inRow - 1) * 0.5f) * spacing.x;
            float y = ((rows - 1) * 0.5f - row) * spacing.y;
            child.localPosition = new Vector3(x, y, child.localPosition.z);
            index++;
        }
    }
}
