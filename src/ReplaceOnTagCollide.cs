/*
 * Swaps this object for a pooled replacement when it touches, by trigger or collision, an object
 * carrying matching tags. Both physics callbacks funnel into TryReplace, which checks the other
 * object's tags against triggerTags in any or all mode before calling Replace. Replace spawns the
 * new object at this position, sets its velocity by inheriting or randomizing it, plays the
 * optional effect and the sound, then deactivates this object.
 */
using System.Collections.Generic;
using UnityEngine;

public class ReplaceOnTagCollide : MonoBehaviour
{
    public enum VelocityMode
    {
        Inherit,
        Random
    }

    public List<SpecialTag> triggerTags = new List<SpecialTag>();
    public bool requireAllTags;

    public PooledObjectData objectToSpawn;
    public PooledObjectData replaceVFX;
    public SFXInfo replaceSFX;

    public VelocityMode velocityMode;
    public Vector2 angleRange = new Vector2(0f, 360f);
    public Vector2 speedRange = new Vector2(0f, 15f);
    public Vector2 angularVelRange = new Vector2(-45f, 45f);

    private void OnTriggerEnter2D(Collider2D other)
    {
        TryReplace(other.gameObject);
    }

    private void OnCollisionEnter2D(Collision2D other)
    {
        TryReplace(other.gameObject);
    }

    private void TryReplace(GameObject other)
    {
        var tags = other.GetComponentInChildren<ObjectTags>();
        // Objects with no ObjectTags component on themselves or their children, or with an empty
        // tag list, never trigger a replacement.
        if (tags == null || tags.tags == null || tags.tags.Count == 0) return;

        bool match;
        // With an empty triggerTags list, all mode matches every tagged object, while any mode
        // matches none.
        if (requireAllTags)
        {
            match = true;
            foreach (var tag in triggerTags)
            {
                if (!tags.tags.Contains(tag))
                {
                    match = false;
                    break;
                }
            }
        }
        else
        {
            match = false;
            foreach (var tag in triggerTags)
            {
                if (tags.tags.Contains(tag))
                {
                    match = true;
                    break;
                }
            }
        }

        if (!match) return;

        Replace();
    }

    private void Replace()
    {
        var obj = objectToSpawn.Spawn(transform.position, default(Quaternion));
        // A failed spawn aborts the whole replacement, so no effects play and this object stays
        // active.
        if (obj == null) return;

        var newRb = obj.GetComponent<Rigidbody2D>();
        var myRb = GetComponent<Rigidbody2D>();

        if (newRb != null)
        {
            switch (velocityMode)
            {
                case VelocityMode.Inherit:
                    newRb.linearVelocity = myRb.linearVelocity;
                    break;
                case VelocityMode.Random:
                    // Direction and speed are drawn independently, so with the default ranges any
                    // angle from 0 to 360 degrees pairs with any speed from 0 to 15.
                    float randomAngle = Random.Range(angleRange.x, angleRange.y);
                    Vector2 randomVel = Random.Range(speedRange.x, speedRange.y) * Helpers.AngleDegToVector2(randomAngle);
                    newRb.linearVelocity = randomVel;
                    newRb.angularVelocity = Random.Range(angularVelRange.x, angularVelRange.y);
                    break;
            }
        }

        // spawn VFX
        if (replaceVFX != null)
            replaceVFX.Spawn(transform.position, default(Quaternion));

        // spawn SFX (one-shot)
        replaceSFX.Play(transform.position);

        // disable self
        gameObject.SetActive(false);
    }
}
