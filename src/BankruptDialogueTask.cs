using UnityEngine;
using System.Collections;
using Unity.Collections;

public class BankruptDialogueTask : DialogueTask
{
    public override IEnumerator RunTask(DialogueContext dc)
    {
        // The cast truncates coins to an int. For example, 250 coins gives -250, which brings the
        // balance to zero.
        int amount = -(int)Singleton.Instance.playerStats.coins; // negative to subtract
        Singleton.Instance.playerStats.AddCoins(amount, false);  // keepTotal = false so they don't gain total coins
        // The same negative amount drives the coin animation, so it shows the full loss.
        Singleton.Instance.uiManager.DisplayCoinsGainedAnimation(amount);
        yield return new WaitForSeconds(1f);
    }
}
