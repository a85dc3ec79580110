using System;
using MoreMountains.Feedbacks;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;

/// <summary>
/// A game board as the game scene holds it, for the cabbage tests: the Singleton with its managers, the game
/// scene's GameSingleton with its state machine, pool manager and launcher, and pooled cabbage and ball prefabs.
/// The round starts (aim state) before the constructor returns.
/// </summary>
internal sealed class CabbageBoard
{
    public readonly Singleton singleton;
    public readonly GameStateMachine gsm;
    public readonly ObjectPoolManager pool;
    public readonly Launcher launcher;
    public readonly GameObject cabbagePrefab;
    public readonly PooledObjectData cabbageData;
    public readonly PooledObjectData ballData;
    public readonly PooledObjectData popVfxData;

    /// <param name="setupCabbage">Adds behaviors or sets fields on the cabbage prefab.</param>
    /// <param name="setupBoard">Adds pool entries (Pooled) or scene objects before the game scene starts.</param>
    public CabbageBoard(Action<GameObject> setupCabbage = null, Action<CabbageBoard> setupBoard = null)
    {
        singleton = FirstScene.Build();

        var game = new GameObject("Game");
        game.SetActive(false);
        var gameSingleton = game.AddComponent<GameSingleton>();
        gsm = gameSingleton.gameStateMachine = game.AddComponent<GameStateMachine>();
        var poolObject = new GameObject("Pool");
        poolObject.transform.SetParent(game.transform);
        pool = gameSingleton.objectPoolManager = poolObject.AddComponent<ObjectPoolManager>();

        popVfxData = Pooled(Player.Prefab("PopVFX"));

        cabbagePrefab = Player.Prefab("Cabbage", typeof(Rigidbody2D), typeof(CircleCollider2D), typeof(SpriteRenderer),
            typeof(MMF_Player), typeof(Cabbage));
        cabbagePrefab.GetComponent<Rigidbody2D>().bodyType = RigidbodyType2D.Kinematic;
        var text = new GameObject("Points", typeof(TextMeshPro));
        text.transform.SetParent(cabbagePrefab.transform, false);
        var mult = new GameObject("Mult", typeof(TextMeshPro));
        mult.transform.SetParent(cabbagePrefab.transform, false);
        var cabbage = cabbagePrefab.GetComponent<Cabbage>();
        cabbage.pointsText = text.GetComponent<TextMeshPro>();
        cabbage.pointMultText = mult.GetComponent<TextMeshPro>();
        cabbage.popVFX = popVfxData;
        cabbage.bonkFeel = cabbage.popFeel = cabbage.pointsTextFeel = cabbagePrefab.GetComponent<MMF_Player>();
        setupCabbage?.Invoke(cabbagePrefab);
        cabbageData = Pooled(cabbagePrefab);
        cabbage.pooledObjectReference = cabbageData;

        var ballPrefab = Player.Prefab("Ball", typeof(Rigidbody2D), typeof(CircleCollider2D), typeof(Ball));
        ballPrefab.GetComponent<CircleCollider2D>().radius = 0.25f;
        ballData = Pooled(ballPrefab);

        gsm.cabbagePrefab = cabbageData;
        var launcherObject = new GameObject("Launcher");
        launcherObject.transform.SetParent(game.transform);
        launcherObject.transform.position = new Vector3(0f, 4f, 0f);
        launcher = gsm.launcher = launcherObject.AddComponent<Launcher>();
        launcher.ballPrefab = ballData;

        setupBoard?.Invoke(this);
        game.SetActive(true);
        Player.Until(() => gsm.currentState is GameStateMachine.AimState);
    }

    /// <summary>
    /// A pool entry on the board's pool manager for the prefab (call from setupBoard).
    /// </summary>
    public PooledObjectData Pooled(GameObject prefab, int amount = 2) => GameScene.Pooled(pool, prefab, amount);

    /// <summary>
    /// A cabbage from the pool at pos, made an active cabbage as the board's slot filling does.
    /// </summary>
    public Cabbage SpawnCabbage(Vector2 pos, PooledObjectData data = null)
    {
        var cabbage = (data ?? cabbageData).Spawn(pos, Quaternion.identity).GetComponent<Cabbage>();
        gsm.AddActiveCabbage(cabbage);
        return cabbage;
    }

    /// <summary>
    /// The player points at target and clicks: the launcher fires a ball and the bounce starts.
    /// </summary>
    public void Fire(Vector2 target)
    {
        singleton.playerInputManager.mousePosWorldSpace = target;
        Input.Click(0);
        Player.Until(() => GameStateMachine.IsInBounceState(), 10);
    }

    /// <summary>Cabbage prefab setup for LastBallMeetsTheGoal: cabbages start at bonk multiplier 4.</summary>
    public static void Fourfold(GameObject cabbage) => cabbage.GetComponent<Cabbage>().startingBonkMultiplier = 4;

    /// <summary>On a board whose cabbages are Fourfold: a round goal of 2 with one ball left, fired at a cabbage at the
    /// origin, so the last ball meets the goal.</summary>
    public void LastBallMeetsTheGoal()
    {
        gsm.roundGoal = 2;
        gsm.ballsRemaining = 1;
        SpawnCabbage(new Vector2(0f, 0f));
        Fire(new Vector2(0.3f, 0f));
    }
}
