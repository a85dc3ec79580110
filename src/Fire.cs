using UnityEngine;

/// <summary>
/// Fire stacks burning on a bonkable object. While the bounce state runs, the fire bonks the object for
/// bonkPowerPerBurn every secondsPerBurn and burns one stack away; with no stacks left it goes out. Stacks are
/// added with SetBonkableOnFire, which lights the object first if it isn't burning. A pooled object that leaves
/// play is put out.
/// </summary>
public class Fire : MonoBehaviour
{
    public int stacks;
    public float secondsPerBurn = 0.5f;
    public double bonkPowerPerBurn = 1d;
    public PooledObjectData burnVFX;

    private float timer;

    /// <summary>
    /// Adds stacks of fire to the bonkable's object.
    /// </summary>
    public static void SetBonkableOnFire(IBonkable bonkable, int stacksToAdd)
    {
        if (bonkable == null || stacksToAdd <= 0) return;
        GameObject go = bonkable.GetGameObject();
        if (go == null || !go.activeInHierarchy) return;
        Fire fire = go.GetComponent<Fire>();
        if (fire == null) fire = go.AddComponent<Fire>();
        if (fire.stacks <= 0) fire.timer = fire.secondsPerBurn;
        fire.stacks += stacksToAdd;
        fire.enabled = true;
    }

    void OnDisable()
    {
        stacks = 0;
    }

    void Update()
    {
        if (stacks <= 0 || PauseManager.IsPaused() || !GameStateMachine.IsInBounceState()) return;
        timer -= Time.deltaTime;
        if (timer > 0f) return;
        timer += Mathf.Max(0.01f, secondsPerBurn);
        Burn();
    }

    void Burn()
    {
        stacks--;
        BonkParams.BonkEach(GetComponents<IBonkable>(), null, false, bonkPowerPerBurn, transform.position, Vector2.up);
        if (burnVFX != null) burnVFX.Spawn(transform.position, default(Quaternion));
    }
}
