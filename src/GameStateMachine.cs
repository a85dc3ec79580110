using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>
/// Runs the board, round after round. A round: the board is populated (a cabbage in every bonkable slot), the
/// round goal is set, and the player has maxBalls balls. Aim state: the launcher follows the pointer and fire
/// launches a ball. Bouncing state: balls fall and bounce and bonk cabbages, which bank their points into the round
/// score; it ends when no ball is left in play (fallen through the floor, killed, timed out or stopped with
/// StopTry). Then the next ball is aimed, or, with no balls or cabbages left, the round is scored: the round score is
/// banked against the round goal (met, over-hit by a multiple, or missed, which costs a life or, in health mode, the
/// shortfall from health). The board is cleared and the next round (next map layer) follows, or, at a map point,
/// the point is left for the map; the try ends when no life or health is left, which also finishes a run in
/// progress as failed.
/// </summary>
public class GameStateMachine : MonoBehaviour
{
    public enum TimerMode { none, whileBouncing }

    public delegate void DoubleDelegate(double value);
    public delegate void TaskListDelegate(ref List<IEnumerator> tasks);

    public static Action<GameStateMachine> GSM_Enabled_Event;
    public static Action GameStateMachineStartedAction;
    public static Action ExitingGameStateMachineAction;
    public static Action PreBoardPopulateAction;
    public static Action BoardFinishedPopulatingAction;
    public static Action ClearBoardAction;
    public static Action EnteringAimStateAction;
    public static Action EnteringBounceStateAction;
    public static Action ExitingBounceStateAction;
    [Tooltip("Raised when the bounce is cut short (StopTry, timer), before ExitingBounceStateAction.")]
    public static Action ExitingBounceStateEarlyAction;
    public static Action EnteringScoringAction;
    public static Action EnteringScoringActionMissedRoundGoal;
    public static Action ExitingScoringAction;
    [Tooltip("Raised for a fired ball before the bounce state starts.")]
    public static Action<Ball> BallFiredEarlyEvent;
    public static Action<Ball> BallFiredEvent;
    public static Action<Rigidbody2D, Item> rbFellThroughFloorEvent;
    public static DoubleDelegate RoundScoreUpdatedEvent;
    public static DoubleDelegate RoundGoalUpdatedEvent;
    [Tooltip("Raised when the goal is met, with score / goal.")]
    public static DoubleDelegate RoundGoalOverHitEvent;
    public static DoubleDelegate FinalRoundScoreDeterminedEvent;
    [Tooltip("Raised when the goal is missed; listeners add routines that run before the score is final.")]
    public static TaskListDelegate RoundGoalNotMetPreTaskEvent;

    [Header("Board")]
    public Launcher launcher;
    public BonkableSlotSpawner bonkableSlotSpawner;
    [Tooltip("Cabbage spawned into slots, unless the slot spawner lists its own.")]
    public PooledObjectData cabbagePrefab;
    public GameObject leftWall;
    public GameObject rightWall;
    [Tooltip("Solid floor under the board, off unless turned on for a bounce.")]
    public GameObject floor;
    [Tooltip("A ball below this height has fallen through the floor.")]
    public float floorY = -6f;
    public List<BonkableSlot> bonkableSlots = new List<BonkableSlot>();
    public List<Ball> activeBalls = new List<Ball>();
    public List<Cabbage> activeCabbages = new List<Cabbage>();

    [Header("Round")]
    public double currentRoundScore;
    public double roundGoal;
    [Tooltip("Goal used when the player has no difficulty.")]
    public double defaultRoundGoal = 10;
    public bool hasRoundGoal = true;
    public int ballsRemaining;
    public bool allowFiring = true;
    public bool allowItemTriggers = true;
    public bool allowPointScoring = true;
    public float scoringDelay = 0.5f;
    public float nextRoundDelay = 1f;

    [Header("Timer")]
    public TimerMode timerMode = TimerMode.none;
    public float timerDuration = 10f;
    public float timeLeft;

    [Header("Health mode")]
    public bool healthMode;
    public double health;

    [Header("UI (optional)")]
    public TMP_Text roundScoreText;
    public TMP_Text roundGoalText;
    public TMP_Text ballsRemainingText;
    public TMP_Text timerText;

    public State currentState;
    public bool tryOver;

    private Vector2 defaultGravity;
    // Slot spawners placed from a board populate modifier's spawner roots; they replace the board's own.
    private readonly List<BonkableSlotSpawner> modifierSlotSpawners = new List<BonkableSlotSpawner>();

