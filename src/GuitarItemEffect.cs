/*
 * Spawns one or more guitars made of pooled string sections, each section set up to play one note
 * from an ascending sound list when bonked, with pooled frets between neighboring sections on the
 * same string. Spawned sections and frets are tracked in two lists that persist across triggers:
 * freezing hides the active ones, unfreezing shows them again, and destroying the effect returns
 * them to the pool. Each fret gets a FretSentinel linked to its two neighbors so it can switch
 * itself off once both are gone.
 */
using System.Collections.Generic;
using UnityEngine;

public class GuitarItemEffect : ItemEffect
{
    [Header("Layout / Prefabs")]
    [Tooltip("Pooled prefab for a single string section (must include BonkableExploder).")]
    public PooledObjectData stringSectionPooled;

    [Tooltip("Pooled prefab for a fret to place between adjacent string sections.")]
    public PooledObjectData fretPooled;

    /// <summary>
    /// quantityToSpawn is also floored to 1 in the spawn loop, while a numberOfStrings of 0 or less
    /// makes a trigger spawn nothing.
    /// </summary>
    [Min(1)] public int numberOfStrings = 6;
    [Tooltip("How many full 'guitars' to spawn per trigger.")]
    [Min(1)] public int quantityToSpawn = 1;

    [Header("Notes (ascending)")]
    [Tooltip("Ascending SFX (lowest → highest). Each assigned to BonkableExploder.bonkSFX.")]
    public List<SFXInfo> noteSFXAscending = new List<SFXInfo>();

    /// <summary>
    /// The default of -1 leaves each exploder's own bonk power untouched, since only values above
    /// zero are written.
    /// </summary>
    [Header("Bonker Power")]
    [Tooltip("If > 0, forces each section's BonkableExploder to set this Bonk value on its spawned Bonker.")]
    public float bonkPower = -1f;
    /// <summary>
    /// Per-section amount written to BonkableExploder.quantity, separate from quantityToSpawn,
    /// which counts guitars; 0 or less leaves the exploder's value as it is.
    /// </summary>
    public int quantity = 1;

    [Header("Manual Placement")]
    [Tooltip("Horizontal center X for the entire set of strings.")]
    public float stringsCenterX = 0f;

    [Tooltip("Total horizontal width that each string spans.")]
    public float stringsTotalWidth = 10f;

    [Tooltip("World Y of the TOPMOST string (s = 0).")]
    public float topStringY = 3f;

    [Tooltip("Vertical spacing between strings. Positive = downward (decreasing Y).")]
    public float stringSpacing = 0.7f;

    /// <summary>
    /// With the defaults the factor is 1.0 on the top string and drops by 0.1 per string, so string
    /// 5 gets 0.5 and a tenth string would be clamped from 0.1 up to 0.15; it multiplies the
    /// section's current Y scale.
    /// </summary>
    [Header("Per-String Y Scale (thinner as you go down)")]
    [Tooltip("Multiplicative Y scale factor applied to string sections on the TOP string.")]
    public float topStringYScaleFactor = 1.0f;

    [Tooltip("How much to subtract from the scale factor per string downward.")]
    public float yScaleDecreasePerString = 0.1f;

    [Tooltip("Minimum multiplicative Y scale factor clamp.")]
    public float minYScaleFactor = 0.15f;

    /// <summary>
    /// Guitar n is shifted by n times these offsets, so the first guitar keeps the base layout and
    /// zero offsets stack all guitars in the same place.
    /// </summary>
    [Header("Optional Per-Guitar Offsets")]
    [Tooltip("Horizontal offset applied for each additional guitar (quantityToSpawn > 1).")]
    public float perGuitarXOffset = 0f;
    [Tooltip("Vertical offset applied for each additional guitar (quantityToSpawn > 1).")]
    public float perGuitarYOffset = 0f;

    public override void InitializeItemEffect()
    {
        base.InitializeItemEffect();
    }

    public override void DestroyItemEffect()
    {
        // Objects are returned and the lists cleared only when GameSingleton exists; null entries,
        // which include destroyed objects under Unity's null comparison, are skipped.
        if (GameSingleton.Instance != null)
        {
            var pool = GameSingleton.Instance.objectPoolManager;

            for (int i = 0; i < _spawnedSections.Count; i++)
            {
                var go = _spawnedSections[i];
                if (go == null) continue;
                if (pool != null && stringSectionPooled != null)
                    pool.ReturnToPool(stringSectionPooled, go);
            }
            _spawnedSections.Clear();

            for (int i = 0; i < _spawnedFrets.Count; i++)
            {
                var go = _spawnedFrets[i];
                if (go == null) continue;
                if (pool != null && fretPooled != null)
                    pool.ReturnToPool(fretPooled, go);
            }
            _spawnedFrets.Clear();
        }

        base.DestroyItemEffect();
    }

