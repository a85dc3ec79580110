/*
 * Asks the run manager to start a new run using its current run data and "Map".
 */
using UnityEngine;

public class NewRunButton : MonoBehaviour
{
    public void StartNewRun()
    {
        Singleton.Instance.runManager
            .StartNewRun(Singleton.Instance.runManager.currentRunData, "Map");
    }
}
