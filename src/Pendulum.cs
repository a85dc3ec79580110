using UnityEngine;

public class Pendulum : MonoBehaviour {
    [Header("Pendulum Settings")]
    public float length = 5; // Length of the pendulum in units (Unity units = meters)
    public float period = 2; // Period of the pendulum in seconds, e.g. how long it takes to swing back and forth
    [Tooltip("Maximum angle in degrees from the vertical")]
    public float angle = 30; // Maximum angle in degrees from the vertical

    [Header("References")]
    public LineRenderer lineRenderer; // Reference to the LineRenderer component
    public Transform head; // Reference to the pendulum head transform

    public float angleOffset; // Angle offset in degrees from the vertical
    public float phaseOffset; // Phase offset in radians

    float angularFrequency; // Angular frequency in radians per second
    float time = 0f; // Time variable for simulation

    void Start() {
        // Computed once, so changing period at runtime has no effect. Period 2 gives about 3.14
        // rad/s; period 0 is not allowed.
        angularFrequency = 2 * Mathf.PI / period; // Calculate angular frequency from period
    }

    void Update() {
        // Time stops accumulating while paused, so the swing resumes from the same phase.
        if (Singleton.Instance.pauseManager.isPaused) {
            return;
        }
        // The angle below is in degrees. With angle 30 and offset 0, the swing runs between -30
        // and +30.
        time += Time.deltaTime;

        // Simple harmonic motion
        float angleDeg = angle * Mathf.Cos(angularFrequency * time + phaseOffset) + angleOffset; // Calculate angle in degrees

        // Calculate the new position of the pendulum head
        Vector3 direction = Quaternion.Euler(0, 0, angleDeg) * Vector3.down; // Rotate the down vector by the angle
        // The rotation is about Z, so the head moves in the XY plane, length units from this
        // pivot.
        Vector3 newPosition = transform.position + direction * length; // Calculate new position based on length and angle

        head.position = newPosition; // Set head position
        head.rotation = Quaternion.FromToRotation(Vector3.down, direction); // Rotate the head to face the movement direction

        // The LineRenderer needs at least two positions: index 0 is the pivot and index 1 is the
        // head.
        lineRenderer.SetPosition(0, transform.position); // Set the start position of the pendulum line
        lineRenderer.SetPosition(1, newPosition); // Set the end position of the pendulum line
    }

    void OnDrawGizmos() {
        Gizmos.color = Color.cyan;
        // These lines mark plus and minus angle only. angleOffset is not drawn.
        Gizmos.DrawLine(transform.position, transform.position + Quaternion.Euler(0, 0, angle) * Vector3.down * length);
        Gizmos.DrawLine(transform.position, transform.position + Quaternion.Euler(0, 0, -angle) * Vector3.down * length);

        Gizmos.color = Color.yellow;
        Gizmos.DrawWireSphere(transform.position + Vector3.down * length, 0.1f);
    }
}
