/*
 * When triggered, finds the owning item's slot in the item manager's flat slot list and treats
 * that list as a row-major grid with the manager's column count. It then gathers the slots above,
 * below, left and right of that slot, plus the item's own slot. Each occupied slot whose item
 * passes the type filters and allows trigger randomization has its trigger randomized, with
 * optional effects, sound and a localized floater at that item.
 */
using System.Collections.Generic;
using UnityEngine;


[System.Serializable]
public class RandomizeAdjacentTriggersEffect : ItemEffect
{
    private static SmartDescription triggerRandomizedDesc = new SmartDescription() { templateLoc = new UnityEngine.Localization.LocalizedString("Effects", "triggerRandomized") };
    private static SmartDescription descriptionDesc = new SmartDescription() { templateLoc = new UnityEngine.Localization.LocalizedString("Effects", "quantumLotus.desc") };

    [Header("Filtering")]
    [Tooltip("If true, will randomize Pets in the pet slot if it happens to be counted as adjacent (normally it is not part of the grid and will be ignored).")]
    public bool includePets = false;

    [Tooltip("If true, will also randomize Weapons in adjacent slots. If false, skips weapons.")]
    public bool includeWeapons = true;

    [Tooltip("If true, will also randomize Consumables in adjacent slots. If false, skips consumables.")]
    public bool includeConsumables = true;

    [Header("Feedback (optional)")]
    public SFXInfo randomizeSFX;
    public Color floaterColor = Color.purple;
    public PooledObjectData randomizeVFX;

    /// <summary>
    /// maxNeighbors counts only items actually randomized, including the owning item; empty or
    /// filtered-out slots do not use up the limit.
    /// </summary>
    [Header("Limits")]
    [Tooltip("Max neighbors to randomize per trigger (0 = no limit).")]
    public int maxNeighbors = 0;

    public override void TriggerItemEffect(TriggerContext tc)
    {
        if (owningItem == null)
            return;

        var im = Singleton.Instance?.itemManager;
        if (im == null || im.itemSlots == null || im.itemSlots.Count == 0)
            return;

        if (owningItem.currentItemSlot == null)
            return;

        int selfIdx = im.itemSlots.IndexOf(owningItem.currentItemSlot);
        if (selfIdx < 0)
            return;

        // Clamped to at least 1 so the row divisions below never divide by zero; with one column
        // every slot is its own row, so no left or right neighbor can qualify.
        int columns = Mathf.Max(1, im.columns);
        int slotCount = im.itemSlots.Count;

        List<int> neighborIndices = new List<int>(4);

        // Up and down only need bounds checks because moving a whole row keeps the column: with 4
        // columns and 10 slots, slot 5 gets 1 and 9.
        int up = selfIdx - columns;
        if (up >= 0)
            neighborIndices.Add(up);

        int down = selfIdx + columns;
        if (down < slotCount)
            neighborIndices.Add(down);

        int left = selfIdx - 1;
        // Integer division gives the row, so a left or right step that wraps onto another row is
        // rejected: with 4 columns, slot 4 is in row 1 but slot 3 is in row 0.
        if (left >= 0 && (left / columns) == (selfIdx / columns))
            neighborIndices.Add(left);

        int right = selfIdx + 1;
        if (right < slotCount && (right / columns) == (selfIdx / columns))
            neighborIndices.Add(right);

        // The owning item goes last, so it is the first one left out when the limit is reached.
        neighborIndices.Add(selfIdx);;

        int randomizedCount = 0;

        foreach (var idx in neighborIndices)
        {
            // Checked before each slot, so with maxNeighbors 2 only the first two eligible items
            // in up, down, left, right, self order are randomized.
            if (maxNeighbors > 0 && randomizedCount >= maxNeighbors)
                break;

            var neighborSlot = im.itemSlots[idx];
            if (neighborSlot == null)
                continue;

            var neighbor = neighborSlot.currentItem;
            if (neighbor == null)
                continue;

            // Weapons, consumables and pets pass only when their flag is set; Item and Perk types,
            // and any type not listed, always pass.
            switch (neighbor.itemType)
            {
                case Item.ItemType.Weapon:
                    if (!includeWeapons) continue;
                    break;

                case Item.ItemType.Consumable:
                    if (!includeConsumables) continue;
                    break;

                case Item.ItemType.Pet:
                    if (!includePets) continue;
                    break;
                case Item.ItemType.Item:
                    break;

                case Item.ItemType.Perk:
                    break;
            }


            // Checked after the type filter, so an item of an allowed type can still opt out.
            if (!neighbor.allowTriggerRandomization)
                continue;

            neighbor.RandomizeTrigger();
            randomizedCount++;

            // The visual and sound effects are optional and skipped when unset; the floater is
            // always shown at the randomized item in floaterColor.
            if (randomizeVFX!=null)
                randomizeVFX.Spawn(neighbor.transform.position);

            if (randomizeSFX != null)
                randomizeSFX.Play(neighbor.transform.position);


            Singleton.Instance.floaterManager.SpawnInfoFloater(
                triggerRandomizedDesc.GetDescription(),
                neighbor.transform.position,
                floaterColor
            );
        }
    }

    public override string GetDescription()
    {
        return descriptionDesc.GetDescription();
    }
}
