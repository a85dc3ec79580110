/*
 * Spawns pooled objects beside chatter avatars when the item effect fires, and builds the matching
 * localized description. TriggerItemEffect picks the target avatars with ResolveTargetAvatars and
 * works out a count for each one with ComputeQuantityForAvatar. BuildAnglesForQuantity then builds
 * one angle per object. Each spawned object gets a velocity from its angle, has its
 * ChatterAvatarBehavior components added to the avatar, and is passed through the modifiers.
 * GetDescription does not depend on the trigger path and reads only the configured fields.
 */
using Febucci.UI.Styles;
using UnityEngine;
using System.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using Random = UnityEngine.Random;
using UnityEngine.Events;
using UnityEngine.Localization;
using Febucci.UI.Core;
using Febucci.UI.Core.Parsing;



[Serializable]
public class SpawnChatterAvatarObjectsEffect : ItemEffect
{
	
	/// <summary>
	/// Chooses which avatars receive objects. Any value not handled in ResolveTargetAvatars falls
	/// through to the TriggerContextAvatar branch.
	/// </summary>
	public enum SpawnType
	{
		TriggerContextAvatar,
		AllAvatars,
		RandomAvatar
	}

	/// <summary>
	/// Sets the direction that angleRangeDegrees is measured from. None builds no angles and leaves
	/// any Rigidbody2D velocity on the spawned object untouched.
	/// </summary>
	public enum VelocityMode
	{
		None,
		WorldAngle,
		TriggerContextNormal,
		TowardsCursor,
		TowardsRandomBall
	}

	public enum SpreadMode
	{
		EqualAngle, // fanned between angleRangeDegrees.x..y (midpoint if quantity=1)
		Random      // randomly sampled from angleRange each spawn
	}

	[Tooltip("Pooled object to spawn. This object (or its children) may include ChatterAvatarBehavior components; if present, they will be attached to the target avatar.")]
	public PooledObjectData spawnedObject;

	[Tooltip("Offset from the avatar position when spawning.")]
	public Vector2 spawnOffset = Vector2.zero;

	[Tooltip("Objects to spawn per target avatar.")]
	public int quantityPerAvatar = 1;

	/// <summary>
	/// Evaluated separately for each target avatar at trigger time, so two avatars can receive
	/// different counts. When null, the multiplier stays at 1.
	/// </summary>
	[Tooltip("If assigned, this ChatFloat is evaluated per avatar to scale the quantity.")]
	[SerializeReference] 
	public ChatFloat quantityChatFloat;

	[Tooltip("If true, treats the ChatFloat value as 0..1 and maps it to a multiplier via the range below. If false, uses (1 + scale * value).")]
	public bool treatChatFloatAsNormalized01 = true;

	[Tooltip("When normalized, multiplier = Lerp(range.x, range.y, value).")]
	public Vector2 normalizedMultiplierRange = new Vector2(0f, 3f);

	[Tooltip("When not normalized, multiplier = max(0, 1 + scale * value).")]
	public float nonNormalizedScale = 0.1f;

	/// <summary>
	/// The cap is applied after rounding. With a base of 2, a multiplier of 3 and a cap of 4, 6
	/// objects are reduced to 4.
	/// </summary>
	[Tooltip("Optional hard cap on the final per-avatar quantity after multiplication. Set <= 0 for no cap.")]
	public int maxQuantityAfterMultiplier = 0;

	public SpawnType spawnType = SpawnType.AllAvatars;

	[Tooltip("Optional pooled visual effect to spawn at the same position as each spawned object.")]
	public PooledObjectData spawnVFX;

	[Tooltip("Optional sound effect to play at the spawn position for each spawned object.")]
	public SFXInfo spawnSFX;

	[Tooltip("Speed applied to the Rigidbody2D (if present) on the spawned object.")]
	public float speed = 4f;

