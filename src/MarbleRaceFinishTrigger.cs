using UnityEngine;

[RequireComponent(typeof(Collider2D))]
public class MarbleRaceFinishTrigger : MonoBehaviour
{
    /// <summary>
    /// Fires on every trigger entry by any marble collider, repeats included. Subscribers must
    /// ignore marbles already counted.
    /// </summary>
    public static event System.Action<Marble> MarbleFinishedEvent;

    void Reset()
    {
        // Ensure collider is trigger by default
        var c = GetComponent<Collider2D>();
        if (c) c.isTrigger = true;
    }

    void OnTriggerEnter2D(Collider2D other)
    {
        // If the colliding part is on the marble or one of its children, grab from parent
        Marble marble = other.GetComponentInParent<Marble>();

        if (marble == null)
        {
            marble = other.GetComponent<Marble>();
        }

        if (marble != null)
        {
            MarbleFinishedEvent?.Invoke(marble);
        }
    }

}
