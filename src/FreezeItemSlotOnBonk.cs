/*
 * Freezes one of the item manager's slots for a set time when bonked, and can also make that slot
 * untouchable. OnSpawn picks a random slot index and shows it on a label. Bonk wraps that index
 * into the current slot count, skips a slot that is already frozen, and starts FreezeRoutine. The
 * routine freezes the slot, waits out the duration in unpaused time, then undoes both changes. The
 * frozen index and flags are kept so ForceUnfreezeSelectedSlot can undo them early: on removal,
 * disable or destroy, or when the game state machine leaves the scoring or bounce state.
 */
using System.Collections;
using TMPro;
using UnityEngine;

public class FreezeItemSlotOnBonk : MonoBehaviour, IBonkable, ISpawnBehavior
{
    [Header("Freeze Settings")]
    [Tooltip("How long to freeze the selected slot when this is bonked.")]
    public float freezeDuration = 5f;

    [Tooltip("If true, also mark the slot untouchable while frozen, then restore when unfrozen.")]
    public bool makeUntouchableWhileFrozen = true;

    /// <summary>
    /// -1 means no slot has been picked yet. Bonk still accepts it, because the wrap below turns it
    /// into slot 1 of any list of two or more.
    /// </summary>
    [SerializeField]
    private int targetSlotIndex = -1;

    [Header("UI")]
    [Tooltip("Optional label to display the chosen slot index (1-8).")]
    public TMP_Text slotLabel;
    public bool ballOnly;



    // Internal
    private Coroutine activeFreezeRoutine;
    private bool slotIsFrozen;
    /// <summary>
    /// Records whether this instance set the slot untouchable, so only a change it made is
    /// reverted.
    /// </summary>
    private bool untouchableWasApplied;
    private int frozenSlotIndex = -1;

    // Pick the shadow slot index once (on spawn) so highlight & target match
    public void OnSpawn()
    {
        // The integer Range excludes its upper bound, so the pick is 0 to 7. The label then shows
        // 1 to 8.
        targetSlotIndex = UnityEngine.Random.Range(0, 8);
        UpdateSlotLabel();
    }

    private void UpdateSlotLabel()
    {
        if (slotLabel != null)
        {
            // Display 1-8 to the player while storing 0-7 internally
            slotLabel.text = (targetSlotIndex + 1).ToString();
        }
    }

    public void Bonk(BonkParams bp)
    {
if (ballOnly)
        {
            // When ballOnly is set, bonks not flagged treatAsBall do nothing.
            if (!bp.treatAsBall)
            {
                return;
            }
        }
        var im = Singleton.Instance?.itemManager;
        if (im == null || im.itemSlots == null || im.itemSlots.Count == 0)
            return;

        int count = im.itemSlots.Count;
        // With 8 picked indices but only 5 slots, index 6 wraps to 1. Abs keeps the unset -1 from
        // producing a negative index.
        int targetIndex = Mathf.Abs(targetSlotIndex) % count; // clamp/wrap

        var slot = im.itemSlots[targetIndex];
        // A slot already frozen by anything is left alone. Its timer is not restarted or stacked.
        if (slot != null && slot.isFrozen) return;

        StartFreeze(im, targetIndex);
    }

    public GameObject GetGameObject()
    {
        return gameObject;
    }

    public void Remove()
    {
        // Safety: if we get removed while frozen, unfreeze now.
        ForceUnfreezeSelectedSlot();
        // The unfreeze runs before deactivation so the slot is restored even though OnDisable
        // would also try.
        gameObject.SetActive(false);
    }

    private void StartFreeze(ItemManager im, int index)
    {
        if (index < 0 || index >= im.itemSlots.Count) return;

        // Stop any existing unfreeze timer (should be rare due to guard)
        if (activeFreezeRoutine != null)
            StopCoroutine(activeFreezeRoutine);

        // Only one timer per instance exists at a time. A new freeze replaces the previous
        // coroutine.
        activeFreezeRoutine = StartCoroutine(FreezeRoutine(im, index, freezeDuration));
    }

