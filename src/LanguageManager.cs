/*
 * Creates one persistent LanguageManager object after the first scene loads. Once Unity
 * Localization has initialized, it selects a locale in this order: the code saved in PlayerPrefs,
 * then the system language (which is then saved), then "en", then the first available locale. The
 * class also holds static LocalizedString references into the "Common", "UI", "Dialogue" and "Item
 * Names" tables, plus fixed sprite-tag strings. Static helpers resolve a reference synchronously
 * against the current locale's string table with an English fallback, and pick singular or plural
 * by count. Others uppercase the first visible letter outside rich-text tags, or choose the
 * cabbage words for the run's current biome through the Singleton's languageManager.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;
using System.Linq;
using System.Text;
using Febucci.UI.Core;
using UnityEngine.Localization.Tables;

public class LanguageManager : MonoBehaviour
{
    /// <summary>
    /// PlayerPrefs key that holds the chosen locale's identifier code. ApplySavedLocaleCo reads it
    /// first, writes it when the system language matches, and rewrites it whenever it changes the
    /// selected locale.
    /// </summary>
    private const string LanguageKey = "Setting_LanguageCode";

    //Holds cabbage biome based mappings
    public List<BiomeCabbagePair> biomeCabbagePairs;

    /// <summary>
    /// Groups several biomes under one cabbage word pair. The biome lookups scan biomeCabbagePairs
    /// in list order and use the first pair whose biomes list contains the current biome, so a
    /// biome listed in two pairs takes the earlier one.
    /// </summary>
    [Serializable]
    public class BiomeCabbagePair
    {
        public List<Biome> biomes;
        public LocalizedString cabbageSingular;
        public LocalizedString cabbagePlural;
    }

    /// <summary>
    /// Each static reference names a table and an entry key and is resolved later, usually through
    /// LocalizedOrFallback. These two cabbage entries are the defaults the biome lookups return
    /// when no pair matches.
    /// </summary>
    [HideInInspector] public static LocalizedString cabbageSingular = new LocalizedString("Common", "cabbage.singular");
    [HideInInspector] public static LocalizedString cabbagePlural = new LocalizedString("Common", "cabbage.plural");

    [HideInInspector] public static LocalizedString ballSingular = new LocalizedString("Common", "ball.singular");
    [HideInInspector] public static LocalizedString ballPlural = new LocalizedString("Common", "ball.plural");

    [HideInInspector] public static LocalizedString bonkNounSingular = new LocalizedString("Common", "bonk.noun");
    [HideInInspector] public static LocalizedString bonkNounPlural = new LocalizedString("Common", "bonk.noun.plural");
    [HideInInspector] public static LocalizedString bonkVerb = new LocalizedString("Common", "bonk.verb");
    [HideInInspector] public static LocalizedString bonkVerbPast = new LocalizedString("Common", "bonk.verb.past");
    [HideInInspector] public static LocalizedString bonkVerbSingular = new LocalizedString("Common", "bonk.verb.singular");
    [HideInInspector] public static LocalizedString bonkVerbPlural = new LocalizedString("Common", "bonk.verb.plural");

    [HideInInspector] public static LocalizedString itemSingular = new LocalizedString("Common", "item");
    [HideInInspector] public static LocalizedString itemPlural = new LocalizedString("Common", "item.plural");
    [HideInInspector] public static LocalizedString slotSingular = new LocalizedString("Common", "slot.singular");
    [HideInInspector] public static LocalizedString slotPlural = new LocalizedString("Common", "slot.plural");
    [HideInInspector] public static LocalizedString perkSingular = new LocalizedString("Common", "perk.singular");
    [HideInInspector] public static LocalizedString perkPlural = new LocalizedString("Common", "perk.plural");
    [HideInInspector] public static LocalizedString weaponSingular = new LocalizedString("Common", "weapon.singular");
    [HideInInspector] public static LocalizedString weaponPlural = new LocalizedString("Common", "weapon.plural");
    [HideInInspector] public static LocalizedString petSingular = new LocalizedString("Common", "pet.singular");
    [HideInInspector] public static LocalizedString petPlural = new LocalizedString("Common", "pet.plural");
    [HideInInspector] public static LocalizedString consumableSingular = new LocalizedString("Common", "consumable.singular");
    [HideInInspector] public static LocalizedString consumablePlural = new LocalizedString("Common", "consumable.plural");
    [HideInInspector] public static LocalizedString heartSingular = new LocalizedString("Common", "heart.singular");
    [HideInInspector] public static LocalizedString heartPlural = new LocalizedString("Common", "heart.plural");
    [HideInInspector] public static LocalizedString fire = new LocalizedString("Common", "fire");
    [HideInInspector] public static LocalizedString keySingular = new LocalizedString("Common", "key.singular");
    [HideInInspector] public static LocalizedString keyPlural = new LocalizedString("Common", "key.plural");
    [HideInInspector] public static LocalizedString weaponPowerIcon = new LocalizedString("Common", "weaponPowerIcon");
    [HideInInspector] public static LocalizedString shop = new LocalizedString("Common", "shop");
    [HideInInspector] public static LocalizedString holofoil = new LocalizedString("Common", "holofoil");
    [HideInInspector] public static LocalizedString survivalMode = new LocalizedString("Common", "survivalMode");
    [HideInInspector] public static LocalizedString rerollSingular = new LocalizedString("Common", "reroll.singular");
    [HideInInspector] public static LocalizedString rerollPlural = new LocalizedString("Common", "reroll.plural");
    [HideInInspector] public static LocalizedString shotSingular = new LocalizedString("Common", "shot.singular");
    [HideInInspector] public static LocalizedString shotPlural = new LocalizedString("Common", "shot.plural");
    [HideInInspector] public static LocalizedString library = new LocalizedString("Common", "library");
    [HideInInspector] public static LocalizedString board = new LocalizedString("Common", "board");

    [HideInInspector] public static LocalizedString holdWeaponFire = new LocalizedString("Common", "holdWeaponFire");
    [HideInInspector] public static LocalizedString tapWeaponFire = new LocalizedString("Common", "tapWeaponFire");
    [HideInInspector] public static LocalizedString releaseWeaponFire = new LocalizedString("Common", "releaseWeaponFire");
    [HideInInspector] public static LocalizedString aimPosition = new LocalizedString("Common", "aimPosition");

    [HideInInspector] public static LocalizedString bounceVerbSingular = new LocalizedString("Common", "bounce.verb.singular");
    [HideInInspector] public static LocalizedString bounceVerbPlural = new LocalizedString("Common", "bounce.verb.plural");
    [HideInInspector] public static LocalizedString bounceNounSingular = new LocalizedString("Common", "bounce.noun.singular");
    [HideInInspector] public static LocalizedString bounceNounPlural = new LocalizedString("Common", "bounce.noun.plural");

    /// <summary>
    /// Plain rich-text sprite tags rather than localized entries, so they are the same in every
    /// locale. CapitalizeFirst steps over tags like these and leaves them unchanged.
    /// </summary>
    [HideInInspector] public static String heartIcon = "<sprite name=Heart>"; 
    [HideInInspector] public static String weaponCooldownIcon = "<sprite name=WeaponCooldown>";

    [HideInInspector] public static LocalizedString wallSingular = new LocalizedString("Common", "wall.singular");
    [HideInInspector] public static LocalizedString wallPlural = new LocalizedString("Common", "wall.plural");
    [HideInInspector] public static LocalizedString roundGoal = new LocalizedString("Common", "roundGoal");
    [HideInInspector] public static LocalizedString triggerNoun = new LocalizedString("Common", "trigger.noun.singular");

    [HideInInspector] public static LocalizedString common = new LocalizedString("Common", "common");
    [HideInInspector] public static LocalizedString rare = new LocalizedString("Common", "rare");
    [HideInInspector] public static LocalizedString legendary = new LocalizedString("Common", "legendary");
    [HideInInspector] public static LocalizedString arcane = new LocalizedString("Common", "arcane");

    [HideInInspector] public static LocalizedString requirementsNotMet = new LocalizedString("UI", "requirementsNotMet");
    [HideInInspector] public static LocalizedString cantAfford = new LocalizedString("UI", "cantAfford");
    [HideInInspector] public static LocalizedString noRequirements = new LocalizedString("UI", "noRequirements");
    [HideInInspector] public static LocalizedString appearance = new LocalizedString("UI", "Appearance");
    [HideInInspector] public static LocalizedString difficultyEasy = new LocalizedString("UI", "difficulty.Easy");
    [HideInInspector] public static LocalizedString difficultyMedium = new LocalizedString("UI", "difficulty.Medium");
    [HideInInspector] public static LocalizedString difficultyHard = new LocalizedString("UI", "difficulty.Hard");
    [HideInInspector] public static LocalizedString owned = new LocalizedString("UI", "owned");

    [HideInInspector] public static LocalizedString pass = new LocalizedString("Dialogue", "pass");

    [HideInInspector] public static String coinIcon = "<sprite name=Coin>";

    [HideInInspector] public static LocalizedString tribute = new LocalizedString("Dialogue", "tribute");
    [HideInInspector] public static LocalizedString spin = new LocalizedString("Dialogue", "spin");

    //Custom run rules and game mode display text
    [HideInInspector] public static LocalizedString onlyNormalItems = new LocalizedString("UI", "onlyNormalItems");
    [HideInInspector] public static LocalizedString onlyPerks = new LocalizedString("UI", "onlyPerks");
    [HideInInspector] public static LocalizedString onlyWeapons = new LocalizedString("UI", "onlyWeapons");
    [HideInInspector] public static LocalizedString onlyNormalAndConsumable = new LocalizedString("UI", "onlyNormalAndConsumable");
    [HideInInspector] public static LocalizedString onlyOneWeapon = new LocalizedString("UI", "onlyOneWeapon");

    [HideInInspector] public static LocalizedString chaosCabbage = new LocalizedString("Item Names", "chaosCabbage");
    [HideInInspector] public static LocalizedString chaotic = new LocalizedString("Item Names", "chaotic");

    /// <summary>
    /// Unlike coinIcon and heartIcon, this icon is a localized UI-table entry, so it can differ per
    /// locale.
    /// </summary>
    [HideInInspector] public static LocalizedString metacurrencyIcon = new LocalizedString("UI", "metacurrencyIcon");

    [HideInInspector] public static LocalizedString cantRestartRun = new LocalizedString("UI", "cantRestartRun");
    [HideInInspector] public static LocalizedString youDied = new LocalizedString("UI", "youDied");

    [HideInInspector] public static LocalizedString chatterAvatarSingular = new LocalizedString("Common", "chatterAvatar.singular");
    [HideInInspector] public static LocalizedString chatterAvatarPlural = new LocalizedString("Common", "chatterAvatar.plural");
    [HideInInspector] public static LocalizedString chatterSingular = new LocalizedString("Common", "chatter.singular");
    [HideInInspector] public static LocalizedString chatterPlural = new LocalizedString("Common", "chatter.plural");

    [HideInInspector] public static LocalizedString bugTag = new LocalizedString("Item Names", "tag.bug");
    [HideInInspector] public static LocalizedString plantTag = new LocalizedString("Item Names", "tag.plant");
    [HideInInspector] public static LocalizedString windTag = new LocalizedString("Item Names", "tag.wind");
    [HideInInspector] public static LocalizedString earthTag = new LocalizedString("Item Names", "tag.earth");
    [HideInInspector] public static LocalizedString fireTag = new LocalizedString("Item Names", "tag.fire");
    [HideInInspector] public static LocalizedString waterTag = new LocalizedString("Item Names", "tag.water");
    [HideInInspector] public static LocalizedString magicTag = new LocalizedString("Item Names", "tag.magic");
    [HideInInspector] public static LocalizedString cuteTag = new LocalizedString("Item Names", "tag.cute");

    [HideInInspector] public static LocalizedString electricTag = new LocalizedString("Item Names", "tag.electric");

    /// <summary>
    /// Static flag so EnsureInstance builds the object only once, even though the method can run
    /// again after later scene loads in the same session.
    /// </summary>
    private static bool _created;
    /// <summary>
    /// Runs after the first scene has loaded. DontDestroyOnLoad keeps the created object, and with
    /// it the running locale coroutine, alive across scene changes.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void EnsureInstance()
    {
        if (_created) return;
        var go = new GameObject("LanguageManager");
        DontDestroyOnLoad(go);
        go.AddComponent<LanguageManager>();
        _created = true;
    }

    /// <summary>
    /// AddComponent in EnsureInstance triggers Awake at once, so locale selection starts as soon as
    /// the object exists.
    /// </summary>
    void Awake() { StartCoroutine(ApplySavedLocaleCo()); }

    System.Collections.IEnumerator ApplySavedLocaleCo()
    {
        //Wait for init
        var init = LocalizationSettings.InitializationOperation;
        // AvailableLocales and SelectedLocale are not dependable until initialization ends.
        // Yielding the operation handle suspends the coroutine until then, and the check avoids
        // waiting when it is already done.
        if (!init.IsDone) yield return init;

        //Stop if no locales are available
        var locales = LocalizationSettings.AvailableLocales;
        // Without any locales there is nothing to select, so the coroutine ends without changing
        // the locale or touching PlayerPrefs.
        if (locales == null || locales.Locales == null || locales.Locales.Count == 0)
            yield break;

        // An empty default means no earlier choice, which sends control straight to the
        // system-language match.
        string saved = PlayerPrefs.GetString(LanguageKey, string.Empty);
        Locale chosen = null;

        //Try saved locale
        if (!string.IsNullOrEmpty(saved))
            chosen = locales.GetLocale(saved); //LocaleIdentifier implicit from string

        //Try to match system language if no saved locale was found
        if (chosen == null)
        {
            // This runs only when there is no saved code or the saved code matches no available
            // locale. For example, a French system matched to a "fr" locale stores "fr", so the
            // next launch takes the saved path instead.
            chosen = locales.GetLocale(Application.systemLanguage); //LocaleIdentifier implicit from SystemLanguage
            if (chosen != null)
            {
                //Initialize saved language with system language
                PlayerPrefs.SetString(LanguageKey, chosen.Identifier.Code);
                PlayerPrefs.Save();
            }
        }

        //If we were unable to match system language, just find English
        if (chosen == null)
            chosen = locales.GetLocale("en")
                 ?? locales.Locales.FirstOrDefault();

        // Nothing is written when the chosen locale is already selected. When it differs,
        // selecting it updates every LocalizedString consumer, and the stored code is replaced by
        // the locale's own identifier code, whatever form the saved string had.
        if (chosen != null && LocalizationSettings.SelectedLocale != chosen)
        {
            LocalizationSettings.SelectedLocale = chosen;

            //Normalize stored code to canonical identifier
            string code = chosen.Identifier.Code; //string
            if (!string.IsNullOrEmpty(code))
            {
                PlayerPrefs.SetString(LanguageKey, code);
                PlayerPrefs.Save();
            }
        }
    }

    /// <summary>
    /// Both forms are resolved, then the count picks one: exactly 1 gives the singular, and every
    /// other value, including 0 and negatives, gives the plural. For example, qty 0 returns the
    /// plural entry, or enPlural if that entry is missing.
    /// </summary>
    public static string CountedNoun(LocalizedString singular, LocalizedString plural, int qty, string enSingular, string enPlural)
    {
        string s = LocalizedOrFallback(singular, enSingular);
        string p = LocalizedOrFallback(plural, enPlural);
        return qty == 1 ? s : p;
    }

    /// <summary>
    /// Walks the text and uppercases only the first letter outside angle-bracket tags. For example,
    /// "&lt;color=red&gt;bonk&lt;/color&gt;" becomes "&lt;color=red&gt;Bonk&lt;/color&gt;": '&lt;'
    /// starts a tag, letters inside it are ignored, '&gt;' ends it, then 'b' is uppercased and the
    /// loop stops. Leading non-letters are passed over, so "3 balls" becomes "3 Balls". After an
    /// unclosed '&lt;', nothing is changed.
    /// </summary>
    public static string CapitalizeFirst(string s)
    {
        if (string.IsNullOrEmpty(s)) return s;

        var sb = new System.Text.StringBuilder(s);
        bool inTag = false;

        for (int i = 0; i < sb.Length; i++)
        {
            char c = sb[i];

            if (c == '<')
            {
                inTag = true;
                continue;
            }

            if (c == '>')
            {
                inTag = false;
                continue;
            }

            if (!inTag && char.IsLetter(c))
            {
                sb[i] = char.ToUpperInvariant(c);
                break; // uppercase first visible letter
            }
        }

        return sb.ToString();
    }

    //Always get translations from the String Table of the current locale
    public static string LocalizedOrFallback(LocalizedString loc, string fallback)
    {
        // Returns the English fallback for a missing reference or one with no table or entry set,
        // so callers always get a non-null string whenever the fallback itself is non-null.
        if (loc == null || loc.IsEmpty) return fallback;

        // A synchronous lookup of the table for the currently selected locale. Unlike
        // LocalizedString.GetLocalizedString, this reads the table directly, so a missing table
        // falls back instead of producing an error string.
        var table = LocalizationSettings.StringDatabase.GetTable(loc.TableReference);
        if (table == null) return fallback;

        // The entry reference is converted to its key name, so the table is searched by key.
        var entry = table.GetEntry((string)loc.TableEntryReference);
        if (entry == null) return fallback;

        var s = entry.LocalizedValue; //current locale for this (sub)table
        // An entry that exists but has an empty translation counts as missing, so the English
        // fallback is shown rather than blank text.
        return string.IsNullOrEmpty(s) ? fallback : s;
    }

    /// <summary>
    /// Returns a reference rather than text, and callers resolve it in the current locale. With no
    /// Singleton instance there is no run or biome, so it builds a reference to the same "Common"
    /// entry the static default uses.
    /// </summary>
    public static LocalizedString GetCabbageSingularForCurrentBiome()
    {
        if (Singleton.Instance == null)
        {
            return new LocalizedString("Common", "cabbage.singular");
        }
        // The biome comes from the run manager, and the pairs list is read from the Singleton's
        // languageManager, not from the object EnsureInstance creates.
        Biome currentBiome = Singleton.Instance.runManager.currentBiome;

        foreach(BiomeCabbagePair bcp in Singleton.Instance.languageManager.biomeCabbagePairs)
        {
            if (bcp.biomes.Contains(currentBiome))
            {
                return bcp.cabbageSingular;
            }
        }
        return cabbageSingular;
    }

    /// <summary>
    /// Mirrors the singular lookup with the same first-match rule, so a biome's singular and plural
    /// come from the same pair.
    /// </summary>
    public static LocalizedString GetCabbagePluralForCurrentBiome()
    {
        if (Singleton.Instance == null)
        {
            return new LocalizedString("Common", "cabbage.plural");
        }
        Biome currentBiome = Singleton.Instance.runManager.currentBiome;

        foreach (BiomeCabbagePair bcp in Singleton.Instance.languageManager.biomeCabbagePairs)
        {
            if (bcp.biomes.Contains(currentBiome))
            {
                return bcp.cabbagePlural;
            }
        }
        return cabbagePlural;
    }
}
