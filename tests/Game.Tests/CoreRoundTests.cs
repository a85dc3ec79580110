using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

/// <summary>
/// The core round, driven as the game runs it: the player clicks, the launcher fires, physics moves the ball, its
/// bonks score, the state machine banks the round against its goal and goes on to the next round or ends the try;
/// objects on the board react to its events.
/// </summary>
public class CoreRoundTests
{
    /// <summary>
    /// xUnit makes a new instance of the class for every test, so this reset runs before each one.
    /// </summary>
    public CoreRoundTests() => Player.Reset();

    /// <summary>
    /// Fails the test unless the state machine is back in AimState within the limit of 1200 passed
    /// to Player.Until. Most tests use it to wait out a whole shot.
    /// </summary>
    static void RunUntilAim(CabbageBoard board) =>
        Assert.True(Player.Until(() => board.gsm.currentState is GameStateMachine.AimState, 1200));

    /// <summary>
    /// Walls at x = -4 and 4 and a floor at y = -3 (off until the state machine turns it on).
    /// </summary>
    static void WallsAndFloor(CabbageBoard board)
    {
        // The two side walls mirror each other at x = -4 and x = 4. At 20 units tall they bound a
        // ball aimed left or right.
        foreach (float x in new[] { -4f, 4f })
        {
            var wall = new GameObject("Wall", typeof(SideWall));
            wall.transform.position = new Vector3(x, 0f, 0f);
            wall.AddComponent<BoxCollider2D>().size = new Vector2(1f, 20f);
        }
        var floor = new GameObject("Floor");
        floor.transform.position = new Vector3(0f, -3f, 0f);
        floor.AddComponent<BoxCollider2D>().size = new Vector2(20f, 1f);
        // The floor starts inactive and is handed to the state machine to switch on.
        // StopTryButtonEndsTheBounceEarly calls TurnOnFloor and later expects the floor off again
        // once the bounce ends early.
        floor.SetActive(false);
        board.gsm.floor = floor;
    }

    /// <summary>
    /// A ball aimed slightly off centre at (0.3, 0) comes down on the cabbage at the origin, and
    /// the bounciness of 0.8 makes it rebound. So the first recorded collision velocity must point
    /// up. Afterwards the cabbage's points and the round score must match, the ball must be
    /// inactive and gone from activeBalls, and 2 balls must remain.
    /// </summary>
    [Fact]
    public void FiredBallBouncesOffWhatItHitsThenLeavesPlayAndTheNextBallIsAimed()
    {
        var board = new CabbageBoard();
        Cabbage cabbage = board.SpawnCabbage(new Vector2(0f, 0f));
        cabbage.col.sharedMaterial = new PhysicsMaterial2D { bounciness = 0.8f };
        var bounceVelocities = new List<Vector2>();
        // The handler copies the velocity at the moment of each collision, so bounceVelocities[0]
        // is the ball's state on its first hit.
        System.Action<Ball, Collision2D> collided = (b, c) => bounceVelocities.Add(b.rb.linearVelocity);
        Ball.BallCollidedEvent += collided;
        try
        {
            board.Fire(new Vector2(0.3f, 0f));
            // The ball is taken right after firing, before the shot plays out, because it leaves
            // activeBalls once it is out of play.
            Ball ball = board.gsm.activeBalls[0];
            RunUntilAim(board);

            Assert.True(bounceVelocities.Count > 0 && bounceVelocities[0].y > 0f, "the ball bounced up off the cabbage");
            Assert.True(cabbage.points >= 1d);
            Assert.Equal(cabbage.points, board.gsm.currentRoundScore);
            Assert.False(ball.gameObject.activeSelf);
            Assert.Empty(board.gsm.activeBalls);
            Assert.Equal(2, board.gsm.ballsRemaining);
            Assert.Empty(Player.Exceptions);
        }
        finally { Ball.BallCollidedEvent -= collided; }
    }

