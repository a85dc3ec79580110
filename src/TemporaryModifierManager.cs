/*
 * Tracks temporary modifiers active during play. Each one is stored as a deep clone of its
 * template, together with its spawned icon, label and stack count. AddModifier either adds stacks
 * to an existing stackable entry with the same stacking key, or clones the template and spawns a
 * new icon under the grid parent. While enabled, game-state, run and item events are forwarded
 * through ConsumeWhere to every active modifier, and any that answers true is torn down and its
 * icon destroyed. Labels are refreshed after each hook so counters stay current, and
 * ConsumeOneStackAndMaybeRemove lets a modifier spend one stack and learn whether it has run out.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class TemporaryModifierManager : MonoBehaviour
{
    /// <summary>
    /// Pairs one cloned modifier with the icon objects created for it and its stack count; the list
    /// below holds one of these per icon.
    /// </summary>
    private class Active
    {
        public TemporaryModifier modifier; // deep-cloned instance
        public GameObject uiGO;
        public TMPro.TMP_Text text;
        public Image image;
        public int stacks;

        /// <summary>
        /// A new stackable template whose key equals an active entry's key merges into that entry
        /// instead of spawning another icon.
        /// </summary>
        public string Key => modifier != null ? modifier.GetStackingKey() : string.Empty;
    }

    [Header("UI")]
    [Tooltip("Parent with a GridLayoutGroup (or HorizontalLayoutGroup).")]
    public Transform iconGridParent;

    [Tooltip("A prefab with: Image (icon) and TMP_Text for the label.")]
    public GameObject iconPrefab;

    private readonly List<Active> _active = new();

    /// <summary>
    /// Subscriptions exist only while enabled and are mirrored in OnDisable, so a disabled manager
    /// forwards no game events to its modifiers.
    /// </summary>
    private void OnEnable()
    {
        GameStateMachine.BallFiredEarlyEvent += HandleBallFiredEarly;
        GameStateMachine.BoardFinishedPopulatingAction += HandleBoardFinishedPopulating;
        RunManager.RunEndedEvent += HandleRunEnded;
        ItemManager.ItemAddedToSlotEvent += HandleItemAdded;
        ItemManager.ItemPurchasedEvent += HandleItemPurchased;
    }

    private void OnDisable()
    {
        GameStateMachine.BallFiredEarlyEvent -= HandleBallFiredEarly;
        GameStateMachine.BoardFinishedPopulatingAction -= HandleBoardFinishedPopulating;
        RunManager.RunEndedEvent -= HandleRunEnded;
        ItemManager.ItemAddedToSlotEvent -= HandleItemAdded;
        ItemManager.ItemPurchasedEvent -= HandleItemPurchased;
    }

    /// <summary>
    /// Clone template, add UI, set up, and return instance.
    /// </summary>
    public TemporaryModifier AddModifier(TemporaryModifier template, int stacksToAdd = 1)
    {
        if (template == null) return null;
        // A zero or negative stack count adds nothing and returns null, the same as a null
        // template.
        if (stacksToAdd <= 0) return null;

        // Only stackable templates search for an existing entry; a non-stackable template always
        // gets its own clone and icon, even when an entry with the same key is active.
        if (template.stackable)
        {
            var key = template.GetStackingKey();
            for (int i = 0; i < _active.Count; ++i)
            {
                if (_active[i].Key == key)
                {
                    _active[i].stacks += stacksToAdd;
                    _active[i].modifier.OnStacksAdded(stacksToAdd);
                    
                    RefreshIconText(_active[i]);
                    
                    // The existing icon replays its feedback so the added stacks are visible even
                    // though no new icon appears.
                    var mmf = _active[i].uiGO.GetComponentInChildren<MoreMountains.Feedbacks.MMF_Player>(true);
                    if (mmf != null) mmf.PlayFeedbacks();

                    return _active[i].modifier;
                }
            }
        }

        // Callers get back this clone, never the template itself.
        var instance = Helpers.DeepClone(template);

        var go = Instantiate(iconPrefab, iconGridParent);
        var img = go.GetComponentInChildren<Image>(true);
        var txt = go.GetComponentInChildren<TMPro.TMP_Text>(true);
        var mmPlayer = go.GetComponentInChildren<MoreMountains.Feedbacks.MMF_Player>(true);
        if (mmPlayer != null) mmPlayer.PlayFeedbacks();
        
        if (img) img.sprite = template.icon;
        if (txt) txt.text = ""; // UI is updated via RefreshIconText

        var a = new Active { modifier = instance, uiGO = go, image = img, text = txt, stacks = Mathf.Max(1, stacksToAdd) };
        // The entry is listed before the modifier is initialized, and the first label refresh runs
        // only after initialization, so GetIconText sees the prepared modifier.
        _active.Add(a);

        // Let the modifier prepare itself (hook up manager/UI).
        instance.InitializeModifier(this, txt);
        
        // Set the initial text value.
        RefreshIconText(a);
        
        return instance;
    }

    /// <summary>Manually/auto remove and destroy UI.</summary>
    public void RemoveModifier(TemporaryModifier instance)
    {
        if (instance == null) return;
        // Walks backward so RemoveAt does not skip entries; every entry holding this instance is
        // removed, and an instance that is not tracked is ignored.
        for (int i = _active.Count - 1; i >= 0; --i)
        {
            if (_active[i].modifier == instance)
            {
                // The modifier's own teardown runs before its icon is destroyed and the entry is
                // dropped.
                _active[i].modifier.RemoveModifier();
                if (_active[i].uiGO) Destroy(_active[i].uiGO);
                _active.RemoveAt(i);
            }
        }
    }

    // ───────────────────────── Event handlers (broadcast to modifiers)
    private void HandleBallFiredEarly(Ball b)
        => ConsumeWhere(m => m.OnBallFiredEarly(b));

    private void HandleBoardFinishedPopulating()
        => ConsumeWhere(m => m.OnBoardFinishedPopulating(GameSingleton.Instance.gameStateMachine));

    private void HandleRunEnded()
        => ConsumeWhere(m => m.OnRunEnded());

    private void HandleItemAdded(Item item, ItemSlot slot)
        => ConsumeWhere(m => m.OnItemAddedToSlot(item, slot));

    private void HandleItemPurchased(Item item)
        => ConsumeWhere(m => m.OnItemPurchased(item));

    /// <summary>
    /// Run predicate on all active modifiers; remove those that return true.
    /// </summary>
    private void ConsumeWhere(System.Func<TemporaryModifier, bool> shouldRemove)
    {
        // Iterates from the end because a removal inside the loop shifts only entries that were
        // already visited.
        for (int i = _active.Count - 1; i >= 0; --i)
        {
            bool remove = shouldRemove(_active[i].modifier);
            RefreshIconText(_active[i]); // Update text in all cases for counters (e.g. 0/3, 1/3...).
            // Going through RemoveModifier runs the modifier's teardown and destroys its icon, not
            // just the list entry.
            if (remove) RemoveModifier(_active[i].modifier);
        }
    }

    /// <summary>Updates the icon text. If a modifier returns a non-empty value, it is used; otherwise falls back to stacks.</summary>
    private void RefreshIconText(Active a)
    {
        // Example: if GetIconText returns "1/3", that text is shown; if it returns null or empty
        // with 3 stacks, the label reads x3, and with 0 stacks it is blank.
        var v = a.modifier.GetIconText();
        if (!string.IsNullOrEmpty(v))
        {
            if (a.text) a.text.text = v;
            return;
        }
        // Fallback: generic stack counter
        if (a.text) a.text.text = a.stacks > 0 ? $"x{a.stacks}" : "";
    }

    /// <summary>Decrements the stacks of the given modifier and reports whether it should be removed.</summary>
    public bool ConsumeOneStackAndMaybeRemove(TemporaryModifier self)
    {
        for (int i = 0; i < _active.Count; ++i)
        {
            if (_active[i].modifier == self)
            {
                // Clamped at zero, so 1 becomes 0 and reports true, and a further call stays at 0
                // and still reports true.
                _active[i].stacks = Mathf.Max(0, _active[i].stacks - 1);
                RefreshIconText(_active[i]); // Ensures next value (e.g. 0/3) is shown.
                return _active[i].stacks <= 0; // true == remove
            }
        }
        // An instance this manager does not track also yields true.
        return true;
    }
}
