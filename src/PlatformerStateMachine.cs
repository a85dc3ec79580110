using System;
using UnityEngine;
using FMODUnity;
using UnityEngine.SceneManagement;

/// <summary>
/// Master state machine for the Emberdrift platformer runner.
/// Coordinates the start menu, countdown, world scrolling, checkpoints, death and level end.
///
/// States:
/// - GameMenuState: start panel shown before a run begins.
/// - StartCountdownState: 3-2-1 countdown before the run, then the start sequence.
/// - RunningState: character runs and the world scrolls.
/// - ResettingToCheckpointState: countdown after respawning at a checkpoint.
/// - PlayerDeadState: waits for the death animation, then shows the game over panel.
/// - GameCompleteState: plays win music and shows the complete panel after a delay.
/// - StoppedState: character disabled.
/// </summary>
public class PlatformerStateMachine : MonoBehaviour
{
    [Header("Testing")]
    [Tooltip("If true, skip start point + countdown and begin running immediately from the character's placed position. Ignored when build mode is Release.")]
    [SerializeField] private bool testMode;

    [Header("Music")]
    public EventReference emberdriftMusic;
    [Tooltip("Music to play when the game is successfully completed.")]
    public EventReference emberdriftWinMusic;
    public EventReference emberdriftStartPanelMusic;
    public Biome emberdriftBiome;

    [Tooltip("Optional starting checkpoint. If null, we use the character's initial position.")]
    public Transform initialCheckpoint;
    private Transform _currentCheckpoint;

    [Header("Start Menu")]
    [Tooltip("Start panel shown before the first run begins.")]
    [SerializeField] public EmberdriftStartPanel startPanel;

    [Tooltip("Metacurrency cost required to start a run.")]
    [SerializeField] public MetacurrencyCost playCost;
    [SerializeReference] public SmartDescription playCostDesc;

    [Tooltip("SFX played when the player tries to play but cannot afford the cost.")]
    [SerializeField] public SFXInfo cannotAffordPlaySFX;

    [Header("Start Sequence")]
    [Tooltip("Start point object that knows how to spawn the character and play the break-out effects.")]
    [SerializeField] public EmberdriftStartPoint startPoint;

    [Header("Fail Conditions")]
    [Tooltip("If the character's Y position falls below this, they take damage and respawn at the last checkpoint.")]
    [SerializeField] public float yKillPlane = -10f;

    [Header("Game Over")]
    [Tooltip("Game over UI panel that appears when the player dies.")]
    [SerializeField] public EmberdriftGameOverPanel gameOverPanel;

    private bool _deathStopComplete;

    [Header("Game Complete")]
    [Tooltip("Game complete UI panel that appears when the player reaches the end.")]
    [SerializeField] public EmberdriftCompletePanel gameCompletePanel;

    [Tooltip("Saved int variable that is incremented every time the player completes Emberdrift.")]
    [SerializeField] public SavedIntVariable gameCompleteCountVariable;

    [Tooltip("Delay (in seconds) between entering GameCompleteState and showing the complete panel.")]
    [SerializeField] public float gameCompletePanelDelay = 1.5f;

    public static Action EmberdriftRunExited;
    public static Action CheckpointRespawned;

    [Header("Countdown SFX")]
    [Tooltip("SFX played when the countdown shows 3.")]
    [SerializeField] public SFXInfo countdown3SFX;

    [Tooltip("SFX played when the countdown shows 2.")]
    [SerializeField] public SFXInfo countdown2SFX;

    [Tooltip("SFX played when the countdown shows 1.")]
    [SerializeField] public SFXInfo countdown1SFX;

    [Tooltip("SFX played when the countdown reaches GO.")]
    [SerializeField] public SFXInfo countdownGoSFX;

    [HideInInspector] public int coinsCollectedThisRun;

    [Header("State")]
    public State currentState;

    [Header("Scrolling")]
    [Tooltip("How fast the world scrolls left while running.")]
    [SerializeField] public float scrollSpeed = 5f;

    [Header("Scene References")]
    [Tooltip("Root of the level to scroll (e.g. parent of all platforms). Optional.")]
    [SerializeField] public Transform scrollingRoot;

