/*
 * Spawns one pooled shadow at the mirror image of each active ball across world x = 0, applies the
 * configured modifiers and bonk power to it, then runs a coroutine on the game state machine that
 * keeps each shadow mirrored to its ball every frame. The wave ends when its lifetime runs out or
 * no pairs remain. _waveRoutine is non-null while a wave runs, and _activeShadows lists the
 * shadows to return to the pool on wave end, on a cancelling retrigger, or when the effect is
 * destroyed.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Mirrors each active ball across the vertical axis at x = 0 using a pooled object.
/// Mirrored objects move in sync with source balls for a limited lifetime.
/// </summary>
public class Weapon_ShadowPuppet_ItemEffect : ItemEffect
{
    [Header("Shadow Bonker")]
    [Tooltip("Pooled object to spawn for each mirrored shadow bonker.")]
    public PooledObjectData shadowBonkerPooledObject;

    [Tooltip("How long the shadows last before being despawned.")]
    public float shadowLifetime = 3f;

    [Tooltip("Power to assign to the spawned Bonker component.")]
    [SmartValueInclude]
    public double bonkerPower = 1.0f;

    [Tooltip("If true, a previous active wave is cancelled when this item triggers again.")]
    public bool cancelPreviousWaveOnRetrigger = true;

    [SerializeReference]
    [SmartValueInclude]
    public List<SpawnedObjectModifier> spawnedObjectModifiers;

    /// <summary>
    /// Handle of the running wave coroutine, which is hosted by the game state machine; the routine
    /// sets it back to null when it finishes.
    /// </summary>
    private Coroutine _waveRoutine;
    /// <summary>
    /// Shadows spawned by the current wave and, when cancelling is off, by any wave it replaced, so
    /// DespawnAllShadows can return all of them to the pool.
    /// </summary>
    private readonly List<GameObject> _activeShadows = new List<GameObject>();

    public override void TriggerItemEffect(TriggerContext tc)
    {
        if (shadowBonkerPooledObject == null) 
        {
            Debug.LogWarning("[Weapon_ShadowPuppet] shadowBonkerPooledObject not set.");
            return;
        }

        GameStateMachine gsm = GameSingleton.Instance?.gameStateMachine;
        if (gsm == null || gsm.activeBalls == null || gsm.activeBalls.Count == 0)
        {
            return;
        }

        // With cancelling on, the old wave is stopped and its shadows are returned before new ones
        // spawn, so only one set of shadows exists at a time.
        if (cancelPreviousWaveOnRetrigger && _waveRoutine != null)
        {
            gsm.StopCoroutine(_waveRoutine);
            DespawnAllShadows();
            _waveRoutine = null;
        }

        float axisX = 0f;

        // Shadows of a wave that is still running stay listed so they are despawned with this one.
        if (_waveRoutine == null)
        {
            _activeShadows.Clear();
        }
        // Balls are paired by Transform so the routine can follow them as they move; null balls
        // and failed spawns add no pair.
        List<(Transform source, Transform shadow)> pairs = new List<(Transform source, Transform shadow)>(gsm.activeBalls.Count);

        foreach (Ball ball in gsm.activeBalls)
        {
            if (ball == null)
            {
                continue;
            }

            Vector3 mirroredPos = MirrorX(ball.transform.position, axisX);
            GameObject shadow = shadowBonkerPooledObject.Spawn(mirroredPos, Quaternion.identity);
            if (shadow == null)
            {
                continue;
            }

            foreach (SpawnedObjectModifier spawnedObjectModifier in spawnedObjectModifiers)
            {
                spawnedObjectModifier?.ApplyModifier(shadow);
            }

            _activeShadows.Add(shadow);

            Bonker bonker = shadow.GetComponent<Bonker>();
            if (bonker != null)
            {
                bonker.SetBonkValue(bonkerPower);
            }

            pairs.Add((ball.transform, shadow.transform));
        }

        // When cancelling is off, the old routine is stopped here; its shadows stop following
        // their balls but stay listed and are despawned when the new wave ends.
        if (_waveRoutine != null)
        {
            gsm.StopCoroutine(_waveRoutine);
        }
        _waveRoutine = gsm.StartCoroutine(ShadowWaveRoutine(pairs, axisX, shadowLifetime));
    }

    public override void InitializeItemEffect()
    {
        base.InitializeItemEffect();

        foreach(SpawnedObjectModifier spawnedObjectModifier in spawnedObjectModifiers)
        {
            spawnedObjectModifier?.InitializeModifier(owningItem, this);
        }
    }

    public override void DestroyItemEffect()
    {
        base.DestroyItemEffect();
        if (_waveRoutine != null)
        {
            if (GameSingleton.Instance != null)
            {
                GameSingleton.Instance.gameStateMachine.StopCoroutine(_waveRoutine);
            }
            _waveRoutine = null;
        }

        DespawnAllShadows();
    }

    static SmartDescription descLoc = new SmartDescription()
    {
        templateLoc = new UnityEngine.Localization.LocalizedString("Effects", "weaponShadowPuppet.desc")
    };
    public override string GetDescription()
    {
        // descLoc is static and shared by every instance, so amount is set from this instance's
        // bonkerPower just before formatting.
        descLoc.amount = (float)bonkerPower;
        return descLoc.GetDescription();
    }
    private IEnumerator ShadowWaveRoutine(List<(Transform source, Transform shadow)> pairs, float axisX, float lifetime)
    {
        float elapsed = 0f;

        // Runs once per frame and adds up Time.deltaTime, so a 3-second lifetime at 60 fps lasts
        // about 180 frames.
        while (elapsed < lifetime)
        {
            // Iterating backwards lets RemoveAt drop a pair without skipping the one after it.
            for (int i = pairs.Count - 1; i >= 0; i--)
            {
                var pair = pairs[i];
                Transform source = pair.source;
                Transform shadow = pair.shadow;

                // A pair is dropped once its ball or shadow is destroyed or the shadow becomes
                // inactive, for example after being returned to the pool.
                if (source == null || shadow == null || !shadow.gameObject.activeInHierarchy)
                {
                    pairs.RemoveAt(i);
                    continue;
                }

                Vector3 sourcePos = source.position;
                shadow.position = MirrorX(sourcePos, axisX);
            }

            // Ends early once every pair is gone, rather than waiting out the full lifetime.
            if (pairs.Count == 0)
            {
                break;
            }

            elapsed += Time.deltaTime;
            yield return null;
        }

        // Reached only on timeout or early exit; a routine stopped from outside never gets here,
        // which is why the callers that stop it despawn the shadows themselves.
        DespawnAllShadows();
        _waveRoutine = null;
    }

    private void DespawnAllShadows()
    {
        // Without a pool manager the list is only cleared, and the shadow objects are left in
        // place.
        ObjectPoolManager pool = Singleton.Instance?.objectPoolManager;
        if (pool == null)
        {
            _activeShadows.Clear();
            return;
        }

        for (int i = 0; i < _activeShadows.Count; i++)
        {
            GameObject shadow = _activeShadows[i];
            if (shadow == null)
            {
                continue;
            }

            pool.ReturnToPoolDeferred(shadowBonkerPooledObject, shadow);
        }

        _activeShadows.Clear();
    }

    private static Vector3 MirrorX(Vector3 source, float axisX)
    {
        // Reflects x about axisX: with axisX = 0, a ball at x = 2.5 gives a shadow at x = -2.5,
        // while y and z stay the same.
        float dx = source.x - axisX;
        return new Vector3(axisX - dx, source.y, source.z);
    }

}
