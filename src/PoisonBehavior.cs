using UnityEngine;
using TMPro;

/// <summary>
/// Attaches to a cabbage (see AddPoisonToCabbage), swaps the cabbage's material to poisonedMaterial,
/// shows a countdown text and ticks down during the bounce state. While active, each time the
/// poisoned cabbage falls through and respawns, double its points are removed from the bank.
/// </summary>
public class PoisonBehavior : MonoBehaviour
{
    [Header("Assign in Prefab")]
    [Tooltip("Text element under this prefab to show remaining poison time.")]
    public TMP_Text countdownText;

    [Tooltip("Material to apply to the cabbage while poisoned.")]
    public Material poisonedMaterial;

    [Tooltip("Reference to THIS prefab's pool data, used to return to pool.")]
    public PooledObjectData selfPooledData;

    [Header("Timing")]
    [Tooltip("Default duration if none is provided when attaching.")]
    public float defaultPoisonDuration = 5f;

    [Header("On Fall-Through (when DynamicAfterBonks respawns)")]
    [Tooltip("Optional visual spawned at the cabbage when the poisoned cabbage falls through.")]
    public PooledObjectData fallThroughVFX;

    [Tooltip("Optional sound played at the cabbage when the poisoned cabbage falls through.")]
    public SFXInfo fallThroughSFX;

    [Tooltip("Floater icon to display next to the points lost.")]
    public Sprite floaterIcon;

    [Header("Placement")]
    [Tooltip("Local offset when parenting this prefab under the cabbage.")]
    public Vector3 localOffset = Vector3.zero;

    [Tooltip("Text color for the floater (e.g., a toxic green).")]
    public Color floaterColor = new Color(0.50f, 1.0f, 0.50f, 1f);

    [Tooltip("Scale for the floater.")]
    public float floaterScale = 1f;

    // Internals
    private Cabbage _target;
    private DynamicAfterBonksBehavior _dyn;   // optional hook
    private float _timeLeft;
    private bool _active;
    private Material _originalMat;
    /// <summary>
    /// Guards Expire and OnDisable so unsubscribing and restoring the material happen at most once
    /// per attach.
    /// </summary>
    private bool _cleanedUp;
    private bool _floaterManagerChecked;

    /// <summary>
    /// A null duration uses defaultPoisonDuration. Negative values clamp to 0, so the poison
    /// expires on the first bounce-state tick.
    /// </summary>
    public void AttachTo(Cabbage target, float? durationSeconds = null)
    {
        if (target == null)
        {
            // no target means immediately drop back to pool
            ReturnSelfToPool();
            return;
        }

        _target = target;
        transform.SetParent(target.transform, false);
        transform.localPosition = localOffset;
        _timeLeft = Mathf.Max(0f, durationSeconds ?? defaultPoisonDuration);
        _active = true;
        _cleanedUp = false;

        // Material swap
        if (_target.sr != null)
        {
            // Captured even when poisonedMaterial is null, so Expire restores whatever was on the
            // renderer at attach time.
            _originalMat = _target.sr.material;
            if (poisonedMaterial != null)
                _target.sr.material = poisonedMaterial;
        }

        // Listen for respawn & progression to do the point penalty
        _dyn = _target.GetComponent<DynamicAfterBonksBehavior>();
        if (_dyn != null)
        {
            // This subscription must be removed in Expire or OnDisable, or the handler stays on
            // the cabbage's behavior after this object is pooled.
            _dyn.RespawnAndProgressEvent += OnRespawnAndProgress;
        }

        UpdateCountdownText();
        gameObject.SetActive(true);
    }

    void Update()
    {
        if (!_active)
            return;

        // Refreshed before the pause and state checks, so the text still updates while the timer
        // is frozen.
        UpdateCountdownText();

        // Pause logic
        if (Singleton.Instance != null && Singleton.Instance.pauseManager.isPaused)
            return;

        // Only tick during bounce state
        if (!GameStateMachine.IsInBounceState())
            return;

        // Time only drains while unpaused and in the bounce state.
        _timeLeft -= Time.deltaTime;
        if (_timeLeft <= 0f)
        {
            Expire();
            return;
        }
    }

    private void UpdateCountdownText()
    {
        if (countdownText == null) return;
        countdownText.text = string.Format("{0:0.0}s", Mathf.Max(0f, _timeLeft));
    }

