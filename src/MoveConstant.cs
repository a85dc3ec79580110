/*
 * Moves a spawned object in world space at a constant velocity drawn at random from per-axis
 * ranges, and draws it again on enable and on each spawn. It listens to pause and bounce-state
 * events and, depending on its two options, can halt while paused or outside the Bounce state.
 */
using UnityEngine;

public class MoveConstant : MonoBehaviour, ISpawnBehavior
{
    [Header("Speed Ranges (units per second)")]
    public Vector2 xSpeedRange = new Vector2(-1f, 1f);
    public Vector2 ySpeedRange = new Vector2(-1f, 1f);

    [Header("Behavior Options")]
    [Tooltip("If false, movement will pause whenever the game is outside of the Bounce state.")]
    public bool moveWhileOutOfBounceState = true;

    [Tooltip("If false, movement will pause while the game is paused.")]
    public bool moveWhilePaused = true;

    private Vector2 velocity;
    private bool movementEnabled = true;

    /// <summary>
    /// Draws a new velocity each time the object is enabled. The handlers are subscribed here so
    /// that OnDisable removes the same ones.
    /// </summary>
    void OnEnable()
    {
        SetSpeed();
        PauseManager.GamePausedEvent += OnGamePaused;
        PauseManager.GameUnPausedEvent += OnGameResumed;
        GameStateMachine.EnteringBounceStateAction += OnBounceStateEntered;
        GameStateMachine.ExitingBounceStateAction += OnBounceStateExited;
    }

    void OnDisable()
    {
        PauseManager.GamePausedEvent -= OnGamePaused;
        PauseManager.GameUnPausedEvent -= OnGameResumed;
        GameStateMachine.EnteringBounceStateAction -= OnBounceStateEntered;
        GameStateMachine.ExitingBounceStateAction -= OnBounceStateExited;
    }

    void Update()
    {
        if (!movementEnabled) return;

        transform.Translate(velocity * Time.deltaTime, Space.World);
    }

    /// <summary>
    /// Recomputes from the current state each time instead of toggling, so any order of pause and
    /// state events gives the same result. Movement stops if either option's condition applies.
    /// </summary>
    private void UpdateMovementEnabled()
    {
        bool inBounceState = GameStateMachine.IsInBounceState();
        bool paused = PauseManager.IsPaused();
        
        movementEnabled = true;

        if (!moveWhileOutOfBounceState && !inBounceState)
            movementEnabled = false;

        if (!moveWhilePaused && paused)
            movementEnabled = false;
    }

    private void OnBounceStateEntered() => UpdateMovementEnabled();
    private void OnBounceStateExited() => UpdateMovementEnabled();
    private void OnGamePaused() => UpdateMovementEnabled();
    private void OnGameResumed() => UpdateMovementEnabled();

    public void OnSpawn()
    {
        SetSpeed();
    }

    public void SetSpeed()
    {
        // Random.Range with floats includes both ends, so the default ranges give each axis a
        // speed from -1 to 1.
        float randomX = Random.Range(xSpeedRange.x, xSpeedRange.y);
        float randomY = Random.Range(ySpeedRange.x, ySpeedRange.y);
        velocity = new Vector2(randomX, randomY);

        // Runs right after the draw, so a freshly spawned or enabled object follows the current
        // pause and game state before its first Update.
        UpdateMovementEnabled();
    }
}
