using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Runs a boss fight: the boss's pre-fight tasks, then its phases one after another (each phase is beaten by
/// meeting a round goal while the fight is on), then the post-beat tasks. Raises BossStartedEvent when a fight
/// starts, bossPhaseStartedEvent as each phase starts and BossBeatenEvent when the last phase is beaten.
/// bossStrikeAnimator plays the strike shown when a phase is beaten (BossStrikeTask). A map point that names a
/// boss makes the next game state machine start a fight against it; leaving the map point ends the fight.
/// </summary>
public class BossFightManager : MonoBehaviour
{
    public static Action<Boss> BossStartedEvent;
    public static Action<Boss> BossBeatenEvent;
    public static Action<BossPhaseParams> bossPhaseStartedEvent;

    public Boss boss;
    public bool isBossFight;
    public int currentPhaseIndex = -1;
    public Animator bossStrikeAnimator;

    public class BossPhaseParams
    {
    }

    private bool startingPhase;
    private Boss pendingBoss;

    private void OnEnable()
    {
        GameStateMachine.RoundGoalOverHitEvent += OnRoundGoalHit;
        GameStateMachine.GameStateMachineStartedAction += OnGameStateMachineStarted;
        RunManager.MapPointEnteredEvent += OnMapPointEntered;
        RunManager.MapPointExitedEvent += OnMapPointExited;
    }

    private void OnDisable()
    {
        GameStateMachine.RoundGoalOverHitEvent -= OnRoundGoalHit;
        GameStateMachine.GameStateMachineStartedAction -= OnGameStateMachineStarted;
        RunManager.MapPointEnteredEvent -= OnMapPointEntered;
        RunManager.MapPointExitedEvent -= OnMapPointExited;
    }

    void OnMapPointEntered(MapPoint mapPoint)
    {
        pendingBoss = mapPoint != null ? mapPoint.boss : null;
    }

    void OnMapPointExited(MapPoint mapPoint)
    {
        pendingBoss = null;
        EndBossFight();
    }

    void OnGameStateMachineStarted()
    {
        if (pendingBoss == null || isBossFight) return;
        Boss b = pendingBoss;
        pendingBoss = null;
        StartBossFight(b);
    }

    /// <summary>
    /// Starts the fight against b: the pre-fight tasks play (pausing the game), then the first phase starts.
    /// </summary>
    public void StartBossFight(Boss b)
    {
        if (b == null) return;
        boss = b;
        isBossFight = true;
        currentPhaseIndex = -1;
        PlayMusic(b.bossMusic);
        BossStartedEvent?.Invoke(b);
        new Task(StartFightRoutine(b), true);
    }

    IEnumerator StartFightRoutine(Boss b)
    {
        startingPhase = true;
        yield return RunTasks(b.preFightTasks);
        startingPhase = false;
        if (boss == b && isBossFight)
            StartPhase(0);
    }

    /// <summary>
    /// Starts phase index of the current boss; past the last phase the boss is beaten.
    /// </summary>
    public void StartPhase(int index)
    {
        if (!isBossFight || boss == null) return;
        if (boss.phases == null || index >= boss.phases.Count)
        {
            BeatBoss();
            return;
        }
        currentPhaseIndex = index;
        BossPhase phase = boss.phases[index];
        bossPhaseStartedEvent?.Invoke(new BossPhaseParams());
        if (phase != null)
            new Task(PhaseTasksRoutine(phase), true);
    }

    IEnumerator PhaseTasksRoutine(BossPhase phase)
    {
        startingPhase = true;
        yield return RunTasks(phase.phaseStartTasks);
        startingPhase = false;
    }

    /// <summary>
    /// A round goal met during the fight beats the current phase and starts the next one.
    /// </summary>
    void OnRoundGoalHit(double ratio)
    {
        if (!isBossFight || startingPhase || currentPhaseIndex < 0) return;
        StartPhase(currentPhaseIndex + 1);
    }

    /// <summary>
    /// Ends the fight as won: raises BossBeatenEvent, removes the boss's slots and plays the post-beat tasks.
    /// </summary>
    public void BeatBoss()
    {
        if (!isBossFight) return;
        isBossFight = false;
        Boss beaten = boss;
        if (beaten != null)
            PlayMusic(beaten.bossAfterMusic);
        BossBeatenEvent?.Invoke(beaten);
        if (Singleton.Instance != null && Singleton.Instance.itemManager != null)
            Singleton.Instance.itemManager.ClearBossSlots();
        if (beaten != null)
            new Task(RunTasks(beaten.postBeatTasks), true);
    }

    /// <summary>
    /// Ends the fight without a win (the run ended or the player left).
    /// </summary>
    public void EndBossFight()
    {
        isBossFight = false;
        currentPhaseIndex = -1;
    }

    void PlayMusic(FMODUnity.EventReference music)
    {
        if (music.IsNull || Singleton.Instance == null || Singleton.Instance.musicManager == null) return;
        Singleton.Instance.musicManager.ChangeMusic(music, true, false);
    }

    IEnumerator RunTasks(List<DialogueTask> tasks)
    {
        if (tasks == null || tasks.Count == 0) yield break;
        DialogueManager dm = Singleton.Instance != null ? Singleton.Instance.dialogueManager : null;
        if (dm == null) yield break;
        // Waits for any dialogue already playing, then for this one.
        while (dm.IsPlayingDialogue())
            yield return null;
        dm.PlayDialogueTask(new DialogueSequenceTask { dialogueTasks = tasks }, true);
        while (dm.IsPlayingDialogue())
            yield return null;
    }
}
