using UnityEngine;

/// <summary>
/// When a ball enters its trigger, every active cabbage's bonk multiplier is multiplied by
/// scoreMultiplier. killOtherOnCollide then kills the ball, killThisOnCollide kills this object.
/// </summary>
public class MultiplyAllCabbagesOnTrigger : MonoBehaviour
{
    public double scoreMultiplier = 2d;
    public bool killOtherOnCollide = true;
    public bool killThisOnCollide = true;
    public PooledObjectData multiplyVFX;
    public SFXInfo multiplySFX;

    void OnTriggerEnter2D(Collider2D other)
    {
        if (!isActiveAndEnabled || other == null) return;
        Ball ball = other.GetComponent<Ball>();
        if (ball == null) return;
        if (GameSingleton.Instance == null || GameSingleton.Instance.gameStateMachine == null) return;

        GameStateMachine gsm = GameSingleton.Instance.gameStateMachine;
        gsm.UpdateActiveCabbages();
        foreach (Cabbage cabbage in gsm.activeCabbages.ToArray())
        {
            // Adding the difference keeps the cabbage's own text update: x2 on 1.5 adds 1.5.
            cabbage.AddBonkMultiplier(cabbage.bonkMultiplier * (scoreMultiplier - 1d));
            if (multiplyVFX != null) multiplyVFX.Spawn(cabbage.transform.position, default(Quaternion));
        }
        if (multiplySFX != null) multiplySFX.Play(transform.position);

        if (killOtherOnCollide) ball.KillBall();
        if (killThisOnCollide)
        {
            SpawnedGameObject self = GetComponentInParent<SpawnedGameObject>();
            if (self != null) self.Kill();
            else gameObject.SetActive(false);
        }
    }
}
