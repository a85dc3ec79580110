/*
 * Tests for objects that items spawn and for the modifiers a SpawnPooledObjectItemEffect applies
 * to them as it spawns, plus survival mode and the map layers a Twitch feature inserts. Each test
 * builds a CabbageBoard or ItemBoard, registers pooled prefabs in its setup callback and spawns
 * through SpawnWith. It then fires a ball and drives Player frames, seconds or Until until a game
 * state or score is reached. The constructor resets Player before every test, and Dispose fails
 * the test if the frame loop recorded any exception.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

/// <summary>
/// Spawned objects and the modifiers items put on them (applied by SpawnPooledObjectItemEffect as it spawns), the
/// survival mode and the map layers Twitch features insert.
/// </summary>
public partial class ModifierTests : System.IDisposable
{
    /// <summary>
    /// xUnit builds a fresh instance for every test, so this reset gives each test an empty scene,
    /// clock and exception list.
    /// </summary>
    public ModifierTests() => Player.Reset();

    /// <summary>Game code may throw inside messages and coroutines, which the frame loop only records.</summary>
    public void Dispose() => Assert.Empty(Player.Exceptions);

    /// <summary>
    /// Spawns quantity objects of data at `at` through an item's spawn effect carrying the modifier.
    /// </summary>
    static void SpawnWith(PooledObjectData data, Vector2 at, SpawnedObjectModifier modifier, int quantity = 1) => Place(data, at, quantity, modifier);

    /// <summary>
    /// Puts CircleCollider2D ahead of the requested components and makes it a trigger, so balls and
    /// cabbages pass through the spawned object instead of bouncing off it.
    /// </summary>
    static GameObject TriggerPrefab(string name, params System.Type[] components)
    {
        var prefab = Player.Prefab(name, new[] { typeof(CircleCollider2D) }.Concat(components).ToArray());
        prefab.GetComponent<CircleCollider2D>().isTrigger = true;
        return prefab;
    }

    /// <summary>
    /// Boards shown here fire one ball per shot, so the first active ball is the one just fired.
    /// </summary>
    static Ball FiredBall(CabbageBoard board) => board.gsm.activeBalls[0];

    /// <summary>
    /// The cabbage starts at a bonk multiplier of 1 and the modifier adds 2, giving 3. With
    /// setBouncesBeforeDestroy at 1 that single touch uses up the yarn, so no live
    /// AddBonkMultOnCollide remains.
    /// </summary>
    [Fact]
    public void AYarnBallAddsItsModifiedMultiplierToTheCabbageItTouchesAndDiesAfterItsBounces()
    {
        PooledObjectData yarn = null;
        // The setup callback runs while the board is built, so the pool exists before the test
        // spawns. The closure captures it into yarn.
        var board = new CabbageBoard(setupBoard: b => yarn = b.Pooled(TriggerPrefab("Yarn", typeof(AddBonkMultOnCollide))));
        Cabbage cabbage = board.SpawnCabbage(new Vector2(3f, 0f));

        SpawnWith(yarn, new Vector2(3f, 0f), new AddBonkMultModifier { bonkMultAdd = 2f, setBouncesBeforeDestroy = 1 });
        // Three frames give physics time to report the overlap between the yarn and the cabbage at
        // the same point.
        Player.Frames(3);

        Assert.Equal(3d, cabbage.bonkMultiplier);
        Assert.Empty(Player.Live<AddBonkMultOnCollide>());
    }

    /// <summary>
    /// The gem sits in the ball's path above the cabbage. The ball's bonk value rises from 1 by the
    /// modifier's 3 to 4, and the cabbage, at multiplier 1, banks those 4 points.
    /// </summary>
    [Fact]
    public void ABallThroughAGemGainsTheModifiedBonkValueAndBonksTheCabbageWithIt()
    {
        PooledObjectData gem = null;
        var board = new CabbageBoard(setupBoard: b => gem = b.Pooled(TriggerPrefab("Gem", typeof(IncreaseBallBonkValueOnCollide))));
        Cabbage cabbage = board.SpawnCabbage(new Vector2(0f, -1f));
        SpawnWith(gem, new Vector2(0f, 2f), new BallBonkValueOnCollideModifier { bonkValueAdd = 3f });

        board.Fire(new Vector2(0f, 0f));
        Assert.True(Player.Until(() => cabbage.points > 0));

        Assert.Equal(4d, FiredBall(board).bonkValue);
        Assert.Equal(4d, cabbage.points);
    }

    /// <summary>
    /// The pinwheel spawns far from the ball's path, so only tagged bounces can spin it. The first
    /// shot hits an untagged cabbage and leaves the angular velocity at 0. After the leaf tag is
    /// added, the second shot spins the pinwheel up to the 30 the assertion expects.
    /// </summary>
    [Fact]
    public void APinwheelSpinsUpOnlyWhenTheBallBouncesOffAnObjectWithItsTag()
    {
        var leaf = ScriptableObject.CreateInstance<SpecialTag>();
        PooledObjectData pinwheel = null;
        var board = new CabbageBoard(setupBoard: b =>
        {
            var prefab = Player.Prefab("Pinwheel", typeof(Rigidbody2D), typeof(IncreaseAngularVelocityWithBallBounce));
            // The body is kinematic so it holds its place and turns only from the angular velocity
            // the component sets.
            prefab.GetComponent<Rigidbody2D>().bodyType = RigidbodyType2D.Kinematic;
            pinwheel = b.Pooled(prefab);
        });
        Cabbage plain = board.SpawnCabbage(new Vector2(0f, 1f));
        SpawnWith(pinwheel, new Vector2(5f, 5f), new IncreaseAngularVelocityModifier { increaseVelocityWithTagCollide = true, tagToCollide = leaf });
        // SpawnWith returns nothing, so the spawned body is found in the scene. Only one
        // IncreaseAngularVelocityWithBallBounce exists.
        var body = Object.FindFirstObjectByType<IncreaseAngularVelocityWithBallBounce>().GetComponent<Rigidbody2D>();

        board.Fire(new Vector2(0f, 0f));
        Assert.True(Player.Until(() => plain.points > 0));
        Assert.Equal(0f, body.angularVelocity);

        // The next shot must wait until the board is back in AimState. The Until result is ignored
        // here because the later Until checks that the shot landed.
        Player.Until(() => board.gsm.currentState is GameStateMachine.AimState);
        double before = plain.points;
        // The tag is added at runtime to the same cabbage, so the only change between the two
        // shots is whether the bounce hits an object carrying the leaf tag.
        plain.gameObject.AddComponent<ObjectTags>().tags = new List<SpecialTag> { leaf };
        board.Fire(new Vector2(0f, 0f));
        Assert.True(Player.Until(() => plain.points > before));
        Assert.Equal(30f, body.angularVelocity);
    }

    /// <summary>
    /// The star multiplies every cabbage by 3. The left cabbage goes from 1.5 to 4.5 and the one
    /// below from 1 to 3. Both the ball and the star are deactivated on entry.
    /// </summary>
    [Fact]
    public void ABallEnteringAStarMultipliesEveryCabbageAndBothAreKilled()
    {
        PooledObjectData star = null;
        var board = new CabbageBoard(setupBoard: b => star = b.Pooled(TriggerPrefab("Star", typeof(MultiplyAllCabbagesOnTrigger))));
        Cabbage left = board.SpawnCabbage(new Vector2(-3f, 0f));
        Cabbage below = board.SpawnCabbage(new Vector2(0f, -1f));
        // This gives the left cabbage a starting multiplier of 1.5, which differs from the other
        // cabbage's, so the test can tell that the star multiplies rather than adds.
        left.AddBonkMultiplier(0.5);
        SpawnWith(star, new Vector2(0f, 2f), new MultiplyAllCabbagesOnTriggerModifier { mult = 3d });

        board.Fire(new Vector2(0f, 0f));
        Ball ball = FiredBall(board);
        Assert.True(Player.Until(() => !GameStateMachine.IsInBounceState()));

        Assert.Equal(4.5d, left.bonkMultiplier, 6);
        Assert.Equal(3d, below.bonkMultiplier, 6);
        // The ball died in the star, above the cabbage it was fired at.
        Assert.False(ball.gameObject.activeSelf);
        Assert.Equal(0d, below.points);
        // FindObjectsInactive.Include is needed because the star is inactive by now, and a plain
        // find would skip it.
        Assert.False(Object.FindFirstObjectByType<MultiplyAllCabbagesOnTrigger>(FindObjectsInactive.Include).gameObject.activeSelf);
    }

    /// <summary>
    /// The interval range is pinned to 0.25 s at both ends, so spawning is deterministic. Nothing
    /// spawns during the idle second. During 1.1 s of bounce, spawns fall at 0.25, 0.5, 0.75 and
    /// 1.0 s, which makes 4 pebbles.
    /// </summary>
    [Fact]
    public void ASpawnerSpawnsOnItsModifiedIntervalOnlyWhileBallsBounce()
    {
        PooledObjectData spawner = null, pebble = null;
        var board = new CabbageBoard(setupBoard: b =>
        {
            pebble = b.Pooled(Player.Prefab("Pebble", typeof(ObjectTags)));
            var prefab = Player.Prefab("Spawner", typeof(SpawnOverTimeDuringBounce));
            prefab.GetComponent<SpawnOverTimeDuringBounce>().objectToSpawn = pebble;
            spawner = b.Pooled(prefab);
        });
        // A slow launch keeps the ball bouncing through the whole 1.1 s window, which the
        // IsInBounceState assertion confirms.
        board.launcher.launchSpeed = 0.5f;
        SpawnWith(spawner, new Vector2(4f, 0f), new SpawnOverTimeDuringBounceModifier { secondsPerSpawnRange = new Vector2(0.25f, 0.25f) });
        // Only the pebble prefab carries ObjectTags in this scene, so counting ObjectTags counts
        // pebbles.
        int Pebbles() => Object.FindObjectsByType<ObjectTags>(FindObjectsSortMode.None).Length;

        Player.Seconds(1f);
        Assert.Equal(0, Pebbles());

        board.Fire(new Vector2(0f, 0f));
        Player.Seconds(1.1f);
        Assert.True(GameStateMachine.IsInBounceState());
        Assert.Equal(4, Pebbles());
    }

    /// <summary>
    /// Zero frequency removes the time term, so each sway's x depends only on its phase. Three
    /// spawns get phases 0.75, 1.0 and 1.25 and are expected at x of -1, 0 and 1.
    /// </summary>
    [Fact]
    public void EachSwaySpawnedTogetherTakesTheNextPhase()
    {
        PooledObjectData sway = null;
        var board = new CabbageBoard(setupBoard: b =>
        {
            var prefab = Player.Prefab("Sway", typeof(SineWaveMover));
            prefab.GetComponent<SineWaveMover>().frequency = Vector2.zero;
            sway = b.Pooled(prefab);
        });

        SpawnWith(sway, new Vector2(0f, 0f), new SineWavePhaseModifier { startingXPhase = 0.75f, phaseXPerObject = 0.25f, phaseYPerObject = 0f }, quantity: 3);
        Player.Frames(2);

        // FindObjectsSortMode.None gives no order, so positions are sorted before being compared
        // by index.
        var xs = Object.FindObjectsByType<SineWaveMover>(FindObjectsSortMode.None).Select(m => m.transform.position.x).OrderBy(x => x).ToArray();
        Assert.Equal(3, xs.Length);
        Assert.Equal(0f, xs[1], 4);
        Assert.Equal(-1f, xs[0], 4);
        Assert.Equal(1f, xs[2], 4);
    }

    /// <summary>
    /// The turret fires only during the bounce, so the idle second leaves the cabbage at 0. Its
    /// first arrow to land bonks with the modifier's bonkerPower of 5, which the cabbage banks at
    /// multiplier 1.
    /// </summary>
    [Fact]
    public void ATurretFiresArrowsAtACabbageDuringTheBounceForItsModifiedPower()
    {
        PooledObjectData turret = null;
        var board = new CabbageBoard(setupBoard: b =>
        {
            // The arrow has no gravity and a trigger collider, so it flies straight at the target
            // and overlaps the cabbage instead of bouncing off it.
            var arrow = Player.Prefab("Arrow", typeof(Rigidbody2D), typeof(CircleCollider2D), typeof(Bonker));
            arrow.GetComponent<Rigidbody2D>().gravityScale = 0f;
            arrow.GetComponent<CircleCollider2D>().isTrigger = true;
            var prefab = Player.Prefab("Turret", typeof(FireRBAtTarget));
            prefab.GetComponent<FireRBAtTarget>().projectile = b.Pooled(arrow);
            prefab.GetComponent<FireRBAtTarget>().projectileSpeed = 20f;
            turret = b.Pooled(prefab);
        });
        board.launcher.launchSpeed = 0.5f;
        Cabbage cabbage = board.SpawnCabbage(new Vector2(3f, 0f));
        SpawnWith(turret, new Vector2(-3f, 0f), new FireRBModifier { secondsPerShot = 0.1f, bonkerPower = 5d });

        Player.Seconds(1f);
        Assert.Equal(0d, cabbage.points);

        board.Fire(new Vector2(0f, 0f));
        Assert.True(Player.Until(() => cabbage.points > 0));
        Assert.Equal(5d, cabbage.points);
    }

    /// <summary>
    /// The ember is built by hand while inactive, and its fields are wired before SetActive(true)
    /// so its startup code sees them. Touching the cabbage adds 2 fire stacks and hides the ember's
    /// sprite. The stacks burn only during the bounce, and the 2 stacks turn into 2 points.
    /// </summary>
    [Fact]
    public void AnEmberSetsTheCabbageItTouchesOnFireWhichBurnsItsStacksDuringTheBounce()
    {
        var board = new CabbageBoard();
        board.launcher.launchSpeed = 0.5f;
        Cabbage cabbage = board.SpawnCabbage(new Vector2(3f, 0f));
        var ember = new GameObject("Ember");
        ember.SetActive(false);
        ember.transform.position = new Vector3(3f, 0f, 0f);
        ember.AddComponent<CircleCollider2D>().isTrigger = true;
        var setOnFire = ember.AddComponent<SetOnFireOnCollide>();
        setOnFire.rb = ember.AddComponent<Rigidbody2D>();
        setOnFire.rb.bodyType = RigidbodyType2D.Kinematic;
        setOnFire.sr = ember.AddComponent<SpriteRenderer>();
        setOnFire.sfx = new SFXInfo();
        setOnFire.stacksToAdd = 2;
        ember.SetActive(true);

        Player.Seconds(1f);
        Fire fire = cabbage.GetComponent<Fire>();
        Assert.Equal(2, fire.stacks);
        Assert.Equal(0d, cabbage.points);
        Assert.False(setOnFire.sr.enabled);

        board.Fire(new Vector2(0f, 0f));
        Assert.True(Player.Until(() => fire.stacks == 0));
        Assert.True(GameStateMachine.IsInBounceState());
        Assert.Equal(2d, cabbage.points);
    }

    /// <summary>
    /// Survival mode fills food to the maximum, and each shot eats one food at once. The virus is
    /// spawned straight from its pool with no modifier. A ball hitting it makes the player sick,
    /// which costs 1 health at scoring, from 10 to 9. After CureSickItemEffect the next round
    /// leaves health at 9.
    /// </summary>
    [Fact]
    public void SurvivalModeEatsFoodEachShotAndAVirusMakesThePlayerSickWhichCostsHealthEachRoundUntilCured()
    {
        PooledObjectData virus = null;
        var board = new CabbageBoard(setupBoard: b =>
        {
            var prefab = TriggerPrefab("Virus", typeof(MakeSickOnBallCollide));
            prefab.GetComponent<MakeSickOnBallCollide>().collideVFX = b.popVfxData;
            prefab.GetComponent<MakeSickOnBallCollide>().collideSFX = new SFXInfo();
            virus = b.Pooled(prefab);
        });
        SurvivalManager survival = board.singleton.survivalManager;
        board.gsm.SetHealthMode(10);
        // A round goal of 0 lets the board move on through ScoringState back to AimState rather
        // than ending the run.
        board.gsm.roundGoal = 0;
        new SurvivalModeItemEffect().TriggerItemEffect(new TriggerContext());
        Assert.Equal(survival.maxFood, survival.food);
        virus.Spawn(new Vector2(0f, 2f));

        board.Fire(new Vector2(0f, 0f));
        Assert.Equal(survival.maxFood - 1, survival.food);
        Assert.True(Player.Until(() => board.gsm.currentState is GameStateMachine.ScoringState));
        Assert.True(survival.isSick);
        Assert.Equal(9d, board.gsm.health);

        new CureSickItemEffect().TriggerItemEffect(new TriggerContext());
        Assert.True(Player.Until(() => board.gsm.currentState is GameStateMachine.AimState));
        board.Fire(new Vector2(0f, 0f));
        Assert.True(Player.Until(() => board.gsm.currentState is GameStateMachine.ScoringState));
        Assert.False(survival.isSick);
        Assert.Equal(9d, board.gsm.health);
    }

    /// <summary>
    /// With everyXLayer at 2, the special layer follows every second blueprint layer. Four layers
    /// become 0, 1, special, 2, 3, special. Stopping the feature makes the generator return the
    /// blueprint's layers unchanged.
    /// </summary>
    [Fact]
    public void ARunningTwitchFeatureInsertsItsSpecialLayerIntoGeneratedMaps()
    {
        var blueprint = ScriptableObject.CreateInstance<MapBlueprint>();
        for (int i = 0; i < 4; i++) blueprint.mapLayers.Add(new MapBlueprint.MapLayer());
        var special = new MapInsertedLayers { everyXLayer = 2 };
        var feature = new GameObject("Marble race").AddComponent<Twitch_SpecialMapLayersFeature>();
        feature.specialMapLayers.Add(special);
        var generator = new GameObject("Map").AddComponent<MapGenerator>();

        feature.StartTwitchFeature();
        var layers = generator.GenerateLayers(blueprint);
        Assert.Equal(new[] { blueprint.mapLayers[0], blueprint.mapLayers[1], special.layer, blueprint.mapLayers[2], blueprint.mapLayers[3], special.layer }, layers);

        feature.StopTwitchFeature();
        Assert.Equal(blueprint.mapLayers, generator.GenerateLayers(blueprint));
    }

    /// <summary>
    /// The first trigger marks (0,2) as the ruler's start. The second, at (0,0), swoops round the
    /// first point at radius 2, which passes the cabbage at (2,2) and bonks it for bonkPower 2. The
    /// 0.6 s run covers the 0.5 s swoop and the 0.1 s fade, after which the ruler is inactive and
    /// no SwoopAndBonk is left active.
    /// </summary>
    [Fact]
    public void ASecondHitSendsASwoopRoundTheFirstThatBonksTheCabbageOnItsCircleAndTheRulerFadesBackToItsPool()
    {
        Item item = null;
        var board = new ItemBoard(b =>
        {
            var effect = new SwoopAndBonkItemEffect { bonkPower = 2d, swoopDuration = 0.5f, measuringFadeDuration = 0.1f, maxTickCount = 4 };
            effect.swoopAndBonkPooledObject = b.Pooled(Player.Prefab("Swoop", typeof(SwoopAndBonk)));
            effect.measuringLineRenderer = b.Pooled(Player.Prefab("Ruler", typeof(LineRenderer), typeof(GenericLineRenderer)));
            effect.measuringText = b.Pooled(Player.Prefab("Distance", typeof(TMPro.TextMeshPro), typeof(GenericSpawnableText)));
            item = b.Give(EffectTests.Prefab("Boomerang", null, effect), 0);
        });
        var go = new GameObject("Cabbage");
        go.SetActive(false);
        go.transform.position = new Vector3(2f, 2f, 0f);
        go.AddComponent<CircleCollider2D>().radius = 0.3f;
        Cabbage cabbage = go.AddComponent<Cabbage>();
        go.SetActive(true);

        board.Fire();
        Ball ball = board.gsm.activeBalls[0];
        Assert.True(item.TryTriggerItem(new TriggerContext { ball = ball, point = new Vector2(0f, 2f) }));
        GenericLineRenderer ruler = Object.FindFirstObjectByType<GenericLineRenderer>();
        // The ruler's start position is read after a frame so the line renderer has been updated
        // from the trigger point.
        Player.Frame();
        Assert.Equal(new Vector3(0f, 2f, 0f), ruler.line.GetPosition(0));

        Assert.True(item.TryTriggerItem(new TriggerContext { ball = ball, point = new Vector2(0f, 0f) }));
        Player.Seconds(0.6f);

        Assert.Equal(2d, cabbage.points);
        Assert.False(ruler.gameObject.activeSelf);
        Assert.Null(Object.FindFirstObjectByType<SwoopAndBonk>());
    }

    /// <summary>
    /// The doll spawns at (3,0) each time AimState is entered and adds its bonk mult to the cabbage
    /// there. The first doll adds 1, taking the multiplier from 1 to 2. Destroying one item raises
    /// the next doll's add by 0.5 to 1.5, so after the next round the multiplier is 3.5.
    /// </summary>
    [Fact]
    public void AVoodooDollsBonkMultGrowsWithEachItemSentToTheGraveyardAndItsNextDollsAddIt()
    {
        Item pebble = null;
        var board = new ItemBoard(b =>
        {
            var spawn = new SpawnPooledObjectItemEffect
            {
                pooledObject = b.Pooled(TriggerPrefab("Doll", typeof(AddBonkMultOnCollide))),
                xRange = new Vector2(3f, 3f), yRange = new Vector2(0f, 0f),
                objectModifiers = new List<SpawnedObjectModifier> { new VoodooDollModifier { initialBonkMultAdd = 1d, bonkMultAddPerItemDestroyed = 0.5d } }
            };
            b.Give(EffectTests.Prefab("Voodoo", new AimStateEnteredTrigger(), spawn), 0);
            pebble = b.Give(ItemBoard.ItemPrefab("Pebble", null), 1);
        });
        var go = new GameObject("Cabbage");
        go.SetActive(false);
        go.transform.position = new Vector3(3f, 0f, 0f);
        // A kinematic body on the cabbage lets the physics loop report the doll's trigger overlap
        // with a collider that doesn't move.
        go.AddComponent<Rigidbody2D>().bodyType = RigidbodyType2D.Kinematic;
        go.AddComponent<CircleCollider2D>().radius = 0.3f;
        Cabbage cabbage = go.AddComponent<Cabbage>();
        go.SetActive(true);
        Player.Frames(2);
        Assert.Equal(2d, cabbage.bonkMultiplier);

        Assert.True(board.items.DestroyItem(pebble));
        board.Fire();
        Assert.True(Player.Until(() => board.gsm.currentState is GameStateMachine.AimState));
        Player.Frames(2);

        Assert.Equal(3.5d, cabbage.bonkMultiplier, 6);
    }

    /// <summary>
    /// The fish's trigger radius of 2 reaches the ball's path. Entering it starts the chase and
    /// enables the bonk-mult add. The fish then moves toward negative x, toward the ball. Once the
    /// bounce ends it stops dead and disables the add again.
    /// </summary>
    [Fact]
    public void AFishChasesTheBallThatSwimsThroughItAndOnlyAddsBonkMultWhileChasing()
    {
        PooledObjectData fish = null;
        var board = new CabbageBoard(setupBoard: b =>
        {
            var prefab = TriggerPrefab("Fish", typeof(Rigidbody2D), typeof(AddBonkMultOnCollide), typeof(FlockingFollower));
            prefab.GetComponent<CircleCollider2D>().radius = 2f;
            prefab.GetComponent<Rigidbody2D>().gravityScale = 0f;
            prefab.GetComponent<FlockingFollower>().noiseStrength = 0f;
            fish = b.Pooled(prefab);
            // Assigned after Pooled because the follower needs the pool that was just created for
            // its own prefab.
            prefab.GetComponent<FlockingFollower>().pooledObjectData = fish;
        });
        var follower = fish.Spawn(new Vector2(1.5f, 1f)).GetComponent<FlockingFollower>();
        var addBonkMult = follower.GetComponent<AddBonkMultOnCollide>();
        var body = follower.GetComponent<Rigidbody2D>();
        Player.Frames(2);
        Assert.False(addBonkMult.addBonkMultEnabled);

        board.Fire(new Vector2(0f, 0f));
        Assert.True(Player.Until(() => addBonkMult.addBonkMultEnabled));
        Player.Frames(2);
        Assert.True(body.linearVelocity.x < 0f);

        Assert.True(Player.Until(() => !GameStateMachine.IsInBounceState()));
        Player.Frames(2);
        Assert.Equal(Vector2.zero, body.linearVelocity);
        Assert.False(addBonkMult.addBonkMultEnabled);
    }
}
