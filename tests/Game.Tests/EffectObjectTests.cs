/*
 * Checks item effects that put objects on a test board, and how those objects then behave over
 * simulated frames. Each test builds an ItemBoard through a setup callback. The callback makes
 * prefabs with Player.Prefab, registers them as pooled objects and gives items whose triggers fire
 * the effect. The test then advances time with Player.Frame, Frames, Seconds or Until and reads
 * the objects that are live through Player.Live. Shared helpers build the recurring setups: weapon
 * boards, cabbages, lightning strikes, lasers and ordered targets. Cabbages serve as targets whose
 * points show how much bonking reached them.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

/// <summary>Item effects that place objects on the board, and what those objects do.</summary>
public class EffectObjectTests : System.IDisposable
{
    /// <summary>
    /// xUnit makes a new instance of the class for each test, so this reset gives every test a
    /// clean Player state. Dispose runs after the test body, so a test also fails when anything
    /// threw during play.
    /// </summary>
    public EffectObjectTests() => Player.Reset();

    /// <summary>Game code may throw inside messages and coroutines, which the frame loop only records.</summary>
    public void Dispose() => Assert.Empty(Player.Exceptions);

    /// <summary>
    /// Forwards to the item builder in EffectTests, so items here are built the same way as in
    /// those tests.
    /// </summary>
    static Item Prefab(string name, Trigger trigger, params ItemEffect[] effects) => EffectTests.Prefab(name, trigger, effects);

    /// <summary>
    /// Pairs with EffectTests.Hoop, which places a hoop at a given height. With requiredHits of 1,
    /// the first hoop hit is enough to fire the item.
    /// </summary>
    static Trigger HoopHit() => new PhysicalTriggersHitTrigger { requiredHits = 1 };

    [Fact]
    public void SpawnPooledObjectPlacesAGridSkippingCellsAndTakesItBackWithTheItem()
    {
        PooledObjectData post = null;
        Item item = null;
        var board = new ItemBoard(b =>
        {
            post = b.Pooled(Player.Prefab("Post", typeof(SpawnedGameObject)));
            // Worked grid: gridCount 2x2 spaced by gridSize 4x2 around the centre (0,1) gives the
            // cells (-2,0), (2,0), (-2,2) and (2,2). The asserted positions show that indexes run
            // along x first, then up in y, so skipping index 3 drops (2,2).
            item = b.Give(Prefab("Fence", new AimStateEnteredTrigger(), new SpawnPooledObjectItemEffect
            {
                geometry = SpawnPooledObjectItemEffect.SpawnGeometry.Grid, pooledObject = post, gridCount = new Vector2Int(2, 2),
                gridSize = new Vector2(4f, 2f), gridCenter = new Vector2(0f, 1f), skipGridIndexes = { 3 }, scale = 0.5f
            }), 0);
        });
        // Sorting by y and then x makes the order independent of the spawn order, so the positions
        // can be compared to a fixed array.
        var posts = Player.Live<SpawnedGameObject>().OrderBy(p => p.transform.position.y).ThenBy(p => p.transform.position.x).ToList();
        Assert.Equal(new[] { new Vector3(-2f, 0f, 0f), new Vector3(2f, 0f, 0f), new Vector3(-2f, 2f, 0f) }, posts.Select(p => p.transform.position));
        // Every spawned post must keep a reference to the item that spawned it; destroying that
        // item later relies on this link.
        Assert.All(posts, p => Assert.Same(item, p.spawnerItem));
        // A scale of 0.5 applies to x and y only; z stays 1.
        Assert.Equal(new Vector3(0.5f, 0.5f, 1f), posts[0].transform.localScale);

        // After the item is destroyed, the test waits one frame before checking that every post
        // has gone back.
        board.items.DestroyItem(item);
        Player.Frame();
        Assert.Empty(Player.Live<SpawnedGameObject>());
    }

    [Fact]
    public void PointGiverSpawnsWhereTheBallPassesTheHoopAndPaysItsValuePerBonk()
    {
        var board = new ItemBoard(b =>
        {
            var giver = Player.Prefab("Star", typeof(BoxCollider2D), typeof(BonkablePointGiver));
            giver.GetComponent<BoxCollider2D>().isTrigger = true;
            giver.GetComponent<BonkablePointGiver>().spawnFloater = false;
            b.Give(Prefab("Star wand", HoopHit(), new SpawnBonkablePointGiverEffect { bonkValue = 3f, bonkablePointGiverPrefab = b.Pooled(giver) }), 0);
            // Puts the hoop at height 1, so the giver is expected to appear around that height
            // (0.5 to 1.5).
            EffectTests.Hoop(1f);
        });
        board.Fire();
        // The second condition ends the wait if the shot finishes first; the assert then fails
        // instead of the test running on.
        Assert.True(Player.Until(() => Player.Live<BonkablePointGiver>().Any() || !GameStateMachine.IsInBounceState()));
        Assert.InRange(Player.Live<BonkablePointGiver>().Single().transform.position.y, 0.5f, 1.5f);
        Player.Frames(3);
        // Three frames after the spawn, the round score is the bonkValue of 3, so the ball's pass
        // through the giver has paid its value exactly once.
        Assert.Equal(3, board.gsm.currentRoundScore);
    }

    [Fact]
    public void SpawnOnEachBallFollowsTheBallAndGoesBackWhenItFalls()
    {
        var board = new ItemBoard(b =>
        {
            var halo = b.Pooled(Player.Prefab("Halo", typeof(SpawnedGameObject)));
            // followOffset puts the halo one unit above the ball, updated in LateUpdate.
            b.Give(Prefab("Halo", HoopHit(), new SpawnObjectOnEachBallItemEffect { pooledObject = halo, followOffset = new Vector2(0f, 1f), updatePhase = SpawnObjectOnEachBallItemEffect.UpdatePhase.LateUpdate }), 0);
            EffectTests.Hoop(1f);
        });
        board.Fire();
        Ball ball = board.gsm.activeBalls[0];
        Player.Until(() => Player.Live<SpawnedGameObject>().Any() || !GameStateMachine.IsInBounceState());
        Player.Frames(5);
        // The halo matches the ball's physics position plus the offset exactly, not approximately,
        // five frames after it appeared.
        Assert.Equal(ball.rb.position + new Vector2(0f, 1f), (Vector2)Player.Live<SpawnedGameObject>().Single().transform.position);
        Player.Until(() => !GameStateMachine.IsInBounceState());
        // One frame after the bounce state ends, the halo must have gone back to its pool.
        Player.Frame();
        Assert.Empty(Player.Live<SpawnedGameObject>());
    }

    /// <summary>A board whose ball falls a long way (floor and bounds far below) with a weapon item fired by weapon fire.</summary>
    static ItemBoard WeaponBoard(ItemEffect effect, System.Action<ItemBoard> setup = null)
    {
        return new ItemBoard(b =>
        {
            // A floor at -1000 and a very tall bounds margin keep the ball falling and in play for
            // the whole test.
            b.gsm.floorY = -1000f;
            b.singleton.boundsManager.playBoundsMargin = new Vector2(100f, 10000f);
            setup?.Invoke(b);
            // A null effect gives a board that only runs the setup, as the paddle test needs.
            if (effect == null) return;
            Item weapon = Prefab("Weapon", new WeaponFireTrigger(), effect);
            weapon.itemType = Item.ItemType.Weapon;
            // A five-second cooldown outlasts each weapon test, so a second press within the test
            // is expected to do nothing.
            weapon.cooldownTime = 5f;
            b.Give(weapon, 0);
        });
    }

    /// <summary>Fires a ball, then the player points at target and presses weapon fire (and holds it).</summary>
    static Ball WeaponFire(ItemBoard board, Vector2 target)
    {
        // Three frames let the shot get under way before the cursor is placed and the button
        // pressed.
        board.Fire();
        Player.Frames(3);
        board.singleton.playerInputManager.mousePosWorldSpace = target;
        // Mouse button 1 stays held until the test releases it, which some weapons (bow, yoyo)
        // check.
        Input.SetMouseButton(1, true);
        Player.Frame();
        return board.gsm.activeBalls[0];
    }

    [Fact]
    public void BowTurnsEachBallIntoAnArrowFlyingAtTheCursorUntilItsTimeIsUp()
    {
        var bow = new Weapon_Bow_ItemEffect { arrowSpeed = 10f, duration = 0.5f, bonkValue = 2, releaseSFX = new SFXInfo() };
        // weaponPowerMult is set in setup before the item is given, so the bow's bonkValue of 2
        // becomes 2 x 1.5 = 3 on the arrow tip.
        var board = WeaponBoard(bow, b => { bow.arrowPrefab = b.Pooled(Player.Prefab("Arrow", typeof(Bonker))); b.singleton.playerStats.weaponPowerMult = 1.5; });
        Ball ball = WeaponFire(board, new Vector2(100f, 4f));
        Bonker tip = ball.GetComponentInChildren<Bonker>();
        Assert.Equal(3d, tip.bonkValue);
        // The target (100,4) lies nearly straight to the right, so almost all of the arrowSpeed of
        // 10 goes into x; 9.5 to 10 allows for the small upward part.
        Assert.InRange(ball.rb.linearVelocity.x, 9.5f, 10f);
        // While the ball flies as an arrow, it sits on the BallWallsOnly layer; it returns to Ball
        // once the duration ends.
        Assert.Equal(LayerMask.NameToLayer("BallWallsOnly"), ball.gameObject.layer);

        // Releasing the button and pressing it again checks that a second shot within the cooldown
        // adds no new arrow.
        Input.SetMouseButton(1, false);
        Player.Frame();
        Input.SetMouseButton(1, true);
        Player.Frame();
        Assert.Single(Player.Live<Bonker>()); // the bow is on its cooldown
        // 0.6 s is past the 0.5 s duration, so the tip is put away and the layer restored.
        Player.Seconds(0.6f);
        Assert.False(tip.gameObject.activeSelf);
        Assert.Equal(LayerMask.NameToLayer("Ball"), ball.gameObject.layer);
    }

    [Fact]
    public void PaperAirplaneTowsTheBallTowardTheCursorThenGlidesAndLetsItGo()
    {
        var plane = new Weapon_PaperAirplane_ItemEffect { launchVelocity = 8f, glideDuration = 0.3f, modifiers = new() };
        var board = WeaponBoard(plane, b => plane.airplanePrefab = b.Pooled(Player.Prefab("Plane", typeof(Rigidbody2D), typeof(PaperAirplane))));
        Ball ball = WeaponFire(board, new Vector2(6f, 4f));
        PaperAirplane airplane = Player.Live<PaperAirplane>().Single();
        // A carried ball has a gravityScale of 0 while the plane tows it.
        Assert.True(PaperAirplane.IsBallCarried(ball));
        Assert.Equal(0f, ball.rb.gravityScale);
        Player.Seconds(0.3f);
        Assert.True(ball.transform.position.x > 1f);
        // After the 0.3 s glideDuration, the ball has moved right toward the cursor at (6,4), and
        // the plane stays within 0.2 units of it.
        Assert.InRange(Vector2.Distance(airplane.transform.position, ball.rb.position), 0f, 0.2f);

        // 1.5 s more lets the plane finish and release the ball. Its gravity goes back to
        // baseGravityScale, not to a fixed number.
        Player.Seconds(1.5f);
        Assert.False(airplane.gameObject.activeSelf);
        Assert.False(PaperAirplane.IsBallCarried(ball));
        Assert.Equal(ball.baseGravityScale, ball.rb.gravityScale);
    }

    /// <summary>A paddle prefab whose trigger box of the given size is where it smacks the balls.</summary>
    internal static Paddle PaddlePrefab(Vector2 size)
    {
        var paddle = Player.Prefab("Paddle", typeof(BoxCollider2D), typeof(Paddle));
        paddle.GetComponent<BoxCollider2D>().isTrigger = true;
        paddle.GetComponent<BoxCollider2D>().size = size;
        // smackTrigger is the same box collider, so its size sets the area in which balls get
        // smacked.
        paddle.GetComponent<Paddle>().smackTrigger = paddle.GetComponent<BoxCollider2D>();
        return paddle.GetComponent<Paddle>();
    }

    [Fact]
    public void PaddleStandsFromTheRoundStartAndWeaponFireSmacksTheBallOnItUpward()
    {
        // There is no weapon item here. The bat fires on entering aim and sits in slot 1, so the
        // paddle is already standing before the first shot.
        var board = WeaponBoard(null, b =>
        {
            Paddle paddle = PaddlePrefab(new Vector2(3f, 1f));
            paddle.ballBonkValueAdd = 2;
            Item bat = Prefab("Bat", new AimStateEnteredTrigger(), new Weapon_Paddle_Effect { paddlePooledObject = b.Pooled(paddle.gameObject), spawnPos = new Vector3(0f, -2f, 0f), paddleModifiers = new() });
            bat.cooldownTime = 5f;
            b.Give(bat, 1);
        });
        Paddle pad = Player.Live<Paddle>().Single();
        Assert.Equal(new Vector3(0f, -2f, 0f), pad.transform.position);
        board.Fire();
        Ball ball = board.gsm.activeBalls[0];
        // The paddle box is 1 unit high around y -2, so it spans -2.5 to -1.5. Waiting for y below
        // -1.8 puts the ball inside it when the click comes.
        Player.Until(() => ball.transform.position.y < -1.8f);
        Input.Click(1);
        Player.Frame();
        Assert.InRange(ball.rb.linearVelocity.y, 7f, 10f);
        // With ballBonkValueAdd of 2, the ball ends at 3, so this expects the ball to start at 1
        // before the smack.
        Assert.Equal(3d, ball.bonkValue);
        Player.Frames(2);
        Input.Click(1);
        Player.Frame();
        // A second click two frames later falls within the five-second cooldown, so the value must
        // stay at 3.
        Assert.Equal(3d, ball.bonkValue); // on cooldown
    }

    [Fact]
    public void ShadowPuppetMirrorsEachBallAcrossTheMiddleForItsLifetime()
    {
        var puppeteer = new Weapon_ShadowPuppet_ItemEffect { shadowLifetime = 0.5f, bonkerPower = 4, spawnedObjectModifiers = new() };
        var board = WeaponBoard(puppeteer, b => puppeteer.shadowBonkerPooledObject = b.Pooled(Player.Prefab("Shadow", typeof(Bonker))));
        board.Fire();
        Ball ball = board.gsm.activeBalls[0];
        // A sideways velocity moves the ball off x 0, so its mirror image is at a different place
        // from the ball itself.
        ball.rb.linearVelocity = new Vector2(2f, 0f);
        Player.Frame();
        Input.Click(1);
        Player.Frames(10);
        Bonker puppet = Player.Live<Bonker>().Single();
        Assert.Equal(4d, puppet.bonkValue);
        // The mirror is across the vertical line x = 0: x changes sign and y is kept.
        Assert.Equal(new Vector2(-ball.transform.position.x, ball.transform.position.y), (Vector2)puppet.transform.position);
        // After the 0.5 s shadowLifetime, no shadow is left.
        Player.Seconds(0.5f);
        Assert.Empty(Player.Live<Bonker>());

        // Without cancelling, a wave started while another runs takes the earlier shadows away when it ends.
        puppeteer.cancelPreviousWaveOnRetrigger = false;
        // Calls the effect directly with an empty TriggerContext, twice. With a single ball, each
        // call adds one shadow, which is why the count is two.
        puppeteer.TriggerItemEffect(new TriggerContext());
        puppeteer.TriggerItemEffect(new TriggerContext());
        Assert.Equal(2, Player.Live<Bonker>().Count());
        Player.Seconds(0.6f);
        Assert.Empty(Player.Live<Bonker>());
    }

    [Fact]
    public void YoyoTethersTheBallToTheCursorExtendingThenRetractingAndBonksWhileOut()
    {
        var yoyo = new Weapon_Yoyo_ItemEffect { bonkValue = 2, bonksPerSecond = 4, maxDistance = 6f, minDistance = 1f, extendDuration = 0.2f, delayBeforeRetract = 0.4f, retractDuration = 0.2f };
        var board = WeaponBoard(yoyo, b => yoyo.yoyoPooledObject = b.Pooled(Player.Prefab("Yoyo", typeof(LineRenderer), typeof(Bonker))));
        Ball ball = WeaponFire(board, new Vector2(0f, 4f));
        Bonker bonker = ball.GetComponentInChildren<Bonker>();
        // While the yoyo is out, its bonker bonks what it overlaps on a timer, at bonksPerSecond
        // with bonkValue.
        Assert.True(bonker.bonkOverlappingOnTimer);
        Assert.Equal((2d, 4d), (bonker.bonkValue, bonker.bonksPerSecond));
        DistanceJoint2D tether = ball.GetComponent<DistanceJoint2D>();
        // The tether's fixed end is the cursor position given to WeaponFire.
        Assert.Equal(new Vector2(0f, 4f), tether.connectedAnchor);
        Player.Seconds(0.3f);
        // 0.3 s is past the 0.2 s extendDuration, so the tether has reached maxDistance.
        Assert.Equal(6f, tether.distance);
        Player.Seconds(0.4f);
        // After a further 0.4 s, the tether is expected to have been pulled back to minDistance.
        Assert.Equal(1f, tether.distance);
        Input.SetMouseButton(1, false);
        Player.Frames(2);
        // Once the button is released, the joint is removed from the ball within two frames and
        // the yoyo bonker is put away.
        Assert.Null(ball.GetComponent<DistanceJoint2D>());
        Assert.False(bonker.gameObject.activeSelf);
    }

    /// <summary>A cabbage (trigger circle of radius 0.3) at pos, on the board's list of active cabbages.</summary>
    internal static Cabbage CabbageAt(ItemBoard board, Vector2 pos)
    {
        var go = new GameObject("Cabbage");
        // The object stays inactive while its components are added, so Unity runs the cabbage's
        // Awake and OnEnable only after the collider and radius are set.
        go.SetActive(false);
        go.transform.position = pos;
        var circle = go.AddComponent<CircleCollider2D>();
        circle.radius = 0.3f;
        circle.isTrigger = true;
        Cabbage cabbage = go.AddComponent<Cabbage>();
        go.SetActive(true);
        // Registers the cabbage with the game state machine so effects that look for active
        // cabbages can find it.
        board.gsm.AddActiveCabbage(cabbage);
        return cabbage;
    }

    static PooledObjectData Strike(ItemBoard b)
    {
        var strike = Player.Prefab("Lightning", typeof(LineRenderer), typeof(LightningStrike));
        // Gives the strike an empty SFXInfo so its strikeSFX is not left unset.
        strike.GetComponent<LightningStrike>().strikeSFX = new SFXInfo();
        return b.Pooled(strike);
    }

    [Fact]
    public void LightningChargesWithEachBounceAndDischargesFromTheBallToTheCursor()
    {
        // One bounce adds 3 volts. A threshold of 2 means a single bounce is enough to allow a
        // discharge.
        var effect = new LightningItemEffect { voltagePerBounce = 3, voltageThresholdForDischarge = 2 };
        var board = WeaponBoard(effect, b =>
        {
            effect.lightningStrikePooled = Strike(b);
            effect.lightningCounterObject = b.Pooled(Player.Prefab("Counter", typeof(TMPro.TextMeshPro)));
            var shelf = new GameObject("Shelf");
            shelf.transform.position = new Vector3(0f, 1f, 0f);
            // The shelf sits under the ball's start, so the ball bounces on it once within the
            // first second.
            shelf.AddComponent<BoxCollider2D>().size = new Vector2(2f, 0.5f);
        });
        Cabbage cabbage = CabbageAt(board, new Vector2(4f, 1.5f));
        board.Fire();
        Ball ball = board.gsm.activeBalls[0];
        // Passing true finds the counter even while it is inactive.
        TMPro.TMP_Text counter = ball.GetComponentInChildren<TMPro.TMP_Text>(true);
        Player.Seconds(1f);
        // After one bounce, the counter shows 3, one voltagePerBounce.
        Assert.Equal("3", counter.text);

        board.singleton.playerInputManager.mousePosWorldSpace = cabbage.transform.position;
        Input.Click(1);
        Player.Frame();
        // Discharging toward the cabbage pays it the stored 3 volts, then resets the counter to 0
        // and hides it.
        Assert.Equal(3d, cabbage.points);
        Assert.Equal("0", counter.text);
        Assert.False(counter.gameObject.activeSelf);
    }

    [Fact]
    public void LightningStrikesFromItsPointsBonkWhatTheyCrossOncePerTaggedItem()
    {
        SpecialTag storm = ScriptableObject.CreateInstance<SpecialTag>();
        var board = new ItemBoard(b =>
        {
            // Two Cloud items carry the storm tag, in slots 1 and 2; the Rod itself has no tag.
            b.Give(ItemBoard.ItemPrefab("Cloud", null, 0, storm), 1);
            b.Give(ItemBoard.ItemPrefab("Cloud", null, 0, storm), 2);
            b.Give(Prefab("Rod", new AimStateEnteredTrigger(), new LightningGeneralItemEffect
            {
                lightningStrikePooledObject = Strike(b), bonkPower = 10, startPointSource = LightningGeneralItemEffect.PointSource.WorldPosition,
                startXRange = new Vector2(3f, 3f), startYRange = new Vector2(5f, 5f), endXRange = new Vector2(-8f, 8f), endYRange = new Vector2(-5f, -5f),
                lockEndXToStartX = true, multiplyByItemsWithTag = true, tagsToMultiply = { storm }
            }), 0);
        });
        Cabbage cabbage = CabbageAt(board, new Vector2(3f, 0f));
        board.Fire();
        EffectTests.UntilAim(board);
        // bonkPower 10 times the 2 tagged items gives 20 points, paid once.
        Assert.Equal(20d, cabbage.points);
        LineRenderer bolt = Player.Live<LightningStrike>().First().GetComponent<LineRenderer>();
        Assert.Equal((new Vector3(3f, 5f, 0f), new Vector3(3f, -5f, 0f)), (bolt.GetPosition(0), bolt.GetPosition(1)));
    }

    /// <summary>A laser beam (trigger box with a Bonker of the given value) that extends without being blocked.</summary>
    static GameObject Laser(double bonkValue)
    {
        var laser = Player.Prefab("Laser", typeof(Rigidbody2D), typeof(LineRenderer), typeof(BoxCollider2D), typeof(Laser2D), typeof(Bonker));
        laser.GetComponent<Rigidbody2D>().bodyType = RigidbodyType2D.Kinematic;
        laser.GetComponent<BoxCollider2D>().isTrigger = true;
        // blockLaser is false, so the beam reaches past whatever it crosses. holdDuration 0.3 s
        // sets how long the beam stays on once it has fired.
        laser.GetComponent<Laser2D>().blockLaser = false;
        laser.GetComponent<Laser2D>().holdDuration = 0.3f;
        laser.GetComponent<Bonker>().bonkValue = bonkValue;
        return laser;
    }

    [Fact]
    public void LaserArrayFiresFromTheNextPointOfItsLineAcrossItAndBonksWhatTheBeamCrosses()
    {
        var board = new ItemBoard(b => b.Give(Prefab("Laser array", new AimStateEnteredTrigger(), new LaserArrayItemEffect
        {
            laserPooledObject = b.Pooled(Laser(4)), linePointCount = 2, lineStart = new Vector2(-2f, -3f), lineEnd = new Vector2(2f, -3f)
        }), 0));
        Laser2D first = Player.Live<Laser2D>().Single();
        // The first laser fires from the first of the 2 line points, (-2,-3), at 90 degrees,
        // straight up and across the horizontal line.
        Assert.Equal((new Vector3(-2f, -3f, 0f), 90f), (first.transform.position, Mathf.Round(first.transform.eulerAngles.z)));
        Cabbage left = CabbageAt(board, new Vector2(-2f, 3f)), right = CabbageAt(board, new Vector2(2f, 3f));
        Player.Seconds(0.4f);
        // Only the cabbage above the first point is hit: the left one gets the 4 and the right one
        // stays at 0.
        Assert.Equal((4d, 0d), (left.points, right.points));

        board.Fire();
        EffectTests.UntilAim(board);
        Player.Seconds(0.4f);
        // On the next aim, the array fires from the second point, (2,-3), so the right cabbage now
        // gets its 4.
        Assert.Equal(4d, right.points);
    }

    [Fact]
    public void LaserSwitcherFiresItsLaserOneWayThenTheOtherOnEachBonk()
    {
        // A board with no items; the switcher is placed by hand at the origin.
        var board = new ItemBoard();
        var go = new GameObject("Switcher");
        // Kept inactive until the laser child is attached, so the switcher's enable-time code sees
        // its laser field set.
        go.SetActive(false);
        go.AddComponent<CircleCollider2D>().isTrigger = true;
        LaserSwitcher switcher = go.AddComponent<LaserSwitcher>();
        switcher.laser = Object.Instantiate(Laser(5), go.transform).GetComponent<Laser2D>();
        go.SetActive(true);
        Cabbage left = CabbageAt(board, new Vector2(-3f, 0f)), right = CabbageAt(board, new Vector2(3f, 0f));

        board.Fire();
        Player.Seconds(0.5f);
        // The first bonk sends the beam to the left cabbage only.
        Assert.Equal((5d, 0d), (left.points, right.points));
        EffectTests.UntilAim(board);
        board.Fire();
        Player.Seconds(0.5f);
        // The second shot bonks the switcher again and sends the beam the other way, so the right
        // cabbage also gets 5.
        Assert.Equal((5d, 5d), (left.points, right.points));
    }

    [Fact]
    public void AnIntermittentLaserThatFlipsWhileOffStaysOffUntilItsOnPhase()
    {
        var laser = Object.Instantiate(Laser(1)).GetComponent<Laser2D>();
        laser.timingMode = Laser2D.TimingMode.Indefinite;
        laser.intermittent = laser.flipDirection = true;
        laser.onDuration = 0.5f;
        laser.offDuration = laser.flipInterval = 1f;
        // Starts the beam at the origin pointing at 0 degrees, so a flip shows as 180 degrees.
        laser.ActivateLaser(Vector2.zero, 0f);

        // Worked timeline: on from 0.3 to 0.8 s, off from 0.8 to 1.8 s, flip at 1.3 s. At 1.4 s
        // the collider is off and the angle reads 180.
        Player.Seconds(1.4f); // 0.3 s to extend, on for 0.5 s, then off for 1 s; the flip comes 1 s after extending
        Assert.False(laser.GetComponent<BoxCollider2D>().enabled);
        Assert.Equal(180f, Mathf.Round(laser.transform.eulerAngles.z));
    }

    [Fact]
    public void CircleSpawnSurroundsTheBallAtTheHoopAndTurnsUntilTheShotEnds()
    {
        var board = new ItemBoard(b =>
        {
            b.Give(Prefab("Halo ring", HoopHit(), new CircleSpawnAndRotateItemEffect
            {
                pooledObject = b.Pooled(Player.Prefab("Star", typeof(SpawnedGameObject))), quantity = new DifficultyInt { defaultValue = 4 }, radius = 1f, angularVelocityDegPerSecond = 120f
            }), 0);
            EffectTests.Hoop(1f);
        });
        board.Fire();
        Player.Until(() => Player.Live<SpawnedGameObject>().Any() || !GameStateMachine.IsInBounceState());
        var stars = Player.Live<SpawnedGameObject>().ToList();
        Assert.Equal(4, stars.Count);
        // The ring's centre is taken as the mean of the 4 star positions.
        Vector2 center = stars.Aggregate(Vector2.zero, (sum, x) => sum + (Vector2)x.transform.position) / 4f;
        // The centre is at or above the hoop at height 1, as expected if the ring is placed around
        // the ball after it passed the hoop.
        Assert.InRange(center.y, 1f, 2f);
        Assert.All(stars, x => Assert.Equal(1f, Vector2.Distance(x.transform.position, center), 3));
        float before = Vector2.SignedAngle(Vector2.right, (Vector2)stars[0].transform.position - center);
        Player.Seconds(0.25f);
        // Worked turn: 120 degrees per second for 0.25 s is 30 degrees. A positive signed angle
        // means the ring turns counterclockwise.
        Assert.Equal(30f, Mathf.Round(Vector2.SignedAngle(Vector2.right, (Vector2)stars[0].transform.position - center) - before));
        Player.Until(() => !GameStateMachine.IsInBounceState());
        Player.Frame();
        Assert.Empty(Player.Live<SpawnedGameObject>());
    }

    [Fact]
    public void ACircleSpawnerPlacedOnTheBoardTurnsItsRingAndGoesAtTheEndOfTheShot()
    {
        var board = new ItemBoard(b =>
        {
            var spinner = Player.Prefab("Spinner", typeof(CircleSpawnAndRotate));
            var ring = spinner.GetComponent<CircleSpawnAndRotate>();
            ring.pooledObjectToSpawn = b.Pooled(Player.Prefab("Blade", typeof(Bonker)));
            ring.quantity = 3;
            ring.radius = 2f;
            ring.angularVelocityDegPerSecond = 180f;
            // Equal low and high bounds fix the spinner's position at (3,0), the centre that the
            // blades are measured from.
            b.Give(Prefab("Fan", new AimStateEnteredTrigger(), new SpawnPooledObjectItemEffect { pooledObject = b.Pooled(spinner), xRange = new Vector2(3f, 3f), yRange = new Vector2(0f, 0f) }), 0);
        });
        var blades = Player.Live<Bonker>().ToList();
        Assert.Equal(3, blades.Count);
        Assert.All(blades, x => Assert.Equal(2f, Vector2.Distance(x.transform.position, new Vector2(3f, 0f)), 3));
        Vector3 before = blades[0].transform.localPosition;
        Player.Seconds(0.5f);
        // Half a second at 180 degrees per second is a quarter turn. Turning the local offset
        // (x,y) by +90 degrees gives (-y,x), which is the expected new local position.
        Assert.InRange(Vector2.Distance(new Vector2(-before.y, before.x), blades[0].transform.localPosition), 0f, 0.001f);

        board.Fire();
        Player.Until(() => !GameStateMachine.IsInBounceState());
        // The blades are put away by the time the shot's bounce state ends.
        Assert.False(blades[0].gameObject.activeSelf);
    }

    [Fact]
    public void OrbitersCircleTheBallFromTheHoopAndBonkWhatTheyMeet()
    {
        var board = new ItemBoard(b =>
        {
            var orb = Player.Prefab("Orb", typeof(Rigidbody2D), typeof(CircleCollider2D), typeof(Bonker));
            orb.GetComponent<Rigidbody2D>().bodyType = RigidbodyType2D.Kinematic;
            orb.GetComponent<CircleCollider2D>().isTrigger = true;
            orb.GetComponent<CircleCollider2D>().radius = 0.2f;
            // With orbitSpeed 0, the orbiter stays at a fixed angle beside the ball instead of
            // circling.
            b.Give(Prefab("Moon", HoopHit(), new OrbiterItemEffect { orbiterPrefab = b.Pooled(orb), orbitRadius = 1f, orbitSpeed = 0f, bonkerValue = 3f, spawnSFX = new SFXInfo() }), 0);
            EffectTests.Hoop(2f);
        });
        Cabbage cabbage = CabbageAt(board, new Vector2(1f, -1f));
        board.Fire();
        Ball ball = board.gsm.activeBalls[0];
        Player.Until(() => Player.Live<Bonker>().Any() || !GameStateMachine.IsInBounceState());
        Bonker orbiter = Player.Live<Bonker>().Single();
        Player.Frames(2);
        // Two frames after it appears, the orbiter is exactly one orbitRadius to the right of the
        // ball.
        Assert.Equal(ball.transform.position + new Vector3(1f, 0f, 0f), orbiter.transform.position);
        // The cabbage at (1,-1) lies one unit right of where the ball falls, on the orbiter's
        // path. Waiting until the ball is below -2 means the orbiter has passed it and bonked it
        // for 3.
        Player.Until(() => ball.transform.position.y < -2f);
        Assert.Equal(3d, cabbage.points);
        Player.Until(() => !GameStateMachine.IsInBounceState());
        Assert.False(orbiter.gameObject.activeSelf);
    }

    /// <summary>A board whose item rings its centre with count ordered targets when the game aims; they are listed
    /// in their order.</summary>
    static (ItemBoard board, List<OrderedBonkable> targets) OrderedTargets(int count, bool deactivateOnComplete)
    {
        var board = new ItemBoard(b =>
        {
            var target = Player.Prefab("Target", typeof(CircleCollider2D), typeof(OrderedBonkable));
            target.GetComponent<CircleCollider2D>().isTrigger = true;
            b.Give(Prefab("Simon", new AimStateEnteredTrigger(), new OrderedBonkSequenceEffect
            {
                orderedBonkablePooled = b.Pooled(target), legacyFallbackCount = count, radius = 2f, startAngleDeg = 90f,
                centerOverride = new GameObject("Centre").transform, deactivateOnComplete = deactivateOnComplete, completeDeactivateSFX = new SFXInfo()
            }), 0);
        });
        // Sorted by index so that callers can bonk the targets in sequence order.
        return (board, Player.Live<OrderedBonkable>().OrderBy(t => t.index).ToList());
    }

    /// <summary>How many times a sequence completes while play runs; done tells play the count so far.</summary>
    static int Completions(System.Action<System.Func<int>> play)
    {
        int completed = 0;
        // Counts completions through the static event. The getter handed to play lets it wait on
        // the count as it changes.
        OrderedBonkSequenceEffect.SequenceEvent done = () => completed++;
        OrderedBonkSequenceEffect.AllOrderedBonkablesHitEvent += done;
        try { play(() => completed); }
        finally { OrderedBonkSequenceEffect.AllOrderedBonkablesHitEvent -= done; }
        return completed;
    }

    [Fact]
    public void OrderedTargetsRingTheirCentreAndCompleteWhenTheBallHitsThemInOrder()
    {
        var (board, targets) = OrderedTargets(2, deactivateOnComplete: true);
        // Worked ring for 2 targets: 90 degrees gives (0,2), and 180 degrees further gives (0,-2).
        // A ball falling down the middle hits them in index order.
        Assert.Equal(new[] { (0f, 2f), (0f, -2f) }, targets.Select(t => (Mathf.Round(t.transform.position.x), Mathf.Round(t.transform.position.y))));
        Assert.Equal(1, Completions(done =>
        {
            board.Fire();
            Player.Until(() => done() > 0 || !GameStateMachine.IsInBounceState());
        }));
        // With deactivateOnComplete, the targets stay marked as hit and are removed within 0.2 s.
        Assert.True(targets.All(t => t.alreadyHit));
        Player.Seconds(0.2f);
        Assert.Empty(Player.Live<OrderedBonkable>());

        var stray = new GameObject("Stray").AddComponent<OrderedBonkable>();
        Assert.Equal(0, Completions(_ => stray.Bonk(new BonkParams()))); // no sequence is running
        UnityEngine.Object.Destroy(stray.gameObject);
        Assert.True(Player.Until(() => Player.Live<OrderedBonkable>().Count() == 2, 600)); // the next aim
        foreach (var t in Player.Live<OrderedBonkable>().OrderBy(t => t.index).ToList()) t.Bonk(new BonkParams());
        board.items.DestroyItem(board.items.itemSlots[0].currentItem); // sold while its targets go
        Player.Seconds(0.2f);
        Assert.Empty(Player.Live<OrderedBonkable>());
        // Checked here as well as in Dispose, so an exception from selling the item during removal
        // fails at this point.
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void AWrongHitPutsTheOrderedTargetsBackToTheirStartEveryOneHittableAgain()
    {
        var (_, targets) = OrderedTargets(3, deactivateOnComplete: false);
        Assert.Equal(1, Completions(_ =>
        {
            // Bonking index 2 right after 0 skips 1. This wrong hit clears the sequence, so target
            // 0 is no longer marked as hit.
            foreach (int i in new[] { 0, 2 }) targets[i].Bonk(new BonkParams());
            Assert.False(targets[0].alreadyHit);
            // After the reset, a full run in order counts as exactly one completion.
            foreach (int i in new[] { 0, 1, 2 }) targets[i].Bonk(new BonkParams());
        }));
    }

    [Fact]
    public void OuijaLettersFillTheirRowAndAWordPopsIntoBonkingBalls()
    {
        // Every three-letter string is a word, so the third letter always completes one.
        var letters = Enumerable.Range(0, 26 * 26 * 26).Select(i => new string(new[] { (char)('A' + i / 676), (char)('A' + i / 26 % 26), (char)('A' + i % 26) }));
        Item ouija = null;
        var board = new ItemBoard(b =>
        {
            var letter = Player.Prefab("Letter", typeof(OuijaLetter));
            var text = new GameObject("Text", typeof(TMPro.TextMeshPro));
            text.transform.SetParent(letter.transform, false);
            letter.GetComponent<OuijaLetter>().letterText = text.GetComponent<TMPro.TextMeshPro>();
            ouija = b.Give(Prefab("Ouija", new TimeElapsedTrigger { secondsBetweenTriggers = 0.1f }, new OuijaBoardItemEffect
            {
                ouijaLetterPool = b.Pooled(letter), ballPool = b.Pooled(Player.Prefab("Spirit", typeof(Rigidbody2D), typeof(Bonker))),
                wordDictionary = new TextAsset(string.Join("\n", letters)), lettersCenter = new Vector2(0f, 3f), lettersTotalWidth = 7f, constantBonkPower = 2
            }), 0);
        });
        // At 0.1 s per trigger, 0.25 s shows two letters, which take the leftmost places at x -3
        // and -2.
        Player.Seconds(0.25f);
        var shown = Player.Live<OuijaLetter>().OrderBy(l => l.transform.position.x).ToList();
        Assert.Equal(new[] { -3f, -2f }, shown.Select(l => l.transform.position.x));
        Assert.All(shown, l => Assert.InRange(l.GetChar(), 'A', 'Z'));
        Player.Seconds(0.1f);
        // Allows up to 120 frames for the three-letter word to turn into three bonking balls.
        Assert.True(Player.Until(() => Player.Live<Bonker>().Count() == 3, 120));
        // Each ball bonks for constantBonkPower 2, and the letters that formed the word are gone.
        Assert.All(Player.Live<Bonker>(), x => Assert.Equal(2d, x.bonkValue));
        Assert.Empty(Player.Live<OuijaLetter>());

        // Letters still on the board leave with the item.
        Assert.True(Player.Until(() => Player.Live<OuijaLetter>().Any(), 120));
        board.items.DestroyItem(ouija);
        // Checked without advancing a frame, so the letters are expected to go within DestroyItem
        // itself.
        Assert.Empty(Player.Live<OuijaLetter>());
    }

    [Fact]
    public void PowerLineJoinsTwoHoopsTheBallPassedAndItsPulsesBonkWhatIsOnIt()
    {
        SpecialTag spark = ScriptableObject.CreateInstance<SpecialTag>();
        var board = new ItemBoard(b =>
        {
            var pulse = Player.Prefab("Pulse", typeof(Rigidbody2D), typeof(CircleCollider2D), typeof(Bonker));
            pulse.GetComponent<Rigidbody2D>().bodyType = RigidbodyType2D.Kinematic;
            pulse.GetComponent<CircleCollider2D>().isTrigger = true;
            Item pylon = Prefab("Pylon", HoopHit(), new PowerLineItemEffect
            {
                powerLinePrefab = b.Pooled(Player.Prefab("Wire", typeof(LineRenderer), typeof(PowerLine))), pulsePrefab = b.Pooled(pulse),
                bonkerPower = 10, multiplyByTag = true, multiplyTag = spark, pulsesPerSecond = 10f
            });
            // The pylon carries the spark tag too, so with the Spark item there are 2 tagged items
            // and each pulse bonks for 10 x 2 = 20.
            pylon.itemTag = spark;
            b.Give(pylon, 0);
            b.Give(ItemBoard.ItemPrefab("Spark", null, 0, spark), 1);
            EffectTests.Hoop(2f);
            // Hoops at heights 2 and -1 give the line its two ends, and the cabbage at (0,0.5)
            // sits between them.
            EffectTests.Hoop(-1f);
        });
        Cabbage cabbage = CabbageAt(board, new Vector2(0f, 0.5f));
        board.Fire();
        Player.Until(() => Player.Live<PowerLine>().Any() || !GameStateMachine.IsInBounceState());
        LineRenderer wire = Player.Live<PowerLine>().Single().GetComponent<LineRenderer>();
        // The wire's first point is near the upper hoop and its last near the lower one, within
        // half a unit.
        Assert.InRange(wire.GetPosition(0).y, 1.5f, 2.5f);
        Assert.InRange(wire.GetPosition(wire.positionCount - 1).y, -1.5f, -0.5f);
        Player.Until(() => !GameStateMachine.IsInBounceState());
        // More than 20 points means at least one pulse landed on top of the ball's own bonk.
        Assert.True(cabbage.points > 20);
        Assert.Equal(0d, (cabbage.points - 1) % 20); // the ball once, then pulses of 10 x 2 tagged items
    }

    [Fact]
    public void GuitarLaysItsStringsWithAscendingNotesAndFretsAndPluckedSectionsGoWithTheirFret()
    {
        var notes = new[] { "C", "E", "G" }.Select(n => new SFXInfo { sfx = MusicTests.Event("event:/Note/" + n) }).ToList();
        var board = new ItemBoard(b =>
        {
            var section = Player.Prefab("String", typeof(BoxCollider2D), typeof(BonkableExploder));
            section.GetComponent<BoxCollider2D>().isTrigger = true;
            section.GetComponent<BoxCollider2D>().size = new Vector2(2f, 0.3f);
            section.GetComponent<BonkableExploder>().numberOfBonksToKill = new DifficultyInt { defaultValue = 1 };
            // Two strings across a total width of 4, starting at y 2 and spaced 1 apart. The notes
            // are given in ascending order.
            b.Give(Prefab("Guitar", new AimStateEnteredTrigger(), new GuitarItemEffect
            {
                stringSectionPooled = b.Pooled(section), fretPooled = b.Pooled(Player.Prefab("Fret")), numberOfStrings = 2, noteSFXAscending = notes,
                stringsTotalWidth = 4f, topStringY = 2f, stringSpacing = 1f
            }), 0);
        });
        var sections = Player.Live<BonkableExploder>().OrderByDescending(x => x.transform.position.y).ThenBy(x => x.transform.position.x).ToList();
        // The top string at y 2 is in two 2-unit sections at x -1 and 1, meeting at the fret. The
        // second string at y 1 is one section centred at x 0.
        Assert.Equal(new[] { new Vector3(-1f, 2f, 0f), new Vector3(1f, 2f, 0f), new Vector3(0f, 1f, 0f) }, sections.Select(x => x.transform.position));
        // Each section's bonk sound comes from the ascending note list; the expected order is the
        // one after sorting top to bottom and left to right.
        Assert.Equal(new[] { "event:/Note/E", "event:/Note/C", "event:/Note/G" }, sections.Select(x => x.bonkSFX.sfx.Path));
        Assert.Equal(0.9f, sections[2].transform.localScale.y, 3);
        // The fret prefab has no component to search by, so it is found among live GameObjects by
        // its name prefix.
        GameObject fret = Player.Live<GameObject>().Single(g => g.name.StartsWith("Fret"));
        Assert.Equal(new Vector3(0f, 2f, 0f), fret.transform.position);

        board.Fire();
        Player.Until(() => !sections[2].gameObject.activeSelf || !GameStateMachine.IsInBounceState());
        Assert.DoesNotContain(sections, x => x.gameObject.activeSelf); // the ball down the middle touches all three
        // The fret is put away together with the plucked sections.
        Assert.False(fret.activeSelf);
    }

    [Fact]
    public void ChatterAvatarObjectsFanOutFromTheBonkedAvatarTowardTheCursor()
    {
        var board = new ItemBoard(b =>
        {
            var dart = Player.Prefab("Dart", typeof(Rigidbody2D), typeof(SpawnedGameObject));
            dart.GetComponent<Rigidbody2D>().bodyType = RigidbodyType2D.Kinematic;
            // With onlyByBall, the effect fires when the ball bonks the avatar. Each fire spawns 3
            // darts at that avatar, spread across -30 to 30 degrees toward the cursor.
            b.Give(Prefab("Confetti", new AvatarBonkedTrigger { onlyByBall = true }, new SpawnChatterAvatarObjectsEffect
            {
                spawnedObject = b.Pooled(dart), spawnType = SpawnChatterAvatarObjectsEffect.SpawnType.TriggerContextAvatar, quantityPerAvatar = 3,
                velocityMode = SpawnChatterAvatarObjectsEffect.VelocityMode.TowardsCursor, angleRangeDegrees = new Vector2(-30f, 30f), spawnOffset = new Vector2(0f, 1f), spawnSFX = new SFXInfo()
            }), 0);
            ItemBoard.Avatar();
        });
        board.Fire();
        // The cursor at (5,1) is level with the spawn point, so the middle dart flies at 0 degrees
        // and the other two at -30 and 30.
        board.singleton.playerInputManager.mousePosWorldSpace = new Vector2(5f, 1f);
        Player.Until(() => Player.Live<SpawnedGameObject>().Any() || !GameStateMachine.IsInBounceState());
        var darts = Player.Live<SpawnedGameObject>().ToList();
        // Every dart starts at the avatar's position plus spawnOffset, which gives (0,1).
        Assert.All(darts, d => Assert.Equal(new Vector3(0f, 1f, 0f), d.transform.position));
        Assert.Equal(new[] { -30f, 0f, 30f }, darts.Select(d => Mathf.Round(Vector2.SignedAngle(Vector2.right, d.GetComponent<Rigidbody2D>().linearVelocity))).OrderBy(a => a));
        Assert.All(darts, d => Assert.Equal(4f, d.GetComponent<Rigidbody2D>().linearVelocity.magnitude, 3));
    }

    [Fact]
    public void TornadoCrossesTheBoardAtItsModifiedSpeedPullingCabbagesWeightlessTowardItAndUpByItsModifiedLiftThenLetsThemSettle()
    {
        Cabbage cabbage = null;
        var board = new ItemBoard(b =>
        {
            var tornado = Player.Prefab("Tornado", typeof(Tornado));
            tornado.GetComponent<Tornado>().startPos = new Vector2(-4f, 0f);
            tornado.GetComponent<Tornado>().endPos = new Vector2(4f, 0f);
            b.Give(Prefab("Storm", new AimStateEnteredTrigger(), new SpawnPooledObjectItemEffect
            {
                pooledObject = b.Pooled(tornado), objectModifiers = { new TornadoModifier { moveSpeed = 8f, upwardLift = 40f, horizontalPull = 30f } }
            }), 0);
            cabbage = CabbageAt(b, new Vector2(2f, 0f));
            // The cabbage needs a Rigidbody2D for the tornado to make it dynamic and change its
            // gravity. It starts kinematic so it stays put until then.
            cabbage.rb = cabbage.gameObject.AddComponent<Rigidbody2D>();
            cabbage.rb.bodyType = RigidbodyType2D.Kinematic;
        });
        Tornado twister = Player.Live<Tornado>().Single();
        // The modifier's values replace the prefab's values on the spawned tornado.
        Assert.Equal((8f, 40f, 30f), (twister.moveSpeed, twister.upwardLift, twister.horizontalPull));
        // As soon as the tornado is out, the cabbage is dynamic and weightless (gravity 0).
        Assert.True(cabbage.isDynamic);
        Assert.Equal(0f, cabbage.rb.gravityScale);
        Player.Seconds(0.3f);
        // At 0.3 s the tornado is at -4 + 8 x 0.3 = -1.6, left of the cabbage at x 2, so the pull
        // moves the cabbage left while the lift raises it.
        Assert.True(cabbage.transform.position.x < 2f && cabbage.transform.position.y > 0f);
        Player.Seconds(0.6f);
        Assert.Single(Player.Live<Tornado>());
        // At 0.9 s the tornado is still crossing and the cabbage has been lifted above 1.
        Assert.True(cabbage.transform.position.y > 1f);
        Player.Seconds(0.2f);
        Assert.False(twister.gameObject.activeSelf); // the 8 units took a second at the modified speed, the prefab's 6 would take longer
        Assert.Empty(Player.Live<Tornado>());
        Assert.False(cabbage.isDynamic);
        // Once the tornado is gone, the cabbage is kinematic again and its gravity is back at 1.
        Assert.Equal(1f, cabbage.rb.gravityScale);
    }

    [Fact]
    public void WaterfallPoursToTheFloorBonkingWhatItFlowsOverForItsModifiedPowerAndDrainsWhenTheShotEnds()
    {
        var board = new ItemBoard(b =>
        {
            b.gsm.floorY = -30f;
            b.singleton.boundsManager.playBoundsMargin = new Vector2(4f, 100f);
            var water = Player.Prefab("Waterfall", typeof(LineRenderer), typeof(Waterfall));
            water.GetComponent<Waterfall>().startSFX = new SFXInfo();
            water.GetComponent<Waterfall>().bonkPowerPerHit = 1;
            b.Give(Prefab("Spring", HoopHit(), new SpawnPooledObjectItemEffect
            {
                pooledObject = b.Pooled(water), xRange = new Vector2(3f, 3f), yRange = new Vector2(4f, 4f), objectModifiers = { new WaterfallModifier { bonkPowerOverride = 2f } }
            }), 0);
            EffectTests.Hoop(1f);
        });
        Cabbage cabbage = CabbageAt(board, new Vector2(3f, 0f));
        board.Fire();
        Player.Until(() => Player.Live<Waterfall>().Any() || !GameStateMachine.IsInBounceState());
        Player.Seconds(1f);
        LineRenderer line = Player.Live<Waterfall>().Single().line;
        Assert.Equal(new Vector3(3f, 4f, 0f), line.GetPosition(0));
        // The stream's last point is at y -5, level to three decimals.
        Assert.Equal(-5f, line.GetPosition(line.positionCount - 1).y, 3);
        Assert.InRange(cabbage.points, 6d, 10d); // about five bonks a second, each of the modified power 2
        // Every hit adds the modified power of 2, so the total stays even.
        Assert.Equal(0d, cabbage.points % 2d);

        Player.Until(() => !GameStateMachine.IsInBounceState());
        double drained = cabbage.points;
        Player.Seconds(1f);
        // The total stays the same for a second after the shot, so the waterfall stopped bonking
        // when it drained.
        Assert.Equal(drained, cabbage.points);
        Assert.Empty(Player.Live<Waterfall>());
    }

    [Fact]
    public void ProjectileLauncherFiresASpreadAtTheLauncherWhenTheBossItemFires()
    {
        Item boss = null;
        var board = new ItemBoard(b =>
        {
            var shot = Player.Prefab("Shot", typeof(Rigidbody2D), typeof(SpawnedGameObject));
            shot.GetComponent<Rigidbody2D>().bodyType = RigidbodyType2D.Kinematic;
            var turret = Player.Prefab("Turret", typeof(ProjectileLauncher)).GetComponent<ProjectileLauncher>();
            // The turret fires only when the boss item's trigger fires, not on its own timer.
            turret.triggerType = ProjectileLauncher.TriggerType.OnBossItemTriggered;
            (turret.projectileToSpawn, turret.projectilesPerBurst, turret.spreadAngle, turret.projectileSpeed) = (b.Pooled(shot), 3, 90f, 5f);
            turret.shotSFX = new SFXInfo();
            // The boss item fires once a second. It is put in a boss slot so that the turret
            // reacts to it.
            boss = b.items.GenerateItemWithWrapper(ItemBoard.ItemPrefab("Boss cannon", new TimeElapsedTrigger { secondsBetweenTriggers = 1f }), Vector2.zero);
            b.items.AddItemToSlot(boss, b.items.SpawnBossSlot(null, true));
            // The turret kit places the turret at (0,-4) when aiming starts.
            b.Give(Prefab("Turret kit", new AimStateEnteredTrigger(), new SpawnPooledObjectItemEffect { pooledObject = b.Pooled(turret.gameObject), xRange = new Vector2(0f, 0f), yRange = new Vector2(-4f, -4f) }), 0);
        });
        // No shots before the boss item has fired for the first time.
        Assert.Empty(Player.Live<SpawnedGameObject>());
        Player.Seconds(1.05f);
        var shots = Player.Live<SpawnedGameObject>().ToList();
        // Worked spread: 3 shots across 90 degrees, centred on straight up (90), give 45, 90 and
        // 135. Each shot moves at projectileSpeed 5.
        Assert.Equal(new[] { 45f, 90f, 135f }, shots.Select(x => Mathf.Round(Vector2.SignedAngle(Vector2.right, x.GetComponent<Rigidbody2D>().linearVelocity))).OrderBy(a => a));
        Assert.All(shots, x => Assert.Equal(5f, x.GetComponent<Rigidbody2D>().linearVelocity.magnitude, 3));
    }
}
