using UnityEngine;

/// <summary>
/// Survival mode, once an item enables it: the food meter starts full and drops by foodLostPerShot every time a
/// ball is fired; items with a SurvivalModeFoodEffect refill it by their foodValue when they fire (eating). Viruses
/// may spawn on the board when it is populated; a ball hitting one makes the player sick (dysentery) until a cure
/// (CureSick). At the end of every round (turn) sickness, and an empty food meter, each cost health: from the
/// state machine's health in health mode, otherwise a life.
/// </summary>
public class SurvivalManager : MonoBehaviour
{
    public bool survivalModeEnabled;
    public bool isSick;

    [Header("Food")]
    public int maxFood = 10;
    public int food;
    public int foodLostPerShot = 1;

    [Header("Health")]
    public double healthLostWhileSick = 1d;
    public double healthLostWhileStarving = 1d;

    [Header("Viruses")]
    public PooledObjectData virusPrefab;
    [Range(0f, 1f)] public float virusSpawnChance = 0.25f;
    public Vector2 virusXRange = new Vector2(-4f, 4f);
    public Vector2 virusYRange = new Vector2(-3f, 2f);

    void OnEnable()
    {
        GameStateMachine.BallFiredEvent += BallFiredListener;
        GameStateMachine.EnteringScoringAction += TurnEndedListener;
        GameStateMachine.BoardFinishedPopulatingAction += BoardPopulatedListener;
        Item.ItemTriggeredEvent += ItemTriggeredListener;
    }

    void OnDisable()
    {
        GameStateMachine.BallFiredEvent -= BallFiredListener;
        GameStateMachine.EnteringScoringAction -= TurnEndedListener;
        GameStateMachine.BoardFinishedPopulatingAction -= BoardPopulatedListener;
        Item.ItemTriggeredEvent -= ItemTriggeredListener;
    }

    /// <summary>
    /// Turns survival mode on with a full food meter and no sickness; again while on, it does nothing.
    /// </summary>
    public void EnableSurvivalMode()
    {
        if (survivalModeEnabled) return;
        survivalModeEnabled = true;
        food = maxFood;
        isSick = false;
    }

    public void MakeSick()
    {
        isSick = true;
    }

    public void CureSick()
    {
        isSick = false;
    }

    void BallFiredListener(Ball ball)
    {
        if (!survivalModeEnabled) return;
        food = Mathf.Max(0, food - foodLostPerShot);
    }

    void ItemTriggeredListener(Item item)
    {
        if (!survivalModeEnabled || item == null) return;
        foreach (ItemEffect effect in item.ActiveEffects)
        {
            if (effect is SurvivalModeFoodEffect foodEffect) food = Mathf.Min(maxFood, food + foodEffect.foodValue);
        }
    }

    void TurnEndedListener()
    {
        if (!survivalModeEnabled) return;
        if (isSick) LoseHealth(healthLostWhileSick);
        if (food <= 0) LoseHealth(healthLostWhileStarving);
    }

    void LoseHealth(double amount)
    {
        GameStateMachine gsm = GameSingleton.Instance != null ? GameSingleton.Instance.gameStateMachine : null;
        if (gsm != null && gsm.healthMode) gsm.health -= amount;
        else if (Singleton.Instance != null && Singleton.Instance.playerStats != null) Singleton.Instance.playerStats.RemoveLife();
    }

    void BoardPopulatedListener()
    {
        if (!survivalModeEnabled || virusPrefab == null || Random.value >= virusSpawnChance) return;
        Vector2 pos = new Vector2(Random.Range(virusXRange.x, virusXRange.y), Random.Range(virusYRange.x, virusYRange.y));
        virusPrefab.Spawn(pos, default(Quaternion));
    }
}
