/*
 * Reads the saved run records once in Awake and populates each configured statue. For every statue
 * that has run data and a sprite, it sets a cleared light, then spawns pet and chaos cabbage
 * hoverables along circular arcs around the statue. Each hoverable shows the highest difficulty at
 * which that pet or cabbage appears in a non-demo, non-Twitch record for the statue's run. That
 * difficulty picks a tint material and a localized description; with no matching record, the
 * hoverable is set empty. All lookups share the record list cached in Awake, and the editor gizmos
 * repeat the same arc maths so layouts can be previewed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Rendering.Universal;

public class MuseumManager : MonoBehaviour
{
    /// <summary>
    /// Inspector settings for one statue. Awake skips entries that are null or lack runData or
    /// statueRenderer.
    /// </summary>
    [System.Serializable]
    public class RunStatueInfo
    {
        [Tooltip("Which run this statue represents (used to filter runRecords.runDataName).")]
        public RunData runData;

        [Tooltip("The central statue sprite.")]
        public SpriteRenderer statueRenderer;

        [Tooltip("Optional parent transform under which pet/cabbage hoverables will be spawned. " +
                 "If null, statueRenderer.transform is used.")]
        public Transform subStatueParent;

        /// <summary>
        /// The light's enabled state is always overwritten, so a light left on in the scene is
        /// switched off when no clear exists.
        /// </summary>
        [Tooltip("Optional Light2D that will be enabled if this run has at least one clear in the save data.")]
        public Light2D clearedLight;
    }

    [Header("Databases")]
    public PetDatabase petDatabase;
    public ChaosCabbageCollection chaosCabbageCollection;

    [Header("Statues")]
    [Tooltip("All run statues to populate in this museum.")]
    public List<RunStatueInfo> statues = new List<RunStatueInfo>();

    [Header("Pet Layout")]
    [Tooltip("Radius of the pet array around each statue.")]
    public float petArrayRadius = 1.5f;
    [Tooltip("Offset of the pet circle center from the statue position (world XY).")]
    public Vector2 petCenterOffset = Vector2.zero;
    /// <summary>
    /// Slots are interpolated from start to end, so an end angle below the start places items
    /// clockwise, in reverse list order.
    /// </summary>
    [Tooltip("Start angle (degrees) for pet array. 0 = right, 90 = up, CCW.")]
    public float petStartAngle;
    [Tooltip("End angle (degrees) for pet array.")]
    public float petEndAngle = 180;

    [Header("Chaos Cabbage Layout")]
    [Tooltip("Radius of the chaos cabbage array around each statue.")]
    public float chaosArrayRadius = 1.5f;
    [Tooltip("Offset of the chaos cabbage circle center from the statue position (world XY).")]
    public Vector2 chaosCenterOffset = Vector2.zero;
    [Tooltip("Start angle (degrees) for chaos cabbage array. 0 = right, 90 = up, CCW.")]
    public float chaosStartAngle = 180;
    [Tooltip("End angle (degrees) for chaos cabbage array.")]
    public float chaosEndAngle = 360;

    [Header("Difficulty Materials")]
    public Material easyMaterial;
    public Material normalMaterial;
    public Material hardMaterial;

    [Header("Prefabs")]
    [Tooltip("Prefab for PET entries (MuseumHoverable + SpriteRenderer + HoverableComponent).")]
    public MuseumHoverable petMuseumHoverablePrefab;

    [Tooltip("Prefab for CHAOS CABBAGE entries (MuseumHoverable + SpriteRenderer + HoverableComponent).")]
    public MuseumHoverable chaosMuseumHoverablePrefab;

    [Header("Descriptions")]
    [Tooltip("Smart description template for hardest difficulty, e.g. 'Best clear difficulty: {object}'. " +
             "We set {object} to Easy/Medium/Hard from LanguageManager.")]
    public SmartDescription hardestDifficultyDesc;

    // cached runRecords for this save
    private List<SaveManager.RunRecord> _allRunRecords;

    private void Awake()
    {
        // Singleton.Instance may be null, and the null-conditional turns that into the same
        // warning path, leaving _allRunRecords null and spawning nothing.
        var singleton = Singleton.Instance;
        var saveManager = singleton?.saveManager;
        if (saveManager == null)
        {
            Debug.LogWarning("[MuseumManager] SaveManager not found via Singleton.Instance.saveManager. Museum will not populate.");
            return;
        }

        // A null result becomes an empty list, so every statue still builds: lights turn off and
        // every hoverable is set empty.
        _allRunRecords = saveManager.GetAllRunRecords() ?? new List<SaveManager.RunRecord>();

        foreach (var statue in statues)
        {
            // Entries with an empty runDataName are still processed and are matched against
            // records saved under "default" (see GetRunName).
            if (statue == null || statue.runData == null || statue.statueRenderer == null)
                continue;

            SetClearedLightForStatue(statue);
            BuildPetsForStatue(statue);
            BuildChaosCabbagesForStatue(statue);
        }
    }

    /// <summary>
    /// Parent under which pet / cabbage hoverables are spawned.
    /// </summary>
    private Transform GetStatueSpawnParent(RunStatueInfo statue)
    {
        // Prefers the explicit parent, then the statue sprite's transform. This returns null only
        // when both are missing; both callers skip the statue in that case.
        if (statue.subStatueParent != null)
            return statue.subStatueParent;

        if (statue.statueRenderer != null)
            return statue.statueRenderer.transform;

        return null;
    }

    #region Statue cleared light

    /// <summary>
    /// Enables the statue's cleared light if the save data contains at least one run record
    /// for this run that is a real clear (not demo/twitch, appropriate difficulty).
    /// </summary>
    private void SetClearedLightForStatue(RunStatueInfo statue)
    {
        if (statue.clearedLight == null)
            return;

        string runName = GetRunName(statue.runData);
        bool hasClear = HasAnyClearForRun(runName);

        statue.clearedLight.enabled = hasClear;
    }

    private bool HasAnyClearForRun(string runDataName)
    {
        if (string.IsNullOrEmpty(runDataName) || _allRunRecords == null)
            return false;

        // Unlike the pet and cabbage lookups, this requires difficultyLevel >= 1. A record at
        // level 0 can therefore fill a hoverable (shown as Easy) without lighting the statue.
        return _allRunRecords.Any(r =>
            r != null &&
            r.runDataName == runDataName &&
            !r.isDemo &&
            !r.isTwitchMode &&
            r.difficultyLevel >= 1); // Easy/Medium/Hard, not 0/empty
    }

    #endregion

    #region Pets

    private void BuildPetsForStatue(RunStatueInfo statue)
    {
        // With no pet database or an empty list, no pet hoverables are created for any statue.
        if (petDatabase == null || petDatabase.allPets == null || petDatabase.allPets.Count == 0)
            return;

        string runName = GetRunName(statue.runData);
        int count = petDatabase.allPets.Count;

        Transform spawnParent = GetStatueSpawnParent(statue);
        if (spawnParent == null)
            return;

        Vector3 basePos = spawnParent.position + (Vector3)petCenterOffset;

        for (int i = 0; i < count; i++)
        {
            var pet = petDatabase.allPets[i];
            if (pet == null)
                continue;

            // A single item sits at the arc's midpoint; otherwise items are spaced evenly with
            // both ends included. Example: 3 pets over 0 to 180 degrees give t = 0, 0.5, 1, which
            // is 0, 90 and 180 degrees. At radius 1.5 that puts them at (1.5,0), (0,1.5) and
            // (-1.5,0) from basePos. Null entries still take a slot because i counts them.
            float t = (count == 1) ? 0.5f : i / (float)(count - 1);
            float angleDeg = Mathf.Lerp(petStartAngle, petEndAngle, t);
            float angleRad = angleDeg * Mathf.Deg2Rad;

            // The offset lies in the XY plane with zero Z, so every item keeps the spawn parent's
            // Z plus the offset's Z, which is zero.
            Vector3 offset = new Vector3(Mathf.Cos(angleRad), Mathf.Sin(angleRad), 0f) * petArrayRadius;
            Vector3 petPos = basePos + offset;

            MuseumHoverable hoverable;

            // ✅ Use prefab if set
            if (petMuseumHoverablePrefab != null)
            {
                hoverable = Instantiate(
                    petMuseumHoverablePrefab,
                    spawnParent);

                // This sets the world position after parenting, overriding any local offset baked
                // into the prefab.
                hoverable.transform.position = petPos;
                hoverable.name = $"PetStatue_{runName}_{pet.dataName}";
            }
            else
            {
                // Fallback: build a simple GameObject with MuseumHoverable
                var go = new GameObject($"PetStatue_{runName}_{pet.dataName}");
                // SetParent keeps world space by default, and the next line sets the final world
                // position anyway.
                go.transform.SetParent(spawnParent);
                go.transform.position = petPos;
                hoverable = go.AddComponent<MuseumHoverable>();
            }

            // The result is -1 when no qualifying record names this pet for this run; any other
            // value, including 0, counts as shown.
            int maxDifficulty = GetMaxDifficultyForRunAndPet(runName, pet.dataName);

            if (maxDifficulty < 0)
            {
                // Not cleared yet
                hoverable.SetToEmpty();
            }
            else
            {
                var mat = GetMaterialForDifficulty(maxDifficulty);
                var sprite = pet.downSprite != null ? pet.downSprite : null;
                string desc = GetHardestDifficultyDescription(maxDifficulty);

                hoverable.SetPet(pet, sprite, true, maxDifficulty, mat, desc);
            }
        }
    }

    /// <summary>
    /// Max difficulty (1=Easy,2=Medium,3=Hard) for this run + pet ID.
    /// Return -1 if the pet has never been cleared in this run.
    /// </summary>
    private int GetMaxDifficultyForRunAndPet(string runDataName, string petID)
    {
        // Records of any difficultyLevel are accepted here, so a level-0 record yields 0, which
        // later maps to the Easy material and text.
        if (string.IsNullOrEmpty(runDataName) || string.IsNullOrEmpty(petID) || _allRunRecords == null)
            return -1;

        var matching = _allRunRecords
            .Where(r =>
                r != null &&
                r.runDataName == runDataName &&
                r.petID == petID &&
                !r.isDemo &&
                !r.isTwitchMode);

        // Max on an empty sequence throws InvalidOperationException, so the empty case must return
        // -1 before it. The query is enumerated once by Any and again by Max.
        if (!matching.Any())
            return -1;

        return matching.Max(r => r.difficultyLevel);
    }

    #endregion

    #region Chaos Cabbages

    private void BuildChaosCabbagesForStatue(RunStatueInfo statue)
    {
        // A missing or empty cabbage collection spawns no cabbage hoverables.
        if (chaosCabbageCollection == null || chaosCabbageCollection.chaosCabbages == null || chaosCabbageCollection.chaosCabbages.Count == 0)
            return;

        string runName = GetRunName(statue.runData);
        int count = chaosCabbageCollection.chaosCabbages.Count;

        Transform spawnParent = GetStatueSpawnParent(statue);
        if (spawnParent == null)
            return;

        Vector3 basePos = spawnParent.position + (Vector3)chaosCenterOffset;

        for (int i = 0; i < count; i++)
        {
            var cabbage = chaosCabbageCollection.chaosCabbages[i];
            if (cabbage == null)
                continue;

            // Same spacing as the pets: for example, 2 cabbages over 180 to 360 degrees land at
            // 180 and 360, which is left and right of the centre.
            float t = (count == 1) ? 0.5f : i / (float)(count - 1);
            float angleDeg = Mathf.Lerp(chaosStartAngle, chaosEndAngle, t);
            float angleRad = angleDeg * Mathf.Deg2Rad;

            Vector3 offset = new Vector3(Mathf.Cos(angleRad), Mathf.Sin(angleRad), 0f) * chaosArrayRadius;
            Vector3 cabbagePos = basePos + offset;

            MuseumHoverable hoverable;

            // ✅ Use prefab if set
            if (chaosMuseumHoverablePrefab != null)
            {
                hoverable = Instantiate(
                    chaosMuseumHoverablePrefab,
                    spawnParent);

                hoverable.transform.position = cabbagePos;
                hoverable.name = $"ChaosStatue_{runName}_{cabbage.dataName}";
            }
            else
            {
                var go = new GameObject($"ChaosStatue_{runName}_{cabbage.dataName}");
                go.transform.SetParent(spawnParent);
                go.transform.position = cabbagePos;
                hoverable = go.AddComponent<MuseumHoverable>();
            }

            // A cabbage counts for a record when its dataName appears in that record's
            // chaosCabbageIDs list, rather than through a single ID field as pets use.
            int maxDifficulty = GetMaxDifficultyForRunAndChaos(runName, cabbage.dataName);

            if (maxDifficulty < 0)
            {
                hoverable.SetToEmpty();
            }
            else
            {
                var mat = GetMaterialForDifficulty(maxDifficulty);
                var sprite = GetChaosCabbageSprite(cabbage);
                string desc = GetHardestDifficultyDescription(maxDifficulty);

                hoverable.SetChaosCabbage(cabbage, sprite, true, maxDifficulty, mat, desc);
            }
        }
    }

    /// <summary>
    /// Max difficulty (1=Easy,2=Medium,3=Hard) for this run + chaos cabbage ID.
    /// Return -1 if the cabbage never found in clears for this run.
    /// </summary>
    private int GetMaxDifficultyForRunAndChaos(string runDataName, string cabbageID)
    {
        if (string.IsNullOrEmpty(runDataName) || string.IsNullOrEmpty(cabbageID) || _allRunRecords == null)
            return -1;

        // Records whose chaosCabbageIDs is null are skipped instead of throwing on Contains.
        var matching = _allRunRecords
            .Where(r =>
                r != null &&
                r.runDataName == runDataName &&
                r.chaosCabbageIDs != null &&
                r.chaosCabbageIDs.Contains(cabbageID) &&
                !r.isDemo &&
                !r.isTwitchMode);

        if (!matching.Any())
            return -1;

        return matching.Max(r => r.difficultyLevel);
    }

    /// <summary>
    /// Takes the sprite from the first SpriteRenderer found on the cabbage's item or its children.
    /// The result is null if there is no item, no renderer or no sprite, and SetChaosCabbage
    /// receives that null.
    /// </summary>
    private Sprite GetChaosCabbageSprite(ChaosCabbageSO cabbage)
    {
        if (cabbage == null)
            return null;

        if (cabbage.item != null)
        {
            var sr = cabbage.item.GetComponentInChildren<SpriteRenderer>();
            if (sr != null && sr.sprite != null)
                return sr.sprite;
        }

        return null;
    }

    #endregion

    #region Gizmos & Helpers

    /// <summary>
    /// Editor preview only. It repeats the spawn formulas, so changes to the layout maths in the
    /// Build methods must be copied here to keep the preview accurate. The spheres have a fixed
    /// radius of 0.5, and slots are drawn for null entries too.
    /// </summary>
    private void OnDrawGizmosSelected()
    {
        foreach (var statue in statues)
        {
            if (statue == null || statue.statueRenderer == null)
                continue;

            Transform spawnParent = GetStatueSpawnParent(statue);
            if (spawnParent == null)
                continue;

            // Pets
            if (petDatabase != null && petDatabase.allPets != null && petDatabase.allPets.Count > 0)
            {
                int count = petDatabase.allPets.Count;
                Gizmos.color = Color.cyan;

                Vector3 baseCenter = spawnParent.position + (Vector3)petCenterOffset;
                for (int i = 0; i < count; i++)
                {
                    float t = (count == 1) ? 0.5f : i / (float)(count - 1);
                    float angleDeg = Mathf.Lerp(petStartAngle, petEndAngle, t);
                    float angleRad = angleDeg * Mathf.Deg2Rad;
                    Vector3 offset = new Vector3(Mathf.Cos(angleRad), Mathf.Sin(angleRad), 0f) * petArrayRadius;
                    Gizmos.DrawWireSphere(baseCenter + offset, 0.5f);
                }
            }

            // Cabbages
            if (chaosCabbageCollection != null && chaosCabbageCollection.chaosCabbages != null && chaosCabbageCollection.chaosCabbages.Count > 0)
            {
                int count = chaosCabbageCollection.chaosCabbages.Count;
                Gizmos.color = Color.magenta;

                Vector3 baseCenter = spawnParent.position + (Vector3)chaosCenterOffset;
                for (int i = 0; i < count; i++)
                {
                    float t = (count == 1) ? 0.5f : i / (float)(count - 1);
                    float angleDeg = Mathf.Lerp(chaosStartAngle, chaosEndAngle, t);
                    float angleRad = angleDeg * Mathf.Deg2Rad;
                    Vector3 offset = new Vector3(Mathf.Cos(angleRad), Mathf.Sin(angleRad), 0f) * chaosArrayRadius;
                    Gizmos.DrawWireSphere(baseCenter + offset, 0.5f);
                }
            }
        }
    }

    /// <summary>
    /// Maps a null run or an empty name to "default", so the light and difficulty lookups match
    /// records stored under that name.
    /// </summary>
    private string GetRunName(RunData runData)
    {
        if (runData == null)
            return "default";
        
        return string.IsNullOrEmpty(runData.runDataName) ? "default" : runData.runDataName;
    }

    /// <summary>
    /// Levels 1 to 3 map directly. Any other value is clamped: 0 or below reads as Easy, and above
    /// 3 reads as Hard. For example, 0 gives Easy and 5 gives Hard.
    /// </summary>
    private string GetHardestDifficultyDescription(int maxDifficulty)
    {
        LocalizedString diffLoc;

        switch (maxDifficulty)
        {
            case 1: diffLoc = LanguageManager.difficultyEasy; break;
            case 2: diffLoc = LanguageManager.difficultyMedium; break;
            case 3: diffLoc = LanguageManager.difficultyHard; break;
            default:
                diffLoc = (maxDifficulty <= 0) ? LanguageManager.difficultyEasy : LanguageManager.difficultyHard;
                break;
        }

        if (hardestDifficultyDesc != null)
        {
            // This writes into the shared template before formatting, so each call's result
            // reflects only the difficulty assigned here. The assignment must come before
            // GetDescription.
            hardestDifficultyDesc.objectLoc = diffLoc;
            return hardestDifficultyDesc.GetDescription(null);
        }

        // The plain-English fallback follows the same clamping as the switch above.
        string fallback = (maxDifficulty == 1 || maxDifficulty <= 0) ? "Easy"
                         : (maxDifficulty == 2) ? "Medium"
                         : "Hard";

        return LanguageManager.LocalizedOrFallback(diffLoc, fallback);
    }

    /// <summary>
    /// Uses the same clamping as the descriptions: 0 and below get easyMaterial, and anything above
    /// 2 gets hardMaterial.
    /// </summary>
    private Material GetMaterialForDifficulty(int difficultyLevel)
    {
        if (difficultyLevel <= 1)
            return easyMaterial;
        if (difficultyLevel == 2)
            return normalMaterial;
        return hardMaterial;
    }

    #endregion
}