    private void OnRespawnAndProgress(DynamicAfterBonksBehavior.RespawnAndProgressParams p)
    {
        // Make sure it's the same cabbage we poisoned
        if (!_active || p == null || p.cabbage != _target)
            return;

        var gsm = GameSingleton.Instance?.gameStateMachine;
        if (gsm == null || _target == null) return;

        double cur = _target.points;
        // A cabbage with no points costs nothing, and no effects or floater are shown.
        if (cur == 0)
        {
            return;
        }
        
        
        // Penalty is twice the cabbage's points: a 40-point cabbage removes 80 from the bank.
        double penalty = 2 * cur;

        // Subtract from bank
        gsm.BankPoints(-penalty);

        // Spawn both a floater and sfx at the cabbage’s fall-through position.
        Vector3 fxPos = p.fallThroughWorldPos;

        if (fallThroughVFX != null)
        {
            fallThroughVFX.Spawn(fxPos, Quaternion.identity);
        }
        if (fallThroughSFX != null)
        {
            fallThroughSFX.Play(fxPos);
        }

        string numText = "-" + Helpers.FormatWithSuffix(penalty);
        Singleton.Instance.floaterManager.SpawnSpriteFloater(
            numText,
            fxPos,
            floaterIcon,
            floaterColor,
            floaterScale,
            false
        );
    }

    public void Expire()
    {
        // Repeat calls return here, so a second Expire cannot request a second pool return.
        if (_cleanedUp) return;
        _cleanedUp = true;

        // Unsubscribe from respawn event
        if (_dyn != null)
        {
            _dyn.RespawnAndProgressEvent -= OnRespawnAndProgress;
            _dyn = null;
        }

        // restore material
        if (_target != null && _target.sr != null && _originalMat != null)
        {
            _target.sr.material = _originalMat;
        }

        _active = false;

        // Return self to pool via pooled prefab reference
        if (selfPooledData != null)
        {
            GameSingleton.Instance?.objectPoolManager?.ReturnToPoolDeferred(selfPooledData, gameObject);
        }
        else
        {
            // Fallback
            gameObject.SetActive(false);
        }

        _target = null;

        // Keep cannonical references; discard our per-attach material copy
        _originalMat = null;
    }

    private void OnEnable()
    {
    }

    /// <summary>
    /// Covers disabling without Expire by doing the same unsubscribe and material restore, without
    /// returning to the pool.
    /// </summary>
    private void OnDisable()
    {
        // Defensive: if disabled without Expire, still unsubscribe to avoid leaks.
        if (_active && !_cleanedUp)
        {
            if (_dyn != null)
            {
                _dyn.RespawnAndProgressEvent -= OnRespawnAndProgress;
                _dyn = null;
            }
            if (_target != null && _target.sr != null && _originalMat != null)
            {
                _target.sr.material = _originalMat;
            }
            _active = false;
            _cleanedUp = true;
        }
    }

    private void ReturnSelfToPool()
    {
        if (selfPooledData != null)
        {
            GameSingleton.Instance?.objectPoolManager?.ReturnToPoolDeferred(selfPooledData, gameObject);
        }
        else
        {
            gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Spawn a PoisonBehavior prefab from its PooledObjectData, pooled object data that is stored on Singleton.Instance.prefabReferences.poisonBehavior
    /// </summary>
    public static PoisonBehavior AddPoisonToCabbage(Cabbage c)
    {
        if (c == null)
        {
            Debug.LogWarning("[PoisonBehavior] AddPoisonToCabbage called with null Cabbage.");
            return null;
        }
        
        PooledObjectData data = Singleton.Instance?.prefabReferences?.poisonBehavior;
        if (data == null)
        {
            Debug.LogWarning("[PoisonBehavior] prefabReferences.poisonBehavior is not assigned on Singleton.");
            return null;
        }

        // Spawn one instance; specific values set in the prefab Inspector.
        GameObject go = data.Spawn(c.transform.position, Quaternion.identity);
        if (go == null)
        {
            Debug.LogWarning("[PoisonBehavior] Failed to spawn poisonBehavior pooled object.");
            return null;
        }

        var pb = go.GetComponent<PoisonBehavior>();
        if (pb == null)
        {
            Debug.LogWarning("[PoisonBehavior] Spawned object is missing PoisonBehavior.");
            return null;
        }

        // Cache the reference for future ReturnToPool call
        if (pb.selfPooledData == null)
        {
            // Without this, Expire and ReturnSelfToPool would only deactivate the object instead
            // of returning it to the pool.
            pb.selfPooledData = data;
        }

        pb.AttachTo(c);

        return pb;
    }
}
