using System;
using UnityEngine;

/// <summary>
/// Put this ON each node GameObject (the one that has Rigidbody2D + CircleCollider2D).
/// It forwards hit events to the owning SoftBodyMaker.
/// </summary>
[RequireComponent(typeof(Collider2D))]
[RequireComponent(typeof(Rigidbody2D))]
public class SoftBodyNodeCollisionRelay : MonoBehaviour
{
    /// <summary>
    /// Never serialized, so it is empty after load; Awake fills it from a parent SoftBodyMaker
    /// unless it is already set.
    /// </summary>
    [NonSerialized] public SoftBodyMaker owner;

    void Awake()
    {
        // Try to auto-wire from a parent.
        if (owner == null)
            owner = GetComponentInParent<SoftBodyMaker>();
    }

    // --- PHYSICAL HITS ---
    void OnCollisionEnter2D(Collision2D c)
    {
        // Nodes with no owning SoftBodyMaker drop hits without reporting.
        if (owner == null) return;
        owner.ReportNodeCollision(c.collider);
    }

    /// <summary>
    /// Stay callbacks run on every physics step while touching, so the owner gets repeated reports
    /// for one contact.
    /// </summary>
    void OnCollisionStay2D(Collision2D c)
    {
        if (owner == null) return;
        owner.ReportNodeCollision(c.collider);
    }

    void OnCollisionExit2D(Collision2D c)
    {
    }

    // --- TRIGGER HITS ---
    void OnTriggerEnter2D(Collider2D other)
    {
        if (owner == null) return;
        owner.ReportNodeTrigger(other);
    }

    void OnTriggerStay2D(Collider2D other)
    {
        if (owner == null) return;
        owner.ReportNodeTrigger(other);
    }

    void OnTriggerExit2D(Collider2D other)
    {
    }
}
