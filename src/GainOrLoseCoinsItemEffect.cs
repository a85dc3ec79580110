/*
 * Flips a weighted coin on each trigger to either give or take a random coin amount through the
 * player's stats, and when coins are lost it can also remove lives. The description picks one of
 * two shared localized templates and fills in the gain and loss chances, the maximum coin amount
 * and the maximum heart loss before rendering.
 */
using UnityEngine;

public class GainOrLoseCoinsItemEffect : ItemEffect
{
    /// <summary>
    /// Static, so every instance of this effect shares these two objects; GetDescription overwrites
    /// their amounts on each call right before rendering.
    /// </summary>
    static private SmartDescription descriptionLoc = new SmartDescription {
        templateLoc = new UnityEngine.Localization.LocalizedString {
            TableReference = "Effects",
            TableEntryReference = "gainOrLoseCoins.desc"
        }
    };
    static private SmartDescription descriptionHeartsLoc = new SmartDescription {
        templateLoc = new UnityEngine.Localization.LocalizedString {
            TableReference = "Effects",
            TableEntryReference = "gainOrLoseCoinsHearts.desc"
        }
    };

    [Header("Coins")]
    [Tooltip("Chance to gain coins instead of losing them.")]
    public float coinGainChance = 0.5f;

    [Tooltip("Amount added or removed (random between X and Y).")]
    public Vector2 addOrRemoveRange = new Vector2(0f, 10f);

    [Header("Optional Heart Loss (applies only when coins are lost)")]
    [Tooltip("If true, losing coins will also cause the player to lose hearts.")]
    public bool loseHeartOnLose = false;

    [Tooltip("When losing coins, lose a random number of hearts in this inclusive range.")]
    public Vector2Int loseHeartRange = new Vector2Int(1, 1);

    public override void TriggerItemEffect(TriggerContext tc)
    {
        // Both values are drawn on every trigger; because the test is rand <= coinGainChance, a
        // chance of 1 always gains and a negative chance always loses.
        float rand = Random.value;
        float amount = Random.Range(addOrRemoveRange.x, addOrRemoveRange.y);
        if (rand <= coinGainChance)
        {
            Singleton.Instance.playerStats.AddCoins(amount, true);
        }
        else
        {
            Singleton.Instance.playerStats.AddCoins(-amount, true);

            // Optional: lose between loseHeartRange.x and loseHeartRange.y hearts when coins are lost
            if (loseHeartOnLose)
            {
                // Clamps the range so min is at least 0 and max at least min: (-2, 2) rolls 0 to 2
                // hearts because the int Random.Range excludes its upper bound, (3, 1) always
                // takes 3, and a max of 0 takes none.
                int min = Mathf.Max(0, loseHeartRange.x);
                int max = Mathf.Max(min, loseHeartRange.y);
                int heartLosses = max > 0 ? Random.Range(min, max + 1) : 0;
                for (int i = 0; i < heartLosses; i++)
                {
                    Singleton.Instance.playerStats.RemoveLife();
                }
            }
        }
    }

    public override string GetDescription()
    {
        SmartDescription selectedDesc = loseHeartOnLose ? descriptionHeartsLoc : descriptionLoc;
        
        selectedDesc.amount = coinGainChance;
        selectedDesc.amount2 = 1 - coinGainChance;
        // Only the upper bounds reach the text, shown as the largest coin change and largest heart
        // loss.
        selectedDesc.amount3 = addOrRemoveRange.y;
        selectedDesc.amount4 = loseHeartRange.y;
        
        return ((LocalizedDescription)selectedDesc).GetDescription(null);
    }
}
