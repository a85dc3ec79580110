/*
 * Manages one pooled paddle for a weapon item. Initializing subscribes a handler to the static
 * weapon-fire event. Destroying unsubscribes it and returns the paddle to the pool, or only
 * deactivates it when no pool is available. A trigger spawns the paddle if none is active. A fire
 * press during the bouncing state, with the item off cooldown, smacks the paddle (optionally
 * spawning it first) and puts the item on cooldown. The description takes the bonk increase from
 * the first PaddleModifier in the modifier list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Localization;

[Serializable]
public class Weapon_Paddle_Effect : ItemEffect {
    [Header("Spawn")]
    public PooledObjectData paddlePooledObject;
    public Vector3 spawnPos = Vector3.zero;

    [SerializeReference]
    public List<SpawnedObjectModifier> paddleModifiers;

    [Header("Behavior")]
    [Tooltip("If true, a fire press will spawn a paddle when missing.")]
    public bool spawnIfMissingOnPress = false;

    readonly LocalizedString _templateLoc =
        new LocalizedString("Effects", "weaponPaddle.template");
    
    /// <summary>
    /// Shared by trigger, fire handler and destroy; null or an inactive object both count as no
    /// paddle.
    /// </summary>
    Paddle _paddle;

    public override void InitializeItemEffect() {
        base.InitializeItemEffect();
        // The event is static, so the matching removal in DestroyItemEffect is what stops a
        // removed item from still reacting to fire presses.
        PlayerInputManager.weaponFireDownAction += OnWeaponFireDown;
    }

    public override void DestroyItemEffect() {
        base.DestroyItemEffect();
        PlayerInputManager.weaponFireDownAction -= OnWeaponFireDown;

        if(_paddle != null && _paddle.gameObject != null) {
            // When the singleton, its pool or the pooled data is missing, the paddle is only
            // deactivated instead.
            var pool = (GameSingleton.Instance != null) ? GameSingleton.Instance.objectPoolManager : null;
            if(pool != null && paddlePooledObject != null) {
                pool.ReturnToPool(paddlePooledObject, _paddle.gameObject);
            } else {
                _paddle.gameObject.SetActive(false);
            }
        }

        // Cleared so the next trigger spawns a fresh paddle.
        _paddle = null;
    }

    public override void TriggerItemEffect(TriggerContext tc) {
        if(_paddle == null || !_paddle.gameObject.activeInHierarchy) {
            SpawnPaddle();
        }
    }
    
    public override string GetDescription() {
        // With no PaddleModifier in the list the text shows 1.
        double add = 1;
        var paddleModifier = paddleModifiers?
            .OfType<PaddleModifier>()
            .FirstOrDefault();

        if(paddleModifier != null) {
            add = paddleModifier.bonkValueAdd;
        }
        
        // Whole values print without decimals, others with up to two: 2.0 gives "2", 1.25 gives
        // "1.25", 1.333 gives "1.33".
        string mult = Math.Abs(add - Math.Round(add)) < 1e-9
            ? ((int)Math.Round(add)).ToString()
            : add.ToString("0.##");
        
        string fire = LanguageManager.LocalizedOrFallback(
            LanguageManager.tapWeaponFire,
            "Tap Weapon Fire"
        );
        
        string balls = LanguageManager.LocalizedOrFallback(
            LanguageManager.ballPlural,
            "balls"
        );
        
        string bonk = LanguageManager.LocalizedOrFallback(
            LanguageManager.bonkNounSingular,
            "bonk"
        );
        
        var power = LanguageManager.LocalizedOrFallback(
            LanguageManager.weaponPowerIcon,
            "WP"
        );
        
        if(!_templateLoc.IsEmpty) {
            return _templateLoc.GetLocalizedString(new {
                fire,
                balls,
                bonk,
                power,
                mult
            });
        }

       return ($"Spawns a permanent paddle.\n" 
                      + $"{fire}: Smack {balls} upward, increasing their {bonk} power by {mult}x{power}.");
    }
    
    void OnWeaponFireDown() {
        var sm = (GameSingleton.Instance != null) ? GameSingleton.Instance.gameStateMachine : null;
        // Presses outside the bouncing state do nothing and use no cooldown.
        if(sm == null || !(sm.currentState is GameStateMachine.BouncingState))
            return;

        if(owningItem.cooldownCounter > 0) 
            return;
        
        if(_paddle == null || !_paddle.gameObject.activeInHierarchy) {
            // With no paddle and spawning on press turned off, the handler returns before
            // PutOnCooldown, so the press costs nothing.
            if(!spawnIfMissingOnPress)
                return;

            SpawnPaddle();
        }

        // If spawning failed, _paddle may still be null here; nothing is smacked, but the cooldown
        // below still starts.
        if(_paddle != null) {
            _paddle.Smack();
        }
        
        owningItem.PutOnCooldown();
    }

    void SpawnPaddle() {
        if(paddlePooledObject == null) {
            Debug.LogWarning("[Weapon_Paddle_Effect] Missing paddlePooledObject.");
            return;
        }

        var go = paddlePooledObject.Spawn(spawnPos, Quaternion.identity);

        if(go == null) {
            Debug.LogWarning("[Weapon_Paddle_Effect] Pool returned null paddle.");
            return;
        }
        
        // Without a Paddle component, _paddle stays null although the object was spawned, and the
        // modifiers below still run on it.
        _paddle = go.GetComponent<Paddle>();
        if(_paddle == null) {
            Debug.LogError("[Weapon_Paddle_Effect] Spawned object has no Paddle component.");
        }

        // Null entries in the list are skipped; each modifier gets the spawned object.
        foreach(var m in paddleModifiers) {
            m?.ApplyModifier(go);
        }
    }
}
