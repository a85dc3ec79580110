/*
 * Animates a chain of bones with a traveling sine wave in Z rotation, applied on top of each
 * bone's captured base rotation. Setup can collect every descendant transform depth-first, then
 * records each bone's local rotation. Each Update computes a per-bone target from the time, the
 * bone's fraction along the chain and the amplitude curve, clamps it and eases toward it. It also
 * runs in edit mode, using a fixed synthetic time step.
 */
using UnityEngine;
using System.Collections.Generic;

[ExecuteAlways]
public class TentacleSpriteSkinAnimator : MonoBehaviour
{
    [Header("Bones (root → tip)")]
    [Tooltip("If true, collects children once in Awake. After that, the list is fixed until you Rebake.")]
    public bool autoCollectBonesOnce = true;
    public List<Transform> bones = new List<Transform>();

    [Header("Wiggle")]
    [Tooltip("Tip wiggle amplitude in DEGREES (before falloff).")]
    [Min(0f)] public float tipAmplitudeDeg = 10f;

    [Tooltip("Amplitude falloff from root(s=0) to tip(s=1). Keep near 0 at root to anchor it.")]
    public AnimationCurve amplitudeOverLength = AnimationCurve.EaseInOut(0, 0, 1, 1);

    [Tooltip("How many sine cycles from root to tip.")]
    [Min(0f)] public float cyclesAlongTentacle = 1f;

    [Tooltip("Oscillation speed in Hz.")]
    [Min(0f)] public float frequency = 1f;

    [Header("Safety")]
    [Tooltip("Hard clamp: max deviation (±degrees) any bone may rotate away from its BASE pose.")]
    [Min(0f)] public float maxDeviationDeg = 25f;

    [Tooltip("Extra clamp just for the first bone (added after maxDeviationDeg). Set 0 to ignore.")]
    [Min(0f)] public float rootExtraClampDeg = 10f;

    [Header("Timing / Preview")]
    [Tooltip("Smooth rotation toward target. 0 = snap. 10–20 = gentle.")]
    [Min(0f)] public float rotationSmoothing = 12f;

    [Tooltip("Include inactive children during the one-time auto-collect.")]
    public bool includeInactiveChildren = false;

    [Tooltip("Extra global phase (radians).")]
    public float globalPhaseOffset = 0f;

    public bool useUnscaledTime = false;
    public bool animateInEditMode = true;

    // --- internals ---
    private readonly List<Quaternion> _baseLocalRot = new List<Quaternion>();
    private bool _captured = false;
    private float _tSynth = 0f; // synthetic time for edit mode

    private void Awake()
    {
        // Apart from the rebake menu command, this is the only caller that lets auto-collection
        // replace the bone list.
        CaptureSetupIfNeeded(oneTimeAutoCollect: true);
    }

    private void OnEnable()
    {
        // Restarts edit-mode time on enable, so the preview wave begins near phase zero.
        if (!Application.isPlaying) _tSynth = 0f;
    }

