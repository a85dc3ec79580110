/*
 * Runs the game through Player's frame loop on small boards to check cabbage scoring, growth,
 * merging, dropping and poison. It also covers pooled objects, objects that leave on bounds and
 * round events, floaters, and backgrounds, props and sprites that follow the biome. Most tests
 * build a CabbageBoard: its first callback adds components to the cabbage prefab, and its
 * setupBoard callback registers pools and settings while the board is built. They then spawn what
 * they need, fire the ball and wait on a bounded Player.Until before asserting. Static events a
 * test subscribes to are removed in finally, and every test ends by checking that no exception was
 * recorded.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

/// <summary>
/// What rests on cabbages, pools and bounds: a fired ball bonks cabbages for points, cabbages grow,
/// merge, drop and respawn, poison costs points, pooled objects come and go, objects leave on round and bounds events.
/// </summary>
public class CabbageTests
{
    /// <summary>
    /// xUnit makes a new instance of the class for each test, so Player's shared state is reset
    /// before every test.
    /// </summary>
    public CabbageTests() => Player.Reset();

    [Fact]
    public void FiredBallBonksACabbageForItsPointsTimesItsMultiplier()
    {
        var board = new CabbageBoard();
        // The floater manager needs this pop floater reference for the bonk to show a floater,
        // which the asserts below read back from the manager's children.
        board.singleton.floaterManager.popFloater = GameScene.NewFloater("PopFloater");
        var cabbage = board.SpawnCabbage(Vector2.zero);
        cabbage.AddBonkMultiplier(2);

        board.Fire(Vector2.zero);
        // Asserting on the result of Player.Until makes the test fail, rather than hang, if no
        // point arrives within its limit of 300.
        Assert.True(Player.Until(() => cabbage.points > 0, 300));

        // 3 is what this single bonk scores with the multiplier raised by 2. The same value must
        // reach the round score and the cabbage's label, and the floater shows it with a plus
        // sign.
        Assert.Equal(3, cabbage.points);
        Assert.Equal(3, board.gsm.currentRoundScore);
        Assert.Equal("3", cabbage.pointsText.text);
        var floater = board.singleton.floaterManager.GetComponentInChildren<Floater>();
        Assert.Equal("+3", floater.text.text);
        // After 1.1 s the floater is expected to be hidden, having risen from the cabbage at y 0
        // to above 0.9.
        Player.Seconds(1.1f);
        Assert.False(floater.gameObject.activeSelf);
        Assert.True(floater.transform.position.y > 0.9f);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void BonkedCabbageGrowsByTheBonkPower()
    {
        // With the Linear growth mode on the prefab, each size level adds the same step to the
        // scale.
        var board = new CabbageBoard(c => c.AddComponent<GrowBehavior>().growthMode = GrowBehavior.GrowthMode.Linear);
        var cabbage = board.SpawnCabbage(Vector2.zero);
        // At size level 1 the scale is 0.75 plus one step of 0.22, that is 0.97.
        Assert.Equal(0.75f + 0.22f, cabbage.transform.localScale.x, 3);

        board.Fire(Vector2.zero);
        Assert.True(Player.Until(() => cabbage.points > 0, 300));

        Assert.Equal(2f, cabbage.sizeLevel);
        // One bonk lifts the size level to 2, so the scale becomes 0.75 + 2 × 0.22 = 1.19.
        Assert.Equal(0.75f + 2 * 0.22f, cabbage.transform.localScale.x, 3);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void CabbageThatGrowsIntoItsNeighbourMergesIntoOneOfAHigherColourLevel()
    {
        // Both behaviours are needed: growth makes the bonked cabbage reach its neighbour at x 1,
        // and the merge behaviour turns that contact into one cabbage.
        var board = new CabbageBoard(c =>
        {
            c.AddComponent<GrowBehavior>();
            c.AddComponent<MergeBehavior>();
        });
        var bonked = board.SpawnCabbage(Vector2.zero);
        var neighbour = board.SpawnCabbage(new Vector2(1f, 0f));
        // The neighbour's 4 points plus the 1 from the bonk give the merged cabbage's 5 below.
        neighbour.points = 4;
        Cabbage.CabbageMergedParams merged = null;
        System.Action<Cabbage.CabbageMergedParams> listener = p => merged = p;
        // The merge event is static, so the listener is removed in finally. Left attached, it
        // would capture merges in later tests.
        Cabbage.CabbageMergedEvent += listener;
        try
        {
            board.Fire(Vector2.zero);
            Assert.True(Player.Until(() => merged != null, 300));
        }
        finally
        {
            Cabbage.CabbageMergedEvent -= listener;
        }

        Cabbage result = merged.newCabbage;
        // Which old cabbage is A and which is B is not fixed, so both pairs are sorted by instance
        // id before comparing.
        Assert.Equal(new[] { bonked, neighbour }.OrderBy(c => c.GetInstanceID()), new[] { merged.oldCabbageA, merged.oldCabbageB }.OrderBy(c => c.GetInstanceID()));
        Assert.False(bonked.gameObject.activeSelf);
        Assert.False(neighbour.gameObject.activeSelf);
        // Only the new cabbage stays in the active list. It sits halfway between the two, at x
        // 0.5, with colour level 1 and a multiplier of (1 + 1) × 1.5 = 3.
        Assert.Equal(new[] { result }, board.gsm.activeCabbages);
        Assert.Equal(1, result.colorLevel);
        Assert.Equal(5, result.points);
        Assert.Equal((1 + 1) * 1.5, result.bonkMultiplier);
        Assert.Equal(0.5f, result.transform.position.x, 3);
        // The merged-away cabbages are reparented to the pool and moved off screen only after one
        // more frame.
        Player.Frame();
        Assert.Same(board.pool.transform, bonked.transform.parent);
        Assert.Equal(board.singleton.offScreenPosition, bonked.transform.position);
        Assert.Empty(Player.Exceptions);
    }

    /// <summary>The cabbage prefab falls (turns dynamic, with no random push) on its first bonk.</summary>
    static void DropsAfterOneBonk(GameObject cabbage)
    {
        var drop = cabbage.AddComponent<DynamicAfterBonksBehavior>();
        drop.baseHitsToDrop = 1;
        drop.randomForceOnDynamicRange = Vector2.zero;
    }

    [Fact]
    public void CabbageDropsAfterItsBonksAndRespawnsHigherUpWithALargerMultiplier()
    {
        var board = new CabbageBoard(DropsAfterOneBonk);
        var cabbage = board.SpawnCabbage(Vector2.zero);
        DynamicAfterBonksBehavior.RespawnAndProgressParams respawn = null;
        // This event belongs to the cabbage's own behaviour rather than being static, so it is not
        // unsubscribed afterwards.
        cabbage.GetComponent<DynamicAfterBonksBehavior>().RespawnAndProgressEvent += p => respawn = p;

        board.Fire(Vector2.zero);
        // There are two waits: first the bonk must make the cabbage dynamic, then it must fall
        // through the bottom and respawn, which takes longer, hence 600.
        Assert.True(Player.Until(() => cabbage.isDynamic, 300));
        Assert.True(Player.Until(() => respawn != null, 600));

        Assert.False(cabbage.isDynamic);
        Assert.Equal(RigidbodyType2D.Kinematic, cabbage.rb.bodyType);
        // After respawning, the cabbage is back in its kinematic state between y 2 and 3.75. It
        // fell through at or below y -5, and its multiplier and colour level have both gone up.
        Assert.InRange(cabbage.transform.position.y, 2f, 3.75f);
        Assert.True(respawn.fallThroughWorldPos.y <= -5f);
        Assert.Equal(2, cabbage.bonkMultiplier);
        Assert.Equal(1, cabbage.colorLevel);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void PoisonedCabbageThatFallsThroughTakesTwiceItsPointsFromTheBank()
    {
        PooledObjectData poisonData = null;
        // The setup callback runs while the board is built, so poisonData is filled by the time
        // the next line stores it, before any poison is added.
        var board = new CabbageBoard(DropsAfterOneBonk, b => poisonData = b.Pooled(Player.Prefab("Poison", typeof(PoisonBehavior))));
        board.singleton.prefabReferences.poisonBehavior = poisonData;
        var cabbage = board.SpawnCabbage(Vector2.zero);
        var poison = PoisonBehavior.AddPoisonToCabbage(cabbage);
        bool respawned = false;
        cabbage.GetComponent<DynamicAfterBonksBehavior>().RespawnAndProgressEvent += p => respawned = true;

        board.Fire(Vector2.zero);
        Assert.True(Player.Until(() => respawned, 600));

        Assert.Equal(1, cabbage.points);
        // The bonk earns 1 point, then the poisoned cabbage falling through takes twice its
        // points, 2 × 1, leaving the round score at 1 − 2 = −1.
        Assert.Equal(1 - 2 * 1, board.gsm.currentRoundScore);
        // The poison stays a child of the cabbage through the fall and the respawn.
        Assert.Same(cabbage.transform, poison.transform.parent);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void SpawnedPooledObjectGetsOnSpawnAndReturnsToItsPoolWhenItsLifetimeEnds()
    {
        PooledObjectData shardData = null;
        // setupBoard is passed by name because the cabbage prefab needs no change here.
        var board = new CabbageBoard(setupBoard: b =>
        {
            var prefab = Player.Prefab("Shard", typeof(SpawnedGameObject), typeof(BoxCollider2D), typeof(DisableColliderOnSpawn));
            // The pool holds only one shard, so the second Spawn must reuse this same object,
            // which the last asserts check.
            shardData = b.Pooled(prefab, 1);
            prefab.GetComponent<SpawnedGameObject>().pooledObject = shardData;
            prefab.GetComponent<SpawnedGameObject>().lifetime = 0.5f;
        });
        var spawner = new GameObject("Spawner").AddComponent<SpawnPooledObject>();
        spawner.transform.position = new Vector3(1f, 2f, 0f);
        spawner.objectToSpawn = shardData;
        // The Vector2 scale becomes a localScale of (2, 2, 0), with z taken as 0.
        spawner.scale = new Vector2(2f, 2f);

        spawner.Spawn();
        var shard = board.pool.GetComponentsInChildren<SpawnedGameObject>().Single();
        Assert.Equal(new Vector3(1f, 2f, 0f), shard.transform.position);
        Assert.Equal(new Vector3(2f, 2f, 0f), shard.transform.localScale);
        // DisableColliderOnSpawn has switched the collider off as the shard was spawned.
        Assert.False(shard.GetComponent<BoxCollider2D>().enabled);

        // 0.6 s is past the 0.5 s lifetime, so the shard has gone back to the pool, inactive and
        // off screen.
        Player.Seconds(0.6f);
        Assert.False(shard.gameObject.activeSelf);
        Assert.Equal(board.singleton.offScreenPosition, shard.transform.position);

        spawner.Spawn();
        Assert.True(shard.gameObject.activeSelf);
        Assert.Equal(new Vector3(1f, 2f, 0f), shard.transform.position);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void ObjectOutsideThePlayBoundsDeactivates()
    {
        FirstScene.Build();
        var go = new GameObject("Stray");
        go.AddComponent<DeactivateIfOutOfBounds>();
        var rb = go.AddComponent<Rigidbody2D>();
        rb.gravityScale = 0f;
        // With no gravity, the object moves only along x at 20 units a second.
        rb.linearVelocity = new Vector2(20f, 0f);

        // After 0.3 s it is at about x 6 and still inside. The next wait finds it switched off
        // between x 8 and 8.5, about 0.1 s later.
        Player.Seconds(0.3f);
        Assert.True(go.activeSelf);
        Assert.True(Player.Until(() => !go.activeSelf, 120));
        Assert.InRange(go.transform.position.x, 8f, 8.5f);
    }

    [Fact]
    public void ObjectsLeaveWhenTheBounceEndsAndWhenTheRoundIsComplete()
    {
        PooledObjectData markerData = null;
        var board = new CabbageBoard(setupBoard: b =>
        {
            // One ball per round makes the single shot below the whole round.
            b.singleton.playerStats.maxBalls = 1;
            var prefab = Player.Prefab("Marker", typeof(DeactivateAfterRound), typeof(ReturnToPoolOnDisable));
            markerData = b.Pooled(prefab, 1);
            // Returning to the pool on disable is what later moves the marker to the off-screen
            // position.
            prefab.GetComponent<ReturnToPoolOnDisable>().pooledObject = markerData;
        });
        // The pooled marker carries DeactivateAfterRound and is expected to leave when the bounce
        // ends, while the plain OnComplete object stays until the round is complete.
        var afterBounce = markerData.Spawn(new Vector2(2f, 2f), Quaternion.identity);
        var onComplete = new GameObject("OnComplete");
        onComplete.AddComponent<DeactivateOnRoundComplete>();
        var destroyed = new GameObject("Destroyed");
        destroyed.AddComponent<DestroyOnRoundComplete>();
        bool cleared = false;
        System.Action listener = () => cleared = true;
        // ClearBoardAction is static, so the listener is removed in finally.
        GameStateMachine.ClearBoardAction += listener;
        try
        {
            board.Fire(new Vector2(3f, 0f));
            Assert.True(Player.Until(() => !afterBounce.activeSelf, 600));
            Assert.True(onComplete.activeSelf);

            Assert.True(Player.Until(() => cleared, 600));
            // One more frame lets the deactivation and destruction set off by the clear finish
            // before the checks.
            Player.Frame();
        }
        finally
        {
            GameStateMachine.ClearBoardAction -= listener;
        }

        Assert.Equal(board.singleton.offScreenPosition, afterBounce.transform.position);
        Assert.False(onComplete.activeSelf);
        // This uses == rather than Assert.Null because a destroyed Unity object equals null only
        // through Unity's overloaded operator.
        Assert.True(destroyed == null);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void RainbowCabbageShowsItsVariantAndScoresWithAnExtraMultiplier()
    {
        // The rainbow look is an inactive child of the cabbage prefab, and SetVariant is expected
        // to switch it on.
        var board = new CabbageBoard(c =>
        {
            var look = new GameObject("Rainbow", typeof(RainbowCabbageVariant));
            look.transform.SetParent(c.transform, false);
            look.GetComponent<RainbowCabbageVariant>().variantType = CabbageVariantType.Rainbow;
            look.SetActive(false);
        });
        var cabbage = board.SpawnCabbage(Vector2.zero);
        cabbage.SetVariant(CabbageVariantType.Rainbow);
        // Passing true includes inactive children in the search, so the look is found whether or
        // not it was switched on.
        var look = cabbage.GetComponentInChildren<RainbowCabbageVariant>(true).gameObject;
        Assert.True(look.activeSelf);

        board.Fire(Vector2.zero);
        Assert.True(Player.Until(() => cabbage.points > 0, 300));

        // One bonk gives 2 points here, with the label showing x2.0, against the 1 point a plain
        // bonk gives in the poison test.
        Assert.Equal(2, cabbage.points);
        Assert.Equal(2, board.gsm.currentRoundScore);
        Assert.Equal("x2.0", cabbage.pointMultText.text);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void BlockerIsKnockedOutByAFallingDynamicCabbage()
    {
        PooledObjectData blockerData = null;
        var board = new CabbageBoard(DropsAfterOneBonk, b =>
        {
            var prefab = Player.Prefab("Blocker", typeof(BoxCollider2D), typeof(KilledByDynamicCabbages));
            // A wide, flat blocker 2 units below the cabbage, in the path of its fall.
            prefab.GetComponent<BoxCollider2D>().size = new Vector2(3f, 0.5f);
            prefab.GetComponent<KilledByDynamicCabbages>().numberHitsToKill = new DifficultyInt { defaultValue = 1 };
            blockerData = b.Pooled(prefab, 1);
        });
        var cabbage = board.SpawnCabbage(Vector2.zero);
        var blocker = blockerData.Spawn(new Vector2(0f, -2f), Quaternion.identity);

        board.Fire(Vector2.zero);
        Assert.True(Player.Until(() => cabbage.isDynamic, 300));
        // The blocker still stands when the cabbage turns dynamic, so it is the falling cabbage
        // that knocks it out, not the ball's bonk.
        Assert.True(blocker.activeSelf);
        Assert.True(Player.Until(() => !blocker.activeSelf, 300));
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void KillZoneTakesTheBallOutOfPlayBackToItsPoolWithItsEffect()
    {
        var board = new CabbageBoard();
        var zone = new GameObject("KillZone", typeof(BoxCollider2D), typeof(ObjectKillOnCollide));
        zone.transform.position = new Vector3(0f, -1f, 0f);
        // The zone is a strip 4 wide and 0.5 high at y -1, below the origin, for the ball to fall
        // into.
        zone.GetComponent<BoxCollider2D>().size = new Vector2(4f, 0.5f);
        zone.GetComponent<ObjectKillOnCollide>().killVFX = board.popVfxData;

        board.Fire(Vector2.zero);
        var ball = board.gsm.activeBalls.Single();
        Assert.True(Player.Until(() => !ball.gameObject.activeSelf, 300));
        Player.Frame();

        // With its only ball gone, the bounce state ends. The frame above lets that happen before
        // the check.
        Assert.False(GameStateMachine.IsInBounceState());
        Assert.Equal(board.singleton.offScreenPosition, ball.transform.position);
        var vfx = board.pool.GetComponentsInChildren<Transform>().Single(t => t.name == "PopVFX");
        // The effect appears around where the ball met the zone, near its top edge at y -1 + 0.25
        // = -0.75.
        Assert.InRange(vfx.position.y, -1f, -0.4f);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void TargetTouchedByABallPlaysItsKillEffectAndDeactivates()
    {
        var board = new CabbageBoard();
        var target = new GameObject("Target", typeof(CircleCollider2D), typeof(DeactivateOnBallContact));
        target.transform.position = new Vector3(0f, 1f, 0f);
        target.GetComponent<DeactivateOnBallContact>().killVFX = board.popVfxData;

        board.Fire(Vector2.zero);
        // The pop effect turning up in the pool marks the contact.
        Assert.True(Player.Until(() => board.pool.GetComponentsInChildren<Transform>().Any(t => t.name == "PopVFX"), 300));

        var vfx = board.pool.GetComponentsInChildren<Transform>().Single(t => t.name == "PopVFX");
        // The effect is placed at the target's own position, not at the point of contact.
        Assert.Equal(target.transform.position, vfx.position);
        Assert.False(target.activeSelf);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void FloaterReferenceShowsItsTextRisingThenFadingOut()
    {
        var singleton = FirstScene.Build();
        var reference = GameScene.NewFloater("InfoFloater");

        // The spawned floater lands under the scene's floater manager, where the next line finds
        // it. The last argument, 2, shows as its scale.
        reference.Spawn("Combo!", new Vector2(1f, 2f), Color.yellow, 2f);
        var floater = singleton.floaterManager.GetComponentInChildren<Floater>();
        Assert.Equal("Combo!", floater.text.text);
        Assert.Equal(Color.yellow, floater.text.color);

        Player.Seconds(0.75f);
        // At 0.75 s the floater has risen from y 2 to between 2.6 and 2.9, and its alpha has
        // dropped to about 0.5.
        Assert.InRange(floater.transform.position.y, 2.6f, 2.9f);
        Assert.Equal(2f, floater.transform.localScale.x, 3);
        Assert.InRange(floater.text.color.a, 0.4f, 0.6f);

        // By 1.05 s in all it has ended and is hidden, and the next spawn reuses the same floater
        // object.
        Player.Seconds(0.3f);
        Assert.False(floater.gameObject.activeSelf);
        reference.Spawn("Again", Vector2.zero);
        Assert.True(floater.gameObject.activeSelf);
        Assert.Equal("Again", floater.text.text);
        Assert.Empty(Player.Exceptions);
    }

    /// <summary>A biome with a background prefab of one sprite.</summary>
    static Biome MakeBiome(string name, int backgroundOrder)
    {
        var biome = ScriptableObject.CreateInstance<Biome>();
        biome.name = name;
        // Instances of this prefab have names that start with the biome's name, which the tests
        // match with StartsWith so any suffix on the copy does not matter.
        biome.biomeBG = Player.Prefab(name + "BG", typeof(SpriteRenderer));
        biome.biomeBG.GetComponent<SpriteRenderer>().sortingOrder = backgroundOrder;
        return biome;
    }

    /// <summary>
    /// The first scene with its managers started (the overworld manager sets its own biome on its first frame, so
    /// the tests' biome changes come after it), and a meadow and a cave biome with backgrounds at the sorting order.
    /// </summary>
    static (Singleton singleton, Biome meadow, Biome cave) BiomeScene(int backgroundOrder)
    {
        var singleton = FirstScene.Build();
        Player.Frame();
        return (singleton, MakeBiome("Meadow", backgroundOrder), MakeBiome("Cave", backgroundOrder));
    }

    [Fact]
    public void BiomeChangeCrossfadesFromTheOldBackgroundToTheNewOne()
    {
        var (singleton, meadow, cave) = BiomeScene(5);
        // The meadow change is made with true before the manager exists, and the manager created
        // next already shows the meadow background.
        singleton.runManager.ChangeBiome(meadow, true);
        var manager = new GameObject("Biomes").AddComponent<BiomeManager>();
        var oldBackground = manager.CurrentInstance;
        Assert.StartsWith("MeadowBG", oldBackground.name);

        singleton.runManager.ChangeBiome(cave);
        // Half a second into the change, the new background sits 100 below its sorting order, at 5
        // − 100 = −95, behind the old one, which has faded to about 0.5 alpha.
        Player.Seconds(0.5f);
        var newBackground = manager.CurrentInstance;
        Assert.StartsWith("CaveBG", newBackground.name);
        Assert.Equal(5 - 100, newBackground.GetComponent<SpriteRenderer>().sortingOrder);
        Assert.InRange(oldBackground.GetComponent<SpriteRenderer>().color.a, 0.4f, 0.6f);

        // By 1.1 s the fade is over: the old background is destroyed, the new one is back at order
        // 5, and it holds the global light.
        Player.Seconds(0.6f);
        Assert.True(oldBackground == null);
        Assert.Equal(5, newBackground.GetComponent<SpriteRenderer>().sortingOrder);
        Assert.Same(manager.CurrentGlobalLight.transform.parent, newBackground.transform);

        singleton.runManager.ChangeBiome(meadow);
        Player.Seconds(0.5f);
        singleton.runManager.ChangeBiome(cave); // again mid-fade: the half-faded background goes too
        Player.Seconds(1.1f);
        // Once both changes settle, only the last background is left under the manager.
        Assert.Equal(1, manager.transform.childCount);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void BiomeObjectIsReplacedByTheOneOfTheNewBiome()
    {
        var (singleton, meadow, cave) = BiomeScene(0);
        singleton.runManager.ChangeBiome(meadow, true);
        var spawner = new GameObject("Props").AddComponent<SpawnExclusiveObjectBasedOnBiome>();
        // The spawner is disabled while its list is filled and enabled afterwards, and the flowers
        // are there at once, so the first spawn sees both pairs.
        spawner.gameObject.SetActive(false);
        spawner.biomePrefabs.Add(new SpawnExclusiveObjectBasedOnBiome.BiomePrefabPair { biome = meadow, prefab = Player.Prefab("Flowers") });
        spawner.biomePrefabs.Add(new SpawnExclusiveObjectBasedOnBiome.BiomePrefabPair { biome = cave, prefab = Player.Prefab("Crystals") });
        spawner.gameObject.SetActive(true);
        Assert.StartsWith("Flowers", spawner.transform.GetChild(0).name);

        singleton.runManager.ChangeBiome(cave);
        // One frame is enough for the old prop to be replaced.
        Player.Frame();

        // There is exactly one child, so the flowers are removed rather than kept beside the
        // crystals.
        Assert.Equal(1, spawner.transform.childCount);
        Assert.StartsWith("Crystals", spawner.transform.GetChild(0).name);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void SpriteIsChosenForTheCurrentBiomeWhenShown()
    {
        var (singleton, meadow, cave) = BiomeScene(0);
        Sprite grass = OverworldTests.Blank(), rock = OverworldTests.Blank();
        singleton.runManager.ChangeBiome(cave, true);
        var go = new GameObject("Ground", typeof(SpriteRenderer));
        // As with the spawner, the object is enabled only after its pairs are set. The cave is
        // current, so the rock sprite is expected.
        go.SetActive(false);
        var setter = go.AddComponent<SetSpriteBasedOnBiome>();
        setter.spriteBiomePairs = new System.Collections.Generic.List<SetSpriteBasedOnBiome.SpriteBiomePair>
        {
            new SetSpriteBasedOnBiome.SpriteBiomePair { biome = meadow, sprite = grass },
            new SetSpriteBasedOnBiome.SpriteBiomePair { biome = cave, sprite = rock },
        };

        go.SetActive(true);

        Assert.Same(rock, go.GetComponent<SpriteRenderer>().sprite);
    }

    [Fact]
    public void ImageFollowsTheBiomeAndFallsBackForAnUnlistedOne()
    {
        var (singleton, meadow, cave) = BiomeScene(0);
        Sprite grass = OverworldTests.Blank(), plain = OverworldTests.Blank();
        singleton.runManager.ChangeBiome(meadow, true);
        var go = new GameObject("Backdrop", typeof(UnityEngine.UI.Image));
        go.SetActive(false);
        var setter = go.AddComponent<SetImageTextureBasedOnBiome>();
        setter.mappings.Add(new SetImageTextureBasedOnBiome.BiomeTextureInfo { sprite = grass, biomes = { meadow }, color = Color.green });
        // The fallback sprite and colour apply to any biome missing from the mappings, as the cave
        // is here.
        setter.fallbackSprite = plain;
        setter.fallbackColor = new Color(0.5f, 0.5f, 0.5f);
        go.SetActive(true);
        var image = go.GetComponent<UnityEngine.UI.Image>();
        Assert.Same(grass, image.sprite);
        Assert.Equal(Color.green, image.color);

        // No frame runs after this change, so the image is expected to update as the biome
        // changes.
        singleton.runManager.ChangeBiome(cave);

        Assert.Same(plain, image.sprite);
        Assert.Equal(new Color(0.5f, 0.5f, 0.5f), image.color);
    }
}
