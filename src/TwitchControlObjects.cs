/*
 * Chat-command controls. TwitchControl matches a message against a primary command and localized
 * alternatives, allows firing only when externally enabled and, if set, only during the bounce
 * state, and tints its label to show whether it is usable. InitializeControl binds the owning
 * object and hooks localization and bounce events, and DisableControl unhooks them, so the two
 * must be paired. The FireControl overrides shown do not check availability, so gating rests on
 * CheckForCommand. TwitchMoveControl pushes a Rigidbody2D with an impulse, and
 * TwitchSpawnRBControl spawns a batch of pooled physics objects from one position, fanning their
 * velocities across a cone.
 */
using System;
using MoreMountains.Feedbacks;
using UnityEngine;
using UnityEngine.Localization;
using TMPro;

[Serializable]
public abstract class TwitchControl
{
    [Header("Command")]
    public string commandText = "up";
    /// <summary>
    /// Extra accepted commands whose text follows the active locale; the first non-empty one is
    /// also what the label shows.
    /// </summary>
    public System.Collections.Generic.List<LocalizedString> commands = new System.Collections.Generic.List<LocalizedString>();

    [Header("Feel")]
    public MMF_Player commandFeel;

    /// <summary>
    /// Always fires whenever the control is externally enabled. OnlyDuringBounceState also needs
    /// isInBounceState, which the bounce events toggle.
    /// </summary>
    public enum ControlAvailability { Always = 0, OnlyDuringBounceState = 1 }
    [Header("Availability")]
    public ControlAvailability controlAvailability;

    [Header("UI")]
    [Tooltip("TMP label that shows the first localized command token (falls back to 'commandText').")]
    public TMP_Text commandTextLabel;

    [Header("External Enable/Disable")]
    [Tooltip("This GameObject will be set inactive when the control is externally disabled, and reactivated when externally enabled.")]
    public GameObject enableDisableObject;

    public SFXInfo commandSFX;

    /// <summary>
    /// Set by InitializeControl; the spawn control uses it as a spawn origin and as a direction
    /// source.
    /// </summary>
    protected TwitchCommandableObject owningTwitchCommandable;

    /// <summary>
    /// Starts false, so a bounce-gated control initialized partway through a bounce stays
    /// unavailable until the next entering event.
    /// </summary>
    bool isInBounceState = false;

    // Hard override. If false, control can NEVER fire.
    private bool _externallyEnabled = true;

    // Public so UI can decide immediately on open whether to show disabled look
    public bool IsExternallyDisabled => !_externallyEnabled;

    /// <summary>
    /// Receives the chatter login and raw message, though the overrides shown ignore both and use
    /// only the control's configured fields.
    /// </summary>
    public abstract void FireControl(string chatterLogin, string originalMessage);

    public virtual void InitializeControl(TwitchCommandableObject tco)
    {
        owningTwitchCommandable = tco;
        // Handlers are attached to the entries in commands at this moment, and DisableControl
        // detaches from the same list. Entries added or removed in between would be left out of
        // one side.
        SubscribeToLocalizationChanges();

        // Initial UI sync
        RefreshCommandLabel();
        // Applies the current external flag to enableDisableObject, so a control disabled before
        // initialization starts hidden.
        SyncEnableDisableObject();
        RefreshLabelVisualState();

        // Bounce events are hooked only for bounce-gated controls. DisableControl checks the same
        // setting, so changing controlAvailability between the two calls would leave handlers
        // attached or detach none.
        if (controlAvailability == ControlAvailability.OnlyDuringBounceState)
        {
            GameStateMachine.EnteringBounceStateAction += EnteringBounceState;
            GameStateMachine.ExitingBounceStateAction += ExitingBounceState;
        }
    }