    [Tooltip("Character in this minigame.")]
    [SerializeField] public EmberdriftCharacterController character;
    
    public EmberdriftCameraController emberdriftCameraController;

    // Base state class
    public abstract class State
    {
        protected PlatformerStateMachine machine;


        protected State(PlatformerStateMachine machine)
        {
            this.machine = machine;
        }

        public abstract void EnterState();
        public abstract void UpdateState();
        public abstract void RunState();
        public virtual void ExitState() { }
    }

    // ----------------------------------------------------------------
    // States
    // ----------------------------------------------------------------

    public class GameMenuState : State
    {
        public GameMenuState(PlatformerStateMachine m) : base(m) { }

        public override void EnterState()
        {
            if (Singleton.Instance != null && Singleton.Instance.musicManager != null)
            {
                Singleton.Instance.musicManager.ChangeMusic(machine.emberdriftStartPanelMusic, true, false);
            }

            // Make sure character is stopped and hidden while at menu
            if (machine.character != null)
            {
                // The character is stopped, hidden and deactivated while at the menu. RunningState
                // reactivates it.
                machine.character.EnterStoppedState();
                machine.character.HideCharacter();
                machine.character.SetActive(false);
            }

            // Show our start panel
            if (machine.startPanel != null)
            {
                machine.startPanel.gameObject.SetActive(true);
                // A cost of zero or a missing cost shows empty text instead of a price. This
                // matches the free-start rule in OnPlayGameClicked.
                if (machine.playCost != null && machine.playCost.amount > 0)
                {
                    machine.playCostDesc.stringIn = machine.playCost.GetIconAndCostString();
                    machine.startPanel.SetCostText(machine.playCostDesc.GetDescription());
                }
                else
                {
                    machine.startPanel.SetCostText(string.Empty);
                }
            }

            // Hide run-specific UI
            if (machine.gameOverPanel != null)
            {
                machine.gameOverPanel.gameObject.SetActive(false);
            }
            if (machine.gameCompletePanel != null)
            {
                machine.gameCompletePanel.gameObject.SetActive(false);
            }
        }

        public override void ExitState()
        {
            if (machine.startPanel != null)
            {
                machine.startPanel.gameObject.SetActive(false);
            }
        }

        public override void UpdateState() { }
        public override void RunState() { }
    }

    public class StartCountdownState : State
    {
        private float countdown;
        private int lastShownNumber;
        private bool goPlayed;

        public StartCountdownState(PlatformerStateMachine m) : base(m) { }

        public override void EnterState()
        {
            countdown = 3f; // 3 second countdown
            // lastShownNumber starts at 0 so that the first ShowNumber(3) is not treated as a
            // repeat.
            lastShownNumber = 0;
            goPlayed = false;
            Singleton.Instance.musicManager.StopMusic(false);
            // Position character at custom spawn point if set, otherwise their current spot
            if (machine.character != null)
            {
                Vector3 spawnPos = machine.character.transform.position;
                if (machine.startPoint != null)
                {
                    spawnPos = machine.startPoint.GetSpawnPosition();
                }

                // The spawn point falls back to the character's current position when no start
                // point is set.
                machine.character.TeleportTo(spawnPos, true);
                machine.character.EnterStoppedState();
                machine.character.HideCharacter();
            }

            // Kick off the 3‑2‑1 display
            ShowNumber(3);
        }

        public override void ExitState() { }

        public override void UpdateState()
        {
            // The countdown counts down from 3 using unscaled pause logic. Update returns early
            // while paused, so a paused countdown freezes rather than skipping numbers.
            countdown -= Time.deltaTime;
            if (countdown < 0f)
            {
                countdown = 0f;
            }

            // Decide which number should be visible this frame (only triggers on change)
            if (countdown <= 3f && countdown > 2f)
            {
                ShowNumber(3);
            }
            else if (countdown <= 2f && countdown > 1f)
            {
                ShowNumber(2);
            }
            else if (countdown <= 1f && countdown > 0f)
            {
                ShowNumber(1);
            }

            if (countdown <= 0f)
            {
                // One final GO frame, then we actually start
                if (!goPlayed)
                {
                    // GO and the run start happen on the same frame, so goPlayed never guards a
                    // second frame. ChangeState replaces this state before UpdateState can run on
                    // it again.
                    ShowGo();
                    goPlayed = true;
                }

                // Actually start the run
                // Trigger start-point effects + repositioning first
                TriggerStartSequence();

                // The start sequence runs before the state change so the character is visible and
                // the start point effects have begun before RunningState calls BeginRunning.
                machine.ChangeState(new RunningState(machine));
            }
        }

