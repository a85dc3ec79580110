/*
 * Dialogue step that fills boss slots with items. It first clears existing boss slots if asked,
 * and ends early if the item manager is absent. It then puts the item manager into boss mode. For
 * each non-null prefab it builds a wrapped item, spawns a boss slot and places the item in it,
 * pausing between spawns.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class AddBossItemsDialogueTask : DialogueTask
{
    [Tooltip("Prefabs of Items to give to the boss. Each will get its own boss slot.")]
    public List<Item> items = new List<Item>();

    [Tooltip("Clear any existing boss slots before spawning new ones.")]
    public bool clearCurrentBossItems = true;

    [Tooltip("If true, spawned boss slots are untouchable (player cannot move items from/to them).")]
    public bool setUntouchable = true;

    [Tooltip("Delay (seconds) between each boss slot spawn.")]
    [Min(0f)] public float perSpawnDelay = 0.1f;

    public override IEnumerator RunTask(DialogueContext dc)
    {
        var im = Singleton.Instance?.itemManager;
        if (im == null)
        {
            Debug.LogWarning("[AddBossItemsDialogueTask] ItemManager not found.");
            yield break;
        }

        // 1) Optional wipe
        if (clearCurrentBossItems)
        {
            im.ClearBossSlots();
            yield return null;
        }

        // A null or empty list stops here, after any wipe, so boss mode is never entered.
        if (items == null || items.Count == 0)
            yield break;

        ItemManager itemManager = Singleton.Instance.itemManager;
        itemManager.EnterBossMode(null);

        // 2) Spawn in sequence
        for (int i = 0; i < items.Count; i++)
        {
            var prefab = items[i];
            if (prefab == null) continue;
            var item = im.GenerateItemWithWrapper(prefab, new Vector2());
            // The item already exists at this point, so a failed slot leaves an item with no slot,
            // and that item is destroyed below.
            var slot = im.SpawnBossSlot(null, setUntouchable);
            if (slot == null)
            {
                Debug.LogWarning("[AddBossItemsDialogueTask] SpawnBossSlot returned null.");
                //destroy the item GameObject if spawning failed
                if (item != null && item.itemWrapper != null)
                    GameObject.Destroy(item.itemWrapper.gameObject);
                continue;
            }
            im.AddItemToSlot(item, slot);

            // A delay of zero still yields one frame per placed item. Skipped null prefabs and
            // failed slots add no wait.
            if (perSpawnDelay > 0f)
                yield return new WaitForSeconds(perSpawnDelay);
            else
                yield return null; // stagger by one frame
        }
    }


}
