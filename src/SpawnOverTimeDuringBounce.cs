using UnityEngine;

/// <summary>
/// While the bounce state runs (and the game is not paused), spawns objectToSpawn at this object's position every
/// few seconds, each wait picked at random in secondsPerSpawnRange. The first spawn comes one wait after the
/// bounce starts; nothing spawns while disabled with SetEnabled(false).
/// </summary>
public class SpawnOverTimeDuringBounce : MonoBehaviour
{
    public bool spawnEnabled = true;
    public PooledObjectData objectToSpawn;
    [Tooltip("Seconds between spawns, picked at random between x and y.")]
    public Vector2 secondsPerSpawnRange = new Vector2(1f, 2f);
    public Vector2 spawnOffset;
    public SFXInfo spawnSFX;

    private float timer;
    private bool wasBouncing;

    void OnEnable()
    {
        wasBouncing = false;
        timer = NextWait();
    }

    void Update()
    {
        if (PauseManager.IsPaused()) return;
        bool bouncing = GameStateMachine.IsInBounceState();
        if (bouncing && !wasBouncing) timer = NextWait();
        wasBouncing = bouncing;
        if (!spawnEnabled || !bouncing) return;

        timer -= Time.deltaTime;
        if (timer > 0f) return;
        timer += NextWait();
        if (objectToSpawn == null) return;
        Vector2 pos = (Vector2)transform.position + spawnOffset;
        objectToSpawn.Spawn(pos, default(Quaternion));
        if (spawnSFX != null) spawnSFX.Play(pos);
    }

    float NextWait()
    {
        // At least a frame's worth, so a zero range can't spawn without end in one Update.
        return Mathf.Max(0.01f, Random.Range(Mathf.Min(secondsPerSpawnRange.x, secondsPerSpawnRange.y),
                                             Mathf.Max(secondsPerSpawnRange.x, secondsPerSpawnRange.y)));
    }

    public void SetEnabled(bool on)
    {
        spawnEnabled = on;
    }

    public void SetSecondsPerSpawn(Vector2 range)
    {
        secondsPerSpawnRange = range;
        timer = Mathf.Min(timer, NextWait());
    }
}
