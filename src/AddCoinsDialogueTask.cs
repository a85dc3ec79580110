/*
 * Dialogue step that adds a fixed coin amount, plays the coins-gained UI animation, then waits one
 * second.
 */
using UnityEngine;

public class AddCoinsDialogueTask : DialogueTask
{
    public int coinAmount;

    public override System.Collections.IEnumerator RunTask(DialogueContext dc)
    {
        Singleton.Instance.playerStats.AddCoins(coinAmount, false);
        Singleton.Instance.uiManager.DisplayCoinsGainedAnimation(coinAmount);
        yield return new WaitForSeconds(1);
    }
}
