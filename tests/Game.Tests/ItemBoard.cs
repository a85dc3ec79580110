using System;
using UnityEngine;
using UnityEngine.StandIn;

/// <summary>
/// The game board with an inventory, for the item tests: the Singleton with its managers (the item manager gets
/// eight slots in two rows of four and a slot prefab for boss slots), the game scene's state machine with a launcher
/// at (0, 4) that fires straight down and a pooled ball. The round starts (aim state) before the constructor returns.
/// </summary>
internal sealed class ItemBoard
{
    public readonly Singleton singleton;
    public readonly ItemManager items;
    public readonly GameStateMachine gsm;
    public readonly ObjectPoolManager pool;

    /// <param name="setup">Runs before the game scene starts: put items in slots, place blockers.</param>
    public ItemBoard(Action<ItemBoard> setup = null)
    {
        singleton = FirstScene.Build();
        items = singleton.itemManager;
        items.columns = 4;
        for (int i = 0; i < 8; i++)
        {
            var slot = new GameObject("ItemSlot " + i).AddComponent<ItemSlot>();
            slot.transform.position = new Vector3(8f + i % 4, 3f - i / 4, 0f);
            items.itemSlots.Add(slot);
        }
        items.itemSlotPrefab = Player.Prefab("ItemSlot", typeof(ItemSlot)).GetComponent<ItemSlot>();

        var ballPrefab = Player.Prefab("Ball", typeof(Rigidbody2D), typeof(CircleCollider2D), typeof(Ball));
        ballPrefab.GetComponent<CircleCollider2D>().radius = 0.25f;
        var ballData = ScriptableObject.CreateInstance<PooledObjectData>();
        ballData.prefab = ballPrefab;

        var game = new GameObject("Game");
        game.SetActive(false);
        var gameSingleton = game.AddComponent<GameSingleton>();
        gsm = gameSingleton.gameStateMachine = game.AddComponent<GameStateMachine>();
        pool = gameSingleton.objectPoolManager = game.AddComponent<ObjectPoolManager>();
        Pooled(ballPrefab, ballData);
        var launcher = new GameObject("Launcher");
        launcher.transform.SetParent(game.transform);
        launcher.transform.position = new Vector3(0f, 4f, 0f);
        gsm.launcher = launcher.AddComponent<Launcher>();
        gsm.launcher.ballPrefab = ballData;

        setup?.Invoke(this);
        game.SetActive(true);
        Player.Until(() => gsm.currentState is GameStateMachine.AimState);
    }

    /// <summary>
    /// A pool entry on the game's pool manager for the prefab (call from setup).
    /// </summary>
    public PooledObjectData Pooled(GameObject prefab, PooledObjectData data = null)
    {
        if (data == null) data = ScriptableObject.CreateInstance<PooledObjectData>();
        data.prefab = prefab;
        pool.pooledObjectsList.Add(new PooledObject { objectData = data, amountToPool = 2 });
        return data;
    }

    public double Coins => singleton.playerStats.coins;

    /// <summary>
    /// An item prefab with one trigger that gains `coins` coins each time it fires.
    /// </summary>
    public static Item ItemPrefab(string name, Trigger trigger, double coins = 5, SpecialTag tag = null)
    {
        var item = Player.Prefab(name, typeof(Item)).GetComponent<Item>();
        item.itemName = name;
        item.itemTag = tag;
        if (trigger != null) item.triggers.Add(trigger);
        item.effects.Add(new GainOrLoseCoinsItemEffect { coinGainChance = 1f, addOrRemoveRange = new Vector2((float)coins, (float)coins) });
        return item;
    }

    /// <summary>
    /// Makes the item from its prefab and puts it in inventory slot `slot`.
    /// </summary>
    public Item Give(Item prefab, int slot) => Give(prefab, items.itemSlots[slot]);

    /// <summary>
    /// Makes the item from its prefab and puts it in the slot: an inventory slot, or a shop, perk or boss slot.
    /// </summary>
    public Item Give(Item prefab, ItemSlot slot)
    {
        Item item = items.GenerateItemWithWrapper(prefab, Vector2.zero);
        items.AddItemToSlot(item, slot);
        return item;
    }

    /// <summary>
    /// The player points at the item and presses it, through the game's input path: the main camera turns the pointer
    /// into the world and ButtonBehaviorManager hands the press to the button under it (both made on the first press).
    /// </summary>
    public static void Press(Item item)
    {
        if (Camera.main == null)
        {
            GameScene.MainCamera();
            new GameObject("ButtonBehaviorManager").AddComponent<ButtonBehaviorManager>();
        }
        RunPlayer.PointAt(item.transform.position);
        Player.Frame();
        Input.Click();
        Player.Frame();
    }

    /// <summary>
    /// The player clicks to fire; returns once the ball is in play.
    /// </summary>
    public void Fire()
    {
        Input.Click();
        Player.Until(() => GameStateMachine.IsInBounceState(), 10);
    }

    /// <summary>
    /// A bonkable object of type T with a box collider at y, in the path of a ball fired straight down.
    /// </summary>
    public static T Blocker<T>(float y) where T : Component
    {
        var go = new GameObject(typeof(T).Name);
        go.SetActive(false);
        go.transform.position = new Vector3(0f, y, 0f);
        go.AddComponent<BoxCollider2D>().size = new Vector2(2f, 0.5f);
        T blocker = go.AddComponent<T>();
        go.SetActive(true);
        return blocker;
    }

    /// <summary>
    /// A chatter avatar (bonk collider of radius 0.5) at the origin, in the path of a ball fired straight down, its bonk
    /// collider turned on or off as the items held ask (call from setup, after the items are given).
    /// </summary>
    public static ChatterAvatar Avatar()
    {
        var go = new GameObject("Chatter");
        go.SetActive(false);
        var avatar = go.AddComponent<ChatterAvatar>();
        avatar.bonkCollider = go.AddComponent<CircleCollider2D>();
        avatar.bonkFeel = go.AddComponent<MoreMountains.Feedbacks.MMF_Player>();
        go.SetActive(true);
        avatar.ReevaluateBonkCollider();
        return avatar;
    }
}
