/*
 * Runs board creatures and contraptions through Player's frame loop and checks their movement,
 * timing and effects on the board. Each test builds the scene or a CabbageBoard, creates the
 * creature's object inactive, fills its fields and only then activates it, so its setup runs with
 * everything in place. Times and positions are checked in ranges wide enough for frame steps.
 * Random choices are pinned either by a fixed seed or by setting a minimum equal to its maximum.
 * Difficulty values come from PerDifficulty with the hard level selected, and every test ends by
 * checking that no exception was recorded.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

/// <summary>
/// Board creatures and contraptions through the frame loop: the centipede, the black mantis, the jellyfish,
/// the conga net, frets, flocking followers, bubbles, pinwheels, the pinata rope, the pendulum and the fluids switch.
/// </summary>
public class CreatureTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so Player is reset before each one.
    /// </summary>
    public CreatureTests() => Player.Reset();

    [Fact]
    public void CentipedeSegmentsFollowTheHeadsTrailAndClearingThemConvertsTheCabbages()
    {
        PooledObjectData head = null, segment = null, golden = null;
        var board = new CabbageBoard(setupBoard: b =>
        {
            head = b.Pooled(Player.Prefab("Head"), 1);
            segment = b.Pooled(Player.Prefab("Segment"), 4);
            // The head pool of one and the segment pool of four match segmentCount below. The
            // golden pool reuses the board's cabbage prefab for the converted cabbages.
            golden = b.Pooled(b.cabbagePrefab);
        });
        var cabbages = new[] { board.SpawnCabbage(new Vector2(-3f, 2f)), board.SpawnCabbage(new Vector2(3f, -2f)) };
        var go = new GameObject("Centipede");
        go.SetActive(false);
        var centipede = go.AddComponent<CentipedeController>();
        centipede.segmentCount = 4;
        centipede.segmentSpacing = 0.5f;
        centipede.headPrefab = head;
        centipede.segmentPrefab = segment;
        centipede.useManualBounds = true;
        centipede.convertToCabbage = golden;
        centipede.allSegmentsClearedSFX = new SFXInfo();
        centipede.allSegmentsClearedNotification = new UnityEngine.Localization.LocalizedString();
        // A fixed seed keeps the centipede's random path the same on every run.
        UnityEngine.Random.InitState(11);
        go.SetActive(true);

        var pieces = board.pool.GetComponentsInChildren<Transform>().Where(t => t.name == "Head" || t.name == "Segment").ToList();
        var headPiece = pieces.Single(t => t.name == "Head");
        var segments = pieces.Where(t => t.name == "Segment").ToList();
        Vector3 start = headPiece.position;
        Player.Seconds(3f);
        Assert.True(Vector3.Distance(start, headPiece.position) > 1f);
        Assert.True(centipede.currentBounds.Contains(headPiece.position));
        // The chain is rebuilt by sorting segments by distance from the head, so each neighbouring
        // pair can be checked for spacing.
        var chain = new[] { headPiece }.Concat(segments.OrderBy(t => Vector3.Distance(t.position, headPiece.position))).ToList();
        for (int i = 1; i < chain.Count; i++)
            Assert.InRange(Vector3.Distance(chain[i - 1].position, chain[i].position), 0.35f, 0.8f); // spacing 0.5, lagging a little

        // Disabling every segment counts as clearing them. One frame later the head goes too, and
        // each board cabbage is swapped for a converted one.
        foreach (var s in segments) s.gameObject.SetActive(false);
        Player.Frame();
        Assert.False(headPiece.gameObject.activeSelf);
        Assert.All(cabbages, c => Assert.False(c.gameObject.activeSelf));
        Assert.Equal(2, board.gsm.activeCabbages.Count);
        // Two active cabbages at the old positions (-3, 2) and (3, -2), while the originals are
        // inactive, show that the cabbages were replaced in place.
        Assert.Equal(new[] { new Vector3(-3f, 2f), new Vector3(3f, -2f) }, board.gsm.activeCabbages.Select(c => c.transform.position).OrderBy(p => p.x));
        Assert.Empty(Player.Exceptions);
    }

    /// <summary>
    /// Entry 0 holds the easy value and entry 1 the hard one.
    /// </summary>
    static DifficultyFloat PerDifficulty(float easy, float hard) => new DifficultyFloat { entries = new[] { new DifficultyFloat.Entry { value = easy }, new DifficultyFloat.Entry { value = hard } } };

    [Fact]
    public void BlackMantisAttackerFiresAtTheCentreFromItsRingAtItsDifficultysSpeedThenMovesOnUnlessPaused()
    {
        PooledObjectData needle = null;
        var board = new CabbageBoard(setupBoard: b =>
        {
            b.singleton.playerStats.currentDifficulty = RunTests.Difficulty(2); // level 2 reads the hard value of PerDifficulty
            needle = b.Pooled(Player.Prefab("Needle", typeof(Rigidbody2D)));
            // With no gravity the needle keeps the velocity it was fired with, so it can be
            // compared with direction times speed.
            needle.prefab.GetComponent<Rigidbody2D>().gravityScale = 0f;
        });
        var centre = new GameObject("Centre").transform;
        centre.position = new Vector3(1f, 1f, 0f);
        var go = new GameObject("Mantis");
        go.SetActive(false);
        go.AddComponent<Rigidbody2D>().bodyType = RigidbodyType2D.Kinematic;
        var mantis = go.AddComponent<BlackMantisAttacker>();
        mantis.centerPoint = centre;
        mantis.minRadius = 2f;
        mantis.maxRadius = 3f;
        mantis.firstDelay = 0.2f;
        mantis.projectileData = needle;
        mantis.projectileSpeeds = PerDifficulty(3f, 6f);
        mantis.fireDelays = PerDifficulty(2f, 0.5f);
        mantis.postFireDelays = PerDifficulty(1f, 0.2f);
        mantis.moveDurations = PerDifficulty(1f, 0.5f);
        mantis.delaysBetweenAttacks = PerDifficulty(1f, 5f);
        go.SetActive(true);
        Player.Frame();
        // After the first frame, the mantis has taken its perch on the ring of radius 2 to 3
        // around the centre at (1, 1).
        Vector2 perch = go.transform.position;
        Assert.InRange(Vector2.Distance(perch, centre.position), 2f, 3f);

        Player.Seconds(0.6f);
        // The needle must not be out at about 0.6 s but must be out by 0.8 s, which brackets
        // firstDelay 0.2 plus the hard fire delay 0.5, that is 0.7 s.
        Assert.DoesNotContain(board.pool.GetComponentsInChildren<Rigidbody2D>(), r => r.name == "Needle");
        Player.Seconds(0.2f);
        var shot = board.pool.GetComponentsInChildren<Rigidbody2D>().Single(r => r.name == "Needle");
        // The shot flies from the perch toward the centre at the hard speed of 6.
        Assert.True(((Vector2)centre.position - perch).normalized * 6f == shot.linearVelocity);

        // A second of pause must leave the mantis on its perch. After unpausing, 0.8 s covers the
        // hard post-fire delay 0.2 plus the move duration 0.5, so it has reached a new point on
        // the ring.
        board.singleton.pauseManager.SetPaused(true);
        Player.Seconds(1f);
        Assert.Equal(perch, (Vector2)go.transform.position);
        board.singleton.pauseManager.SetPaused(false);
        Player.Seconds(0.8f);
        Assert.NotEqual(perch, (Vector2)go.transform.position);
        Assert.InRange(Vector2.Distance(go.transform.position, centre.position), 2f, 3f);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void BlackMantisDodgerGlidesBetweenPointsOnItsRingFadingByItsCurve()
    {
        FirstScene.Build().playerStats.currentDifficulty = RunTests.Difficulty(2); // level 2 reads the hard value of PerDifficulty
        var go = new GameObject("Dodger");
        go.SetActive(false);
        go.AddComponent<Rigidbody2D>().bodyType = RigidbodyType2D.Kinematic;
        var dodger = go.AddComponent<BlackMantisDodger>();
        dodger.minRadius = 1f;
        dodger.maxRadius = 2f;
        dodger.moveDuration = PerDifficulty(3f, 1f);
        dodger.delayBetweenMoves = PerDifficulty(3f, 0.5f);
        dodger.spriteRenderer = go.AddComponent<SpriteRenderer>();
        // Opacity runs linearly from 0.2 at the start of a move to 1 at its end.
        dodger.opacityCurve = AnimationCurve.Linear(0f, 0.2f, 1f, 1f);
        go.SetActive(true);
        Player.Frame();
        Vector2 from = go.transform.position;
        // With no centre set, the ring is expected around the origin.
        Assert.InRange(from.magnitude, 1f, 2f);

        // Halfway through the hard move duration of 1 s, the curve gives 0.2 + 0.8 × 0.5 = 0.6,
        // inside the checked 0.5 to 0.7.
        Player.Seconds(0.5f);
        Assert.InRange(dodger.spriteRenderer.color.a, 0.5f, 0.7f);
        // At 1.05 s the move is over, so opacity is full at 1.
        Player.Seconds(0.55f);
        Vector2 to = go.transform.position;
        Assert.InRange(to.magnitude, 1f, 2f);
        Assert.NotEqual(from, to);
        Assert.Equal(1f, dodger.spriteRenderer.color.a);
        // The extra 0.4 s falls within the hard 0.5 s delay between moves, so the dodger is still
        // at its new point.
        Player.Seconds(0.4f);
        Assert.Equal(to, (Vector2)go.transform.position);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void JellyfishSendsATentacleToPoisonACabbageOnlyWhileTheBallBouncesThenTheTipWobblesAgain()
    {
        // The setup callback sets the poison prefab reference while the board is built, before the
        // jellyfish needs it.
        var board = new CabbageBoard(setupBoard: b => b.singleton.prefabReferences.poisonBehavior = b.Pooled(Player.Prefab("Poison", typeof(PoisonBehavior))));
        var cabbage = board.SpawnCabbage(new Vector2(3f, 1f));
        var go = new GameObject("Jellyfish");
        go.SetActive(false);
        go.transform.position = new Vector3(-2f, 2f, 0f);
        var jelly = go.AddComponent<JellyfishPoisoner>();
        var tip = new GameObject("Tip").transform;
        tip.SetParent(go.transform, false);
        tip.localPosition = new Vector3(0f, -1f, 0f);
        // The tentacle tip rests 1 unit below the jellyfish.
        jelly.tentacles.Add(new JellyfishPoisoner.Tentacle { tip = tip });
        jelly.poisonInterval = 0.5f;
        jelly.travelDuration = jelly.returnDuration = 0.25f;
        jelly.poisonSFX = new SFXInfo();
        go.SetActive(true);

        // For a second with no bounce, the tip only wobbles up and down within 0.25 of its rest
        // point, and no cabbage is poisoned.
        Player.Seconds(1f);
        Assert.Equal(0f, tip.localPosition.x);
        Assert.InRange(tip.localPosition.y, -1.25f, -0.75f);
        Assert.Null(cabbage.GetComponentInChildren<PoisonBehavior>());

        // Firing starts the bounce, and within the limit of 60 the tentacle reaches the cabbage at
        // (3, 1).
        board.Fire(new Vector2(-3f, 0f));
        Assert.True(Player.Until(() => cabbage.GetComponentInChildren<PoisonBehavior>() != null, 60));
        Assert.InRange(Vector3.Distance(cabbage.transform.position, tip.position), 0f, 0.5f); // on its way back
        // 0.3 s is longer than the 0.25 s return, so the tip is back at rest at x 0.
        Player.Seconds(0.3f);
        Assert.Equal(0f, tip.localPosition.x);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void CongaNetHoldsTheCabbagesOnSpringsWithoutScoringUntilTheOrderedTargetIsHit()
    {
        // The Maracas item fires when aiming starts and spawns its ordered target from the pooled
        // Target prefab. With radius 0 the target sits on the centre override, a new object at the
        // origin.
        var board = new ItemBoard(b => b.Give(EffectTests.Prefab("Maracas", new AimStateEnteredTrigger(), new OrderedBonkSequenceEffect
        {
            orderedBonkablePooled = b.Pooled(Player.Prefab("Target", typeof(CircleCollider2D), typeof(OrderedBonkable))), legacyFallbackCount = 1, radius = 0f, centerOverride = new GameObject("Centre").transform
        }), 0));
        var cabbages = new[] { EffectObjectTests.CabbageAt(board, new Vector2(-3f, 1f)), EffectObjectTests.CabbageAt(board, new Vector2(3f, 1f)) };
        // The kinematic bodies keep the cabbages in place and give the springs a body to join to
        // the net.
        foreach (var c in cabbages) c.gameObject.AddComponent<Rigidbody2D>().bodyType = RigidbodyType2D.Kinematic;
        var net = new GameObject("Net");
        net.AddComponent<Rigidbody2D>().bodyType = RigidbodyType2D.Kinematic;
        net.transform.position = new Vector3(0f, 3f, 0f);
        var go = new GameObject("Conga");
        go.SetActive(false);
        var conga = go.AddComponent<RumbashelloCongaPhase>();
        conga.netCenter = net.GetComponent<Rigidbody2D>();
        conga.netObject = net;
        conga.springDistance = 2.5f;
        go.SetActive(true);

        // While the net holds, scoring is off, and each cabbage hangs on a spring of 2.5 to the
        // net's body with its collider off.
        Assert.False(board.gsm.allowPointScoring);
        foreach (var c in cabbages)
        {
            var spring = c.GetComponent<SpringJoint2D>();
            Assert.Same(conga.netCenter, spring.connectedBody);
            Assert.Equal(2.5f, spring.distance);
            Assert.False(c.col.enabled);
        }

        // The shot is fired with no target point. Hitting the ordered target is what turns scoring
        // back on.
        board.Fire();
        Assert.True(Player.Until(() => board.gsm.allowPointScoring, 120));
        // One frame later the net is gone, the springs are removed and the colliders are back on.
        Player.Frame();
        Assert.False(net.activeSelf);
        Assert.All(cabbages, c => Assert.Null(c.GetComponent<SpringJoint2D>()));
        Assert.All(cabbages, c => Assert.True(c.col.enabled));
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void FlockingFollowersSpawnedDuringTheBounceChaseTheBallAtOnceAsOneFlockOfTheirPool()
    {
        PooledObjectData bird = null;
        var board = new CabbageBoard(setupBoard: b =>
        {
            var prefab = Player.Prefab("Bird", typeof(Rigidbody2D), typeof(CircleCollider2D), typeof(FlockingFollower));
            prefab.GetComponent<Rigidbody2D>().gravityScale = 0f;
            prefab.GetComponent<CircleCollider2D>().isTrigger = true;
            var follower = prefab.GetComponent<FlockingFollower>();
            // Zero noise and no need for a trigger enter make the birds steer at the ball from the
            // moment they spawn.
            follower.noiseStrength = 0f;
            follower.requireTriggerEnter = false;
            // The chained assignment gives the same pool to the prefab's follower and to the test.
            bird = follower.pooledObjectData = b.Pooled(prefab, 3);
        });
        // The ball is fired first, so the birds spawn during the bounce.
        board.Fire(new Vector2(0f, -4f));
        var birds = new[] { new Vector2(-4f, 0f), new Vector2(4f, 0f), new Vector2(3f, -2f) }.Select(p => bird.Spawn(p).GetComponent<FlockingFollower>()).ToList();
        // All three birds, which are the whole pool, share one flockers list.
        Assert.All(birds, f => Assert.Equal(3, f.flockers.Count));
        Assert.Same(birds[0].flockers, birds[2].flockers);

        // After three frames, every bird's velocity has a positive component toward the ball.
        Player.Frames(3);
        var ball = board.gsm.activeBalls.Single();
        foreach (var f in birds)
        {
            var rb = f.GetComponent<Rigidbody2D>();
            Assert.True(Vector2.Dot(rb.linearVelocity, (Vector2)ball.transform.position - rb.position) > 0f);
        }
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void ABubbleHoldsTheBallThatFloatsIntoItThenPopsAndLaunchesItUp()
    {
        var board = new CabbageBoard();
        var go = new GameObject("Bubble");
        go.SetActive(false);
        go.transform.position = new Vector3(0f, 1f, 0f);
        go.AddComponent<CircleCollider2D>().radius = 0.6f;
        var bubble = go.AddComponent<Bubble>();
        // Equal minimums and maximums remove the randomness: the bubble pops after 1.5 s and sends
        // the ball straight up at 6.
        bubble.minPopDelay = bubble.maxPopDelay = 1.5f;
        bubble.minPopAngle = bubble.maxPopAngle = 90f;
        bubble.minPopSpeed = bubble.maxPopSpeed = 6f;
        bubble.popSFX = new SFXInfo();
        go.SetActive(true);

        board.Fire(new Vector2(0f, -4f));
        Ball ball = board.gsm.activeBalls.Single();
        // The ball counts as held once it is parented to the bubble.
        Assert.True(Player.Until(() => ball.transform.parent == go.transform, 60));
        Player.Seconds(0.5f);
        // While held, it sits at the bubble's centre with its body not simulated and its collider
        // off.
        Assert.Equal(new Vector3(0f, 1f, 0f), ball.transform.position);
        Assert.False(ball.rb.simulated);
        Assert.False(ball.col.enabled);

        Assert.True(Player.Until(() => !go.activeSelf, 60));
        Assert.True(ball.rb.simulated);
        Assert.True(ball.col.enabled);
        Assert.NotEqual(go.transform, ball.transform.parent);
        // On release the ball moves straight up at close to 6, and the range allows a little loss
        // before the check.
        Assert.InRange(ball.rb.linearVelocity.y, 5.5f, 6f);
        Assert.Equal(0f, ball.rb.linearVelocity.x, 3);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void APinwheelSpunByItsForceZoneThrowsSeedsRoundItsRimWhileTheBallBouncesAndStopsAfter()
    {
        PooledObjectData seed = null;
        var board = new CabbageBoard(setupBoard: b =>
        {
            seed = b.Pooled(Player.Prefab("Seed", typeof(Rigidbody2D)), 4);
            seed.prefab.GetComponent<Rigidbody2D>().gravityScale = 0f;
        });
        var go = new GameObject("Pinwheel");
        go.SetActive(false);
        go.transform.position = new Vector3(4f, 2f, 0f);
        go.AddComponent<CircleCollider2D>().isTrigger = true;
        var pinwheel = go.AddComponent<Pinwheel>();
        pinwheel.rb = go.AddComponent<Rigidbody2D>();
        pinwheel.rb.gravityScale = 0f;
        pinwheel.objectToThrow = seed;
        pinwheel.spinSFX = new SFXInfo();
        var zone = new GameObject("Wind");
        zone.transform.position = go.transform.position;
        zone.AddComponent<BoxCollider2D>().isTrigger = true;
        var wind = zone.AddComponent<SpinPinwheelOnOverlap>();
        // The wind zone overlaps the pinwheel and applies its torque directly, not scaled by a
        // force zone.
        wind.torque = 2000f;
        wind.multiplyByForceZone = false;
        go.SetActive(true);

        // Before any bounce the pinwheel must not spin.
        Player.Seconds(0.5f);
        Assert.Equal(0f, pinwheel.rb.angularVelocity);
        board.Fire(new Vector2(-3f, 0f));
        // The shot starts the bounce, then the wind spins the pinwheel past 100 and it starts
        // throwing seeds.
        Assert.True(Player.Until(() => pinwheel.rb.angularVelocity > 100f, 60));
        Assert.True(Player.Until(() => board.pool.GetComponentsInChildren<Rigidbody2D>().Count(r => r.name == "Seed") >= 2, 60));
        var thrown = board.pool.GetComponentsInChildren<Rigidbody2D>().First(r => r.name == "Seed");
        // Seeds leave from the rim, 1 unit from the hub, along the tangent, so their velocity is
        // at right angles to the radius.
        Assert.Equal(1f, Vector2.Distance(thrown.position, pinwheel.rb.position), 1);
        Assert.True(thrown.linearVelocity.magnitude > 1f);
        Assert.Equal(0f, Vector2.Dot(thrown.linearVelocity, thrown.position - pinwheel.rb.position), 1);

        // Once the bounce ends and a frame passes, the pinwheel stops and turns kinematic.
        Assert.True(Player.Until(() => !GameStateMachine.IsInBounceState(), 1200));
        Player.Frame();
        Assert.Equal(0f, pinwheel.rb.angularVelocity);
        Assert.Equal(RigidbodyType2D.Kinematic, pinwheel.rb.bodyType);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void APinataDropsOnItsRopeToARandomLengthWhenSpawnedAndTheRopeHoldsItThere()
    {
        PooledObjectData pinata = null;
        new CabbageBoard(setupBoard: b =>
        {
            var hook = Player.Prefab("Pinata");
            // The pinata is a hook with a child body that carries the rope joint and the
            // randomizer, and only the hook is pooled.
            var body = new GameObject("Body", typeof(Rigidbody2D), typeof(WelvezoDistanceJoint2D), typeof(PinataRopeRandomizer));
            body.transform.SetParent(hook.transform, false);
            var rope = body.GetComponent<PinataRopeRandomizer>();
            rope.minDistance = 1f;
            rope.maxDistance = 2f;
            rope.dropDuration = 0.5f;
            pinata = b.Pooled(hook, 1);
        });
        var top = pinata.Spawn(new Vector2(2f, 4f)).transform;
        var rb = top.GetComponentInChildren<Rigidbody2D>();
        var joint = rb.GetComponent<WelvezoDistanceJoint2D>();
        Player.Frame();
        // On the first frame the body is still kinematic and within 0.2 below the hook at (2, 4).
        Assert.Equal(RigidbodyType2D.Kinematic, rb.bodyType);
        Assert.InRange(4f - rb.position.y, 0f, 0.2f);

        // After the 0.5 s drop the rope has a random length between 1 and 2, and the dynamic body
        // hangs straight below the hook at that length.
        Player.Seconds(0.6f);
        float length = joint.distance;
        Assert.InRange(length, 1f, 2f);
        Assert.Equal(RigidbodyType2D.Dynamic, rb.bodyType);
        Assert.Equal(2f, rb.position.x, 3);
        Assert.InRange(4f - rb.position.y, length - 0.05f, length + 0.05f);
        // A further second shows the rope keeps that length.
        Player.Seconds(1f);
        Assert.InRange(Vector2.Distance(rb.position, top.position), length - 0.05f, length + 0.05f);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void APendulumSwingsItsHeadBetweenItsAnglesOverItsPeriodAndHoldsWhilePaused()
    {
        var s = FirstScene.Build();
        var go = new GameObject("Pendulum");
        go.SetActive(false);
        go.transform.position = new Vector3(0f, 3f, 0f);
        var pendulum = go.AddComponent<Pendulum>();
        pendulum.length = 2f;
        pendulum.period = 2f;
        // With length 2, period 2 and angle 30°, the head starts at +30°, passes 0° a quarter
        // period later at 0.5 s, and reaches −30° at 1 s.
        pendulum.angle = 30f;
        pendulum.head = new GameObject("Head").transform;
        pendulum.lineRenderer = go.AddComponent<LineRenderer>();
        pendulum.lineRenderer.positionCount = 2;
        go.SetActive(true);

        Player.Frames(1);
        // Swung gives the head position for an angle: 2 units down from the pivot at (0, 3),
        // rotated by that many degrees about z.
        Vector3 Swung(float degrees) => new Vector3(0f, 3f, 0f) + Quaternion.Euler(0f, 0f, degrees) * Vector3.down * 2f;
        Assert.True(Vector3.Distance(Swung(30f), pendulum.head.position) < 0.05f);
        Player.Seconds(0.5f);
        Assert.True(Vector3.Distance(Swung(0f), pendulum.head.position) < 0.1f);
        Player.Seconds(0.5f);
        Assert.True(Vector3.Distance(Swung(-30f), pendulum.head.position) < 0.05f);
        // The line runs from the pivot, point 0, to the head, point 1.
        Assert.Equal(pendulum.head.position, pendulum.lineRenderer.GetPosition(1));
        Assert.Equal(go.transform.position, pendulum.lineRenderer.GetPosition(0));

        // Pausing freezes the swing where it is.
        s.pauseManager.SetPaused(true);
        var held = pendulum.head.position;
        Player.Seconds(0.5f);
        Assert.Equal(held, pendulum.head.position);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void FluidsShowWhenTheEffectsSettingHasThemOnAsTheirObjectIsEnabled()
    {
        var s = FirstScene.Build();
        var fluids = new GameObject("Fluids");
        var go = new GameObject("FluidsSwitch");
        go.SetActive(false);
        // The switch reads fluidsOn as it is enabled. The setting is off here, so the fluids start
        // hidden.
        go.AddComponent<FluidsOnOff>().fluidsParent = fluids;
        go.SetActive(true);
        Assert.False(fluids.activeSelf);

        // The switch is disabled and enabled again so that it reads the new setting.
        s.effectsManager.fluidsOn = true;
        go.SetActive(false);
        go.SetActive(true);
        Assert.True(fluids.activeSelf);
        Assert.Empty(Player.Exceptions);
    }
}