    /// <summary>
    /// One ball is left against a goal of 5 with a single cabbage. The test expects a final score
    /// of 1, the missed-goal event, no over-hit event and lives dropping from 2 to 1. The next
    /// round must then start on map layer 1 with a goal of 15 (from the first goal 5 and growth 3
    /// set here), a score of 0, 3 balls and no cabbages carried over.
    /// </summary>
    [Fact]
    public void LastBallScoresTheRoundMissedGoalCostsALifeAndTheNextRoundFollows()
    {
        var board = new CabbageBoard();
        var difficulty = ScriptableObject.CreateInstance<Difficulty>();
        difficulty.firstRoundGoal = 5;
        difficulty.roundGoalGrowth = 3;
        board.singleton.playerStats.currentDifficulty = difficulty;
        board.singleton.playerStats.lives = 2;
        // The difficulty only shapes later rounds, so this round's goal and ball count are set on
        // the state machine directly.
        board.gsm.roundGoal = 5;
        board.gsm.ballsRemaining = 1;
        board.SpawnCabbage(new Vector2(0f, 0f));
        double finalScore = -1;
        bool missed = false, overHit = false;
        GameStateMachine.DoubleDelegate final = s => finalScore = s;
        GameStateMachine.DoubleDelegate over = m => overHit = true;
        System.Action miss = () => missed = true;
        GameStateMachine.FinalRoundScoreDeterminedEvent += final;
        GameStateMachine.RoundGoalOverHitEvent += over;
        GameStateMachine.EnteringScoringActionMissedRoundGoal += miss;
        try
        {
            board.Fire(new Vector2(0.3f, 0f));
            // finalScore starts at -1, so a reported score of 0 still ends the wait.
            Assert.True(Player.Until(() => finalScore >= 0, 1200));
            Assert.Equal(1d, finalScore);
            Assert.True(missed);
            Assert.False(overHit);
            Assert.Equal(1, board.singleton.playerStats.lives);

            RunUntilAim(board);
            Assert.Equal(1, board.singleton.playerStats.currentMapLayer);
            Assert.Equal(15d, board.gsm.roundGoal);
            Assert.Equal(0d, board.gsm.currentRoundScore);
            Assert.Equal(3, board.gsm.ballsRemaining);
            Assert.Empty(board.gsm.activeCabbages);
        }
        finally
        {
            GameStateMachine.FinalRoundScoreDeterminedEvent -= final;
            GameStateMachine.RoundGoalOverHitEvent -= over;
            GameStateMachine.EnteringScoringActionMissedRoundGoal -= miss;
        }
    }

    /// <summary>
    /// The Fourfold board's last ball meets the goal. The test expects RoundGoalOverHitEvent to
    /// pass a multiple of 2 and all 3 lives to be kept.
    /// </summary>
    [Fact]
    public void MetGoalIsReportedAsTheMultipleOfTheGoalReached()
    {
        var board = new CabbageBoard(CabbageBoard.Fourfold);
        double overMult = 0;
        GameStateMachine.DoubleDelegate over = m => overMult = m;
        GameStateMachine.RoundGoalOverHitEvent += over;
        try
        {
            board.LastBallMeetsTheGoal();
            Assert.True(Player.Until(() => overMult > 0, 1200));
            Assert.Equal(2d, overMult);
            Assert.Equal(3, board.singleton.playerStats.lives);
        }
        finally { GameStateMachine.RoundGoalOverHitEvent -= over; }
    }

    /// <summary>
    /// A run starts with one heart, and the goal of 100 is one the shot aimed at (3, 0) is not
    /// expected to reach. Losing that life must end the try, report the run as failed, leave no run
    /// in progress and deactivate the loose board object. Two seconds later the state machine must
    /// have no current state.
    /// </summary>
    [Fact]
    public void LosingTheLastLifeEndsTheTryAndFailsTheRun()
    {
        var run = ScriptableObject.CreateInstance<RunData>();
        run.startingHearts = 1;
        // StartNewRun goes in setupBoard so the run exists before the board starts its first
        // round.
        var board = new CabbageBoard(setupBoard: b => b.singleton.runManager.StartNewRun(run, null));
        board.gsm.roundGoal = 100;
        board.gsm.ballsRemaining = 1;
        // A bare object carrying only DeactivateOnBoardClear. Finding it inactive shows that the
        // board clear on game over reached objects outside the state machine.
        var boardObject = new GameObject("BoardObject", typeof(DeactivateOnBoardClear));
        bool exited = false;
        RunManager.RunCompleteParams result = null;
        System.Action exit = () => exited = true;
        System.Action<RunManager.RunCompleteParams> finished = r => result = r;
        GameStateMachine.ExitingGameStateMachineAction += exit;
        RunManager.RunFinishedEvent += finished;
        try
        {
            board.Fire(new Vector2(3f, 0f));
            Assert.True(Player.Until(() => exited, 1200));
            Assert.Equal(0, board.singleton.playerStats.lives);
            Assert.True(board.gsm.tryOver);
            // result is filled only by RunFinishedEvent. If that event never fired, reading
            // result.success throws and the test fails.
            Assert.False(result.success);
            Assert.False(board.singleton.runManager.IsInRun());
            Assert.False(boardObject.activeSelf);
            Player.Seconds(2f);
            Assert.Null(board.gsm.currentState);
        }
        finally
        {
            GameStateMachine.ExitingGameStateMachineAction -= exit;
            RunManager.RunFinishedEvent -= finished;
        }
    }