    public override void TriggerItemEffect(TriggerContext tc)
    {
        // Both guards run before anything spawns; fretPooled may be null, which only leaves out
        // the frets.
        if (stringSectionPooled == null || numberOfStrings <= 0) return;
        if (noteSFXAscending == null || noteSFXAscending.Count == 0) return;

        // RULES:
        // - NotesCount = noteSFXAscending.Count
        // - numberOfStrings picks how many strings
        // - Each string gets NotesCount / numberOfStrings notes
        // - Remainder assigned from TOP down, +1 note each until exhausted
        int notesCount = noteSFXAscending.Count;
        int stringsCount = Mathf.Max(1, numberOfStrings);
        // With 14 notes on 6 strings the base is 2 and the remainder 2, so strings 0 and 1 take 3
        // notes and the rest take 2, covering all 14. With 4 notes on 6 strings the base is
        // floored to 1 and the remainder is -2, so every string takes one note and strings 4 and 5
        // are clamped to the last note.
        int baseNotesPerString = Mathf.Max(1, notesCount / stringsCount);
        int remainder = notesCount - (baseNotesPerString * stringsCount);

        float halfWidth = stringsTotalWidth * 0.5f;

        // Spawn quantityToSpawn x full guitars
        for (int guitarIdx = 0; guitarIdx < Mathf.Max(1, quantityToSpawn); guitarIdx++)
        {
            float guitarXOffset = guitarIdx * perGuitarXOffset;
            float guitarYOffset = guitarIdx * perGuitarYOffset;

            // s = string index: 0 is TOP, each subsequent string goes down
            for (int stringIdx = 0; stringIdx < stringsCount; stringIdx++)
            {
                // Notes for THIS string
                int notesOnThisString = baseNotesPerString + (stringIdx < remainder ? 1 : 0);
                if (notesOnThisString <= 0) continue;

                // Rows step down from topStringY by stringSpacing, giving 3, 2.3, 1.6 and so on
                // with the defaults, plus this guitar's Y offset.
                float yPos = topStringY - (stringIdx * stringSpacing) + guitarYOffset;
                float scaleY = Mathf.Max(minYScaleFactor, topStringYScaleFactor - (stringIdx * yScaleDecreasePerString));

                // Horizontal slice boundaries for this string
                float sliceLeftX = stringsCenterX - halfWidth + guitarXOffset;
                float sliceRightX = stringsCenterX + halfWidth + guitarXOffset;
                float sliceWidth = sliceRightX - sliceLeftX;
                // Every string shares the same slice, so a stringsTotalWidth near zero or negative
                // skips all strings.
                if (sliceWidth <= 0.001f) continue;

                // With width 10 centered at 0 and 3 notes the step is about 3.33, putting the
                // section centers near -3.33, 0 and 3.33.
                float pitchStepX = sliceWidth / notesOnThisString;

                // Base note index for the beginning of this string's block
                // (so each string consumes its own contiguous slice of the ascending list)
                int baseNoteIndexForThisString = 0;
                // Sums the note counts of the strings above to find where this string's block
                // starts; with 14 notes on 6 strings, string 2 starts at 3 + 3 = 6.
                for (int k = 0; k < stringIdx; k++)
                    baseNoteIndexForThisString += baseNotesPerString + (k < remainder ? 1 : 0);

                // Track created sections for this string to connect with frets
                Vector3 prevSectionPos = Vector3.zero;
                GameObject prevSectionGO = null;

                // Spawn left→right
                for (int i = 0; i < notesOnThisString; i++)
                {
                    // Each note i spans [left..right] in this string's slice
                    float xLeft = sliceLeftX + (i * pitchStepX);
                    float xRight = sliceLeftX + ((i + 1) * pitchStepX);
                    float xCenter = (xLeft + xRight) * 0.5f;

                    // Within a block the indices run backward: a 3-note string starting at 6 gives
                    // notes 8, 7 and 6 from left to right, so pitch rises toward the left.
                    Vector3 sectionPos = new Vector3(xCenter, yPos, 0f);

                    // Each string consumes a contiguous block of the ascending list;
                    // within the block, the leftmost section gets the highest note index.
                    int noteIndex = baseNoteIndexForThisString + (notesOnThisString - 1 - i); 

                    // clamp guard (shouldn't trigger if list is sized exactly or larger)
                    noteIndex = Mathf.Clamp(noteIndex, 0, notesCount - 1);

                    // A failed spawn skips this note without updating the previous section, so the
                    // next fret joins the last section that did spawn.
                    GameObject sectionGO = stringSectionPooled.Spawn(sectionPos, Quaternion.identity);
                    if (sectionGO == null) continue;

                    _spawnedSections.Add(sectionGO);

                    // Assign bonk SFX on BonkableExploder
                    var exploder = sectionGO.GetComponent<BonkableExploder>();
                    if (exploder == null)
                    {
                        Debug.LogWarning("[GuitarItemEffect] Spawned string section lacks BonkableExploder.");
                    }
                    else
                    {
                        exploder.bonkSFX = noteSFXAscending[noteIndex];
                        if (bonkPower > 0f)
                        {
                            exploder.overrideBonkPower = bonkPower;
                        }
                        // The quantity is computed on every spawn, so with multiplyQuantityByTag
                        // the tag count is read at trigger time, and a count of 0 gives each
                        // exploder a quantity of 0.
                        if (quantity > 0) {
                            int qty = quantity;
                            if(multiplyQuantityByTag) {
                                qty *= Singleton.Instance.itemManager.GetItemTagCount(tagToMultiply, true, true);
                            }
                            exploder.quantity = qty;
                        }   
                    }

                    // Y SCALE: thinner going downward
                    var t = sectionGO.transform;
                    Vector3 scale = t.localScale;
                    scale.y *= scaleY;
                    t.localScale = scale;

                    // Fret placement between adjacent sections (but NOT before the first note)
                    if (i > 0 && fretPooled != null && prevSectionGO != null)
                    {
                        // The fret sits at the midpoint of the previous and current section
                        // centers, which is their shared edge when both spawned in sequence.
                        Vector3 fretPos = 0.5f * (prevSectionPos + sectionPos);
                        GameObject fretGO = fretPooled.Spawn(fretPos, Quaternion.identity);
                        if (fretGO != null)
                        {
                            _spawnedFrets.Add(fretGO);

                            // Auto-deactivate frets when both adjacent sections go inactive
                            var sentinel = fretGO.GetComponent<FretSentinel>();
                            // The sentinel is added only when the pooled fret lacks one, and its
                            // links are reassigned on every spawn, so a reused fret watches its
                            // new neighbors.
                            if (sentinel == null)
                            {
                                sentinel = fretGO.AddComponent<FretSentinel>();
                            }
                            sentinel.leftSection = prevSectionGO;
                            sentinel.rightSection = sectionGO;
                        }
                    }

                    prevSectionPos = sectionPos;
                    prevSectionGO = sectionGO;
                }
            }
        }
    }

