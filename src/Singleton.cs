/*
 * Other code reaches the managers through Singleton.Instance and its fields, such as
 * Singleton.Instance.playerStats. Instance is null until the first Awake runs, so code that may
 * run before that, or without this object in the scene, has to check it first, as RunManager does.
 * The manager fields are set on the object itself; this class only hands them out.
 */
using UnityEngine;

/// <summary>
/// The first scene's object that holds the game's managers. The first instance is kept across scene loads; a
/// later one (a scene loaded again) destroys itself.
/// </summary>
public class Singleton : MonoBehaviour
{
    /// <summary>
    /// Only Awake sets this, and only on the first instance, so references found through it stay
    /// valid when a scene is loaded again.
    /// </summary>
    public static Singleton Instance { get; private set; }

    [Tooltip("Where pooled and parked objects wait while they are not in play.")]
    public Vector3 offScreenPosition = new Vector3(-1000f, -1000f, 0f);

    public PauseManager pauseManager;
    public PlayerStats playerStats;
    public PlayerInputManager playerInputManager;
    public UIManager uiManager;
    public AudioManager audioManager;
    public BoundsManager boundsManager;
    public FloaterManager floaterManager;
    public ScreenShaker screenShaker;
    public BuildManager buildManager;
    public RunManager runManager;
    public SaveManager saveManager;
    public LanguageManager languageManager;
    public MetacurrencyManager metacurrencyManager;
    public ObjectPoolManager objectPoolManager;
    public ItemManager itemManager;
    public ItemGraveyard itemGraveyard;
    public AIChatterManager aiChatterManager;
    public CameraManager cameraManager;
    public CategoryQuizManager categoriesQuizManager;
    public ChatterManager chatterManager;
    public EffectsManager effectsManager;
    public GameModeAvatarsFeature gameModeAvatarsFeature;
    public GameModifierManager gameModifierManager;
    public LoadScreenManager loadScreenManager;
    public OverworldManager overworldManager;
    public PostProcessManager postProcessManager;
    public PrefabReferences prefabReferences;
    public RhythmConductor rhythmConductor;
    public RunStatisticsManager runStatisticsManager;
    public SpeechBubbleManager speechBubbleManager;
    public SteamManager steamManager;
    public TemporaryModifierManager temporaryModifierManager;
    public BossFightManager bossFightManager;
    public DialogueManager dialogueManager;
    public TimeOfDayManager timeOfDayManager;
    public TwitchAuthorizationManager twitchAuthorizationManager;
    public TwitchChatMessageListener twitchChatMessageListener;
    public Twitch_GeneralUI twitchGeneralUI;
    public TwitchModeManager twitchModeManager;
    public MusicManager musicManager;
    public SkinManager skinManager;
    public PetManager petManager;
    public ChaosManager chaosManager;
    public MenuManager menuManager;
    public PlayerTitleManager playerTitleManager;
    public SurvivalManager survivalManager;

    void Awake()
    {
        // A copy destroys its whole GameObject, so any managers on that copy go with it, and
        // callers keep using the first instance's managers.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        // This moves the object out of its scene, so unloading scenes, as RunManager's scene
        // changes do, leaves it and its managers in place.
        DontDestroyOnLoad(gameObject);
    }
}
