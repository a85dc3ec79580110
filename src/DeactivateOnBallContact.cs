/*
 * Removes the object when a Ball touches it through either a trigger or a collision: it plays the
 * kill sound, spawns the optional pooled effect at its position, then deactivates it.
 */
using UnityEngine;

public class DeactivateOnBallContact : MonoBehaviour
{
    public SFXInfo killSFX;
    public PooledObjectData killVFX;

    private void OnTriggerEnter2D(Collider2D other)
    {
        Collided(other);
    }

    void OnCollisionEnter2D(Collision2D other)
    {
        Collided(other.collider);
    }

    void Collided(Collider2D col)
    {
        if (col.GetComponent<Ball>() == null)
        { // not a ball
            return;
        }
        killSFX.Play(transform.position);
        if (killVFX != null)
        {
            killVFX.Spawn(transform.position, default(Quaternion));
        }
        gameObject.SetActive(false);
    }
}
