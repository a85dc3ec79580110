/*
 * Keeps a two-point LineRenderer running from a start point along this object's local +X or −X
 * until a Physics2D raycast meets a collider on collisionLayers, or for maxLength when nothing is
 * hit. ExecuteAlways makes it run in the editor too: OnEnable and OnValidate refresh the line
 * outside play mode, and Update refreshes it every frame while updateEveryFrame is on.
 * useLocalSpace decides both the LineRenderer's space and how the start and end points are
 * converted for the cast.
 */
using UnityEngine;

[ExecuteAlways]
[DisallowMultipleComponent]
public class LineExtendToCollider2D : MonoBehaviour
{
    [Header("Target Line")]
    public LineRenderer line;

    [Header("Cast Settings")]
    [Tooltip("Base direction along local red axis (transform.right).")]
    public AxisDirection direction = AxisDirection.PositiveX;
    public bool useLocalSpace = true;
    public bool usePoint0AsStart = true;
    public Vector2 startLocal = Vector2.zero;
    [Tooltip("If true, a negative lossy X scale (mirrored object) flips the cast direction.")]
    public bool respectNegativeLossyScaleX = true;
    [Tooltip("How far to extend if no collider is hit.")]
    public float maxLength = 20f;
    [Tooltip("Which layers to collide against.")]
    public LayerMask collisionLayers = ~0;
    [Tooltip("Back off slightly so the line doesn’t sink into the surface.")]
    public float surfaceSkin = 0.01f;
    [Tooltip("Update the line every frame. If off, call UpdateLine() manually.")]
    public bool updateEveryFrame = true;

    private Transform _tf;

    public enum AxisDirection { PositiveX, NegativeX }

    void Reset()
    {
        line = GetComponent<LineRenderer>();
        if (line == null) line = gameObject.AddComponent<LineRenderer>();
        line.positionCount = 2;

        // Default the LR to local space.
        useLocalSpace = true;
        // useWorldSpace is always the opposite of useLocalSpace; UpdateLine and ApplyUseLocalSpace
        // set it the same way.
        line.useWorldSpace = !useLocalSpace;
    }

    void OnEnable()
    {
        _tf = transform;
        EnsureLine();
        ApplyUseLocalSpace();
        UpdateLine();
    }

    void OnValidate()
    {
        EnsureLine();
        ApplyUseLocalSpace();
        maxLength = Mathf.Max(0f, maxLength);
        surfaceSkin = Mathf.Max(0f, surfaceSkin);

        // In play mode Update does the refreshing when updateEveryFrame is on, so validation only
        // redraws in edit mode.
        if (!Application.isPlaying)
            UpdateLine();
    }

    void Update()
    {
        if (!updateEveryFrame) return;
        UpdateLine();
    }

    public void UpdateLine()
    {
        if (line == null) return;
        if (line.positionCount < 2) line.positionCount = 2;

        // Ensure LR space flag matches our transform space
        line.useWorldSpace = !useLocalSpace;

        // Determine start in the same space as the LineRenderer
        Vector3 startInLRSpace = usePoint0AsStart
            ? (line.positionCount > 0 ? line.GetPosition(0) : (Vector3)startLocal)
            : (Vector3)startLocal;

        // Convert to world for the cast
        Vector3 startWorld = useLocalSpace ? _tf.TransformPoint(startInLRSpace) : startInLRSpace;

        // World-space direction along local ±X, flipping for mirroring if requested
        Vector3 d = GetWorldDirection();

        RaycastHit2D hit = Physics2D.Raycast(startWorld, d, maxLength, collisionLayers);

        Vector3 endWorld;
        if (hit && hit.collider != null)
        {
            // The end is pulled back along the ray by surfaceSkin: a hit at (5,0) with direction
            // (1,0) and skin 0.01 ends the line at (4.99,0).
            endWorld = (Vector3)hit.point - d * surfaceSkin;
        }
        else
        {
            endWorld = startWorld + d * maxLength;
        }

        // Write back into LR space
        if (useLocalSpace)
        {
            Vector3 endLocal = _tf.InverseTransformPoint(endWorld);
            line.SetPosition(0, startInLRSpace);
            line.SetPosition(1, endLocal);
        }
        else
        {
            line.SetPosition(0, startWorld);
            line.SetPosition(1, endWorld);
        }
    }

    private Vector3 GetWorldDirection()
    {
        // Flip the local axis direction if mirroring (negative lossy scale X)
        float sign = (direction == AxisDirection.PositiveX) ? 1f : -1f;
        if (respectNegativeLossyScaleX)
        {
            // A mirrored object, with lossy scale X below zero, flips the sign, so PositiveX then
            // casts along −right.
            float mirror = (_tf.lossyScale.x < 0f) ? -1f : 1f;
            sign *= mirror;
        }
        return (_tf.right * sign).normalized;
    }

    private void EnsureLine()
    {
        if (line == null) line = GetComponent<LineRenderer>();
        if (line != null && line.positionCount < 2) line.positionCount = 2;
        if (_tf == null) _tf = transform;
    }

    private void ApplyUseLocalSpace()
    {
        if (line != null)
            line.useWorldSpace = !useLocalSpace; // inverse relationship
    }
}
