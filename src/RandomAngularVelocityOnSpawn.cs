/*
 * On spawn, gives the object's Rigidbody2D a random angular velocity between angularVelRange.x and
 * angularVelRange.y, and does nothing when no body is attached.
 */
using UnityEngine;
using Random = UnityEngine.Random;

public class RandomAngularVelocityOnSpawn : MonoBehaviour, ISpawnBehavior
{
    public Vector2 angularVelRange = new Vector2(-1000, 1000);

    public void OnSpawn()
    {
        Rigidbody2D rb = GetComponent<Rigidbody2D>();

        if (rb == null)
        {
            return;
        }

        var vel = Random.Range(angularVelRange.x, angularVelRange.y);

        rb.angularVelocity = vel;
    }
}
