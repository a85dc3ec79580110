/*
 * Drives the dialogue manager of a scene from FirstScene.Build through a dialogue box wired up by
 * MakeBox, using simulated frames, seconds and clicks, and checks typing, skipping, advancing,
 * pausing, choice costs and a boss fight started from a map point. Every test must hand its box to
 * the manager before playing anything. The boss test hooks static events of BossFightManager and
 * unhooks them in a finally block, so its handlers cannot leak into later tests.
 */
using System.Collections.Generic;
using Febucci.UI;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Dialogue: the dialogue manager plays a dialogue's lines in the dialogue box, each typed out and advanced by the
/// player's clicks, pausing the game while it plays.
/// </summary>
public class DialogueTests
{
    /// <summary>
    /// xUnit creates a new instance of the class for every test, so Player.Reset runs before each
    /// one.
    /// </summary>
    public DialogueTests() => Player.Reset();

    /// <summary>
    /// The box object stays inactive until every reference is assigned, so code that Unity runs on
    /// activation already finds all the fields set.
    /// </summary>
    internal static DialogueBox MakeBox()
    {
        var go = new GameObject("DialogueBox");
        go.SetActive(false);
        var box = go.AddComponent<DialogueBox>();
        box.canvasGroup = go.AddComponent<CanvasGroup>();
        box.characterImage = new GameObject("Portrait").AddComponent<Image>();
        box.characterNameText = new GameObject("Name").AddComponent<TextMeshProUGUI>();
        var text = new GameObject("Text");
        box.dialogueText = text.AddComponent<TextMeshProUGUI>();
        box.dialogueTypewriter = text.AddComponent<TypewriterByCharacter>();
        // Two choice buttons, because the choice test reads indexes 0 and 1.
        for (int i = 0; i < 2; i++)
        {
            var button = new GameObject("Choice" + i).AddComponent<DialogueButton>();
            button.buttonText = button.gameObject.AddComponent<TextMeshProUGUI>();
            box.choiceButtons.Add(button);
            button.transform.SetParent(go.transform);
        }
        // Portrait, name and text are parented under the box so they sit in its hierarchy
        // alongside the buttons.
        foreach (Component part in new Component[] { box.characterImage, box.characterNameText, box.dialogueText })
            part.transform.SetParent(go.transform);
        go.SetActive(true);
        return box;
    }