    public virtual void DisableControl()
    {
        UnsubscribeFromLocalizationChanges();
        // The label is refreshed but not hidden; enableDisableObject is left as it is.
        RefreshLabelVisualState();

        if (controlAvailability == ControlAvailability.OnlyDuringBounceState)
        {
            GameStateMachine.EnteringBounceStateAction -= EnteringBounceState;
            GameStateMachine.ExitingBounceStateAction -= ExitingBounceState;
        }
    }

    // ---------- Round/bounce availability ----------

    void ExitingBounceState()
    {
        isInBounceState = false;
        RefreshLabelVisualState(); // disabled outside bounce
    }

    void EnteringBounceState()
    {
        isInBounceState = true;
        RefreshLabelVisualState(); // enabled during bounce
    }

    // ---------- EXTERNAL enable/disable (never allow firing when disabled) ----------

    public void ExternalDisableControl()
    {
        // Takes effect at once for CheckForCommand, which reads this flag first. The bounce state
        // is kept, so re-enabling restores the earlier availability.
        _externallyEnabled = false;
        SyncEnableDisableObject();
        RefreshLabelVisualState();
    }

    public void ExternalEnableControl()
    {
        _externallyEnabled = true;
        SyncEnableDisableObject();
        RefreshLabelVisualState();
    }

    // ---------- Gating for firing ----------
    protected bool IsEnabledAndAvailableNow()
    {
        // 1) Must be externally enabled
        if (!_externallyEnabled)
            return false;

        // 2) Round/bounce state gating
        return controlAvailability switch
        {
            ControlAvailability.Always => true,
            ControlAvailability.OnlyDuringBounceState => isInBounceState,
            _ => true
        };
    }

    // ---------- Shared helpers ----------

    public bool CheckForCommand(string msg)
    {
        // Hard gate: if disabled, never trigger and just refresh visuals
        if (!IsEnabledAndAvailableNow())
        {
            // The tint is refreshed on every rejected message, which keeps the label in step with
            // the current gating.
            RefreshLabelVisualState();
            return false;
        }

        if (string.IsNullOrWhiteSpace(msg))
            return false;

        // Trimming and invariant lower-casing make the match ignore case and surrounding spaces
        // only: " UP " matches commandText "up", but "up now" does not.
        string cleaned = msg.Trim().ToLowerInvariant();

        // Primary/base command
        if (!string.IsNullOrWhiteSpace(commandText) &&
            cleaned == commandText.Trim().ToLowerInvariant())
            return true;

        // Extra localized commands
        for (int i = 0; i < commands.Count; i++)
        {
            var localized = commands[i];
            // IsEmpty marks an entry with no table reference; it is skipped like a null one.
            if (localized == null || localized.IsEmpty) continue;

            // Resolved in the current locale on every call, so matching follows locale switches.
            string token = localized.GetLocalizedString();
            if (string.IsNullOrWhiteSpace(token)) continue;

            if (cleaned == token.Trim().ToLowerInvariant())
                return true;
        }

        return false;
    }

    protected void PlayFeel()
    {
        // Feedback errors are swallowed, so a broken feel setup cannot stop a command whose effect
        // has already been applied.
        try { commandFeel?.PlayFeedbacks(); } catch { }
    }

    // ---------- UI bits ----------

    public void RefreshCommandLabel()
    {
        if (commandTextLabel == null) return;

        string displayText = null;

        // First non-empty localized string wins
        for (int i = 0; i < commands.Count; i++)
        {
            // A null entry yields null here and is skipped like a blank string.
            var s = commands[i]?.GetLocalizedString();
            if (!string.IsNullOrWhiteSpace(s))
            {
                displayText = s.Trim();
                break;
            }
        }

        // Fallback to raw commandText if nothing localized
        if (string.IsNullOrWhiteSpace(displayText))
            displayText = string.IsNullOrWhiteSpace(commandText) ? string.Empty : commandText.Trim();

        // With no usable localized entry and commandText " Jump ", the label reads "Jump"; a blank
        // commandText clears it to empty.
        commandTextLabel.text = displayText;
        RefreshLabelVisualState();
    }