	[Tooltip("If WorldAngle, absolute world-space angles.\nIf TriggerContextNormal / TowardsCursor / TowardsRandomBall, this is an offset range around the base direction.")]
	public Vector2 angleRangeDegrees = new Vector2(-45f, 45f);
	public VelocityMode velocityMode = VelocityMode.None;

	public SpreadMode spreadMode = SpreadMode.EqualAngle;
	
	[SerializeReference] 
	public List<SpawnedObjectModifier> spawnedObjectModifiers = new();

	public LocalizedString objectSingularLoc;
	public LocalizedString objectPluralLoc;
	
	public SmartDescription objectDescriptionLoc;
	public bool makeDescriptionHolofoil;

	/// <summary>
	/// These templates are static, so every instance of this effect shares them. GetDescription
	/// overwrites their objectLoc, description and amount on each call before rendering.
	/// </summary>
	private static SmartDescription singleAvatarSingleObjectLoc = new()
	{
		templateLoc = new("Effects", "singleAvatarSingleObject")
	};
	private static SmartDescription singleAvatarMultiObjectLoc = new()
	{
		templateLoc = new("Effects", "singleAvatarMultiObject")
	};
	private static SmartDescription allAvatarSingleObjectLoc = new()
	{
		templateLoc = new("Effects", "allAvatarsSingleObject")
	};
	private static SmartDescription allAvatarsMultiObjectLoc = new()
	{
		templateLoc = new("Effects", "allAvatarsMultiObject")
	};
	private static SmartDescription randomAvatarSingleObjectLoc = new()
	{
		templateLoc = new("Effects", "randomAvatarSingleObject")
	};
	private static SmartDescription randomAvatarMultiObjectLoc = new()
	{
		templateLoc = new("Effects", "randomAvatarMultiObject")
	};
	
	/// <summary>
	/// Picks a template from spawnType and from whether the configured quantityPerAvatar is exactly
	/// 1. The chat-float multiplier is not applied here, and a quantity of 0 or less takes the
	/// multi-object template with the plural name.
	/// </summary>
	public override string GetDescription()
	{
		// This fallback only applies if spawnType is none of the three handled values.
		SmartDescription desc = singleAvatarSingleObjectLoc;
		if (spawnType == SpawnType.TriggerContextAvatar)
		{
			if (quantityPerAvatar == 1)
			{
				desc = singleAvatarSingleObjectLoc;
			}
			else
			{
				desc = singleAvatarMultiObjectLoc;
			}
		}
		else if (spawnType == SpawnType.AllAvatars)
		{
			if (quantityPerAvatar == 1)
            {
                desc = allAvatarSingleObjectLoc;
            }
            else
            {
                desc = allAvatarsMultiObjectLoc;
            }
		}
		else if (spawnType == SpawnType.RandomAvatar)
		{
			if (quantityPerAvatar == 1)
			{
				desc = randomAvatarSingleObjectLoc;
			}
			else
			{
				desc = randomAvatarMultiObjectLoc;
			}
		}

		if (quantityPerAvatar == 1)
		{
			desc.objectLoc = objectSingularLoc;
		}
		else
		{
			desc.objectLoc = objectPluralLoc;
		}

		// objectDescriptionLoc is dereferenced here without a check, so it must be assigned.
		desc.description = objectDescriptionLoc.GetLocalizedString();
		
		desc.amount = quantityPerAvatar;

		string description = desc.GetDescription();

		if (quantityChatFloat != null)
		{
			// The chat-float explanation is added after the rendered template, so it sits outside
			// the template's own formatting.
			description += quantityChatFloat.GetFullQuantityMultDescription();
		}

		if (makeDescriptionHolofoil)
		{
			// The whole text, including the chat-float suffix, goes inside the rainb tag.
			description = $"<rainb>{description}</rainb>";
		}
		
		return description;
	}

	public override void InitializeItemEffect()
	{
		base.InitializeItemEffect();
	}

	public override void DestroyItemEffect()
	{
		base.DestroyItemEffect();
	}

