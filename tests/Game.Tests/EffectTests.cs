/*
 * Tests for item effects, run through the ItemBoard harness and the Player frame loop. Each test
 * builds a board, often giving items inside the setup callback so they are in place before play
 * starts. It then drives play with Fire, BankPoints, frame waits or direct calls, and asserts on
 * stats, slots, cabbages, balls or the round score. The static helpers Prefab, UntilAim, Cabbages,
 * Hoop, RhythmBoard and HitGreat build items and scenes and advance play, and some are called from
 * other test classes. Player is reset per test and checked for recorded exceptions at disposal.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

/// <summary>Item effects on coins, stats, the round score, slots and other items.</summary>
public class EffectTests : System.IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for every test, so this reset gives each test a fresh Player
    /// state.
    /// </summary>
    public EffectTests() => Player.Reset();

    /// <summary>Game code may throw inside messages and coroutines, which the frame loop only records.</summary>
    public void Dispose() => Assert.Empty(Player.Exceptions);

    /// <summary>An item prefab with one trigger and the given effects (no coin effect).</summary>
    internal static Item Prefab(string name, Trigger trigger, params ItemEffect[] effects)
    {
        // Clearing the effects list before adding keeps only the effects passed in, so each test
        // sees exactly the behaviour it names.
        Item item = ItemBoard.ItemPrefab(name, trigger);
        item.effects.Clear();
        item.effects.AddRange(effects);
        return item;
    }

    /// <summary>
    /// Waits frame by frame until the state machine is back in its aim state, which is how tests
    /// know a shot's bounce and its exit triggers have finished.
    /// </summary>
    internal static void UntilAim(ItemBoard board) => Player.Until(() => board.gsm.currentState is GameStateMachine.AimState);

    [Fact]
    public void CoinItemsGainUpToTheCapAndLoseDownToZeroWithAHeart()
    {
        // The purse is given during setup, so its spawn trigger fires with coins at 8 and the cap
        // at 10: 8 + 5 = 13 is held to 10.
        var board = new ItemBoard(b =>
        {
            b.singleton.playerStats.coins = 8;
            b.singleton.playerStats.maxCoins = 10;
            b.Give(Prefab("Purse", new ThisItemSpawnedTrigger(), new GainOrLoseCoinsItemEffect { coinGainChance = 1f, addOrRemoveRange = new Vector2(5f, 5f) }), 0);
        });
        Assert.Equal(10, board.Coins);

        // A negative gain chance makes this effect always take the losing branch: 10 - 12 stops at
        // 0 coins rather than going negative, and the fixed heart range of (2, 2) takes exactly
        // two lives.
        board.Give(Prefab("Leech", new ThisItemSpawnedTrigger(), new GainOrLoseCoinsItemEffect { coinGainChance = -1f, addOrRemoveRange = new Vector2(12f, 12f), loseHeartOnLose = true, loseHeartRange = new Vector2Int(2, 2) }), 1);
        Assert.Equal(0, board.Coins);
        Assert.Equal(1, board.singleton.playerStats.lives);
    }

    [Fact]
    public void MultiplyRoundScoreScalesTheScoreByItsMultipleAndPower()
    {
        // The effect fires on leaving the bounce state, so the score is only scaled once the shot
        // ends and scoring begins.
        var board = new ItemBoard(b => b.Give(Prefab("Doubler", new BounceStateExitedTrigger(), new MultiplyRoundScoreEffect { multiple = 2, powerMult = 1.5 }), 0));
        board.Fire();
        board.gsm.BankPoints(4);
        Player.Until(() => board.gsm.currentState is GameStateMachine.ScoringState);
        // With 4 points banked, a multiple of 2 and a power of 1.5 give 4 × 2 × 1.5 = 12.
        Assert.Equal(12, board.gsm.currentRoundScore);
    }

    [Fact]
    public void StatEffectsRaiseMaxBallsMaxCoinsDupesAndHybridMerging()
    {
        var board = new ItemBoard();
        Item clover = ItemBoard.ItemPrefab("Clover", null), acorn = ItemBoard.ItemPrefab("Acorn", null);
        acorn.upgradedItem = ItemBoard.ItemPrefab("Oak", null);
        acorn.upgradedItem.level = 2;
        // Clover and acorn are different items, so before hybrid merging is allowed a move onto an
        // occupied slot only swaps them.
        Item a = board.Give(clover, 1), b = board.Give(acorn, 2);
        Assert.True(board.items.TryMoveItem(a, board.items.itemSlots[2]));
        Assert.Equal((a, b), (board.items.GetItemInSlot(2), board.items.GetItemInSlot(1))); // swapped, not merged

        // A single spawn trigger applies all five stat effects at once; two dupe effects show the
        // plain and upgraded counters raised separately.
        board.Give(Prefab("Satchel", new ThisItemSpawnedTrigger(), new IncreaseMaxBallsEffect(),
            new IncreaseMaxCoinsItemEffect { maxCoinsIncrease = 5 }, new IncreaseGuaranteedDupes { quantity = 2 },
            new IncreaseGuaranteedDupes { upgraded = true }, new AllowHybridMergeEffect()), 0);
        PlayerStats stats = board.singleton.playerStats;
        Assert.Equal((4, 1004), (stats.maxBalls, stats.maxCoins));
        Assert.Equal((2, 1), (stats.guaranteedDupesNonUpgraded, stats.guaranteedDupesUpgraded));
        // With hybrid merging on, moving the clover onto the acorn merges them into the acorn's
        // upgraded item, and that merge only shows after a frame.
        Assert.True(board.items.TryMoveItem(a, board.items.itemSlots[1]));
        Player.Frame();
        Assert.Equal(("Oak", 2), (board.items.GetItemInSlot(1).itemName, board.items.GetItemInSlot(1).level));
    }

    [Fact]
    public void SurvivalItemsEnableTheModeFeedThePlayerAndCureSickness()
    {
        var board = new ItemBoard(b => b.Give(Prefab("Backpack", new ThisItemSpawnedTrigger(), new SurvivalModeItemEffect()), 0));
        SurvivalManager survival = board.singleton.survivalManager;
        Assert.True(survival.survivalModeEnabled);
        // The apple feeds and cures on bounce exit, so sickness is set first and the check waits
        // for the shot to end.
        board.Give(Prefab("Apple", new BounceStateExitedTrigger(), new SurvivalModeFoodEffect { foodValue = 3 }, new CureSickItemEffect()), 1);
        survival.MakeSick();
        board.Fire();
        // Right after firing the test expects 9 food, and by the next aim 10, with the sickness
        // cleared by the same item.
        Assert.Equal(9, survival.food);
        UntilAim(board);
        Assert.Equal(10, survival.food);
        Assert.False(survival.isSick);
    }

    [Fact]
    public void UpgradedItemsCountTheirLevelForTagsWhileTheEffectItemIsHeld()
    {
        SpecialTag fire = ScriptableObject.CreateInstance<SpecialTag>();
        var board = new ItemBoard();
        Item torch = ItemBoard.ItemPrefab("Torch", null, 0, fire);
        torch.level = 3;
        board.Give(torch, 0);
        // The torch counts once for its tag despite being level 3; the Tome makes upgraded items
        // count their level instead.
        Assert.Equal(1, board.items.GetItemTagCount(fire));
        Item book = board.Give(Prefab("Tome", new AimStateEnteredTrigger(), new UpgradedItemsCountMultipleForTagsEffect()), 1);
        Assert.Equal(3, board.items.GetItemTagCount(fire));
        // Removing the Tome must undo the effect, so the count drops back from 3 to 1.
        board.items.DestroyItem(book);
        Assert.Equal(1, board.items.GetItemTagCount(fire));
    }

    [Fact]
    public void DarkRitualSacrificesAnUntaggedItemAndMultipliesAMissedRoundScore()
    {
        SpecialTag dark = ScriptableObject.CreateInstance<SpecialTag>();
        Item pebble = null;
        var board = new ItemBoard(b =>
        {
            // The ritual carries the excluded tag itself, so the only item it can sacrifice is the
            // untagged pebble.
            Item ritual = Prefab("Ritual", new AimStateEnteredTrigger(), new DarkRitualItemEffect { roundScoreMultiplier = 2, tagToExclude = dark, ritualActivateSFX = new SFXInfo(), sacrificeSFX = new SFXInfo() });
            ritual.itemTag = dark;
            b.Give(ritual, 0);
            pebble = b.Give(ItemBoard.ItemPrefab("Pebble", null), 1);
        });
        double final = 0;
        // The handler is kept in a variable so the finally block can unsubscribe it; the event is
        // static and would otherwise leak into later tests.
        GameStateMachine.DoubleDelegate scored = s => final = s;
        GameStateMachine.FinalRoundScoreDeterminedEvent += scored;
        try
        {
            board.Fire();
            board.gsm.BankPoints(4);
            // A final score above zero signals that the score has been determined, since the
            // handler writes it only then.
            Player.Until(() => final > 0);
        }
        finally { GameStateMachine.FinalRoundScoreDeterminedEvent -= scored; }
        // 4 banked points times a round score multiplier of 2 gives 8.
        Assert.Equal(8, final);
        // The sacrificed pebble counts as gone whether its wrapper was destroyed or only
        // deactivated.
        Assert.True(pebble.itemWrapper == null || !pebble.itemWrapper.gameObject.activeSelf);
        Assert.Equal(new[] { "Ritual" }, board.items.GetItemsInInventory().Select(i => i.itemName));
    }

    [Fact]
    public void DestroyRandomItemSendsAnInventoryItemToTheGraveyard()
    {
        var board = new ItemBoard(b =>
        {
            b.Give(ItemBoard.ItemPrefab("Pebble", null), 2);
            // The hammer goes into a perk slot outside the inventory, so the only inventory item
            // it can destroy is the pebble.
            var perk = new GameObject("Perk slot").AddComponent<ItemSlot>();
            b.items.perkSlots.Add(perk);
            b.Give(Prefab("Hammer", new AimStateEnteredTrigger(), new DestroyRandomItemEffect()), perk);
        });
        // The pebble has left the inventory and is counted in the graveyard instead of simply
        // vanishing.
        Assert.Empty(board.items.GetItemsInInventory());
        Assert.Equal(1, board.singleton.itemGraveyard.GetNonConsumableItemCount());
    }

    /// <summary>Twelve hexagonal board slots (outer radius 2) filled from a pool of plain cabbages (call from setup).</summary>
    internal static void Cabbages(ItemBoard b)
    {
        var spawner = new GameObject("Slots").AddComponent<HexagonalBonkableSpawner>();
        spawner.outerHexRadius = 2;
        b.gsm.bonkableSlotSpawner = spawner;
        // The cabbage collider is made a trigger so pooled cabbages do not block the ball
        // physically.
        var cabbage = Player.Prefab("Cabbage", typeof(CircleCollider2D), typeof(Cabbage));
        cabbage.GetComponent<CircleCollider2D>().isTrigger = true;
        b.gsm.cabbagePrefab = b.Pooled(cabbage);
    }

    [Fact]
    public void FillSlotsEffectsPutCabbagesBackIntoEmptySlots()
    {
        var board = new ItemBoard(b =>
        {
            Cabbages(b);
            b.Give(Prefab("Seed bag", new BounceStateExitedTrigger(), new FillSlotsWithCabbageEffect { slotsToFill = 1, powerMult = 2 }), 0);
        });
        // Each pass deactivates whatever cabbage is first in the active list, so the list must
        // drop inactive ones for five different cabbages to go: 12 - 5 = 7 remain.
        for (int i = 0; i < 5; i++) board.gsm.activeCabbages[0].gameObject.SetActive(false);
        board.Fire();
        UntilAim(board);
        // The wait after aim gives refilled cabbages time to appear before they are counted.
        Player.Seconds(1.1f);
        // One slot to fill at a power of 2 refills two slots: 7 + 2 = 9.
        Assert.Equal(9, board.gsm.GetNumberActiveCabbages());

        board.Give(Prefab("Harvest", new BounceStateExitedTrigger(), new FillAllSlotsWithCabbageEffect()), 1);
        board.Fire();
        UntilAim(board);
        Player.Seconds(1.6f);
        // The second item fills every empty slot, bringing all 12 back; both items fire on this
        // shot.
        Assert.Equal(12, board.gsm.GetNumberActiveCabbages());
    }

    [Fact]
    public void MakeAllCabbagesBonkableClearsUnbonkableCabbages()
    {
        var board = new ItemBoard(b => { Cabbages(b); b.Give(Prefab("Tenderizer", new BounceStateExitedTrigger(), new MakeAllCabbagesBonkableItemEffect()), 0); });
        // Every active cabbage is marked unbonkable first, so the assertion shows the effect
        // reached all of them.
        foreach (Cabbage c in board.gsm.activeCabbages) c.unbonkable = true;
        board.Fire();
        UntilAim(board);
        Assert.All(board.gsm.activeCabbages, c => Assert.False(c.unbonkable));
    }

    [Fact]
    public void UntouchableSlotsEffectLocksSlotsUntilTheItemGoes()
    {
        Item curse = null;
        var board = new ItemBoard(b => curse = b.Give(Prefab("Chains", new ThisItemSpawnedTrigger(), new MakeSlotsUntouchableEffect { numSlots = 3 }), 0));
        // Exactly numSlots slots are locked when the item spawns.
        Assert.Equal(3, board.items.itemSlots.Count(s => s.untouchable));
        board.items.DestroyItem(curse);
        // Destroying the item must release every slot it locked.
        Assert.DoesNotContain(board.items.itemSlots, s => s.untouchable);
    }

    [Fact]
    public void UnfreezeSlotsEffectThawsFrozenSlotsAndMakesThemTouchable()
    {
        var board = new ItemBoard(b =>
        {
            // Each of the three slots is both frozen and untouchable, so the effect has to clear
            // both flags on the slots it picks.
            foreach (int i in new[] { 2, 5, 6 }) { b.items.FreezeItemSlot(i); b.items.SetSlotUntouchable(i, true); }
            b.Give(Prefab("Torch", new AimStateEnteredTrigger(), new UnfreezeItemSlotsEffect { numberSlots = 2 }), 0);
        });
        // Two of the three slots are thawed, leaving one frozen and one untouchable.
        Assert.Equal(1, board.items.itemSlots.Count(s => s.isFrozen));
        Assert.Equal(1, board.items.itemSlots.Count(s => s.untouchable));
    }

    [Fact]
    public void FloorEffectKeepsTheBallFromFallingOutsideExcludedBiomes()
    {
        Biome cave = ScriptableObject.CreateInstance<Biome>();
        var floor = new GameObject("Floor");
        var board = new ItemBoard(b =>
        {
            // The floor sits at y = -3 and is 10 units wide, under the ball's fall.
            floor.transform.position = new Vector3(0f, -3f, 0f);
            floor.AddComponent<BoxCollider2D>().size = new Vector2(10f, 1f);
            b.gsm.floor = floor;
            // With no timer mode, only the floor can keep the ball in play, so a bounce still
            // running after 1.5 s shows the floor caught it.
            b.gsm.timerMode = GameStateMachine.TimerMode.none;
            b.Give(Prefab("Trampoline", new AimStateEnteredTrigger(), new TurnOnFloorItemEffect { excludedBiomes = new() { cave } }), 0);
        });
        board.Fire();
        Assert.True(floor.activeSelf);
        Player.Seconds(1.5f);
        Assert.True(GameStateMachine.IsInBounceState());
        // The shot is stopped and the biome switched to one the effect excludes; the next aim
        // trigger must then leave the floor off.
        board.gsm.StopTry();
        board.singleton.runManager.currentBiome = cave;
        UntilAim(board);
        board.Fire();
        Assert.False(floor.activeSelf);
    }

    [Fact]
    public void TimerEffectEndsTheBounceAfterItsSecondsPlusTheTimerBonus()
    {
        var board = new ItemBoard(b =>
        {
            // The floor height and the tall bounds margin keep the ball from leaving play during
            // the test, so only the timer can end the bounce.
            b.gsm.floorY = -1000f;
            b.singleton.boundsManager.playBoundsMargin = new Vector2(4f, 10000f);
            b.singleton.playerStats.timerAdd = 0.5f;
            // The bounce should last the 1 s duration plus the 0.5 s stat bonus, 1.5 s in all.
            b.Give(Prefab("Hourglass", new AimStateEnteredTrigger(), new TurnOnTimerItemEffect { timerDuration = 1f }), 0);
        });
        EffectObjectTests.CabbageAt(board, new Vector2(3f, -3f)); // beside the ball's fall: a cabbage left, the next ball is aimed
        board.Fire();
        // At 1.4 s the bounce is still running, and 0.2 s later, at 1.6 s, it has ended,
        // bracketing the 1.5 s limit.
        Player.Seconds(1.4f);
        Assert.True(GameStateMachine.IsInBounceState());
        Player.Seconds(0.2f);
        Assert.False(GameStateMachine.IsInBounceState());
        Assert.IsType<GameStateMachine.AimState>(board.gsm.currentState);
        // Ending on the timer must also clear every ball still in flight.
        Assert.Empty(board.gsm.activeBalls);
    }

    [Fact]
    public void SpawnedItemsCanBeMadeMysteriousOrGetARandomTrigger()
    {
        // With only one random trigger in the pool, any randomized trigger is predictable.
        var board = new ItemBoard(b => b.items.randomTriggers.Add(new AimStateEnteredTrigger()));
        Item mask = board.Give(Prefab("Mask", new ThisItemSpawnedTrigger(), new MakeItemMysteriousEffect()), 0);
        Assert.True(mask.isMysterious);

        Item dice = Prefab("Dice gun", new ThisItemSpawnedTrigger(), new RandomizeItemTriggerEffect { randomizeSelf = true });
        dice.itemType = Item.ItemType.Weapon;
        // With randomizeSelf set, the item's own spawn trigger is replaced by the pooled aim
        // trigger.
        Assert.IsType<AimStateEnteredTrigger>(board.Give(dice, 1).triggers[0]);
        Item plain = Prefab("Dice", new ThisItemSpawnedTrigger(), new RandomizeItemTriggerEffect());
        plain.itemType = Item.ItemType.Weapon;
        // Without randomizeSelf the item keeps its own trigger.
        Assert.IsType<ThisItemSpawnedTrigger>(board.Give(plain, 2).triggers[0]);
    }

    [Fact]
    public void GhostifyTurnsADestroyedItemIntoAGhostInAFreeSlot()
    {
        var board = new ItemBoard();
        Item pebble = board.Give(ItemBoard.ItemPrefab("Pebble", null), 0);
        board.Give(Prefab("Lantern", new ItemDestroyedTrigger(), new GhostifyItemEffect()), 3);

        // A destroy that is turned into a ghost reports false rather than a normal destroy.
        Assert.False(board.items.DestroyItem(pebble));
        Player.Seconds(0.6f);
        Assert.True(pebble.isGhost);
        // After 0.6 s the same item object is back as a ghost in slot 1, and nothing reached the
        // graveyard.
        Assert.Same(pebble, board.items.GetItemInSlot(1));
        Assert.Equal(0, board.singleton.itemGraveyard.GetNonConsumableItemCount());
    }

    [Fact]
    public void RandomizeTriggerEffectsRerollNeighboursAndTheBossItem()
    {
        Item boss = null;
        var board = new ItemBoard(b =>
        {
            b.items.randomTriggers.Add(new AimStateEnteredTrigger());
            // Items in slots 0, 5 and 6 all start with the fell-through-floor trigger, so any
            // changed trigger comes from the Lotus.
            foreach (int i in new[] { 0, 5, 6 }) b.Give(ItemBoard.ItemPrefab("Drain " + i, new RBFellThruFloorTrigger()), i);
            b.Give(Prefab("Lotus", new BounceStateExitedTrigger(), new RandomizeAdjacentTriggersEffect(), new RandomizeBossSlotTriggerItemEffect()), 1);
            // The boss's 100 s interval keeps it from firing while the test runs.
            boss = b.Give(ItemBoard.ItemPrefab("Boss", new TimeElapsedTrigger { secondsBetweenTriggers = 100f }), b.items.SpawnBossSlot(null, true));
        });
        board.Fire();
        UntilAim(board);
        // The expected rerolls are slots 0, 1 and 5, while slot 6 keeps its trigger.
        Assert.Equal(new[] { true, true, true, false }, new[] { 0, 1, 5, 6 }.Select(i => board.items.GetItemInSlot(i).triggers[0] is AimStateEnteredTrigger));
        Assert.IsType<AimStateEnteredTrigger>(boss.triggers[0]);
    }

    /// <summary>A trigger zone at height y that the ball fired straight down passes (call from setup).</summary>
    internal static EffectPhysicalTrigger Hoop(float y)
    {
        var hoop = new GameObject("Hoop");
        // The object stays inactive until the collider and trigger are added, so both exist before
        // it first becomes active.
        hoop.SetActive(false);
        hoop.transform.position = new Vector3(0f, y, 0f);
        // Rotating by -90 degrees turns the 0.5 by 3 box so its long side spans across the ball's
        // straight-down path.
        hoop.transform.rotation = Quaternion.Euler(0f, 0f, -90f);
        var box = hoop.AddComponent<BoxCollider2D>();
        box.isTrigger = true;
        box.size = new Vector2(0.5f, 3f);
        var trigger = hoop.AddComponent<EffectPhysicalTrigger>();
        hoop.SetActive(true);
        return trigger;
    }

    [Fact]
    public void BallMaterialEffectGivesTheBallThroughTheHoopItsMaterial()
    {
        var rubber = new PhysicsMaterial2D { bounciness = 0.9f };
        // One hit through the hoop at y = 0 fires the material effect.
        var board = new ItemBoard(b => { b.Give(Prefab("Rubber", new PhysicalTriggersHitTrigger { requiredHits = 1 }, new BallPhysicsMaterialItemEffect { newPhyiscsMaterial = rubber }), 0); Hoop(0f); });
        board.Fire();
        Ball ball = board.gsm.activeBalls[0];
        // The wait ends either way, so a ball lost before the hoop fails the assertions instead of
        // hanging.
        Player.Until(() => ball.col.sharedMaterial != null || !ball.gameObject.activeSelf);
        Assert.Same(rubber, ball.col.sharedMaterial);
        // Both the collider and the rigidbody must end up with the new material.
        Assert.Same(rubber, ball.rb.sharedMaterial);
    }

    [Fact]
    public void AIChatterEffectAddsAChatterAndTheItemsLossRemovesIt()
    {
        // A localized string is set on the AI chatter manager before the item joins a chatter.
        var board = new ItemBoard(b => b.singleton.aiChatterManager.chatterJoinedLoc = new UnityEngine.Localization.LocalizedString());
        Item bot = board.Give(Prefab("Bot", new ThisItemSpawnedTrigger(), new CreateAIChatterItemEffect()), 0);
        ChatterInfo chatter = Assert.Single(board.singleton.chatterManager.chatters);
        // The chatter the item adds is marked as not real.
        Assert.False(chatter.realChatter);
        board.items.DestroyItem(bot);
        Assert.Empty(board.singleton.chatterManager.chatters);
    }

    [Fact]
    public void MoveLauncherSlidesItWithinItsBoundsAwayFromBlockedSpotsWhileFiringWaits()
    {
        var skates = new MoveLauncherWithinBoundsItemEffect
        {
            minWorldPos = new Vector2(-3f, 0f), maxWorldPos = new Vector2(-1f, 0f), preventOverlapWithLayers = true, overlapLayers = ~0, overlapRadius = 0.1f
        };
        var board = new ItemBoard(b =>
        {
            var rock = new GameObject("Rock");
            // The 1 by 1 rock at x = -2.5 covers x from -3 to -2 at the launcher's height of 4,
            // blocking part of the range.
            rock.transform.position = new Vector3(-2.5f, 4f, 0f);
            rock.AddComponent<BoxCollider2D>().size = new Vector2(1f, 1f);
            b.Give(Prefab("Skates", new BounceStateExitedTrigger(), skates), 0);
        });
        board.Fire();
        // Firing is disabled while the launcher slides and must be allowed again when the slide
        // ends.
        Player.Until(() => !board.gsm.allowFiring);
        Player.Seconds(0.3f);
        Vector3 at = board.gsm.launcher.transform.position;
        Assert.True(board.gsm.allowFiring);
        Assert.Equal(4f, at.y);
        // The launcher ends beyond the rock's edge at -2 plus the 0.1 overlap radius, so x lies
        // between -1.9 and -1.
        Assert.InRange(at.x, -1.9f, -1f);

        // A second slide started while one is still running leaves firing allowed once it ends.
        skates.TriggerItemEffect(new TriggerContext());
        // The second call starts while the first slide is still running.
        skates.TriggerItemEffect(new TriggerContext());
        Player.Seconds(0.3f);
        Assert.True(board.gsm.allowFiring);
    }

    [Fact]
    public void BoostByHeightLaunchesTheBallUpAndAddsBonkValueByHowFarBelowItsSpawnItHit()
    {
        var board = new ItemBoard(b =>
        {
            // lowerIsBetter makes a hit further below the spawn height give the larger boost.
            b.Give(Prefab("Spring", new PhysicalTriggersHitTrigger { requiredHits = 1 }, new BoostDependingOnBallDeltaYFromSpawn { lowerIsBetter = true }), 0);
            Hoop(1f);
        });
        board.Fire();
        Ball ball = board.gsm.activeBalls[0];
        // The wait ends once the ball is pushed upward, or is gone, which marks the moment of the
        // boost.
        Player.Until(() => ball.rb.linearVelocity.y > 0f || !ball.gameObject.activeSelf);
        float spawnY = 4f, hitY = ball.rb.position.y;
        // For example, a hit near y = 1 from a spawn at 4 gives a delta of -3, so InverseLerp
        // gives 0.2 and t is 0.8.
        float t = 1f - Mathf.InverseLerp(-5f, 5f, hitY - spawnY);
        // With t = 0.8 the bonk value rises by Lerp(0, 2, 0.8) = 1.6, checked to three decimal
        // places.
        Assert.Equal(Mathf.Lerp(0f, 2f, t), ball.bonkValue - 1, 3);
        // The upward speed is Lerp(5, 15, t), 13 in that example, allowing up to 0.5 less for
        // slowing since the boost.
        Assert.InRange(ball.rb.linearVelocity.y, Mathf.Lerp(5f, 15f, t) - 0.5f, Mathf.Lerp(5f, 15f, t));
        Assert.True(ball.isPiercing);
        Player.Until(() => ball.rb.linearVelocity.y < 0f);
        Player.Frames(2);
        // Piercing lasts only while the ball rises and is cleared within two frames of it starting
        // to fall.
        Assert.False(ball.isPiercing);
    }

    /// <summary>
    /// A board in rhythm mode (MusicTests.RhythmBoard) whose song has two charts, each one tap (MIDI note 60; 480 ticks
    /// a quarter, 120 BPM): difficulty 0 at 2.0 s, difficulty 1 at 2.5 s; a cabbage at cabbageAt. The player fires;
    /// returns the board once the first hit target shows.
    /// </summary>
    internal static ItemBoard RhythmBoard(Vector2 cabbageAt, System.Action<ItemBoard> setup, out Cabbage cabbage, out RhythmHitTarget target)
    {
        // Each chart is one short MIDI track built by MusicTests.Midi; only the two leading delta
        // bytes differ between charts.
        static byte[] Tap(byte delta1, byte delta2) => MusicTests.Midi(new byte[] { delta1, delta2, 0x90, 60, 100, 0x78, 0x80, 60, 0 });
        var board = MusicTests.RhythmBoard(cabbageAt, out cabbage, setup, Tap(0x8F, 0x00), Tap(0x92, 0x60)); // ticks 1920 and 2400
        board.Fire();
        RhythmHitTarget shown = null;
        // The 300-frame cap makes the wait fail rather than hang when no hit target appears.
        Assert.True(Player.Until(() => (shown = Object.FindFirstObjectByType<RhythmHitTarget>()) != null, 300));
        target = shown;
        return board;
    }

    /// <summary>The player clicks the cabbage 0.1 s after its tap: a great hit.</summary>
    internal static void HitGreat(ItemBoard board, RhythmHitTarget target, Cabbage cabbage)
    {
        // Waiting until just past HitStart + 0.095 in song time puts the click just under the 0.1
        // s offset after the tap.
        Player.Until(() => board.singleton.musicManager.GetSongDSPSeconds() >= target.HitStart + 0.095f);
        board.singleton.playerInputManager.mousePosWorldSpace = cabbage.transform.position;
        Input.Click();
        // The extra frames let the click be handled and its judgment applied before the caller
        // checks anything.
        Player.Frames(3);
    }

    [Fact]
    public void RhythmItemsRaiseTheChartDifficultyAndMultiplyTheHitsPower()
    {
        var board = RhythmBoard(new Vector2(3f, -3f), b =>
        {
            // Both items act on spawn, so the chart difficulty and multiplier are set before the
            // song starts.
            b.Give(Prefab("Sheet music", new ThisItemSpawnedTrigger(), new RhythmGameDifficultyEffect()), 1);
            b.Give(Prefab("Amp", new ThisItemSpawnedTrigger(), new RhythmGameMultiplierEffect { multAdd = 0.5 }), 2);
        }, out Cabbage cabbage, out RhythmHitTarget target);
        Assert.Equal(1, board.singleton.rhythmConductor.GetDifficulty());
        Assert.InRange(target.HitStart, 2.5f, 2.7f); // the hard chart: the easy one taps half a second earlier
        HitGreat(board, target, cabbage);
        // The great hit, scaled by the added multiplier of 0.5, leaves 3 points on the cabbage.
        Assert.Equal(3d, cabbage.points);
    }

    [Fact]
    public void OvergrowthSproutsOnTheRhythmHitCabbageAndGrowsWithEachBallBonkSweepingItsBonker()
    {
        // Placing the cabbage at y = -60 makes the ball reach it only after the rhythm hit, so the
        // growth exists before the first bonk.
        var board = RhythmBoard(new Vector2(0f, -60f), b => // the ball, falling since the round began, gets there after the hit
        {
            var vine = Player.Prefab("Vine", typeof(Overgrowth));
            vine.GetComponent<Overgrowth>().bonkerPrefab = b.Pooled(Player.Prefab("Thorn", typeof(Bonker)));
            vine.GetComponent<Overgrowth>().bonkSFX = new SFXInfo();
            // The seed fires on a rhythm judgment of good or better, so the great hit sprouts the
            // overgrowth.
            b.Give(Prefab("Seed", new RhythmJudgmentTrigger { minimumJudgmentRequired = JudgmentSettings.JudgmentEnum.good }, new OvergrowthEffect
            {
                overgrowthPooledObject = b.Pooled(vine), growthPower = 2f, bonkerPower = 4f
            }), 1);
        }, out Cabbage cabbage, out RhythmHitTarget target);
        HitGreat(board, target, cabbage);
        Overgrowth growth = Player.Live<Overgrowth>().Single();
        // The overgrowth is parented to the cabbage that was hit.
        Assert.Same(cabbage.transform, growth.transform.parent);

        // The thorn bonker appears only once the ball bonks, so this waits up to 120 frames for
        // it.
        Assert.True(Player.Until(() => Player.Live<Bonker>().Any(), 120));
        // The bonker takes its value from bonkerPower, 4.
        Assert.Equal(4d, Player.Live<Bonker>().Single().bonkValue);
        LineRenderer line = growth.line;
        float length = 0f;
        // Summing the segments of the line renderer measures how far the vine has grown.
        for (int i = 1; i < line.positionCount; i++) length += Vector3.Distance(line.GetPosition(i - 1), line.GetPosition(i));
        Assert.InRange(length, 1.9f, 2.1f); // one ball bonk of power 1 at 2 a bonk
    }
}