    /// <summary>
    /// The goal is 10 and the test spawns no cabbage. The rescue task queued on
    /// RoundGoalNotMetPreTaskEvent must run before the final score is announced. The expected 12
    /// and the unchanged 3 lives show the task's points counted toward the goal.
    /// </summary>
    [Fact]
    public void TasksQueuedOnAMissedGoalRunBeforeTheScoreIsFinal()
    {
        var board = new CabbageBoard();
        board.gsm.roundGoal = 10;
        board.gsm.ballsRemaining = 1;
        double finalScore = -1;
        GameStateMachine.DoubleDelegate final = s => finalScore = s;
        // The delegate receives the task list by ref and appends a coroutine to it.
        GameStateMachine.TaskListDelegate rescue = (ref List<IEnumerator> tasks) => tasks.Add(Rescue(board.gsm));
        GameStateMachine.FinalRoundScoreDeterminedEvent += final;
        GameStateMachine.RoundGoalNotMetPreTaskEvent += rescue;
        try
        {
            board.Fire(new Vector2(3f, 0f));
            Assert.True(Player.Until(() => finalScore >= 0, 1200));
            Assert.Equal(12d, finalScore);
            Assert.Equal(3, board.singleton.playerStats.lives);
        }
        finally
        {
            GameStateMachine.FinalRoundScoreDeterminedEvent -= final;
            GameStateMachine.RoundGoalNotMetPreTaskEvent -= rescue;
        }
    }

    /// <summary>
    /// Waits 0.2 s, then banks 3 and multiplies by 4. On a round score of 0 that gives (0 + 3) × 4
    /// = 12, while multiplying first would give 0 × 4 + 3 = 3. The expected 12 therefore also
    /// checks the order of the two calls.
    /// </summary>
    static IEnumerator Rescue(GameStateMachine gsm)
    {
        yield return new WaitForSeconds(0.2f);
        gsm.BankPoints(3);
        gsm.MultiplyRoundScore(4);
    }

    /// <summary>
    /// Health is 30 against a goal of 25, with one cabbage bonked once. The shortfall of 25 - 1 =
    /// 24 comes off health, leaving 30 - 24 = 6. Lives stay at 3 and the try goes on.
    /// </summary>
    [Fact]
    public void InHealthModeAMissedGoalCostsItsShortfallFromHealth()
    {
        var board = new CabbageBoard();
        board.gsm.SetHealthMode(30);
        board.gsm.roundGoal = 25;
        board.gsm.ballsRemaining = 1;
        board.SpawnCabbage(new Vector2(0f, 0f));
        board.Fire(new Vector2(0.3f, 0f));
        RunUntilAim(board);

        Assert.Equal(6d, board.gsm.health);
        Assert.Equal(3, board.singleton.playerStats.lives);
        Assert.False(board.gsm.tryOver);
    }