    public abstract class State
    {
        protected readonly GameStateMachine gsm;
        protected State(GameStateMachine gsm) { this.gsm = gsm; }
        public virtual void Enter() { }
        public virtual void Tick() { }
        public virtual void Exit() { }
    }

    /// <summary>
    /// The launcher follows the pointer; fire launches a ball while firing is allowed and balls remain.
    /// </summary>
    public class AimState : State
    {
        // A press that ended the bounce in this frame (StopTryButton) is not also taken as fire.
        private int enteredFrame;
        public AimState(GameStateMachine gsm) : base(gsm) { }
        public override void Enter() { enteredFrame = Time.frameCount; EnteringAimStateAction?.Invoke(); }
        public override void Tick()
        {
            PlayerInputManager input = Singleton.Instance != null ? Singleton.Instance.playerInputManager : null;
            if (input == null || gsm.launcher == null) return;
            gsm.launcher.AimAt(input.mousePosWorldSpace);
            if (input.fireDown && gsm.allowFiring && gsm.ballsRemaining > 0 && Time.frameCount != enteredFrame)
                gsm.FireBall(input.mousePosWorldSpace);
        }
    }

    /// <summary>
    /// Balls are in play; balls below the floor fall through, the timer runs down in timer mode, and the state ends
    /// when no ball is left.
    /// </summary>
    public class BouncingState : State
    {
        public BouncingState(GameStateMachine gsm) : base(gsm) { }
        public override void Enter()
        {
            gsm.timeLeft = gsm.timerDuration;
            EnteringBounceStateAction?.Invoke();
        }
        public override void Tick()
        {
            foreach (Ball ball in gsm.activeBalls.ToArray())
            {
                if (ball == null) continue;
                if (ball.transform.position.y < gsm.floorY)
                {
                    rbFellThroughFloorEvent?.Invoke(ball.rb, null);
                    ball.KillBall();
                }
                else if (Singleton.Instance != null && Singleton.Instance.boundsManager != null
                         && !Singleton.Instance.boundsManager.IsObjectInPlayBounds(ball.gameObject))
                {
                    ball.KillBall();
                }
            }
            if (gsm.currentState != this) return;

            if (gsm.timerMode == TimerMode.whileBouncing)
            {
                gsm.timeLeft -= Time.deltaTime;
                if (gsm.timeLeft <= 0f)
                {
                    gsm.timeLeft = 0f;
                    gsm.StopTry();
                    return;
                }
            }

            gsm.activeBalls.RemoveAll(b => b == null || !b.gameObject.activeInHierarchy);
            if (gsm.activeBalls.Count == 0) gsm.EndBounce();
        }
        public override void Exit()
        {
            if (gsm.floor != null) gsm.floor.SetActive(false);
            ExitingBounceStateAction?.Invoke();
        }
    }

    /// <summary>
    /// Banks the round score against the goal, then clears the board and starts the next round or ends the try.
    /// </summary>
    public class ScoringState : State
    {
        public ScoringState(GameStateMachine gsm) : base(gsm) { }
        public override void Enter()
        {
            EnteringScoringAction?.Invoke();
            gsm.StartCoroutine(gsm.ScoreRound());
        }
        public override void Exit() { ExitingScoringAction?.Invoke(); }
    }

    void Awake()
    {
        defaultGravity = Physics2D.gravity;
        if (floor != null) floor.SetActive(false);
    }

    void OnEnable()
    {
        Ball.BallDisabledEvent += BallDisabledListener;
        GSM_Enabled_Event?.Invoke(this);
    }

    void OnDisable()
    {
        Ball.BallDisabledEvent -= BallDisabledListener;
        // Leaving the scene mid-try leaves the state machine as well.
        if (currentState != null) ExitGameStateMachine();
    }

    void Start()
    {
        GameStateMachineStartedAction?.Invoke();
        PlaceModifierBoard();
        StartCoroutine(StartRound());
    }

    static BoardPopulateInfo ModifierBoard() => Singleton.Instance != null && Singleton.Instance.gameModifierManager != null
        ? Singleton.Instance.gameModifierManager.boardPopulateInfo : null;

    /// <summary>
    /// A board populate modifier's spawner roots are placed beside the state machine before the first round, so that
    /// their own Start has run when the board is populated.
    /// </summary>
    void PlaceModifierBoard()
    {
        BoardPopulateInfo info = ModifierBoard();
        if (info == null || info.spawnerRootPrefabs == null) return;
        foreach (GameObject root in info.spawnerRootPrefabs)
        {
            if (root != null) modifierSlotSpawners.AddRange(Instantiate(root, transform.parent).GetComponentsInChildren<BonkableSlotSpawner>());
        }
    }

