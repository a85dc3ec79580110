/*
 * Tests for spawned-object modifiers, item modifiers, temporary modifiers and run-wide game rules.
 * Each test builds a board, configures a prefab or run, and then places objects or starts a run.
 * It advances simulated time with Player.Seconds, Player.Frames or Player.Until, and then asserts
 * on live objects, scores and physics values. The Place and Spawn helpers send every modifier
 * through a real SpawnPooledObjectItemEffect, so a modifier only takes effect if that effect
 * applies it. The Rules helper wraps game modifiers in a RunData, and most rule tests also check
 * that FinishRun undoes each rule.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

/// <summary>
/// Each spawned-object modifier through the item effect that places the object, the
/// components they act on, item modifiers, game modifiers and rules through GameModifierManager, and temporary
/// modifiers through TemporaryModifierManager.
/// </summary>
public partial class ModifierTests
{
    /// <summary>A pooled shard with a body and no gravity, for the objects that burst into pieces.</summary>
    static PooledObjectData Shards(CabbageBoard b)
    {
        // The shard carries both a Rigidbody2D and a SpriteRenderer, so tests can count shards by
        // either component. Zero gravity keeps each shard's launch velocity unchanged, which is
        // what lets the exact speed and direction checks in the bomb, bumper and timed-spawner
        // tests hold.
        var shard = Player.Prefab("Shard", typeof(Rigidbody2D), typeof(SpriteRenderer));
        shard.GetComponent<Rigidbody2D>().gravityScale = 0f;
        // The pool is registered on the board being set up, so this helper belongs inside a
        // setupBoard callback.
        return b.Pooled(shard);
    }

    /// <summary>Spawns quantity objects of data at `at` through an item's spawn effect carrying the modifiers, in order.</summary>
    static void Place(PooledObjectData data, Vector2 at, int quantity, params SpawnedObjectModifier[] modifiers)
    {
        // Setting both ends of each range to the target coordinate makes every spawned object land
        // exactly at `at`. The modifiers are copied into a list in the order they were passed.
        var effect = new SpawnPooledObjectItemEffect
        {
            pooledObject = data, quantity = quantity, xRange = new Vector2(at.x, at.x), yRange = new Vector2(at.y, at.y), objectModifiers = modifiers.ToList()
        };
        // The effect is initialized before it is triggered, because it is used on its own here
        // rather than through an item.
        effect.InitializeItemEffect();
        effect.TriggerItemEffect(new TriggerContext());
    }

    /// <summary>Places one object of data with the modifiers and returns it.</summary>
    static GameObject Spawn(PooledObjectData data, Vector2 at, params SpawnedObjectModifier[] modifiers)
    {
        // This snapshot of the live transforms lets the lookup below pick out only the newly
        // spawned object, even when other instances of the same prefab already exist.
        var before = Player.Live<Transform>().ToList();
        Place(data, at, 1, modifiers);
        // The match is by name prefix, so an instance name with a suffix still counts. If nothing
        // new matches, First throws and the test fails at this point.
        return Player.Live<Transform>().First(t => t.name.StartsWith(data.prefab.name) && !before.Contains(t)).gameObject;
    }

    /// <summary>
    /// Builds a plain dynamic body with a circle collider. With the default gravity scale of 0 it
    /// stays still until something pushes it, so any velocity it gains comes from the object under
    /// test.
    /// </summary>
    static Rigidbody2D Body(Vector2 at, float gravityScale = 0f)
    {
        var go = new GameObject("Body", typeof(CircleCollider2D));
        go.transform.position = at;
        var rb = go.AddComponent<Rigidbody2D>();
        rb.gravityScale = gravityScale;
        return rb;
    }

    [Fact]
    public void AForceZonePushesABodyInsideItByItsModifiedMultiplier()
    {
        PooledObjectData zone = null;
        new CabbageBoard(setupBoard: b =>
        {
            // The zone is 4 wide and 40 tall. Spawned at (10, 0), it fully encloses the leaf at
            // the same point.
            var prefab = Player.Prefab("Wind", typeof(BoxCollider2D), typeof(ForceZone));
            prefab.GetComponent<BoxCollider2D>().size = new Vector2(4f, 40f);
            zone = b.Pooled(prefab);
        });
        Rigidbody2D leaf = Body(new Vector2(10f, 0f));
        SpawnWith(zone, new Vector2(10f, 0f), new ForceZoneModifier { forceMultiplier = 3f });

        // The first half second lets the zone start pushing. The measurement then covers only the
        // next 0.2 s window, so startup timing does not affect the result.
        Player.Seconds(0.5f);
        float before = leaf.linearVelocity.y;
        Player.Seconds(0.2f);

        // Ten physics steps, each pushing with strength 10 times 3 for a step's time.
        Assert.True(before > 0f);
        // At Unity's default 0.02 s fixed step, 0.2 s is ten steps, and the expected gain is 10 ×
        // 30 × 0.02 × 0.02 = 0.12, compared to four decimal places.
        Assert.Equal(10 * 30f * Time.fixedDeltaTime * Time.fixedDeltaTime, leaf.linearVelocity.y - before, 4);
    }

    [Fact]
    public void ABombExplodesAfterItsDelayIntoItsModifiedQuantityOfShards()
    {
        PooledObjectData bomb = null, shards = null;
        new CabbageBoard(setupBoard: b =>
        {
            shards = Shards(b);
            var prefab = Player.Prefab("Bomb", typeof(CircleCollider2D), typeof(ExplodeAfterTime));
            var explode = prefab.GetComponent<ExplodeAfterTime>();
            // The bomb's delay is 0.5 s and its speed range is 4 to 4. Only the quantity comes
            // from the modifier.
            explode.objectToSpawn = shards;
            explode.delay = 0.5f;
            explode.speedRange = new Vector2(4f, 4f);
            bomb = b.Pooled(prefab);
        });
        SpawnWith(bomb, new Vector2(10f, 0f), new ExplodeAfterTimeModifier { explodeQuantity = 3 });

        Player.Seconds(0.4f);
        // The bomb itself has no Rigidbody2D, so at 0.4 s, which is before the 0.5 s delay, no
        // bodies exist at all.
        Assert.Empty(Player.Live<Rigidbody2D>());
        Player.Seconds(0.2f);

        Assert.Empty(Player.Live<ExplodeAfterTime>());
        var bodies = Player.Live<Rigidbody2D>().ToArray();
        Assert.Equal(3, bodies.Length);
        // Because the shards have zero gravity, each keeps exactly the speed of 4 it was launched
        // with.
        Assert.All(bodies, r => Assert.Equal(4f, r.linearVelocity.magnitude, 3));
    }

    [Fact]
    public void AnExploderHitByTheBallBurstsIntoItsModifiedQuantityOnceItsModifiedHealthIsSpent()
    {
        PooledObjectData exploder = null;
        var board = new CabbageBoard(setupBoard: b =>
        {
            var prefab = Player.Prefab("Piñata", typeof(CircleCollider2D), typeof(BonkableExploder));
            var burst = prefab.GetComponent<BonkableExploder>();
            burst.objectToSpawn = Shards(b);
            // The prefab needs 5 bonks, but the modifier's healthOverride of 1 means a single hit
            // from the ball should be enough.
            burst.numberOfBonksToKill = new DifficultyInt { defaultValue = 5 };
            exploder = b.Pooled(prefab);
        });
        SpawnWith(exploder, new Vector2(0f, 0f), new BonkableExploderModifier { quantityOverride = 3, healthOverride = 1 });

        board.Fire(new Vector2(0f, 0f));
        Assert.True(Player.Until(() => !Player.Live<BonkableExploder>().Any(), 200));

        // The ball also has a Rigidbody2D, so it is excluded here. That leaves only the shards
        // produced by the quantityOverride of 3.
        Assert.Equal(3, Player.Live<Rigidbody2D>().Count(r => r.GetComponent<Ball>() == null));
    }

    [Fact]
    public void ABalloonPopsAfterItsModifiedHealthIntoItsModifiedCountOfSpawns()
    {
        PooledObjectData balloon = null;
        var board = new CabbageBoard(setupBoard: b =>
        {
            var prefab = Player.Prefab("Balloon", typeof(CircleCollider2D), typeof(PoppableObject));
            var pop = prefab.GetComponent<PoppableObject>();
            pop.maxHealth = 5;
            // The pop component points at its own prefab as the parent object.
            pop.parentObject = prefab;
            // There is one spawn entry. The modifier's spawnCount of 3 decides how many shards it
            // yields, and maxHealth 1 replaces the prefab's 5, so one hit pops the balloon.
            pop.spawnsOnPop.Add(new PoppableObject.SpawnOnPop { objectToSpawn = Shards(b) });
            balloon = b.Pooled(prefab);
        });
        SpawnWith(balloon, new Vector2(0f, 0f), new PoppableObjectModifier { maxHealth = 1, spawnCount = 3 });

        board.Fire(new Vector2(0f, 0f));
        Assert.True(Player.Until(() => !Player.Live<PoppableObject>().Any(), 200));

        Assert.Equal(3, Player.Live<SpriteRenderer>().Count(r => r.name.StartsWith("Shard")));
    }

    [Fact]
    public void ABumperHitByTheBallLaunchesItsModifiedQuantityOfBodies()
    {
        PooledObjectData bumper = null;
        var board = new CabbageBoard(setupBoard: b =>
        {
            var prefab = Player.Prefab("Bumper", typeof(CircleCollider2D), typeof(SpawnRBOnBonk));
            var spawner = prefab.GetComponent<SpawnRBOnBonk>();
            spawner.objectToSpawn = Shards(b);
            // The bumper releases the whole quantity in a single burst, each body at speed 5.
            spawner.spawnInSingleBurst = true;
            spawner.velocityRange = new Vector2(5f, 5f);
            bumper = b.Pooled(prefab);
        });
        SpawnWith(bumper, new Vector2(0f, 0f), new SpawnRBOnBonkModifier { overrideQuantity = 3 });

        board.Fire(new Vector2(0f, 0f));
        Assert.True(Player.Until(() => Player.Live<SpriteRenderer>().Any(), 200));

        var shards = Player.Live<Rigidbody2D>().Where(r => r.name.StartsWith("Shard")).ToArray();
        Assert.Equal(3, shards.Length);
        // Each shard must be moving upward at more than 4.5 of its 5 units of speed, so every one
        // has left upward.
        Assert.All(shards, r => Assert.True(r.linearVelocity.y > 4.5f));
    }

    [Fact]
    public void ASplittingBlobBonksForItsModifiedValueAndSplitsIntoItsModifiedCopies()
    {
        PooledObjectData blob = null;
        var board = new CabbageBoard(setupBoard: b =>
        {
            var prefab = Player.Prefab("Blob", typeof(Rigidbody2D), typeof(CircleCollider2D), typeof(SplittingObject));
            prefab.GetComponent<SplittingObject>().bonkLimit = 1;
            // A zero spread range keeps all copies travelling along the same direction.
            prefab.GetComponent<SplittingObject>().spreadRange = Vector2.zero;
            blob = b.Pooled(prefab);
            // The component has to point at its own pooled data, and that data only exists once
            // Pooled has returned. That is why this is assigned after the pool is created.
            prefab.GetComponent<SplittingObject>().pooledObjectRef = blob;
        });
        Cabbage cabbage = board.SpawnCabbage(new Vector2(10f, 0f));
        // The blob starts 1.5 above the cabbage and falls onto it. The modifier replaces the copy
        // count, the split depth and the value of each bonk.
        SpawnWith(blob, new Vector2(10f, 1.5f), new SplittingObjectModifier { numberCopies = 3, maxNumberSplits = 1, bonkValue = 2 });

        Assert.True(Player.Until(() => cabbage.points > 0, 200));

        // The first bonk scores exactly the modified value of 2.
        Assert.Equal(2d, cabbage.points);
        var copies = Player.Live<SplittingObject>().ToArray();
        Assert.Equal(3, copies.Length);
        // Every copy is one split deep, which already reaches maxNumberSplits = 1, so the copies
        // do not split again.
        Assert.All(copies, c => Assert.Equal(1, c.splitNumber));
        // The copies fly on along the bonk's normal into the cabbage, bonk it for the lineage's value and are spent.
        Assert.True(Player.Until(() => !Player.Live<SplittingObject>().Any(), 100));
        // The total is 2 from the original bonk plus 3 copies × 2 each, giving 8.
        Assert.Equal(8d, cabbage.points);
    }

    [Fact]
    public void ADropletBecomesKinematicOnlyAfterItsModifiedNumberOfBounces()
    {
        PooledObjectData droplet = null;
        new CabbageBoard(setupBoard: b =>
        {
            var prefab = Player.Prefab("Droplet", typeof(Rigidbody2D), typeof(CircleCollider2D), typeof(MakeRBKinematicOnLayerCollide));
            prefab.GetComponent<CircleCollider2D>().sharedMaterial = new PhysicsMaterial2D("Bouncy") { bounciness = 0.8f };
            // ~0 selects every layer, so contact with the untagged floor counts.
            prefab.GetComponent<MakeRBKinematicOnLayerCollide>().layers = ~0;
            droplet = b.Pooled(prefab);
        });
        var floor = new GameObject("Floor", typeof(BoxCollider2D));
        // The floor sits 2 below the droplet's spawn point. The 0.8 bounciness makes the droplet
        // rebound visibly.
        floor.transform.position = new Vector3(10f, -2f, 0f);
        floor.GetComponent<BoxCollider2D>().size = new Vector2(4f, 1f);
        SpawnWith(droplet, new Vector2(10f, 0f), new MakeRBKinematicModifier { numberBouncesBeforeKinematic = 1 });
        var body = Object.FindFirstObjectByType<MakeRBKinematicOnLayerCollide>().GetComponent<Rigidbody2D>();

        // An upward velocity marks the first bounce. After that one allowed bounce the droplet
        // must still be dynamic.
        Assert.True(Player.Until(() => body.linearVelocity.y > 0f, 200));
        Assert.Equal(RigidbodyType2D.Dynamic, body.bodyType);
        Assert.True(Player.Until(() => body.bodyType == RigidbodyType2D.Kinematic, 200));

        Assert.Equal(Vector2.zero, body.linearVelocity);
        Vector3 at = body.transform.position;
        Player.Seconds(0.5f);
        // Once the droplet is kinematic, its velocity is zero and its position stays fixed for the
        // next half second.
        Assert.Equal(at, body.transform.position);
    }

    [Fact]
    public void ADrifterMovesAtASpeedFromItsModifiedRanges()
    {
        PooledObjectData drifter = null;
        new CabbageBoard(setupBoard: b => drifter = b.Pooled(Player.Prefab("Drifter", typeof(MoveConstant))));
        // Both speed ranges are single values, so over one second the drifter moves from (10, 0)
        // by (+2, −1).
        SpawnWith(drifter, new Vector2(10f, 0f), new MoveConstantModifier { xSpeedRange = new Vector2(2f, 2f), ySpeedRange = new Vector2(-1f, -1f) });

        Player.Seconds(1f);

        Vector3 at = Object.FindFirstObjectByType<MoveConstant>().transform.position;
        // Starting at x = 10 and moving at +2 per second for 1 s gives x = 12.
        Assert.Equal(12f, at.x, 3);
        Assert.Equal(-1f, at.y, 3);
    }

    [Fact]
    public void AThornBonksTheCabbageItSitsOnForItsModifiedValueRateAndCount()
    {
        PooledObjectData thorn = null;
        var board = new CabbageBoard(setupBoard: b =>
        {
            var prefab = TriggerPrefab("Thorn", typeof(Bonker));
            prefab.GetComponent<Bonker>().bonkOverlappingOnTimer = true;
            thorn = b.Pooled(prefab);
        });
        Cabbage cabbage = board.SpawnCabbage(new Vector2(10f, 0f));
        // The modifier sets a bonk value of 2, a rate of 4 bonks per second (0.25 s apart) and 3
        // bonks before the thorn is removed.
        SpawnWith(thorn, new Vector2(10f, 0f), new BonkerModifier { bonkValueSet = 2d, bonksPerSecondSet = 4d, bonksBeforeKillSet = 3 });

        Player.Seconds(0.3f);
        // After 0.3 s, 4 points means two bonks of 2 have landed, so the first bonk came without
        // waiting a full interval.
        Assert.Equal(4d, cabbage.points);
        Player.Seconds(0.5f);

        Assert.Equal(6d, cabbage.points);
        // The third bonk brings the total to 6 and uses up the thorn's count, so no Bonker
        // remains.
        Assert.Empty(Player.Live<Bonker>());
    }

    [Fact]
    public void ABallStrikingASpringPadLeavesByThePadsModifiedFactor()
    {
        PooledObjectData pad = null;
        var board = new CabbageBoard(setupBoard: b => pad = Block(b, typeof(BouncySurface)));
        SpawnWith(pad, new Vector2(0f, 0f), new BouncySurfaceModifier { bounceFactor = 2f });

        // A bounce factor of 2 should send the ball back up at twice its incoming speed, checked
        // to one decimal place.
        Assert.Equal(2f, Rebound(board), 1);
    }

    [Fact]
    public void ASpawnedObjectLastsItsModifiedLifetime()
    {
        PooledObjectData mushroom = null;
        new CabbageBoard(setupBoard: b => mushroom = b.Pooled(Player.Prefab("Mushroom", typeof(SpawnedGameObject))));
        // The mushroom's lifetime is overridden to 0.5 s. The checks below bracket it: one object
        // is still alive at 0.4 s and none remain at 0.6 s.
        SpawnWith(mushroom, new Vector2(2f, 0f), new SpawnedGameobjectModifier { lifeTimeOverride = 0.5f });

        Player.Seconds(0.4f);
        Assert.Single(Player.Live<SpawnedGameObject>());
        Player.Seconds(0.2f);

        Assert.Empty(Player.Live<SpawnedGameObject>());
    }

    [Fact]
    public void AppearanceModifiersRestyleTheSpawnedObjectItsRenderersAndItsLines()
    {
        PooledObjectData lamp = null;
        new CabbageBoard(setupBoard: b => lamp = b.Pooled(Player.Prefab("Lamp", typeof(SpriteRenderer), typeof(LineRenderer))));
        var sprite = Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
        // Both materials use a null shader. The test only needs distinct instances to compare by
        // reference.
        Material glow = new Material((Shader)null), rope = new Material((Shader)null);

        // All four modifiers go into one spawn, so each must act on its own component without
        // undoing the others.
        GameObject go = Spawn(lamp, new Vector2(2f, 1f),
            new SpriteModifier { spriteOverride = sprite, overrideColor = true, newColor = Color.red },
            new RendererModifier { materialOverride = glow },
            new LineRendererModifier { materialOverride = rope },
            new TransformModifier { modifyRotation = true, zRotation = 90f, modifyScale = true, scaleMod = new Vector2(2f, 3f) });

        var sr = go.GetComponent<SpriteRenderer>();
        Assert.Equal((sprite, Color.red, glow), (sr.sprite, sr.color, sr.sharedMaterial));
        Assert.Same(rope, go.GetComponent<LineRenderer>().sharedMaterial);
        Assert.Equal(90f, go.transform.eulerAngles.z, 3);
        // The scale modifier takes a Vector2, and the expected local scale has z = 0.
        Assert.Equal(new Vector3(2f, 3f, 0f), go.transform.localScale);
    }

    /// <summary>
    /// Builds a box 3 wide and 0.5 tall. Any extra component types are added after the collider.
    /// </summary>
    static PooledObjectData Block(CabbageBoard b, params System.Type[] extra)
    {
        var prefab = Player.Prefab("Block", new[] { typeof(BoxCollider2D) }.Concat(extra).ToArray());
        prefab.GetComponent<BoxCollider2D>().size = new Vector2(3f, 0.5f);
        return b.Pooled(prefab);
    }

    /// <summary>Fires the ball straight down onto what lies below the launcher: its speed up after the bounce over its speed down before.</summary>
    static float Rebound(CabbageBoard board)
    {
        // Fire is aimed at the origin, the point where the tests place their block or pad.
        board.Fire(new Vector2(0f, 0f));
        Ball ball = FiredBall(board);
        float incoming = 0f;
        // While the ball falls, incoming is overwritten every step, so it ends up holding the last
        // downward velocity before the bounce. The wait ends on the first step with upward
        // velocity.
        Assert.True(Player.Until(() => { if (ball.rb.linearVelocity.y < 0f) incoming = ball.rb.linearVelocity.y; return ball.rb.linearVelocity.y > 0f; }, 200));
        // incoming is negative, so negating the upward velocity gives a positive ratio. For
        // example, falling at −10 and rising at 5 returns 0.5.
        return -ball.rb.linearVelocity.y / incoming;
    }

    [Fact]
    public void ABallBouncesOffABlockByTheBouncinessOfItsModifiedMaterial()
    {
        PooledObjectData block = null;
        var board = new CabbageBoard(setupBoard: b => block = Block(b));
        // The material's bounciness of 0.5 should show up directly as a rebound ratio of 0.5.
        Spawn(block, new Vector2(0f, 0f), new PhysMatModifier { newMat = new PhysicsMaterial2D("Rubber") { bounciness = 0.5f } });

        Assert.Equal(0.5f, Rebound(board), 1);
    }

    [Fact]
    public void ABallFallsThroughABlockWhoseCollidersAreModifiedOff()
    {
        PooledObjectData block = null;
        var board = new CabbageBoard(setupBoard: b => block = Block(b));
        // The block is spawned with its colliders switched off, so the ball should not touch it.
        Spawn(block, new Vector2(0f, 0f), new EnableColliderModifier { enable = false });

        board.Fire(new Vector2(0f, 0f));
        Ball ball = FiredBall(board);

        // Getting below y = −1 while still moving down shows the ball never bounced off the block
        // at the origin.
        Assert.True(Player.Until(() => ball.transform.position.y < -1f, 200));
        Assert.True(ball.rb.linearVelocity.y < 0f);
    }

    [Fact]
    public void APaddlePlacedByTheWeaponSmacksTheBallUpWithItsModifiedBonkValue()
    {
        var board = new ItemBoard(b =>
        {
            b.Give(EffectTests.Prefab("Paddle weapon", null, new Weapon_Paddle_Effect
            {
                paddlePooledObject = b.Pooled(EffectObjectTests.PaddlePrefab(new Vector2(4f, 4f)).gameObject), spawnPos = new Vector3(0f, 1f, 0f), spawnIfMissingOnPress = true,
                paddleModifiers = new List<SpawnedObjectModifier> { new PaddleModifier { bonkValueAdd = 3d } }
            }), 0);
        });
        board.Fire();
        Ball ball = board.gsm.activeBalls[0];
        // The test waits until the ball has dropped into the paddle's reach before pressing.
        Assert.True(Player.Until(() => ball.transform.position.y < 2.5f, 200));

        // Mouse button 1 presses the weapon in slot 0. The frame that follows lets the spawned
        // paddle hit the ball.
        Input.Click(1);
        Player.Frame();

        // The ball's bonk value reads 4, which is its value before the hit plus the modifier's
        // bonkValueAdd of 3.
        Assert.Equal(4d, ball.bonkValue);
        Assert.True(ball.rb.linearVelocity.y >= 7.5f);
    }

    [Fact]
    public void ACommandableObjectsControlsAreSwitchedOnAndOffAsItsModifierSays()
    {
        PooledObjectData kite = null;
        new CabbageBoard(setupBoard: b =>
        {
            var prefab = Player.Prefab("Kite", typeof(TwitchCommandableObject));
            // Each control gets a child label object and a lower-case command matching the label's
            // name.
            foreach (string name in new[] { "Up", "Down" })
            {
                var label = new GameObject(name);
                label.transform.SetParent(prefab.transform, false);
                prefab.GetComponent<TwitchCommandableObject>().controls.Add(new TwitchMoveControl { commandText = name.ToLower(), enableDisableObject = label });
            }
            kite = b.Pooled(prefab);
        });

        // The switches match the controls by index: the first ("up") is turned off and the second
        // ("down") is turned on.
        var controls = Spawn(kite, new Vector2(2f, 0f), new TwitchCommandableObjectModifier { controlEnableDisableSwitches = new List<bool> { false, true } }).GetComponent<TwitchCommandableObject>();

        Assert.False(controls.controls[0].enableDisableObject.activeSelf);
        // A disabled control both hides its label and stops recognising its command.
        Assert.False(controls.controls[0].CheckForCommand("up"));
        Assert.True(controls.controls[1].enableDisableObject.activeSelf);
        Assert.True(controls.controls[1].CheckForCommand("down"));
    }

    [Fact]
    public void AnIceBlockFreezesARandomSlotThatItsModifiedBonksUnfreeze()
    {
        PooledObjectData ice = null;
        var board = new ItemBoard(b =>
        {
            var prefab = Player.Prefab("Ice", typeof(BoxCollider2D), typeof(SpriteRenderer), typeof(UnfreezeItemSlotOnBonk));
            prefab.GetComponent<BoxCollider2D>().size = new Vector2(2f, 0.5f);
            var unfreeze = prefab.GetComponent<UnfreezeItemSlotOnBonk>();
            unfreeze.itemSpriteRenderer = prefab.GetComponent<SpriteRenderer>();
            unfreeze.topLevelParent = prefab;
            unfreeze.bonksToUnfreeze = 5;
            ice = b.Pooled(prefab);
        });
        // The difficulty default of 1 replaces the prefab's 5 bonks, so one ball is enough to
        // unfreeze the slot.
        Spawn(ice, new Vector2(0f, 0f), new UnfreezeItemSlotOnBonkModifier { bonksToUnfreezeDiff = new DifficultyDouble { defaultValue = 1 } });
        // Spawning the ice freezes exactly one item slot.
        Assert.Equal(1, board.items.itemSlots.Count(s => s.isFrozen));

        board.Fire();
        Assert.True(Player.Until(() => !Player.Live<UnfreezeItemSlotOnBonk>().Any(), 200));

        // When the ice block is gone, the frozen slot has been released.
        Assert.Equal(0, board.items.itemSlots.Count(s => s.isFrozen));
    }

    [Fact]
    public void JelliesBonkForTheirModifiedValueWhileBallsBounceAndBankTheirModifiedPointsWhenTheyFallOff()
    {
        PooledObjectData bonker = null, faller = null;
        var board = new ItemBoard(b =>
        {
            PooledObjectData Jelly(System.Type part)
            {
                // Both jellies share the same mesh and soft-body setup. They differ only in the
                // behaviour component passed as `part`.
                var prefab = Player.Prefab("Jelly", typeof(MeshFilter), typeof(MeshRenderer), typeof(SoftBodyMaker), part);
                var sb = MotionTests.JellyShape(prefab);
                // TryGetComponent means only the falling jelly gets its soft body wired in. The
                // bonker jelly skips this step.
                if (prefab.TryGetComponent(out SoftBodyGivePointsOnFallThruBottom points)) points.softBody = sb;
                return b.Pooled(prefab);
            }
            bonker = Jelly(typeof(SoftBodyBonker));
            faller = Jelly(typeof(SoftBodyGivePointsOnFallThruBottom));
        });
        var floor = new GameObject("Floor", typeof(BoxCollider2D));
        floor.transform.position = new Vector3(5f, -2f, 0f);
        // The recorder on the floor records every bonk that the bonker jelly delivers to it.
        var target = floor.AddComponent<BonkRecorder>();
        // The bonker is placed 1 above the floor at x = 5. The faller is placed at x = −5, where
        // there is no floor, so it falls out of the bottom of the board.
        Place(bonker, new Vector2(5f, -1f), 1, new SoftBodyBonkerModifier { bonkValueSet = 4d });
        Place(faller, new Vector2(-5f, 0f), 1, new SoftBodyFallThruFloorModifier { points = 6d });

        board.Fire();
        Assert.True(Player.Until(() => target.bonks.Count > 0, 100));
        Assert.True(Player.Until(() => board.gsm.currentRoundScore > 0, 300));

        Assert.All(target.bonks, b => Assert.Equal(4d, b.bonkerPower));
        // The round score is exactly the 6 points banked by the falling jelly, so the bonker jelly
        // adds nothing to it.
        Assert.Equal(6d, board.gsm.currentRoundScore);
    }

    [Fact]
    public void AYarnBallAddsThePlayersYarnBonusToItsOwnCabbageEachTimeItSpawns()
    {
        var board = new CabbageBoard(c =>
        {
            var yarn = new GameObject("Yarn", typeof(AddYarnBonkMultOnEnable));
            yarn.transform.SetParent(c.transform, false);
            // This setup runs once for each cabbage, so every cabbage gets its own yarn ball
            // pointing back at itself.
            yarn.GetComponent<AddYarnBonkMultOnEnable>().owningCabbage = c.GetComponent<Cabbage>();
        });
        board.singleton.playerStats.catYarnBallPointAdd = 2;

        Cabbage first = board.SpawnCabbage(new Vector2(2f, 0f)), second = board.SpawnCabbage(new Vector2(-2f, 0f));

        // Each multiplier is 3, which is the 2 of yarn bonus added on top of 1. The second cabbage
        // does not pick up the first cabbage's bonus as well.
        Assert.Equal((3d, 3d), (first.bonkMultiplier, second.bonkMultiplier));
    }

    [Fact]
    public void ATimedSpawnerFiresASpreadBurstOfBodiesEveryInterval()
    {
        var board = new CabbageBoard(setupBoard: b =>
        {
            var spawner = new GameObject("Geyser").AddComponent<SpawnPooledRBOnTimer>();
            spawner.transform.position = new Vector3(2f, 0f, 0f);
            spawner.pooledObject = Shards(b);
            spawner.timeBetweenBursts = 0.5f;
            spawner.quantityPerBurst = 3;
            spawner.angleSpread = 90f;
            // The burst is spread across 90 degrees centred on straight up.
            spawner.worldDirection = Vector2.up;
        });

        Player.Seconds(0.45f);
        // At 0.45 s the first 0.5 s interval has not yet elapsed, so no shards exist.
        Assert.Empty(Player.Live<SpriteRenderer>());
        Player.Seconds(0.1f);

        var xs = Player.Live<Rigidbody2D>().Select(r => r.linearVelocity.x).OrderBy(x => x).ToArray();
        // Speed 5, spread over 90 degrees round straight up.
        Assert.Equal(3, xs.Length);
        // Bodies at −45°, 0° and 45° from vertical, at speed 5, have x velocities of ±5·sin45° =
        // ±3.536 and 0. Adding 0f turns a rounded −0 into 0, so the array comparison succeeds.
        Assert.Equal(new[] { -3.536f, 0f, 3.536f }, xs.Select(x => Mathf.Round(x * 1000f) / 1000f + 0f));
        Player.Seconds(0.5f);
        // One more interval adds a second burst of 3, giving 6 in total.
        Assert.Equal(6, Player.Live<SpriteRenderer>().Count());
    }

    [Fact]
    public void PaintTouchingACabbageMakesItItsVariant()
    {
        var board = new CabbageBoard();
        Cabbage cabbage = board.SpawnCabbage(new Vector2(2f, 0f));
        var paint = new GameObject("Paint", typeof(CircleCollider2D));
        // The object is kept inactive while it is configured, so the collide component already has
        // its variant type when the object is activated.
        paint.SetActive(false);
        paint.transform.position = new Vector3(2f, 0.2f, 0f);
        paint.GetComponent<CircleCollider2D>().isTrigger = true;
        paint.AddComponent<MakeCabbageVariantOnCollide>().cabbageVariantType = CabbageVariantType.Rainbow;
        paint.SetActive(true);

        // Two frames give the physics system time to report the trigger overlap with the cabbage
        // just below.
        Player.Frames(2);

        Assert.Equal(CabbageVariantType.Rainbow, cabbage.currentVariantType);
    }

    [Fact]
    public void AHazardIsReplacedOnlyWhenAnObjectWithItsTagTouchesIt()
    {
        var fire = ScriptableObject.CreateInstance<SpecialTag>();
        PooledObjectData ash = null;
        new CabbageBoard(setupBoard: b => ash = Shards(b));
        var hazard = new GameObject("Hay", typeof(CircleCollider2D));
        hazard.SetActive(false);
        hazard.transform.position = new Vector3(2f, 0f, 0f);
        var replace = hazard.AddComponent<ReplaceOnTagCollide>();
        replace.triggerTags.Add(fire);
        replace.objectToSpawn = ash;
        replace.velocityMode = ReplaceOnTagCollide.VelocityMode.Random;
        replace.angleRange = new Vector2(90f, 90f);
        replace.speedRange = new Vector2(3f, 3f);
        hazard.SetActive(true);

        // A plain body with gravity 1 drops from y = 2 onto the hazard at y = 0, but it carries no
        // tags.
        Rigidbody2D plain = Body(new Vector2(2f, 2f), 1f);
        Player.Seconds(0.8f);
        // 0.8 s after the untagged body lands, the hazard is still there.
        Assert.True(hazard.activeSelf);
        // The plain body is switched off so that it cannot get in the torch's way.
        plain.gameObject.SetActive(false);
        Rigidbody2D torch = Body(new Vector2(2f, 2f), 1f);
        // The fire tag is added only after the torch body exists. By the time the torch reaches
        // the hazard, it carries the trigger tag.
        torch.gameObject.AddComponent<ObjectTags>().tags = new List<SpecialTag> { fire };
        Assert.True(Player.Until(() => !hazard.activeSelf, 100));

        Rigidbody2D spawned = Player.Live<Rigidbody2D>().Single(r => r.name.StartsWith("Shard"));
        Assert.Equal(new Vector3(2f, 0f, 0f), spawned.transform.position);
        // An angle of 90° at speed 3 sends the replacement straight up, so its y velocity is 3. It
        // starts at the hazard's position.
        Assert.Equal(3f, spawned.linearVelocity.y, 3);
    }

    [Fact]
    public void ABellLightsItsLampWhileTheBallBonksItAndForItsDurationAfter()
    {
        var board = new CabbageBoard();
        var bell = new GameObject("Bell", typeof(CircleCollider2D));
        bell.SetActive(false);
        var lamp = new GameObject("Lamp");
        lamp.transform.SetParent(bell.transform, false);
        // The lamp starts off and is switched on only by a bonk from the ball.
        lamp.SetActive(false);
        var activate = bell.AddComponent<ActivateGameobjectOnBonk>();
        activate.objectToActivate = lamp;
        // Because the activation is temporary, the lamp stays lit for 0.5 s after the bonk and
        // then goes out.
        activate.temporary = true;
        activate.temporaryDuration = 0.5f;
        bell.SetActive(true);

        board.Fire(new Vector2(0f, 0f));
        Assert.True(Player.Until(() => lamp.activeSelf, 200));
        Player.Seconds(0.4f);
        Assert.True(lamp.activeSelf);
        Player.Seconds(0.2f);

        Assert.False(lamp.activeSelf);
    }

    [Fact]
    public void ABonkedCabbageBrightensItsLightAndItsTextByTheLight()
    {
        var font = new Material((Shader)null);
        // The shared font material starts with a white outline, so the final check can show that
        // this material was left untouched.
        font.SetColor(TMPro.ShaderUtilities.ID_OutlineColor, Color.white);
        var board = new CabbageBoard(c =>
        {
            var glow = c.AddComponent<IncreaseLightOnBonk>();
            glow.targetLight = c.AddComponent<UnityEngine.Rendering.Universal.Light2D>();
            // With material brightness control turned off, only the light and the text's own
            // colours change.
            glow.controlMaterialBrightness = false;
            c.GetComponent<Cabbage>().pointsText.fontSharedMaterial = font;
        });
        Cabbage cabbage = board.SpawnCabbage(new Vector2(0f, 0f));
        var light = cabbage.GetComponent<UnityEngine.Rendering.Universal.Light2D>();
        // Before any bonk, the light is dark and the text's red channel is 0.
        Assert.Equal(0f, light.intensity);
        Assert.Equal(0f, cabbage.pointsText.color.r);

        board.Fire(new Vector2(0f, 0f));
        Assert.True(Player.Until(() => cabbage.points > 0, 200));
        Player.Seconds(0.3f);

        // One bonk, followed by 0.3 s, leaves the light at 0.6 intensity and the text's red and
        // outline at 0.2.
        Assert.Equal(0.6f, light.intensity, 4);
        Assert.Equal(0.2f, cabbage.pointsText.color.r, 4);
        // fontMaterial is the text's own instance. Its outline changes while the shared font
        // material keeps white.
        Assert.Equal(0.2f, cabbage.pointsText.fontMaterial.GetColor(TMPro.ShaderUtilities.ID_OutlineColor).r, 4);
        Assert.Equal(Color.white, font.GetColor(TMPro.ShaderUtilities.ID_OutlineColor)); // other texts of the font keep theirs
    }

    [Fact]
    public void ABoopPadSendsTheBallBackUpAtASpeedFromItsRange()
    {
        var board = new CabbageBoard();
        // The boop pad is placed at y = 0, below the launch point.
        ItemBoard.Blocker<BoopUpOnCollide2D>(0f);

        board.Fire(new Vector2(0f, 0f));
        Ball ball = FiredBall(board);
        Assert.True(Player.Until(() => ball.rb.linearVelocity.y > 0f, 200));

        // The rebound speed must fall within the pad's range of 8 to 12.
        Assert.InRange(ball.rb.linearVelocity.y, 8f, 12f);
    }

    /// <summary>The HUD's temporary-modifier icons as the Inspector sets them: an icon prefab with an image and a label.</summary>
    internal static TemporaryModifierManager Icons(Singleton singleton)
    {
        var manager = singleton.temporaryModifierManager;
        // The icon prefab holds the Image, and its child holds the TMP label, which is the layout
        // that IconTexts reads.
        manager.iconPrefab = Player.Prefab("Icon", typeof(UnityEngine.UI.Image));
        new GameObject("Label", typeof(TMPro.TextMeshProUGUI)).transform.SetParent(manager.iconPrefab.transform, false);
        manager.iconGridParent = new GameObject("Icons").transform;
        return manager;
    }

    /// <summary>
    /// Reads the label text of every icon currently under the grid, in hierarchy order. An empty
    /// array means no temporary modifier is showing.
    /// </summary>
    internal static string[] IconTexts(TemporaryModifierManager manager) =>
        manager.iconGridParent.GetComponentsInChildren<TMPro.TMP_Text>().Select(t => t.text).ToArray();

    /// <summary>An item whose effect adds stacks of the temporary modifier each time it is triggered.</summary>
    static Item TemporaryItem(ItemBoard board, TemporaryModifier modifier, int stacks = 1)
        => board.Give(EffectTests.Prefab("Charm", null, new TemporaryModifierEffect { modifierTemplate = modifier, stacksToAdd = stacks }), 7);

    [Fact]
    public void TwoStacksOfBallGrowthShowOnTheirIconAndGrowTheNextBallTwiceBeforeTheIconGoes()
    {
        var board = new ItemBoard();
        TemporaryModifierManager manager = Icons(board.singleton);
        Item charm = TemporaryItem(board, new NextBallScaleModifier { deltaScalePerStack = 0.25f });

        // Each trigger adds one stack, so two triggers give the "x2" icon.
        Assert.True(charm.TryTriggerItem(new TriggerContext()));
        Assert.True(charm.TryTriggerItem(new TriggerContext()));
        Assert.Equal(new[] { "x2" }, IconTexts(manager));

        board.Fire();
        // Two stacks × 0.25 = 0.5 are added to x and y, giving 1.5. The z scale stays at 1.
        Assert.Equal(new Vector3(1.5f, 1.5f, 1f), board.gsm.activeBalls[0].transform.localScale);
        Player.Frame();
        // After one frame the icon is gone, because the single ball used up both stacks.
        Assert.Empty(IconTexts(manager));
    }

    [Fact]
    public void StacksOfASpawnTakenOffTheBoardSpawnAllTheirObjectsWhenTheNextBoardIsPopulated()
    {
        TemporaryModifierManager manager = null;
        var board = new CabbageBoard(setupBoard: b =>
        {
            manager = Icons(b.singleton);
            var effect = new TemporaryModifierEffect
            {
                modifierTemplate = new SpawnPooledObjectTempModifier { objectToSpawn = Shards(b), quantityToSpawn = 3, xRange = new Vector2(-2f, 2f), yRange = new Vector2(0f, 1f) },
                stacksToAdd = 2
            };
            // The effect is triggered inside the setup callback, before the board is populated, so
            // the stacks are waiting when population runs.
            effect.TriggerItemEffect(new TriggerContext());
            Assert.Equal(new[] { "x2" }, IconTexts(manager));
        });
        Player.Frame();

        // Two stacks × 3 objects gives 6 shards, and spawning them removes the icon.
        Assert.Equal(6, Player.Live<SpriteRenderer>().Count());
        Assert.Empty(IconTexts(manager));
    }

    [Fact]
    public void TheNextItemBoughtTurnsHolofoilAndUnusedStacksEndWithTheRun()
    {
        var board = new ItemBoard();
        // Twenty coins make sure the purchase below can be afforded.
        board.singleton.playerStats.coins = 20;
        TemporaryModifierManager manager = Icons(board.singleton);
        board.singleton.runManager.StartNewRun(null, null);
        Item charm = TemporaryItem(board, new NextItemHolofoilModifier(), stacks: 2);
        Item Buy()
        {
            // Buying is modelled as moving a purchasable item from a separate shop slot into the
            // first empty inventory slot.
            ItemSlot shop = new GameObject("Shop slot").AddComponent<ItemSlot>();
            Item item = board.items.GenerateItemWithWrapper(ItemBoard.ItemPrefab("Lamp", null), Vector2.zero);
            item.purchasable = true;
            board.items.AddItemToSlot(item, shop);
            Assert.True(board.items.TryMoveItem(item, board.items.itemSlots.First(s => s.currentItem == null)));
            return item;
        }

        Assert.True(charm.TryTriggerItem(new TriggerContext()));
        Assert.True(Buy().isHolofoil);
        // The purchase used one of the two stacks, leaving "x1".
        Assert.Equal(new[] { "x1" }, IconTexts(manager));
        // Ending the run clears the unused stack. The frame that follows lets the icon be removed.
        board.singleton.runManager.FinishRun(false);
        Player.Frame();

        Assert.Empty(IconTexts(manager));
        Assert.False(Buy().isHolofoil);
    }

    [Fact]
    public void AnEggCountsDownTheCabbageBonksAndHatchesIntoItsTargetItemInItsSlot()
    {
        Item egg = null;
        var board = new ItemBoard(b =>
        {
            var prefab = ItemBoard.ItemPrefab("Egg", null);
            prefab.isHolofoil = true;
            // The egg is holofoil and needs 2 counted events before it turns into the Chick
            // prefab.
            prefab.itemModifiers.Add(new TransformIntoItemModifier { requiredCount = 2, targetItemPrefab = ItemBoard.ItemPrefab("Chick", null) });
            egg = b.Give(prefab, 3);
        });
        Cabbage cabbage = EffectObjectTests.CabbageAt(board, new Vector2(3f, 0f));
        var beak = new GameObject("Beak", typeof(CircleCollider2D), typeof(Rigidbody2D)).AddComponent<Bonker>();
        beak.GetComponent<Rigidbody2D>().bodyType = RigidbodyType2D.Kinematic;
        beak.GetComponent<CircleCollider2D>().isTrigger = true;
        beak.transform.position = cabbage.transform.position;
        // A kinematic trigger Bonker sits on the cabbage and bonks it on a timer. These bonks are
        // what the egg counts down.
        beak.bonkOverlappingOnTimer = true;
        // The egg's extra text shows how many bonks remain, starting from requiredCount.
        Assert.Equal("2", egg.extraText);

        Player.Seconds(0.1f);
        // After one bonk within 0.1 s, the count has dropped to 1.
        Assert.Equal("1", egg.extraText);
        Player.Seconds(0.5f);

        Item chick = board.items.GetItemInSlot(3);
        Assert.Equal("Chick", chick.itemName);
        // The chick takes the egg's slot, 3, and keeps the egg's holofoil flag.
        Assert.True(chick.isHolofoil);
    }

    /// <summary>A RunData whose rules are the game modifiers.</summary>
    static RunData Rules(params GameModifier[] modifiers)
    {
        var run = ScriptableObject.CreateInstance<RunData>();
        run.gameModifiers.AddRange(modifiers);
        return run;
    }

    [Fact]
    public void ARunsGravityRuleSetsEachRoundsGravityAndGivesItBackWhenTheRunEnds()
    {
        // Physics2D.gravity is saved before the run so the final check can compare against it.
        Vector2 normal = Physics2D.gravity;
        RunData run = Rules(new GravityModifier { newGravityVector = new Vector2(2f, -3f) });
        // With a single heart, the first failed attempt should end the run.
        run.startingHearts = 1;
        var board = new CabbageBoard(setupBoard: b => b.singleton.runManager.StartNewRun(run, null));
        Assert.Equal(new Vector2(2f, -3f), Physics2D.gravity);

        board.Fire(new Vector2(0f, 0f));
        // The wait lasts until the attempt is over and the state machine has stopped, which is
        // when the run has finished.
        Assert.True(Player.Until(() => board.gsm.tryOver && board.gsm.currentState == null));

        Assert.Equal(normal, Physics2D.gravity);
        Assert.False(board.singleton.runManager.IsInRun());
        // Ending the run restores gravity and empties the list of active game modifiers.
        Assert.Empty(board.singleton.gameModifierManager.gameModifiers);
    }

    [Fact]
    public void AHealthModeRunStartsWithItsDifficultysHealthAndAMissedGoalCostsHealthNotALife()
    {
        var difficulty = RunTests.Difficulty(2);
        difficulty.firstRoundGoal = 3;
        var board = new CabbageBoard(setupBoard: b =>
        {
            b.singleton.playerStats.currentDifficulty = difficulty;
            b.singleton.runManager.StartNewRun(Rules(new HealthModeModifier
            {
                startingHealth = new DifficultyDouble { entries = new[] { new DifficultyDouble.Entry { value = 5 }, new DifficultyDouble.Entry { value = 8 } } }
            }), null);
        });
        Assert.Equal((true, 8d), (board.gsm.healthMode, board.gsm.health));

        board.Fire(new Vector2(0f, 0f));
        Assert.True(Player.Until(() => board.gsm.health < 8d));
        // Missing the first round goal of 3 costs 3 health, from 8 to 5, while the lives stay at
        // 3.
        Assert.Equal((5d, 3), (board.gsm.health, board.singleton.playerStats.lives));

        board.singleton.runManager.FinishRun(true);
        Assert.False(board.gsm.healthMode);
    }

    [Fact]
    public void ABoardLayoutRulePlacesItsSpawnerRootAndFillsOnlyItsStartingCabbages()
    {
        var ring = Player.Prefab("Ring", typeof(HexagonalBonkableSpawner));
        // Radius 0 to 1 gives the 6 cells of the ring around the centre, as the slot count below
        // confirms.
        ring.GetComponent<HexagonalBonkableSpawner>().innerHexRadius = 0;
        ring.GetComponent<HexagonalBonkableSpawner>().outerHexRadius = 1;
        ring.GetComponent<HexagonalBonkableSpawner>().cellSize = 2f;
        var info = new BoardPopulateInfo { spawnerRootPrefabs = new List<GameObject> { ring }, overrideStartingCabbages = 2 };
        var board = new CabbageBoard(setupBoard: b => b.singleton.runManager.StartNewRun(Rules(new BoardPopulateModifier { boardPopulateInfo = info }), null));

        Assert.Equal(6, board.gsm.bonkableSlots.Count);
        Assert.Equal(2, board.gsm.activeCabbages.Count);
        // With a cell size of 2, each cabbage sits 2√3 ≈ 3.464 from the origin. Only the 2
        // starting cabbages are filled.
        Assert.All(board.gsm.activeCabbages, c => Assert.Equal(2f * Mathf.Sqrt(3f), c.transform.position.magnitude, 3));
        board.singleton.runManager.FinishRun(true);
        // Finishing the run drops the layout info from the game modifier manager.
        Assert.Null(board.singleton.gameModifierManager.boardPopulateInfo);
    }

    [Fact]
    public void ANoShootingRuleKeepsTheLauncherQuietUntilTheRunEnds()
    {
        var board = new CabbageBoard(setupBoard: b => b.singleton.runManager.StartNewRun(Rules(new DontAllowShootModifier()), null));
        int balls = board.gsm.ballsRemaining;

        Input.Click(0);
        Player.Frames(3);
        // Three frames after the click, the state machine is still aiming and no ball has been
        // spent.
        Assert.IsType<GameStateMachine.AimState>(board.gsm.currentState);
        Assert.Equal(balls, board.gsm.ballsRemaining);

        board.singleton.runManager.FinishRun(true);
        board.Fire(new Vector2(0f, 0f));
        // After the run ends, a shot uses up a ball again.
        Assert.Equal(balls - 1, board.gsm.ballsRemaining);
    }

    [Fact]
    public void ARunsLaunchSpeedAndBounceTimerRulesSendTheBallSlowerAndCutTheBounceShort()
    {
        var board = new CabbageBoard(setupBoard: b => b.singleton.runManager.StartNewRun(Rules(
            new LaunchVelocityModifier { launchSpeedOverride = 3f },
            new TimerModifier { timerMode = GameStateMachine.TimerMode.whileBouncing, timerDuration = 0.5f }), null));

        board.Fire(new Vector2(0f, 0f));
        Ball ball = FiredBall(board);
        // The launch speed override of 3 is checked with a little headroom above it, for speed
        // gained while the ball falls.
        Assert.InRange(ball.rb.linearVelocity.magnitude, 3f, 3.5f);
        Player.Seconds(0.4f);
        // At 0.4 s the 0.5 s bouncing timer has not yet run out.
        Assert.True(GameStateMachine.IsInBounceState());
        Player.Seconds(0.2f);

        Assert.False(GameStateMachine.IsInBounceState());
        // When the timer runs out, the bounce state ends and the ball is deactivated.
        Assert.False(ball.gameObject.activeSelf);
    }

    [Fact]
    public void WithNoRoundGoalAMissedScoreCostsNoLifeAndTheGoalReturnsWhenTheRunEnds()
    {
        var board = new CabbageBoard(setupBoard: b => b.singleton.runManager.StartNewRun(Rules(new NoRoundGoalRule()), null));
        // Only one ball is left, so the round ends after this shot without meeting any goal.
        board.gsm.ballsRemaining = 1;

        board.Fire(new Vector2(0f, 0f));
        Assert.True(Player.Until(() => board.singleton.playerStats.currentMapLayer == 1));
        // The map still advances to layer 1 and no life is lost.
        Assert.Equal(3, board.singleton.playerStats.lives);

        board.singleton.runManager.FinishRun(true);
        Assert.True(board.gsm.hasRoundGoal);
    }

    [Fact]
    public void ARuleAgainstItemTriggersSilencesTheItemsAndResetsGravityUntilTheRunEnds()
    {
        var board = new ItemBoard(b =>
        {
            b.Give(ItemBoard.ItemPrefab("Bell", new AimStateEnteredTrigger(), coins: 5), 0);
            b.singleton.runManager.StartNewRun(Rules(new GravityModifier { newGravityVector = Vector2.down }, new PreventItemTriggersModifier()), null);
        });
        Assert.Equal(0d, board.Coins);
        // Gravity reads the default (0, −9.81), not the rule's Vector2.down, and the item's coins
        // never arrive.
        Assert.Equal(new Vector2(0f, -9.81f), Physics2D.gravity);

        board.singleton.runManager.FinishRun(true);
        board.Fire();
        Assert.True(Player.Until(() => board.gsm.currentState is GameStateMachine.AimState));

        // After the run ends, entering the aim state triggers the item again and pays out its 5
        // coins.
        Assert.Equal(5d, board.Coins);
    }

    [Fact]
    public void ARunsStartObjectIsPlacedWhenTheStateMachineStarts()
    {
        var sign = Player.Prefab("Sign", typeof(SpriteRenderer));
        new CabbageBoard(setupBoard: b => b.singleton.runManager.StartNewRun(Rules(new SpawnGameObjectOnGSMStart { objectToSpawn = sign, spawnPos = new Vector2(1f, 2f) }), null));

        // The placed sign is found by its name prefix, and it must sit at the rule's spawn
        // position of (1, 2).
        var placed = Object.FindObjectsByType<SpriteRenderer>(FindObjectsSortMode.None).Single(r => r.name.StartsWith("Sign"));
        Assert.Equal(new Vector3(1f, 2f, 0f), placed.transform.position);
    }

    [Fact]
    public void ARunsSceneRulesRedressTheBackgroundAndTheHostInEachSceneItLoads()
    {
        var singleton = FirstScene.Build();
        Sprite bgSprite = Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), Vector2.zero), host = Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), Vector2.zero);
        // The "Shop" builder creates a background tagged SceneBG and an NPC sprite. Those are the
        // two objects the rules restyle when the scene loads.
        UnityEngine.SceneManagement.SceneManager.Builders["Shop"] = () =>
        {
            var root = new GameObject("Shop");
            var bg = new GameObject("BG", typeof(SpriteRenderer)) { tag = "SceneBG" };
            bg.transform.SetParent(root.transform);
            var npc = new GameObject("Shopkeeper", typeof(SpriteRenderer)).AddComponent<NPCSprite>();
            npc.spriteRenderer = npc.GetComponent<SpriteRenderer>();
            npc.transform.SetParent(root.transform);
        };

        singleton.runManager.StartNewRun(Rules(new BGSpriteModifier { newSprite = bgSprite }, new NPCSpriteModifier { newSprite = host }), "Shop");
        // Three frames allow the "Shop" scene to load and the rules to be applied to it.
        Player.Frames(3);

        Assert.Same(bgSprite, GameObject.FindGameObjectWithTag("SceneBG").GetComponent<SpriteRenderer>().sprite);
        Assert.Same(host, Object.FindFirstObjectByType<NPCSprite>().spriteRenderer.sprite);
    }
}