        public override void RunState() { }

        private void ShowNumber(int num)
        {
            // Only trigger once per distinct number
            if (num == lastShownNumber)
            {
                return;
            }

            lastShownNumber = num;

            // Play a notification / display for the current number.
            if (Singleton.Instance != null && Singleton.Instance.uiManager != null)
            {
                Singleton.Instance.uiManager.ShowNotification(num.ToString(), 0.5f, 0.5f);
            }

            // Trigger any SFX for this number
            SFXInfo sfx = null;
            switch (num)
            {
                case 3:
                    sfx = machine.countdown3SFX;
                    break;
                case 2:
                    sfx = machine.countdown2SFX;
                    break;
                case 1:
                    sfx = machine.countdown1SFX;
                    break;
            }

            if (sfx != null)
            {
                sfx.Play();
            }
        }

        private void ShowGo()
        {
            if (Singleton.Instance != null && Singleton.Instance.uiManager != null)
            {
                Singleton.Instance.uiManager.ShowNotification("GO!", 0.5f, 0.5f);
            }

            if (machine.countdownGoSFX != null)
            {
                machine.countdownGoSFX.Play();
            }
        }

        private void TriggerStartSequence()
        {
            // Reveal the character now that the break animation is about to happen
            if (machine.character != null)
            {
                machine.character.ShowCharacter();
            }

            // Delegate break-out behavior to the start point.
            if (machine.startPoint != null)
            {
                machine.startPoint.PlayStartEffects();
            }
        }
    }

    public class StoppedState : State
    {
        public StoppedState(PlatformerStateMachine m) : base(m) { }

        public override void EnterState()
        {
            // Completely disable character while stopped
            if (machine.character != null)
            {
                machine.character.SetActive(false);
            }
        }

        public override void ExitState()
        {
            // Re-enable character when leaving stopped state
            if (machine.character != null)
            {
                machine.character.SetActive(true);
            }
        }

        public override void UpdateState() { }
        public override void RunState() { }
    }

    public class ResettingToCheckpointState : State
    {
        private int lastShownNumber;
        private bool goPlayed;
        private float countdown = 3f;
        public ResettingToCheckpointState(PlatformerStateMachine m) : base(m) { }

        public override void EnterState()
        {
            // Position has already been snapped to the checkpoint; just freeze the run
            if (machine.character != null)
            {
                machine.character.EnterStoppedState();
            }

            countdown = 3f;
            lastShownNumber = 0;
            goPlayed = false;

            ShowNumber(3);
        }

        public override void ExitState() { }

        public override void UpdateState()
        {
            countdown -= Time.deltaTime;
            if (countdown < 0f)
            {
                countdown = 0f;
            }

            // Decide which number should be visible this frame (only triggers on change)
            if (countdown <= 3f && countdown > 2f)
            {
                ShowNumber(3);
            }
            else if (countdown <= 2f && countdown > 1f)
            {
                ShowNumber(2);
            }
            else if (countdown <= 1f && countdown > 0f)
            {
                ShowNumber(1);
            }

            if (countdown <= 0f)
            {
                // One final GO frame, then we actually start
                if (!goPlayed)
                {
                    ShowGo();
                    goPlayed = true;
                }
                // No start-point sequence runs here, unlike the first countdown. The character
                // resumes running directly.
                machine.ChangeState(new RunningState(machine));
            }
        }

        public override void RunState() { }

