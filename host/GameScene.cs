using TMPro;
using UnityEngine;
using UnityEngine.StandIn;

/// <summary>
/// The objects of the game scene, made in code as the scene file would hold them: the camera, the GameSingleton
/// with its state machine and pool manager, a pop floater for points, the launcher at the top, side walls, a hexagonal slot spawner in the
/// middle, and the pooled ball and cabbage prefabs (plain bodies and colliders, blank sprites).
/// </summary>
public static class GameScene
{
    public static GameStateMachine Build(Singleton singleton, double firstRoundGoal)
    {
        MainCamera();

        if (singleton.playerStats.currentDifficulty == null)
        {
            singleton.playerStats.currentDifficulty = ScriptableObject.CreateInstance<Difficulty>();
            singleton.playerStats.currentDifficulty.firstRoundGoal = firstRoundGoal;
        }

        singleton.floaterManager.popFloater = NewFloater("PopFloater");

        var bouncy = new PhysicsMaterial2D("Bouncy") { bounciness = 0.6f };

        var cabbagePrefab = Player.Prefab("Cabbage", typeof(Rigidbody2D), typeof(CircleCollider2D), typeof(SpriteRenderer), typeof(Cabbage));
        cabbagePrefab.GetComponent<Rigidbody2D>().bodyType = RigidbodyType2D.Kinematic;
        var cabbageCollider = cabbagePrefab.GetComponent<CircleCollider2D>();
        cabbageCollider.radius = 0.45f;
        cabbageCollider.sharedMaterial = bouncy;

        var ballPrefab = Player.Prefab("Ball", typeof(Rigidbody2D), typeof(CircleCollider2D), typeof(SpriteRenderer), typeof(Ball));
        var ballCollider = ballPrefab.GetComponent<CircleCollider2D>();
        ballCollider.radius = 0.2f;
        ballCollider.sharedMaterial = bouncy;

        var game = new GameObject("Game");
        game.SetActive(false);
        var gameSingleton = game.AddComponent<GameSingleton>();
        var gsm = gameSingleton.gameStateMachine = game.AddComponent<GameStateMachine>();

        var poolObject = Child(game, "ObjectPoolManager", Vector2.zero);
        var pool = gameSingleton.objectPoolManager = poolObject.AddComponent<ObjectPoolManager>();
        gsm.cabbagePrefab = Pooled(pool, cabbagePrefab, 20);

        var launcherObject = Child(game, "Launcher", new Vector2(0f, 6f));
        gsm.launcher = launcherObject.AddComponent<Launcher>();
        gsm.launcher.ballPrefab = Pooled(pool, ballPrefab, 3);
        gsm.launcher.launchSpeed = 8f;

        gsm.leftWall = Wall(game, "LeftWall", -5f);
        gsm.rightWall = Wall(game, "RightWall", 5f);
        gsm.floorY = -8f;

        var spawnerObject = Child(game, "BonkableSlots", new Vector2(0f, -1f));
        var spawner = spawnerObject.AddComponent<HexagonalBonkableSpawner>();
        spawner.innerHexRadius = 0;
        spawner.outerHexRadius = 2;
        spawner.cellSize = 1.2f;
        gsm.bonkableSlotSpawner = spawner;

        game.SetActive(true);
        return gsm;
    }

    /// <summary>The scene's main camera, looking at the origin.</summary>
    public static void MainCamera()
    {
        var cameraObject = new GameObject("Main Camera") { tag = "MainCamera" };
        cameraObject.transform.position = new Vector3(0f, 0f, -10f);
        cameraObject.AddComponent<Camera>().orthographicSize = 8f;
    }

    /// <summary>A floater reference to a prefab of a floater showing its text.</summary>
    public static FloaterReference NewFloater(string name)
    {
        var prefab = Player.Prefab(name, typeof(TextMeshPro), typeof(Floater));
        prefab.GetComponent<Floater>().text = prefab.GetComponent<TextMeshPro>();
        var reference = ScriptableObject.CreateInstance<FloaterReference>();
        reference.floaterPrefab = prefab.GetComponent<Floater>();
        return reference;
    }

    static GameObject Child(GameObject parent, string name, Vector2 position)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.position = position;
        return go;
    }

    static GameObject Wall(GameObject parent, string name, float x)
    {
        var wall = Child(parent, name, new Vector2(x, 0f));
        wall.AddComponent<BoxCollider2D>().size = new Vector2(1f, 20f);
        wall.AddComponent<SideWall>();
        return wall;
    }

    /// <summary>A pool entry for prefab, amount deep, added to pool.</summary>
    public static PooledObjectData Pooled(ObjectPoolManager pool, GameObject prefab, int amount)
    {
        var data = ScriptableObject.CreateInstance<PooledObjectData>();
        data.name = prefab.name;
        data.prefab = prefab;
        pool.pooledObjectsList.Add(new PooledObject { objectData = data, amountToPool = amount });
        return data;
    }
}
