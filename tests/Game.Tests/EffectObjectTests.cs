using System.Linq;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

/// <summary>Family 3, second half: item effects that place objects on the board, and what those objects do.</summary>
public class EffectObjectTests
{
    public EffectObjectTests() => Player.Reset();

    static Item Prefab(string name, Trigger trigger, params ItemEffect[] effects) => EffectTests.Prefab(name, trigger, effects);

    static Trigger HoopHit() => new PhysicalTriggersHitTrigger { requiredHits = 1 };

    static bool Bouncing(ItemBoard board) => board.gsm.currentState is GameStateMachine.BouncingState;

    [Fact]
    public void SpawnPooledObjectPlacesAGridSkippingCellsAndTakesItBackWithTheItem()
    {
        PooledObjectData post = null;
        Item item = null;
        var board = new ItemBoard(b =>
        {
            post = b.Pooled(Player.Prefab("Post", typeof(SpawnedGameObject)));
            item = b.Give(Prefab("Fence", new AimStateEnteredTrigger(), new SpawnPooledObjectItemEffect
            {
                geometry = SpawnPooledObjectItemEffect.SpawnGeometry.Grid, pooledObject = post, gridCount = new Vector2Int(2, 2),
                gridSize = new Vector2(4f, 2f), gridCenter = new Vector2(0f, 1f), skipGridIndexes = { 3 }, scale = 0.5f
            }), 0);
        });
        var posts = Player.Live<SpawnedGameObject>().OrderBy(p => p.transform.position.y).ThenBy(p => p.transform.position.x).ToList();
        Assert.Equal(new[] { new Vector3(-2f, 0f, 0f), new Vector3(2f, 0f, 0f), new Vector3(-2f, 2f, 0f) }, posts.Select(p => p.transform.position));
        Assert.All(posts, p => Assert.Same(item, p.spawnerItem));
        Assert.Equal(new Vector3(0.5f, 0.5f, 1f), posts[0].transform.localScale);

        board.items.DestroyItem(item);
        Player.Frame();
        Assert.Empty(Player.Live<SpawnedGameObject>());
    }

    [Fact]
    public void PointGiverSpawnsWhereTheBallPassesTheHoopAndPaysItsValuePerBonk()
    {
        var board = new ItemBoard(b =>
        {
            var giver = Player.Prefab("Star", typeof(BoxCollider2D), typeof(BonkablePointGiver));
            giver.GetComponent<BoxCollider2D>().isTrigger = true;
            giver.GetComponent<BonkablePointGiver>().spawnFloater = false;
            b.Give(Prefab("Star wand", HoopHit(), new SpawnBonkablePointGiverEffect { bonkValue = 3f, bonkablePointGiverPrefab = b.Pooled(giver) }), 0);
            EffectTests.Hoop(1f);
        });
        board.Fire();
        Assert.True(Player.Until(() => Player.Live<BonkablePointGiver>().Any() || !Bouncing(board)));
        Assert.InRange(Player.Live<BonkablePointGiver>().Single().transform.position.y, 0.5f, 1.5f);
        Player.Frames(3);
        Assert.Equal(3, board.gsm.currentRoundScore);
    }

    [Fact]
    public void SpawnOnEachBallFollowsTheBallAndGoesBackWhenItFalls()
    {
        var board = new ItemBoard(b =>
        {
            var halo = b.Pooled(Player.Prefab("Halo", typeof(SpawnedGameObject)));
            b.Give(Prefab("Halo", HoopHit(), new SpawnObjectOnEachBallItemEffect { pooledObject = halo, followOffset = new Vector2(0f, 1f), updatePhase = SpawnObjectOnEachBallItemEffect.UpdatePhase.LateUpdate }), 0);
            EffectTests.Hoop(1f);
        });
        board.Fire();
        Ball ball = board.gsm.activeBalls[0];
        Player.Until(() => Player.Live<SpawnedGameObject>().Any() || !Bouncing(board));
        Player.Frames(5);
        Assert.Equal(ball.rb.position + new Vector2(0f, 1f), (Vector2)Player.Live<SpawnedGameObject>().Single().transform.position);
        Player.Until(() => !Bouncing(board));
        Player.Frame();
        Assert.Empty(Player.Live<SpawnedGameObject>());
    }

    /// <summary>A board whose ball falls a long way (floor and bounds far below) with a weapon item fired by weapon fire.</summary>
    static ItemBoard WeaponBoard(ItemEffect effect, System.Action<ItemBoard> setup = null)
    {
        return new ItemBoard(b =>
        {
            b.gsm.floorY = -1000f;
            b.singleton.boundsManager.playBoundsMargin = new Vector2(100f, 10000f);
            setup?.Invoke(b);
            Item weapon = Prefab("Weapon", new WeaponFireTrigger(), effect);
            weapon.itemType = Item.ItemType.Weapon;
            weapon.cooldownTime = 5f;
            b.Give(weapon, 0);
        });
    }

    /// <summary>Fires a ball, then the player points at target and taps weapon fire.</summary>
    static Ball WeaponFire(ItemBoard board, Vector2 target)
    {
        board.Fire();
        Player.Frames(3);
        board.singleton.playerInputManager.mousePosWorldSpace = target;
        Input.Click(1);
        Player.Frame();
        return board.gsm.activeBalls[0];
    }

    [Fact]
    public void BowTurnsEachBallIntoAnArrowFlyingAtTheCursorUntilItsTimeIsUp()
    {
        PooledObjectData arrow = null;
        var board = WeaponBoard(new Weapon_Bow_ItemEffect { arrowSpeed = 10f, duration = 0.5f, bonkValue = 2, releaseSFX = new SFXInfo() },
            b => { arrow = b.Pooled(Player.Prefab("Arrow", typeof(Bonker))); b.singleton.playerStats.weaponPowerMult = 1.5; });
        ((Weapon_Bow_ItemEffect)board.items.GetItemInSlot(0).effects[0]).arrowPrefab = arrow;
        Ball ball = WeaponFire(board, new Vector2(100f, 4f));
        Bonker tip = ball.GetComponentInChildren<Bonker>();
        Assert.Equal(3d, tip.bonkValue);
        Assert.InRange(ball.rb.linearVelocity.x, 9.5f, 10f);
        Assert.Equal(LayerMask.NameToLayer("BallWallsOnly"), ball.gameObject.layer);

        Input.Click(1);
        Player.Frame();
        Assert.Single(Player.Live<Bonker>()); // the bow is on its cooldown
        Player.Seconds(0.6f);
        Assert.False(tip.gameObject.activeSelf);
        Assert.Equal(LayerMask.NameToLayer("Ball"), ball.gameObject.layer);
    }
}