    [Fact]
    public void LinesTypeOutAndClicksSkipThenAdvanceWhileTheGamePauses()
    {
        var singleton = FirstScene.Build();
        var box = MakeBox();
        singleton.dialogueManager.dialogueBox = box;
        var hen = ScriptableObject.CreateInstance<DialogueCharacter>();
        hen.characterName = "Hen";
        hen.sprite = Sprite.Create(null, new Rect(0, 0, 4, 4), Vector2.zero);
        var dialogue = ScriptableObject.CreateInstance<Dialogue>();
        dialogue.dialogueTasks = new List<DialogueTask>
        {
            new DialogueLine { dialogueCharacter = hen, dialogueLine = "Welcome to the farm, friend." },
            new DialogueLine { dialogueLine = "The end." },
        };

        // Three frames are enough for the first line to start: only part of its 28 characters is
        // visible, between 1 and 10.
        singleton.dialogueManager.PlayDialogue(dialogue, true);
        Player.Frames(3);
        Assert.True(singleton.dialogueManager.IsPlayingDialogue());
        Assert.True(singleton.pauseManager.isPaused);
        Assert.Equal("Hen", box.characterNameText.text);
        Assert.Same(hen.sprite, box.characterImage.sprite);
        Assert.True(box.IsTyping());
        Assert.InRange(box.dialogueText.maxVisibleCharacters, 1, 10);

        // A click while the line is still typing completes it rather than moving on.
        Input.Click();
        Player.Frame();
        Assert.False(box.IsTyping());
        Assert.Equal("Welcome to the farm, friend.", box.dialogueText.text);

        // The second click advances, and the next line has no character, so the name is blank and
        // the portrait is disabled.
        Input.Click();
        Player.Frames(2);
        Assert.Equal("The end.", box.dialogueText.text);
        Assert.Equal("", box.characterNameText.text);
        Assert.False(box.characterImage.enabled);

        Player.Seconds(1f); // typed out on its own
        Assert.False(box.IsTyping());
        // A click after the last line ends the dialogue; within the bounded wait it must unpause
        // the game and fade the box's canvas alpha to 0.
        Input.Click();
        Assert.True(Player.Until(() => !singleton.dialogueManager.IsPlayingDialogue(), 5));
        Assert.False(singleton.pauseManager.isPaused);
        Assert.Equal(0f, box.canvasGroup.alpha);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void ChoiceTooDearIsRefusedUntilThePlayerHasTheCoinsThenPaysAndRunsItsBranch()
    {
        var singleton = FirstScene.Build();
        var box = MakeBox();
        singleton.dialogueManager.dialogueBox = box;
        // Three coins is below the Buy choice's cost of 5, so the first press must be refused.
        singleton.playerStats.coins = 3;
        var buy = new DialogueChoice { choiceButtonLabel = "Buy", costType = DialogueChoice.CostType.Coins, cost = 5f,
            choiceTask = new DialogueLine { dialogueLine = "Thanks!" } };
        var leave = new DialogueChoice { choiceButtonLabel = "Leave", choiceTask = new DialogueLine { dialogueLine = "Bye." } };
        var shop = new DialogueSequenceTask { dialogueTasks = new List<DialogueTask>
        {
            new DialogueLine { dialogueLine = "A seed?" },
            new ChoiceDialogueTask { choices = new List<DialogueChoice> { buy, leave } },
        } };

        singleton.dialogueManager.PlayDialogueTask(shop, false);
        Player.Seconds(1f);
        Input.Click();
        Player.Frames(3);
        Assert.True(box.choiceButtons[0].gameObject.activeSelf);
        // The button label carries the cost under the choice name as "(5" followed by the coin
        // icon; the free choice shows only its name.
        Assert.Equal("Buy\n(5" + LanguageManager.coinIcon + ")", box.choiceButtons[0].buttonText.text);
        Assert.Equal("Leave", box.choiceButtons[1].buttonText.text);

        // The refusal line replaces "A seed?", and after it the dialogue returns to that line with
        // the coins untouched at 3.
        box.choiceButtons[0].ButtonDown();
        Player.Frames(2);
        Assert.NotEqual("A seed?", box.dialogueText.text); // the refusal line
        Player.Seconds(3f);
        Input.Click();
        Player.Frames(3);
        Assert.Equal("A seed?", box.dialogueText.text);
        Assert.Equal(3, singleton.playerStats.coins);

        // With 10 coins the same press pays 5, leaving 10 − 5 = 5, hides the buttons and runs the
        // choice's branch.
        singleton.playerStats.coins = 10;
        box.choiceButtons[0].ButtonDown();
        Player.Frames(3);
        Assert.Equal(5, singleton.playerStats.coins);
        Assert.False(box.choiceButtons[0].gameObject.activeSelf);
        Assert.Equal("Thanks!", box.dialogueText.text);
        Player.Seconds(1f);
        Input.Click();
        Assert.True(Player.Until(() => !singleton.dialogueManager.IsPlayingDialogue(), 8));
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void BossMapPointStartsTheFightWithTheGameAndAMetGoalBeatsItsLastPhase()
    {
        var boss = ScriptableObject.CreateInstance<Boss>();
        // A single phase, so phase 0 is also the last one, and meeting the goal beats the boss.
        boss.phases.Add(new BossPhase());
        boss.postBeatTasks = new List<DialogueTask> { new AddLifeDialogueTask() };
        var point = ScriptableObject.CreateInstance<MapPoint>();
        point.boss = boss;
        Boss started = null, beaten = null;
        var phases = new List<int>();
        System.Action<Boss> onStart = b => started = b, onBeat = b => beaten = b;
        // Records the manager's phase index each time a phase starts; entering the point must
        // record exactly [0].
        System.Action<BossFightManager.BossPhaseParams> onPhase = p => phases.Add(Singleton.Instance.bossFightManager.currentPhaseIndex);
        BossFightManager.BossStartedEvent += onStart;
        BossFightManager.BossBeatenEvent += onBeat;
        BossFightManager.bossPhaseStartedEvent += onPhase;
        try
        {
            var board = new CabbageBoard(CabbageBoard.Fourfold, b => b.singleton.runManager.EnterMapPoint(point));
            var fight = board.singleton.bossFightManager;
            Assert.Same(boss, started);
            Assert.True(fight.isBossFight);
            Assert.Equal(new[] { 0 }, phases);

            board.LastBallMeetsTheGoal();
            Assert.True(Player.Until(() => beaten != null, 1200));
            Assert.Same(boss, beaten);
            Assert.False(fight.isBossFight);
            // The post-beat AddLifeDialogueTask is expected to bring lives to 4 within the bounded
            // wait.
            Assert.True(Player.Until(() => board.singleton.playerStats.lives == 4, 10));
            Assert.Empty(Player.Exceptions);
        }
        finally
        {
            BossFightManager.BossStartedEvent -= onStart;
            BossFightManager.BossBeatenEvent -= onBeat;
            BossFightManager.bossPhaseStartedEvent -= onPhase;
        }
    }
}