    /// <summary>
    /// With the floor on, the ball keeps bouncing between the walls, so only the stop button ends
    /// the shot. Pressing it must raise both events, take the ball and the floor out of play,
    /// return to aim and not charge a ball. Only the next real shot lowers ballsRemaining by one.
    /// </summary>
    [Fact]
    public void StopTryButtonEndsTheBounceEarly()
    {
        var board = new CabbageBoard();
        board.SpawnCabbage(new Vector2(2f, 0f));
        WallsAndFloor(board);
        // The click on the button is given in world space, so a main camera is needed to map the
        // pointer.
        GameScene.MainCamera();
        var button = new GameObject("StopTry", typeof(BoxCollider2D), typeof(StopTryButton));
        button.transform.position = new Vector3(3f, 6f, 0f);
        bool early = false, pressed = false;
        System.Action onEarly = () => early = true, onPressed = () => pressed = true;
        GameStateMachine.ExitingBounceStateEarlyAction += onEarly;
        StopTryButton.StopButtonPressedAction += onPressed;
        try
        {
            board.gsm.TurnOnFloor();
            RunPlayer.PointAt(new Vector2(-2f, 0f));
            board.Fire(new Vector2(-2f, 0f));
            Ball ball = board.gsm.activeBalls[0];
            // Read after Fire, so the count already excludes the ball in flight.
            int balls = board.gsm.ballsRemaining;
            Player.Seconds(3f);
            Assert.True(GameStateMachine.IsInBounceState(), "the floor keeps the ball in play");

            RunPlayer.ClickAt(button.transform.position);
            // One frame lets the click pass through input handling before the checks.
            Player.Frame();

            Assert.True(early && pressed);
            Assert.False(ball.gameObject.activeSelf);
            Assert.False(board.gsm.floor.activeSelf);
            Assert.IsType<GameStateMachine.AimState>(board.gsm.currentState);
            Assert.Equal(balls, board.gsm.ballsRemaining);

            board.Fire(new Vector2(-2f, 0f));
            Assert.Equal(balls - 1, board.gsm.ballsRemaining);
        }
        finally
        {
            GameStateMachine.ExitingBounceStateEarlyAction -= onEarly;
            StopTryButton.StopButtonPressedAction -= onPressed;
        }
    }

    /// <summary>
    /// The shot toward (-1, 0) misses the cabbage at (3, 0), and with no floor turned on the ball
    /// drops out of play. The fell-through event must name exactly that ball's body, once, and no
    /// points are scored.
    /// </summary>
    [Fact]
    public void BallBelowTheFloorFallsThroughAndLeavesPlay()
    {
        var board = new CabbageBoard();
        board.SpawnCabbage(new Vector2(3f, 0f));
        var fell = new List<Rigidbody2D>();
        System.Action<Rigidbody2D, Item> onFell = (rb, item) => fell.Add(rb);
        GameStateMachine.rbFellThroughFloorEvent += onFell;
        try
        {
            board.Fire(new Vector2(-1f, 0f));
            Ball ball = board.gsm.activeBalls[0];
            RunUntilAim(board);

            Assert.Equal(new[] { ball.rb }, fell);
            Assert.False(ball.gameObject.activeSelf);
            Assert.Equal(0d, board.gsm.currentRoundScore);
        }
        finally { GameStateMachine.rbFellThroughFloorEvent -= onFell; }
    }

    /// <summary>
    /// The point giver is a trigger at the origin, so the ball passes through it, and the cabbage
    /// at (3, 3) is off the line of the shot. The expected round score of 15 matches the giver's 5
    /// times the ball's bonk value of 1 raised by 2 to 3.
    /// </summary>
    [Fact]
    public void PointGiverBanksTheBonkValueOfTheBallThatHitsIt()
    {
        var board = new CabbageBoard();
        board.SpawnCabbage(new Vector2(3f, 3f));
        var pointGiver = ItemBoard.Blocker<BonkablePointGiver>(0f);
        pointGiver.GetComponent<BoxCollider2D>().isTrigger = true;
        pointGiver.spawnFloater = false;
        pointGiver.SetBonkValue(5);

        board.Fire(new Vector2(0f, 0f));
        // The bonk value is raised right after the shot starts, before the ball reaches the point
        // giver.
        board.gsm.activeBalls[0].AddBonkValue(2);
        RunUntilAim(board);

        Assert.Equal(15d, board.gsm.currentRoundScore);
    }

    /// <summary>
    /// Piercing lets the ball pass through the cabbage at y = 1 and go on to the one at y = -1.5.
    /// Each gets exactly one bonk, so the round holds 1 + 1 = 2.
    /// </summary>
    [Fact]
    public void PiercingBallPassesThroughWhatItBonks()
    {
        var board = new CabbageBoard();
        Cabbage top = board.SpawnCabbage(new Vector2(0f, 1f));
        Cabbage below = board.SpawnCabbage(new Vector2(0f, -1.5f));
        board.Fire(new Vector2(0f, 0f));
        board.gsm.activeBalls[0].MakeBallPierce();
        RunUntilAim(board);

        Assert.Equal(1d, top.points);
        Assert.Equal(1d, below.points);
        Assert.Equal(2d, board.gsm.currentRoundScore);
    }

