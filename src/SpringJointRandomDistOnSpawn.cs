/*
 * On spawn, gives the SpringJoint2D a random rest distance from randomDistRange. It either sets
 * the distance at once or eases it up from zero over animDuration using animCurve.
 */
using System.Collections;
using UnityEngine;

[RequireComponent(typeof(SpringJoint2D))]
public class SpringJointRandomDistOnSpawn : MonoBehaviour, ISpawnBehavior
{
    [Header("Distance")]
    public Vector2 randomDistRange = new Vector2(1f, 2f);

    [Header("Animation")]
    public bool animateFromZero = false;
    public float animDuration = 0.3f;
    public AnimationCurve animCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);

    private Coroutine animRoutine;

    public void OnSpawn()
    {
        var sj2d = GetComponent<SpringJoint2D>();
        if (sj2d == null) return;

        float targetDist = Random.Range(randomDistRange.x, randomDistRange.y);

        // Animate from 0 -> random
        if (animateFromZero && animDuration > 0f)
        {
            // A second spawn during an animation stops the old coroutine first, so two coroutines
            // never write the distance at the same time.
            if (animRoutine != null)
                StopCoroutine(animRoutine);

            animRoutine = StartCoroutine(AnimateDistance(sj2d, targetDist));
        }
        else
        {
            sj2d.distance = targetDist;
        }
    }

    private IEnumerator AnimateDistance(SpringJoint2D sj2d, float targetDist)
    {
        sj2d.distance = 0f;

        float t = 0f;
        while (t < animDuration)
        {
            t += Time.deltaTime;
            // Progress is clamped to 0..1 before the curve is applied. LerpUnclamped still lets a
            // curve that overshoots 1 stretch past the target distance.
            float lerp = animCurve.Evaluate(Mathf.Clamp01(t / animDuration));
            sj2d.distance = Mathf.LerpUnclamped(0f, targetDist, lerp);
            yield return null;
        }

        // The exact target is set at the end, so the last frame's step size cannot leave the
        // distance slightly off.
        sj2d.distance = targetDist;
        animRoutine = null;
    }
}
