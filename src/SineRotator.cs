/*
 * Swings the object's local Z rotation along a sine between minAngle and maxAngle. OnEnable picks
 * a random phase speed and starting phase from the inspector ranges, and Update evaluates the sine
 * at the current time each frame.
 */
using UnityEngine;

public class SineRotator : MonoBehaviour {
    [Header("Angle Range (degrees, around local Z)")]
    public float minAngle = -15f;
    public float maxAngle = 15f;

    [Header("Frequency (degrees of phase per second)")]
    [Tooltip("Randomly picks a phase speed between these (in degrees per second).")]
    public float minFrequency = 90f;
    public float maxFrequency = 360f;

    [Header("Phase Offset (degrees)")]
    [Tooltip("Initial phase offset of the sine, in degrees.")]
    public float minPhaseOffset = 0f;

    public float maxPhaseOffset = 360f;

    // Runtime chosen values (per-instance)
    private float _frequencyDegPerSec;
    private float _phaseOffsetDeg;

    private void OnEnable() {
        RandomizeParameters();
    }

    private void Update() {
        // Handle edge cases
        if (Mathf.Approximately(minAngle, maxAngle)) {
            // Equal angles leave the current rotation untouched rather than pinning it to that
            // angle.
            return;
        }

        float midAngle = 0.5f * (minAngle + maxAngle);
        float amplitude = 0.5f * (maxAngle - minAngle);

        // For example, a frequency of 180 and an offset of 90 give 270 degrees at time 1 s, so the
        // sine is -1 and the angle is minAngle.
        float t = (Time.time * _frequencyDegPerSec + _phaseOffsetDeg) * Mathf.Deg2Rad;
        float sine = Mathf.Sin(t);

        float zRotation = midAngle + sine * amplitude;

        Vector3 euler = transform.localEulerAngles;
        euler.z = zRotation;
        transform.localEulerAngles = euler;
    }

    private void RandomizeParameters() {
        // Bounds entered the wrong way round are put in order, so a min above its max still gives
        // a valid range.
        float minFreq = Mathf.Min(minFrequency, maxFrequency);
        float maxFreq = Mathf.Max(minFrequency, maxFrequency);

        float minPhase = Mathf.Min(minPhaseOffset, maxPhaseOffset);
        float maxPhase = Mathf.Max(minPhaseOffset, maxPhaseOffset);
        
        _frequencyDegPerSec = Random.Range(minFreq, maxFreq);
        _phaseOffsetDeg = Random.Range(minPhase, maxPhase);
    }
}