        private void ShowNumber(int num)
        {
            if (num == lastShownNumber)
            {
                return;
            }

            lastShownNumber = num;

            if (Singleton.Instance != null && Singleton.Instance.uiManager != null)
            {
                // These notifications use a duration of 1 instead of 0.5, unlike the start
                // countdown.
                Singleton.Instance.uiManager.ShowNotification(num.ToString(), 1, 1f);
            }

            SFXInfo sfx = null;
            switch (num)
            {
                case 3:
                    sfx = machine.countdown3SFX;
                    break;
                case 2:
                    sfx = machine.countdown2SFX;
                    break;
                case 1:
                    sfx = machine.countdown1SFX;
                    break;
            }

            if (sfx != null)
            {
                sfx.Play();
            }
        }

        private void ShowGo()
        {
            if (Singleton.Instance != null && Singleton.Instance.uiManager != null)
            {
                Singleton.Instance.uiManager.ShowNotification("GO!", 1, 1f);
            }

            if (machine.countdownGoSFX != null)
            {
                machine.countdownGoSFX.Play();
            }
        }
    }

    public class RunningState : State
    {
        public RunningState(PlatformerStateMachine m) : base(m) 
        { 
        }
        
        public override void EnterState()
        {
            // Start endless auto-run
            if (!machine.emberdriftMusic.IsNull)
            {
                Singleton.Instance.musicManager.ChangeMusic(machine.emberdriftMusic, true, false);
            }
            if (machine.character != null)
            {
                machine.character.SetActive(true);
                machine.character.BeginRunning();
            }
        }

        public override void UpdateState() { }

        public override void RunState()
        {
            // Scroll world
            if (machine.scrollingRoot != null)
            {
                // The run uses fixedDeltaTime because this is called from FixedUpdate. For
                // example, at a speed of 5 with a 0.02 s step, the root moves left 0.1 units each
                // step, which is 5 units per second.
                float dx = machine.scrollSpeed * Time.fixedDeltaTime;
                machine.scrollingRoot.position += Vector3.left * dx;
            }
        }
    }

    public class PlayerDeadState : State
    {
        private bool _gameOverShown;

        public PlayerDeadState(PlatformerStateMachine m) : base(m) { }

        public override void EnterState()
        {
            _gameOverShown = false;

            // Keep the character alive so death anims play.
            if (machine.character != null)
            {
                machine.character.SetActive(true);
            }

            if (machine.gameOverPanel != null)
            {
                machine.gameOverPanel.gameObject.SetActive(false);
            }

            // Hide complete panel in case it was active from a previous run
            if (machine.gameCompletePanel != null)
            {
                machine.gameCompletePanel.gameObject.SetActive(false);
            }
        }

        public override void ExitState() { }

        public override void UpdateState()
        {
            // Wait for the character's death stopping animation to finish
            if (!_gameOverShown && machine._deathStopComplete)
            {
                _gameOverShown = true;
                if (machine.gameOverPanel != null)
                {
                    machine.gameOverPanel.gameObject.SetActive(true);
                }
            }
        }

        public override void RunState() { }
    }

    public class GameCompleteState : State
    {
        private float _elapsed;
        private bool _panelShown;

        public GameCompleteState(PlatformerStateMachine m) : base(m) { }

        public override void EnterState()
        {
            _elapsed = 0f;
            _panelShown = false;
            Singleton.Instance.musicManager.StopMusic(false);
            if (!machine.emberdriftWinMusic.IsNull)
            {
                Singleton.Instance.musicManager.ChangeMusic(machine.emberdriftWinMusic, true, false);
            }


            // Stop the character
            if (machine.character != null)
            {
                machine.character.EnterStoppedState();
            }

            if (machine.gameCompleteCountVariable != null)
            {
                // Completions are counted when this state is entered, so each entry adds exactly
                // one.
                machine.gameCompleteCountVariable.Add(1);
            }

            if (machine.gameCompletePanel != null)
            {
                machine.gameCompletePanel.gameObject.SetActive(false);
            }

            // Hide game over panel in case it was active from a previous run
            if (machine.gameOverPanel != null)
            {
                machine.gameOverPanel.gameObject.SetActive(false);
            }
        }

        public override void ExitState() { }