    /// <summary>
    /// The orb sits 0.3 from the cabbage, overlapping it, and bonks it on a timer at 4 per second
    /// with a value of 3. After 3 bonks it is killed. Within 0.6 s the cabbage and the round both
    /// reach 3 × 3 = 9, and the orb ends inactive.
    /// </summary>
    [Fact]
    public void BonkerOnATimerKeepsBonkingWhatItOverlaps()
    {
        var board = new CabbageBoard();
        Cabbage cabbage = board.SpawnCabbage(new Vector2(2f, 0f));
        var orb = new GameObject("Orb", typeof(Rigidbody2D), typeof(CircleCollider2D), typeof(Bonker));
        // Kept inactive while it is configured, so the Bonker's settings are in place when it is
        // enabled.
        orb.SetActive(false);
        orb.transform.position = new Vector3(2.3f, 0f, 0f);
        orb.GetComponent<Rigidbody2D>().bodyType = RigidbodyType2D.Kinematic;
        orb.GetComponent<CircleCollider2D>().isTrigger = true;
        var bonker = orb.GetComponent<Bonker>();
        bonker.SetBonkValue(3);
        bonker.SetBonksPerSecond(4);
        bonker.bonkOverlappingOnTimer = true;
        bonker.bonksBeforeKill = 3;
        orb.SetActive(true);

        Player.Seconds(0.6f);
        Assert.Equal(9d, cabbage.points);
        Assert.Equal(9d, board.gsm.currentRoundScore);
        Assert.False(orb.activeSelf);
    }

    /// <summary>
    /// The slot spawner attached in setupBoard must raise PreBoardPopulateAction before
    /// BoardFinishedPopulatingAction. It must make 12 slots for an outer radius of 2 and fill each
    /// with an active cabbage at its slot's position.
    /// </summary>
    [Fact]
    public void RoundStartFillsEverySlotOfTheSlotSpawnerWithACabbage()
    {
        var order = new List<string>();
        System.Action pre = () => order.Add("pre"), done = () => order.Add("done");
        GameStateMachine.PreBoardPopulateAction += pre;
        GameStateMachine.BoardFinishedPopulatingAction += done;
        try
        {
            var board = new CabbageBoard(setupBoard: b =>
            {
                var spawner = new GameObject("Slots").AddComponent<HexagonalBonkableSpawner>();
                spawner.transform.SetParent(b.gsm.transform);
                spawner.outerHexRadius = 2;
                b.gsm.bonkableSlotSpawner = spawner;
            });

            Assert.Equal(new[] { "pre", "done" }, order);
            Assert.Equal(12, board.gsm.bonkableSlots.Count);
            Assert.Equal(12, board.gsm.activeCabbages.Count);
            foreach (BonkableSlot slot in board.gsm.bonkableSlots)
            {
                var cabbage = (Cabbage)slot.bonkable;
                Assert.True(cabbage.gameObject.activeSelf);
                Assert.Equal(slot.transform.position, cabbage.transform.position);
            }

            // Three pops at index 0 are followed by a staggered refill of two slots. The test
            // expects 10 active cabbages after 0.7 s and 11 after 1.2 s, so the second refill
            // lands between those checks.
            board.gsm.activeCabbages[0].Pop(Vector2.zero, false);
            board.gsm.activeCabbages[0].Pop(Vector2.zero, false);
            board.gsm.activeCabbages[0].Pop(Vector2.zero, false);
            board.gsm.FillRandomSlots(2, 0.5f);
            Player.Seconds(0.7f);
            Assert.Equal(10, board.gsm.GetNumberActiveCabbages());
            Player.Seconds(0.5f);
            Assert.Equal(11, board.gsm.GetNumberActiveCabbages());
        }
        finally
        {
            GameStateMachine.PreBoardPopulateAction -= pre;
            GameStateMachine.BoardFinishedPopulatingAction -= done;
        }
    }

