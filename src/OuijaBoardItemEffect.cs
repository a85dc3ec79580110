/*
 * Runs a word-spelling board. Each trigger spawns one pooled letter into a row of slots, then
 * scans the row for a dictionary word. GetNextLetter picks each letter: it may force a U after a
 * Q, guarantee a word, choose a greedy word-forming letter or draw by weight, and it may then swap
 * in a vowel. A match starts the ResolveWordSequence coroutine, which blocks spawning, marks the
 * matched letters and pops them into balls using power from ComputeBonkPower, clears the other
 * letters, and packs any survivors to the front. _slots, _nextReplaceIndex and _candidateSlotIndex
 * are shared by these steps, and InitializeItemEffect must run first to build the slots, the
 * dictionary and the weights.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using FMOD.Studio;
using MoreMountains.Feedbacks;
using UnityEngine;
using MoreMountains.Tools;
using UnityEngine.Localization;
using UnityEngine.Serialization;

[System.Serializable]
public partial class OuijaBoardItemEffect : ItemEffect
{
    // ---------- Config ----------
    [Header("Letter Pooling & Layout")]
    public PooledObjectData ouijaLetterPool;

    /// <summary>
    /// Midpoint of the letter row in world units; GetSlotPosition spreads the slots around its x
    /// and puts every letter at its y.
    /// </summary>
    public Vector2 lettersCenter = new Vector2(0f, 3.25f);

    /// <summary>
    /// Full width shared by all slots; each slot gets lettersTotalWidth / numberLetters, e.g. 6 / 7
    /// ≈ 0.857.
    /// </summary>
    public float lettersTotalWidth = 6f;

    /// <summary>
    /// Slot count: sets the size of _slots, the range GetSpawnIndex searches and the capacity of
    /// the board char list.
    /// </summary>
    [Min(1)] public int numberLetters = 7;

    [Header("Ball Spawn")]
    public PooledObjectData ballPool;

    /// <summary>
    /// Ball power used in Constant mode, before the inventory tag multiplier is applied.
    /// </summary>
    public double constantBonkPower = 1f;

    /// <summary>
    /// Power per non-consumable graveyard item in NonConsumableItemsInGraveyard mode; the purple
    /// extra text and the description also use it.
    /// </summary>
    public double graveyardBonkPerItem = 0.5f;
    
    /// <summary>
    /// Chooses how ComputeBonkPower derives its base value.
    /// </summary>
    public BonkPowerMode bonkPowerMode = BonkPowerMode.Constant;

    public enum BonkPowerMode { Constant, NonConsumableItemsInGraveyard }

    [Header("Dictionary")]
    public TextAsset wordDictionary;

    [Range(3, 7)]
    public int minWordLength = 3;

    /// <summary>
    /// When true, Windows also tests sequences that run past the last letter and continue from the
    /// first one.
    /// </summary>
    public bool allowWrap           = false;
    
    /// <summary>
    /// When true, a strictly longer match replaces the first one found; when false, the first match
    /// in window order is kept.
    /// </summary>
    public bool preferLongestMatch = true;

    [Header("SFX")]
    public SFXInfo wordFoundSFX;
    
    /// <summary>
    /// Delays in seconds, used by ResolveWordSequence between marking, clearing, popping and
    /// resuming spawns.
    /// </summary>
    [Header("Word Resolution Timing")]
    public float markDelay = 0.06f;

    public float prePopDelay = 0.15f;

    public float popDelay = 0.06f;

    public float postWordResumeDelay = 0.25f;
    
    // ---------- Detection Options ----------
    [Tooltip("Letter weights used in WeightedByFrequency / tiebreaks (A..Z). Leave null to use defaults.")]
    public float[] letterWeights; 

    /// <summary>
    /// When true, every window is also tested read backwards, so reversed positions can form a
    /// word.
    /// </summary>
    [Header("Detection Options")]
    public bool allowReverse = true;

    // ---------- New Letter Generation Modes ----------
    public enum LetterMode
    {
        UniformRandom,                // old behavior (A–Z uniform)
        WeightedByFrequency,          // English letter frequency
        DictionaryAwareGreedy,        // pick the letter that creates the most current words
        GuaranteeEveryNSpawns         // guarantee at least one word every N letters
    }

    /// <summary>
    /// Selects the branch GetNextLetter takes; the forced U after a Q is checked before any mode.
    /// </summary>
    [Header("Letter Generation")]
    public LetterMode letterMode = LetterMode.DictionaryAwareGreedy;

    [Tooltip("If true, increase the odds of vowels when board is vowel-starved.")]
    public bool enforceVowelMix = true;

    /// <summary>
    /// Target share of vowels on the board, with Y counted as a vowel; MaybeBiasVowels nudges only
    /// while the measured ratio is below it.
    /// </summary>
    [Range(0f, 1f)]
    public float desiredVowelRatio = 0.33f; // ~1/3

    [Tooltip("Automatically spawn a 'U' immediately after a 'Q' (classic English).")]
    public bool autoUAfterQ = true;

    /// <summary>
    /// With N = 7, the guarantee is tried once six spawns have passed without a word, because the
    /// counter is read before it is bumped for the new letter.
    /// </summary>
    [Tooltip("Guarantee at least one word every N spawns (only used in GuaranteeEveryNSpawns mode).")]
    [Min(2)]
    public int guaranteeEveryN = 7;
    
    // ---------- Inventory-based multiplier (by Item.itemTag) ----------
    [Header("Inventory Tag Multiplier")]
    [Tooltip("If enabled, multiply ball power by the number of items in the player's inventory whose Item.itemTag.ToString() matches the tag name below.")]
    public bool multiplyByInventoryTagCount = false;

    [Tooltip("Name of the SpecialTag to match (compared to Item.itemTag.ToString(), case-insensitive).")]
    public SpecialTag inventoryTag;

    [Tooltip("If true, include Perk items in the tag count (uses ItemManager.GetItemsAndPerks). Otherwise only normal inventory slots.")]
    public bool includePerkItemsForTag;

    [Tooltip("Multiply the tag count by this amount before applying (e.g., 0.5 means every 2 items adds x1).")]
    public double inventoryTagMultiplierPerItem = 1.0;

    [Tooltip("If true, the final multiplier is clamped so it is never less than 1.0.")]
    public bool clampMultiplierMinOne = true;
    
    // ---------- State ----------
    private readonly List<OuijaLetter> _slots = new List<OuijaLetter>();
    /// <summary>
    /// Next slot to overwrite once every slot holds an active letter; reset to 0 after each
    /// resolved word.
    /// </summary>
    private int _nextReplaceIndex = 0;
    /// <summary>
    /// Y counts as a vowel when MaybeBiasVowels measures the board, but the vowels it injects are
    /// only A, E, I, O and U.
    /// </summary>
    private static readonly HashSet<char> Vowels = new() { 'A','E','I','O','U','Y' };
    
    // authoritative set + trie of words
    private HashSet<string> _dict;                         // fast membership check
    /// <summary>
    /// Built from the same words as _dict; FindBestMatch checks membership through _dict.
    /// </summary>
    private OuijaBoardItemEffect.Trie _trie;
    /// <summary>
    /// Reset at initialisation and whenever a word is found; bumped after every spawned letter.
    /// </summary>
    private int spawnsSinceLastWord = 0;                   // for GuaranteeEveryNSpawns mode
    /// <summary>
    /// Cleared for the whole ResolveWordSequence run, so triggers during the animation add no
    /// letters.
    /// </summary>
    private bool _spawningEnabled = true;                  // turn off spawns while we resolve a word
    /// <summary>
    /// Set by SpawnLetter when a Q is placed and consumed by the next GetNextLetter call.
    /// </summary>
    private bool _injectForcedU = false;                   // force a 'U' after a 'Q'
    /// <summary>
    /// Written by GetNextLetter and read by CountWordsIfAdded and WouldCreateWordWith, which
    /// substitute each candidate letter at this position.
    /// </summary>
    private int _candidateSlotIndex = 0;                   // slot the letter being chosen will occupy

    /// <summary>
    /// These static description templates are shared by every instance; GetDescription writes its
    /// amounts into them right before rendering.
    /// </summary>
    private static SmartDescription ouijaBoardDesc = new SmartDescription
    {
        templateLoc = new LocalizedString("Effects", "ouijaBoard.desc")
    };

    private static SmartDescription ouijaBoardHoloDesc = new SmartDescription
    {
        templateLoc = new LocalizedString("Effects", "ouijaBoardHolo.desc")
    };
    
    // ======================================================================
    // Lifecycle
    // ======================================================================

    public override void InitializeItemEffect()
    {
        base.InitializeItemEffect();
        // Slots are built before any spawn, so index lookups find null entries instead of running
        // past the end of the list.
        BuildOrResizeSlotsArray();
        LoadDictionary();
        // Weights must exist before any weighted draw or greedy tie-break reads them.
        EnsureLetterWeights();
        spawnsSinceLastWord = 0;
        _injectForcedU = false;
        // Fills the extra text once now; the graveyard event then refreshes it whenever an item is
        // added.
        UpdateItemText(null);
        ItemGraveyard.ItemAddedToGraveyardEvent += UpdateItemText;
    }

    public override void DestroyItemEffect()
    {
        base.DestroyItemEffect();
        // Deactivating each letter hands it back to the pool; the list is then emptied, so later
        // spawns append new entries.
        foreach (var l in _slots)
        {
            if (l != null && l.gameObject.activeInHierarchy) l.gameObject.SetActive(false);
        }
        _slots.Clear();
        // Removes the handler added in InitializeItemEffect, so a destroyed effect stops updating
        // the text.
        ItemGraveyard.ItemAddedToGraveyardEvent -= UpdateItemText;
    }
    
    /// <summary>
    /// Shows the graveyard-based power in purple, e.g. 4 items × 0.5 = 2; with the tag option on,
    /// it is also multiplied by the tag count, so 3 tagged items show 6. The item argument is not
    /// read.
    /// </summary>
    void UpdateItemText(Item item)
    {
        if (multiplyByInventoryTagCount)
        {
            owningItem.SetExtraText("<color=purple>" + (((Singleton.Instance.itemGraveyard.GetNonConsumableItemCount() * graveyardBonkPerItem) * Singleton.Instance.itemManager.GetItemTagCount(inventoryTag, includeNormalItems: true, includePerks: true))) + "</color>", true);
            return;
        }
        owningItem.SetExtraText("<color=purple>" + ((Singleton.Instance.itemGraveyard.GetNonConsumableItemCount() * graveyardBonkPerItem)) + "</color>", true);
    }

    public override void TriggerItemEffect(TriggerContext tc)
    {
        // Triggers are ignored while a word is resolving.
        if (!_spawningEnabled) return;

        // Spawn one new letter into the next slot
        SpawnLetter();

        // After each spawn, try to detect a word.
        TryDetectAndResolveWord();
    }

    /// <summary>
    /// amount carries the minimum word length, amount2 the graveyard count and amount3 the per-item
    /// power; the holo template is chosen when the tag multiplier is on.
    /// </summary>
    public override string GetDescription() {
        var loc = ouijaBoardDesc;
        if (multiplyByInventoryTagCount) loc = ouijaBoardHoloDesc;
        loc.amount = minWordLength;
        loc.amount2 = Singleton.Instance.itemGraveyard.GetNonConsumableItemCount();
        loc.amount3 = (float)graveyardBonkPerItem;
        loc.specialTag = inventoryTag;
        return loc.GetDescription();
    }

    // ======================================================================
    // Spawning letters
    // ======================================================================

    void SpawnLetter()
    {
        // Without a pool asset or pool manager no letter spawns, but TriggerItemEffect still runs
        // detection on the current board.
        if (ouijaLetterPool == null || GameSingleton.Instance?.objectPoolManager == null) return;

        // An empty slot is preferred; only a full row overwrites a letter, in rotating order.
        int spawnIndex = GetSpawnIndex();

        // EXPLICIT RECYCLE: if that slot already had a letter, disable it so pool reclaims it.
        if (spawnIndex < _slots.Count && _slots[spawnIndex] != null && _slots[spawnIndex].gameObject.activeInHierarchy)
        {
            _slots[spawnIndex].gameObject.SetActive(false); // pool will reclaim instance
        }

        Vector3 slotPosition = GetSlotPosition(spawnIndex);

        // Spawn new instance from pool
        var go = GameSingleton.Instance.objectPoolManager.Spawn(ouijaLetterPool, slotPosition);
        // GetNextLetter below runs after the slot's old letter was deactivated and before the new
        // one is stored, so candidate scoring sees the board without that slot.
        var letter = go.GetComponent<OuijaLetter>();
        if (letter != null)
        {
            letter.transform.position = slotPosition;

            // pick the next letter via the chosen generation mode
            char nextChar = GetNextLetter(spawnIndex);

            // If Q and autoUAfterQ, we’ll inject a following 'U' once.
            if (autoUAfterQ && nextChar == 'Q') _injectForcedU = true;

            letter.SetChar(nextChar);

            // store current slot
            if (spawnIndex >= _slots.Count) _slots.Add(letter);
            else _slots[spawnIndex] = letter;

            // Counted only when the spawned object has an OuijaLetter; the guarantee check in
            // GetNextLetter reads this counter.
            spawnsSinceLastWord++;
        }
    }

    // ======================================================================
    // Word detection & resolution
    // ======================================================================

    void TryDetectAndResolveWord()
    {
        // With no dictionary words no match is possible, so scanning is skipped.
        if (_dict == null || _dict.Count == 0) return;

        // Empty and inactive slots are skipped, so positions in this list count only the active
        // letters, in slot order.
        var chars = CurrentBoardChars();
        if (chars.Count == 0) return;
        
        // Look for substrings of length [minWordLength..7] (reading order)
        var (matchedIndices, matchedWord) = FindBestMatch(chars);
        // On a match the guarantee counter resets, the sound and feedbacks play, and the sequence
        // coroutine runs on the owning item; if owningItem is null the sequence does not start.
        if (matchedIndices != null && matchedWord != null)
        {
            spawnsSinceLastWord = 0;
            wordFoundSFX?.Play();
            owningItem?.itemWrapper?.triggerFeel?.PlayFeedbacks();
            owningItem?.StartCoroutine(ResolveWordSequence(matchedIndices));
        }
    }

    /// <summary>
    /// Runs the word animation over several frames; matchedIndices are used as indices into _slots.
    /// </summary>
    IEnumerator ResolveWordSequence(List<int> matchedIndices)
    {
        // Block additional spawns until we resume
        _spawningEnabled = false;

        // 1) Visually mark matched letters one-by-one (optional)
        foreach (int idx in matchedIndices)
        {
            // Missing or inactive letters are skipped without waiting markDelay.
            var l = SafeGetSlot(idx);
            if (l != null && l.gameObject.activeInHierarchy)
            {
                l.LetterIsPartOfWord();
                yield return new WaitForSeconds(markDelay);
            }
        }
        
        // Clear NON-matching visible slots now (off-list only)
        var matchedSet = new HashSet<int>(matchedIndices);
        // Every active letter outside the word is removed now, so only the matched letters remain
        // for the pop step.
        for (int pos = 0; pos < _slots.Count; pos++)
        {
            if (!matchedSet.Contains(pos) && _slots[pos] != null && _slots[pos].gameObject.activeInHierarchy)
            {
                _slots[pos].gameObject.SetActive(false);
                _slots[pos] = null;
            }
        }
        
        // Optional flash/beat before popping
        if (prePopDelay > 0f) yield return new WaitForSeconds(prePopDelay);

        // 2) Pop all matched letters
        double power = ComputeBonkPower();
        // Power is computed once before the loop, so every letter of a word pops with the same
        // value even if the graveyard or inventory changes during the delays.
        foreach (int idx in matchedIndices)
        {
            var l = SafeGetSlot(idx);
            if (l != null)
            {
                l.PopLetter(power, ballPool);
                yield return new WaitForSeconds(popDelay);
                // Nulling the slot after the pop keeps the popped letter out of later scans and
                // lets GetSpawnIndex reuse the slot.
                _slots[idx] = null; // popped → cannot be part of future words
            }
        }

        // Wait a hair, then clear the “string” & resume spawns
        yield return new WaitForSeconds(postWordResumeDelay);
        // Replacement restarts at slot 0, and survivors are packed to the front before spawning is
        // allowed again.
        _nextReplaceIndex = 0;
        CompactNullsToFront();
        _spawningEnabled = true;
    }

    /// <summary>
    /// Example in graveyard mode: 4 non-consumable items × 0.5 = 2.0, then a tag count of 3 gives
    /// 6.0.
    /// </summary>
    double ComputeBonkPower()
    {
        double basePower;

        if (bonkPowerMode == BonkPowerMode.NonConsumableItemsInGraveyard)
        {
            int count = 0;
            var gy = Singleton.Instance?.itemGraveyard;
            // A missing graveyard or a thrown exception leaves count at 0, which gives zero base
            // power.
            if (gy != null) { try { count = gy.GetNonConsumableItemCount(); } catch { count = 0; } }
            basePower = count * graveyardBonkPerItem;
        }
        else
        {
            basePower = constantBonkPower;
        }

        // apply tag-based multiplier
        basePower = ApplyInventoryTagMultiplier(basePower);
        return basePower;
    }

    
    /// <summary>
    /// Multiplies by the raw tag count over normal items and perks; a count of 0 makes the power 0.
    /// </summary>
    private double ApplyInventoryTagMultiplier(double power)
    {
        if (!multiplyByInventoryTagCount) return power;

        var count = (double)Singleton.Instance.itemManager.GetItemTagCount(inventoryTag, includeNormalItems: true, includePerks: true);
        
        // apply
        return power * count;
    }

    // ======================================================================
    // Positions & helpers
    // ======================================================================

    int GetSpawnIndex()
    {
        // prefer empty index
        for (int i = 0; i < numberLetters; i++)
        {
            // A slot is free when its index is past the list end, when it is null, or when it
            // holds an inactive letter.
            if (i >= _slots.Count || _slots[i] == null || !_slots[i].gameObject.activeInHierarchy)
                return i;
        }

        // all filled → rotate the replacement pointer
        int next = _nextReplaceIndex % numberLetters;
        // With 7 slots all full and the pointer at 6, slot 6 is returned and the pointer wraps to
        // 0.
        _nextReplaceIndex = (next + 1) % numberLetters;
        return next;
    }

    /// <summary>
    /// Example: 7 slots, width 6 and center x 0 give a slot width of ≈0.857 and a left edge of −3,
    /// so slot 0 sits at x ≈ −2.571 and slot 6 at x ≈ 2.571.
    /// </summary>
    Vector3 GetSlotPosition(int i)
    {
        // evenly spaced across total width, left → right
        float slotWidth = (numberLetters <= 1) ? 0f : (lettersTotalWidth / numberLetters);
        float leftmost  = lettersCenter.x - (lettersTotalWidth * 0.5f);

        // center each letter inside its slot
        float x = (numberLetters <= 1)
            ? lettersCenter.x
            : leftmost + (slotWidth * (i + 0.5f));

        return new Vector3(x, lettersCenter.y, 0f);
    }

    // ======================================================================
    // Dictionary & matching
    // ======================================================================

    void BuildOrResizeSlotsArray()
    {
        // Fills the list with numberLetters nulls so every slot index is valid before the first
        // spawn.
        _slots.Clear();
        for (int i = 0; i < numberLetters; i++) _slots.Add(null);
        _nextReplaceIndex = 0;
    }

    /// <summary>
    /// Keeps minWordLength inside the 3 to 7 window lengths that Windows generates.
    /// </summary>
    void OnValidate()
    {
        // keep values sane in inspector
        minWordLength = Mathf.Clamp(minWordLength, 3, 7);

        // discard weight arrays of the wrong length
        if (letterWeights != null && letterWeights.Length != 26) letterWeights = null;
    }
    
    void LoadDictionary()
    {
        _dict = new HashSet<string>();

        // A missing or empty asset gives an empty set and trie, which makes
        // TryDetectAndResolveWord return early.
        if (wordDictionary == null || string.IsNullOrEmpty(wordDictionary.text))
        {
            _trie = new Trie(_dict); // empty
            return;
        }

        // Text starting with '{' is read as the keys of a JSON object; anything else is read line
        // by line.
        string raw = wordDictionary.text.Trim();
        if (raw.Length > 0 && raw[0] == '{')
            ParseJsonKeysInto(_dict, raw);
        else
            ParseLinesInto(_dict, raw);
        _trie = new Trie(_dict);
    }
    
    /// <summary>
    /// Returns list of chars for each populated slot in reading order.
    /// </summary>
    List<char> CurrentBoardChars()
    {
        var chars = new List<char>(numberLetters);
        for (int i = 0; i < numberLetters; i++)
        {
            var l = SafeGetSlot(i);
            // Inactive letters are skipped, so a gap between letters closes up in the returned
            // list.
            if (l != null && l.gameObject.activeInHierarchy)
                chars.Add(l.GetChar());
        }
        return chars;
    }

    OuijaLetter SafeGetSlot(int i)
    {
        // Out-of-range indices give null instead of throwing.
        if (i >= 0 && i < _slots.Count) return _slots[i];
        return null;
    }
    
    /// <summary>
    /// Moves active letters to the front in their original order and leaves every null or inactive
    /// slot at the back; e.g. [A, null, B] becomes [A, B, null].
    /// </summary>
    void CompactNullsToFront()
    {
        // Reads from a snapshot, so writes into _slots cannot overwrite entries that have not been
        // read yet.
        var arr = _slots.ToArray();
        int write = 0;
        for (int read = 0; read < arr.Length; read++)
        {
            if (arr[read] != null && arr[read].gameObject.activeInHierarchy)
                _slots[write++] = arr[read];
        }
        while (write < _slots.Count) _slots[write++] = null;
    }
    
    void EnsureLetterWeights()
    {
        // A valid 26-entry array, with index 0 for A, is kept as set in the inspector; otherwise
        // the defaults are assigned.
        if (letterWeights != null && letterWeights.Length == 26) return;

        // English-ish frequencies (rough percentages). Relative weights are fine.
        // A:8.5 B:2.1 C:4.2 D:6.5 E:12.7 F:2.2 G:2.0 H:6.1 I:7.0 J:0.2 K:0.8 L:4.0
        // M:2.5 N:6.7 O:7.5 P:1.9 Q:0.1 R:6.0 S:6.3 T:9.1 U:2.8 V:1.0 W:2.4 X:0.2 Y:2.0 Z:0.1
        letterWeights = new[]
        {
            8.5f, 2.1f, 4.2f, 6.5f, 12.7f, 2.2f, 2.0f, 6.1f, 7.0f, 0.2f, 0.8f, 4.0f,
            2.5f, 6.7f, 7.5f, 1.9f, 0.1f, 6.0f, 6.3f, 9.1f, 2.8f, 1.0f, 2.4f, 0.2f, 2.0f, 0.1f
        };
    }
    
    // ====== Trie ======
    class Trie
    {
        /// <summary>
        /// Each node has one child per letter A–Z; isWord marks the end of an inserted word.
        /// </summary>
        class Node { public bool isWord; public readonly Node[] next = new Node[26]; }
        private readonly Node root = new();

        public Trie(IEnumerable<string> words)
        {
            foreach (var w in words) Insert(w);
        }

        void Insert(string w)
        {
            var n = root;
            for (int i = 0; i < w.Length; i++)
            {
                // Only uppercase A–Z maps into 0..25; a word with any other character stops
                // inserting at that point and is never marked as a word.
                int k = w[i] - 'A';
                if (k < 0 || k >= 26) return;
                n.next[k] ??= new Node();
                n = n.next[k];
            }
            n.isWord = true;
        }

        /// <summary>
        /// Walks one node per character and succeeds only if the final node ends a word; HasPrefix
        /// below needs only the path to exist.
        /// </summary>
        public bool HasWord(string w)
        {
            var n = root;
            for (int i = 0; i < w.Length; i++)
            {
                int k = w[i] - 'A';
                if (k < 0 || k >= 26) return false;
                n = n.next[k];
                if (n == null) return false;
            }
            return n.isWord;
        }

        public bool HasPrefix(string p)
        {
            var n = root;
            for (int i = 0; i < p.Length; i++)
            {
                int k = p[i] - 'A';
                if (k < 0 || k >= 26) return false;
                n = n.next[k];
                if (n == null) return false;
            }
            return true;
        }
    }

    // window generation: returns list of sequences (unique positions) to test
    IEnumerable<(List<int> idxs, string word)> Windows(List<char> chars)
    {
        // Lengths run from 3 to 7, capped by the letter count; e.g. 4 letters with wrap on give
        // start 2, length 3 as positions 2, 3, 0.
        int N = chars.Count;
        if (N == 0) yield break;

        // enumerate all windows without duplicates
        for (int start = 0; start < N; start++)
        {
            for (int len = 3; len <= 7 && len <= N; len++)
            {
                // Windows that fit before the end are plain ranges; windows that would run past it
                // are produced only when allowWrap is on.
                if (start + len - 1 < N) // no wrap
                {
                    var idxs = Enumerable.Range(start, len).ToList();
                    yield return (idxs, Build(idxs));
                    if (allowReverse)
                    {
                        // A reversed copy keeps its positions, so a backward word still maps to
                        // its slots.
                        var r = new List<int>(idxs); r.Reverse();
                        yield return (r, Build(r));
                    }
                }
                else if (allowWrap)
                {
                    var idxs = new List<int>(len);
                    for (int i = 0; i < len; i++) idxs.Add((start + i) % N);
                    yield return (idxs, Build(idxs));
                    if (allowReverse)
                    {
                        var r = new List<int>(idxs); r.Reverse();
                        yield return (r, Build(r));
                    }
                }
            }
        }

        // Local helper that reads chars at the given positions, in list order.
        string Build(List<int> idc) => new string(idc.Select(k => chars[k]).ToArray());
    }

    /// <summary>
    /// Searches letter windows for dictionary words, optionally preferring longer ones.
    /// Returns the window we resolve (POSITION list) when found.
    /// </summary>
    (List<int> idxs, string word) FindBestMatch(List<char> chars)
    {
        List<int> outIdx = null;
        string outWord = null;

        foreach (var (idxs, w) in Windows(chars))
        {
            // Windows are always at least 3 long, so this filter matters only when minWordLength
            // is above 3.
            if (w.Length < minWordLength) continue;
            if (!_dict.Contains(w)) continue;

            // The first hit is kept; later hits replace it only when they are longer and
            // preferLongestMatch is on. Equal-length ties therefore go to the earliest window:
            // lower start first, then shorter length, then forward before reverse.
            if (outWord == null) { outWord = w; outIdx = idxs; }
            else if (preferLongestMatch && w.Length > outWord.Length) { outWord = w; outIdx = idxs; }
        }
        return (outIdx, outWord);
    }
    
    // ======================================================================
    // Letter generation modes
    // ======================================================================

    char GetNextLetter(int targetSlotIndex)
    {
        // Stored for the scoring helpers, which place each candidate letter at this position in
        // the board list.
        _candidateSlotIndex = targetSlotIndex;
        // 1) Forced 'U' after Q
        if (_injectForcedU)
        {
            // The forced U wins over every mode and skips the vowel nudge.
            _injectForcedU = false;
            return 'U';
        }

        // 2) Guarantee every N spawns
        if (letterMode == LetterMode.GuaranteeEveryNSpawns)
        {
            // Once the counter reaches N − 1, the alphabetically first letter that makes a word is
            // returned without the vowel nudge; if no letter does, the normal mode choice runs.
            if (spawnsSinceLastWord >= guaranteeEveryN - 1 &&
                TryCompleteAnyWord(out char pick))
            {
                return pick;
            }
        }

        switch (letterMode)
        {
            case LetterMode.DictionaryAwareGreedy:
            {
                if (TryBestGreedyLetter(out char best))
                    return MaybeBiasVowels(best);
                // When no letter forms a word, a frequency-weighted draw is used instead.
                return MaybeBiasVowels(WeightedRandom());
            }

            case LetterMode.WeightedByFrequency:
            {
                return MaybeBiasVowels(WeightedRandom());
            }

            case LetterMode.GuaranteeEveryNSpawns:
            {
                if (TryBestGreedyLetter(out char best2))
                    return MaybeBiasVowels(best2);
                return MaybeBiasVowels(WeightedRandom());
            }

            case LetterMode.UniformRandom:
            default:
                // Uniform mode still passes through the vowel nudge.
                return MaybeBiasVowels(RandomUppercase());
        }
    }
    
    bool TryCompleteAnyWord(out char letter)
    {
        // An empty board returns false, so the guarantee never applies to the first letter.
        letter = 'A';
        var chars = CurrentBoardChars();
        if (chars.Count == 0) return false;

        // Letters are tried from A to Z, so the first word-forming letter in alphabetical order is
        // chosen.
        for (char c = 'A'; c <= 'Z'; c++)
        {
            if (WouldCreateWordWith(c)) { letter = c; return true; }
        }
        return false; // fall back to greedy/weighted
    }
    
    bool TryBestGreedyLetter(out char bestLetter)
    {
        bestLetter = 'A';
        int best = -1;

        // Scores are only 0 or 1, so the pick is the highest-weighted letter among those that form
        // a word; with the default weights that is E whenever E works.
        for (char c = 'A'; c <= 'Z'; c++)
        {
            int score = CountWordsIfAdded(c);
            if (score > best)
            {
                best = score;
                bestLetter = c;
            }
            else if (score == best && best >= 0)
            {
                // tie-break by english-ish frequency
                var currentFreq = letterWeights[bestLetter - 'A'];
                var candidateFreq = letterWeights[c - 'A'];
                if (currentFreq < candidateFreq) bestLetter = c;
            }
        }

        return best > 0; // only return true if adding it creates ≥1 word
    }

    int CountWordsIfAdded(char c)
    {
        var chars = CurrentBoardChars();

        // Insert/replace at the target spawn index.
        int spawnIndex = _candidateSlotIndex;
        // When the target index is at or past the end of the list, the candidate is appended
        // instead.
        if (spawnIndex < chars.Count) chars[spawnIndex] = c;
        else chars.Add(c);

        // Returns 1 if any word exists on the changed board and 0 otherwise, including words that
        // were already there without the candidate.
        int count = 0;
        var (_, w) = FindBestMatch(chars);
        if (w != null) count++; // count 1 if at least one word exists
        return count;
    }

    /// <summary>
    /// Makes the same substitution as CountWordsIfAdded and returns whether any word exists.
    /// </summary>
    bool WouldCreateWordWith(char c)
    {
        var chars = CurrentBoardChars();
        int spawnIndex = _candidateSlotIndex;
        if (spawnIndex < chars.Count) chars[spawnIndex] = c;
        else chars.Add(c);

        var (_, w) = FindBestMatch(chars);
        return w != null;
    }

    char MaybeBiasVowels(char proposed)
    {
        if (!enforceVowelMix) return proposed;

        var chars = CurrentBoardChars();
        // Max keeps the divisor at least 1; an empty board has a ratio of 0, which is below any
        // positive target.
        int total = Mathf.Max(1, chars.Count);
        // Example: 6 letters with one vowel give 0.167, below 0.33, so half the time the proposal
        // is swapped for a vowel.
        int vowels = chars.Count(ch => Vowels.Contains(ch));
        float ratio = vowels / (float)total;

        if (ratio < desiredVowelRatio && Random.value < 0.5f) // 50% nudge
        {
            var options = new[] { 'A', 'E', 'I', 'O', 'U' };
            // The swap can override a greedy word-forming pick; vowels are drawn by letterWeights,
            // so E is the likeliest.
            return WeightedPick(options);
        }

        return proposed;
    }

    char WeightedRandom()
    {
        float sum = 0f;
        for (int i = 0; i < 26; i++) sum += letterWeights[i];
        float r = Random.value * sum;

        // Cumulative draw: each weight is subtracted until r reaches 0; the E fallback covers
        // rounding that leaves r slightly above 0.
        for (int i = 0; i < 26; i++)
        {
            r -= letterWeights[i];
            if (r <= 0f) return (char)('A' + i);
        }
        return 'E';
    }

    char WeightedPick(IList<char> options)
    {
        float sum = 0f;
        for (int i = 0; i < options.Count; i++) sum += letterWeights[options[i] - 'A'];
        // Same cumulative draw restricted to the options, falling back to the first option.
        float r = Random.value * sum;

        for (int i = 0; i < options.Count; i++)
        {
            r -= letterWeights[options[i] - 'A'];
            if (r <= 0f) return options[i];
        }
        return options[0];
    }

    char RandomUppercase()
    {
        // The integer Range excludes its maximum, so 'Z' + 1 makes Z reachable.
        var letter = Random.Range((int)'A', (int)'Z' + 1);
        return (char)letter;
    }
}
