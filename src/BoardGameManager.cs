using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The board game a dialogue sets up on the game board: a track of squares drawn from weighted square kinds with a
/// token on the first one, and buckets, each with a move amount, that a ball falls into. A ball in a bucket moves the
/// token that many squares (stopping at the last), and the square it lands on runs its tasks as a dialogue.
/// </summary>
public class BoardGameManager : MonoBehaviour
{
    [Serializable]
    public class SquareInfo
    {
        public BoardGameSquareSO square;
        [Tooltip("Relative chance of this square kind on each square of the board.")]
        public float weight = 1f;
    }

    public bool boardGameActive;

    [Header("Board")]
    public SpriteRenderer squarePrefab;
    public Transform boardOrigin;
    public Vector3 squareSpacing = new Vector3(1f, 0f, 0f);
    public Transform token;
    public float secondsPerStep = 0.25f;

    [Header("Buckets")]
    public BoardGameBucket bucketPrefab;
    public Transform bucketOrigin;
    public Vector3 bucketSpacing = new Vector3(1.5f, 0f, 0f);

    [Tooltip("Delay between squares or buckets appearing.")]
    public float spawnInterval = 0.05f;

    public readonly List<BoardGameSquareSO> board = new List<BoardGameSquareSO>();
    public int tokenIndex;
    public bool tokenMoving;

    private readonly List<GameObject> squareObjects = new List<GameObject>();
    private readonly List<BoardGameBucket> buckets = new List<BoardGameBucket>();

    Vector3 Origin(Transform t) => t != null ? t.position : transform.position;

    public Vector3 GetSquarePosition(int index) => Origin(boardOrigin) + squareSpacing * index;

    /// <summary>
    /// Replaces the board with boardLength squares, each a weighted random pick from availableSquares, shown one
    /// after another; the token goes to the first square.
    /// </summary>
    public IEnumerator GenerateBoard(List<SquareInfo> availableSquares, int boardLength)
    {
        foreach (GameObject go in squareObjects)
            if (go != null) Destroy(go);
        squareObjects.Clear();
        board.Clear();
        tokenIndex = 0;
        if (availableSquares == null || availableSquares.Count == 0) yield break;

        for (int i = 0; i < boardLength; i++)
        {
            BoardGameSquareSO square = PickSquare(availableSquares);
            board.Add(square);
            if (squarePrefab != null)
            {
                SpriteRenderer sr = Instantiate(squarePrefab, GetSquarePosition(i), Quaternion.identity, transform);
                if (square != null)
                {
                    sr.sprite = square.icon;
                    sr.color = square.frameColor;
                }
                squareObjects.Add(sr.gameObject);
            }
            if (spawnInterval > 0f) yield return new WaitForSeconds(spawnInterval);
        }
        if (token != null) token.position = GetSquarePosition(0);
    }

    static BoardGameSquareSO PickSquare(List<SquareInfo> options)
    {
        int index = Helpers.PickWeightedIndex(options, s => s.weight);
        return options[index >= 0 ? index : UnityEngine.Random.Range(0, options.Count)].square;
    }

    /// <summary>
    /// Replaces the buckets with one per move amount, in order, shown one after another.
    /// </summary>
    public IEnumerator SpawnBuckets(List<int> moveAmounts)
    {
        foreach (BoardGameBucket b in buckets)
            if (b != null) Destroy(b.gameObject);
        buckets.Clear();
        if (bucketPrefab == null || moveAmounts == null) yield break;

        for (int i = 0; i < moveAmounts.Count; i++)
        {
            BoardGameBucket bucket = Instantiate(bucketPrefab, Origin(bucketOrigin) + bucketSpacing * i, Quaternion.identity, transform);
            bucket.SetMoveNumber(moveAmounts[i]);
            buckets.Add(bucket);
            if (spawnInterval > 0f) yield return new WaitForSeconds(spawnInterval);
        }
    }

    /// <summary>
    /// A ball fell into the bucket: the token moves by its amount, unless the game is off, has no board, or the
    /// token is still moving.
    /// </summary>
    public void OnBucketHit(BoardGameBucket bucket)
    {
        if (!boardGameActive || tokenMoving || board.Count == 0 || bucket == null) return;
        StartCoroutine(MoveToken(bucket.moveAmount));
    }

    /// <summary>
    /// Moves the token steps squares (stopping at either end of the board), then runs the landed square's tasks:
    /// within the dialogue of dc when a dialogue task moves it, otherwise as a dialogue of their own.
    /// </summary>
    public IEnumerator MoveToken(int steps, DialogueContext dc = null)
    {
        if (board.Count == 0) yield break;
        tokenMoving = true;
        int target = Mathf.Clamp(tokenIndex + steps, 0, board.Count - 1);
        int dir = target >= tokenIndex ? 1 : -1;
        while (tokenIndex != target)
        {
            tokenIndex += dir;
            if (token != null) token.position = GetSquarePosition(tokenIndex);
            yield return new WaitForSeconds(secondsPerStep);
        }

        BoardGameSquareSO landed = board[tokenIndex];
        DialogueManager dm = Singleton.Instance != null ? Singleton.Instance.dialogueManager : null;
        if (landed != null && landed.onLandedTasks != null && landed.onLandedTasks.Count > 0)
        {
            var tasks = new DialogueSequenceTask { dialogueTasks = landed.onLandedTasks };
            if (dc != null)
                yield return tasks.RunTask(dc);
            else if (dm != null)
            {
                dm.PlayDialogueTask(tasks, true);
                while (dm.IsPlayingDialogue()) yield return null;
            }
        }
        tokenMoving = false;
    }
}
