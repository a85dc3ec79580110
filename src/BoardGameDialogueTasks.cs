/*
 * Dialogue tasks that drive the board game manager: one activates it and builds a board from the
 * given squares and length, one moves the token a number of steps, and one spawns buckets labelled
 * with move amounts. Each task's coroutine finishes only after the manager's coroutine does.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class GenerateBoardGameDialogueTask : DialogueTask
{
    public List<BoardGameManager.SquareInfo> availableSquares;
    public int boardLength = 12;

    public override IEnumerator RunTask(DialogueContext dc)
    {
        GameSingleton.Instance.boardGameManager.boardGameActive = true;
        GameSingleton.Instance.boardGameManager.gameObject.SetActive(true);

        GameSingleton.Instance.boardGameManager.boardGameActive = true;
        Task t = new Task(GameSingleton.Instance.boardGameManager.GenerateBoard(availableSquares, boardLength), true);

        // Polling Running each frame keeps the dialogue waiting until board generation finishes.
        while (t.Running)
        {
            yield return null;
        }
    }
}

public class MoveBoardTokenDialogueTask : DialogueTask
{
    public int steps;

    public override IEnumerator RunTask(DialogueContext dc)
    {
        yield return GameSingleton.Instance.boardGameManager.MoveToken(steps, dc);
    }
}

public class DialogueTask_PopulateBoardGameBuckets : DialogueTask
{
    public List<int> moveAmounts = new List<int> { 1, 2, 3, 4, 5, 6 };

    public override IEnumerator RunTask(DialogueContext dc)
    {
        Task t = new Task(GameSingleton.Instance.boardGameManager.SpawnBuckets(moveAmounts), true);

        while (t.Running)
        {
            yield return null;
        }
    }
}
