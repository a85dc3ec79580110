/*
 * Each frame, rotates this object to face a target. In 2D it turns only around Z; in 3D it uses a
 * full look rotation. The chosen local axis is treated as forward, and offsetDegrees is added on
 * top.
 */
using UnityEngine;

public class PointAtTarget : MonoBehaviour
{
    public enum ForwardAxis { X, Y }

    [Header("Targeting")]
    public Transform target;
    public ForwardAxis forwardAxis = ForwardAxis.Y;
    [Tooltip("Angular offset (degrees) added to the pointing direction.")]
    public float offsetDegrees = 0f;

    [Header("2D Mode")]
    [Tooltip("If true, the rotation will only affect the Z axis (good for 2D games).")]
    public bool use2D = true;


    void Update()
    {
        if (target == null) return;

        Vector3 dir = (target.position - transform.position);

        if (use2D)
            dir.z = 0f; // keep planar

        // A zero direction leaves the rotation unchanged. This happens when the positions match,
        // or in 2D when only Z differs.
        if (dir == Vector3.zero) return;

        if (use2D)
        {
            // Example: a target straight above gives atan2(1, 0) = 90°. With Y as forward, 90 is
            // subtracted, giving 0, so the sprite's up axis points at the target.
            float angle = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;

            // Your sprite points UP when forwardAxis = Y
            if (forwardAxis == ForwardAxis.Y)
                angle -= 90f; // X-right => 0 at x+. Subtract 90 to get y+.

            angle += offsetDegrees;
            transform.rotation = Quaternion.Euler(0f, 0f, angle);
        }
        else
        {
            Quaternion look = Quaternion.LookRotation(dir, Vector3.up);
            Quaternion fix = Quaternion.identity;

            // Corrects the look rotation, which aims local +Z, so that the chosen Y or X axis
            // faces the target instead.
            if (forwardAxis == ForwardAxis.Y)
                fix = Quaternion.Euler(90f, 0f, 0f);
            else if (forwardAxis == ForwardAxis.X)
                fix = Quaternion.Euler(0f, -90f, 0f);

            Quaternion extraOffset = Quaternion.AngleAxis(offsetDegrees, dir.normalized);
            transform.rotation = look * fix * extraOffset;
        }
    }
}
