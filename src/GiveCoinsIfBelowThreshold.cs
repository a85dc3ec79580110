/*
 * Tops the player's coins up to coinThreshold. With a threshold of 10 and 3 coins it adds 7, and
 * at or above the threshold nothing changes.
 */
using System.Collections;
using UnityEngine;

public class GiveCoinsIfBelowThreshold : DialogueTask
{
    public int coinThreshold = 10;
    public override IEnumerator RunTask(DialogueContext dc)
    {
        if (Singleton.Instance.playerStats.coins < coinThreshold)
        {
            Singleton.Instance.playerStats.AddCoins(coinThreshold - Singleton.Instance.playerStats.coins);

        }
        yield break;
    }
}
