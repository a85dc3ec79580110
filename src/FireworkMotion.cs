/*
 * Moves a 2D rigidbody upward along a spiral by setting its velocity on every physics step. On
 * enable it draws a rise speed, radius, angular speed and starting phase from the inspector
 * ranges. Each fixed step then advances the phase and pairs a swaying horizontal speed with the
 * constant rise.
 */
using UnityEngine;

[RequireComponent(typeof(Rigidbody2D))]
public class FireworkMotion : MonoBehaviour
{
    [Header("Motion Ranges")]
    [Tooltip("Vertical ascent speed range (units/sec).")]
    public Vector2 verticalSpeedRange = new Vector2(5f, 10f);

    [Tooltip("Spiral radius range (units).")]
    public Vector2 radiusRange = new Vector2(0.5f, 2f);

    [Tooltip("Angular speed range (deg/sec).")]
    public Vector2 angularSpeedRange = new Vector2(180f, 360f);

    [Header("Misc")]
    [Tooltip("If true, gravity is disabled during motion.")]
    public bool disableGravity = true;

    [Tooltip("Rotate sprite to face velocity direction.")]
    public bool faceVelocity = true;

    [Tooltip("Offset if your sprite forward is not +X.")]
    public float spriteOffsetDeg = 0f;

    [Tooltip("Optional seed for consistent random per instance.")]
    public int seedOffset = 0;

    private Rigidbody2D _rb;
    private float _verticalSpeed;
    private float _radius;
    private float _angularSpeed;
    private float _angle;
    private float _startX;

    void Reset()
    {
        _rb = GetComponent<Rigidbody2D>();
    }

    void OnEnable()
    {
        // Reset runs only in the editor, so the body is fetched here if the field is still null.
        _rb = _rb ?? GetComponent<Rigidbody2D>();
        if (disableGravity)
            _rb.gravityScale = 0f;

        // Randomize parameters once at spawn
        Random.Range(0, 100000);

        _verticalSpeed = Random.Range(verticalSpeedRange.x, verticalSpeedRange.y);
        _radius        = Random.Range(radiusRange.x,       radiusRange.y);
        float angDeg   = Random.Range(angularSpeedRange.x, angularSpeedRange.y);
        // Stored in radians because Sin takes radians, so 180 deg/sec becomes about 3.14 rad/sec.
        _angularSpeed  = angDeg * Mathf.Deg2Rad;
        // A random starting phase keeps objects spawned together from swaying in step.
        _angle         = Random.Range(0f, Mathf.PI * 2f);
        _startX        = transform.position.x;
    }

    void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;

        // Advance around the circle
        _angle += _angularSpeed * dt;

        // Circular offset from the start X (in local X), moving up over time
        float localX = Mathf.Cos(_angle) * _radius;

        // Compute tangential + vertical velocity each frame:
        // Tangential velocity for a point on a circle: v_tan = ω * radius * [cos(θ+90°), sin(θ+90°)] = ω*r*[-sinθ, cosθ]
        float vx = -Mathf.Sin(_angle) * _radius * _angularSpeed;
        // Horizontal speed is the rate of change of cos(angle)*radius, so it swings between -r*ω
        // and +r*ω while the rise stays fixed; with r=1 and ω=π it peaks near 3.14 units/sec.
        float vy = _verticalSpeed;

        Vector2 vel = new Vector2(vx, vy);
        _rb.linearVelocity = vel;

        // The threshold skips turning when speed is near zero, where Atan2 gives no useful
        // direction.
        if (faceVelocity && vel.sqrMagnitude > 0.0001f)
        {
            float angleDeg = Mathf.Atan2(vel.y, vel.x) * Mathf.Rad2Deg + spriteOffsetDeg;
            _rb.MoveRotation(angleDeg);
        }
    }
}