        public override void UpdateState()
        {
            // Once the panel has been shown, the timer stops so it is not activated again every
            // frame.
            if (_panelShown)
            {
                return;
            }

            _elapsed += Time.deltaTime;
            // A delay of zero or less shows the panel on the first update after entering this
            // state.
            if (_elapsed >= machine.gameCompletePanelDelay)
            {
                _panelShown = true;
                if (machine.gameCompletePanel != null)
                {
                    machine.gameCompletePanel.gameObject.SetActive(true);
                }
            }
        }

        public override void RunState() { }
    }

    // ----------------------------------------------------------------
    // MonoBehaviour lifecycle
    // ----------------------------------------------------------------

    private void Awake()
    {
        // If character wasn't assigned in inspector, try to find one in this minigame instance
        if (character == null)
        {
            // The first controller found anywhere is used. OnCharacterLostHealth and
            // OnDeathStopComplete ignore events from any other controller.
            character = FindFirstObjectByType<EmberdriftCharacterController>();
        }

        // Use initialCheckpoint if set, otherwise keep null for now; we'll default to character position on Start.
        _currentCheckpoint = initialCheckpoint;
    }

    private void Start()
    {
        if (Singleton.Instance != null && Singleton.Instance.cameraManager != null && emberdriftCameraController != null)
        {
            Singleton.Instance.cameraManager.ChangeCameraController(emberdriftCameraController);
        }

        // Ensure run stats start at zero when this minigame starts
        coinsCollectedThisRun = 0;

        // If no checkpoint set, default to character's placed spot and keep it fixed as the respawn point.
        if (_currentCheckpoint == null && character != null)
        {
            // The fallback checkpoint is a separate object created at the character's placed
            // position, so respawns return there rather than following the character as it moves.
            var go = new GameObject("Emberdrift_StartCheckpoint");
            // It is parented to this machine, so it is destroyed along with the minigame scene.
            go.transform.SetParent(transform, true);
            go.transform.position = character.transform.position;
            _currentCheckpoint = go.transform;
        }

        // Resolve the effective build mode directly from Singleton.
        var buildManager = Singleton.Instance != null ? Singleton.Instance.buildManager : null;

        // Release build mode overrides the inspector flag, so test mode can only take effect
        // outside Release.
        bool useTestMode = testMode;

        // Testing options are always disabled on the Release build mode, even if the inspector flag is set.
        if (buildManager != null && buildManager.buildMode == BuildManager.BuildMode.Release)
        {
            useTestMode = false;
        }
        Singleton.Instance.musicManager.StopMusic(false);
        if (useTestMode)
        {
            // Skip start point + countdown. Character starts running at its placed spot immediately.
            if (character != null)
            {
                character.ShowCharacter();
                character.SetActive(true);
            }
            // Test mode skips the menu, the cost and the countdown entirely, so no play cost is
            // charged.
            ChangeState(new RunningState(this));
        }
        else
        {
            ChangeState(new GameMenuState(this));
        }

        if (gameOverPanel != null)
        {
            gameOverPanel.gameObject.SetActive(false);
        }

        if (gameCompletePanel != null)
        {
            gameCompletePanel.gameObject.SetActive(false);
        }

        Singleton.Instance.runManager.ChangeBiome(emberdriftBiome, true);
        Singleton.Instance.pauseManager.SetPaused(false);
        Singleton.Instance.postProcessManager.EnableCRTEffect();
    }

    private void OnEnable()
    {
        // The handlers are static events, so they must be removed in OnDisable. Otherwise a
        // reloaded scene would still call into this destroyed instance.
        EmberdriftCheckpoint.EmberdriftCheckpointHit += OnCheckpointHit;
        EmberdriftCoin.EmberdriftCoinCollectedEvent += OnCoinCollected;
        EmberdriftCharacterController.EmberdriftCharacterLostHealthEvent += OnCharacterLostHealth;
        EmberdriftCharacterController.DeathStateStoppingComplete += OnDeathStopComplete;
        EmberdriftGameOverPanel.BackToMenuClicked += OnBackToMenuClicked;
        EmberdriftCompletePanel.BackToMenuClicked += OnBackToMenuClicked;
        EmberdriftCompleteTrigger.EmberdriftCompleteTriggered += OnGameCompleteTriggered;
        EmberdriftStartPanel.PlayGameClicked += OnPlayGameClicked;
        EmberdriftStartPanel.ExitClicked += OnStartExitClicked;
    }

