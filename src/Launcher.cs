using UnityEngine;

/// <summary>
/// Fires balls. It aims from its launch point toward a target (the pointer), no further than maxAimAngleFromDown
/// from straight down, and sends a ball from its pool off along that line at launchSpeed.
/// </summary>
public class Launcher : MonoBehaviour
{
    public PooledObjectData ballPrefab;
    [Tooltip("Where balls leave; this object when empty.")]
    public Transform launchPoint;
    [Tooltip("Turned to show the aim; optional.")]
    public Transform aimPivot;
    public float launchSpeed = 10f;
    public float maxAimAngleFromDown = 85f;

    private float defaultLaunchSpeed;

    void Awake()
    {
        defaultLaunchSpeed = launchSpeed;
    }

    /// <summary>
    /// A speed of 0 or less goes back to the launcher's own speed.
    /// </summary>
    public void SetLaunchSpeed(float speed)
    {
        launchSpeed = speed > 0f ? speed : defaultLaunchSpeed;
    }

    Vector2 LaunchPosition => launchPoint != null ? (Vector2)launchPoint.position : (Vector2)transform.position;

    /// <summary>
    /// Unit direction from the launch point toward target, turned back within the allowed cone.
    /// </summary>
    Vector2 GetAimDirection(Vector2 target)
    {
        Vector2 toTarget = target - LaunchPosition;
        float angle = toTarget.sqrMagnitude > 0f ? Vector2.SignedAngle(Vector2.down, toTarget) : 0f;
        angle = Mathf.Clamp(angle, -maxAimAngleFromDown, maxAimAngleFromDown);
        return Helpers.AngleDegToVector2(angle - 90f);
    }

    public void AimAt(Vector2 target)
    {
        if (aimPivot == null) return;
        Vector2 dir = GetAimDirection(target);
        aimPivot.rotation = Quaternion.Euler(0f, 0f, Vector2.SignedAngle(Vector2.down, dir));
    }

    /// <summary>
    /// Spawns a ball at the launch point and sends it toward target; null when no ball could be spawned.
    /// </summary>
    public Ball Fire(Vector2 target)
    {
        if (ballPrefab == null) return null;
        Vector2 dir = GetAimDirection(target);
        AimAt(target);
        GameObject go = ballPrefab.Spawn(LaunchPosition, Quaternion.identity);
        Ball ball = go != null ? go.GetComponent<Ball>() : null;
        if (ball == null) return null;
        if (ball.pooledObjectReference == null) ball.pooledObjectReference = ballPrefab;
        ball.Launch(dir * launchSpeed);
        return ball;
    }
}
