using UnityEngine;

public class VerticalOscillator : MonoBehaviour
{
    [Header("Range (Local Y)")]
    [Tooltip("Minimum local Y position")]
    public float minY = -1f;

    [Tooltip("Maximum local Y position")]
    public float maxY = 1f;

    [Header("Movement")]
    [Tooltip("Speed of movement in units per second")]
    public float speed = 1f;

    private bool movingUp;

    void OnEnable()
    {
        // Start at a random position along Y
        Vector3 pos = transform.localPosition;
        // Assumes minY <= maxY.
        pos.y = Random.Range(minY, maxY);
        transform.localPosition = pos;

        // Start moving up if random value is above 0.5, else down
        movingUp = Random.value > 0.5f;
    }

    void Update()
    {
        Vector3 pos = transform.localPosition;

        // Example: speed 1 at 0.02 s per frame moves 0.02 units, so a full sweep from -1 to 1
        // takes 2 s.
        float delta = speed * Time.deltaTime * (movingUp ? 1f : -1f);
        pos.y += delta;

        // Check bounds and flip direction
        if (movingUp && pos.y >= maxY)
        {
            // Overshoot is clamped to the bound before the direction flips, so a large step never
            // leaves the range.
            pos.y = maxY;
            movingUp = false;
        }
        else if (!movingUp && pos.y <= minY)
        {
            pos.y = minY;
            movingUp = true;
        }

        transform.localPosition = pos;
    }
}
