/*
 * Plays an effect burst numberTimes times, waiting delayBetweenTimes after each burst and endDelay
 * at the end. Each burst spawns the pooled VFX at a random point inside the X and Y ranges, plays
 * the sound, and shakes the screen when the intensity exceeds 0.01.
 */
using UnityEngine;
using System.Collections;

public class FXDialogueTask : DialogueTask
{
    public int numberTimes = 1;
    public float delayBetweenTimes = .1f;
    public float endDelay = .5f;

    public Vector2 vfxXRange = Vector2.zero;
    public Vector2 vfxYRange = Vector2.zero;

    public PooledObjectData vfx;
    public SFXInfo sfx;

    public float screenShakeIntensity;

    public override IEnumerator RunTask(DialogueContext dc)
    {
        for (int i = 0; i < numberTimes; i++)
        {
            PlayFXOnce();
            yield return new WaitForSeconds(delayBetweenTimes);
        }
        yield return new WaitForSeconds(endDelay);
    }

    void PlayFXOnce()
    {
        //add randomness to positions
        
    if(vfx != null)
        {
            // Each range's x is the minimum and y the maximum, so the default zero ranges spawn
            // every effect at the origin.
            float xPos = Random.Range(vfxXRange.x,vfxXRange.y);
            float yPos = Random.Range(vfxYRange.x, vfxYRange.y);
            vfx.Spawn(new Vector2(xPos,yPos));
        }

        //sfx
        sfx.Play();

        if (screenShakeIntensity > .01f)
        {
            Singleton.Instance.screenShaker.ShakeScreen(screenShakeIntensity);
        }

    }
}
