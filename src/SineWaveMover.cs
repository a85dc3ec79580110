using UnityEngine;

/// <summary>
/// Sways the object around the place it starts at: x and y each follow their own sine wave (amplitude, cycles per
/// second). phaseOffsetX / phaseOffsetY shift each wave by a fraction of a cycle (0.25 = a quarter wave), so objects
/// spawned together can move out of step. The rest position is taken on the first frame after enable, once the
/// spawner has placed the object.
/// </summary>
public class SineWaveMover : MonoBehaviour
{
    public Vector2 amplitude = Vector2.one;
    [Tooltip("Cycles per second on x and y.")]
    public Vector2 frequency = new Vector2(0.5f, 0.5f);
    [Tooltip("Phase of the x wave, in cycles.")]
    public float phaseOffsetX;
    [Tooltip("Phase of the y wave, in cycles.")]
    public float phaseOffsetY;

    private Vector3 restLocalPosition;
    private float elapsed;
    private bool started;

    void OnEnable()
    {
        started = false;
    }

    void Update()
    {
        if (PauseManager.IsPaused()) return;
        if (!started)
        {
            restLocalPosition = transform.localPosition;
            elapsed = 0f;
            started = true;
        }
        else
        {
            elapsed += Time.deltaTime;
        }

        float x = amplitude.x * Mathf.Sin(2f * Mathf.PI * (frequency.x * elapsed + phaseOffsetX));
        float y = amplitude.y * Mathf.Sin(2f * Mathf.PI * (frequency.y * elapsed + phaseOffsetY));
        transform.localPosition = restLocalPosition + new Vector3(x, y, 0f);
    }
}
