using MoreMountains.Feedbacks;
using TMPro;
using UnityEngine;

/// <summary>
/// The object an item is shown in: its icon, its extra text (counters, timers) and the feel played when it fires.
/// ItemManager.GenerateItemWithWrapper makes one around each item it makes. The player's press on it (delivered by
/// ButtonBehaviorManager to a collider on the wrapper or the item) takes an offered item (ItemManager.TakeItem).
/// </summary>
public class ItemWrapper : MonoBehaviour, IButtonBehavior
{
    public Item item;
    public SpriteRenderer iconRenderer;
    public TMP_Text extraText;
    public MMF_Player triggerFeel;
    public MMF_Player extraTextFeel;

    public void ButtonDown() => Singleton.Instance.itemManager.TakeItem(item);

    /// <summary>
    /// Shows the item's current look: its icon and a see-through ghost.
    /// </summary>
    public void Refresh()
    {
        if (item == null || iconRenderer == null) return;
        iconRenderer.sprite = item.GetImage();
        iconRenderer.color = item.isGhost ? item.ghostColor : Color.white;
    }
}