    void Update()
    {
        if (PauseManager.IsPaused()) return;
        currentState?.Tick();
        UpdateUI();
    }

    public void SetState(State state)
    {
        State old = currentState;
        currentState = null;
        old?.Exit();
        currentState = state;
        state?.Enter();
    }

    public static bool IsInBounceState()
    {
        return GameSingleton.Instance != null && GameSingleton.Instance.gameStateMachine != null
               && GameSingleton.Instance.gameStateMachine.currentState is BouncingState;
    }

    // ---------------------------------------------------------------- round

    /// <summary>
    /// Waits a frame, so the board's own Start (slot spawners) has run, then populates the board and aims.
    /// </summary>
    IEnumerator StartRound()
    {
        yield return null;
        currentRoundScore = 0;
        RoundScoreUpdatedEvent?.Invoke(currentRoundScore);
        Physics2D.gravity = defaultGravity;
        PopulateBoard();

        PlayerStats stats = Singleton.Instance != null ? Singleton.Instance.playerStats : null;
        ballsRemaining = stats != null ? stats.maxBalls : 1;
        BoardFinishedPopulatingAction?.Invoke();
        SetState(new AimState(this));
    }

    /// <summary>
    /// Slots from the slot spawner, a cabbage in each, and the round goal for the current map layer.
    /// </summary>
    void PopulateBoard()
    {
        PreBoardPopulateAction?.Invoke();
        SetYesRoundGoal();

        bonkableSlots.Clear();
        foreach (BonkableSlotSpawner spawner in modifierSlotSpawners.Count > 0 ? modifierSlotSpawners : new List<BonkableSlotSpawner> { bonkableSlotSpawner })
        {
            if (spawner == null) continue;
            if (spawner.bonkableSlots.Count == 0) spawner.SpawnBonkableSlots();
            bonkableSlots.AddRange(spawner.bonkableSlots);
        }
        // A board populate modifier's starting-cabbage count, when set, fills only that many empty slots, at random.
        List<BonkableSlot> empty = bonkableSlots.FindAll(IsSlotEmpty);
        BoardPopulateInfo info = ModifierBoard();
        if (info != null && info.overrideStartingCabbages >= 0 && info.overrideStartingCabbages < empty.Count)
        {
            Helpers.Shuffle(empty);
            empty.RemoveRange(info.overrideStartingCabbages, empty.Count - info.overrideStartingCabbages);
        }
        foreach (BonkableSlot slot in empty) SpawnCabbageInSlot(slot);

        PlayerStats stats = Singleton.Instance != null ? Singleton.Instance.playerStats : null;
        roundGoal = stats != null && stats.currentDifficulty != null
            ? stats.currentDifficulty.GetRoundGoal(stats.currentMapLayer)
            : defaultRoundGoal;
        RoundGoalUpdatedEvent?.Invoke(roundGoal);
    }

    bool IsSlotEmpty(BonkableSlot slot)
    {
        if (slot == null) return false;
        UnityEngine.Object held = slot.bonkable as UnityEngine.Object;
        return held == null || !slot.bonkable.GetGameObject().activeInHierarchy;
    }

    Cabbage SpawnCabbageInSlot(BonkableSlot slot)
    {
        PooledObjectData data = cabbagePrefab;
        if (bonkableSlotSpawner != null && bonkableSlotSpawner.cabbageOverridePool.Count > 0)
            data = bonkableSlotSpawner.cabbageOverridePool[UnityEngine.Random.Range(0, bonkableSlotSpawner.cabbageOverridePool.Count)];
        if (data == null) return null;

        GameObject go = data.Spawn(slot.transform.position, Quaternion.identity);
        Cabbage cabbage = go != null ? go.GetComponent<Cabbage>() : null;
        if (cabbage == null) return null;
        if (cabbage.pooledObjectReference == null) cabbage.pooledObjectReference = data;
        slot.bonkable = cabbage;
        AddActiveCabbage(cabbage);
        return cabbage;
    }

    /// <summary>
    /// After delay seconds, a cabbage goes into every empty slot.
    /// </summary>
    public void FillAllSlots(float delay = 0.5f)
    {
        StartCoroutine(FillSlotsRoutine(int.MaxValue, delay, false));
    }

    /// <summary>
    /// Fills up to count empty slots, picked at random, one every delay seconds.
    /// </summary>
    public void FillRandomSlots(int count, float delay)
    {
        StartCoroutine(FillSlotsRoutine(count, delay, true));
    }