	/// <summary>
	/// Returns silently if no object is configured, no avatars feature exists, or no target
	/// resolves. An AllAvatars query that finds no live avatars gives an empty list, so the loop
	/// simply does nothing.
	/// </summary>
	public override void TriggerItemEffect(TriggerContext tc = null)
	{
        if (spawnedObject == null)
        {
            return;
        }

        GameModeAvatarsFeature feature = Singleton.Instance.gameModeAvatarsFeature;
        if (feature == null)
        {
            return;
        }

        // Resolve targets (may be more than 1 if resolver uses AllAvatars).
        var targets = ResolveTargetAvatars(feature, tc);
        if (targets == null)
        {
            return;
        }

        foreach (var avatar in targets)
        {
            // Targets are checked again here because an avatar may have been disabled since
            // resolution.
            if (avatar == null || !avatar.gameObject.activeInHierarchy)
            {
                continue;
            }

            int quantity = ComputeQuantityForAvatar(avatar);
            if (quantity <= 0)
            {
                continue;
            }

            // Objects spawn at the avatar position plus spawnOffset, and all objects for one
            // avatar share that point.
            Vector2 spawnPos = (Vector2)avatar.transform.position + spawnOffset;

            // Angles computed once per avatar, one entry per spawned object.
            var angles = BuildAnglesForQuantity(tc, quantity, avatar, spawnPos);
            
            // The sound and the VFX fire once per avatar, at the avatar position without
            // spawnOffset, before any objects are spawned.
            spawnSFX.Play(avatar.transform.position);

            if (spawnVFX != null)
            {
                spawnVFX.Spawn(avatar.transform.position, default(Quaternion));
            }

            for (int i = 0; i < quantity; i++)
            {
                var go = spawnedObject.Spawn(spawnPos, Quaternion.identity);
                if (go == null)
                {
                    continue;
                }

                // Velocity is set before behaviors and modifiers run, so a modifier can still
                // override it. A null modifier entry is skipped.
                ApplyVelocityFromAngle(go, angles, i);
                
                // Attach any ChatterAvatarBehavior to this avatar (if present)
                AttachBehaviorsToAvatar(go, avatar);

                foreach (var modifier in spawnedObjectModifiers)
                {
                    modifier?.ApplyModifier(go);
                }

            }
        }
    }

    // Adds ChatterAvatarBehavior components found on the spawned object (or its children) onto the avatar.
    private void AttachBehaviorsToAvatar(GameObject spawned, ChatterAvatar avatar)
    {
        if (spawned == null || avatar == null)
        {
            return;
        }

        // Passing true includes inactive children, so behaviors on disabled child objects are also
        // added to the avatar.
        var behaviors = spawned.GetComponentsInChildren<ChatterAvatarBehavior>(true);
        if (behaviors == null || behaviors.Length == 0)
        {
            return;
        }
        
        foreach (var behavior in behaviors)
        {
            if (behavior == null)
            {
                continue;
            }
            avatar.AddBehavior(behavior);
        }
    }

    // --- Helpers ---

    
    private IEnumerable<ChatterAvatar> ResolveTargetAvatars(
        GameModeAvatarsFeature feature,
        TriggerContext tc)
    {
        // Returns null when there is no target in the random or trigger-context cases, and a list
        // otherwise.
        switch (spawnType)
        {
            case SpawnType.AllAvatars:
                // ToList copies the filtered avatars at this moment rather than returning the lazy
                // query.
                return GetLiveAvatars(feature).ToList();

            case SpawnType.RandomAvatar:
            {
                var list = GetLiveAvatars(feature).ToList();
                if (list.Count == 0)
                {
                    return null;
                }

                // The int overload of Random.Range excludes its maximum, so the index stays within
                // 0..Count-1.
                var pick = list[UnityEngine.Random.Range(0, list.Count)];
                return pick != null ? new[] { pick } : null;
            }

            case SpawnType.TriggerContextAvatar:
            default:
            {
                var ctxAvatar = tc?.chatterAvatar;
                // This case needs a trigger context that carries an avatar. Without one, nothing
                // spawns.
                return ctxAvatar != null ? new[] { ctxAvatar } : null;
            }
        }
    }

