using System;
using UnityEngine;
using UnityEngine.Localization;
using static GameStateMachine;

[Serializable]
public class FillSlotsWithCabbageEffect : ItemEffect
{
    [Tooltip("Number of empty slots to fill with cabbages")]
    public int slotsToFill = 1;
    
    /// <summary>
    /// Static and shared; GetDescription sets amount on every call.
    /// </summary>
    static SmartDescription smartDesc = new SmartDescription
    {
        templateLoc = new LocalizedString("Effects", "FillSlotsWithCabbage")
    };

    /// <summary>
    /// On load, fill any truly empty consumable slots with "cabbage".
    /// </summary>
    public override void TriggerItemEffect(TriggerContext tc)
    {
        // grab the GameStateMachine
        GameStateMachine gsm = GameSingleton.Instance.gameStateMachine;

        if (gsm == null)
        {
            Debug.LogWarning("FillSlotsWithCabbageEffect: GameStateMachine not found.");
            return;
        }

        // Hard-set "cabbage" into exactly `slotsToFill` empty slots, 
        // each filled after 0.5s
        int slots = Mathf.RoundToInt(slotsToFill * (float)powerMult);
        gsm.FillRandomSlots(slots, 0.5f);
    }

    // Dynamic text, showing the slot count
    public override string GetDescription()
    {
        
        // Must use the same formula as TriggerItemEffect so the shown count matches the slots
        // filled.
        int total = Mathf.RoundToInt(slotsToFill * (float)powerMult);
        smartDesc.amount = total;
        
        return smartDesc.GetDescription();
    }
}