    private IEnumerator FreezeRoutine(ItemManager im, int index, float duration)
    {
        // Apply
        im.FreezeItemSlot(index);
        frozenSlotIndex = index;
        slotIsFrozen = true;

        if (makeUntouchableWhileFrozen)
        {
            im.SetSlotUntouchable(index, true);
            // Set only after the call, so the undo path reverts untouchability only when it was
            // actually applied.
            untouchableWasApplied = true;
        }

        // Wait (respect pause)
        float t = 0f;
        while (t < duration)
        {
            // If the object goes inactive mid-wait, the routine exits here without undoing. The
            // OnDisable path is what restores the slot.
            if (!gameObject.activeInHierarchy) yield break;
            // Paused frames skip the timer increment, so the freeze lasts freezeDuration seconds
            // of unpaused play.
            if (PauseManager.IsPaused()) { yield return null; continue; }

            t += Time.deltaTime;
            yield return null;
        }

        // Remove
        im.UnfreezeItemSlot(index);
        if (untouchableWasApplied)
        {
            im.SetSlotUntouchable(index, false);
            untouchableWasApplied = false;
        }

        slotIsFrozen = false;
        frozenSlotIndex = -1;
        // Clearing the routine handle marks that no freeze is pending, so a later
        // ForceUnfreezeSelectedSlot only has state to reset, not a coroutine to stop.
        activeFreezeRoutine = null;
    }

    private void ForceUnfreezeSelectedSlot()
    {
        var im = Singleton.Instance? .itemManager;

        // The slot is only unfrozen if this instance froze it. The index is rechecked against the
        // current slot count before use.
        if (slotIsFrozen && im != null && im.itemSlots != null && im.itemSlots.Count > 0)
        {
            if (frozenSlotIndex >= 0 && frozenSlotIndex < im.itemSlots.Count)
            {
                im.UnfreezeItemSlot(frozenSlotIndex);
                if (untouchableWasApplied)
                {
                    im.SetSlotUntouchable(frozenSlotIndex, false);
                    untouchableWasApplied = false;
                }
            }

            // The flags are cleared even when the index no longer fits the list, so this instance
            // does not keep claiming a slot.
            slotIsFrozen = false;
            frozenSlotIndex = -1;
        }

        // Stopping the routine stops its timer from unfreezing the same slot a second time after
        // this early undo.
        if (activeFreezeRoutine != null)
        {
            StopCoroutine(activeFreezeRoutine);
            activeFreezeRoutine = null;
        }
    }

    void OnEnable()
    {
        // Subscribed only while enabled, so a disabled instance does not react to state changes.
        GameStateMachine.ExitingScoringAction += OnExitingScoring;
        GameStateMachine.ExitingBounceStateAction += OnExitingBounce;
    }

    void OnDisable()
    {
        GameStateMachine.ExitingScoringAction -= OnExitingScoring;
        GameStateMachine.ExitingBounceStateAction -= OnExitingBounce;
        ForceUnfreezeSelectedSlot();
    }

    void OnDestroy()
    {
        GameStateMachine.ExitingScoringAction -= OnExitingScoring;
        // Unsubscribing and unfreezing again is harmless after OnDisable, because removing a
        // handler that is not attached has no effect, and the cleared flags make the unfreeze skip
        // its undo.
        GameStateMachine.ExitingBounceStateAction -= OnExitingBounce;
        ForceUnfreezeSelectedSlot();
    }

    void OnExitingScoring()
    {
        // Leaving the scoring state ends any freeze this instance holds, even if its timer has not
        // run out.
        ForceUnfreezeSelectedSlot();
    }


    void OnExitingBounce()
    {
        // Leaving the bounce state ends the freeze the same way, so no frozen slot lasts past the
        // bounce phase.
        ForceUnfreezeSelectedSlot();
    }
}