    /// <summary>
    /// Updates the TMP label's visual state based on whether the command is currently usable.
    /// Call this after any change to: disabled flag, bounce state, etc.
    /// </summary>
    public void RefreshLabelVisualState()
    {
        if (commandTextLabel == null) return;

        bool enabled = IsEnabledAndAvailableNow();

        // Dim color to indicate "disabled" (keep alpha)
        var baseColor = commandTextLabel.color;
        // Usable labels become white and unusable ones mid-grey, keeping only the current alpha,
        // so any other RGB tint on the label is overwritten.
        baseColor = enabled
            ? new Color(1f, 1f, 1f, baseColor.a)
            : new Color(0.5f, 0.5f, 0.5f, baseColor.a);
        commandTextLabel.color = baseColor;
    }

    private void SyncEnableDisableObject()
    {
        // Only the external flag drives this object: bounce gating changes the tint but never
        // hides it.
        if (enableDisableObject != null)
            enableDisableObject.SetActive(_externallyEnabled);
    }

    // ---------- Localization subscriptions ----------

    private void SubscribeToLocalizationChanges()
    {
        for (int i = 0; i < commands.Count; i++)
        {
            var ls = commands[i];
            // Every non-null entry shares one handler, so a locale change that updates several
            // entries rebuilds the label once per entry.
            if (ls != null) ls.StringChanged += OnAnyCommandStringChanged;
        }
    }

    private void UnsubscribeFromLocalizationChanges()
    {
        for (int i = 0; i < commands.Count; i++)
        {
            var ls = commands[i];
            if (ls != null) ls.StringChanged -= OnAnyCommandStringChanged;
        }
    }

    private void OnAnyCommandStringChanged(string _)
    {
        // The whole label is rebuilt, because the first non-empty entry may now be a different
        // one.
        RefreshCommandLabel();
    }
}

[Serializable]
public class TwitchMoveControl : TwitchControl
{
    /// <summary>
    /// Normalized when fired, so only its direction counts. For example, (3,4) becomes (0.6,0.8),
    /// and with moveImpulse 5 the impulse is (3,4); a near-zero moveDir falls back to up.
    /// </summary>
    public Vector2 moveDir = Vector2.up;
    public float moveImpulse = 5f;
    [Header("Movement")]
    public Rigidbody2D rb;

    // Fallback position if the owner is teleported outside bounds
    public Vector2 fallbackPositionIfOutOfBounds = Vector2.zero;

    public override void InitializeControl(TwitchCommandableObject tco)
    {
        // The base runs first, so the label, events and owner are set before rb is resolved.
        base.InitializeControl(tco);

        // Auto-bind rb from owner if not set
        if (rb == null && tco != null)
            rb = tco.GetComponentInChildren<Rigidbody2D>();
    }

    public override void FireControl(string chatterLogin, string originalMessage)
    {
        // With no body to push, the command does nothing, and no feel plays.
        if (rb == null) return;

        // 1) Check bounds first
        var bm = Singleton.Instance?.boundsManager;
        // Without a bounds manager the check is skipped, and the impulse is applied wherever the
        // body is.
        if (bm != null && !bm.IsPositionInPlayBounds(rb.position))
        {
            // Reposition inside bounds
            rb.position = fallbackPositionIfOutOfBounds;
            // Velocities are zeroed too, so a reset body starts from rest and moves only by this
            // command's impulse.
            rb.linearVelocity = Vector2.zero;
            rb.angularVelocity = 0f;
        }

        // 2) Normalize direction
        Vector2 dir = moveDir.sqrMagnitude > 0.0001f ? moveDir.normalized : Vector2.up;

        // 3) Apply impulse to the Rigidbody2D
        rb.AddForce(dir * moveImpulse, ForceMode2D.Impulse);

        // 4) Feel
        PlayFeel();
    }
}

