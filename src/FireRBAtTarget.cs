/*
 * Update runs the countdown only while the game is unpaused and in the bounce state, and each
 * expiry fires one shot. Fire picks its target from the game state machine's active cabbages, sets
 * the bonk value on the spawned object's Bonkers and sets its velocity along the aim direction.
 */
using UnityEngine;

/// <summary>
/// During the bounce state, fires a projectile (a pooled Rigidbody2D, usually with a Bonker) from this object at a
/// random active cabbage every fireInterval seconds, at projectileSpeed. The projectile's bonkers bonk for bonkPower.
/// </summary>
public class FireRBAtTarget : MonoBehaviour
{
    public PooledObjectData projectile;
    public float fireInterval = 1f;
    public float projectileSpeed = 10f;
    public double bonkPower = 1d;
    public bool rotateToVelocity = true;
    public SFXInfo fireSFX;
    public MoreMountains.Feedbacks.MMF_Player fireFeel;

    private float timer;

    void OnEnable()
    {
        // The first shot comes one full interval after enabling.
        timer = fireInterval;
    }

    void Update()
    {
        if (PauseManager.IsPaused() || !GameStateMachine.IsInBounceState()) return;
        timer -= Time.deltaTime;
        if (timer > 0f) return;
        // Adding keeps the overshoot: with interval 1 and timer at -0.02, the next wait is 0.98.
        // The 0.01 floor keeps a zero or negative interval from leaving the timer expired.
        timer += Mathf.Max(0.01f, fireInterval);
        Fire();
    }

    public void SetFireInterval(float seconds)
    {
        fireInterval = seconds;
        // Shortening caps the pending wait: 0.8s left and SetFireInterval(0.3) leaves 0.3s.
        // Lengthening keeps the current wait.
        timer = Mathf.Min(timer, seconds);
    }

    void Fire()
    {
        if (projectile == null || GameSingleton.Instance == null || GameSingleton.Instance.gameStateMachine == null) return;
        Cabbage target = GameSingleton.Instance.gameStateMachine.GetRandomActiveCabbage();
        if (target == null) return;

        Vector2 from = transform.position;
        Vector2 dir = (Vector2)target.transform.position - from;
        // A target within 0.001 units gives no usable direction, so the shot goes straight down.
        dir = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector2.down;
        GameObject go = projectile.Spawn(from, rotateToVelocity ? Helpers.Vector2ToRotation(dir) : Quaternion.identity);
        if (go == null) return;

        // The true argument includes inactive children, so they also get the bonk value.
        foreach (Bonker bonker in go.GetComponentsInChildren<Bonker>(true))
        {
            bonker.SetBonkValue(bonkPower);
        }
        Rigidbody2D body = go.GetComponent<Rigidbody2D>();
        if (body != null) body.linearVelocity = dir * projectileSpeed;

        if (fireSFX != null) fireSFX.Play(from);
        if (fireFeel != null) fireFeel.PlayFeedbacks();
    }
}
