/*
 * Collision and trigger contacts both go through one handler, which adds bonkValueAdd to a Ball
 * found on the touching collider and then plays the optional feel, sound and a yellow floater at
 * the ball.
 */
using UnityEngine;

/// <summary>
/// A ball that touches it (collision or trigger) gains bonkValueAdd bonk value for the rest of its flight.
/// </summary>
public class IncreaseBallBonkValueOnCollide : MonoBehaviour
{
    public double bonkValueAdd = 1d;
    public MoreMountains.Feedbacks.MMF_Player increaseFeel;
    public SFXInfo increaseSFX;

    void OnCollisionEnter2D(Collision2D collision)
    {
        IncreaseBonkValue(collision.collider);
    }

    void OnTriggerEnter2D(Collider2D other)
    {
        IncreaseBonkValue(other);
    }

    void IncreaseBonkValue(Collider2D other)
    {
        if (other == null) return;
        // Only the collider's own object is searched, so a Ball on a parent object is not found.
        Ball ball = other.GetComponent<Ball>();
        if (ball == null) return;

        ball.AddBonkValue(bonkValueAdd);
        if (increaseFeel != null) increaseFeel.PlayFeedbacks();
        if (increaseSFX != null) increaseSFX.Play(ball.transform.position);
        if (Singleton.Instance != null && Singleton.Instance.floaterManager != null)
        {
            // FormatWithSuffix turns an add of 1500 into "+1.5K".
            Singleton.Instance.floaterManager.SpawnPopFloater("+" + Helpers.FormatWithSuffix(bonkValueAdd), ball.transform.position, Color.yellow, 1f);
        }
    }
}
