using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

/// <summary>Components of the game driven only by the stand-in's frame loop, as Unity drives them.</summary>
public class FrameLoopTests
{
    public FrameLoopTests() => Player.Reset();

    [Fact]
    public void SineRotatorSwingsItsLocalZAngleWithinItsRange()
    {
        var go = new GameObject("rotator");
        // The object stays inactive until both angles are set, so the rotator starts with its
        // range.
        go.SetActive(false);
        var rotator = go.AddComponent<SineRotator>();
        rotator.minAngle = 10f;
        rotator.maxAngle = 30f;
        go.SetActive(true);

        float min = float.MaxValue, max = float.MinValue;
        // 240 frames sample the swing; the ranges allow for samples that land near, rather than
        // on, 10 and 30.
        for (int i = 0; i < 240; i++)
        {
            Player.Frame();
            float z = go.transform.localEulerAngles.z;
            min = Mathf.Min(min, z);
            max = Mathf.Max(max, z);
        }

        Assert.InRange(min, 9.99f, 14f);
        Assert.InRange(max, 26f, 30.01f);
    }

    [Fact]
    public void ConstantVelocityMoverMovesItsBodyEveryPhysicsStep()
    {
        var go = new GameObject("mover");
        var rb = go.AddComponent<Rigidbody2D>();
        // With gravity off, the body moves only at the set velocity, so 1 s at (3, -1) ends near
        // (3, -1).
        rb.gravityScale = 0f;
        go.AddComponent<ConstantVelocityMover>().velocity = new Vector2(3f, -1f);

        Player.Seconds(1f);

        Assert.Equal(3f, go.transform.position.x, 1);
        Assert.Equal(-1f, go.transform.position.y, 1);
    }

    [Fact]
    public void DisableColliderOnSpawnWaitsBeforeTurningTheColliderBackOn()
    {
        var go = new GameObject("spawned");
        var col = go.AddComponent<CircleCollider2D>();
        var behavior = go.AddComponent<DisableColliderOnSpawn>();
        behavior.enableTime = 0.5f;

        // Called directly, as a spawn would call it. The collider must be off at 0.4 s and on by
        // 0.6 s, either side of enableTime 0.5.
        behavior.OnSpawn();
        Player.Seconds(0.4f);
        Assert.False(col.enabled);

        Player.Seconds(0.2f);
        Assert.True(col.enabled);
    }
}
