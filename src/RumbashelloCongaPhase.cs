/*
 * Holds the active cabbages in a hanging net during a phase. Once the state machine exists and a
 * net center is set, it gathers the active cabbages, switches point scoring off, can disable their
 * colliders, forces them dynamic and ties each to the net center with a spring joint. The
 * ordered-bonk event releases the net: joints are destroyed, colliders restored, cabbages forced
 * dynamic again, the net hidden and scoring turned back on. Disabling the component before release
 * undoes the joints, colliders and scoring in the same way. _started and _released let setup and
 * release each run at most once.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class RumbashelloCongaPhase : MonoBehaviour
{
    [Header("Net")]
    [Tooltip("Center object of the hanging net. Must have a Rigidbody2D.")]
    public Rigidbody2D netCenter;

    [Tooltip("Net visuals/parent to disable when releasing.")]
    public GameObject netObject;

    [Tooltip("Optional break force; <=0 means unbreakable.")]
    public float breakForce = 0f;

    [Tooltip("Optional break torque; <=0 means unbreakable.")]
    public float breakTorque = 0f;

    [Header("Spring Settings")]
    [Tooltip("How stiff the net pulls cabbages toward the center.")]
    public float springFrequency = 4f;

    [Tooltip("How fast the oscillations die out.")]
    public float springDampingRatio = 0.8f;

    [Tooltip("Fixed spring distance from each cabbage to netCenter (auto-config disabled).")]
    public float springDistance = 3f;

    [Header("Cabbage In-Net Behavior")]
    [Tooltip("Disable every Collider2D on the cabbage while netted so it can't be bonked.")]
    public bool disableAllCabbageCollidersWhileNetted = true;

    private readonly List<Cabbage> _cabbages = new List<Cabbage>();
    private readonly List<(Cabbage cab, SpringJoint2D joint)> _joints = new List<(Cabbage, SpringJoint2D)>();
    private readonly Dictionary<Cabbage, List<Collider2D>> _disabledForNet = new Dictionary<Cabbage, List<Collider2D>>();

    private bool _started;
    private bool _released;
    private bool _subscribed;

    private void OnEnable()
    {
        Subscribe();
        TryBegin();
    }

    private void Start()
    {
        // This retries setup for the case where the singleton or state machine was missing at
        // enable time; _started stops a second run.
        TryBegin();
    }

    private void OnDisable()
    {
        Unsubscribe();

        // Only an unreleased net needs this cleanup, because ReleaseNet has already restored
        // joints, colliders and scoring.
        if (!_released)
        {
            ReenableDisabledColliders();
            DestroyAllJoints();

            var sm = GameSingleton.Instance?.gameStateMachine;
            if (sm != null)
                sm.allowPointScoring = true;
        }
    }

    private void TryBegin()
    {
        // _started is never reset, so re-enabling the component after OnDisable does not rebuild
        // the net.
        if (_started) return;
        if (GameSingleton.Instance == null || GameSingleton.Instance.gameStateMachine == null)
            return;
        if (netCenter == null)
        {
            Debug.LogError("[RumbashelloCongaPhase] netCenter is not assigned (needs a Rigidbody2D).");
            return;
        }

        _started = true;

        var gsm = GameSingleton.Instance.gameStateMachine;

        _cabbages.Clear();
        // Refreshes the state machine's list before copying it, and keeps only non-null cabbages
        // that are active in the hierarchy.
        gsm.UpdateActiveCabbages();
        _cabbages.AddRange(gsm.activeCabbages.Where(c => c != null && c.gameObject.activeInHierarchy));

        gsm.allowPointScoring = false;

        AttachCabbagesToNet();
    }

    private void Subscribe()
    {
        // The flag prevents a second subscription, which would register the handler twice.
        if (_subscribed) return;
        OrderedBonkSequenceEffect.AllOrderedBonkablesHitEvent += OnAllOrderedBonkablesHit;
        _subscribed = true;
    }

    private void Unsubscribe()
    {
        if (!_subscribed) return;
        OrderedBonkSequenceEffect.AllOrderedBonkablesHitEvent -= OnAllOrderedBonkablesHit;
        _subscribed = false;
    }

    private void OnAllOrderedBonkablesHit()
    {
        ReleaseNet();
    }

    private void AttachCabbagesToNet()
    {
        _joints.Clear();
        _disabledForNet.Clear();

        foreach (var cab in _cabbages)
        {
            if (cab == null) continue;

            if (disableAllCabbageCollidersWhileNetted)
            {
                // Only colliders on active objects that are enabled right now get recorded, so
                // restoring later re-enables just those and leaves already-disabled ones off.
                var cols = cab.GetComponentsInChildren<Collider2D>(false).ToList();
                var disabledNow = new List<Collider2D>();
                foreach (var col in cols)
                {
                    if (col.enabled)
                    {
                        col.enabled = false;
                        disabledNow.Add(col);
                    }
                }
                _disabledForNet[cab] = disabledNow;
            }

            var dynBehaviour = cab.GetComponent<DynamicAfterBonksBehavior>();
            if (dynBehaviour != null)
                dynBehaviour.ForceDynamicNow();

            var cabRB = cab.GetComponent<Rigidbody2D>();
            // A cabbage without a Rigidbody2D still gets its collider and dynamic changes, but no
            // spring.
            if (cabRB == null)
            {
                Debug.LogWarning($"[RumbashelloCongaPhase] Cabbage '{cab.name}' has no Rigidbody2D; skipping spring.");
                continue;
            }

            var j = cab.gameObject.AddComponent<SpringJoint2D>();
            j.connectedBody = netCenter;

            // With auto-configure off, the rest length is the fixed springDistance rather than the
            // distance at the moment of attaching.
            j.autoConfigureDistance = false;
            j.distance = springDistance;

            // Frequency is floored at 0 and damping is clamped to 0..1; for example, a damping of
            // 1.5 becomes 1.
            j.frequency = Mathf.Max(0f, springFrequency);
            j.dampingRatio = Mathf.Clamp01(springDampingRatio);
            j.enableCollision = false;

            // Break limits are set only when they are positive; otherwise the joint keeps its
            // default limits.
            if (breakForce > 0f) j.breakForce = breakForce;
            if (breakTorque > 0f) j.breakTorque = breakTorque;

            _joints.Add((cab, j));
        }
    }

    private void ReleaseNet()
    {
        if (_released) return;
        _released = true;

        DestroyAllJoints();
        ReenableDisabledColliders();

        foreach (var cab in _cabbages)
        {
            if (cab == null) continue;
            var dyn = cab.GetComponent<DynamicAfterBonksBehavior>();
            if (dyn != null) dyn.ForceDynamicNow();
        }

        if (netObject != null) netObject.SetActive(false);

        var sm = GameSingleton.Instance?.gameStateMachine;
        if (sm != null)
            sm.allowPointScoring = true;
    }

    private void DestroyAllJoints()
    {
        foreach (var (cab, j) in _joints)
        {
            // Unity's object equality makes joints that were already destroyed compare equal to
            // null, so they are skipped.
            if (j != null) Destroy(j);
        }
        _joints.Clear();
    }

    private void ReenableDisabledColliders()
    {
        foreach (var kvp in _disabledForNet)
        {
            var list = kvp.Value;
            if (list == null) continue;

            foreach (var col in list)
            {
                if (col != null) col.enabled = true;
            }
        }
        _disabledForNet.Clear();
    }
}
