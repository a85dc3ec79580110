using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A prize wheel a dialogue spins: its segments take slices in proportion to their weights, laid clockwise from
/// the pointer at the top. A spin picks the winning segment by weight, turns the wheel a few full turns and eases to
/// stop with that slice's centre under the pointer, shows the segment's label in the dialogue box and runs its task.
/// </summary>
public class WheelSpinner : MonoBehaviour
{
    public List<WheelSegment> segments = new List<WheelSegment>();
    [Tooltip("The part that turns; this transform when empty.")]
    public Transform wheel;
    public float spinDuration = 3f;
    public int extraTurns = 4;
    public AnimationCurve spinCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

    Transform Wheel => wheel != null ? wheel : transform;

    float TotalWeight()
    {
        float total = 0f;
        foreach (WheelSegment s in segments) total += Mathf.Max(0f, s.weight);
        return total;
    }

    /// <summary>
    /// Clockwise angle from the top where segment index's slice starts, and its size, in degrees.
    /// </summary>
    public void GetSliceAngles(int index, out float start, out float size)
    {
        float total = TotalWeight();
        start = 0f;
        size = 0f;
        if (total <= 0f) return;
        for (int i = 0; i < index; i++) start += 360f * Mathf.Max(0f, segments[i].weight) / total;
        size = 360f * Mathf.Max(0f, segments[index].weight) / total;
    }

    /// <summary>
    /// A segment picked with chance weight / total weight; -1 when there is nothing to pick.
    /// </summary>
    public int PickSegmentIndex() => Helpers.PickWeightedIndex(segments, s => s.weight);

    public IEnumerator SpinRoutine(DialogueContext dc)
    {
        int index = PickSegmentIndex();
        if (index < 0) yield break;
        GetSliceAngles(index, out float start, out float size);

        // Turning the wheel counter-clockwise by a brings the slice at clockwise angle a under the pointer.
        float from = Wheel.localEulerAngles.z;
        float to = start + size * 0.5f + 360f * Mathf.Max(1, extraTurns);
        for (float t = 0f; t < spinDuration; t += Time.deltaTime)
        {
            Wheel.localEulerAngles = new Vector3(0f, 0f, Mathf.LerpUnclamped(from, to, spinCurve.Evaluate(t / spinDuration)));
            yield return null;
        }
        Wheel.localEulerAngles = new Vector3(0f, 0f, to % 360f);

        WheelSegment won = segments[index];
        string label = won.labelLoc != null && !won.labelLoc.IsEmpty ? won.labelLoc.GetLocalizedString() : won.label;
        if (dc != null && dc.dialogueBox != null)
            dc.dialogueBox.SetDialogueText(won.textPrefix + label, true);

        if (won.taskOnWin != null)
        {
            Task t = new Task(won.taskOnWin.RunTask(dc), true);
            while (t.Running) yield return null;
        }
    }
}
