/*
 * Spawns a pooled prefab where an item effect fires and sets up the BonkablePointGiver inside it,
 * then builds the matching description text. TriggerItemEffect picks a position and optional
 * rotation, spawns, applies the bonk value and sprite, and can attach the result to the context's
 * cabbage.
 */
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.Localization;

/// <summary>
/// ItemEffect that spawns a prefab containing a BonkablePointGiver at the contact point.
/// </summary>
public class SpawnBonkablePointGiverEffect : ItemEffect
{
    /// <summary>
    /// Keeps values saved under the old name; this value is passed to SetBonkValue and shown in the
    /// description.
    /// </summary>
    [FormerlySerializedAs("bonkMultiplier")]
    [Header("PointGiver Settings")]
    [Tooltip("Multiplier applied when the spawned object is bonked")]
    public float bonkValue = 1f;
    [Header("Spawn Settings")]
    [Tooltip("Prefab of your BonkablePointGiver (must be a PooledObjectData)")]
    public PooledObjectData bonkablePointGiverPrefab;
    public string bonkableDescription;
    public string postDescription;
    [Tooltip("Rotate the spawned object so its up-axis aligns with the contact normal")]
    public bool alignToNormal = false;
    [Tooltip("Optional sprite to swap onto the spawned object")]
    public Sprite overrideSprite;
    public bool parentToCabbage;
    public LocalizedString bonkableNameLoc;
    public LocalizedString postDescriptionLoc;

    readonly LocalizedString templateLoc = new("Effects", "spawnBonkablePointGiverEffect.template");

    public override void TriggerItemEffect(TriggerContext tc)
    {
        // Position falls back from contact point to ball to the owning item; a contact exactly at
        // the origin counts as absent.
        Vector3 pos = owningItem.transform.position;
        if (tc.point != Vector2.zero)
            pos = tc.point;
        else if (tc.ball != null)
            pos = tc.ball.transform.position;
        Quaternion rot = Quaternion.identity;
        // Rotates world up onto the normal, so a normal of (0,-1) flips the object upside down.
        if (alignToNormal && tc.normal != Vector2.zero)
            rot = Quaternion.FromToRotation(Vector3.up, (Vector3)tc.normal);
        var spawned = bonkablePointGiverPrefab.Spawn(pos, rot);
        if (spawned == null)
        {
            return;
        }
        // If no BonkablePointGiver is found, the object stays spawned but unconfigured and is
        // never parented.
        BonkablePointGiver p = spawned.GetComponentInChildren<BonkablePointGiver>();
        if (p != null)
        {
            p.SetBonkValue(bonkValue);
            if (overrideSprite != null && p.TryGetComponent<SpriteRenderer>(out var sr))
                sr.sprite = overrideSprite;
        }
        
        if(parentToCabbage && tc.cabbage != null && p != null)
        {
            // Detaching and setting unit scale before ParentToCabbage stops scale from a previous
            // pooled use carrying over.
            p.parentTransform.SetParent(null); // Unparent first
            p.parentTransform.localScale = Vector3.one;
            p.ParentToCabbage(tc.cabbage);
        }
        // pooled object - do not destroy here
    }

    public override string GetDescription()
    {
        string verb = !LanguageManager.bonkVerb.IsEmpty ? LanguageManager.bonkVerb.GetLocalizedString() : "bonk";
        // Localized name wins, then plain text, then "object".
        string name = !bonkableNameLoc.IsEmpty ? bonkableNameLoc.GetLocalizedString() : (string.IsNullOrWhiteSpace(bonkableDescription) ? "object" : bonkableDescription);
        string post = string.Empty;
        // A non-empty suffix gets exactly one leading space, so "  twice" becomes " twice".
        if (!postDescriptionLoc.IsEmpty)
            post = " " + postDescriptionLoc.GetLocalizedString().TrimStart();
        else if (!string.IsNullOrWhiteSpace(postDescription))
            post = " " + postDescription.TrimStart();
        if (!templateLoc.IsEmpty)
        {
            return templateLoc.GetLocalizedString(new {
                name = name,
                verb = verb,
                multiplier = bonkValue,
                post = post
            });
        }

        // With name "rock", verb "bonk", value 2 and no suffix this gives "Spawn rock that will
        // bonk for 2.0".
        return string.Format("Spawn {0} that will {1} for {2:F1}{3}", name, verb, bonkValue, post);
    }
}
