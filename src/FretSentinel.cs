using UnityEngine;

// Added to spawned frets by GuitarItemEffect.
// Deactivates the fret once both neighboring sections are inactive.
[DisallowMultipleComponent]
internal class FretSentinel : MonoBehaviour
{
    public GameObject leftSection;
    public GameObject rightSection;

    void Update()
    {
        bool leftAlive = leftSection != null && leftSection.activeInHierarchy;
        bool rightAlive = rightSection != null && rightSection.activeInHierarchy;
        // Destroyed neighbors count as inactive. Once off, Update stops, so the fret stays off
        // until something reactivates it.
        if (!leftAlive && !rightAlive)
        {
            gameObject.SetActive(false);
        }
    }
}
