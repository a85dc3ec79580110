using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

/// <summary>
/// Family 12 board creatures and contraptions through the frame loop: the centipede, the black mantis, the jellyfish,
/// the conga net, frets, flocking followers, bubbles, pinwheels, the pinata rope, the pendulum and the fluids switch.
/// </summary>
public class CreatureTests : IDisposable
{
    public CreatureTests() => Player.Reset();

    public void Dispose() => Player.Reset();

    [Fact]
    public void CentipedeSegmentsFollowTheHeadsTrailAndClearingThemConvertsTheCabbages()
    {
        PooledObjectData head = null, segment = null, golden = null;
        var board = new CabbageBoard(setupBoard: b =>
        {
            head = b.Pooled(Player.Prefab("Head"), 1);
            segment = b.Pooled(Player.Prefab("Segment"), 4);
            golden = b.Pooled(b.cabbagePrefab);
        });
        var cabbages = new[] { board.SpawnCabbage(new Vector2(-3f, 2f)), board.SpawnCabbage(new Vector2(3f, -2f)) };
        var go = new GameObject("Centipede");
        go.SetActive(false);
        var centipede = go.AddComponent<CentipedeController>();
        centipede.segmentCount = 4;
        centipede.segmentSpacing = 0.5f;
        centipede.headPrefab = head;
        centipede.segmentPrefab = segment;
        centipede.useManualBounds = true;
        centipede.convertToCabbage = golden;
        centipede.allSegmentsClearedSFX = new SFXInfo();
        centipede.allSegmentsClearedNotification = new UnityEngine.Localization.LocalizedString();
        UnityEngine.Random.InitState(11);
        go.SetActive(true);

        var pieces = board.pool.GetComponentsInChildren<Transform>().Where(t => t.name == "Head" || t.name == "Segment").ToList();
        var headPiece = pieces.Single(t => t.name == "Head");
        var segments = pieces.Where(t => t.name == "Segment").ToList();
        Vector3 start = headPiece.position;
        Player.Seconds(3f);
        Assert.True(Vector3.Distance(start, headPiece.position) > 1f);
        Assert.True(centipede.currentBounds.Contains(headPiece.position));
        var chain = new[] { headPiece }.Concat(segments.OrderBy(t => Vector3.Distance(t.position, headPiece.position))).ToList();
        for (int i = 1; i < chain.Count; i++)
            Assert.InRange(Vector3.Distance(chain[i - 1].position, chain[i].position), 0.35f, 0.8f); // spacing 0.5, lagging a little

        foreach (var s in segments) s.gameObject.SetActive(false);
        Player.Frame();
        Assert.False(headPiece.gameObject.activeSelf);
        Assert.All(cabbages, c => Assert.False(c.gameObject.activeSelf));
        Assert.Equal(2, board.gsm.activeCabbages.Count);
        Assert.Equal(new[] { new Vector3(-3f, 2f), new Vector3(3f, -2f) }, board.gsm.activeCabbages.Select(c => c.transform.position).OrderBy(p => p.x));
        Assert.Empty(Player.Exceptions);
    }

    static DifficultyFloat PerDifficulty(float easy, float hard) => new DifficultyFloat { entries = new[] { new DifficultyFloat.Entry { value = easy }, new DifficultyFloat.Entry { value = hard } } };

    static Difficulty Hard()
    {
        var hard = ScriptableObject.CreateInstance<Difficulty>();
        hard.difficultyLevel = 2;
        return hard;
    }

