/*
 * Each frame, turns the object about z to point at the mouse's world position read from the shared
 * input manager, either instantly or at a capped turn speed. It can also flip a sprite vertically
 * when the aim points leftward, so it is not drawn upside down.
 */
using UnityEngine;

[RequireComponent(typeof(Transform))]
public class FaceMouseController : MonoBehaviour
{
    [Header("Rotation Settings")]
    [Tooltip("Optional offset (in degrees) to apply after calculating angle.")]
    public float angleOffset = 0f;
    [Tooltip("Speed (degrees per second) for smoothing.")]
    public float smoothSpeed = 360f;
    [Tooltip("If true, smooths rotation toward target angle at given speed.")]
    public bool smoothRotation = false;

    [Header("Flip Settings")]
    [Tooltip("SpriteRenderer to flip vertically when angle is between 90° and 270°." )]
    public SpriteRenderer spriteRendererToFlip;

    /// <summary>
    /// Atan2 returns -180 to 180, and the offset can push past that; the flip check wraps the
    /// angle, e.g. -135 becomes 225, which flips.
    /// </summary>
    void Update()
    {
        // 1) Calculate direction to mouse in world space
        Vector2 direction = Singleton.Instance.playerInputManager.mousePosWorldSpace - (Vector2)transform.position;

        // 2) Compute angle in degrees, apply optional offset
        float targetAngle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg + angleOffset;

        // 3) Optionally smooth rotation
        if (smoothRotation)
        {
            float currentAngle = transform.eulerAngles.z;
            // Takes the shorter way around, e.g. 350 to 10 turns +20, and moves at most
            // smoothSpeed times deltaTime degrees per frame.
            float smoothedAngle = Mathf.MoveTowardsAngle(currentAngle, targetAngle, smoothSpeed * Time.deltaTime);
            transform.rotation = Quaternion.Euler(0f, 0f, smoothedAngle);
        }
        else
        {
            transform.rotation = Quaternion.Euler(0f, 0f, targetAngle);
        }

        // 4) Flip sprite vertically if pointing left
        if (spriteRendererToFlip != null)
        {
            // Normalize angle into 0-360
            float normalized = (targetAngle % 360f + 360f) % 360f;
            // If between 90° and 270°, flip Y
            spriteRendererToFlip.flipY = (normalized > 90f && normalized < 270f);
        }
        
    }
}
