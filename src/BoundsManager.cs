using UnityEngine;

/// <summary>
/// Knows the board's size and the wider play area around it. The board (gridBounds, width and
/// height) is centred on the world origin; anything farther out than playBoundsMargin beyond its
/// edges has left play.
/// </summary>
public class BoundsManager : MonoBehaviour
{
    [Tooltip("Width (x) and height (y) of the board, centred on the world origin.")]
    public Vector2 gridBounds = new Vector2(8f, 10f);

    [Tooltip("How far beyond each board edge an object still counts as in play.")]
    public Vector2 playBoundsMargin = new Vector2(4f, 6f);

    /// <summary>
    /// True while the position lies inside the board grown by the margin on every side; the
    /// edges themselves count as inside.
    /// </summary>
    public bool IsPositionInPlayBounds(Vector2 pos)
    {
        float halfW = gridBounds.x * 0.5f + playBoundsMargin.x;
        float halfH = gridBounds.y * 0.5f + playBoundsMargin.y;
        return Mathf.Abs(pos.x) <= halfW && Mathf.Abs(pos.y) <= halfH;
    }

    /// <summary>
    /// Tests the object's world position; a missing object is never in bounds.
    /// </summary>
    public bool IsObjectInPlayBounds(GameObject go)
    {
        if (go == null) return false;
        return IsPositionInPlayBounds(go.transform.position);
    }
}