[Serializable]
public class TwitchSpawnRBControl : TwitchControl
{
    [Header("Spawn")]
    public PooledObjectData objectToSpawn;     // must contain a Rigidbody2D
    public enum SpawnLocation { OwnerTransform, WorldArea, RandomActiveBall }
    public SpawnLocation spawnLocation = SpawnLocation.OwnerTransform;
    /// <summary>
    /// WorldArea samples uniformly in a rectangle of this size centered on spawnCenter: size (2,1)
    /// around (0,0) gives x in [-1,1] and y in [-0.5,0.5].
    /// </summary>
    public Vector2 spawnAreaSize = new Vector2(1f, 1f);
    public Vector2 spawnCenter;                             // when using WorldArea

    [Header("Spawn Batch")]
    [Min(1)] public int quantity = 1;
    /// <summary>
    /// x and y are the min and max of one uniform scale drawn per object.
    /// </summary>
    public Vector2 scaleRange = new Vector2(1f, 1f);       // uniform random scale (x,y)
    [Tooltip("How far to offset from the base normal when placing the spawn.")]
    public float surfaceOffset = 0.35f;                    // how far to offset from the base normal

    [Header("Velocity")]
    public Vector2 speedRange = new Vector2(5f, 10f);      // random per spawn
    /// <summary>
    /// Even spread splits the cone into quantity-1 equal steps; random spread picks any angle
    /// inside it.
    /// </summary>
    public float spreadAngle = 45f;                        // total cone width in degrees
    public enum SpreadType { even, random }
    public SpreadType spreadType = SpreadType.random;

    /// <summary>
    /// The mode sets the batch's base normal, which is both the offset direction for the spawn
    /// point and the center of the velocity cone. Random also replaces each object's velocity
    /// direction with a fresh full-circle angle.
    /// </summary>
    public enum VelocityDirection
    {
        WorldDirection = 0,          // fixed world dir
        WorldDirectionRotating,      // fixed world dir with spin
        Random = 2,                  // random 360
        TowardsCursor = 3,           // aim at mouse (line from owner to cursor)
        TowardsRandomBall = 4,       // requires GameStateMachine.GetRandomActiveBall()
        OwnerForward = 5             // uses owner's .up direction
    }

    public VelocityDirection velocityDirection = VelocityDirection.WorldDirection;
    public Vector2 worldVelocityDirection = new Vector2(0, 1);
    /// <summary>
    /// Degrees per second for WorldDirectionRotating. The base angle is Time.time times this value,
    /// so commands fired at the same moment share one direction.
    /// </summary>
    public float rotationSpeed = 90f;

    [Header("VFX")]
    public PooledObjectData spawnVFX;                      // optional VFX pooled prefab
    public bool rotateVFXtoNormal = false;                 // optional

    [Header("Modifiers")]
    [SerializeReference]
    public System.Collections.Generic.List<SpawnedObjectModifier> objectModifiers = new System.Collections.Generic.List<SpawnedObjectModifier>();

    /// <summary>
    /// How long each spawned collider stays disabled after launch.
    /// </summary>
    const float COLLIDER_DISABLE_DURATION = 0.1f; // seconds

