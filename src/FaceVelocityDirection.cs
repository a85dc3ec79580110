/*
 * Each frame after physics, turns this object about Z to face a 2D Rigidbody's velocity, taken
 * from itself or, when the flag is set, from a parent.
 */
using UnityEngine;

public class FaceVelocityDirection : MonoBehaviour, ISpawnBehavior
{
    [Tooltip("Additional rotation offset in degrees.")]
    public float rotationOffset = 0f; // optional if asset is drawn off-angle

    private Rigidbody2D rb;
    public bool findParentRBOnSpawn = false;
    void Start()
    {
        rb = GetComponent<Rigidbody2D>();
    }
    void LateUpdate()
    {
        if(rb == null && findParentRBOnSpawn)
        {
            rb =GetComponentInParent<Rigidbody2D>();
        }
        if (rb == null) return;

        Vector2 vel = rb.linearVelocity;
        // Below speed 0.01 the last facing is kept.
        if (vel.sqrMagnitude > 0.0001f) // only rotate when moving
        {
            // Velocity (0, 1) gives 90 degrees before the offset is added.
            float angle = Mathf.Atan2(vel.y, vel.x) * Mathf.Rad2Deg;
            transform.rotation = Quaternion.Euler(0f, 0f, angle + rotationOffset);
        }
    }
    public void OnSpawn()
    {
        if (findParentRBOnSpawn)
        {
            rb = GetComponentInParent<Rigidbody2D>();
        }
    }
}
