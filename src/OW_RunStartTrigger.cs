using UnityEngine;

public class OW_RunStartTrigger : MonoBehaviour
{
    public RunData runToStart;

    public string returnOverworldSceneName = "Overworld";

    public string returnSpawnId = "North";

    private void OnTriggerEnter2D(Collider2D other)
    {
        // Any OverworldCharacter starts the run, not only the player.
        if (other.GetComponent<OverworldCharacter>() == null)
            return;

        // Demo mode should only start the 'default' RunData.
        // If we're in demo mode and this trigger is pointing at something else, do nothing.
        var bm = Singleton.Instance?.buildManager;
        if (bm != null && bm.IsDemoMode())
        {
            // The name check ignores case, so "Default" also passes.
            if (runToStart == null || !string.Equals(runToStart.runDataName, "default", System.StringComparison.OrdinalIgnoreCase))
                return;
        }


        // Show the RunStart panel
        Singleton.Instance.menuManager.ShowPanel("RunStart");

        // Populate with the new RunData
        Singleton.Instance.menuManager
            .GetPanel<RunStartPanel>("RunStart")
            .PopulateRunStartPanel(runToStart);

        // Remember where to put the player if the run ends without victory (exit / water / lives-out).
        var om = Singleton.Instance?.overworldManager;
        if (om != null)
            om.SetRunReturnDestination(returnOverworldSceneName, returnSpawnId);
    }
}
