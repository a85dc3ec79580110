/*
 * While enabled, listens for spawned cabbages. When the spawned one is owningCabbage, it adds the
 * player's catYarnBallPointAdd stat to that cabbage's bonk multiplier.
 */
using UnityEngine;

public class AddYarnBonkMultOnEnable : MonoBehaviour
{
    public Cabbage owningCabbage;

    private void OnEnable()
    {
        Cabbage.CabbageSpawnedEvent += OnCabbageSpawned;
    }

    private void OnDisable()
    {
        Cabbage.CabbageSpawnedEvent -= OnCabbageSpawned;
    }

    private void OnCabbageSpawned(Cabbage c)
    {
        if (c != owningCabbage) return;

        c.AddBonkMultiplier(Singleton.Instance.playerStats.catYarnBallPointAdd);
    }
}