    /// <summary>
    /// While firing is disallowed, a click makes no ball and raises no event. Once firing is
    /// allowed, the events must come in the order early, bounce, fired, and the ball must leave at
    /// launchSpeed. The aim at (10, 4) must come out at exactly maxAimAngleFromDown.
    /// </summary>
    [Fact]
    public void FiringWaitsForPermissionAndAnnouncesTheBallBeforeTheBounce()
    {
        var board = new CabbageBoard();
        board.SpawnCabbage(new Vector2(3f, 0f));
        var order = new List<string>();
        System.Action<Ball> early = b => order.Add("early"), fired = b => order.Add("fired");
        System.Action bounce = () => order.Add("bounce");
        GameStateMachine.BallFiredEarlyEvent += early;
        GameStateMachine.BallFiredEvent += fired;
        GameStateMachine.EnteringBounceStateAction += bounce;
        try
        {
            board.gsm.AllowFiring(false);
            board.Fire(new Vector2(0f, 0f));
            Assert.Empty(board.gsm.activeBalls);
            Assert.Empty(order);

            board.gsm.AllowFiring(true);
            board.Fire(new Vector2(10f, 4f));
            Assert.Equal(new[] { "early", "bounce", "fired" }, order);
            Ball ball = board.gsm.activeBalls[0];
            Vector2 v = ball.rb.linearVelocity;
            Assert.Equal(board.launcher.launchSpeed, v.magnitude, 2);
            // SignedAngle from Vector2.down measures the deviation from straight down, and the
            // absolute value drops which side it is on.
            Assert.Equal(board.launcher.maxAimAngleFromDown, Mathf.Abs(Vector2.SignedAngle(Vector2.down, v)), 1);
        }
        finally
        {
            GameStateMachine.BallFiredEarlyEvent -= early;
            GameStateMachine.BallFiredEvent -= fired;
            GameStateMachine.EnteringBounceStateAction -= bounce;
        }
    }

    /// <summary>
    /// The ball is sent upward at 6, and three until-apex boosts are applied: bonk value 1 + 4 = 5,
    /// scale 1 + 0.5 = 1.5, and piercing. All must hold at 0.3 s while it rises and be undone by
    /// 0.8 s. By then the trail handed over with the bonk boost must also be inactive.
    /// </summary>
    [Fact]
    public void BoostsUntilApexLastWhileTheBallRises()
    {
        var board = new CabbageBoard();
        board.SpawnCabbage(new Vector2(3f, 0f));
        board.Fire(new Vector2(0f, 0f));
        Ball ball = board.gsm.activeBalls[0];
        var trail = new GameObject("Trail");
        // Setting the velocity after firing replaces the launch direction, giving a known upward
        // start.
        ball.SetVelocity(new Vector2(0f, 6f));
        ball.AddBonkValueUntilApex(4, trail);
        ball.AddScaleUntilApex(0.5f);
        ball.MakePiercingUntilApex();

        Player.Seconds(0.3f);
        Assert.Equal(5d, ball.bonkValue);
        Assert.Equal(1.5f, ball.transform.localScale.x, 3);
        Assert.True(ball.isPiercing);

        Player.Seconds(0.5f);
        Assert.Equal(1d, ball.bonkValue);
        Assert.Equal(1f, ball.transform.localScale.x, 3);
        Assert.False(ball.isPiercing);
        Assert.False(trail.activeSelf);
    }

    /// <summary>
    /// A BonkFX bumper at the origin has a circle collider of Unity's default radius 0.5. Its
    /// pooled spark must appear at the hit, 0.4 to 0.6 from the bumper's centre. With
    /// scaleVFXByBonkPower on, a ball bonk value of 1 + 9 = 10 is expected to give a spark scale of
    /// 2.
    /// </summary>
    [Fact]
    public void BonkedFXObjectSpawnsItsEffectAtTheHitScaledByThePower()
    {
        PooledObjectData vfx = null;
        var board = new CabbageBoard(setupBoard: b => vfx = b.Pooled(Player.Prefab("Spark")));
        board.SpawnCabbage(new Vector2(3f, 0f));
        var target = new GameObject("Bumper", typeof(CircleCollider2D), typeof(BonkFX));
        var fx = target.GetComponent<BonkFX>();
        fx.bonkVFX = vfx;
        fx.scaleVFXByBonkPower = true;

        board.Fire(new Vector2(0.2f, 0f));
        board.gsm.activeBalls[0].AddBonkValue(9);
        RunUntilAim(board);

        var sparks = new List<Transform>();
        board.pool.GetComponentsInPoolNonAlloc(vfx, sparks);
        // The pool lists inactive instances too; only an active one is a spark that was spawned.
        Transform spark = sparks.Find(t => t.gameObject.activeSelf);
        Assert.NotNull(spark);
        Assert.Equal(2f, spark.localScale.x, 3);
        Assert.InRange(Vector2.Distance(spark.position, target.transform.position), 0.4f, 0.6f);
    }

