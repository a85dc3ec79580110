/*
 * Each frame, deactivates the object when it falls below the shared yBounds height (if that check
 * is on) or leaves the bounds manager's play area.
 */
using UnityEngine;

public class DeactivateIfOutOfBounds : MonoBehaviour
{
    public static float yBounds = -8f;
    public bool deactivateIfBelowYBounds = true;

    void Update()
    {
        if (transform.position.y < yBounds && deactivateIfBelowYBounds)
        {
            gameObject.SetActive(false);
        }
        else if (Singleton.Instance.boundsManager.IsObjectInPlayBounds(gameObject) == false)
        {
            gameObject.SetActive(false);
        }
    }
}