    /// <summary>
    /// Shared static templates; every instance writes its own values into them in GetDescription
    /// just before rendering.
    /// </summary>
    static private SmartDescription descriptionLoc = new SmartDescription {
        templateLoc = new UnityEngine.Localization.LocalizedString {
            TableReference = "Effects",
            TableEntryReference = "guitarEffect.desc"
        }
    };
    static private SmartDescription descriptionLocTag = new SmartDescription {
        templateLoc = new UnityEngine.Localization.LocalizedString {
            TableReference = "Effects",
            TableEntryReference = "guitarEffectTag.desc"
        }
    };

    public override string GetDescription()
    {
        SmartDescription selectedDesc = descriptionLoc;

        // The tag template is picked whenever multiplyQuantityByTag is set, and the tag is written
        // to the description either way.
        if(multiplyQuantityByTag) {
            selectedDesc = descriptionLocTag;
        }
        
        selectedDesc.amount = numberOfStrings;
        selectedDesc.amount2 = bonkPower;
        selectedDesc.specialTag = tagToMultiply;

        return ((LocalizedDescription)selectedDesc).GetDescription(null);
    }

    /// <summary>
    /// Read at spawn time to scale each section's quantity and in GetDescription to pick the tag
    /// template.
    /// </summary>
    public bool multiplyQuantityByTag;
    public SpecialTag tagToMultiply;
    
    /// <summary>
    /// Entries build up across triggers and are cleared only in DestroyItemEffect or pruned while
    /// freezing.
    /// </summary>
    private readonly System.Collections.Generic.List<GameObject> _spawnedSections = new System.Collections.Generic.List<GameObject>();

    // Track spawned frets
    private readonly System.Collections.Generic.List<GameObject> _spawnedFrets = new System.Collections.Generic.List<GameObject>();

    /// <summary>
    /// Walks backward so RemoveAt skips nothing; objects already hidden or destroyed are dropped
    /// from tracking, so unfreezing will not revive sections broken before the freeze.
    /// </summary>
    public override void OnItemFrozen()
    {
        // Drop strings and frets that are already inactive or destroyed; deactivate the rest.
        for (int i = _spawnedSections.Count - 1; i >= 0; i--)
        {
            GameObject go = _spawnedSections[i];
            if (go == null || !go.activeInHierarchy)
            {
                _spawnedSections.RemoveAt(i);
                continue;
            }

            go.SetActive(false);
        }

        for (int i = _spawnedFrets.Count - 1; i >= 0; i--)
        {
            GameObject go = _spawnedFrets[i];
            if (go == null || !go.activeInHierarchy)
            {
                _spawnedFrets.RemoveAt(i);
                continue;
            }

            go.SetActive(false);
        }
    }

    /// <summary>
    /// Reactivates every remaining non-null entry, which after a freeze are just the objects the
    /// freeze itself hid.
    /// </summary>
    public override void OnItemUnfrozen()
    {
        for (int i = 0; i < _spawnedSections.Count; i++)
        {
            GameObject go = _spawnedSections[i];
            if (go == null)
            {
                continue;
            }

            go.SetActive(true);
        }

        for (int i = 0; i < _spawnedFrets.Count; i++)
        {
            GameObject go = _spawnedFrets[i];
            if (go == null)
            {
                continue;
            }

            go.SetActive(true);
        }
    }
}
