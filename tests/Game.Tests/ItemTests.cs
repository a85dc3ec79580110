/*
 * Tests for items on an ItemBoard, where items are given to slots with a trigger and an optional
 * coin amount and tags. Each test builds a board, sometimes with a setup callback, then drives the
 * round with Fire and Player's frame helpers. It then checks coins, slot state and
 * Player.Exceptions. Per the Puddle and Fountain test, the third ItemPrefab argument is the coins
 * an item adds each time it fires, and the assertions expect 5 per firing when no amount is given.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

/// <summary>Items in slots fired by the round's events, their conditions, frozen and untouchable slots.</summary>
public class ItemTests
{
    /// <summary>
    /// xUnit creates a new instance for every test, so this reset runs before each one and clears
    /// Player's shared state, including the Exceptions list that several tests expect to be empty.
    /// </summary>
    public ItemTests() => Player.Reset();

    /// <summary>
    /// Conditions and tag triggers match the tag instance itself, so each test passes the same
    /// returned object to both sides.
    /// </summary>
    static SpecialTag Tag(string name)
    {
        var tag = ScriptableObject.CreateInstance<SpecialTag>();
        tag.tagName = name;
        return tag;
    }

    [Fact]
    public void AimStateEnteredTriggerFiresItsItemEachTimeTheRoundAims()
    {
        // The setup callback runs before the board first enters aim, so the Clover already fires
        // once and pays 5 coins before any shot.
        var board = new ItemBoard(b => b.Give(ItemBoard.ItemPrefab("Clover", new AimStateEnteredTrigger()), 0));
        Assert.Equal(5, board.Coins);

        board.Fire();
        // Leaving aim pays nothing. Only the next entry into aim fires the item again, bringing 5
        // to 10.
        Assert.Equal(5, board.Coins);
        EffectTests.UntilAim(board);
        Assert.Equal(10, board.Coins);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void BounceStateExitedTriggerFiresWhenTheLastBallIsGone()
    {
        var board = new ItemBoard(b => b.Give(ItemBoard.ItemPrefab("Hourglass", new BounceStateExitedTrigger()), 0));
        board.Fire();
        // Coins are still 0 mid-bounce, and the board's start did not count as leaving a bounce.
        Assert.Equal(0, board.Coins);

        Player.Until(() => !GameStateMachine.IsInBounceState());
        Assert.Equal(5, board.Coins);
    }

    [Fact]
    public void RBFellThruFloorTriggerCountsFallsAndFiresOnTheLastOne()
    {
        // With everyXTimes 2 and both resets off, the count carries across shots: it shows 2,
        // drops to 1 after the first fall, and on the second fall it fires and starts again from
        // 2.
        var trigger = new RBFellThruFloorTrigger { everyXTimes = 2, resetOnShot = false, resetOnRoundStart = false, showCountdown = true };
        var board = new ItemBoard(b => b.Give(ItemBoard.ItemPrefab("Drain", trigger), 0));
        Item item = board.items.GetItemInSlot(0);
        Assert.Equal("2", item.itemWrapper.extraText.text);

        board.Fire();
        EffectTests.UntilAim(board);
        Assert.Equal(0, board.Coins);
        Assert.Equal("1", item.itemWrapper.extraText.text);

        board.Fire();
        Player.Until(() => !GameStateMachine.IsInBounceState());
        Assert.Equal(5, board.Coins);
        Assert.Equal("2", item.itemWrapper.extraText.text);
    }

    [Fact]
    public void ThisItemSpawnedTriggerFiresWhenTheItemEntersTheInventoryNotInAShopSlot()
    {
        var board = new ItemBoard();
        Item prefab = ItemBoard.ItemPrefab("Gift", new ThisItemSpawnedTrigger());
        prefab.gameObject.AddComponent<BoxCollider2D>();
        ItemSlot shop = new GameObject("Shop slot").AddComponent<ItemSlot>();
        shop.isEventSlot = true;
        // The item starts in an event slot, where the spawn trigger does not count. Pressing it
        // moves it into the first inventory slot, and that entry pays the 5 coins.
        Item item = board.Give(prefab, shop);
        Assert.Equal(0, board.Coins);

        ItemBoard.Press(item);
        Assert.Equal(5, board.Coins);
        Assert.Same(item, board.items.GetItemInSlot(0));
    }

    [Fact]
    public void ItemsWithTagTriggeredFiresAfterTaggedItemsFireDuringTheBounce()
    {
        SpecialTag water = Tag("water");
        var board = new ItemBoard(b =>
        {
            // The water-tagged Puddle pays 1 coin when the ball falls. Its firing then satisfies
            // the Fountain's one-water-item rule, which pays 100, so the total is 1 + 100 = 101.
            b.Give(ItemBoard.ItemPrefab("Puddle", new RBFellThruFloorTrigger(), 1, water), 0);
            b.Give(ItemBoard.ItemPrefab("Fountain", new ItemsWithTagTriggered { requiredTag = water, quantity = 1 }, 100), 1);
        });
        board.Fire();
        Player.Until(() => !GameStateMachine.IsInBounceState());
        Assert.Equal(101, board.Coins);
    }

    [Fact]
    public void PhysicalTriggersHitTriggerFiresAfterTheBallPassesTheHoop()
    {
        var board = new ItemBoard(b =>
        {
            b.Give(ItemBoard.ItemPrefab("Hoop charm", new PhysicalTriggersHitTrigger { requiredHits = 1 }), 0);
            EffectTests.Hoop(0f);
        });
        board.Fire();
        // This waits for whichever comes first, a payout or the bounce ending, so a missed hoop
        // ends the wait instead of stalling, and the equality check reports it.
        Player.Until(() => board.Coins > 0 || !GameStateMachine.IsInBounceState());
        Assert.Equal(5, board.Coins);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void ItemsWithTagsConditionBlocksTheTriggerUntilTheTagIsOwned()
    {
        SpecialTag fire = Tag("fire");
        var trigger = new AimStateEnteredTrigger();
        // The condition needs at least one fire-tagged item in the inventory, so the Bellows alone
        // does not pay on the setup aim.
        trigger.conditions.Add(new ItemsWithTagsCondition { tag = fire, minCount = 1 });
        var board = new ItemBoard(b => b.Give(ItemBoard.ItemPrefab("Bellows", trigger), 0));
        Assert.Equal(0, board.Coins);

        // The Ember has no trigger and pays nothing. It only supplies the fire tag, so the next
        // aim pays the Bellows' 5.
        board.Give(ItemBoard.ItemPrefab("Ember", null, 0, fire), 1);
        board.Fire();
        EffectTests.UntilAim(board);
        Assert.Equal(5, board.Coins);
    }

    [Fact]
    public void PlayerHasItemsConditionBranchesOnHowManyItemsOfItsKindThePlayerHas()
    {
        var board = new ItemBoard();
        board.Give(ItemBoard.ItemPrefab("Clover", null), 0);
        board.Give(ItemBoard.ItemPrefab("Horseshoe", null), 1);
        var perkSlot = new GameObject("PerkSlot").AddComponent<ItemSlot>();
        // A perk-only slot added to perkSlots is counted as a perk slot, separately from the two
        // item slots.
        perkSlot.allowedTypes = ItemSlot.AllowedTypes.perkOnly;
        board.items.perkSlots.Add(perkSlot);
        Item perk = ItemBoard.ItemPrefab("Feather", null);
        perk.itemType = Item.ItemType.Perk;
        board.Give(perk, perkSlot);

        // The true branch adds 1 coin and the false branch adds 0, so a rise in coins shows which
        // branch ran. There are two items and one perk, so quantity acts as a minimum: 2 and 1
        // pass, while 3 and 2 fail.
        bool Branch(ItemSlot.AllowedTypes kind, int quantity)
        {
            double before = board.Coins;
            board.singleton.dialogueManager.PlayDialogueTask(new BranchDialogueTask
            {
                conditions = new System.Collections.Generic.List<DialogueCondition> { new PlayerHasItemsCondition { allowedTypes = kind, quantity = quantity } },
                trueTask = new AddCoinsDialogueTask { coinAmount = 1 },
                falseTask = new AddCoinsDialogueTask { coinAmount = 0 },
            }, false);
            Player.Seconds(1.5f);
            return board.Coins > before;
        }
        Assert.True(Branch(ItemSlot.AllowedTypes.itemOnly, 2));
        Assert.False(Branch(ItemSlot.AllowedTypes.itemOnly, 3));
        Assert.True(Branch(ItemSlot.AllowedTypes.perkOnly, 1));
        Assert.False(Branch(ItemSlot.AllowedTypes.perkOnly, 2));
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void ABonkedFreezeBlockerFreezesASlotWhoseItemThenMissesItsTrigger()
    {
        FreezeItemSlotOnBonk blocker = null;
        var board = new ItemBoard(b =>
        {
            b.Give(ItemBoard.ItemPrefab("Drain", new RBFellThruFloorTrigger()), 1);
            blocker = ItemBoard.Blocker<FreezeItemSlotOnBonk>(0f);
            blocker.GetComponent<BoxCollider2D>().isTrigger = true;
        });
        ItemSlot slot = board.items.itemSlots[1];
        board.Fire();
        // The wait ends on the freeze or at the end of the bounce, so a blocker that is never hit
        // still lets the asserts report it.
        Player.Until(() => slot.isFrozen || !GameStateMachine.IsInBounceState());
        Assert.True(slot.isFrozen);
        Assert.True(slot.untouchable);

        Player.Until(() => !GameStateMachine.IsInBounceState());
        // The Drain sat in the frozen slot while the ball fell, so it missed its trigger and paid
        // nothing. The freeze and untouchable flag are lifted once the bounce is over.
        Assert.Equal(0, board.Coins);
        Assert.False(slot.isFrozen);
        Assert.False(slot.untouchable);
    }

    [Fact]
    public void ABonkedUnfreezeBlockerUnfreezesItsSlotSoTheItemFiresAgain()
    {
        var board = new ItemBoard(b =>
        {
            b.Give(ItemBoard.ItemPrefab("Drain", new RBFellThruFloorTrigger()), 3);
            b.items.FreezeItemSlot(3);
            var blocker = ItemBoard.Blocker<UnfreezeItemSlotOnBonk>(0f);
            blocker.GetComponent<BoxCollider2D>().isTrigger = true;
            blocker.itemSpriteRenderer = blocker.gameObject.AddComponent<SpriteRenderer>();
            blocker.topLevelParent = blocker.gameObject;
            // The blocker is tied to slot 3 and needs one bonk. Its sprite renderer takes the
            // frozen item's icon, as the next assert checks.
            blocker.AssignSlot(3);
            blocker.SetBonksToUnfreeze(1);
        });
        Assert.True(board.items.itemSlots[3].isFrozen);
        Assert.Same(board.items.GetItemInSlot(3).icon, Object.FindFirstObjectByType<UnfreezeItemSlotOnBonk>().itemSpriteRenderer.sprite);

        board.Fire();
        Player.Until(() => !GameStateMachine.IsInBounceState());
        Assert.False(board.items.itemSlots[3].isFrozen);
        // The bonk unfroze slot 3 before the ball fell through, so the Drain fired and paid 5.
        Assert.Equal(5, board.Coins);
    }

    [Fact]
    public void ABossSlotItemFiresOnItsTimerAndABonkedStonePushesTheTimerBack()
    {
        Item boss = null;
        var board = new ItemBoard(b =>
        {
            var bossArea = new GameObject("Boss area").transform;
            bossArea.position = new Vector3(-6f, 5f, 0f);
            b.items.EnterBossMode(bossArea);
            ItemSlot slot = b.items.SpawnBossSlot(null, true);
            // Boss slots are untouchable. The drum fires every second, and each bonk on the stone
            // adds 3 seconds to its timer.
            boss = b.Give(ItemBoard.ItemPrefab("Boss drum", new TimeElapsedTrigger { secondsBetweenTriggers = 1f }), slot);
            var stone = ItemBoard.Blocker<AddTimeToBossSlotTimeElapsedOnBonk>(0f);
            stone.GetComponent<BoxCollider2D>().isTrigger = true;
            stone.secondsToAddPerBonk = 3f;
            stone.stoneToItemTracer = b.Pooled(Player.Prefab("Tracer", typeof(Tracer)));
        });
        Assert.True(board.items.bossSlots[0].untouchable);
        Player.Seconds(0.5f);
        board.Fire();
        Player.Until(() => !GameStateMachine.IsInBounceState());
        float left = float.Parse(boss.extraText); // the countdown shown on the item
        // Trace: 1 s minus the 0.5 s waited leaves 0.5 s, and one bonk adds 3 s for 3.5 s. The
        // bounce then uses some of that, so a remainder between 1 and 3.6 shows the bonk landed.
        Assert.InRange(left, 1f, 3.6f);
        Assert.Equal(0, board.Coins);
        // The pooled tracer ends on the boss item and is inactive by now, while the item itself
        // stays where boss mode placed it.
        Tracer tracer = Player.Live<Tracer>(true).Single(t => t.transform.position == boss.transform.position);
        Assert.False(tracer.gameObject.activeSelf);
        Assert.Equal(new Vector3(-6f, 5f, 0f), boss.transform.position);

        // Waiting just past the shown countdown lets the timer run out once, paying 5.
        Player.Seconds(left + 0.1f);
        Assert.Equal(5, board.Coins);
    }

    [Fact]
    public void ABonkedRuneRerollsTheBossItemsTrigger()
    {
        Item boss = null;
        var board = new ItemBoard(b =>
        {
            // The reroll pool holds only an aim trigger, so a rerolled trigger is always that
            // type. The 100-second timer would not fire within the test, so the 5 coins can only
            // come from the reroll.
            b.items.randomTriggers.Add(new AimStateEnteredTrigger());
            ItemSlot slot = b.items.SpawnBossSlot(null, true);
            boss = b.Give(ItemBoard.ItemPrefab("Boss bell", new TimeElapsedTrigger { secondsBetweenTriggers = 100f }), slot);
            ItemBoard.Blocker<RandomizeBossSlotTriggerOnBonk>(0f).GetComponent<BoxCollider2D>().isTrigger = true;
        });
        board.Fire();
        EffectTests.UntilAim(board);
        Assert.IsType<AimStateEnteredTrigger>(boss.triggers[0]);
        Assert.Equal(5, board.Coins);
    }

    [Fact]
    public void UntouchableSlotsRefuseThePlayersMovesAndPurchasesCostCoins()
    {
        var board = new ItemBoard();
        // 4 coins cover the price of 3 and leave 1 after the purchase.
        board.singleton.playerStats.coins = 4;
        ItemSlot shop = new GameObject("Shop slot").AddComponent<ItemSlot>();
        Item prefab = ItemBoard.ItemPrefab("Lamp", null);
        prefab.gameObject.AddComponent<BoxCollider2D>();
        Item item = board.items.GenerateItemWithWrapper(prefab, Vector2.zero);
        item.purchasable = true;
        item.price = 3;
        board.items.AddItemToSlot(item, shop);
        board.items.itemSlots[2].allowedTypes = ItemSlot.AllowedTypes.weaponOnly;
        Item bought = null;
        System.Action<Item> purchased = i => bought = i;
        // The purchase event is static, so the handler is removed in finally to keep it from
        // outliving this test.
        ItemManager.ItemPurchasedEvent += purchased;
        try
        {
            Assert.False(board.items.TryMoveItem(item, board.items.itemSlots[2])); // a slot that refuses it costs nothing
            Assert.True(item.purchasable && bought == null && board.Coins == 4);
            // With slot 0 untouchable, pressing the shop item places it in slot 1 and charges 3
            // coins, so 4 becomes 1.
            board.items.SetSlotUntouchable(0, true);
            ItemBoard.Press(item);
        }
        finally { ItemManager.ItemPurchasedEvent -= purchased; }
        Assert.Same(item, bought);
        Assert.Same(item, board.items.GetItemInSlot(1));
        Assert.Equal(1, board.Coins);
        Assert.False(board.items.TryMoveItem(item, board.items.itemSlots[0]));
        Assert.Null(shop.currentItem);
    }

    [Fact]
    public void TwoEqualItemsMergeIntoTheirUpgrade()
    {
        var board = new ItemBoard();
        Item upgraded = ItemBoard.ItemPrefab("Clover", new ThisItemSpawnedTrigger(), 7);
        upgraded.level = 2;
        Item basePrefab = ItemBoard.ItemPrefab("Clover", null);
        basePrefab.upgradedItem = upgraded;
        Item a = board.Give(basePrefab, 0);
        Item b = board.Give(basePrefab, 1);

        Assert.True(board.items.TryMoveItem(a, board.items.itemSlots[1]));
        // Unity destroys objects at the end of the frame, so one frame passes before the two
        // merged originals compare equal to null.
        Player.Frame();
        Item merged = board.items.GetItemInSlot(1);
        Assert.Equal(2, merged.level);
        Assert.Null(board.items.GetItemInSlot(0));
        Assert.True(a == null && b == null);
        // The upgrade's spawn trigger pays its 7 coins when the merged item enters slot 1.
        Assert.Equal(7, board.Coins);
        Assert.Same(upgraded, basePrefab.GetHighestUpgradedItem());
    }

    [Fact]
    public void ADestroyedItemGoesToTheGraveyardUnlessAListenerStopsIt()
    {
        var board = new ItemBoard();
        Item keep = board.Give(ItemBoard.ItemPrefab("Charm", new AimStateEnteredTrigger()), 0);
        Item lose = board.Give(ItemBoard.ItemPrefab("Pebble", new AimStateEnteredTrigger()), 1);
        // The listener sets stopDestroy only for the Charm. DestroyItem returns false when a
        // listener stops it, and true once the item is removed into the graveyard.
        System.Action<Item.DestroyItemParams> guard = p => p.stopDestroy = p.item == keep;
        Item.DestroyItemPreEvent += guard;
        try
        {
            Assert.False(board.items.DestroyItem(keep));
            Assert.True(board.items.DestroyItem(lose));
        }
        finally { Item.DestroyItemPreEvent -= guard; }
        Assert.Equal(1, board.singleton.itemGraveyard.GetNonConsumableItemCount());
        Assert.Null(board.items.itemSlots[1].currentItem);
        Assert.Equal(new[] { keep }, board.items.GetItemsInInventory());

        board.Fire();
        EffectTests.UntilAim(board);
        // Both items have aim triggers, but only the kept Charm is still in the inventory, so one
        // aim pays 5 rather than 10.
        Assert.Equal(5, board.Coins);

        board.singleton.runManager.StartNewRun(ScriptableObject.CreateInstance<RunData>(), null);
        Assert.Equal(0, board.singleton.itemGraveyard.GetNonConsumableItemCount()); // a new run's graveyard is empty
    }
    [Fact]
    public void AvatarBonkedTriggerTurnsOnAvatarCollidersAndFiresWhenTheBallBonksOne()
    {
        ChatterAvatar avatar = null;
        var board = new ItemBoard(b =>
        {
            b.Give(ItemBoard.ItemPrefab("Fan mail", new AvatarBonkedTrigger { onlyByBall = true }), 0);
            avatar = ItemBoard.Avatar();
        });
        // Owning an item with an avatar-bonk trigger enables the avatar's bonk collider before any
        // shot.
        Assert.True(avatar.bonkCollider.enabled);

        board.Fire();
        Player.Until(() => board.Coins > 0 || !GameStateMachine.IsInBounceState());
        Assert.Equal(5, board.Coins);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void WithinTimeAfterShotConditionLetsTheItemFireOnlyInsideTheWindow()
    {
        var quick = new RBFellThruFloorTrigger();
        // Both items pay on a fall. The Stopwatch's 0.2 s window closes before the ball reaches
        // the floor, while the Calendar's 30 s window is still open, so only 5 coins arrive.
        quick.conditions.Add(new WithinTimeAfterShotCondition { windowSeconds = new DifficultyFloat { defaultValue = 0.2f } });
        var slow = new RBFellThruFloorTrigger();
        slow.conditions.Add(new WithinTimeAfterShotCondition { windowSeconds = new DifficultyFloat { defaultValue = 30f } });
        var board = new ItemBoard(b =>
        {
            b.Give(ItemBoard.ItemPrefab("Stopwatch", quick, 100), 0);
            b.Give(ItemBoard.ItemPrefab("Calendar", slow, 5), 1);
        });
        Item calendar = board.items.GetItemInSlot(1);
        // Before any shot, no window is open and the item shows a red X.
        Assert.Equal("<color=red>X</color>", calendar.extraText);
        Player.Frames(30);
        Assert.Equal(0, calendar.itemWrapper.extraTextFeel.PlayCount); // the countdown's refresh plays no feel

        board.Fire();
        // Right after the shot, the countdown shows the full window with one decimal.
        Assert.Equal("30.0", calendar.extraText);
        Player.Until(() => !GameStateMachine.IsInBounceState());
        Assert.Equal(5, board.Coins);
    }
    [Fact]
    public void BonkingACabbageThatUnfreezesSlotsLetsTheFrozenItemFire()
    {
        var board = new ItemBoard(b =>
        {
            b.Give(ItemBoard.ItemPrefab("Drain", new RBFellThruFloorTrigger()), 2);
            b.items.FreezeItemSlot(2);
            // The object stays inactive while its components are added, so they wake only once the
            // collider and Cabbage are in place.
            var go = new GameObject("Cabbage");
            go.SetActive(false);
            go.AddComponent<CircleCollider2D>().isTrigger = true;
            go.AddComponent<Cabbage>();
            go.AddComponent<UnfreezeSlotOnCabbageBonked>().ballOnly = true;
            go.SetActive(true);
        });
        Assert.True(board.items.itemSlots[2].isFrozen);

        board.Fire();
        Player.Until(() => !GameStateMachine.IsInBounceState());
        Assert.False(board.items.itemSlots[2].isFrozen);
        Assert.Equal(5, board.Coins);
    }

    [Fact]
    public void AnEffectThatChangesWithItsSlotListensToTheTriggerOfTheSlotItSitsIn()
    {
        var change = new EffectChangeOnSlotChange();
        // Each entry seems to apply to the slot with its index. In slot 0 the first entry's aim
        // trigger pays 5 at setup. After the move to slot 1, only the second entry's bounce-exit
        // trigger pays, giving 5 + 100 = 105.
        change.effectInfos.Add(new EffectChangeOnSlotChange.SlotEffectInfo
        {
            trigger = new AimStateEnteredTrigger(),
            effect = new GainOrLoseCoinsItemEffect { coinGainChance = 1f, addOrRemoveRange = new Vector2(5f, 5f) }
        });
        change.effectInfos.Add(new EffectChangeOnSlotChange.SlotEffectInfo
        {
            trigger = new BounceStateExitedTrigger(),
            effect = new GainOrLoseCoinsItemEffect { coinGainChance = 1f, addOrRemoveRange = new Vector2(100f, 100f) }
        });
        Item prefab = ItemBoard.ItemPrefab("Compass", new EffectChangeOnSlotTriggerDescription());
        // The prefab's default effect is replaced so the slot-dependent effect is the only one.
        prefab.effects.Clear();
        prefab.effects.Add(change);
        Item item = null;
        var board = new ItemBoard(b => item = b.Give(prefab, 0));
        Assert.Equal(5, board.Coins);

        Assert.True(board.items.TryMoveItem(item, board.items.itemSlots[1]));
        board.Fire();
        EffectTests.UntilAim(board);
        Assert.Equal(105, board.Coins);
    }

    [Fact]
    public void RhythmJudgmentTriggerFiresWhenTheConductorJudgesAClickOnATargetGoodEnough()
    {
        // The difficulty 0 chart: one tap (MIDI note 60) at 2.0 s. The board fires and shows its hit target.
        Item drum = null, bell = null;
        var board = EffectTests.RhythmBoard(new Vector2(3f, -3f), b =>
        {
            // The Drum needs a perfect judgment and pays 100, while the Bell accepts good and pays
            // 5, so the coin total shows which of them fired.
            drum = b.Give(ItemBoard.ItemPrefab("Drum", new RhythmJudgmentTrigger { minimumJudgmentRequired = JudgmentSettings.JudgmentEnum.perfect }, 100), 1);
            bell = b.Give(ItemBoard.ItemPrefab("Bell", new RhythmJudgmentTrigger { minimumJudgmentRequired = JudgmentSettings.JudgmentEnum.good }), 2);
        }, out Cabbage cabbage, out RhythmHitTarget target);
        Assert.Equal(cabbage.transform.position, target.transform.position);

        // A click 0.1 s after the note: later than the perfect window (0.09 s), within the great one (0.14 s).
        EffectTests.HitGreat(board, target, cabbage);
        Assert.True(GameStateMachine.IsInBounceState());
        Assert.Equal(2.0, cabbage.points); // bonked with the great judgment's power
        Assert.Equal(0, drum.timesTriggered); // great is worse than its perfect minimum
        Assert.Equal(1, bell.timesTriggered); // once for the one hit
        Assert.Equal(5.0, board.Coins);
        Assert.Empty(Player.Exceptions);
    }
}