    IEnumerator FillSlotsRoutine(int count, float delay, bool onePerDelay)
    {
        List<BonkableSlot> empty = bonkableSlots.FindAll(IsSlotEmpty);
        Helpers.Shuffle(empty);
        yield return new WaitForSeconds(delay);
        for (int i = 0; i < empty.Count && i < count; i++)
        {
            if (IsSlotEmpty(empty[i])) SpawnCabbageInSlot(empty[i]);
            if (onePerDelay && i + 1 < empty.Count && i + 1 < count) yield return new WaitForSeconds(delay);
        }
    }

    /// <summary>
    /// Takes every cabbage and ball off the board and empties the slots.
    /// </summary>
    void ClearBoard()
    {
        ClearBoardAction?.Invoke();
        foreach (Cabbage cabbage in activeCabbages.ToArray())
        {
            if (cabbage != null) cabbage.gameObject.SetActive(false);
        }
        activeCabbages.Clear();
        foreach (Ball ball in activeBalls.ToArray())
        {
            if (ball != null) ball.KillBall();
        }
        activeBalls.Clear();
        foreach (BonkableSlot slot in bonkableSlots)
        {
            if (slot != null) slot.bonkable = null;
        }
    }

    // ---------------------------------------------------------------- firing and bouncing

    public void FireBall(Vector2 target)
    {
        Ball ball = launcher.Fire(target);
        if (ball == null) return;
        ballsRemaining--;
        activeBalls.Add(ball);
        BallFiredEarlyEvent?.Invoke(ball);
        SetState(new BouncingState(this));
        BallFiredEvent?.Invoke(ball);
    }

    public void AllowFiring(bool allow)
    {
        allowFiring = allow;
    }

    public void AddExtraBall(int amount = 1)
    {
        ballsRemaining += amount;
    }

    /// <summary>
    /// Ends the current try early: every ball in play is killed and the bounce ends.
    /// </summary>
    public void StopTry()
    {
        if (!(currentState is BouncingState)) return;
        ExitingBounceStateEarlyAction?.Invoke();
        foreach (Ball ball in activeBalls.ToArray())
        {
            if (ball != null) ball.KillBall();
        }
        activeBalls.Clear();
        EndBounce();
    }

    /// <summary>
    /// The next ball is aimed while balls and cabbages remain; otherwise the round is scored.
    /// </summary>
    void EndBounce()
    {
        UpdateActiveCabbages();
        if (ballsRemaining > 0 && activeCabbages.Count > 0)
            SetState(new AimState(this));
        else
            SetState(new ScoringState(this));
    }

    void BallDisabledListener(Ball ball)
    {
        activeBalls.Remove(ball);
    }

    public Ball GetRandomActiveBall()
    {
        activeBalls.RemoveAll(b => b == null || !b.gameObject.activeInHierarchy);
        return activeBalls.Count > 0 ? activeBalls[UnityEngine.Random.Range(0, activeBalls.Count)] : null;
    }

    // ---------------------------------------------------------------- scoring

    public void BankPoints(double points)
    {
        if (!allowPointScoring) return;
        currentRoundScore += points;
        RoundScoreUpdatedEvent?.Invoke(currentRoundScore);
    }

    public void MultiplyRoundScore(double mult)
    {
        currentRoundScore *= mult;
        RoundScoreUpdatedEvent?.Invoke(currentRoundScore);
    }

    public void SetNoRoundGoal()
    {
        hasRoundGoal = false;
    }

    public void SetYesRoundGoal()
    {
        hasRoundGoal = true;
    }

    bool RoundGoalMet() => !hasRoundGoal || currentRoundScore >= roundGoal;

    IEnumerator ScoreRound()
    {
        yield return new WaitForSeconds(scoringDelay);

        if (!RoundGoalMet())
        {
            // Listeners may still raise the score (one after the other) before it is final.
            List<IEnumerator> tasks = new List<IEnumerator>();
            RoundGoalNotMetPreTaskEvent?.Invoke(ref tasks);
            foreach (IEnumerator task in tasks)
            {
                yield return StartCoroutine(task);
            }
        }

        FinalRoundScoreDeterminedEvent?.Invoke(currentRoundScore);
        if (RoundGoalMet())
        {
            if (hasRoundGoal) RoundGoalOverHitEvent?.Invoke(roundGoal > 0 ? currentRoundScore / roundGoal : currentRoundScore);
        }
        else
        {
            EnteringScoringActionMissedRoundGoal?.Invoke();
            PlayerStats stats = Singleton.Instance != null ? Singleton.Instance.playerStats : null;
            if (healthMode)
            {
                health -= roundGoal - currentRoundScore;
                tryOver = health <= 0;
            }
            else if (stats != null)
            {
                stats.RemoveLife();
                tryOver = stats.lives <= 0;
            }
        }

        yield return new WaitForSeconds(nextRoundDelay);
        SetState(null);
        ClearBoard();
        RunManager runManager = Singleton.Instance != null ? Singleton.Instance.runManager : null;
        if (tryOver)
        {
            ExitGameStateMachine();
            // The try is over: a run in progress ends as failed.
            if (runManager != null) runManager.FinishRun(false);
            yield break;
        }
        // A map point's round is over: back to the map (a boss fight goes on until its last phase is beaten).
        if (runManager != null && runManager.currentMapPoint != null)
        {
            BossFightManager boss = Singleton.Instance.bossFightManager;
            if (boss == null || !boss.isBossFight)
            {
                ExitGameStateMachine();
                runManager.ExitMapPoint();
                yield break;
            }
        }
        else if (Singleton.Instance != null && Singleton.Instance.playerStats != null) Singleton.Instance.playerStats.currentMapLayer++;
        StartCoroutine(StartRound());
    }

