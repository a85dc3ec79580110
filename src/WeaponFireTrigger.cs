/// <summary>
/// Fires a weapon item when the player presses weapon fire while balls are in play and the item is off cooldown; each
/// firing puts the item on its cooldown.
/// </summary>
public class WeaponFireTrigger : Trigger
{
    public override void InitializeTrigger(Item item)
    {
        base.InitializeTrigger(item);
        PlayerInputManager.weaponFireDownAction += WeaponFireDownListener;
    }

    public override void RemoveTrigger(Item item)
    {
        PlayerInputManager.weaponFireDownAction -= WeaponFireDownListener;
    }

    void WeaponFireDownListener()
    {
        if (!GameStateMachine.IsInBounceState() || owningItem.cooldownCounter > 0f) return;
        if (owningItem.TryTriggerItem()) owningItem.PutOnCooldown();
    }

    public override string GetTriggerDescription()
    {
        return LanguageManager.LocalizedOrFallback(LanguageManager.tapWeaponFire, "Tap Weapon Fire");
    }
}
