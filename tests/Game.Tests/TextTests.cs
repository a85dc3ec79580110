/*
 * Exercises localized text. Text fills a locale's string table with alternating key and text
 * arguments. Select switches the current locale, which raises the change that texts listen for.
 * Label builds a UI text object inactive, so its component is configured before it first renders.
 * The facts cover smart descriptions from templates and values, values read by member path,
 * spawned-object descriptions read from prefab components, slot-dependent trigger text,
 * re-rendering on a locale change, fallback font order, the language kept across starts, and the
 * trailer's language cycle. The player is reset when each fact starts and in Dispose, which also
 * restores the UI culture a fact may have changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Febucci.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.StandIn;
using Xunit;

/// <summary>
/// Text and languages: strings resolved in the selected locale, smart descriptions built from their templates and an
/// effect's values, texts that re-render on a locale change, the language kept between sessions, the fallback fonts
/// and the trailer's language cycle. The string tables are filled here, as the host would fill them.
/// </summary>
public class TextTests : IDisposable
{
    /// <summary>
    /// The culture is captured at construction, so Dispose can restore it after a fact replaces it.
    /// </summary>
    readonly CultureInfo uiCulture = CultureInfo.CurrentUICulture;

    public TextTests() => Player.Reset();

    public void Dispose()
    {
        CultureInfo.CurrentUICulture = uiCulture;
        Player.Reset();
    }

    internal static void Text(string locale, string table, params string[] keysAndTexts)
    {
        // Arguments come in pairs: a key at an even index and its text right after. The count must
        // be even.
        for (int i = 0; i < keysAndTexts.Length; i += 2)
            LocalizationSettings.StringDatabase.AddEntry(table, locale, keysAndTexts[i], keysAndTexts[i + 1]);
    }

    /// <summary>
    /// This looks up an available locale by code, makes it the selected locale and returns it.
    /// </summary>
    static Locale Select(string code) => LocalizationSettings.SelectedLocale = LocalizationSettings.AvailableLocales.GetLocale(code);

    /// <summary>A UI text object with the component T, enabled once T is set up.</summary>
    static T Label<T>(Action<T> setup = null) where T : Component
    {
        var go = new GameObject(typeof(T).Name, typeof(RectTransform));
        // The object stays inactive while TextMeshProUGUI and T are added and setup runs, so T
        // starts with its settings already applied.
        go.SetActive(false);
        go.AddComponent<TextMeshProUGUI>();
        T c = go.AddComponent<T>();
        setup?.Invoke(c);
        go.SetActive(true);
        return c;
    }

    [Fact]
    public void ASmartDescriptionFillsItsTemplateWithTermsValuesPluralsAndASubDescriptionAndFollowsTheLanguage()
    {
        var s = FirstScene.Build();
        var desert = ScriptableObject.CreateInstance<Biome>();
        s.runManager.currentBiome = desert;
        // The desert biome maps the cabbage word to the Common entries cactus and cacti, so
        // {cabbages} changes with the current biome and locale.
        s.languageManager.biomeCabbagePairs.Add(new LanguageManager.BiomeCabbagePair
        {
            biomes = new List<Biome> { desert },
            cabbageSingular = new LocalizedString("Common", "cactus"),
            cabbagePlural = new LocalizedString("Common", "cacti")
        });
        Text("en", "Effects", "harvest", "{amount} {cabbages} a {bonkNoun}, {count} {noun}. {sub}", "lasts", "Lasts {amount} {amount:plural:round|rounds}.");
        Text("en", "Common", "cacti", "cacti", "bonk.noun", "bonk", "ball.singular", "ball", "ball.plural", "balls");
        Text("fr", "Effects", "harvest", "{amount} {cabbages} par {bonkNoun}, {count} {noun}. {sub}", "lasts", "Dure {amount} {amount:plural:manche|manches}.");
        Text("fr", "Common", "cacti", "cactus", "bonk.noun", "bonk", "ball.singular", "balle", "ball.plural", "balles");
        // amount 3 fills {amount}, and count 2 picks the plural ball word for {noun}. sub renders
        // the nested lasts template with amount 1, whose plural rule picks the singular: round or
        // manche.
        var desc = new SmartDescription
        {
            templateLoc = new LocalizedString("Effects", "harvest"),
            amount = 3,
            smartValues =
            {
                new DoubleConstant { smartString = "count", value = 2 },
                new LocStringSingularPluralSmartValue { smartString = "noun", singular = LanguageManager.ballSingular, plural = LanguageManager.ballPlural },
                new SubSmartDesc { smartString = "sub", nested = new SmartDescription { templateLoc = new LocalizedString("Effects", "lasts"), amount = 1 } }
            }
        };

        var label = Label<SmartDescTMP>(t => t.smartDesc = desc);
        var text = label.GetComponent<TMP_Text>();
        Assert.Equal("3 cacti a bonk, 2 balls. Lasts 1 round.", text.text);

        // Switching to French re-renders the label without any refresh call.
        Select("fr");
        Assert.Equal("3 cactus par bonk, 2 balles. Dure 1 manche.", text.text);
        ((DoubleConstant)desc.smartValues[0]).value = 1;
        label.Refresh();
        Assert.Equal("3 cactus par bonk, 1 balle. Dure 1 manche.", text.text);
    }

    [Fact]
    public void ALinkedSmartValueReadsTheIncludedFieldItsPathNamesOnTheDescribedObject()
    {
        Text("en", "Effects", "swarm", "{count} {ants}, each +{mult} bonk mult");
        Text("en", "Objects", "ant", "ant", "ants", "ants");
        var effect = new SpawnPooledObjectItemEffect { quantity = 4 };
        effect.objectModifiers.Add(new AddBonkMultModifier { bonkMultAdd = 0.5f });
        var desc = new SmartDescription
        {
            templateLoc = new LocalizedString("Effects", "swarm"),
            smartValues =
            {
                new DoubleLinked { smartString = "amount", memberPath = "quantity" },
                new LocStringSingularPluralSmartValue { smartString = "ants", singular = new LocalizedString("Objects", "ant"), plural = new LocalizedString("Objects", "ants") },
                new DoubleLinked { smartString = "mult", memberPath = "objectModifiers[0].bonkMultAdd" }
            }
        };

        Assert.Equal("4 ants, each +0.5 bonk mult", desc.GetDescription(effect));
        effect.quantity = 1;
        // With quantity 1, the text uses the singular ant.
        Assert.Equal("1 ant, each +0.5 bonk mult", desc.GetDescription(effect));
    }

    [Fact]
    public void ASpawnedObjectsDescriptionReadsTheEffectValuesOnItsPrefab()
    {
        // The spawn template takes count, name and clause. descClause wraps a prefab's own
        // description as that ….
        Text("en", "Effects", "spawnObject.template", "Spawn {0} {1}{2}", "descClause", "that {0}",
            "AddBonkMult", "add {multiplier}x {bonk} mult to a {cabbage}", "multiply_all_cabbages", "multiply all cabbages by {multiplier}");
        Text("en", "Common", "bonk.noun", "bonk", "cabbage.singular", "cabbage");
        // The localized name and description strings are empty, so the name comes from objectName
        // (the prefab's name, pluralized for counts above one) and the clause from the prefab's
        // component.
        static SpawnPooledObjectItemEffect Spawner(GameObject prefab, int quantity, LocalizedDescription description)
        {
            var data = ScriptableObject.CreateInstance<PooledObjectData>();
            data.prefab = prefab;
            return new SpawnPooledObjectItemEffect
            {
                pooledObject = data, quantity = quantity, objectName = prefab.name, localizedObjectDescription = description,
                objectNameSingularLoc = new LocalizedString(), objectNamePluralLoc = new LocalizedString(), objectDescriptionLoc = new LocalizedString()
            };
        }
        var ant = Player.Prefab("Ant", typeof(AddBonkMultOnCollide));
        // The description reads 2.5 from the prefab's component, giving add 2.5x bonk mult.
        ant.GetComponent<AddBonkMultOnCollide>().baseBonkMultAdd = 2.5f;
        var star = Player.Prefab("Star", typeof(MultiplyAllCabbagesOnTrigger));
        star.GetComponent<MultiplyAllCabbagesOnTrigger>().scoreMultiplier = 3;
        var pipe = Player.Prefab("Pipe", typeof(SpawnRBOnBonk));

        Assert.Equal("Spawn 2 Ants that add 2.5x bonk mult to a cabbage", Spawner(ant, 2, new AddBonkMultDescription()).GetDescription());
        Assert.Equal("Spawn 1 Star that multiply all cabbages by 3",
            Spawner(star, 1, new MultiplyAllCabbagesOnTriggerDesc { template = new LocalizedString() }).GetDescription());
        // The pipe's description adds no clause, so only the count and plural name remain.
        Assert.Equal("Spawn 2 Pipes", Spawner(pipe, 2, new SpawnRBOnBonkDescription()).GetDescription());
    }

    [Fact]
    public void AnItemWhoseEffectChangesWithItsSlotDescribesTheTriggerOfTheSlotItSitsIn()
    {
        Text("en", "Triggers", "bounceStateExited", "When you aim", "timeElapsed", "Every {amount} seconds");
        var change = new EffectChangeOnSlotChange();
        // The first slot describes the aim trigger; the second fires every 4 seconds.
        change.effectInfos.Add(new EffectChangeOnSlotChange.SlotEffectInfo { trigger = new AimStateEnteredTrigger(), effect = new GainOrLoseCoinsItemEffect() });
        change.effectInfos.Add(new EffectChangeOnSlotChange.SlotEffectInfo { trigger = new TimeElapsedTrigger { secondsBetweenTriggers = 4 }, effect = new GainOrLoseCoinsItemEffect() });
        Item prefab = EffectTests.Prefab("Compass", new EffectChangeOnSlotTriggerDescription(), change);
        Item item = null;
        // The item is given into slot 0, so its trigger text starts as the first entry's.
        var board = new ItemBoard(b => item = b.Give(prefab, 0));
        Assert.Equal("When you aim", item.triggers[0].GetTriggerDescription());

        // Moving the item to slot 1 swaps the trigger being described, and {amount} becomes 4.
        Assert.True(board.items.TryMoveItem(item, board.items.itemSlots[1]));
        Assert.Equal("Every 4 seconds", item.triggers[0].GetTriggerDescription());
    }

    [Fact]
    public void ALocaleChangeReRendersLocalizedTextAndPatchNotesAndTheVersionIsShown()
    {
        Text("en", "UI", "play", "Play", "patchNotes", "Fixed bonks");
        Text("de", "UI", "play", "Spielen", "patchNotes", "Bonks repariert");
        var s = FirstScene.Build();
        s.buildManager.version = "0.9.3";
        s.buildManager.patchNotesLoc = new LocalizedString("UI", "patchNotes");
        var play = Label<LocalizedTMP>(t => t.localizedString = new LocalizedString("UI", "play")).GetComponent<TMP_Text>();
        var notes = Label<PatchNotesTMP>().GetComponent<TMP_Text>();
        // VersionText shows the build manager's version string once its text reference is set.
        var version = Label<VersionText>(t => t.text = t.GetComponent<TMP_Text>());
        Assert.Equal(("Play", "Fixed bonks", "0.9.3"), (play.text, notes.text, version.text.text));

        Select("de");
        // German re-renders the localized label and the patch notes; the version is not localized.
        Assert.Equal(("Spielen", "Bonks repariert"), (play.text, notes.text));
    }

    [Fact]
    public void TheFallbackFontsFollowTheLanguage()
    {
        // All three locales are registered, so Select can find ja and zh-Hans.
        foreach (var code in new[] { "en", "ja", "zh-Hans" }) LocalizationSettings.AvailableLocales.AddLocale(Locale.CreateLocale(code));
        TMP_FontAsset Font(string name) { var f = ScriptableObject.CreateInstance<TMP_FontAsset>(); f.name = name; return f; }
        var latin = Font("Latin");
        var fonts = TMP_Settings.fallbackFontAssets;
        // TMP's global fallback list is shared. It is cleared and seeded with Latin, and the
        // switcher then reorders it per locale.
        fonts.Clear();
        fonts.Add(latin);
        var go = new GameObject("Fonts");
        go.SetActive(false);
        var switcher = go.AddComponent<TMPGlobalFallbackSwitcher>();
        switcher.pottaOne = Font("PottaOne");
        switcher.chineseFont = Font("Chinese");
        go.SetActive(true);
        // Under the starting locale, the Chinese font leads, followed by Latin and then PottaOne.
        Assert.Equal(new[] { switcher.chineseFont, latin, switcher.pottaOne }, fonts);

        Select("ja");
        Assert.Equal(new[] { switcher.pottaOne, switcher.chineseFont, latin }, fonts);
        Select("zh-Hans");
        Assert.Equal(new[] { switcher.chineseFont, latin }, fonts);
    }

    [Fact]
    public void TheLanguageFoundAtTheFirstStartIsKeptAndAppliedAtTheNextStart()
    {
        // A temporary data folder keeps PlayerPrefs between the two starts. The environment
        // variable points the player at it, and both are cleared in finally.
        string data = Directory.CreateTempSubdirectory("lang").FullName;
        Environment.SetEnvironmentVariable("UNITY_STANDIN_DATA", data);
        try
        {
            TMP_Text Start(string systemCulture)
            {
                // Reset begins a new session. Only what was written to the data folder carries
                // over.
                Player.Reset();
                CultureInfo.CurrentUICulture = new CultureInfo(systemCulture);
                Text("en", "UI", "play", "Play");
                Text("ja", "UI", "play", "プレイ");
                Text("fr", "UI", "play", "Jouer");
                FirstScene.Build();
                Player.Frame();
                return Label<LocalizedTMP>(t => t.localizedString = new LocalizedString("UI", "play")).GetComponent<TMP_Text>();
            }

            // On the first start, a Japanese system culture selects ja, and its code is stored
            // under Setting_LanguageCode.
            Assert.Equal("プレイ", Start("ja-JP").text);
            Assert.Equal("ja", PlayerPrefs.GetString("Setting_LanguageCode", ""));
            // On the second start, the system culture is French, but the stored ja is applied.
            Assert.Equal("プレイ", Start("fr-FR").text);
        }
        finally
        {
            Environment.SetEnvironmentVariable("UNITY_STANDIN_DATA", null);
            Directory.Delete(data, true);
        }
    }

    [Fact]
    public void TheTrailerShowsItsLineInEachOfItsLanguagesThenGoesBack()
    {
        Text("en", "UI", "tagline", "Bonk!");
        Text("ja", "UI", "tagline", "ボンク!");
        Text("de", "UI", "tagline", "Bonk, bonk!");
        // German is selected before the cycle, so the wait below can see the locale return to it.
        Select("de");
        var go = new GameObject("Trailer", typeof(RectTransform));
        go.SetActive(false);
        var tmp = go.AddComponent<TextMeshProUGUI>();
        var typewriter = go.AddComponent<TypewriterByCharacter>();
        var cycler = go.AddComponent<TrailerLanguageCycler>();
        FirstScene.Set(cycler, "textAnimator", typewriter);
        FirstScene.Set(cycler, "description", new SmartDescription { templateLoc = new LocalizedString("UI", "tagline") });
        // The cycle lists ja, xx and en; xx yields no shown line.
        FirstScene.Set(cycler, "languageCodes", new List<string> { "ja", "xx", "en" });
        go.SetActive(true);

        var shown = new List<string>();
        // The loop records each new non-empty locale and text pair. It stops once the locale is
        // back to de after something has been shown.
        Player.Until(() =>
        {
            string line = LocalizationSettings.SelectedLocale.Identifier.Code + ": " + tmp.text;
            if (tmp.text != "" && (shown.Count == 0 || shown[^1] != line)) shown.Add(line);
            return LocalizationSettings.SelectedLocale.Identifier.Code == "de" && shown.Count > 0;
        });
        Assert.Equal(new[] { "ja: ボンク!", "en: Bonk!" }, shown);
        // Once the cycle has gone back to German, the text is left empty.
        Assert.Equal("", tmp.text);
    }
}