    public override void FireControl(string chatterLogin, string originalMessage)
    {
        // With no prefab set, nothing spawns and no feel plays.
        if (objectToSpawn == null) return;

        // Determine a single spawn position for this command (so a batch clusters)
        Vector2 basePos = GetSpawnPosition(out bool hasPos);
        // A missing owner for OwnerTransform, or no ball and no owner for RandomActiveBall,
        // cancels the whole batch.
        if (!hasPos) return;

        // Determine a single base normal for this command (again, keeps clustering tight)
        Vector2 baseNormal = ComputeBaseNormal(basePos);

        // The clamp means a zero or negative quantity still spawns one object.
        int qty = Mathf.Max(1, quantity);
        for (int i = 0; i < qty; i++)
        {
            float uniformScale = UnityEngine.Random.Range(scaleRange.x, scaleRange.y);

            // Spawn object
            var go = objectToSpawn.Spawn(basePos + (baseNormal * surfaceOffset), default);
            // If the pool returns nothing, this object is skipped and the rest of the batch still
            // spawns.
            if (go == null) continue;

            // Rigidbody
            if (!go.TryGetComponent<Rigidbody2D>(out var rb))
            {
                // A prefab without a Rigidbody2D is deactivated at once and skipped.
                Debug.LogError($"[TwitchSpawnRBControl] Prefab '{go.name}' requires a Rigidbody2D.");
                go.SetActive(false);
                continue;
            }

            rb.position = basePos + (baseNormal * surfaceOffset);

            // Scale at spawn (no runtime "Grow" on the object)
            rb.transform.localScale = new Vector3(uniformScale, uniformScale, 1f);

            // Compute angle for this spawn based on spread strategy
            float angle;
            // For example, spreadAngle 45 and quantity 4 give a step of 15, so the angles are
            // center -22.5, -7.5, +7.5 and +22.5. A single object goes straight along the normal.
            if (spreadType == SpreadType.even)
            {
                float centerAngle = Helpers.Vector2ToAngle(baseNormal);
                float step = (qty <= 1) ? 0f : (spreadAngle / (qty - 1));
                angle = (qty <= 1) ? centerAngle : centerAngle - (spreadAngle * 0.5f) + (step * i);
            }
            else // random
            {
                // Each object gets its own offset, up to half the cone on either side of the
                // normal.
                angle = Helpers.Vector2ToAngle(baseNormal) + UnityEngine.Random.Range(-spreadAngle * 0.5f, spreadAngle * 0.5f);
            }

            Vector2 vel2 = Helpers.AngleDegToVector2(angle);

            // In Random mode the spread angle above is discarded, and each object flies in its own
            // full-circle direction.
            if (velocityDirection == VelocityDirection.Random)
            {
                angle = UnityEngine.Random.Range(0f, 360f);
                vel2 = Helpers.AngleDegToVector2(angle);
            }

            // Speed is drawn per object, so velocities in one batch differ in length as well as
            // direction.
            float speed = UnityEngine.Random.Range(speedRange.x, speedRange.y);
            rb.linearVelocity = vel2 * speed;

            // Temporarily disable child collider to avoid immediate self-collision
            if (rb.TryGetComponent(out Collider2D col))
            {
                // The collider on the body's own GameObject is turned back on by a coroutine on
                // whichever singleton exists, because this serializable class cannot run
                // coroutines. With neither singleton present, it stays disabled.
                col.enabled = false;
                if (GameSingleton.Instance != null)
                    GameSingleton.Instance.StartCoroutine(ReenableCollider(col, COLLIDER_DISABLE_DURATION));
                else if (Singleton.Instance != null)
                    Singleton.Instance.StartCoroutine(ReenableCollider(col, COLLIDER_DISABLE_DURATION));
            }

            // Apply modifiers (gravity, etc.)
            if (objectModifiers != null)
            {
                // Modifiers run in list order after position, scale and velocity are set, so any
                // change they make to those values wins. Null entries are skipped.
                for (int mi = 0; mi < objectModifiers.Count; mi++)
                    objectModifiers[mi]?.ApplyModifier(go);
            }
        }

        // Optional VFX once per batch
        if (spawnVFX != null && qty > 0)
        {
            // One VFX per command, placed at the base position without the surface offset rather
            // than at each spawned object.
            var vfx = spawnVFX.Spawn(basePos, default);
            if (vfx != null && rotateVFXtoNormal)
            {
                // Without rotateVFXtoNormal, the rotation from Spawn is kept.
                vfx.transform.rotation = Helpers.Vector2ToRotation(baseNormal);
            }
        }

        PlayFeel();
    }

    // ---------- Helpers ----------