    private void OnDisable()
    {
        EmberdriftCheckpoint.EmberdriftCheckpointHit -= OnCheckpointHit;
        EmberdriftCoin.EmberdriftCoinCollectedEvent -= OnCoinCollected;
        EmberdriftCharacterController.EmberdriftCharacterLostHealthEvent -= OnCharacterLostHealth;
        EmberdriftCharacterController.DeathStateStoppingComplete -= OnDeathStopComplete;
        EmberdriftGameOverPanel.BackToMenuClicked -= OnBackToMenuClicked;
        EmberdriftCompletePanel.BackToMenuClicked -= OnBackToMenuClicked;
        EmberdriftCompleteTrigger.EmberdriftCompleteTriggered -= OnGameCompleteTriggered;
        EmberdriftStartPanel.PlayGameClicked -= OnPlayGameClicked;
        EmberdriftStartPanel.ExitClicked -= OnStartExitClicked;
        Singleton.Instance.postProcessManager.DisableCRTEffect();

    }

    private void Update()
    {
        // When the global pause state is on, completely disable this state machine's Update logic.
        if (PauseManager.IsPaused())
        {
            return;
        }

        currentState?.UpdateState();
    }

    private void FixedUpdate()
    {
        if (PauseManager.IsPaused())
        {
            return;
        }

        currentState?.RunState();

        // Kill plane check ignores an already dead character
        CheckKillPlane();
    }

    // ----------------------------------------------------------------
    // Event Handlers
    // ----------------------------------------------------------------

    private void OnCheckpointHit(EmberdriftCheckpoint checkpoint)
    {
        if (checkpoint == null)
        {
            return;
        }

        // Update the runtime checkpoint reference used for respawning.
        SetCheckpoint(checkpoint.transform);
    }

    private void OnCoinCollected(EmberdriftCoin coin)
    {
        coinsCollectedThisRun++;
    }

    private void OnCharacterLostHealth(EmberdriftCharacterController controller, int oldHealth, int newHealth)
    {
        if (controller != character)
        {
            return;
        }

        // On final death, go to Player Dead state
        if (newHealth <= 0)
        {
            // The flag is cleared before entering PlayerDeadState so a completion left over from
            // an earlier death cannot show the game over panel before this death animation
            // finishes.
            _deathStopComplete = false;
            Singleton.Instance.musicManager.StopMusic(false);
            // Further health-loss events at zero health must not re-enter the state, because
            // re-entering would hide the panel again and restart the wait.
            if (!(currentState is PlayerDeadState))
            {
                ChangeState(new PlayerDeadState(this));
            }
        }
    }

    private void OnDeathStopComplete(EmberdriftCharacterController controller)
    {
        if (controller != character)
        {
            return;
        }

        _deathStopComplete = true;
    }

    private void OnGameCompleteTriggered(EmberdriftCompleteTrigger trigger)
    {
        // Ignore if the player is already dead or the game is already complete.
        if (currentState is PlayerDeadState || currentState is GameCompleteState)
        {
            return;
        }

        ChangeState(new GameCompleteState(this));
    }

    private void OnPlayGameClicked()
    {
        // Only handle when we're in the pre-run menu
        if (!(currentState is GameMenuState))
        {
            return;
        }

        // Deduct play cost (if any). Do not start the run if we can't afford it.
        if (playCost != null && playCost.amount > 0)
        {
            // On failure the method returns before anything is subtracted or any state changes, so
            // the menu stays open.
            if (!playCost.PlayerCanAfford())
            {
                if (cannotAffordPlaySFX != null)
                {
                    cannotAffordPlaySFX.Play();
                }

                // Spawn a UI floater if we have a Singleton / floater manager available.
                var manager = Singleton.Instance;
                if (manager != null && manager.floaterManager != null)
                {
                    var message = "Can't afford " + playCost.GetIconAndCostString();

                    var pos = startPanel != null ? startPanel.transform.position : Vector3.zero;

                    manager.floaterManager.SpawnInfoFloater(
                        message,
                        pos,
                        Color.white
                        );
                }
                return;
            }

            // The cost is only taken after the affordability check passes, and only when the
            // amount is positive. A null cost or an amount of zero starts the run for free.
            playCost.SubtractPlayerMetacurrency();
        }

        if (startPanel != null)
        {
            startPanel.gameObject.SetActive(false);
        }
        ChangeState(new StartCountdownState(this));
    }

