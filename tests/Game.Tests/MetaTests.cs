/*
 * Tests for meta progression against the first scene's managers, each on a save file of the test's
 * own. Several tests clear a value in memory and call LoadFromDisk, which shows the value reached
 * the save and not just the live object. Panel, DialogueBox and ClickUntil are shared helpers that
 * build menu panels and dialogue boxes and click through dialogue. Static events are unsubscribed
 * in finally blocks so later tests do not see them.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Meta progression: the pet taken along, chaos cabbages collected, won runs recorded with both, menu panels and
/// name card title settings, all kept in the save.
/// </summary>
public class MetaTests : OwnSaveTests
{
    /// <summary>The first scene's managers on a fresh save file of this test's own.</summary>
    Singleton Scene(params PetDefinition[] pets)
    {
        // The pet database holds only the pets passed in, and none when called with no arguments.
        // OwnSave has to run before any save is written, and the frame lets the managers start.
        var s = FirstScene.Build();
        s.petManager.petDatabase = ScriptableObject.CreateInstance<PetDatabase>();
        s.petManager.petDatabase.allPets = new List<PetDefinition>(pets);
        OwnSave(s);
        Player.Frame();
        return s;
    }

    static PetDefinition Pet(string id, string name)
    {
        var pet = ScriptableObject.CreateInstance<PetDefinition>();
        // dataName is the id stored in the save, as the run record's petID shows, while
        // displayName is what the UI shows.
        pet.dataName = id;
        pet.displayName = name;
        return pet;
    }

    [Fact]
    public void ThePetChosenShowsItsNameAndComesBackWithTheSave()
    {
        var hen = Pet("hen", "Hen");
        var s = Scene(hen, Pet("cat", "Cat"));
        var label = new GameObject("PetName");
        // The label stays inactive until the text component exists, so SetTextToCurrentPet finds
        // it when it wakes. With no pet chosen, the text stays empty.
        label.SetActive(false);
        var text = label.AddComponent<TextMeshProUGUI>();
        label.AddComponent<SetTextToCurrentPet>();
        label.SetActive(true);
        Assert.Equal("", text.text);

        // Choosing a pet updates the label at once and also adds the pet to ownedPets, as checked
        // after the reload.
        s.petManager.SetCurrentPet(hen);
        Assert.Equal("Hen", text.text);
        Assert.True(new AnyPetEquippedRequirement().IsRequirementMet());

        s.petManager.currentPet = null; // the next session reads the save
        // Loading restores both the current pet and the owned list, and the label refreshes to
        // match.
        s.saveManager.LoadFromDisk();
        Assert.Same(hen, s.petManager.currentPet);
        Assert.Equal(new List<PetDefinition> { hen }, s.petManager.ownedPets);
        Assert.Equal("Hen", text.text);
    }

    [Fact]
    public void InTheTownOwnedPetsAppearAndTheCurrentOneFollowsThePlayer()
    {
        var hen = Pet("hen", "Hen");
        hen.overworldPrefab = Player.Prefab("HenPet");
        var s = Scene(hen);
        s.petManager.SetCurrentPet(hen);
        var player = new GameObject("Hero");
        player.SetActive(false);
        s.overworldManager.player = player.AddComponent<OverworldCharacter>();
        player.transform.position = new Vector3(6f, 0f, 0f);

        var town = new GameObject("Town");
        town.SetActive(false);
        town.AddComponent<Overworld_Town>();
        town.SetActive(true);
        Player.Frames(3);
        // The town spawns each owned pet under the name Pet_ plus its dataName.
        var pet = GameObject.Find("Pet_hen");
        Assert.NotNull(pet);

        player.transform.position = new Vector3(10f, 0f, 0f);
        Player.Seconds(2f);
        // After the hero jumps from x 6 to x 10, two seconds is long enough for the pet to catch
        // up and settle at followDistance, checked to 2 decimals.
        Assert.Equal(s.petManager.followDistance, Vector2.Distance(pet.transform.position, player.transform.position), 2);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void AWonRunIsRecordedWithThePetAndTheChaosCabbagesCollected()
    {
        var hen = Pet("hen", "Hen");
        var s = Scene(hen);
        var cabbage = ScriptableObject.CreateInstance<ChaosCabbageSO>();
        cabbage.dataName = "cc_hen";
        cabbage.pet = hen;
        s.chaosManager.chaosCabbageCollection = ScriptableObject.CreateInstance<ChaosCabbageCollection>();
        s.chaosManager.chaosCabbageCollection.chaosCabbages = new List<ChaosCabbageSO> { cabbage };
        var condition = new NumberChaosCabbagesEquippedCondition { minNumber = 1 };
        // No cabbage is equipped yet, so the one-cabbage minimum fails.
        Assert.False(condition.IsConditionMet());

        s.petManager.SetCurrentPet(hen);
        // The cabbage is found through its pet, and adding it to the save also equips it, which
        // the condition then reflects.
        s.chaosManager.AddChaosCabbageToSaveFile(s.chaosManager.GetChaosCabbageFromPetDef(hen));
        Assert.True(condition.IsConditionMet());
        RunManager.RunCompleteParams finished = null;
        Action<RunManager.RunCompleteParams> listener = p => finished = p;
        RunManager.RunFinishedEvent += listener;
        try
        {
            s.runManager.StartNewRun(ScriptableObject.CreateInstance<RunData>(), null);
            // Winning the run raises RunFinishedEvent with the current pet and writes a record
            // holding the pet id and the ids of the equipped cabbages.
            s.runManager.FinishRun(true);
        }
        finally { RunManager.RunFinishedEvent -= listener; }

        Assert.Same(hen, finished.petDefinition);
        var record = Assert.Single(s.saveManager.GetAllRunRecords());
        Assert.Equal("hen", record.petID);
        Assert.Equal(new List<string> { "cc_hen" }, record.chaosCabbageIDs);
        s.chaosManager.equippedChaosCabbages.Clear(); // the next session reads the save
        s.saveManager.LoadFromDisk();
        Assert.True(condition.IsConditionMet());
    }

    internal static T Panel<T>(MenuManager menus, string name) where T : MenuPanel
    {
        var go = new GameObject(name);
        // The panel starts hidden and is registered under its name, so ShowPanel can find it by
        // that string.
        go.SetActive(false);
        var panel = go.AddComponent<T>();
        panel.panelName = name;
        menus.allPanels.Add(panel);
        return panel;
    }

    [Fact]
    public void PanelsOpenOverEachOtherAndTheCloseButtonGoesBackToThePreviousOne()
    {
        var s = Scene();
        var settings = Panel<MenuPanel>(s.menuManager, "Settings");
        var twitch = Panel<MenuPanel>(s.menuManager, "Twitch");
        var close = new GameObject("Close");
        // The close button sits under the panel it closes.
        close.transform.SetParent(twitch.transform);
        close.AddComponent<Button>();
        var closeButton = close.AddComponent<ClosePanelButton>();

        s.menuManager.ShowPanel("Settings");
        s.menuManager.ShowPanel("Twitch");
        Assert.False(settings.gameObject.activeSelf);
        Assert.True(twitch.gameObject.activeSelf);

        // Closing returns to the panel shown before it. After HideAll there is no history left, so
        // a second close leaves everything hidden.
        closeButton.ButtonDown();
        Assert.False(twitch.gameObject.activeSelf);
        Assert.True(settings.gameObject.activeSelf);

        s.menuManager.HideAll();
        Assert.False(settings.gameObject.activeSelf);
        closeButton.ButtonDown(); // nothing left to go back to
        Assert.False(settings.gameObject.activeSelf);
    }

    [Fact]
    public void TheRandomTitleCheckboxIsKeptInTheSave()
    {
        var s = Scene();
        var go = new GameObject("RandomTop");
        go.SetActive(false);
        var box = go.AddComponent<RandomTitlesButton>();
        box.checkMark = new GameObject("Check");
        go.SetActive(true);
        Assert.False(box.checkMark.activeSelf);

        // The checkbox sets only the top title to random. The reload shows the flag was saved, and
        // the bottom title is unaffected.
        box.ButtonDown();
        Assert.True(box.checkMark.activeSelf);
        s.saveManager.LoadFromDisk();
        Assert.True(s.playerTitleManager.IsTopTitleRandom());
        Assert.False(s.playerTitleManager.IsBottomTitleRandom());

        go.SetActive(false);
        box.checkMark.SetActive(false);
        go.SetActive(true); // shown again: reads the saved value
        Assert.True(box.checkMark.activeSelf);
    }

    internal static DialogueBox DialogueBox()
    {
        var box = DialogueTests.MakeBox();
        // Dialogue that offers an item needs a slot parent to place it under.
        box.itemSlotParent = new GameObject("ItemSlotParent").transform;
        return box;
    }

    [Fact]
    public void TitleAwardsInDialogueUnlockEachTitleOnceInTheSave()
    {
        var s = Scene();
        s.dialogueManager.dialogueBox = DialogueBox();
        var sparkle = ScriptableObject.CreateInstance<PlayerTitleEffect>();
        sparkle.titleName = "sparkle";
        var gold = ScriptableObject.CreateInstance<PlayerTitlePlacard>();
        gold.titleName = "gold";
        var award = new AwardTitleEffectsDialogueTask
        {
            effectsToAward = new List<PlayerTitleEffect> { sparkle, ScriptableObject.CreateInstance<PlayerTitleEffect>() },
            placardsToAward = new List<PlayerTitlePlacard> { gold },
            awardSound = new SFXInfo(),
            waitForSkipInput = false,
        };
        var dialogue = ScriptableObject.CreateInstance<Dialogue>();
        dialogue.dialogueTasks = new List<DialogueTask> { award };

        s.dialogueManager.PlayDialogue(dialogue, false);
        Player.Seconds(0.5f);
        Assert.False(s.saveManager.IsEffectUnlocked("sparkle")); // after the notification
        // The wait is capped at 600 frames, and the returned bool is asserted so a stuck dialogue
        // fails instead of passing.
        Assert.True(Player.Until(() => !s.dialogueManager.IsPlayingDialogue(), 600));
        Assert.Empty(Player.Exceptions);

        s.saveManager.LoadFromDisk();
        Assert.Equal(new List<string> { "sparkle" }, s.saveManager.saveData.unlockedTitleEffects);
        Assert.Equal(new List<string> { "gold" }, s.saveManager.saveData.unlockedTitlePlacards);
        // Replaying the same awards adds no duplicate entries.
        s.dialogueManager.PlayDialogue(dialogue, false); // awarded again: nothing new
        Assert.True(Player.Until(() => !s.dialogueManager.IsPlayingDialogue(), 600));
        Assert.Single(s.saveManager.saveData.unlockedTitleEffects);
    }

    [Fact]
    public void ARisingResultBarFlashesItsTickLineByTheRiseAndTheFlashFades()
    {
        var line = new GameObject("TickLine");
        line.SetActive(false);
        var sr = line.AddComponent<SpriteRenderer>();
        // The renderer needs a material for the fade to read and write its _Glow float.
        sr.sharedMaterial = new Material((Shader)null);
        var fade = line.AddComponent<FadeObject>();
        fade.properties.Add(new FadeObject.FadeProperty { materialFloatName = "_Glow", materialFloatEndValue = 0f });
        fade.duration = 0.5f;
        line.SetActive(true);
        var bar = new GameObject("Bar");
        bar.SetActive(false);
        bar.AddComponent<Slider>();
        var welvezo = bar.AddComponent<WelvezoSlider>();
        // The tick line is assigned through FirstScene.Set rather than a public field.
        FirstScene.Set(welvezo, "tickLine", fade);
        bar.SetActive(true);

        welvezo.UpdateValue(0.5f); // a rise of 0.5 of 0..1 maps to 5.5 of 1..10
        Assert.Equal(5.5f, sr.material.GetFloat("_Glow"), 3);
        // The glow fades to 0 over 0.5 s. Halfway through it sits between 1.5 and 4, and after
        // another 0.5 s it has reached 0.
        Player.Seconds(0.25f);
        Assert.InRange(sr.material.GetFloat("_Glow"), 1.5f, 4f);
        Player.Seconds(0.5f);
        Assert.Equal(0f, sr.material.GetFloat("_Glow"));

        welvezo.UpdateValue(0.4f); // falling does not tick
        Player.Frame();
        Assert.Equal(0f, sr.material.GetFloat("_Glow"));
    }

    [Fact]
    public void WalkingOntoARunStartOpensThePanelAndADifficultyButtonStartsTheRunWhoseLossLeadsBackToTheTrigger()
    {
        var s = Scene();
        var panel = Panel<RunStartPanel>(s.menuManager, "RunStart");
        panel.runTitleText = new GameObject("Title").AddComponent<TextMeshProUGUI>();
        panel.difficultyButtonParent = ScreenTests.ScreenCanvas();
        panel.chaosCabbageParent = new GameObject("ChaosCabbages").transform;
        var buttonPrefab = Player.Prefab("DifficultyButton", typeof(RectTransform), typeof(Image), typeof(Button), typeof(HoverableComponent));
        var label = new GameObject("Label");
        label.AddComponent<TextMeshProUGUI>();
        label.transform.SetParent(buttonPrefab.transform);
        panel.difficultyButtonPrefab = buttonPrefab.GetComponent<Button>();
        var run = ScriptableObject.CreateInstance<RunData>();
        run.allowChaosCabbages = false;
        run.difficulties = new List<Difficulty>();
        foreach (int level in new[] { 1, 3 })
        {
            var difficulty = RunTests.Difficulty(level);
            difficulty.hoverDescriptions.Add(new UnityEngine.Localization.LocalizedString());
            run.difficulties.Add(difficulty);
        }
        // The run start trigger sits at the origin, while the hero starts at x 5, outside it.
        // After two frames the panel must still be hidden.
        var start = new GameObject("RunStartTrigger", typeof(BoxCollider2D), typeof(OW_RunStartTrigger));
        start.GetComponent<BoxCollider2D>().isTrigger = true;
        start.GetComponent<OW_RunStartTrigger>().runToStart = run;
        start.GetComponent<OW_RunStartTrigger>().returnOverworldSceneName = "Farm";
        // Losing the run loads the return scene by name, so a builder for Farm is registered.
        SceneManager.Builders["Farm"] = () => new GameObject("Farm").AddComponent<OverworldScene>();
        var hero = new GameObject("Hero");
        hero.SetActive(false);
        hero.AddComponent<UnityEngine.AI.NavMeshAgent>();
        hero.AddComponent<OverworldCharacter>();
        hero.AddComponent<BoxCollider2D>();
        // The kinematic body lets the hero's collider register trigger contacts when it is moved
        // straight onto the trigger.
        hero.AddComponent<Rigidbody2D>().bodyType = RigidbodyType2D.Kinematic;
        hero.transform.position = new Vector3(5f, 0f, 0f);
        hero.SetActive(true);
        Player.Frames(2);
        Assert.False(panel.gameObject.activeSelf);

        hero.transform.position = Vector3.zero;
        Player.Frames(2);
        Assert.True(panel.gameObject.activeSelf);
        // One button is built for each difficulty. Chaos cabbages are disabled for this run, so
        // their parent stays hidden.
        Assert.Equal(2, panel.difficultyButtonParent.childCount);
        Assert.False(panel.chaosCabbageParent.gameObject.activeSelf);

        ScreenTests.Press(panel.difficultyButtonParent.GetChild(1).GetComponent<Button>()); // the later one lies on top
        Assert.Same(run.difficulties[1], s.playerStats.currentDifficulty);
        Assert.True(s.runManager.IsInRun());
        Assert.Same(run, s.runManager.currentRunData);
        Assert.False(panel.gameObject.activeSelf);

        s.runManager.FinishRun(false); // the try is over
        // Returning to Farm takes some frames, and the wait is capped at 120.
        Assert.True(Player.Until(() => s.overworldManager.currentScene != null, 120));
        Assert.Equal("Farm", SceneManager.GetActiveScene().name);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void AtTheDemoEndThePetOffersItsChaosCabbageWhichIsCollectedOnceTaken()
    {
        var hen = Pet("hen", "Hen");
        hen.itemPrefab = Player.Prefab("HenItem", typeof(Item)).GetComponent<Item>();
        var s = Scene(hen);
        s.petManager.SetCurrentPet(hen);
        var box = DialogueBox();
        s.dialogueManager.dialogueBox = box;
        var items = s.itemManager;
        // Four inventory slots are created, so the taken perk has a first slot to land in.
        for (int i = 0; i < 4; i++) items.itemSlots.Add(new GameObject("ItemSlot " + i).AddComponent<ItemSlot>());
        items.itemSlotPrefab = Player.Prefab("ItemSlot", typeof(ItemSlot)).GetComponent<ItemSlot>();
        var cabbage = ScriptableObject.CreateInstance<ChaosCabbageSO>();
        cabbage.dataName = "cc_hen";
        cabbage.displayName = "Feathers";
        cabbage.pet = hen;
        cabbage.item = Player.Prefab("FeatherPerk", typeof(Item), typeof(BoxCollider2D)).GetComponent<Item>();
        s.playerStats.coins = 3; // the perk's price
        s.chaosManager.chaosCabbageCollection = ScriptableObject.CreateInstance<ChaosCabbageCollection>();
        s.chaosManager.chaosCabbageCollection.chaosCabbages = new List<ChaosCabbageSO> { cabbage };
        var task = new DemoEndDialogueTask
        {
            noPetLine = new DialogueLine { dialogueLine = "No pet." },
            petChoosesLine = new DialogueLine { dialogueLine = "Your pet picks..." },
            petChoseLine = new DialogueLine { dialogueLine = "This one!" },
            postCCAddLine = new DialogueSequenceTask { dialogueTasks = new List<DialogueTask>() },
        };

        s.dialogueManager.PlayDialogueTask(task, false);
        // The task runs its dialogue lines and then shows the cabbage's item in the box. Clicking
        // advances the lines until the item appears.
        Assert.True(ClickUntil(() => box.itemSlotParent.GetComponentInChildren<Item>() != null));
        var perk = box.itemSlotParent.GetComponentInChildren<Item>();
        Player.Seconds(1f);
        Assert.Empty(s.chaosManager.equippedChaosCabbages); // waits for the player to take it

        // Pressing the offered perk takes it. Only after that is the cabbage equipped, saved and
        // announced, and the perk ends up in the first inventory slot.
        ItemBoard.Press(perk);
        Assert.True(ClickUntil(() => box.dialogueText.text.Contains("Feathers")));
        Assert.Equal("You collected the Chaos Cabbage of Feathers!", box.dialogueText.text);
        Assert.True(ClickUntil(() => !s.dialogueManager.IsPlayingDialogue()));
        Assert.Equal(new List<ChaosCabbageSO> { cabbage }, s.chaosManager.equippedChaosCabbages);
        Assert.Contains("cc_hen", s.saveManager.saveData.chaosCabbageIDs);
        Assert.Same(perk, items.itemSlots[0].currentItem);
        Assert.Empty(Player.Exceptions);
    }

    /// <summary>Clicks every few frames (skipping and advancing dialogue lines) until the condition holds.</summary>
    internal static bool ClickUntil(Func<bool> condition)
    {
        for (int i = 0; i < 300; i++)
        {
            if (condition()) return true;
            Input.Click();
            Player.Frames(3);
        }
        return condition();
    }
}
