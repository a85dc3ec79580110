/*
 * Gives the attached Rigidbody2D a random spin on enable and again on spawn, drawn from
 * rotationSpeedRange with the sign flipped half the time. When stopIfKinematic is set, a kinematic
 * body gets no spin and Update zeroes its angular velocity every frame.
 */
using UnityEngine;

public class RBRotator : MonoBehaviour, ISpawnBehavior
{
    private Rigidbody2D rb;

    public Vector2 rotationSpeedRange = new Vector2(300f, 600f);
    public bool allowEitherDirection = true;

    public bool stopIfKinematic;

    void OnEnable()
    {
        StartSpin();
    }
    
    public void OnSpawn()
    {
        StartSpin();
    }

    void StartSpin()
    {
        rb = GetComponent<Rigidbody2D>();
        if (stopIfKinematic && rb.bodyType == RigidbodyType2D.Kinematic)
        {
            return;
        }
        
        
        float speed = Random.Range(rotationSpeedRange.x, rotationSpeedRange.y);
        // This is a fair coin, so the default range gives either +300 to +600 or −600 to −300.
        if (allowEitherDirection && Random.Range(0f, 1f) < 0.5f)
            speed *= -1f;

        rb.angularVelocity = speed;
    }

    void Update()
    {
        if (rb == null) return;
        
        if (stopIfKinematic && rb.bodyType == RigidbodyType2D.Kinematic)
        {
            rb.angularVelocity = 0f;
            return;
        }
    }
}
