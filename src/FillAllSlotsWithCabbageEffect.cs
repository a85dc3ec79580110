using System;
using UnityEngine;
using UnityEngine.Localization;

[Serializable]
public class FillAllSlotsWithCabbageEffect : ItemEffect
{
    static SmartDescription smartDesc = new SmartDescription
    {
        templateLoc = new LocalizedString("Effects", "FillAllSlotsWithCabbage")
    };
    
    /// <summary>
    /// On load, fill all truly empty consumable slots with "cabbage"
    /// using the new GameStateMachine.FillAllSlots method.
    /// </summary>
    public override void TriggerItemEffect(TriggerContext tc)
    {
        GameStateMachine gsm = GameSingleton.Instance.gameStateMachine;
        // Without a state machine the effect logs a warning and fills nothing.
        if (gsm == null)
        {
            Debug.LogWarning("FillAllSlotsWithCabbageEffect: GameStateMachine not found.");
            return;
        }

        // new fill method
        // in half a second (0.5f) have slots begin filling
        gsm.FillAllSlots(delay: 0.5f);
        
    }
    
    /// <summary>
    /// The text takes no amount, since every empty slot is filled.
    /// </summary>
    public override string GetDescription()
    {
        return smartDesc.GetDescription();
    }
}
