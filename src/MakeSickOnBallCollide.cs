/*
 * When a Ball enters the trigger, this makes the player sick, plays effects, and deactivates
 * itself, so it fires once.
 */
using UnityEngine;

public class MakeSickOnBallCollide : MonoBehaviour
{
    public PooledObjectData collideVFX;
    public SFXInfo collideSFX;
    void OnTriggerEnter2D(Collider2D other)
    {
        Ball b=other.gameObject.GetComponent<Ball>();
        if(b==null)return;

        Singleton.Instance.survivalManager.MakeSick();
        collideVFX.Spawn(transform.position,default(Quaternion));
        collideSFX.Play();
        this.gameObject.SetActive(false);
    }
}
