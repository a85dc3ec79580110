/*
 * Shows a short-lived speech bubble above this object when it spawns, collides or receives one of
 * three game-state events. Every trigger goes through TryPlayFromList, which checks the
 * bounce-state filter and a shared cooldown, then picks a random SmartDescription from that
 * trigger's list. It can fill the description's {object} with a random localized name or its
 * {stringIn} with a random word from a per-language JSON file. It renders the text and passes it
 * to SpeechBubbleManager. The cooldown timestamp is the only state shared between triggers, so one
 * bubble from any source blocks all other sources until it runs out.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

public class SpeechBubbleSpawner : MonoBehaviour, ISpawnBehavior
{
    [Header("Smart Descriptions")]
    [Tooltip("Played when this pooled object is spawned (ISpawnBehavior.OnSpawn).")]
    public List<SmartDescription> onSpawnDescriptions = new List<SmartDescription>();

    [Tooltip("Played when the board finishes populating (GSM.BoardFinishedPopulatingAction).")]
    public List<SmartDescription> onBoardPopulatedDescriptions = new List<SmartDescription>();

    [Tooltip("Played when entering the aim state (GSM.EnteringAimStateAction).")]
    public List<SmartDescription> onAimStateEnteredDescriptions = new List<SmartDescription>();

    [Tooltip("Played when the round goal is hit/over-hit (GSM.RoundGoalOverHitEvent).")]
    public List<SmartDescription> onRoundGoalHitDescriptions = new List<SmartDescription>();

    [Tooltip("Played when this object collides, if collision filters pass.")]
    public List<SmartDescription> onCollisionDescriptions = new List<SmartDescription>();

    [Header("Description Object / String")]
    [Tooltip("How to inject dynamic content into these SmartDescriptions.\n" +
             "- None: no extra injection\n" +
             "- RandomItemFromInventory: sets {object}\n" +
             "- RandomLocalizedString: sets {object}\n" +
             "- RandomFromJson: sets stringIn -> {stringIn}")]
    public DescriptionObjectMode descriptionObjectMode = DescriptionObjectMode.None;

    [Tooltip("Used when DescriptionObjectMode is RandomLocalizedString (fills {object}).")]
    public List<LocalizedString> randomObjectLocalizedStrings = new List<LocalizedString>();

    [Tooltip("Used when DescriptionObjectMode is RandomFromJson.\n" +
             "Each JSON should be a JSON array of strings, e.g. [\"cabbages\",\"pumpkins\"].\n" +
             "Templates should use {stringIn}.")]
    public List<RandomObjectJsonEntry> randomObjectJsonPerLanguage = new List<RandomObjectJsonEntry>();

    [Header("UI / Position")]
    [Tooltip("Offset from this transform's position where the bubble will appear.")]
    public Vector2 offset = Vector2.zero;

    [Tooltip("Optional override for the parent RectTransform. If null, SpeechBubbleManager's defaultParent is used.")]
    public Transform parentOverride;

    [Header("Bubble Appearance")]
    [Tooltip("Color of the speech bubble background.")]
    public Color bubbleColor = Color.white;
    [Tooltip("Color of the speech bubble text.")]
    public Color textColor = Color.black;

    [Header("Collision Settings")]
    [Tooltip("Enable/disable collision-triggered bubbles.")]
    public bool enableCollisionBubbles = true;

    [Tooltip("Only collisions with objects whose layer is in this mask will trigger a bubble.")]
    public LayerMask collisionLayerMask = ~0;

    [Tooltip("If true, only collisions involving a Ball component will trigger a bubble.")]
    public bool ballOnly = false;

    [Header("Bubble Lifetime")]
    [Tooltip("Lifetime of spawned speech bubbles in seconds.")]
    public float bubbleDuration = 3f;

    [Header("Cooldown")]
    [Tooltip("Minimum time (in seconds, unscaled) between any two bubbles from this spawner.")]
    public float cooldownDuration = 2f;

    [Header("State Filters")]
    [Tooltip("If true, do not spawn speech bubbles while GameStateMachine.IsInBounceState() is true.")]
    public bool skipWhileInBounceState = true;

    // Entry for JSON-based words per language
    [System.Serializable]
    public class RandomObjectJsonEntry
    {
        [Tooltip("JSON file containing an array of words/phrases to inject as stringIn.\nExample: [\"cabbages\",\"pumpkins\",\"turnips\"]")]
        public TextAsset jsonFile;

        [Tooltip("Locale code for this JSON, e.g. \"en\", \"fr\", \"ja\", \"zh-Hans\".")]
        public string localeCode = "en";
    }

    [System.Serializable]
    private class StringArrayWrapper
    {
        public string[] entries;
    }

    public enum DescriptionObjectMode
    {
        None,
        RandomItemFromInventory,
        RandomLocalizedString,
        RandomFromJson
    }

    /// <summary>
    /// Earliest unscaled time at which another bubble may appear. It starts at 0, so the first
    /// trigger is never blocked, and it is moved forward only after a bubble is actually spawned.
    /// </summary>
    private float _nextAllowedTime;

    private void OnEnable()
    {
        // The game-state events are static, so they are subscribed here and removed again in
        // OnDisable. A disabled or pooled instance then stops reacting and is not kept referenced
        // by the event.
        GameStateMachine.BoardFinishedPopulatingAction += HandleBoardPopulated;
        GameStateMachine.EnteringAimStateAction        += HandleAimStateEntered;
        GameStateMachine.RoundGoalOverHitEvent         += HandleRoundGoalHit;
    }

    private void OnDisable()
    {
        GameStateMachine.BoardFinishedPopulatingAction -= HandleBoardPopulated;
        GameStateMachine.EnteringAimStateAction        -= HandleAimStateEntered;
        GameStateMachine.RoundGoalOverHitEvent         -= HandleRoundGoalHit;
    }

    // Called by the pooling system via ISpawnBehavior when this object is spawned
    public void OnSpawn()
    {
        TryPlayFromList(onSpawnDescriptions);
    }

    private void HandleBoardPopulated()
    {
        TryPlayFromList(onBoardPopulatedDescriptions);
    }

    private void HandleAimStateEntered()
    {
        TryPlayFromList(onAimStateEnteredDescriptions);
    }

    /// <summary>
    /// The overshoot multiplier is not used; any over-hit plays the same list.
    /// </summary>
    private void HandleRoundGoalHit(double overMult)
    {
        TryPlayFromList(onRoundGoalHitDescriptions);
    }

    private void OnCollisionEnter2D(Collision2D collision)
    {
        if (!enableCollisionBubbles)
            return;

        // Layer test: the other object's layer becomes one bit. For layer 8 that is 1 << 8 = 256,
        // and the bubble is skipped unless that bit is set in the mask. The default mask ~0 has
        // every bit set, so every layer passes.
        GameObject other = collision.gameObject;

        // Layer filter
        if ((collisionLayerMask.value & (1 << other.layer)) == 0)
            return;

        // Optional ball-only filter
        if (ballOnly)
        {
            // The object counts as a ball if either the other GameObject or
            // collision.otherCollider carries a Ball component.
            bool isBall = other.GetComponent<Ball>() != null ||
                          collision.otherCollider.GetComponent<Ball>() != null;
            if (!isBall) return;
        }

        TryPlayFromList(onCollisionDescriptions);
    }

    // -------------------------------------------------------------------------
    // Core spawn
    // -------------------------------------------------------------------------

    private void TryPlayFromList(List<SmartDescription> list)
    {
        // The cheap checks run first: empty list, bounce state, then cooldown. A rejected trigger
        // does no random picking and does not touch the cooldown.
        if (list == null || list.Count == 0)
            return;

        // State filter: bounce
        if (skipWhileInBounceState && GameStateMachine.IsInBounceState())
            return;

        // Unscaled time keeps the cooldown running while Time.timeScale is 0 or slowed. With
        // cooldownDuration 2, a bubble at t = 10 blocks every trigger until t = 12.
        if (Time.unscaledTime < _nextAllowedTime)
            return;

        // Pick a random non-null description from this list
        SmartDescription desc = null;
        // Up to 16 random draws are made to skip null slots. A list that is mostly nulls can still
        // come up empty, and then nothing is shown.
        int safety = 0;
        while (safety < 16)
        {
            safety++;
            desc = list[Random.Range(0, list.Count)];
            if (desc != null) break;
        }
        if (desc == null) return;

        LocalizedString objLoc = null;
        string jsonObjectString = null;

        // Only one kind of injection happens per call: JSON mode fills stringIn, and every other
        // mode goes through GetDescriptionObjectLoc, which returns null for None.
        if (descriptionObjectMode == DescriptionObjectMode.RandomFromJson)
        {
            jsonObjectString = GetRandomJsonWordForCurrentLocale();
        }
        else
        {
            objLoc = GetDescriptionObjectLoc();
        }

        // For LocalizedString-based {object}
        if (objLoc != null && !objLoc.IsEmpty)
        {
            // The chosen name is written onto the shared description and is not reset afterwards.
            // It stays there until a later call overwrites it.
            desc.objectLoc = objLoc;
        }

        // For JSON-based {stringIn}
        string originalStringIn = null;
        bool changedStringIn = false;
        if (!string.IsNullOrEmpty(jsonObjectString))
        {
            // The configured stringIn is saved so it can be put back once the text is built.
            originalStringIn = desc.stringIn;
            desc.stringIn = jsonObjectString;
            changedStringIn = true;
        }

        // The text is generated while the injected word is in place, so {stringIn} resolves to the
        // JSON word for this call only.
        string text = desc.GetDescription(this);

        // Restore stringIn if we changed it
        if (changedStringIn)
        {
            // Putting the old value back keeps the list entry's own stringIn for later triggers
            // and other modes.
            desc.stringIn = originalStringIn;
        }

        if (string.IsNullOrEmpty(text))
            return;

        Transform parent = parentOverride != null ? parentOverride : null; // null -> SpeechBubbleManager default

        SpeechBubbleManager.SpawnSpeechBubble(
            pos: (Vector2)transform.position + offset,
            text: text,
            parent: parent,
            duration: bubbleDuration,
            bubbleColor: bubbleColor,
            textColor: textColor
        );

        // The cooldown starts only after a bubble was handed to the manager. Triggers that produce
        // empty text do not use it up.
        _nextAllowedTime = Time.unscaledTime + cooldownDuration;
    }

    // -------------------------------------------------------------------------
    // Description object selection (for LocalizedString mode)
    // -------------------------------------------------------------------------

    private LocalizedString GetDescriptionObjectLoc()
    {
        switch (descriptionObjectMode)
        {
            case DescriptionObjectMode.None:
            case DescriptionObjectMode.RandomFromJson:
                // RandomFromJson is handled separately via stringIn
                return null;

            case DescriptionObjectMode.RandomItemFromInventory:
            {
                // When the singleton or its item manager is missing, no {object} is injected and
                // the description renders without it.
                if (Singleton.Instance == null || Singleton.Instance.itemManager == null)
                    return null;

                var items = Singleton.Instance.itemManager.GetItemsAndPerks();
                if (items == null || items.Count == 0)
                    return null;

                Item chosen = items[Random.Range(0, items.Count)];
                if (chosen == null) return null;

                // If the item has an upgraded form, that form's name is used; otherwise the chosen
                // item's own name is used.
                Item highest = chosen.GetHighestUpgradedItem();
                LocalizedString nameLoc = highest != null ? highest.itemNameLoc : chosen.itemNameLoc;

                if (nameLoc != null && !nameLoc.IsEmpty)
                    return nameLoc;

                return null;
            }

            case DescriptionObjectMode.RandomLocalizedString:
            {
                if (randomObjectLocalizedStrings == null || randomObjectLocalizedStrings.Count == 0)
                    return null;

                // Up to 16 draws are made to find an entry that is not null and not empty.
                // Otherwise no {object} is injected.
                int safety = 0;
                while (safety < 16)
                {
                    safety++;
                    var ls = randomObjectLocalizedStrings[Random.Range(0, randomObjectLocalizedStrings.Count)];
                    if (ls != null && !ls.IsEmpty)
                        return ls;
                }

                return null;
            }
        }

        return null;
    }

    // -------------------------------------------------------------------------
    // JSON pool (languages) – returns one random entry from the selected locale
    // -------------------------------------------------------------------------

    private string GetRandomJsonWordForCurrentLocale()
    {
        if (randomObjectJsonPerLanguage == null || randomObjectJsonPerLanguage.Count == 0)
            return null;

        // Get current locale code from Unity Localization
        string localeCode = null;
        // The code from the selected Localization locale is preferred. It is compared without
        // regard to case against each entry's localeCode.
        var locale = LocalizationSettings.SelectedLocale;
        if (locale != null)
        {
            localeCode = locale.Identifier.Code; // e.g. "en", "fr", "ja"
        }

        // The fallback is the SystemLanguage enum name (for example "English"), so it matches only
        // entries whose localeCode is written that way.
        if (string.IsNullOrEmpty(localeCode))
        {
            // Fallback to device language
            localeCode = Application.systemLanguage.ToString();
        }

        // Try to find exact locale match
        TextAsset file = null;
        // The first entry with a file and a matching code wins; entries that have no file or no
        // code are skipped.
        for (int i = 0; i < randomObjectJsonPerLanguage.Count; i++)
        {
            var entry = randomObjectJsonPerLanguage[i];
            if (entry == null || entry.jsonFile == null) continue;
            if (string.IsNullOrEmpty(entry.localeCode)) continue;

            if (string.Equals(entry.localeCode, localeCode, System.StringComparison.OrdinalIgnoreCase))
            {
                file = entry.jsonFile;
                break;
            }
        }

        // Fallback: first non-empty entry
        if (file == null)
        {
            // If no locale matches, the first entry that has any file is used, whatever its code.
            for (int i = 0; i < randomObjectJsonPerLanguage.Count; i++)
            {
                var entry = randomObjectJsonPerLanguage[i];
                if (entry != null && entry.jsonFile != null)
                {
                    file = entry.jsonFile;
                    break;
                }
            }
        }

        // A missing file, empty text, an unparsable text or an empty array all result in null.
        // TryPlayFromList then leaves stringIn as it is.
        if (file == null || string.IsNullOrEmpty(file.text))
            return null;

        // Parse JSON array of strings
        string[] items = ParseStringArrayJson(file.text);
        if (items == null || items.Length == 0)
            return null;

        // Random pick with a few retries for non-empty strings
        for (int safety = 0; safety < 16; safety++)
        {
            // Up to 16 draws are made to skip blank or whitespace-only items. The chosen word is
            // trimmed, so " pumpkins " becomes "pumpkins".
            string s = items[Random.Range(0, items.Length)];
            if (!string.IsNullOrWhiteSpace(s))
                return s.Trim();
        }

        return null;
    }

    private static string[] ParseStringArrayJson(string json)
    {
        if (string.IsNullOrEmpty(json))
            return null;

        string wrapped;

        // If JSON starts with '[', wrap it into { "entries": [...] }
        var trimmed = json.TrimStart();
        // JsonUtility cannot read a top-level array, so a bare array is wrapped into an object
        // whose field matches StringArrayWrapper.entries.
        if (trimmed.StartsWith("["))
        {
            // For example, ["cabbages","pumpkins"] becomes {"entries":["cabbages","pumpkins"]}.
            wrapped = "{\"entries\":" + json + "}";
        }
        else
        {
            wrapped = json; // assume it is already an object
        }

        try
        {
            // Malformed JSON throws, and the exception is turned into null here instead of
            // escaping into the bubble trigger.
            var wrapper = JsonUtility.FromJson<StringArrayWrapper>(wrapped);
            return wrapper != null ? wrapper.entries : null;
        }
        catch
        {
            return null;
        }
    }
}
