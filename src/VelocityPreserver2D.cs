using UnityEngine;

/// <summary>
/// Pins a body's velocity for a set number of physics steps, then removes itself. At least one step
/// always runs.
/// </summary>
public class VelocityPreserver2D : MonoBehaviour
{
    private Rigidbody2D rb;
    private Vector2 vel;
    private int ticks;

    public void Init(Rigidbody2D rb, Vector2 vel, int ticks)
    {
        this.rb = rb;
        this.vel = vel;
        this.ticks = ticks;
    }

    void FixedUpdate()
    {
        if (rb == null) { Destroy(this); return; }
        // Hold the exact velocity we had at release for a few physics steps
        rb.linearVelocity = vel;
        rb.WakeUp();

        if (--ticks <= 0) Destroy(this);
    }
}
