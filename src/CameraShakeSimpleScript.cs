/*
 * Shakes this object's local position. If an Animation component is attached, its clip is played.
 * Otherwise a coroutine jitters the position with shrinking random offsets and then puts it back.
 * The isRunning flag stops a second coroutine shake from starting while one is in progress.
 */
using System.Collections;
using UnityEngine;

public class CameraShakeSimpleScript : MonoBehaviour {

    bool isRunning = false;

    Animation anim;

    void Start()
    {
        anim = GetComponent<Animation>();
     
    }

    void OnDisable()
    {
        // Deactivating the object stops the shake coroutine before it clears the flag.
        if (!gameObject.activeInHierarchy)
            isRunning = false;
    }
    
    public void ShakeCamera()
    {
        if (anim != null)
        {
            anim.Play(anim.clip.name);
        }
        else
        {
            // Fallback shake when no Animation component is attached: amplitude 0.25 and duration
            // 0.1.
            ShakeCaller(0.25f, 0.1f);
        }
        
    }
    public void ShakeCaller(float amount, float duration)
    {
        if (!isRunning)
        {
            StartCoroutine(Shake(amount, duration));
        }
    }
    IEnumerator Shake (float amount, float duration)
    {
        isRunning = true;
 
        Vector3 originalPos = transform.localPosition;
 
        int counter = 0;
        // The loop subtracts Time.deltaTime from duration but waits 0.1s per step. At 60 fps a
        // duration of 0.1 takes 6 steps to drop to 0.01, so the shake lasts about 0.6s.
        while (duration > 0.01f)
        {
            counter++;
            // The offset bound shrinks with each step: with amount 0.25, step 1 allows ±0.25 and
            // step 2 allows ±0.125.
            float x = Random.Range(-1f, 1f) * (amount/counter );
            float y = Random.Range(-1f, 1f) * (amount / counter);
 
            // Each step moves only halfway toward the jittered target, which smooths the motion.
            transform.localPosition = Vector3.Lerp(transform.localPosition, new Vector3(originalPos.x + x, originalPos.y + y, originalPos.z), 0.5f);
            duration -= Time.deltaTime;
 
            yield return new WaitForSeconds(0.1f);
        }
 
        transform.localPosition = originalPos;
        isRunning = false;
    }
}
