/*
 * Sets the launcher's launch speed each time the board finishes populating.
 */
using UnityEngine;

public class LaunchVelocityModifier : GameModifier
{
    public float launchSpeedOverride = 10f;

    public override void OnBoardFinishedPopulating(GameStateMachine gsm)
    {
        gsm.launcher.SetLaunchSpeed(launchSpeedOverride);
    }
}
