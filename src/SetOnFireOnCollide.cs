/*
 * Handles a burning projectile. On collision or trigger contact it adds fire stacks to every
 * IBonkable on the other collider, plays effects, and parks itself off screen. If the collider has
 * no IBonkable, it plays the effects at the contact point and deactivates instead.
 */
using UnityEngine;

public class SetOnFireOnCollide : MonoBehaviour
{
    public int stacksToAdd = 3;
    public Rigidbody2D rb;
    public Collider2D col;
    public SpriteRenderer sr;
    public PooledObjectData vfx;
    public SFXInfo sfx;
    
    private void OnCollisionEnter2D(Collision2D other)
    {
        
        // Effects are placed at the first contact point of the collision; a trigger uses this
        // object's position instead.
        SetOnFire(other.collider, other.GetContact(0).point);
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        SetOnFire(other,transform.position);
    }

    public void Despawn()
    {
        // Hides the object, stops its physics and moves it off screen, leaving the GameObject
        // active.
        sr.enabled = false;
        rb.linearVelocity = Vector2.zero;
        rb.simulated = false;
        transform.position = Singleton.Instance.offScreenPosition;
    }

    private void SetOnFire(Collider2D other,Vector2 pos)
    {
        var comps = other.GetComponents<IBonkable>();
        if (comps.Length == 0)
        {
            if (vfx != null)
                vfx.Spawn(pos,default);
            sfx.Play(pos,0.2f);
            gameObject.SetActive(false);
            return;
            
        }
        sfx.Play();
        
        if (vfx != null)
            vfx.Spawn(pos,default);

        foreach (var b in comps)
        {
            Fire.SetBonkableOnFire(b,stacksToAdd);
        }
        Despawn();
    }
}
