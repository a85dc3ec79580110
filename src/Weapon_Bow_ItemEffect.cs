/*
 * On trigger, plays a release sound and reads the cursor's world position once. It then starts one
 * coroutine per active ball on the game state machine. Each coroutine hangs a pooled arrow graphic
 * on the ball and gives its Bonker the bonk value scaled by weapon power. It moves the ball to a
 * walls-only layer and launches it at the captured point for duration seconds of unpaused time.
 * Afterward it spawns impact VFX, returns the arrow to the pool and restores the ball's layer. The
 * description fills a localized template, or an English fallback, with localized words.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Localization;

public class Weapon_Bow_ItemEffect : ItemEffect {
    [Header("Arrow Settings")]
    [Tooltip("Prefab (PooledObjectData) for the arrow graphic. Should just be a sprite with no physics.")]
    public PooledObjectData arrowPrefab;
    [Tooltip("Optional override sprite on the arrow prefab.")]
    public Sprite overrideArrowSprite;
    [Tooltip("Speed to fly the arrows (units/sec).")]
    public float arrowSpeed = 15f;

    [Tooltip("How long before balls revert to normal.")]
    public float duration = 1f;

    public double bonkValue = 1;

    [Header("Audio & VFX")]
    public SFXInfo releaseSFX;
    public PooledObjectData impactVFX;

    readonly LocalizedString _templateLoc =
        new LocalizedString("Effects", "weaponBow.template");
    public override void TriggerItemEffect(TriggerContext tc) {
        releaseSFX?.Play();

        // Read once before the loop, so every ball aims at the same point even if the cursor moves
        // afterward.
        var mousePos = Singleton.Instance.playerInputManager.mousePosWorldSpace;

        foreach(var ball in GameSingleton.Instance.gameStateMachine.activeBalls) {
            // Each ball gets its own coroutine, so balls fly and revert independently of each
            // other.
            GameSingleton.Instance.gameStateMachine.StartCoroutine(ArrowCoroutine(ball, mousePos));
        }
    }
    
    public LocalizedString arrowNameLoc = new LocalizedString("Effects", "arrowProjectiles");
    public LocalizedString adjective;
    
    public override string GetDescription() {
        string fire = LanguageManager.LocalizedOrFallback(
            LanguageManager.tapWeaponFire,
            "Tap Weapon Fire"
        );

        string balls = LanguageManager.LocalizedOrFallback(
            LanguageManager.ballPlural,
            "balls"
        );

        string ballsCap = LanguageManager.CapitalizeFirst(balls);

        string aim = LanguageManager.LocalizedOrFallback(
            LanguageManager.aimPosition,
            "cursor position"
        );

        string plural = LanguageManager.LocalizedOrFallback(
            LanguageManager.GetCabbagePluralForCurrentBiome(),
            "cabbages"
        );

        string arrowsLabel = arrowNameLoc.IsEmpty ? "arrows" : arrowNameLoc.GetLocalizedString();

        // The adjective is optional; when it is empty or only whitespace, both the prefix and its
        // trailing space disappear, so no double space appears before the arrow label.
        string adjTrim = adjective.IsEmpty ? "" : adjective.GetLocalizedString().Trim();
        string adjPrefix = string.IsNullOrEmpty(adjTrim) ? "" : adjTrim + " ";

        var power = LanguageManager.LocalizedOrFallback(
            LanguageManager.weaponPowerIcon,
            "WP"
        );
        
        if(!_templateLoc.IsEmpty) {
            return _templateLoc.GetLocalizedString(new {
                fire,              // {fire}
                ballsCap,          // {ballsCap}
                balls,             // {balls}
                arrow = arrowsLabel, // {arrow}
                aim,               // {aim}
                plural,            // {plural}
                bonkValue,         // {bonkValue} (number)
                power,             // {power}
                adj = adjPrefix    // {adj}
            });
        }
        
        // With the default fallbacks and bonkValue 1 this gives "Tap Weapon Fire: Balls turn into
        // arrows that fly toward the cursor position, piercing cabbages for 1WP"; F0 drops the
        // decimals.
        return $"{fire}: {ballsCap} turn into {adjPrefix}{arrowsLabel} that fly toward the {aim}, piercing {plural} for {bonkValue:F0}{power}";

    }

    // --- Coroutine that handles movement + lifetime ---
    IEnumerator ArrowCoroutine(Ball ball, Vector2 target) {
        // A null ball ends the coroutine before any arrow is spawned or any layer is changed.
        if(ball == null)
            yield break;

        var arrowGO = arrowPrefab.Spawn(ball.transform.position, Quaternion.identity);

        if(overrideArrowSprite != null) {
            var sr = arrowGO.GetComponentInChildren<SpriteRenderer>();
            if(sr != null)
                sr.sprite = overrideArrowSprite;
        }

        // Parenting keeps the arrow with the ball while it flies.
        arrowGO.transform.SetParent(ball.GetNoRotationTransform());
        
        //get the bonker and assign the bonk value
        arrowGO.GetComponent<Bonker>().bonkValue = (float)(bonkValue * Singleton.Instance.playerStats.GetWeaponPowerMult());
        
        //Move ball to weapon fire layer
        ball.gameObject.layer = LayerMask.NameToLayer("BallWallsOnly");

        // Aim runs from the ball's position at this moment to the shared target; for a ball
        // sitting on the target, normalized gives a zero vector, so it launches with no speed.
        Vector2 dir = (target - (Vector2)ball.transform.position).normalized;

        arrowGO.transform.rotation = Quaternion.identity;
        // Velocity is set only once; later physics may bend the path, and the loop below only
        // turns the ball to face its current velocity.
        ball.rb.linearVelocity = dir * arrowSpeed;

        var elapsed = 0f;
        // Time counts only unpaused frames, because the inner wait adds nothing to elapsed;
        // duration 1 at 60 fps is about 60 unpaused frames.
        while(elapsed < duration) {
            
            while(Singleton.Instance.pauseManager.isPaused)
                yield return null;
            
            // This faces the ball along its current velocity each frame.
            ball.transform.rotation = Helpers.Vector2ToRotation(ball.rb.linearVelocity);
            elapsed += Time.deltaTime;
            yield return null;
        }

        //fx
        impactVFX?.Spawn(ball.transform.position);
        
        if(arrowPrefab != null)
            GameSingleton.Instance.objectPoolManager.ReturnToPool(arrowPrefab, arrowGO);

        // Restore layer
        ball.gameObject.layer = LayerMask.NameToLayer("Ball");
    }
}