    Vector2 GetSpawnPosition(out bool hasPos)
    {
        // Starts true and is cleared on every path that has no position to return.
        hasPos = true;

        switch (spawnLocation)
        {
            case SpawnLocation.OwnerTransform:
                if (owningTwitchCommandable != null)
                    return owningTwitchCommandable.transform.position;
                hasPos = false; return default;

            // The int 0 converts to float, so both axes use the float Range overload.
            case SpawnLocation.WorldArea:
                // Random inside a rectangle around spawnCenter
                return spawnCenter - (spawnAreaSize * 0.5f) + (new Vector2(UnityEngine.Random.Range(0, spawnAreaSize.x), UnityEngine.Random.Range(0, spawnAreaSize.y)));

            case SpawnLocation.RandomActiveBall:
                {
                    // With no state machine or no active ball, the owner's position is used. Only
                    // if that is missing too is the batch cancelled.
                    var gsm = GameSingleton.Instance?.gameStateMachine;
                    Ball b = gsm != null ? gsm.GetRandomActiveBall() : null;
                    if (b != null) return b.transform.position;

                    // fallback to owner if we can't find anything
                    if (owningTwitchCommandable != null) return owningTwitchCommandable.transform.position;
                    hasPos = false; return default;
                }
        }

        // Reached only for enum values outside the three cases.
        hasPos = false; return default;
    }

    // Computes the "base normal" for this spawn batch.
    Vector2 ComputeBaseNormal(Vector2 fromPos)
    {
        // Directions with a squared length at or below 0.0001, that is a length of 0.01, count as
        // zero and fall back to up.
        switch (velocityDirection)
        {
            case VelocityDirection.WorldDirection:
                // Use a static world direction (normalized). If zero, default to up.
                return worldVelocityDirection.sqrMagnitude > 0.0001f ? worldVelocityDirection.normalized : Vector2.up;
            // For example, rotationSpeed 90 at Time.time 2 gives an angle of 180 degrees.
            case VelocityDirection.WorldDirectionRotating:
                // Direction rotating over time at rotationSpeed degrees per second.
                return Helpers.AngleDegToVector2(Time.time * rotationSpeed);
            case VelocityDirection.TowardsCursor:
                {
                    var cam = Camera.main;
                    if (cam != null)
                    {
                        // Screen z is 0, and the Vector2 conversion keeps only x and y of the
                        // world point.
                        Vector3 mp = Input.mousePosition;
                        Vector2 world = cam.ScreenToWorldPoint(mp);
                        Vector2 dir = world - fromPos;
                        if (dir.sqrMagnitude > 0.0001f)
                            return dir.normalized;
                    }
                    return Vector2.up;
                }

            case VelocityDirection.TowardsRandomBall:
                {
                    GameStateMachine gsm = GameSingleton.Instance?.gameStateMachine;
                    // This ball is drawn separately from any ball GetSpawnPosition picked. With
                    // RandomActiveBall location, the batch may aim at another ball or at its own
                    // spawn ball, where the zero-length direction falls back to up.
                    Ball target = gsm != null ? gsm.GetRandomActiveBall() : null;
                    if (target != null)
                    {
                        Vector2 dir = (Vector2)target.transform.position - fromPos;
                        if (dir.sqrMagnitude > 0.0001f)
                            return dir.normalized;
                    }
                    return Vector2.up;
                }

            case VelocityDirection.OwnerForward:
                // transform.up is the owner's local up in world space, already of unit length.
                if (owningTwitchCommandable != null)
                    return owningTwitchCommandable.transform.up;
                return Vector2.up;

            // Reached for VelocityDirection.Random. The spawn offset uses this normal, while
            // FireControl still picks each object's velocity direction separately.
            default:
                {
                    // Random 360 degree normal
                    return Helpers.AngleDegToVector2(UnityEngine.Random.Range(0f, 360f));
                }
        }
    }

    System.Collections.IEnumerator ReenableCollider(Collider2D col, float delay)
    {
        yield return new WaitForSeconds(delay);
        // The null check covers a collider destroyed during the delay.
        if (col != null) col.enabled = true;
    }
}
