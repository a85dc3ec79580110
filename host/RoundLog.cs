/*
 * Prints a timed log line for each round event the game reports, reading the live game state
 * through GameSingleton.Instance when each event arrives. The constructor subscribes to static
 * events and Close unsubscribes them, so each instance needs one Close. Bonks and their points are
 * counted between final scores, then reset.
 */
using System;
using UnityEngine;

/// <summary>
/// Prints what the game's events report during each round: states, balls fired, each bonk and the final score against
/// the goal.
/// </summary>
public sealed class RoundLog
{
    /// <summary>
    /// Looked up on every use rather than stored, so the handlers see whichever game scene is
    /// loaded when the event fires.
    /// </summary>
    static GameStateMachine gsm => GameSingleton.Instance.gameStateMachine;
    int bonks;
    double bonkPoints;

    /// <summary>
    /// The events are static, so they keep this instance alive and printing until Close removes the
    /// same handlers.
    /// </summary>
    public RoundLog()
    {
        GameStateMachine.BoardFinishedPopulatingAction += OnBoardPopulated;
        GameStateMachine.EnteringAimStateAction += OnAim;
        GameStateMachine.BallFiredEvent += OnBallFired;
        GameStateMachine.ExitingBounceStateAction += OnBounceEnded;
        Cabbage.CabbageBonkedEvent += OnBonk;
        GameStateMachine.FinalRoundScoreDeterminedEvent += OnFinalScore;
        GameStateMachine.RoundGoalOverHitEvent += OnGoalMet;
        GameStateMachine.EnteringScoringActionMissedRoundGoal += OnGoalMissed;
    }

    public void Close()
    {
        GameStateMachine.BoardFinishedPopulatingAction -= OnBoardPopulated;
        GameStateMachine.EnteringAimStateAction -= OnAim;
        GameStateMachine.BallFiredEvent -= OnBallFired;
        GameStateMachine.ExitingBounceStateAction -= OnBounceEnded;
        Cabbage.CabbageBonkedEvent -= OnBonk;
        GameStateMachine.FinalRoundScoreDeterminedEvent -= OnFinalScore;
        GameStateMachine.RoundGoalOverHitEvent -= OnGoalMet;
        GameStateMachine.EnteringScoringActionMissedRoundGoal -= OnGoalMissed;
    }

    static string T => $"[{Time.time,6:0.00}s]";

    void OnBoardPopulated() =>
        Console.WriteLine($"{T} board populated: {gsm.bonkableSlots.Count} slots, {gsm.activeCabbages.Count} cabbages, round goal {gsm.roundGoal}, {Singleton.Instance.playerStats.maxBalls} balls");

    void OnAim() => Console.WriteLine($"{T} aim: {gsm.ballsRemaining} balls left, round score {gsm.currentRoundScore}");

    void OnBallFired(Ball ball) =>
        Console.WriteLine($"{T} ball fired from ({ball.transform.position.x:0.00}, {ball.transform.position.y:0.00}) at velocity ({ball.rb.linearVelocity.x:0.00}, {ball.rb.linearVelocity.y:0.00})");

    void OnBounceEnded() => Console.WriteLine($"{T} bounce over: round score {gsm.currentRoundScore}");

    void OnBonk(BonkParams bp)
    {
        bonks++;
        // This log's own tally, clamped at zero: power 2 with multiplier 1.5 adds 3, while a
        // negative product adds 0.
        double points = Math.Max(0, bp.bonkerPower * bp.bonkedCabbage.bonkMultiplier);
        bonkPoints += points;
        Vector3 p = bp.bonkedCabbage.transform.position;
        Console.WriteLine($"{T}   bonk #{bonks}: cabbage at ({p.x:0.00}, {p.y:0.00}) by {(bp.ball != null ? "ball" : "bonker")}, +{points} (cabbage now {bp.bonkedCabbage.points}), round score {gsm.currentRoundScore}");
    }

    void OnFinalScore(double score)
    {
        Console.WriteLine($"{T} round scored: {bonks} bonks worth {bonkPoints}, round score {score} against goal {gsm.roundGoal}");
        // Reset after printing so the next round counts from zero.
        bonks = 0;
        bonkPoints = 0;
    }

    void OnGoalMet(double overMult) => Console.WriteLine($"{T} goal met: x{overMult:0.00} of the goal");

    /// <summary>
    /// Shortfall is goal minus score: goal 25 and score 18 print 7.
    /// </summary>
    void OnGoalMissed() => Console.WriteLine($"{T} goal missed by {gsm.roundGoal - gsm.currentRoundScore}");
}
