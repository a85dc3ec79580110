using UnityEngine;

/// <summary>
/// Moves its child GameObjects along the X and Y axes with a phase-shifted sine wave motion.
/// Amplitude and frequency are configurable, and phase difference between successive children can be set in degrees.
/// Attach this script to a parent GameObject that contains multiple child objects.
/// </summary>
[AddComponentMenu("Custom/Sine Wave Child Mover")]
public class SineWaveChildMover : MonoBehaviour {
    #region Public fields

    /// <summary>
    /// Amplitude of sine movement on X and Y axes.
    /// </summary>
    [Tooltip("Amplitude of sine movement on X and Y axes.")]
    public Vector2 amplitude = Vector2.one;

    /// <summary>
    /// Frequency of sine wave in degrees per second.
    /// </summary>
    [Tooltip("Frequency of sine wave in degrees per second.")]
    public float frequency = 60f;
    /// <summary>
    /// Phase difference between consecutive children in degrees.
    /// </summary>
    [Tooltip("Phase difference between consecutive children in degrees.")]
    public float phaseDifference = 30f;

    #endregion

    #region Private fields

    private Transform[] children;
    private Vector3[] initialLocalPositions;

    #endregion

    #region Unity methods

    /// <summary>
    /// Children are captured once here. Children added later are never moved.
    /// </summary>
    private void Start() {
        // Cache children and their initial local positions
        int childCount = transform.childCount;
        children = new Transform[childCount];
        initialLocalPositions = new Vector3[childCount];

        for (int i = 0; i < childCount; i++) {
            children[i] = transform.GetChild(i);
            initialLocalPositions[i] = children[i].localPosition;
        }
    }

    private void Update() {
        float time = Time.time;
        float freqRad = frequency * Mathf.Deg2Rad;
        float phaseShiftRad = phaseDifference * Mathf.Deg2Rad;

        for (int i = 0; i < children.Length; i++) {
            // For example, with frequency 60 and phaseDifference 30, child 2 starts at 60°, so sin
            // ≈ 0.87 at time 0.
            float angle = time * freqRad + i * phaseShiftRad;
            float sineValue = Mathf.Sin(angle);

            // X and Y share one sine, so each child moves back and forth along a straight line,
            // not a circle. Z stays at rest.
            Vector3 offset = new Vector3(
                amplitude.x * sineValue,
                amplitude.y * sineValue,
                0f
            );

            // The offset is added to the cached rest position, so motion never accumulates. Any
            // other change to localPosition is overwritten each frame.
            children[i].localPosition = initialLocalPositions[i] + offset;
        }
    }
    #endregion
}