    private void OnStartExitClicked()
    {
        // Let other systems know the player chose to exit Emberdrift from the start panel.
        if (!(currentState is GameMenuState))
        {
            return;
        }

        // Notify any listeners that we're leaving Emberdrift.
        EmberdriftRunExited?.Invoke();
    }

    private void OnBackToMenuClicked()
    {
        if (gameOverPanel != null)
        {
            gameOverPanel.gameObject.SetActive(false);
        }

        if (gameCompletePanel != null)
        {
            gameCompletePanel.gameObject.SetActive(false);
        }

        // Return to the minigame's own start menu by reloading this scene.
        var scene = gameObject.scene;
        string sceneName = scene.name;

        var loadScreen = Singleton.Instance != null ? Singleton.Instance.loadScreenManager : null;

        if (loadScreen != null)
        {
            // The scene reloads additively into itself. Its name is captured before the unload so
            // the same scene can be loaded again, which restarts at the start menu and resets all
            // run state.
            loadScreen.UnloadAndLoadSceneWithFade(scene, sceneName, LoadSceneMode.Additive);
            
        }
        else
        {
            // Without the load screen, unload and load are both started without waiting for either
            // to finish.
            SceneManager.UnloadSceneAsync(scene);
            SceneManager.LoadSceneAsync(sceneName, LoadSceneMode.Additive);
        }
    }

    // ----------------------------------------------------------------
    // Fail + checkpoint logic
    // ----------------------------------------------------------------

    private void CheckKillPlane()
    {
        if (character == null)
        {
            return;
        }

        // Already dead? ignore.
        if (character.CurrentHealth <= 0)
        {
            return;
        }

        // Prefer the rigidbody position when available.
        Vector2 pos;
        // The rigidbody position is read in preference to the transform because it holds this
        // physics step's position.
        if (character.rb != null)
        {
            pos = character.rb.position;
        }
        else
        {
            pos = character.transform.position;
        }

        if (pos.y < yKillPlane)
        {
            // Apply one unit of damage through the character's own damage pathway
            bool wouldBeDead = (character.CurrentHealth <= 1);
            // Health is read before Damage() because the lost-health event can fire inside
            // Damage() and switch this machine to PlayerDeadState. Checking afterwards would then
            // teleport a dead character and overwrite the dead state with a checkpoint countdown.
            character.Damage();

            // If this hit would kill the last life, we skip checkpoint teleport;
            // the lost-health event moves this machine to Player Dead.
            if (wouldBeDead)
            {
                return;
            }

            // Otherwise, respawn at the last checkpoint
            Transform spawn = _currentCheckpoint != null ? _currentCheckpoint : character.transform;
            character.TeleportTo(spawn.position, true);
            CheckpointRespawned?.Invoke();

            // Entering this state stops the character and runs a fresh 3-2-1 countdown before
            // running resumes from the checkpoint.
            ChangeState(new ResettingToCheckpointState(this));
        }
    }

    public void SetCheckpoint(Transform checkpoint)
    {
        // A null checkpoint is ignored, so the previous respawn point is kept.
        if (checkpoint == null)
        {
            return;
        }

        _currentCheckpoint = checkpoint;
    }

    // ----------------------------------------------------------------
    // State helpers
    // ----------------------------------------------------------------

    public void ChangeState(State newState)
    {
        // A null state is rejected before the current state exits, so the machine is never left
        // without a state.
        if (newState == null)
        {
            return;
        }

        // The old state exits before the new one enters. For example, GameMenuState hides the
        // start panel on exit, and StoppedState reactivates the character on exit.
        currentState?.ExitState();
        currentState = newState;
        currentState.EnterState();
    }
}
