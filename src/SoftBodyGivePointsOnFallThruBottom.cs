/*
 * Awards points once when a soft body's center of mass drops below y = -5. It then plays a sound,
 * an optional floater and an optional effect, and deactivates the object. hasGivenPoints gates the
 * check. OnSpawn sets the flag to true, and a coroutine clears it after 0.3 s, so scanning resumes
 * only after that delay.
 */
using FMODUnity;
using UnityEngine;
using System.Collections;

public class SoftBodyGivePointsOnFallThruBottom : MonoBehaviour, ISpawnBehavior
{
    public SoftBodyMaker softBody;
    private bool hasGivenPoints;
    public double pointsToGive = 10;

    public bool spawnFloater = true;
    public float floaterScale = 2;
    public Color floaterColor = Color.white;

    public SFXInfo sfx;
    public PooledObjectData vfx;

    public void OnSpawn()
    {
        hasGivenPoints = true;
        // Stopping earlier routines keeps an older one from clearing the flag early after a
        // repeated spawn.
        StopAllCoroutines();  
        StartCoroutine(ActivateRoutine());
    }

    private void Update()
    {    
        if (hasGivenPoints)
            return;

        // If GameSingleton is absent, nothing is awarded and the check repeats every frame.
        if (softBody.centerOfMassPosition.y < -5f && GameSingleton.Instance != null)
        {
            GameSingleton.Instance.gameStateMachine.BankPoints(pointsToGive);
            hasGivenPoints = true;
            
            sfx.Play(default(Vector3));

            if(spawnFloater)
                Singleton.Instance.floaterManager.SpawnPopFloater($"{pointsToGive:F0}", softBody.centerOfMassPosition,  floaterColor, floaterScale);

            if(vfx != null)
                vfx.Spawn(softBody.centerOfMassPosition, default(Quaternion));
            
            // The flag stays set after this, so no second award happens until OnSpawn re-arms it.
            gameObject.SetActive(false);
        }
    }

    private IEnumerator ActivateRoutine()
    {
        // declare inactive first
        hasGivenPoints = true;
        // wait for your corpse to settle / clear trigger
        yield return new WaitForSeconds(0.3f);
        // now re-activate the scan
        hasGivenPoints = false;
    }
}
