/*
 * On spawn, switches off this object's Collider2D and re-enables it after enableTime seconds;
 * objects without one are untouched.
 */
using UnityEngine;
using System.Collections;

public class DisableColliderOnSpawn : MonoBehaviour, ISpawnBehavior
{
    public float enableTime=0.1f;

    private Collider2D col;

    public void OnSpawn()
    {
        col=GetComponent<Collider2D>();

        if (col != null)
        {
            col.enabled = false;
            // Cancels a re-enable still pending from an earlier spawn, so only the newest delay
            // counts.
            StopAllCoroutines();
            StartCoroutine(ReEnableRoutine());
        }
    }

    IEnumerator ReEnableRoutine()
    {
        yield return new WaitForSeconds(enableTime);
        col.enabled = true;
    }
}
