/*
 * When a Cabbage is touched, this raises its multiplier, plays the optional effect and sound, and
 * counts the touch toward retiring itself. Collisions and triggers both feed one shared handler.
 */
using UnityEngine;

/// <summary>
/// Adds baseBonkMultAdd to the bonk multiplier of every cabbage it touches (collision or trigger), while
/// addBonkMultEnabled is on. After bouncesBeforeDestroy cabbage touches (when above 0) the object is killed.
/// </summary>
public class AddBonkMultOnCollide : MonoBehaviour
{
    public bool addBonkMultEnabled = true;
    [Tooltip("Added to the bonk multiplier of each cabbage touched.")]
    public float baseBonkMultAdd = 1f;
    [Tooltip("Killed after this many cabbage touches; 0 or less never.")]
    public int bouncesBeforeDestroy = -1;
    public PooledObjectData addVFX;
    public SFXInfo addSFX;

    private int bounceCount;

    void OnEnable()
    {
        // The touch count restarts on every enable, so a re-enabled object gets its full allowance
        // of touches again.
        bounceCount = 0;
    }

    void OnCollisionEnter2D(Collision2D collision)
    {
        AddBonkMult(collision.collider);
    }

    void OnTriggerEnter2D(Collider2D other)
    {
        AddBonkMult(other);
    }

    void AddBonkMult(Collider2D other)
    {
        // Unity still sends collision messages to a disabled component, so this check stops it
        // from adding a bonus while off.
        if (!addBonkMultEnabled || !isActiveAndEnabled || other == null) return;
        Cabbage cabbage = other.GetComponent<Cabbage>();
        if (cabbage == null) return;

        cabbage.AddBonkMultiplier(baseBonkMultAdd);
        if (addVFX != null) addVFX.Spawn(cabbage.transform.position, default(Quaternion));
        if (addSFX != null) addSFX.Play(cabbage.transform.position);

        // Only cabbage touches count. With bouncesBeforeDestroy 3, the third cabbage touched ends
        // it.
        bounceCount++;
        if (bouncesBeforeDestroy > 0 && bounceCount >= bouncesBeforeDestroy)
        {
            // A SpawnedGameObject above or on this object handles the removal. Without one, the
            // object is simply deactivated.
            SpawnedGameObject spawned = GetComponentInParent<SpawnedGameObject>();
            if (spawned != null) spawned.Kill();
            else gameObject.SetActive(false);
        }
    }
}