    [Fact]
    public void BlackMantisAttackerFiresAtTheCentreFromItsRingAtItsDifficultysSpeedThenMovesOnUnlessPaused()
    {
        PooledObjectData needle = null;
        var board = new CabbageBoard(setupBoard: b =>
        {
            b.singleton.playerStats.currentDifficulty = Hard();
            needle = b.Pooled(Player.Prefab("Needle", typeof(Rigidbody2D)));
            needle.prefab.GetComponent<Rigidbody2D>().gravityScale = 0f;
        });
        var centre = new GameObject("Centre").transform;
        centre.position = new Vector3(1f, 1f, 0f);
        var go = new GameObject("Mantis");
        go.SetActive(false);
        go.AddComponent<Rigidbody2D>().bodyType = RigidbodyType2D.Kinematic;
        var mantis = go.AddComponent<BlackMantisAttacker>();
        mantis.centerPoint = centre;
        mantis.minRadius = 2f;
        mantis.maxRadius = 3f;
        mantis.firstDelay = 0.2f;
        mantis.projectileData = needle;
        mantis.projectileSpeeds = PerDifficulty(3f, 6f);
        mantis.fireDelays = PerDifficulty(2f, 0.5f);
        mantis.postFireDelays = PerDifficulty(1f, 0.2f);
        mantis.moveDurations = PerDifficulty(1f, 0.5f);
        mantis.delaysBetweenAttacks = PerDifficulty(1f, 5f);
        go.SetActive(true);
        Player.Frame();
        Vector2 perch = go.transform.position;
        Assert.InRange(Vector2.Distance(perch, centre.position), 2f, 3f);

        Player.Seconds(0.6f);
        Assert.Empty(board.pool.GetComponentsInChildren<Rigidbody2D>().Where(r => r.name == "Needle"));
        Player.Seconds(0.2f);
        var shot = board.pool.GetComponentsInChildren<Rigidbody2D>().Single(r => r.name == "Needle");
        Assert.True(((Vector2)centre.position - perch).normalized * 6f == shot.linearVelocity);

        board.singleton.pauseManager.SetPaused(true);
        Player.Seconds(1f);
        Assert.Equal(perch, (Vector2)go.transform.position);
        board.singleton.pauseManager.SetPaused(false);
        Player.Seconds(0.8f);
        Assert.NotEqual(perch, (Vector2)go.transform.position);
        Assert.InRange(Vector2.Distance(go.transform.position, centre.position), 2f, 3f);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void BlackMantisDodgerGlidesBetweenPointsOnItsRingFadingByItsCurve()
    {
        FirstScene.Build().playerStats.currentDifficulty = Hard();
        var go = new GameObject("Dodger");
        go.SetActive(false);
        go.AddComponent<Rigidbody2D>().bodyType = RigidbodyType2D.Kinematic;
        var dodger = go.AddComponent<BlackMantisDodger>();
        dodger.minRadius = 1f;
        dodger.maxRadius = 2f;
        dodger.moveDuration = PerDifficulty(3f, 1f);
        dodger.delayBetweenMoves = PerDifficulty(3f, 0.5f);
        dodger.spriteRenderer = go.AddComponent<SpriteRenderer>();
        dodger.opacityCurve = AnimationCurve.Linear(0f, 0.2f, 1f, 1f);
        go.SetActive(true);
        Player.Frame();
        Vector2 from = go.transform.position;
        Assert.InRange(from.magnitude, 1f, 2f);

        Player.Seconds(0.5f);
        Assert.InRange(dodger.spriteRenderer.color.a, 0.5f, 0.7f);
        Player.Seconds(0.55f);
        Vector2 to = go.transform.position;
        Assert.InRange(to.magnitude, 1f, 2f);
        Assert.NotEqual(from, to);
        Assert.Equal(1f, dodger.spriteRenderer.color.a);
        Player.Seconds(0.4f);
        Assert.Equal(to, (Vector2)go.transform.position);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void JellyfishSendsATentacleToPoisonACabbageOnlyWhileTheBallBouncesThenTheTipWobblesAgain()
    {
        var board = new CabbageBoard(setupBoard: b => b.singleton.prefabReferences.poisonBehavior = b.Pooled(Player.Prefab("Poison", typeof(PoisonBehavior))));
        var cabbage = board.SpawnCabbage(new Vector2(3f, 1f));
        var go = new GameObject("Jellyfish");
        go.SetActive(false);
        go.transform.position = new Vector3(-2f, 2f, 0f);
        var jelly = go.AddComponent<JellyfishPoisoner>();
        var tip = new GameObject("Tip").transform;
        tip.SetParent(go.transform, false);
        tip.localPosition = new Vector3(0f, -1f, 0f);
        jelly.tentacles.Add(new JellyfishPoisoner.Tentacle { tip = tip });
        jelly.poisonInterval = 0.5f;
        jelly.travelDuration = jelly.returnDuration = 0.25f;
        jelly.poisonSFX = new SFXInfo();
        go.SetActive(true);

        Player.Seconds(1f);
        Assert.Equal(0f, tip.localPosition.x);
        Assert.InRange(tip.localPosition.y, -1.25f, -0.75f);
        Assert.Null(cabbage.GetComponentInChildren<PoisonBehavior>());

        board.Fire(new Vector2(-3f, 0f));
        Assert.True(Player.Until(() => cabbage.GetComponentInChildren<PoisonBehavior>() != null, 60));
        Assert.InRange(Vector3.Distance(cabbage.transform.position, tip.position), 0f, 0.5f); // on its way back
        Player.Seconds(0.3f);
        Assert.Equal(0f, tip.localPosition.x);
        Assert.Empty(Player.Exceptions);
    }
}
