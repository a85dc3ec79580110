/*
 * Smack always plays the unconditional feedback first. It then gathers every collider that
 * overlaps smackTrigger and reduces them to distinct, active balls. Each of those balls gets a new
 * upward velocity and extra bonk value scaled by the player's weapon power, plus its own VFX
 * spawn. If at least one ball was found, the hit sound, the hit feel and a screen shake play once.
 */
using System.Collections.Generic;
using MoreMountains.Feedbacks;
using UnityEngine;

public class Paddle : MonoBehaviour
{
    [Header("Smack Detection")]
    public Collider2D smackTrigger;

    [Header("Velocity Settings")]
    public Vector2 yVelocityRange = new Vector2(8f, 10f);
    [Tooltip("Small random X added to current velocity to avoid infinite straight bounces")]
    public Vector2 xVelocityAdd = new Vector2(-0.1f, 0.1f);

    public double ballBonkValueAdd = 1;

    [Header("FX")]
    [Tooltip("Plays every time Smack() is called")]
    public SFXInfo smackSFXAlways;
    [Tooltip("Plays for each ball that is actually hit")]
    public SFXInfo smackSFXOnHit;

    [Tooltip("Plays every time Smack() is called")]
    public MMF_Player smackFeelAlways;
    public MMF_Player smackFeelHit;

    [Tooltip("Spawns for each ball that is actually hit")]
    public PooledObjectData smackVFXOnHit;

    public void Smack()
    {
        // Always feedback (and any unconditional side effects should be added here)
        if (smackSFXAlways != null)
            smackSFXAlways.Play(Vector3.zero);

        if (smackFeelAlways != null)
            smackFeelAlways.PlayFeedbacks(transform.position);

        // With no trigger assigned, only the always-on feedback plays and no ball is touched.
        if (smackTrigger == null)
            return;

        // Detect overlaps
        List<Collider2D> overlaps = new List<Collider2D>();

        ContactFilter2D filter = new ContactFilter2D();
        // NoFilter keeps overlaps from every layer and depth, so non-ball colliders are discarded
        // in the loop below.
        filter.NoFilter();

        smackTrigger.Overlap(filter, overlaps);

        if (overlaps.Count == 0)
            return;

        bool actuallyHitBall = false;

        // Use a set so multiple child colliders on the same ball don't cause repeats
        HashSet<Ball> hitBalls = new HashSet<Ball>();

        for (int i = 0; i < overlaps.Count; i++)
        {
            Collider2D col = overlaps[i];
            if (col == null)
                continue;

            Ball ball = col.GetComponentInParent<Ball>();
            if (ball == null)
                continue;

            // Skip inactive balls (prevents repeats if not removed from overlaps)
            if (!ball.gameObject.activeInHierarchy)
                continue;

            // Add returns false for a ball that was already handled. For example, a ball whose two
            // child colliders both overlap is pushed only once.
            if (!hitBalls.Add(ball))
                continue;

            // This flag is set before the Rigidbody check, so a ball without a Rigidbody still
            // triggers the hit feedback even though its velocity stays unchanged.
            actuallyHitBall = true;

            Rigidbody2D ballRb = ball.rb;
            if (ballRb == null)
                continue;

            // Smack logic
            float newX = ballRb.linearVelocity.x + Random.Range(xVelocityAdd.x, xVelocityAdd.y);
            // With the default ranges, a ball moving at x = 3 leaves with x between 2.9 and 3.1
            // and y between 8 and 10. Abs keeps y upward even if the range is negative.
            float newY = Random.Range(yVelocityRange.x, yVelocityRange.y);

            ball.SetVelocity(new Vector2(newX, Mathf.Abs(newY)));
            // With the default add of 1 and a multiplier of 1.5, the ball gains 1.5 bonk value.
            ball.AddBonkValue(ballBonkValueAdd * Singleton.Instance.playerStats.GetWeaponPowerMult());

            // Spawn FX per ball
            if (smackVFXOnHit != null)
                smackVFXOnHit.Spawn(ball.transform.position, Quaternion.identity);
        }

        // Play hit feedback once (or per ball if you prefer)
        if (actuallyHitBall)
        {
            if (smackSFXOnHit != null)
                smackSFXOnHit.Play(transform.position);

            if (smackFeelHit != null)
                smackFeelHit.PlayFeedbacks();

            // The shake plays once per Smack, however many balls were hit.
            Singleton.Instance.screenShaker.ShakeScreen(1f);
        }
    }
}