    /// <summary>
    /// Returns a lazy query, so callers see the dictionary as it is when they enumerate it.
    /// </summary>
    private static IEnumerable<ChatterAvatar> GetLiveAvatars(GameModeAvatarsFeature feature)
    {
        return feature.spawnedAvatars.Values.Where(v => v != null && v.gameObject.activeInHierarchy);
    }

    /// <summary>
    /// Returns count angles in degrees. For WorldAngle each angle is taken directly from
    /// angleRangeDegrees. For every other mode it is a base direction angle plus an offset from
    /// that range.
    /// </summary>
    private List<float> BuildAnglesForQuantity(TriggerContext tc, int count, ChatterAvatar avatar, Vector2 baseSpawnPos)
    {
        // If we don't need angles, return empty.
        var list = new List<float>(count);
        if (velocityMode == VelocityMode.None || count <= 0)
        {
            return list;
        }

        // Determine the base direction (or treat WorldAngle as “absolute”)
        float baseAngleDeg = 0f;
        bool worldAngle = (velocityMode == VelocityMode.WorldAngle);

        switch (velocityMode)
        {
            case VelocityMode.TriggerContextNormal:
            {
                var n = tc != null ? tc.normal : Vector2.zero;
                // A normal shorter than 0.01 (squared length 1e-4) counts as missing and gives a
                // base angle of 0, which points along +x.
                if (n.sqrMagnitude > 1e-4f)
                {
                    baseAngleDeg = Mathf.Atan2(n.y, n.x) * Mathf.Rad2Deg;
                }
                else
                {
                    // fallback to a zero base angle
                    baseAngleDeg = 0f;
                }

                break;
            }
            case VelocityMode.TowardsCursor:
            {
                Vector2 cursor = GetCursorWorldPosition();
                Vector2 d = cursor - baseSpawnPos;
                // When the cursor is almost exactly on the spawn point, +x is used so that Atan2
                // gets a usable direction.
                if (d.sqrMagnitude <= 1e-6f)
                {
                    d = Vector2.right;
                }

                baseAngleDeg = Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg;
                break;
            }
            case VelocityMode.TowardsRandomBall:
            {
                var ball = GameSingleton.Instance?.gameStateMachine?.GetRandomActiveBall();
                // With no active ball the target is one unit to the right, which makes the base
                // angle 0.
                Vector2 target = (ball != null) ? (Vector2)ball.transform.position : (baseSpawnPos + Vector2.right);
                Vector2 d = target - baseSpawnPos;
                if (d.sqrMagnitude <= 1e-6f)
                {
                    d = Vector2.right;
                }
                baseAngleDeg = Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg;
                break;
            }
            case VelocityMode.WorldAngle:
            {
                // No base; absolute angles below
                break;
            }
        }

        // Unified angle-building path (works for all VelocityModes)
        // The configured range (x..y) is absolute for WorldAngle, an offset from the base otherwise:
        float minAbs = angleRangeDegrees.x;
        float maxAbs = angleRangeDegrees.y;
        
        // Precompute a midpoint for single spawns
        float midAbs = (minAbs + maxAbs) * 0.5f;

        if (spreadMode == SpreadMode.EqualAngle)
        {
            if (count == 1)
            {
                // Single: use the midpoint of the range
                float absA = midAbs;
                list.Add(worldAngle ? absA : (baseAngleDeg + absA));
            }
            else
            {
                // Multiple: equally distribute within [min..max]
                for (int i = 0; i < count; i++)
                {
                    // Example with count 3 and range -45..45: t is 0, 0.5 and 1, giving offsets
                    // -45, 0 and 45. With a base of 90 the angles become 45, 90 and 135.
                    float t = (count <= 1) ? 0.5f : i / (float)(count - 1);
                    float absA = Mathf.Lerp(minAbs, maxAbs, t);
                    list.Add(worldAngle ? absA : (baseAngleDeg + absA));
                }
            }
        }
        else // Random
        {
            for (int i = 0; i < count; i++)
            {
                // Each object samples its own angle independently, so angles can repeat or
                // cluster.
                float absA = UnityEngine.Random.Range(minAbs, maxAbs);
                list.Add(worldAngle ? absA : (baseAngleDeg + absA));
            }
        }


        return list;
    }

