/*
 * When triggered, asks the game state machine to make every cabbage bonkable again, and does
 * nothing if no game state machine exists.
 */
using System;
using UnityEngine;

[Serializable]
public class MakeAllCabbagesBonkableItemEffect : ItemEffect
{
    public override void TriggerItemEffect(TriggerContext tc)
    {
        GameStateMachine gsm = GameSingleton.Instance?.gameStateMachine;
        if (gsm == null) return;

        gsm.MakeAllCabbagesBonkable();
    }

    public override string GetDescription()
    {
        return "Make all cabbages bonkable again.";
    }
}
