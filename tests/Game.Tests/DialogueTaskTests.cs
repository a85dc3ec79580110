/*
 * Tests dialogue tasks from start to finish. Each test builds a scene or a board, has the dialogue
 * manager play a dialogue made of tasks, then advances frames or clicks until the dialogue ends.
 * It then checks what the tasks changed in the stats, the save, the box, the board, the town or
 * the menu panels. Ready wires in a fresh box and a save file of the test's own before anything
 * plays. Of and Line build dialogues whose tasks run in the order given, and Play clicks a pausing
 * dialogue through to its end while recording each line the box showed. Board tests do their
 * wiring inside the board builder's setup callback instead, and most tests end by asserting that
 * no exception was logged.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Dialogue tasks: each task runs inside a dialogue the dialogue manager plays (pausing the game, as an NPC's
/// does), and its result shows in the player's stats, the save, the box, the board or the town.
/// </summary>
public class DialogueTaskTests : OwnSaveTests
{
    /// <summary>The dialogue box wired to the dialogue manager, and a save file of this test's own.</summary>
    DialogueBox Ready(Singleton s)
    {
        OwnSave(s);
        var box = MetaTests.DialogueBox();
        // The tests read every line back through this box, so it has to be assigned before any
        // PlayDialogue call.
        s.dialogueManager.dialogueBox = box;
        Player.Frame();
        return box;
    }

    static Dialogue Of(params DialogueTask[] tasks)
    {
        // A new Dialogue asset is made on each call. The task list is a fresh list holding the
        // given task objects in argument order, and that order is the order the manager runs them.
        var dialogue = ScriptableObject.CreateInstance<Dialogue>();
        dialogue.dialogueTasks = new List<DialogueTask>(tasks);
        return dialogue;
    }

    /// <summary>
    /// A line task is the only kind that puts text in the box, so the tests use it as a visible
    /// marker for which branch or option actually ran.
    /// </summary>
    static DialogueLine Line(string text) => new DialogueLine { dialogueLine = text };

    /// <summary>Plays the tasks as a pausing dialogue and clicks through it; returns each line the box showed.</summary>
    static List<string> Play(Singleton s, params DialogueTask[] tasks)
    {
        var shown = new List<string>();
        // The true argument plays the dialogue as a pausing one, the same way an NPC's dialogue
        // plays.
        s.dialogueManager.PlayDialogue(Of(tasks), true);
        Assert.True(MetaTests.ClickUntil(() =>
        {
            string text = s.dialogueManager.dialogueBox.dialogueText.text;
            // The box keeps the same text over many frames, so a line is recorded only when it
            // differs from the last one recorded, and empty text is skipped. Two identical lines
            // in a row would therefore be recorded once.
            if (text != "" && (shown.Count == 0 || shown[^1] != text)) shown.Add(text);
            // ClickUntil keeps clicking until this returns true, which happens once the manager
            // reports that no dialogue is playing.
            return !s.dialogueManager.IsPlayingDialogue();
        }));
        // A task that threw would otherwise go unnoticed, because the dialogue can still finish.
        Assert.Empty(Player.Exceptions);
        return shown;
    }

    /// <summary>A saved int kept in the save under key.</summary>
    internal static SavedIntVariable SavedInt(string key)
    {
        var variable = ScriptableObject.CreateInstance<SavedIntVariable>();
        // The key under which the variable is read from and written to the save. Two variables
        // made with the same key refer to the same saved value.
        variable.dataName = key;
        return variable;
    }

    [Fact]
    public void CoinAndLifeTasksTopUpPayTakeALifeUnpauseAndBankrupt()
    {
        var s = FirstScene.Build();
        var box = Ready(s);
        s.uiManager.coinsGainedText = new GameObject("CoinsGained").AddComponent<TextMeshProUGUI>();
        // Coins start at 4, which is below the threshold of 10. The top-up should bring them to
        // 10, and the task that adds 5 should then bring them to 15.
        s.playerStats.coins = 4;

        s.dialogueManager.PlayDialogue(Of(new GiveCoinsIfBelowThreshold { coinThreshold = 10 },
            new AddCoinsDialogueTask { coinAmount = 5 }, new RemoveLifeDialogueTask(), new UnpauseDialogueTask(),
            Line("Spent."), new BankruptDialogueTask()), true);
        // The "+5" read next shows that the gain text holds the last amount added, not the total.
        Assert.True(Player.Until(() => s.playerStats.coins == 15, 60));
        Assert.Equal("+5", s.uiManager.coinsGainedText.text);
        // The coin tasks have finished, but the dialogue still holds the pause, because the
        // unpause task has not reached the front of the queue yet.
        Assert.True(s.pauseManager.isPaused);
        // Reaching the line shows that the life task and the unpause task ran before it: two lives
        // are left and the game is no longer paused while the dialogue goes on.
        Assert.True(Player.Until(() => box.dialogueText.text == "Spent.", 200));
        Assert.Equal(2, s.playerStats.lives);
        Assert.False(s.pauseManager.isPaused);

        Assert.True(MetaTests.ClickUntil(() => !s.dialogueManager.IsPlayingDialogue()));
        // Bankruptcy empties all 15 coins, and the gain text reports that as the negative amount
        // "-15".
        Assert.Equal(0, s.playerStats.coins);
        Assert.Equal("-15", s.uiManager.coinsGainedText.text);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void SavedIntTasksSetAddAndSubtractInTheSaveAndPickTheDialogueItCounts()
    {
        var s = FirstScene.Build();
        Ready(s);
        var visits = SavedInt("visits");
        var pick = new SelectDialogueFromSavedInt
        {
            savedInt = visits, incrementAfterPlay = true,
            dialogueOptions = new List<Dialogue> { Of(Line("First visit.")), Of(Line("Second visit.")) },
        };

        // The first update gives no operation, and it leaves visits at 1. The picker then plays
        // option 1, "Second visit.", and the increment of 1 moves the count to 2.
        var shown = Play(s, new UpdateSavedIntDialogueTask { target = visits, value = 1 }, pick);
        Assert.Equal(new[] { "Second visit." }, shown);
        Assert.Equal(0, visits.GetValue()); // counted past the last option: back to the first

        // Starting from 0, adding 7 gives 7 and subtracting 2 gives 5. Both tasks run in one
        // dialogue, in the order given.
        Play(s, new UpdateSavedIntDialogueTask { target = visits, operation = UpdateSavedIntDialogueTask.OperationType.Add, value = 7 },
            new UpdateSavedIntDialogueTask { target = visits, operation = UpdateSavedIntDialogueTask.OperationType.Subtract, value = 2 });
        // Reloading from disk shows that the tasks wrote the value to the save file and did not
        // only keep it in the variable.
        s.saveManager.LoadFromDisk();
        Assert.Equal(5, s.saveManager.GetSavedInt("visits"));
    }

    [Fact]
    public void BranchesFollowSavedIntsDifficultyAndThePet()
    {
        var s = FirstScene.Build();
        Ready(s);
        var visits = SavedInt("visits");
        // Visits is set to 3. The first branch checks 3 > 2, which is true, so it says "Regular.".
        // The second checks 3 > 5, which is false, and that branch has no false task.
        visits.SetValue(3);
        // Difficulty 3 fails the minimum of 4, so the plain branch says "Careful.". It falls
        // inside the 3 to 5 case of the difficulty branch, so that branch says "Hard." and the
        // default task is not used.
        s.playerStats.currentDifficulty = RunTests.Difficulty(3);
        var hen = ScriptableObject.CreateInstance<PetDefinition>();
        var cat = ScriptableObject.CreateInstance<PetDefinition>();
        // The cat is the current pet, so the picker plays the cat's entry even though the hen
        // comes first in the list. "Alone?" plays only when there is no pet.
        s.petManager.currentPet = cat;

        var shown = Play(s,
            new BranchDialogueTask
            {
                conditions = new List<DialogueCondition> { new SavedIntCondition { variable = visits, comparison = SavedIntCondition.ComparisonType.GreaterThan, compareTo = 2 } },
                trueTask = Line("Regular."), falseTask = Line("Stranger."),
            },
            new BranchDialogueTask // one outcome only, and the other one chosen: nothing is said
            {
                conditions = new List<DialogueCondition> { new SavedIntCondition { variable = visits, comparison = SavedIntCondition.ComparisonType.GreaterThan, compareTo = 5 } },
                trueTask = Line("Old friend."),
            },
            new BranchDialogueTask
            {
                conditions = new List<DialogueCondition> { new DifficultyLevelCondition { minDifficultyLevel = 4 } },
                trueTask = Line("Brave."), falseTask = Line("Careful."),
            },
            new DifficultyBranchDialogueTask
            {
                branches = new List<DifficultyBranchDialogueTask.DifficultyCase>
                {
                    new() { min = 1, max = 2, task = Line("Easy.") },
                    new() { min = 3, max = 5, task = Line("Hard.") },
                },
                defaultTask = Line("Unknown."),
            },
            new SelectDialogueFromCurrentPet
            {
                petDialogues = new List<SelectDialogueFromCurrentPet.PetDialogueEntry>
                {
                    new() { pet = hen, dialogue = Of(Line("Cluck.")) },
                    new() { pet = cat, dialogue = Of(Line("Meow.")) },
                },
                nullPetDialogue = Of(Line("Alone?")),
            });
        // Only the branches that were taken appear, in the order their tasks ran.
        Assert.Equal(new[] { "Regular.", "Careful.", "Hard.", "Meow." }, shown);
    }

    [Fact]
    public void FadesTakeThePortraitTheBoxAndTheScreenToTheirEnds()
    {
        var s = FirstScene.Build();
        var box = Ready(s);
        s.uiManager.blackout = new GameObject("Blackout").AddComponent<CanvasGroup>();
        // The blackout starts fully clear, so reaching alpha 1 can only come from the
        // fade-to-black task.
        s.uiManager.blackout.alpha = 0f;

        s.dialogueManager.PlayDialogue(Of(new FadeCharacterTask { duration = 0.5f },
            new FadeDialogueBoxTask { duration = 0.5f }, new FadeToBlackDialogueTask { fadeInDuration = 0.5f },
            new FadeDialogueBoxTask { fadeType = FadeDialogueBoxTask.FadeType.fadeIn, duration = 0.5f }, Line("Morning.")), true);
        // Half of the portrait fade's 0.5 seconds have passed, so its alpha should sit about
        // midway. The wide range allows for uneven frame timing.
        Player.Seconds(0.25f);
        Assert.InRange(box.characterImage.color.a, 0.3f, 0.7f);
        // The box fade starts only after the portrait fade, so by the time the box reaches zero
        // the portrait has also finished, at zero.
        Assert.True(Player.Until(() => box.canvasGroup.alpha == 0f, 60));
        Assert.Equal(0f, box.characterImage.color.a);
        Assert.True(Player.Until(() => s.uiManager.blackout.alpha == 1f, 60));
        // The line appears only after the screen has gone black and the box has faded back in,
        // which the alpha of 1 checked next confirms.
        Assert.True(Player.Until(() => box.dialogueText.text == "Morning.", 60));
        Assert.Equal(1f, box.canvasGroup.alpha);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void MusicStrikeAndTemporaryEffectTasksChangeTheSongPlayTheBossExpressionAndAddStacks()
    {
        var s = FirstScene.Build();
        Ready(s);
        var notification = new GameObject("Notification");
        s.uiManager.notificationText = notification.AddComponent<TextMeshProUGUI>();
        // Adds the string the boss strike task looks up for its notification, so the notification
        // text can be compared with a known value.
        UnityEngine.Localization.Settings.LocalizationSettings.StringDatabase.AddEntry("UI", "en", "bossPhaseBeatNotification", "Phase beaten!");
        var strike = new GameObject("BossStrike");
        s.bossFightManager.bossStrikeAnimator = strike.AddComponent<Animator>();
        var art = new GameObject("Art").AddComponent<SpriteRenderer>();
        art.transform.SetParent(strike.transform);
        var angry = Sprite.Create(null, new Rect(0, 0, 512, 768), Vector2.zero);
        s.bossFightManager.boss = ScriptableObject.CreateInstance<Boss>();
        s.bossFightManager.boss.bossCharacter = ScriptableObject.CreateInstance<DialogueCharacter>();
        // The expression is labelled "BossStrike". The task picks the sprite with this label from
        // the boss character's sprites and sets it on the renderer under the strike object.
        s.bossFightManager.boss.bossCharacter.sprites.Add(new DialogueCharacter.ExpressionSprite { label = "BossStrike", sprite = angry });
        TemporaryModifierManager icons = ModifierTests.Icons(s);
        var song = MusicTests.Event("event:/Music/Farm");

        Play(s, new ChangeMusicDialogueTask { music = song }, new BossStrikeTask(),
            new TemporaryEffectDialogueTask { temporaryModifier = new NextBallScaleModifier(), stacks = 2 });
        // Events are compared by Guid, because the manager's current event is checked against the
        // one that was requested.
        Assert.Equal(song.Guid, s.musicManager.GetCurrentEvent().Guid);
        Assert.Equal("Phase beaten!", s.uiManager.notificationText.text);
        Assert.Equal("BossBeat", s.bossFightManager.bossStrikeAnimator.currentStateName);
        Assert.Same(angry, art.sprite);
        Assert.Equal(new Vector3(2f, 2f, 1f), strike.transform.localScale);
        // A single icon for the modifier shows its two stacks as "x2", rather than two separate
        // icons.
        Assert.Equal(new[] { "x2" }, ModifierTests.IconTexts(icons));
    }

    [Fact]
    public void ItemTasksFollowTheMostOwnedTagFreezeUnfreezeDestroyGhostifyAndArmTheBoss()
    {
        var fruit = ScriptableObject.CreateInstance<SpecialTag>();
        var stone = ScriptableObject.CreateInstance<SpecialTag>();
        var board = new ItemBoard(b =>
        {
            // Two fruit items and one stone item are in play, so fruit is the tag owned most.
            b.Give(ItemBoard.ItemPrefab("Apple", null, 5, fruit), 0);
            b.Give(ItemBoard.ItemPrefab("Pear", null, 5, fruit), 1);
            b.Give(ItemBoard.ItemPrefab("Rock", null, 5, stone), 2);
        });
        var s = board.singleton;
        Ready(s);
        var crown = ItemBoard.ItemPrefab("Crown", null);

        // The stone option is listed first, yet "Fruit!" is said, so the choice follows the count
        // of owned items and not the order of the options.
        var shown = Play(s,
            new ChooseDialogueTasksByTag { options =
            {
                new() { tag = stone, tasks = { Line("Rocks!") } },
                new() { tag = fruit, tasks = { Line("Fruit!") } },
            } },
            new FreezeItemSlotsTask { numberSlotsToFreeze = 3, alsoMakeUntouchable = true },
            new UnfreezeItemSlotsTask { numberSlotsToUnfreeze = 1 },
            new DestroyRandomItemDialogueTask(),
            new GhostifyRandomItemDialogueTask { ghostifySFX = new SFXInfo() },
            new AddBossItemsDialogueTask { items = { crown, crown } });
        Assert.Equal(new[] { "Fruit!" }, shown);
        // Three slots were frozen and one was then unfrozen, leaving two frozen.
        Assert.Equal(2, board.items.itemSlots.FindAll(slot => slot.isFrozen).Count);
        // Unfreezing does not undo the untouchable flag, so all three slots set by the freeze stay
        // untouchable.
        Assert.Equal(3, board.items.itemSlots.FindAll(slot => slot.untouchable).Count);
        var left = board.items.GetItemsInInventory();
        // Three items, minus one destroyed, leaves two. The ghostify task turns exactly one of
        // those two into a ghost.
        Assert.Equal(2, left.Count);
        Assert.Single(left, item => item.isGhost);
        // The same crown prefab listed twice fills two boss slots, one per entry.
        Assert.Equal(2, board.items.bossSlots.Count);
        Assert.All(board.items.bossSlots, slot => Assert.Equal("Crown", slot.currentItem.itemName));
        Assert.All(board.items.bossSlots, slot => Assert.True(slot.untouchable));
    }

    [Fact]
    public void ABoardModifierDialogueAddsBallsAndHangsAnObjectOnTheLauncher()
    {
        var lantern = Player.Prefab("Lantern");
        // The modifier is added during setup, so it is already registered when the board finishes
        // populating and its timing fires the task sequence.
        var board = new CabbageBoard(setupBoard: b => b.singleton.gameModifierManager.gameModifiers.Add(new DialogueTaskModifier
        {
            taskTiming = DialogueTaskModifier.TaskTiming.boardFinishedPopulating,
            task = new DialogueSequenceTask { dialogueTasks = new List<DialogueTask>
            {
                new AddBallsDialogueTask { ballsToAdd = 2 },
                new SpawnObjectDialogueTask { objectToSpawn = lantern, worldPos = new Vector2(5f, 5f),
                    spawnParent = SpawnObjectDialogueTask.SpawnParent.launcher, localPos = new Vector2(0f, -1f) },
            } },
        }));
        Assert.True(Player.Until(() => !board.singleton.dialogueManager.IsPlayingDialogue(), 10));
        // The balls are added on top of the player's maximum, so the count left to shoot is two
        // more than the maximum.
        Assert.Equal(board.singleton.playerStats.maxBalls + 2, board.gsm.ballsRemaining);
        var hung = board.launcher.transform.Find("Lantern(Clone)");
        Assert.NotNull(hung);
        // The object lands at this point and not at the given worldPos of (5, 5). With the
        // launcher as the parent, the object is placed by localPos below the launcher.
        Assert.Equal(new Vector3(0f, 3f, 0f), hung.position);
        // Unlike the tests that call PlayDialogue with true, the modifier's dialogue leaves the
        // game unpaused once it ends.
        Assert.False(board.singleton.pauseManager.isPaused);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void BoardDialogueConvertsCabbagesInPlaceAndPlaysItsEffectsInRange()
    {
        PooledObjectData golden = null, spark = null;
        var board = new CabbageBoard(setupBoard: b =>
        {
            golden = b.Pooled(Player.Prefab("Golden", typeof(CircleCollider2D)));
            // The spark pool holds four objects, more than the three bursts the FX task asks for.
            spark = b.Pooled(Player.Prefab("Spark"), 4);
        });
        var s = board.singleton;
        Ready(s);
        var first = board.SpawnCabbage(new Vector2(-1f, 0f));
        var second = board.SpawnCabbage(new Vector2(2f, 1f));

        // The task asks for 5 conversions while only two cabbages exist, so only two golden
        // cabbages appear.
        s.dialogueManager.PlayDialogue(Of(new ConvertCabbagesTask { quantity = 5, replacerCabbage = golden, colliderEnableDelay = 0.5f, conversionSFX = new SFXInfo() },
            new FXDialogueTask { numberTimes = 3, vfx = spark, vfxXRange = new Vector2(-2f, 2f), vfxYRange = new Vector2(1f, 1f),
                sfx = new SFXInfo(), screenShakeIntensity = 0.5f }), true);
        // 0.2 seconds falls inside the 0.5 second collider delay, so the replacements exist but
        // cannot collide yet.
        Player.Seconds(0.2f);
        var goldens = new List<GameObject>();
        // Only active pool children are returned, so the golden cabbages counted are the ones in
        // use.
        foreach (var col in board.pool.GetComponentsInChildren<CircleCollider2D>())
            if (col.name == "Golden") goldens.Add(col.gameObject);
        Assert.Equal(2, goldens.Count);
        Assert.False(goldens[0].GetComponent<Collider2D>().enabled); // until it settles
        Assert.False(first.gameObject.activeSelf || second.gameObject.activeSelf);
        Assert.Empty(board.gsm.activeCabbages);
        // Each replacement takes the exact position of the cabbage it converted, at (-1, 0) and
        // (2, 1).
        Assert.Contains(goldens, g => g.transform.position == new Vector3(-1f, 0f, 0f));
        Assert.Contains(goldens, g => g.transform.position == new Vector3(2f, 1f, 0f));

        Assert.True(Player.Until(() => !s.dialogueManager.IsPlayingDialogue(), 120));
        // Once the dialogue ends, the collider delay has passed for every replacement.
        Assert.True(goldens.TrueForAll(g => g.GetComponent<Collider2D>().enabled));
        var sparks = new List<Transform>();
        foreach (var t in board.pool.GetComponentsInChildren<Transform>())
            if (t.name == "Spark") sparks.Add(t);
        Assert.Equal(3, sparks.Count);
        // The x range of -2 to 2 bounds each burst. The y range has 1 at both ends, so every spark
        // sits at exactly y = 1.
        Assert.All(sparks, t => Assert.InRange(t.position.x, -2f, 2f));
        Assert.All(sparks, t => Assert.Equal(1f, t.position.y));
        // Each of the three bursts also shakes the screen once.
        Assert.Equal(3, s.screenShaker.shakePlayer.PlayCount);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void TheWheelLandsOnThePickedSliceShowsItsLabelAndRunsItsPrize()
    {
        var s = FirstScene.Build();
        var box = Ready(s);
        var wheel = Player.Prefab("Wheel", typeof(WheelSpinner)).GetComponent<WheelSpinner>();
        wheel.spinDuration = 1f;
        // Each slice pays a different amount of coins (1, 10 or 100), so the coin total, which
        // starts at 0, shows which slice was won.
        foreach (var (label, coins, weight) in new[] { ("Bit", 1, 1f), ("Pile", 10, 2f), ("Hoard", 100, 1f) })
            wheel.segments.Add(new WheelSegment { label = label, weight = weight, taskOnWin = new AddCoinsDialogueTask { coinAmount = coins } });

        s.dialogueManager.PlayDialogue(Of(new SpinWheelDialogueTask { wheelSpinnerPrefab = wheel }), true);
        Assert.True(Player.Until(() => !s.dialogueManager.IsPlayingDialogue(), 300));
        // The spawned wheel instance is looked up and checked, not the prefab that was passed to
        // the task.
        var spun = UnityEngine.Object.FindFirstObjectByType<WheelSpinner>();
        // Maps the coin total back to a slice index. An index of -1, from no prize or an amount no
        // slice pays, fails the range check.
        int won = System.Array.IndexOf(new[] { 1d, 10d, 100d }, s.playerStats.coins);
        Assert.InRange(won, 0, 2);
        // The box shows the winning slice's label, so the label and the prize come from the same
        // slice.
        Assert.Equal(spun.segments[won].label, box.dialogueText.text);
        spun.GetSliceAngles(won, out float start, out float size);
        // The wheel comes to rest at the middle of the won slice, at its start angle plus half its
        // size.
        Assert.Equal(start + size / 2f, spun.transform.localEulerAngles.z, 3);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void TheBoardGameLaysWeightedSquaresABallInABucketMovesTheTokenAndTheLandedSquarePays()
    {
        var coinSquare = ScriptableObject.CreateInstance<BoardGameSquareSO>();
        coinSquare.onLandedTasks = new List<DialogueTask> { new AddCoinsDialogueTask { coinAmount = 7 } };
        var trap = ScriptableObject.CreateInstance<BoardGameSquareSO>();
        trap.onLandedTasks = new List<DialogueTask> { new RemoveLifeDialogueTask() };
        BoardGameManager game = null;
        var board = new CabbageBoard(setupBoard: b =>
        {
            game = new GameObject("BoardGame").AddComponent<BoardGameManager>();
            game.transform.SetParent(b.gsm.transform);
            // The game singleton is given this manager, so the board game tasks can reach it.
            b.gsm.GetComponent<GameSingleton>().boardGameManager = game;
            game.squarePrefab = Player.Prefab("Square", typeof(SpriteRenderer)).GetComponent<SpriteRenderer>();
            game.token = new GameObject("Token").transform;
            game.boardOrigin = new GameObject("Track").transform;
            game.boardOrigin.position = new Vector3(-5f, 6f, 0f);
            game.bucketOrigin = new GameObject("Buckets").transform;
            game.bucketOrigin.position = new Vector3(0f, -2f, 0f);
            var bucket = Player.Prefab("Bucket", typeof(BoxCollider2D), typeof(TextMeshPro), typeof(BoardGameBucket));
            // The bucket collider is a trigger, so a ball passes into it rather than bouncing off.
            bucket.GetComponent<BoxCollider2D>().isTrigger = true;
            bucket.GetComponent<BoardGameBucket>().moveNumberText = bucket.GetComponent<TextMeshPro>();
            game.bucketPrefab = bucket.GetComponent<BoardGameBucket>();
        });
        var s = board.singleton;
        Ready(s);

        // The trap has weight 0 and the coin square has weight 1, so all six squares laid are coin
        // squares.
        Play(s, new GenerateBoardGameDialogueTask { boardLength = 6, availableSquares = new List<BoardGameManager.SquareInfo>
            {
                new() { square = coinSquare, weight = 1f },
                new() { square = trap, weight = 0f },
            } },
            new DialogueTask_PopulateBoardGameBuckets { moveAmounts = new List<int> { 3 } });
        Assert.Equal(6, game.board.Count);
        Assert.All(game.board, square => Assert.Same(coinSquare, square));
        // Before any move, the token sits on the board origin at (-5, 6).
        Assert.Equal(new Vector3(-5f, 6f, 0f), game.token.position);
        // The single move amount given is 3, so the one bucket shows "3".
        Assert.Equal("3", game.GetComponentInChildren<BoardGameBucket>().moveNumberText.text);

        // The shot goes downward from the launcher toward the row of buckets at y = -2.
        board.Fire(new Vector2(0f, -3f));
        // A bucket worth 3 moves the token from 0 to index 3. The test waits both for that index
        // and for the movement to finish.
        Assert.True(Player.Until(() => game.tokenIndex == 3 && !game.tokenMoving, 600));
        Assert.Equal(7, s.playerStats.coins);
        // Landing pays 7 coins. The token is at x = -2, which is 3 units right of the origin, one
        // unit per square.
        Assert.Equal(new Vector3(-2f, 6f, 0f), game.token.position);

        Play(s, new MoveBoardTokenDialogueTask { steps = -2 });
        // A move of -2 goes back from index 3 to index 1.
        Assert.Equal(1, game.tokenIndex);
        // Coins go from 7 to 14, so landing after a backward move also runs the square's tasks.
        Assert.Equal(14, s.playerStats.coins);
    }

    /// <summary>The town's overworld manager with the hero and named waypoints, as the town scene holds them.</summary>
    static OverworldCharacter Town(Singleton s, params (string name, Vector2 at)[] waypoints)
    {
        var hero = new GameObject("Hero");
        // Components added while the object is inactive do not get their Awake call until it is
        // activated. That lets the player flag, the sprite child, the collider and the kinematic
        // body all be in place first.
        hero.SetActive(false);
        new GameObject("HeroSprite").AddComponent<SpriteRenderer>().transform.SetParent(hero.transform);
        hero.AddComponent<CircleCollider2D>().radius = 0.3f;
        hero.AddComponent<Rigidbody2D>().bodyType = RigidbodyType2D.Kinematic;
        var player = hero.AddComponent<OverworldCharacter>();
        player.isPlayer = true;
        hero.SetActive(true);
        s.overworldManager.player = player;
        foreach (var (name, at) in waypoints)
        {
            var waypoint = new GameObject(name).AddComponent<NPCWaypoint>();
            waypoint.waypointName = name;
            waypoint.transform.position = at;
            // Waypoints are registered with the overworld manager by name, and the town tasks look
            // them up by that name.
            s.overworldManager.npcWaypoints.Add(waypoint);
        }
        return player;
    }

    [Fact]
    public void TownTasksTeleportTheHeroThenSpawnAnNPCAtAWaypointAndWalkTheHeroToIt()
    {
        var s = FirstScene.Build();
        Ready(s);
        var hero = Town(s, ("Gate", new Vector2(-6f, 0f)), ("Fountain", new Vector2(3f, 2f)));
        var mayor = ScriptableObject.CreateInstance<DialogueCharacter>();
        mayor.downSprite = Sprite.Create(null, new Rect(0, 0, 4, 4), Vector2.zero);
        var npcData = GameScene.Pooled(s.objectPoolManager, Player.Prefab("NPC", typeof(SpriteRenderer), typeof(OverworldNPC)), 1);

        // The hero is first placed on the Gate waypoint. The NPC is then spawned at the Fountain,
        // at (3, 2) plus the (1, 0) offset, which gives (4, 2).
        Play(s, new TeleportOverworldCharacterToWaypointTask { waypointName = "Gate" },
            new SpawnOverworldNPCTask { pooledObjectReference = npcData, dialogueCharacter = mayor, waypointName = "Fountain",
                offset = new Vector2(1f, 0f), takePlayerCharacterWith = true });
        Assert.Equal(new Vector3(-6f, 0f, 0f), hero.transform.position);
        var npc = UnityEngine.Object.FindFirstObjectByType<OverworldNPC>();
        Assert.Equal(new Vector3(4f, 2f, 0f), npc.transform.position);
        Assert.Same(mayor, npc.character);
        Assert.Same(mayor.downSprite, npc.GetComponent<SpriteRenderer>().sprite);
        // With takePlayerCharacterWith set, the hero walks up to the spawned NPC. Arriving within
        // 0.2 units counts as having reached it.
        Assert.True(Player.Until(() => Vector3.Distance(hero.transform.position, npc.transform.position) < 0.2f, 600));
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void WalkingUpToAnNPCShowsItsTalkButtonAndClickingItPlaysItsDialogue()
    {
        var s = FirstScene.Build();
        var box = Ready(s);
        new GameObject("Buttons").AddComponent<ButtonBehaviorManager>();
        var hero = Town(s);
        var buttonPrefab = Player.Prefab("TalkButton", typeof(CanvasGroup), typeof(BoxCollider2D), typeof(NPCDialogueStartButton));
        buttonPrefab.GetComponent<NPCDialogueStartButton>().canvasGroup = buttonPrefab.GetComponent<CanvasGroup>();
        s.prefabReferences.npcDialogueStartButton = GameScene.Pooled(s.objectPoolManager, buttonPrefab, 1);
        var baker = new GameObject("Baker");
        // The baker is built inactive so its dialogue is set before the trigger component's Awake
        // runs.
        baker.SetActive(false);
        baker.transform.position = new Vector3(5f, 0f, 0f);
        baker.AddComponent<CircleCollider2D>().radius = 1f;
        baker.AddComponent<NPCDialogueTrigger>().dialogueToPlay = Of(Line("Fresh bread!"), new AddCoinsDialogueTask { coinAmount = 3 });
        baker.SetActive(true);
        Player.Frame();
        var button = UnityEngine.Object.FindFirstObjectByType<NPCDialogueStartButton>();
        // The talk button is placed 1.5 units above the baker at (5, 0). It starts out not
        // clickable because the hero is far away.
        Assert.Equal(new Vector3(5f, 1.5f, 0f), button.transform.position);
        Assert.False(button.canvasGroup.interactable);

        hero.SetTargetPosition(new Vector2(5f, 0f));
        Assert.True(Player.Until(() => button.canvasGroup.interactable, 600));
        // The pointer is put on the button's world position before the click.
        s.playerInputManager.mousePosWorldSpace = new Vector2(5f, 1.5f);
        Input.Click();
        Player.Frames(3);
        Assert.True(s.dialogueManager.IsPlayingDialogue());
        // Once the dialogue starts, the button is disabled again.
        Assert.False(button.canvasGroup.interactable);
        Assert.Equal("Fresh bread!", box.dialogueText.text);
        Assert.True(MetaTests.ClickUntil(() => !s.dialogueManager.IsPlayingDialogue()));
        // The coin task after the line runs only after the line has been clicked through.
        Assert.Equal(3, s.playerStats.coins);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void StoryTriggersPlayOnSceneRunAndTownEntriesOnceByTheirSavedFlagOrInTurn()
    {
        var s = FirstScene.Build();
        var box = Ready(s);
        box.transform.SetParent(s.transform); // the box is kept across scene loads with the managers
        var farm = ScriptableObject.CreateInstance<RunData>();
        var story = new GameObject("Story");
        // The story manager is built inactive and is given its triggers before it is activated.
        story.SetActive(false);
        story.transform.SetParent(s.transform);
        story.AddComponent<StoryManager>().triggers = new List<StoryDialogueTrigger>
        {
            new EnteredSceneForFirstTimeTrigger { sceneName = "town", saveDataName = "story.town",
                dialoguesToPlay = { Of(new AddCoinsDialogueTask { coinAmount = 5 }) } },
            new RunGameSceneEnteredFirstTime { runData = farm, saveDataName = "story.farm",
                dialoguesToPlay = { Of(new AddLifeDialogueTask()) } },
            new OverworldTownEnteredTrigger { playOnlyOnce = false, pauseDialogue = true,
                dialoguesToPlay = { Of(Line("Hello.")), Of(Line("Again?")) } },
        };
        story.SetActive(true);
        // Returns false when no dialogue starts within a short wait. Otherwise it clicks the
        // dialogue through to its end and returns true.
        bool Settled() => Player.Until(() => s.dialogueManager.IsPlayingDialogue(), 5)
            && MetaTests.ClickUntil(() => !s.dialogueManager.IsPlayingDialogue());

        s.runManager.GoToSceneExclusive("Town");
        Assert.True(Settled());
        s.runManager.GoToSceneExclusive("Town");
        // The second entry into Town plays nothing, because the saved flag already marks it as
        // played. The coins stay at 5.
        Assert.False(Settled());
        Assert.Equal(5, s.playerStats.coins);
        s.runManager.StartNewRun(farm, s.runManager.gameSceneName);
        Assert.True(Settled());
        // The first farm run adds a life, bringing the total to 4. The second run, a few lines
        // down, plays nothing.
        Assert.Equal(4, s.playerStats.lives);
        s.runManager.StartNewRun(farm, s.runManager.gameSceneName);
        Assert.False(Settled());
        s.saveManager.LoadFromDisk();
        // Reloading confirms that both flags were written to the save file.
        Assert.True(s.saveManager.GetStoryFlag("story.town") && s.saveManager.GetStoryFlag("story.farm"));

        var town = new GameObject("Town");
        town.SetActive(false);
        // spawnOnEnable is false, so enabling the town only raises the entry trigger.
        town.AddComponent<Overworld_Town>().spawnOnEnable = false;
        var said = new List<string>();
        for (int i = 0; i < 3; i++)
        {
            town.SetActive(true);
            Assert.True(Player.Until(() => s.dialogueManager.IsPlayingDialogue() && box.dialogueText.text != "", 60));
            said.Add(box.dialogueText.text);
            Assert.True(MetaTests.ClickUntil(() => !s.dialogueManager.IsPlayingDialogue()));
            town.SetActive(false);
            // The text is cleared so the next wait sees the new entry's line and not the one left
            // from the previous entry.
            box.dialogueText.text = "";
        }
        // With playOnlyOnce off, the entries take the dialogues in turn and start over after the
        // last one, so the third entry says "Hello." again.
        Assert.Equal(new[] { "Hello.", "Again?", "Hello." }, said);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void EmberdriftTaskOpensTheMinigameAndOnItsExitReturnsToTheTownSpawn()
    {
        var s = FirstScene.Build();
        var box = Ready(s);
        box.transform.SetParent(s.transform);
        EmberdriftStartPanel panel = null;
        // Loading a scene named Emberdrift runs this builder, which creates the minigame and its
        // start panel.
        UnityEngine.SceneManagement.SceneManager.Builders["Emberdrift"] = () =>
        {
            var game = new GameObject("Emberdrift");
            game.SetActive(false);
            var panelObject = new GameObject("StartPanel", typeof(RectTransform), typeof(Image));
            panelObject.transform.SetParent(ScreenTests.ScreenCanvas(game.transform));
            panel = panelObject.AddComponent<EmberdriftStartPanel>();
            panel.exitButton = panelObject.AddComponent<Button>();
            game.AddComponent<PlatformerStateMachine>().startPanel = panel;
            game.SetActive(true);
        };
        var task = new EmberdriftDialogueTask();
        // The return scene and spawn point are set by field name before the task runs.
        FirstScene.Set(task, "sceneName", "Town");
        FirstScene.Set(task, "spawnId", "Square");

        s.dialogueManager.PlayDialogue(Of(task, new AddCoinsDialogueTask { coinAmount = 2 }), true);
        Assert.True(Player.Until(() => panel != null && panel.gameObject.activeInHierarchy, 60));
        // While the minigame is open, the game is not paused and the box is hidden at alpha 0.
        Assert.False(s.pauseManager.isPaused);
        Assert.Equal(0f, box.canvasGroup.alpha);
        Player.Seconds(1f);
        Assert.True(s.dialogueManager.IsPlayingDialogue()); // waits for the run to end

        ScreenTests.Press(panel.exitButton);
        Assert.True(Player.Until(() => UnityEngine.SceneManagement.SceneManager.GetSceneByName("Town").isLoaded, 120));
        // Pressing exit loads Town. The dialogue then carries on to the coin task and ends.
        Assert.True(Player.Until(() => !s.dialogueManager.IsPlayingDialogue(), 120));
        Assert.Equal(2, s.playerStats.coins);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void AChoiceWhoseConditionsFailPlaysItsRefusalAndAMetacurrencyChoiceSpendsGems()
    {
        var s = FirstScene.Build();
        var box = Ready(s);
        var gems = ScriptableObject.CreateInstance<Metacurrency>();
        gems.dataName = "gems";
        s.metacurrencyManager.SetAmount(gems, 5);
        var enter = new DialogueChoice { choiceButtonLabel = "Enter", conditionsNotMetLine = Line("Members only."),
            conditions = { new SavedIntCondition { variable = SavedInt("member"), compareTo = 1 } }, choiceTask = Line("Welcome in.") };
        var tip = new DialogueChoice { choiceButtonLabel = "Tip", costType = DialogueChoice.CostType.Metacurrency,
            metacurrencyCost = new MetacurrencyCost { metacurrency = gems, amount = 2 }, choiceTask = Line("Thanks!") };

        s.dialogueManager.PlayDialogue(Of(Line("Hello."), new ChoiceDialogueTask { choices = new List<DialogueChoice> { enter, tip } }), true);
        Assert.True(MetaTests.ClickUntil(() => box.choiceButtons[1].gameObject.activeSelf));
        box.choiceButtons[0].ButtonDown();
        Player.Frames(2);
        Assert.Equal("Members only.", box.dialogueText.text);
        // After the refusal, the dialogue goes back to the line before the choice, so the choice
        // can be offered again. The gems stay at 5.
        Assert.True(MetaTests.ClickUntil(() => box.dialogueText.text == "Hello."));
        Assert.Equal(5, s.metacurrencyManager.GetAmount(gems));

        box.choiceButtons[1].ButtonDown();
        Player.Frames(2);
        Assert.Equal("Thanks!", box.dialogueText.text);
        // The tip costs 2 of the 5 gems, leaving 3, and its task line plays.
        Assert.Equal(3, s.metacurrencyManager.GetAmount(gems));
        Assert.True(MetaTests.ClickUntil(() => !s.dialogueManager.IsPlayingDialogue()));
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void TheAppearanceShopTaskOpensTheShopPanelStockedFromItsDatabase()
    {
        var s = FirstScene.Build();
        Ready(s);
        var shop = s.menuManager.appearanceShopPanel = MetaTests.Panel<AppearanceShopPanel>(s.menuManager, "AppearanceShop");
        var database = ScriptableObject.CreateInstance<SkinDatabase>();
        var straw = ScriptableObject.CreateInstance<Skin>();
        var bonnet = ScriptableObject.CreateInstance<Skin>();
        database.skinInfos.Add(new SkinDatabase.SkinInfo { skin = straw, InDemo = true });
        database.skinInfos.Add(new SkinDatabase.SkinInfo { skin = bonnet });

        Play(s, new AppearanceShopDialogueTask { skinDatabase = database });
        Assert.True(shop.gameObject.activeSelf);
        // Both skins are stocked in database order, whether or not their InDemo flag is set.
        Assert.Equal(new[] { straw, bonnet }, shop.skinsOnSale);
    }

    [Fact]
    public void ADialogueSceneDrawsTheQueuedDialogueThenGoesToTheMap()
    {
        var s = FirstScene.Build();
        Ready(s);
        DialogueBox sceneBox = null;
        UnityEngine.SceneManagement.SceneManager.Builders["Cutscene"] = () =>
        {
            sceneBox = DialogueTests.MakeBox();
            new GameObject("Cutscene").AddComponent<PlaySpecificDialogue>().dialogueBox = sceneBox;
        };
        // The dialogue is queued on the manager before the scene loads. The scene's player plays
        // it in the scene's own box, not in the box wired by Ready.
        s.dialogueManager.nextSpecificDialogue = Of(Line("The harvest moon rises."), new AddCoinsDialogueTask { coinAmount = 4 });

        s.runManager.GoToSceneExclusive("Cutscene");
        Assert.True(Player.Until(() => sceneBox != null && sceneBox.dialogueText.text == "The harvest moon rises.", 60));
        // Clicking through the queued dialogue ends by going to the Map scene, after its coin task
        // has run.
        Assert.True(MetaTests.ClickUntil(() => s.runManager.currentSceneName == "Map"));
        Assert.Equal(4, s.playerStats.coins);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void TheFarmerOnTheBoardIdlesToTheBeatCheersAMetGoalAndSulksAtAMissedOne()
    {
        Sprite Art() => Sprite.Create(null, new Rect(0, 0, 512, 768), Vector2.zero);
        var skin = ScriptableObject.CreateInstance<Skin>();
        skin.idleSprites = new[] { Art(), Art() };
        skin.happySprites = new[] { Art() };
        skin.sadSprites = new[] { Art() };
        skin.offsetForGameView = new Vector2(0.2f, -0.1f);
        SpriteRenderer art = null;
        BounceToBeat bounce = null;
        var board = new CabbageBoard(CabbageBoard.Fourfold, b =>
        {
            b.singleton.skinManager.currentSkin = skin;
            var farmer = new GameObject("Farmer");
            farmer.SetActive(false);
            art = new GameObject("Art").AddComponent<SpriteRenderer>();
            art.transform.SetParent(farmer.transform);
            art.transform.localPosition = new Vector3(0f, 1f, 0f);
            bounce = farmer.AddComponent<BounceToBeat>();
            farmer.AddComponent<GameCharacterSprite>();
            farmer.SetActive(true);
        });
        Assert.Same(skin.idleSprites[0], art.sprite);
        // The art starts at (0, 1). The skin's game view offset of (0.2, -0.1) moves it to (0.2,
        // 0.9).
        Assert.Equal(new Vector3(0.2f, 0.9f, 0f), art.transform.localPosition);
        Assert.Equal(0.9f, art.transform.localScale.y, 4); // 0.45 for 1024x1536, twice for half that size
        var song = MusicTests.Event("event:/Music/Farm");
        board.singleton.musicManager.songs.Add(new MusicManager.SongInfo { music = song, bpm = 150f });
        // At 150 beats per minute, one beat lasts 0.4 seconds.
        board.singleton.musicManager.ChangeMusic(song, true, false);
        Player.Seconds(0.2f);
        // 0.2 seconds in, the idle art has moved from the first frame to the second.
        Assert.Same(skin.idleSprites[1], art.sprite);

        board.LastBallMeetsTheGoal();
        Assert.True(Player.Until(() => art.sprite == skin.happySprites[0], 1200));
        Assert.True(bounce.enabled);
        // Meeting the goal switches the art to the happy frame and keeps the bounce on, at an
        // amplitude of 0.15.
        Assert.Equal(0.15f, bounce.amplitude);

        Assert.True(Player.Until(() => board.gsm.currentState is GameStateMachine.AimState, 600));
        // Only one ball is left, so this shot is the last one. Once it misses the goal, the art
        // switches to the sad frame and the bounce stops.
        board.gsm.ballsRemaining = 1;
        board.Fire(new Vector2(6f, 0f));
        Assert.True(Player.Until(() => art.sprite == skin.sadSprites[0], 1200));
        Assert.False(bounce.enabled);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void AWonRunShowsEachBeatenBossAsAChibiWithSpiralsSpinningOnItsEyes()
    {
        var s = FirstScene.Build();
        var boss = ScriptableObject.CreateInstance<Boss>();
        boss.bossCharacter = ScriptableObject.CreateInstance<DialogueCharacter>();
        boss.bossCharacter.downSprite = Sprite.Create(null, new Rect(0, 0, 4, 4), Vector2.zero);
        boss.bossCharacter.chibiSprite = Sprite.Create(null, new Rect(0, 0, 4, 4), Vector2.zero);
        boss.bossCharacter.eyeSpiralLeft = new Vector2(0.25f, 0.75f);
        var run = ScriptableObject.CreateInstance<RunData>();
        run.mapBlueprint = ScriptableObject.CreateInstance<MapBlueprint>();
        var bossPoint = ScriptableObject.CreateInstance<MapPoint>();
        bossPoint.boss = boss;
        // The boss sits on a map point in the blueprint's only layer, which is how the finished
        // run knows which bosses it passed.
        run.mapBlueprint.mapLayers.Add(new MapBlueprint.MapLayer { possiblePointInfos = { new MapBlueprint.PointInfo { mapPoint = bossPoint } } });
        s.runManager.StartNewRun(run, "Map");
        Player.Frames(2);

        var chibi = Player.Prefab("Chibi", typeof(Image), typeof(BossBeatChibi)).GetComponent<BossBeatChibi>();
        var eyes = new GameObject("Eyes", typeof(RectTransform));
        ((RectTransform)eyes.transform).sizeDelta = new Vector2(200f, 100f);
        eyes.transform.SetParent(chibi.transform);
        chibi.eyeSpiralParent = eyes.transform;
        chibi.spiralPrefab = Player.Prefab("Spiral");
        var panel = s.menuManager.GetPanel<RunCompletedPanel>(s.runManager.runCompletePanelName);
        // Sliders are turned off so the panel goes straight to showing the boss chibis.
        panel.enableSliders = false;
        panel.bossBeatChibiPrefab = chibi;

        s.runManager.FinishRun(true);
        Assert.True(Player.Until(() => panel.bossBeatSpriteParent.GetComponentInChildren<BossBeatChibi>() != null, 10));
        var shown = panel.bossBeatSpriteParent.GetComponentInChildren<BossBeatChibi>();
        Assert.Same(boss.bossCharacter.chibiSprite, shown.GetComponent<Image>().sprite);
        var left = shown.eyeSpiralParent.GetChild(0);
        var right = shown.eyeSpiralParent.GetChild(1);
        // The eyes box is 200 by 100. Measured from the centre, the left eye's (0.25, 0.75) gives
        // x = (0.25 - 0.5) × 200 = -50 and y = (0.75 - 0.5) × 100 = 25.
        Assert.Equal(new Vector3(-50f, 25f, 0f), left.localPosition);
        Assert.Equal(30f, right.localPosition.x, 3);
        Assert.Equal(10f, right.localPosition.y, 3);
        Player.Frames(5);
        Assert.True(left.localEulerAngles.z > 0f && left.localEulerAngles.z < 90f);
        // The right spiral's angle mirrors the left one's, so the two spin in opposite directions.
        Assert.Equal(360f - left.localEulerAngles.z, right.localEulerAngles.z, 3);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void APortraitExtendsDownwardByItsExtraHeightKeepingItsTop()
    {
        var portrait = new GameObject("Portrait");
        portrait.SetActive(false);
        // At Sprite.Create's default of 100 pixels per unit, a 100 by 200 pixel sprite is 1 by 2
        // units. With a centre pivot, it spans y = -1 to 1.
        portrait.AddComponent<SpriteRenderer>().sprite = Sprite.Create(null, new Rect(0, 0, 100, 200), new Vector2(0.5f, 0.5f));
        portrait.AddComponent<PortraitSpriteExtender>().extraHeight = 1f;
        portrait.SetActive(true);
        Player.Frame();
        var bounds = portrait.GetComponent<SpriteRenderer>().bounds;
        Assert.Equal(1f, bounds.max.y, 4);
        Assert.Equal(3f, bounds.size.y, 4);
        // One unit of extra height makes the sprite 3 units tall, which is a scale of 3 / 2 = 1.5.
        // The top stays at y = 1, so the bottom moves down to -2.
        Assert.Equal(1.5f, portrait.transform.localScale.y, 4);
    }
}
