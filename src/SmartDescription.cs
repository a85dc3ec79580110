/*
 * Builds a localized, Smart Format description by attaching named variables to a fresh copy of a
 * template entry. GetLocalizedString adds them in layers: global vocabulary from LanguageManager,
 * then the raw string and its article, then the legacy amount fields. After those come an optional
 * difficulty-driven amount, the configured smart values, a tag count and nested localized texts.
 * Where the indexer is used, a later layer replaces an earlier value of the same name.
 * GetDescription turns the result into plain text, falling back to an empty string. Nested
 * SmartDescriptions are built recursively with the same context root and prefab.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.SmartFormat.PersistentVariables;
using UnityEngine.Localization.Metadata;
using SmartFormat.Core.Parsing;


[System.Serializable]
public class SmartDescription : LocalizedDescription
{
    /// <summary>
    /// Only the table, entry and locale override of this template are used, because each call works
    /// on a copy. The default points at the "common" entry of the "Common" table.
    /// </summary>
    public LocalizedString templateLoc = new LocalizedString("Common", "common");

    public string _oldTagsHelperDoNotUse;
    /// <summary>
    /// Legacy numeric slots exposed as amount to amount4. Unless difficultyAmount or an "amount"
    /// smart value overrides it, amount also fills quantity, multiplier and count.
    /// </summary>
    public float amount;
    public float amount2;
    public float amount3;
    public float amount4;
    public LocalizedString objectLoc;
    public LocalizedString object2Loc;
    public SpecialTag specialTag;
    public LocalizedString description;
    /// <summary>
    /// Nested description whose built text is exposed under the name "smartDescription".
    /// </summary>
    [SerializeReference]
    public SmartDescription subSmartDescription;
    /// <summary>
    /// When set, its value replaces amount and its three aliases; amount2 to amount4 are left as
    /// they are.
    /// </summary>
    [SerializeReference]
    public DifficultyFloat difficultyAmount;

    /// <summary>
    /// Exposed as "stringIn" and also used to choose the "article" variable.
    /// </summary>
    public string stringIn;

    /// <summary>
    /// The order of this list matters: a numeric DoubleConstant or DoubleLinked entry lets the
    /// entry right after it, if that entry is singular/plural, pick its form from that number.
    /// </summary>
    [SerializeReference]
    public System.Collections.Generic.List<SmartValue> smartValues = new System.Collections.Generic.List<SmartValue>();

    /// <summary>
    /// Copies the table reference, entry reference and locale override of a template, without its variables.
    /// </summary>
    private static LocalizedString CloneTemplateNoArgs(LocalizedString src)
    {
        // A fresh instance means the variables added on each call never build up on the serialized
        // template.
        var copy = new LocalizedString();
        copy.TableReference = src.TableReference;
        copy.TableEntryReference = src.TableEntryReference;
        copy.LocaleOverride = src.LocaleOverride;
        return copy;
    }

    public override LocalizedString GetLocalizedString(GameObject prefab = null)
    {
        return GetLocalizedString(null, prefab);
    }

    public LocalizedString GetLocalizedString(object contextRoot, GameObject prefab = null)
    {
        var ls = CloneTemplateNoArgs(templateLoc);

        // Global defaults
        ls.Add("cabbage", LanguageManager.GetCabbageSingularForCurrentBiome());
        // Several names are aliases for the same word; for example, "cabbage" and
        // "cabbageSingular" both get the singular for the current biome.
        ls.Add("cabbageSingular", LanguageManager.GetCabbageSingularForCurrentBiome());
        ls.Add("cabbagePlural", LanguageManager.GetCabbagePluralForCurrentBiome());
        ls.Add("cabbages", LanguageManager.GetCabbagePluralForCurrentBiome());
        ls.Add("bonkNoun", LanguageManager.bonkNounSingular);
        ls.Add("bonkNounSingular", LanguageManager.bonkNounSingular);
        ls.Add("bonkNounPlural", LanguageManager.bonkNounPlural);
        ls.Add("bonkVerb", LanguageManager.bonkVerb);
        ls.Add("bonkVerbSingular", LanguageManager.bonkVerbSingular);
        ls.Add("bonkVerbPlural", LanguageManager.bonkVerbPlural);
        ls.Add("bonk", LanguageManager.bonkVerb);
        ls.Add("bonkVerbPast", LanguageManager.bonkVerbPast);
        ls.Add("ballSingular", LanguageManager.ballSingular);
        ls.Add("ballPlural", LanguageManager.ballPlural);
        ls.Add("ball", LanguageManager.ballSingular);
        ls.Add("balls", LanguageManager.ballPlural);
        ls.Add("item", LanguageManager.itemSingular);
        ls.Add("items", LanguageManager.itemPlural);
        ls.Add("itemSingular", LanguageManager.itemSingular);
        ls.Add("itemPlural", LanguageManager.itemPlural);
        ls.Add("holofoil", LanguageManager.holofoil);
        ls.Add("fire", LanguageManager.fire);
        ls.Add("weaponPower", LanguageManager.weaponPowerIcon);
        ls.Add("chatterSingular", LanguageManager.chatterSingular);
        ls.Add("chatterPlural", LanguageManager.chatterPlural);
        ls.Add("triggerNoun", LanguageManager.triggerNoun);

        // String tag + indefinite article
        ls.Add("stringIn", new StringVariable { Value = stringIn });
        // The article depends on the first letter of stringIn: "apple" gives "an", while "pear" or
        // an empty value gives "a".
        ls.Add("article", new StringVariable { Value = GetIndefiniteArticle(stringIn) });

        // Legacy floats (kept for backwards compatibility)
        ls.Add("amount", new FloatVariable { Value = amount });
        ls.Add("amount2", new FloatVariable { Value = amount2 });
        ls.Add("amount3", new FloatVariable { Value = amount3 });
        ls.Add("amount4", new FloatVariable { Value = amount4 });
        // quantity, multiplier and count start as copies of amount.
        ls.Add("quantity", new FloatVariable { Value = amount });
        ls.Add("multiplier", new FloatVariable { Value = amount });
        ls.Add("count", new FloatVariable { Value = amount });

        // Build version number
        if (Singleton.Instance != null)
        {
            ls.Add("versionNumber", new StringVariable
            {
                Value = Singleton.Instance.buildManager.version
            });
        }

        // Optional DifficultyFloat injection
        if (difficultyAmount != null)
        {
            // The indexer replaces the legacy values set above. For example, amount 3 with a
            // difficulty float returning 5 leaves amount, quantity, multiplier and count all at 5.
            float dif = difficultyAmount.GetFloat();
            ls["amount"] = new FloatVariable { Value = dif };
            ls["quantity"] = new FloatVariable { Value = dif };
            ls["multiplier"] = new FloatVariable { Value = dif };
            ls["count"] = new FloatVariable { Value = dif };
        }

        // ---------------- Smart Values ----------------
        if (smartValues != null && smartValues.Count > 0)
        {
            // lastValue and lastCounts pass the previous entry's number only to the very next
            // entry. Every skipped, failed or non-numeric entry resets both.
            double? lastValue = null;
            bool lastCounts = false;

            for (int i = 0; i < smartValues.Count; i++)
            {
                var sv = smartValues[i];
                // An entry with no variable name is skipped and breaks any count link.
                if (sv == null || string.IsNullOrWhiteSpace(sv.smartString))
                {
                    lastValue = null; lastCounts = false;
                    continue;
                }

                // --- Plural-only localized string linked to previous count ---
                if (sv is LocStringSingularPluralSmartValue para)
                {
                    // The previous number is passed only when it counts; otherwise null is passed.
                    // For example, a DoubleConstant of 3 followed by a plural entry resolves with
                    // 3.
                    if (para.TryResolveUsingPrevious(lastCounts ? lastValue : null, out var lsPlural))
                    {
                        if (lsPlural != null && !lsPlural.IsEmpty)
                            ls.Add(sv.smartString, lsPlural);
                    }

                    // plural-only never provides numeric value
                    lastValue = null; lastCounts = false;
                    continue;
                }
                // ------------------------------------------------------

                if (!sv.TryResolve(contextRoot, out object obj) || obj == null)
                {
                    lastValue = null; lastCounts = false;
                    continue;
                }

                // Each numeric branch stores a float variable through the indexer, so a repeated
                // name replaces the earlier value. The unconverted number is kept in lastValue as
                // a double.
                if (obj is double d1)
                {
                    float f1 = (float)d1;
                    ls[sv.smartString] = new FloatVariable { Value = f1 };
                    SyncAliasesIfAmount(ls, sv.smartString, f1);

                    lastValue = d1;
                    // Only these two smart value types mark the number as a count for a following
                    // plural entry. Other numeric sources still set the variable but do not link.
                    lastCounts = (sv is DoubleConstant) || (sv is DoubleLinked);
                    continue;
                }
                if (obj is float f2)
                {
                    ls[sv.smartString] = new FloatVariable { Value = f2 };
                    SyncAliasesIfAmount(ls, sv.smartString, f2);

                    lastValue = f2;
                    lastCounts = (sv is DoubleConstant) || (sv is DoubleLinked);
                    continue;
                }
                if (obj is int i1)
                {
                    float f = i1;
                    ls[sv.smartString] = new FloatVariable { Value = f };
                    SyncAliasesIfAmount(ls, sv.smartString, f);

                    lastValue = i1;
                    lastCounts = (sv is DoubleConstant) || (sv is DoubleLinked);
                    continue;
                }
                if (obj is long l1)
                {
                    float f = l1;
                    ls[sv.smartString] = new FloatVariable { Value = f };
                    SyncAliasesIfAmount(ls, sv.smartString, f);

                    lastValue = l1;
                    lastCounts = (sv is DoubleConstant) || (sv is DoubleLinked);
                    continue;
                }

                // An empty localized string falls through to the string branch below and is added
                // as its ToString text.
                if (obj is LocalizedString lsObj && !lsObj.IsEmpty)
                {
                    ls.Add(sv.smartString, lsObj);
                    lastValue = null; lastCounts = false;
                    continue;
                }

                // Any other object becomes a string variable built from its ToString.
                ls.Add(sv.smartString, new StringVariable { Value = obj.ToString() });
                lastValue = null; lastCounts = false;
            }
        }
        // ------------------------------------------------

        // Special tag display count (defaults to 7 if the singleton is missing)
        if (Singleton.Instance != null)
        {
            // numTags comes from the item manager's tag count for specialTag; without a singleton
            // it is fixed at 7.
            ls.Add("numTags", new FloatVariable
            {
                Value = Singleton.Instance.itemManager.GetItemTagCount(specialTag)
            });
        }
        else
        {
            ls.Add("numTags", new FloatVariable { Value = 7f });
        }

        // Nested localized texts, each only when set
        if (description != null && !description.IsEmpty)
        {
            ls.Add("description", description);
        }
        if (subSmartDescription != null)
        {
            // Each nested level builds its own template copy and variables, with the same context
            // root and prefab passed down.
            ls.Add("smartDescription", subSmartDescription.GetLocalizedString(contextRoot, prefab));
        }
        if (specialTag != null)
        {
            // Unlike the other nested texts, the tag name is added without an IsEmpty check.
            ls.Add("tag", specialTag.tagNameLoc);
        }
        if (objectLoc != null && !objectLoc.IsEmpty)
        {
            ls.Add("object", objectLoc);
        }
        if (object2Loc != null && !object2Loc.IsEmpty)
        {
            ls.Add("object2", object2Loc);
        }

        // No template set: nothing to show
        if (ls.IsEmpty)
            return null;

        return ls;
    }

    /// <summary>
    /// If a tag named "amount" is used, also expose "quantity", "multiplier", "count" with the same value.
    /// </summary>
    private static void SyncAliasesIfAmount(LocalizedString ls, string smartString, float amountValue)
    {
        // Only the exact, case-sensitive name "amount" adds the aliases; "Amount" does not.
        if (smartString != "amount") return;
        ls["quantity"] = new FloatVariable { Value = amountValue };
        ls["multiplier"] = new FloatVariable { Value = amountValue };
        ls["count"] = new FloatVariable { Value = amountValue };
    }
    public static string GetIndefiniteArticle(string word)
    {
        // Null, empty or whitespace input gives "a".
        if (string.IsNullOrWhiteSpace(word))
            return "a";
        word = word.Trim();
        // Leading spaces are trimmed and case is ignored, so "  Egg" checks 'e' and returns "an".
        char first = char.ToLowerInvariant(word[0]);

        // English indefinite-article rule based on leading letter
        if ("aeiou".IndexOf(first) >= 0) return "an";
        return "a";
    }

    // Legacy API: keep old signature (no contextRoot)
    public override string GetDescription(GameObject prefab = null)
    {
        return GetDescription(null, prefab);
    }

    /// <summary>
    /// Return the *final string* for legacy code paths.
    /// </summary>
    public string GetDescription(object contextRoot, GameObject prefab = null)
    {
        // Builds the localized string, then formats it synchronously; a null build gives an empty
        // string.
        var ls = GetLocalizedString(contextRoot, prefab);
        if (ls == null) return "";
        // Any exception raised while formatting is caught and reported as an empty string.
        try { return ls.GetLocalizedString(); }
        catch
        {
            return "";
        }
    }
}