    private void Update()
    {
        // In edit mode, only run when explicitly allowed.
        if (!Application.isPlaying && !animateInEditMode)
            return;

        if (bones == null || bones.Count < 1)
            return;

        if (!_captured)
            CaptureSetupIfNeeded(oneTimeAutoCollect: false);

        // Delta time during play; synthesize during edit mode so the inspector animates.
        float dt = useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;
        // Edit mode advances a fixed 1/60 s per Update, whatever the real frame timing.
        if (!Application.isPlaying)
            dt = 1f / 60f;

        _tSynth += dt;

        float phase = useUnscaledTime ? Time.unscaledTime : Time.time;
        if (!Application.isPlaying)
            phase = _tSynth;

        // This easing does not depend on frame rate: at a smoothing of 12 and dt of 1/60, blend =
        // 1 - e^-0.2 ≈ 0.18 of the remaining gap each frame.
        float blend = (rotationSmoothing <= 0f) ? 1f : 1f - Mathf.Exp(-rotationSmoothing * dt);

        // Targets index _baseLocalRot in step with bones, and each capture rebuilds that list to
        // the same length as bones.
        int n = bones.Count;
        for (int i = 0; i < n; i++)
        {
            var bone = bones[i];
            if (!bone) continue;

            // s runs from 0 at the root to 1 at the tip; with 5 bones, bone 2 gets s = 0.5.
            float s = (n > 1) ? (float)i / (n - 1) : 0f;

            // Amplitude
            float ampDeg = tipAmplitudeDeg * Mathf.Max(0f, amplitudeOverLength.Evaluate(s));

            // Wave phase: root→tip traveling wave + global time
            float angleRad = 2f * Mathf.PI * (frequency * phase - cyclesAlongTentacle * s) + globalPhaseOffset;

            // Offset around Z (2D-friendly)
            float wiggle = ampDeg * Mathf.Sin(angleRad);

            // Safety clamp to per-bone max
            float clampTo = maxDeviationDeg;
            // The root's limit is maxDeviationDeg minus rootExtraClampDeg, floored at 0; with 25
            // and 10, the root may move only ±15 degrees.
            if (i == 0 && rootExtraClampDeg > 0f)
                clampTo = Mathf.Max(0f, maxDeviationDeg - rootExtraClampDeg);

            // Clamping happens before smoothing, so the target itself never goes past the limit.
            wiggle = Mathf.Clamp(wiggle, -clampTo, clampTo);

            // Target = base * extra Z rotation
            Quaternion target = _baseLocalRot[i] * Quaternion.AngleAxis(wiggle, Vector3.forward);

            // Smooth toward target
            if (blend >= 0.9999f)
                bone.localRotation = target;
            else
                bone.localRotation = Quaternion.Slerp(bone.localRotation, target, blend);
        }
    }

    // --- Public controls ---

    [ContextMenu("Rebake From Current Pose")]
    public void RebakeFromCurrentPose()
    {
        // Records base rotations again from the current pose without touching the bone list.
        CaptureSetup(forceCollect: false);
    }

    [ContextMenu("Rebake & Auto-Collect Children")]
    public void RebakeAndAutoCollect()
    {
        // Collects even when autoCollectBonesOnce is off, then captures the poses of the new list.
        AutoCollectChildren();
        CaptureSetup(forceCollect: false);
    }

    private void CaptureSetupIfNeeded(bool oneTimeAutoCollect)
    {
        if (autoCollectBonesOnce && oneTimeAutoCollect)
            AutoCollectChildren();

        CaptureSetup(forceCollect: false);
    }

    private void CaptureSetup(bool forceCollect)
    {
        if (forceCollect && autoCollectBonesOnce)
            AutoCollectChildren();

        _baseLocalRot.Clear();

        if (bones == null)
            bones = new List<Transform>();

        for (int i = 0; i < bones.Count; i++)
        {
            var t = bones[i];
            // A missing bone gets an identity placeholder so that indices stay aligned with bones.
            _baseLocalRot.Add(t ? t.localRotation : Quaternion.identity);
        }

        _captured = true;
    }

    private void AutoCollectChildren()
    {
        if (bones == null) bones = new List<Transform>();
        // Replaces any bones that were assigned by hand.
        bones.Clear();

        var stack = new Stack<Transform>();
        // Walks depth-first from this transform and excludes the transform itself, so bones ends
        // up holding qualifying descendants in pre-order.
        stack.Push(this.transform);

        while (stack.Count > 0)
        {
            var t = stack.Pop();
            if (t != this.transform)
            {
                // Children of an inactive object are still walked, but since they are also
                // inactive in the hierarchy, they are added only when includeInactiveChildren is
                // set.
                if (includeInactiveChildren || t.gameObject.activeInHierarchy)
                    bones.Add(t);
            }

            // push children in reverse to keep natural order
            for (int i = t.childCount - 1; i >= 0; i--)
                stack.Push(t.GetChild(i));
        }
    }
}
