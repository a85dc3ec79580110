using UnityEngine;

/// <summary>
/// The player's numbers for the current run: difficulty, map layer, coins, lives (hearts), balls a round, run time
/// and the bonuses items grant (timer, weapon power, dynamic cabbage bonk power, yarn points, shop dupes).
/// </summary>
public class PlayerStats : MonoBehaviour
{
    public Difficulty currentDifficulty;
    public int currentMapLayer;

    [Header("Coins")]
    public double coins;
    public double maxCoins = 999;

    [Header("Lives and balls")]
    public int lives = 3;
    [Tooltip("Balls the player may fire in each round.")]
    public int maxBalls = 3;

    [Header("Run")]
    public double totalRunTime;

    [Header("Item bonuses")]
    public float timerAdd;
    public double catYarnBallPointAdd = 1;
    public double dynamicCabbageBonkPower = 1;
    public double weaponPowerMult = 1;
    public bool upgradedItemsCountMultipleForTags;
    public bool hybridMergingAllowed;
    public int guaranteedDupesUpgraded;
    public int guaranteedDupesNonUpgraded;

    private void Update()
    {
        // Run time counts while the game is not paused.
        if (!PauseManager.IsPaused()) totalRunTime += Time.deltaTime;
    }

    /// <summary>
    /// Coins stay within 0..maxCoins. keepTotal is the callers' mark on gains for a run total that nothing keeps.
    /// </summary>
    public void AddCoins(double amount, bool keepTotal = true)
    {
        coins = System.Math.Min(maxCoins, System.Math.Max(0, coins + amount));
    }

    public void IncreaseMaxCoins(double increase)
    {
        maxCoins += increase;
    }

    public void AddLife(int amount = 1)
    {
        lives += amount;
    }

    /// <summary>
    /// Lives never go below zero; zero lives ends the run.
    /// </summary>
    public void RemoveLife(int amount = 1)
    {
        lives = Mathf.Max(0, lives - amount);
    }

    public void IncreaseMaxBalls(int amount = 1)
    {
        maxBalls += amount;
    }

    public double GetWeaponPowerMult()
    {
        return weaponPowerMult;
    }

    public void AllowHybridMerging()
    {
        hybridMergingAllowed = true;
    }

    public void AddGuaranteedDupesUpgraded(int amount)
    {
        guaranteedDupesUpgraded += amount;
    }

    public void AddGuaranteedDupesNonUpgraded(int amount)
    {
        guaranteedDupesNonUpgraded += amount;
    }
}