    void ExitGameStateMachine()
    {
        SetState(null);
        // The round's gravity (a gravity modifier's) is given back as the board is left.
        Physics2D.gravity = defaultGravity;
        ExitingGameStateMachineAction?.Invoke();
    }

    // ---------------------------------------------------------------- cabbages

    public void AddActiveCabbage(Cabbage cabbage)
    {
        if (cabbage != null && !activeCabbages.Contains(cabbage)) activeCabbages.Add(cabbage);
    }

    /// <summary>
    /// The cabbage also leaves its slot, which then counts as empty (its pooled copy may come back elsewhere).
    /// </summary>
    public void RemoveActiveCabbage(Cabbage cabbage)
    {
        activeCabbages.Remove(cabbage);
        foreach (BonkableSlot slot in bonkableSlots)
        {
            if (slot != null && ReferenceEquals(slot.bonkable, cabbage)) slot.bonkable = null;
        }
    }

    /// <summary>
    /// Drops cabbages that were destroyed or left play.
    /// </summary>
    public void UpdateActiveCabbages()
    {
        activeCabbages.RemoveAll(c => c == null || !c.gameObject.activeInHierarchy);
    }

    public int GetNumberActiveCabbages()
    {
        UpdateActiveCabbages();
        return activeCabbages.Count;
    }

    public Cabbage GetRandomActiveCabbage()
    {
        UpdateActiveCabbages();
        return activeCabbages.Count > 0 ? activeCabbages[UnityEngine.Random.Range(0, activeCabbages.Count)] : null;
    }

    public void MakeAllCabbagesBonkable()
    {
        foreach (Cabbage cabbage in activeCabbages)
        {
            if (cabbage != null) cabbage.unbonkable = false;
        }
    }

    // ---------------------------------------------------------------- rules

    /// <summary>
    /// whileBouncing: each bounce lasts at most duration seconds, then the balls are destroyed.
    /// </summary>
    public void SetTimerMode(TimerMode mode, float duration)
    {
        timerMode = mode;
        timerDuration = duration;
        timeLeft = duration;
    }

    public void AllowItemTriggers(bool allow, bool resetGravity, bool turnOffTimer, TimerMode mode, float duration)
    {
        allowItemTriggers = allow;
        if (resetGravity) SetGravity(defaultGravity);
        if (turnOffTimer) SetTimerMode(mode, duration);
    }

    /// <summary>
    /// In health mode a missed goal costs its shortfall from health instead of a life.
    /// </summary>
    public void SetHealthMode(double startingHealth)
    {
        healthMode = true;
        health = startingHealth;
    }

    public void DisableHealthMode()
    {
        healthMode = false;
    }

    public void SetGravity(Vector2 gravity)
    {
        Physics2D.gravity = gravity;
    }

    /// <summary>
    /// Balls bounce off the floor instead of falling through, until the bounce ends.
    /// </summary>
    public void TurnOnFloor()
    {
        if (floor != null) floor.SetActive(true);
    }

    public GameObject GetLeftWall() => leftWall;

    public GameObject GetRightWall() => rightWall;

    void UpdateUI()
    {
        if (roundScoreText != null) roundScoreText.text = Helpers.FormatWithSuffix(currentRoundScore);
        if (roundGoalText != null) roundGoalText.text = hasRoundGoal ? Helpers.FormatWithSuffix(roundGoal) : "";
        if (ballsRemainingText != null) ballsRemainingText.text = ballsRemaining.ToString();
        if (timerText != null) timerText.text = timerMode == TimerMode.whileBouncing ? $"{timeLeft:0.0}" : "";
    }
}
