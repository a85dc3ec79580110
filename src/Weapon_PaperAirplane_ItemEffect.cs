using UnityEngine;
using System.Collections.Generic;

[System.Serializable]
public class Weapon_PaperAirplane_ItemEffect : ItemEffect
{
    [Header("Prefab")]
    public PooledObjectData airplanePrefab;
    [SerializeReference]
    public List<SpawnedObjectModifier> modifiers;
    public SmartDescription smartDesc;
    [Header("Tuning")]
    public float launchVelocity = 10f;
    public float glideDuration = 2.25f;

    public override void TriggerItemEffect(TriggerContext tc)
    {
        if (GameSingleton.Instance == null || airplanePrefab == null) return;
        GameStateMachine gsm = GameSingleton.Instance.gameStateMachine;
        if (gsm == null)
        {
            return;
        }

        System.Collections.Generic.List<Ball> activeBalls = gsm.activeBalls;
        if (activeBalls == null || activeBalls.Count == 0) return;

        // This is read once, so every plane launched by this trigger heads for the same point.
        Vector2 targetMousePos = Singleton.Instance.playerInputManager.mousePosWorldSpace;

        for (int i = 0; i < activeBalls.Count; i++)
        {
            Ball ball = activeBalls[i];
            // Balls disabled in the hierarchy get no plane.
            if (ball == null || !ball.gameObject.activeInHierarchy) continue;

            // If this ball already has an airplane, immediately relaunch it to the current aim target.
            // The existing instance is reused instead of spawning a new one.
            if (PaperAirplane.TryGetCarryingPlane(ball, out PaperAirplane existingPlane) && existingPlane != null)
            {
                // Launch the existing plane and update its glide duration from the item effect.
                existingPlane.Launch(targetMousePos, launchVelocity);
                // For a reused plane the glide time is written after Launch, while a new plane
                // gets it before AssignBall and Launch.
                existingPlane.glideDuration = glideDuration;
                continue;
            }

            // No existing plane: spawn a new one at ball position.
            GameObject go = airplanePrefab.Spawn((Vector2)ball.transform.position, Quaternion.identity);
            if (go == null) continue;

            PaperAirplane plane = go.GetComponent<PaperAirplane>();
            if (plane == null)
            {
                Debug.LogWarning("Weapon_PaperAirplane_ItemEffect: spawned prefab has no PaperAirplane component.");
                continue;
            }

            // An existing reference on the pooled instance is kept; it is only filled when unset.
            if (plane.pooledObjectRef == null) plane.pooledObjectRef = airplanePrefab;

            // Apply item-configured glide time.
            plane.glideDuration = glideDuration;

            // Immediately stick to ball, then launch from ball position.
            plane.AssignBall(ball);
            plane.Launch(targetMousePos, launchVelocity);

            // Modifiers reach only newly spawned planes, because a relaunched plane continues
            // before this loop.
            foreach(SpawnedObjectModifier so in modifiers)
            {
                so?.ApplyModifier(go);
            }
        }
    }

    public override string GetDescription() => smartDesc.GetDescription();
}
