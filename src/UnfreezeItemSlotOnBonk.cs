/*
 * A bonkable block tied to one item slot that frees the slot after enough bonks. Each bonk
 * subtracts the bonker's power from a countdown, refreshes the countdown text and plays feedback.
 * When the countdown reaches zero or below, it asks the item manager to unfreeze the slot, plays
 * break effects and hides the top-level parent. It shows the icon of the item in its slot,
 * refreshed on item-added events and on AssignSlot. OnSpawn clears that sprite, so a slot assigned
 * earlier stays blank until the next refresh.
 */
using MoreMountains.Feedbacks;
using TMPro;
using UnityEngine;

public class UnfreezeItemSlotOnBonk : MonoBehaviour, IBonkable, ISpawnBehavior
{
    [SerializeField]
    private int slotToUnfreeze;
    
    [SerializeField]
    public double bonksToUnfreeze;
    private double bonkCountdown;

    [SerializeField] 
    public SpriteRenderer itemSpriteRenderer;

    void OnEnable()	
    {
	    // Pairing this with the unsubscribe in OnDisable keeps the static event from calling into
	    // a disabled block.
	    ItemManager.ItemAddedToSlotEvent += OnItemAddedToSlot;
    }
    void OnDisable()	
    {
	    ItemManager.ItemAddedToSlotEvent -= OnItemAddedToSlot;
    }
    private void OnItemAddedToSlot(Item item, ItemSlot slot)
    {
	    // Any slot's item-added event causes a refresh; the refresh always re-reads this block's
	    // own slot.
	    UpdateItemSprite();
    }

    private void UpdateItemSprite()
    {
	    Item item = Singleton.Instance.itemManager.GetItemInSlot(slotToUnfreeze);
	    if (item != null)
	    {
		    itemSpriteRenderer.sprite = item.icon;
	    }
	    else
	    {
		    itemSpriteRenderer.sprite = null;
	    }
    }

    public void AssignSlot(int slot)
    {
	    slotToUnfreeze = slot;
	    UpdateItemSprite();
    }
    

    public void SetBonksToUnfreeze(double newBonksToUnfreeze)
    {
	    // Sets both the threshold and the running countdown, so a value of 50 means 50 power's
	    // worth of bonks from now.
	    bonksToUnfreeze = newBonksToUnfreeze;
	    bonkCountdown = newBonksToUnfreeze;
	    UpdateCountdownText();
    }

    [SerializeField] public TMP_Text bonkCountdownText;
    void UpdateCountdownText()
    {
	    if (bonkCountdownText != null)
		    bonkCountdownText.text = Helpers.FormatWithSuffix(bonkCountdown);
    }

    [SerializeField] public PooledObjectData bonkVFX;
    [SerializeField] public MMF_Player bonkFeel;
    [SerializeField] public SFXInfo bonkSFX;
    public void Bonk(BonkParams bp)
    {
	    // Power can overshoot: a countdown of 10 with power 4 goes 6, 2, then -2, which breaks on
	    // the third bonk.
	    bonkCountdown -= bp.bonkerPower;
	    UpdateCountdownText();
	    bonkVFX?.Spawn(transform.position);
	    bonkSFX.Play(transform.position);
	    bonkFeel?.PlayFeedbacks();
	    
	    if (bonkCountdown <= 0)
	    {
		    UnfreezeSlot();
		    breakSFX.Play(transform.position);
		    if (breakVFX != null)
		    {
			    breakVFX.Spawn(transform.position);
		    }
		    // The parent is hidden rather than this object, so the whole block disappears.
		    topLevelParent.SetActive(false);
	    }
    }

    private void UnfreezeSlot()
    {
	    Singleton.Instance.itemManager.UnfreezeItemSlot(slotToUnfreeze);
    }

    public void Remove()
    {
    }

    [SerializeField] public SFXInfo breakSFX;
    [SerializeField] public PooledObjectData breakVFX;
    public GameObject GetGameObject()
    {
	    return gameObject;
    }
    public GameObject topLevelParent;
    public void OnSpawn()
    {
	    // Restores the full countdown from bonksToUnfreeze and clears the icon for the new spawn.
	    bonkCountdown = bonksToUnfreeze;
	    itemSpriteRenderer.sprite = null;
	    UpdateCountdownText();
    }
}
