/*
 * Tracks how many paid build steps a 2D object has completed and shows exactly one stage object to
 * match, storing the count in a saved integer variable. Awake sets the first step from the saved
 * value or the serialized field, then Start and the save-load event read the saved value again. A
 * static value-changed event lets later writes to the same variable move the visuals.
 * TryBuildOneStep checks costs, deducts them, advances and saves the step, then fires the step
 * events. ApplyExclusiveStage is where stage objects are toggled and effects played; demo mode
 * pins the step at zero and refuses building.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.Localization;

/// <summary>
/// Buildable: a 2D object that progresses stage-by-stage when the player
/// pays per-step.
/// </summary>
[RequireComponent(typeof(Collider2D))]
public class Buildable : MonoBehaviour
{
    [Header("Identity")]
    [Tooltip("Unique ID for this buildable (used for design/debug).")]
    public string buildableId = "buildable_id";
    public LocalizedString displayName;

    [Header("Saving")]
    [Tooltip("Saved int variable tracking this buildable's current step.")]
    public SavedIntVariable stepSavedInt;
    public SFXInfo sfxOnStepComplete;

    [Header("Cost per Step")]
    [Tooltip("Metacurrency costs required each time you build ONE step.")]
    public List<MetacurrencyCost> metacurrencyCostPerStep = new List<MetacurrencyCost>();

    [Header("Stages (index 0 is Stage 0 when no steps completed)")]
    [Tooltip("Exactly one of these will be enabled at any time. Index 0 shows when CurrentStep == 0.")]
    public List<Stage> stages = new List<Stage>();

    [System.Serializable]
    public class Stage
    {
        [Tooltip("This object will be exclusively enabled when this stage is active.")]
        public GameObject stageObject;
        public PooledObjectData vfx;
        public Transform vfxSpawnPoint;
    }

    [SerializeField, Tooltip("Number of completed steps (0 = none).")]
    private int currentStep = 0;

    [Header("Events")]
    public UnityEvent onAnyStepBuilt;
    public UnityEvent onAllStepsCompleted;

    [Header("Menu")]
    [Tooltip("World offset for the menu relative to this buildable.")]
    public Vector3 menuWorldOffset = new Vector3(0f, 1.1f, 0f);
    
    private Collider2D _trigger;

    // guard against startup-order races and redundant saves
    private bool _loadedOnceFromSave = false;

    // Helpers
    public int CurrentStep => currentStep;
    /// <summary>
    /// Clamps to the last stage, and Max keeps an empty list at index 0; with 4 stages and step 3
    /// this gives index 3.
    /// </summary>
    public int CurrentStageIndex => Mathf.Clamp(currentStep, 0, Mathf.Max(0, stages.Count - 1));
    /// <summary>
    /// Stage 0 is the unbuilt look, so 4 stages give 3 buildable steps; one stage or none gives 0
    /// steps, which makes IsComplete true at once.
    /// </summary>
    public int TotalSteps => Mathf.Max(0, stages.Count - 1);
    public bool IsComplete => currentStep >= TotalSteps;

    // ---------------- Lifecycle ----------------

    private bool IsDemoMode()
    {
        var s = Singleton.Instance;
        if (s == null || s.buildManager == null) return false;
        return s.buildManager.IsDemoMode();
    }

    /// <summary>
    /// Writes 0 to the saved variable only when it differs. Stage 0 is shown without effects, and
    /// the loaded flag is set so later reloads compare against this value.
    /// </summary>
    private void ForceDemoStageZero()
    {
        currentStep = 0;

        // Keep saves predictable.
        if (stepSavedInt != null && stepSavedInt.GetValue() != 0)
        {
            stepSavedInt.SetValue(0);
        }

        ApplyExclusiveStage(CurrentStageIndex, playFX: false);
        _loadedOnceFromSave = true;
    }

    private void Awake()
    {
        _trigger = GetComponent<Collider2D>();
        if (_trigger) { _trigger.isTrigger = true; }

        if (IsDemoMode())
        {
            ForceDemoStageZero();
            return;
        }

        // The saved value wins over the serialized field and is clamped, so a saved 7 with 4
        // stages becomes step 3.
        if (stepSavedInt != null)
        {
            // Prefer saved step
            currentStep = Mathf.Clamp(stepSavedInt.GetValue(), 0, TotalSteps);
        }
        else
        {
            currentStep = Mathf.Clamp(currentStep, 0, TotalSteps);
        }

        ApplyExclusiveStage(CurrentStageIndex);
    }
    
    /// <summary>
    /// Both events are static, so they hold this instance until OnDisable removes the handlers.
    /// </summary>
    private void OnEnable()
    {
        SaveManager.DataLoadedEvent += OnSaveDataLoaded;
        SavedIntVariable.ValueChanged += OnSavedIntVariableChanged; // react when the var is set later
    }

    private void OnDisable()
    {
        SaveManager.DataLoadedEvent -= OnSaveDataLoaded;
        SavedIntVariable.ValueChanged -= OnSavedIntVariableChanged;
    }

    private void Start()
    {
        ReloadFromSaveAndApply();
    }

    /// <summary>
    /// Hook for SaveManager's event when data actually loads into runtime.
    /// </summary>
    private void OnSaveDataLoaded()
    {
        ReloadFromSaveAndApply();
    }

    private void ReloadFromSaveAndApply()
    {
        if (IsDemoMode())
        {
            ForceDemoStageZero();
            return;
        }

        if (stepSavedInt == null) return;

        int saved = Mathf.Clamp(stepSavedInt.GetValue(), 0, TotalSteps);
        // The first reload always re-applies the stage even when the step matches; after that it
        // re-applies only when the saved value differs. Both paths skip effects.
        if (!_loadedOnceFromSave || saved != currentStep)
        {
            currentStep = saved;
            ApplyExclusiveStage(CurrentStageIndex);
        }
        _loadedOnceFromSave = true;
    }

    private void OnSavedIntVariableChanged(SavedIntVariable variable, int oldValue, int newValue)
    {
        // The event fires for every saved int variable, so only the one assigned here is handled.
        if (stepSavedInt == null || variable != stepSavedInt) return;

        if (IsDemoMode())
        {
            // Keep demo mode fixed at stage 0 even if something tries to advance.
            if (currentStep != 0)
            {
                ForceDemoStageZero();
            }
            else
            {
                _loadedOnceFromSave = true;
            }
            return;
        }

        int newStep = Mathf.Clamp(newValue, 0, TotalSteps);
        // Unlike a reload, this path plays effects, so a step changed elsewhere is animated.
        if (!_loadedOnceFromSave || newStep != currentStep)
        {
            currentStep = newStep;
            ApplyExclusiveStage(CurrentStageIndex, playFX: true);
        }
        _loadedOnceFromSave = true;
    }

    // ---------------- Public API ----------------

    /// <summary>
    /// Returns true if the player can afford ALL metacurrency costs for ONE step.
    /// </summary>
    public bool CanBuildNextStep()
    {
        // Entries that are null or have no metacurrency are skipped, so an empty cost list makes a
        // step free once the manager exists.
        if (IsDemoMode()) return false;

        if (IsComplete) return false;
        if (Singleton.Instance?.metacurrencyManager == null) return false;

        foreach (var cost in metacurrencyCostPerStep)
        {
            if (cost == null || cost.metacurrency == null) continue;
            if (!cost.PlayerCanAfford())
                return false;
        }

        return true;
    }

    /// <summary>
    /// Attempt to build exactly ONE additional step if the player can afford it.
    /// Returns true if a step was built.
    /// </summary>
    public bool TryBuildOneStep()
    {
        if (IsComplete) return false;
        // Every cost is checked before any is deducted, so a step that fails the check takes
        // nothing from the player.
        if (!CanBuildNextStep()) return false;

        foreach (var cost in metacurrencyCostPerStep)
        {
            if (cost == null || cost.metacurrency == null) continue;
            cost.SubtractPlayerMetacurrency();
        }

        // Min keeps the step from passing TotalSteps.
        currentStep = Mathf.Min(currentStep + 1, TotalSteps);

        // Persist step through saved variable → SaveManager
        if (stepSavedInt != null)
        {
            stepSavedInt.SetValue(currentStep);
        }

        int newStage = CurrentStageIndex;
        ApplyExclusiveStage(newStage, playFX: true);

        onAnyStepBuilt?.Invoke();
        // Fires on the call that reaches TotalSteps; later calls return at the IsComplete check,
        // so this method does not fire it again.
        if (IsComplete) onAllStepsCompleted?.Invoke();

        return true;
    }

    /// <summary>
    /// Current per-step cost list for UI/preview (read-only).
    /// </summary>
    public IReadOnlyList<MetacurrencyCost> GetNextStepCosts()
    {
        // Returns the live list, so edits to it show in the UI; each step uses the same costs.
        return metacurrencyCostPerStep;
    }

    /// <summary>
    /// Strength passed to the screen shaker; 0.01 or less turns shaking off.
    /// </summary>
    public float screenShakeOnStepComplete = 1f;
    // -------------- Internals --------------

    private void ApplyExclusiveStage(int stageIndex, bool playFX = false)
    {
        // Only the matching index is activated and null stage objects are skipped; an index
        // outside the list turns every stage off.
        for (int i = 0; i < stages.Count; i++)
        {
            var go = stages[i].stageObject;
            if (go) go.SetActive(i == stageIndex);
            if ((i == stageIndex) && playFX)
            {
                // Falls back to this object's position when the stage has no spawn point.
                Transform vfxSpawnPos = transform;
                if (stages[i].vfxSpawnPoint != null)
                {
                    vfxSpawnPos = stages[i].vfxSpawnPoint;
                }
                stages[i].vfx.Spawn(vfxSpawnPos.position, new Quaternion());
            }
        }

        // Sound and shake run once per call, after the loop, whatever stage was chosen.
        if (playFX)
        {
            if (sfxOnStepComplete != null)
            {
                sfxOnStepComplete.Play(transform.position);
            }

            if (screenShakeOnStepComplete > 0.01f)
            {
                Singleton.Instance.screenShaker.ShakeScreen(screenShakeOnStepComplete);
            }
        }
    }
}