    /// <summary>
    /// Rows of pegs, 2 wide with spacing 1, move down at speed 2. The first row has pegs at -1, 0
    /// and 1, and the next is staggered to -0.5 and 0.5, making 5 active. Once the first row has
    /// passed the despawn distance of 3, each of its pegs is inactive and parked at the Singleton's
    /// off-screen position.
    /// </summary>
    [Fact]
    public void StaggeredRowsSpawnMoveAndGoBackToThePoolPastTheDespawnLine()
    {
        PooledObjectData pegData = null;
        var board = new CabbageBoard(setupBoard: b => pegData = b.Pooled(Player.Prefab("Peg", typeof(Peg)), 12));
        var spawnerObject = new GameObject("Rows");
        // The spawner is configured while inactive, so its fields are set when it first runs.
        spawnerObject.SetActive(false);
        var rows = spawnerObject.AddComponent<StaggeredRowSpawner>();
        rows.pooledPrefab = pegData;
        rows.poolSource = StaggeredRowSpawner.PoolSource.GameSingleton;
        rows.direction = StaggeredRowSpawner.Direction.NegativeY;
        rows.widthX = 2f;
        rows.xSpacing = 1f;
        rows.ySpacing = 1f;
        rows.speed = 2f;
        rows.despawnDistance = 3f;
        spawnerObject.SetActive(true);
        var pegs = new List<Peg>();
        List<Peg> Active()
        {
            pegs.Clear();
            board.pool.GetComponentsInPoolNonAlloc(pegData, pegs);
            return pegs.FindAll(p => p.gameObject.activeSelf);
        }

        Player.Seconds(0.6f);
        List<Peg> firstRow = Active();
        // Rounding to tenths absorbs float drift before the positions are sorted and compared.
        Assert.Equal(new[] { -1f, 0f, 1f }, firstRow.ConvertAll(p => Mathf.Round(p.transform.position.x * 10f) / 10f).OrderBy(x => x));
        Player.Seconds(0.5f);
        Assert.Equal(5, Active().Count);
        Assert.Equal(2, Active().FindAll(p => Mathf.Abs(Mathf.Abs(p.transform.position.x) - 0.5f) < 0.01f).Count);
        Player.Seconds(1.2f);
        Assert.Equal(7, Active().Count);
        Assert.All(firstRow, p => Assert.Equal(board.singleton.offScreenPosition, p.transform.position));
        Assert.All(firstRow, p => Assert.False(p.gameObject.activeSelf));
    }

    /// <summary>
    /// The game is paused twice in a row. While paused, the ball and the 5 s bounce timer must
    /// stand still and the bounce state must remain. After unpausing, the ball must move down and
    /// the timer run down again, with exactly one pause and one unpause event raised.
    /// </summary>
    [Fact]
    public void PausingFreezesTheBounceAndItsTimerUntilUnpaused()
    {
        var board = new CabbageBoard();
        board.SpawnCabbage(new Vector2(3f, 3f));
        board.gsm.SetTimerMode(GameStateMachine.TimerMode.whileBouncing, 5f);
        int paused = 0, resumed = 0;
        System.Action onPause = () => paused++, onResume = () => resumed++;
        PauseManager.GamePausedEvent += onPause;
        PauseManager.GameUnPausedEvent += onResume;
        try
        {
            board.Fire(new Vector2(0f, 0f));
            Ball ball = board.gsm.activeBalls[0];
            Player.Seconds(0.2f);
            board.singleton.pauseManager.SetPaused(true);
            // Pausing an already paused game must not raise a second event, so paused must still
            // be 1 at the end.
            board.singleton.pauseManager.SetPaused(true);
            Vector3 at = ball.transform.position;
            float timeLeft = board.gsm.timeLeft;
            Player.Seconds(1f);

            Assert.True(PauseManager.IsPaused());
            Assert.Equal(at, ball.transform.position);
            Assert.Equal(timeLeft, board.gsm.timeLeft);
            Assert.True(GameStateMachine.IsInBounceState());

            board.singleton.pauseManager.SetPaused(false);
            Player.Seconds(0.2f);
            Assert.True(ball.transform.position.y < at.y);
            Assert.True(board.gsm.timeLeft < timeLeft);
            Assert.Equal(1, paused);
            Assert.Equal(1, resumed);
        }
        finally
        {
            PauseManager.GamePausedEvent -= onPause;
            PauseManager.GameUnPausedEvent -= onResume;
        }
    }
}
