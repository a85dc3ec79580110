/*
 * Sets a Rigidbody2D's velocity to a random speed and direction when spawned. The direction is
 * either any angle or one inside a cone around coneForward, and the result can be added to the
 * current velocity. With ensureAtLeastMinSpeed on, FixedUpdate reruns the same spawn logic
 * whenever speed falls below speedRange.x, so a slowed body is kicked again each physics step
 * until it is fast enough.
 */
using UnityEngine;

[RequireComponent(typeof(Rigidbody2D))]
public class RandomVelocityOnSpawn : MonoBehaviour, ISpawnBehavior
{
    [Header("Target")]
    [SerializeField] private Rigidbody2D rb;

    [Header("Speed")]
    [Tooltip("Random speed will be chosen in this range (units/second).")]
    [SerializeField] private Vector2 speedRange = new Vector2(2f, 6f);

    [Header("Direction")]
    [Tooltip("If true, direction is picked within a cone; otherwise any 360° direction.")]
    [SerializeField] private bool useCone = false;

    [Tooltip("Cone min angle in degrees.")]
    [SerializeField] private float coneMinDeg = -30f;

    [Tooltip("Cone max angle in degrees.")]
    [SerializeField] private float coneMaxDeg = 30f;

    [Tooltip("The forward for the cone. For 2D, Right is usually convenient.")]
    [SerializeField] private Vector2 coneForward = Vector2.right;

    [Tooltip("If true, the cone is oriented in world space; else relative to this transform.")]
    [SerializeField] private bool worldSpaceCone = true;

    [Header("Combine")]
    [Tooltip("If true, add to any existing velocity instead of overwriting.")]
    [SerializeField] private bool addToExisting = false;

    [Header("Min Speed Safeguard")]
    [Tooltip("If enabled, after applying the random velocity, ensure the result is at least the minimum speed.")]
    [SerializeField] private bool ensureAtLeastMinSpeed = false;

    void Reset()
    {
        rb = GetComponent<Rigidbody2D>();
    }

    private void FixedUpdate()
    {
        if (ensureAtLeastMinSpeed)
        {
            // This uses speedRange.x as given, while OnSpawn sorts the range ends. With
            // addToExisting on, each rerun adds to the slow velocity rather than replacing it.
            if (rb.linearVelocity.magnitude < speedRange.x)
            {
                OnSpawn();
            }
        }
    }

    public void OnSpawn()
    {
        // A missing or destroyed rb is looked up on this object. Without one, the call does
        // nothing.
        if (!rb && !TryGetComponent(out rb)) return;

        // Sorting the ends lets a reversed range such as (6, 2) still give speeds between 2 and 6.
        float min = Mathf.Min(speedRange.x, speedRange.y);
        float max = Mathf.Max(speedRange.x, speedRange.y);
        float speed = Random.Range(min, max);

        Vector2 dir = ChooseDirection();
        Vector2 v = dir * speed;

        Vector2 finalV = addToExisting ? (rb.linearVelocity + v) : v;
        rb.linearVelocity = finalV;
    }

    private Vector2 ChooseDirection()
    {
        if (!useCone)
        {
            // Any direction in 360°
            Vector2 rand = Random.insideUnitCircle;
            // A near-zero sample cannot be normalized, so it falls back to right.
            if (rand.sqrMagnitude < 1e-12f) rand = Vector2.right; // safety
            return rand.normalized;
        }

        float angleDeg = Random.Range(coneMinDeg, coneMaxDeg);
        Vector2 baseDir = coneForward.sqrMagnitude < 1e-12f ? Vector2.right : coneForward.normalized;

        float rad = angleDeg * Mathf.Deg2Rad;
        // This is the standard 2D rotation of baseDir by the angle: with forward (1,0) and 90°,
        // the result is (0,1).
        Vector2 rotated = new Vector2(
            baseDir.x * Mathf.Cos(rad) - baseDir.y * Mathf.Sin(rad),
            baseDir.x * Mathf.Sin(rad) + baseDir.y * Mathf.Cos(rad)
        );

        if (!worldSpaceCone)
        {
            // Rotate forward by this transform's rotation
            rotated = (Vector2)(transform.rotation * rotated);
        }

        return rotated.normalized;
    }

}