    /// <summary>
    /// Does nothing when the mode is None or the object has no Rigidbody2D on its root. Only
    /// GetComponent is used, so a Rigidbody2D on a child is ignored.
    /// </summary>
    private void ApplyVelocityFromAngle(GameObject go, List<float> anglesDeg, int index)
    {
        if (velocityMode == VelocityMode.None || go == null)
        {
            return;
        }

        var rb = go.GetComponent<Rigidbody2D>();
        if (rb == null)
        {
            return;
        }

        // The clamp guards against an index past the end of the list. An empty list falls back to
        // 0 degrees, which is +x.
        float angle = (anglesDeg != null && anglesDeg.Count > 0)
            ? anglesDeg[Mathf.Clamp(index, 0, anglesDeg.Count - 1)]
            : 0f;

        float rad = angle * Mathf.Deg2Rad;
        // Example: 90 degrees gives cos 0 and sin 1, so (0,1) * 4 produces a velocity of (0,4)
        // with the default speed.
        Vector2 vel = new Vector2(Mathf.Cos(rad), Mathf.Sin(rad)).normalized * speed;

        SetRBVelocity(rb, vel);
    }
    
    
    private static void SetRBVelocity(Rigidbody2D rb, Vector2 v)
    {
        rb.linearVelocity = v;
    }

    private static Vector2 GetCursorWorldPosition()
    {
        return Singleton.Instance.playerInputManager.mousePosWorldSpace;
    }

    /// <summary>
    /// Returns the final count: the base quantity times the chat-float multiplier, rounded, capped,
    /// and never below 0. A base of 0 or less skips chat-float evaluation entirely.
    /// </summary>
    private int ComputeQuantityForAvatar(ChatterAvatar avatar)
    {
        int baseQty = Mathf.Max(0, quantityPerAvatar);
        if (baseQty == 0)
        {
            return 0;
        }

        float multiplier = 1f;

        if (quantityChatFloat != null)
        {
            var ci = avatar != null ? avatar.chatterInfo : null;
            var username = ci != null ? ci.username : null;

            // Passes the avatar's chatter info and username, which are null if unavailable, along
            // with unscaled time, so the result does not change with time scale.
            float raw = quantityChatFloat.GetChatFloat(new ChatFloatParams(ci, username, null, Time.unscaledTime));

            // Example in normalized mode: with a raw value of 0.5 and the default range 0..3, the
            // multiplier is 1.5. In the else branch with a scale of 0.1 and a raw value of 20, the
            // multiplier is 1 + 2 = 3.
            if (treatChatFloatAsNormalized01)
            {
                float t = Mathf.Clamp01(raw);
                multiplier = Mathf.Lerp(normalizedMultiplierRange.x, normalizedMultiplierRange.y, t);
            }
            else
            {
                // (1 + scale * value) then floor at 0 for safety
                multiplier = Mathf.Max(0f, 1f + nonNormalizedScale * raw);
            }
        }

        // Mathf.RoundToInt rounds halves to the even integer. A base of 2 with a multiplier of
        // 1.25 gives 2.5, which becomes 2, and 1.75 gives 3.5, which becomes 4.
        int finalQty = Mathf.RoundToInt(baseQty * multiplier);

        if (maxQuantityAfterMultiplier > 0)
        {
            finalQty = Mathf.Min(finalQty, maxQuantityAfterMultiplier);
        }

        return Mathf.Max(0, finalQty);
    }
}
