/*
 * Bonks every IBonkable component on a collider it touches, at first contact by collision or
 * trigger, passing bonkValue as the power through BonkParams.BonkEach. While contact lasts, stay
 * callbacks bonk again only when bonkOverlappingOnTimer is set and that collider's due time has
 * passed; exit callbacks forget the due time. Enabling the object resets the bonk count and all
 * due times, so a reactivated bonker starts fresh.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Bonks IBonkables it touches, for bonkValue, like a ball does: arrows, orbs, yoyos, paddles and the like. With
/// bonkOverlappingOnTimer it keeps bonking what it stays in contact with, bonksPerSecond times a second. After
/// bonksBeforeKill bonks (when above 0) it deactivates.
/// </summary>
public class Bonker : MonoBehaviour
{
    public bool bonkerEnabled = true;
    public double bonkValue = 1;
    public bool bonkOverlappingOnTimer;
    public double bonksPerSecond = 2;
    [Tooltip("Deactivates after this many bonks; 0 or less never.")]
    public int bonksBeforeKill = -1;
    [Tooltip("Bonks from this bonker count as ball bonks.")]
    public bool treatAsBall;
    public SpriteRenderer sr;

    private int bonkCount;
    private float rainbowSpeed;
    private float hue;
    /// <summary>
    /// Per collider, the earliest Time.time at which a staying contact may be bonked again.
    /// </summary>
    private readonly Dictionary<Collider2D, float> nextBonkTime = new Dictionary<Collider2D, float>();

    void Awake()
    {
        if (sr == null) sr = GetComponentInChildren<SpriteRenderer>();
    }

    void OnEnable()
    {
        bonkCount = 0;
        nextBonkTime.Clear();
    }

    void Update()
    {
        if (rainbowSpeed > 0f && sr != null)
        {
            // The hue moves by rainbowSpeed each frame and wraps into [0, 1); at 0.01 a full
            // colour cycle takes 100 frames.
            hue = Mathf.Repeat(hue + rainbowSpeed, 1f);
            sr.color = Color.HSVToRGB(hue, 1f, 1f);
        }
    }

    void OnCollisionEnter2D(Collision2D collision)
    {
        ContactPoint2D contact = collision.GetContact(0);
        Bonk(collision.collider, contact.point, contact.normal);
    }

    void OnTriggerEnter2D(Collider2D other)
    {
        Vector2 point = other.ClosestPoint(transform.position);
        // The normal points from this bonker's centre toward the nearest point of the other
        // collider, into the bonked object.
        Bonk(other, point, (point - (Vector2)transform.position).normalized);
    }

    void OnCollisionStay2D(Collision2D collision)
    {
        if (collision.contactCount == 0) return;
        ContactPoint2D contact = collision.GetContact(0);
        BonkAgainIfDue(collision.collider, contact.point, contact.normal);
    }

    void OnTriggerStay2D(Collider2D other)
    {
        Vector2 point = other.ClosestPoint(transform.position);
        BonkAgainIfDue(other, point, (point - (Vector2)transform.position).normalized);
    }

    void OnCollisionExit2D(Collision2D collision)
    {
        nextBonkTime.Remove(collision.collider);
    }

    void OnTriggerExit2D(Collider2D other)
    {
        nextBonkTime.Remove(other);
    }

    void BonkAgainIfDue(Collider2D other, Vector2 point, Vector2 normal)
    {
        if (!bonkOverlappingOnTimer) return;
        // A collider with no recorded due time is bonked at once.
        if (nextBonkTime.TryGetValue(other, out float due) && Time.time < due) return;
        Bonk(other, point, normal);
    }

    void Bonk(Collider2D other, Vector2 point, Vector2 normal)
    {
        if (!bonkerEnabled || !isActiveAndEnabled || PauseManager.IsPaused()) return;
        IBonkable[] bonkables = other.GetComponents<IBonkable>();
        if (bonkables.Length == 0) return;

        // Every bonk, first contacts included, sets the next due time: at 2 bonks a second it is
        // Time.time + 0.5, so a stay right after entry waits half a second.
        if (bonksPerSecond > 0) nextBonkTime[other] = Time.time + (float)(1.0 / bonksPerSecond);
        Ball ball = GetComponent<Ball>();
        // A bonker on a ball always counts as a ball bonk and passes that ball along.
        BonkParams.BonkEach(bonkables, ball, treatAsBall || ball != null, bonkValue, point, normal);

        bonkCount++;
        // With bonksBeforeKill at 3, the third bonk deactivates the object.
        if (bonksBeforeKill > 0 && bonkCount >= bonksBeforeKill)
        {
            gameObject.SetActive(false);
        }
    }

    public void SetBonkValue(double value)
    {
        bonkValue = value;
    }

    public void SetBonksPerSecond(double value)
    {
        bonksPerSecond = value;
    }

    public void SetSprite(Sprite sprite)
    {
        if (sr != null) sr.sprite = sprite;
    }

    /// <summary>
    /// Cycles the sprite through the hues, speed of the hue circle a frame.
    /// </summary>
    public void SetBonkerRainbow(float speed)
    {
        rainbowSpeed = speed;
    }
}
