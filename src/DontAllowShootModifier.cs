/*
 * Blocks firing once the board is populated and allows it again when the modifier is removed.
 */
using UnityEngine;

public class DontAllowShootModifier : GameModifier
{
    public override void OnBoardFinishedPopulating(GameStateMachine gsm)
    {
        if (gsm == null) return;
        gsm.AllowFiring(false);
    }

    public override void RemoveModifier(GameStateMachine gsm)
    {
        if (gsm == null) return;
        gsm.AllowFiring(true);
    }
}
