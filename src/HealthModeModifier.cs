using UnityEngine;

public class HealthModeModifier : GameModifier
{
    public bool enableHealthMode = true;
    public DifficultyDouble startingHealth;

    /// <summary>
    /// Health mode is set when the modifier is added and on each board that starts while it is active; removal
    /// always disables it, whatever enableHealthMode was.
    /// </summary>
    public override void OnStateMachineStart(GameStateMachine gsm) => OnModAdd(gsm);

    public override void OnModAdd(GameStateMachine gsm)
    {
        if (gsm == null) return;
        if (enableHealthMode)
        {
            gsm.SetHealthMode(startingHealth.GetDouble());
        }
        else
        {
            gsm.DisableHealthMode();
        }
    }

    public override void RemoveModifier(GameStateMachine gsm)
    {
        if (gsm == null) return;
        gsm.DisableHealthMode();
    }
}
