/*
 * Tests for movement, rotation, spawning and soft-body components, each driven by Player's frame
 * loop. Most tests build an inactive object with Make, set its fields, activate it and then step
 * frames or seconds before checking its transform, Rigidbody2D or child objects. Tests that need
 * scene singletons call FirstScene.Build, and those that need balls or game states use ItemBoard.
 * Jelly and JellyShape build a small 2x2-node soft body, and Box adds static floors and targets.
 * BonkRecorder collects the bonks a component delivers.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

/// <summary>Movers, rotators, oscillators, followers and spawners, driven by the stand-in's frame loop.</summary>
public class MotionTests
{
    /// <summary>
    /// Every test starts from a reset Player, so time, physics and scene objects don't carry over
    /// between tests.
    /// </summary>
    public MotionTests() => Player.Reset();

    /// <summary>An inactive object with the components, set up by the caller and then activated (as the Inspector does).</summary>
    internal static GameObject Make(string name, params System.Type[] components)
    {
        // Created inactive so that components added below don't run their startup code until the
        // caller has set their fields and activated the object.
        var go = new GameObject(name);
        go.SetActive(false);
        foreach (var t in components) go.AddComponent(t);
        return go;
    }

    /// <summary>
    /// Reuses a Rigidbody2D that Make already added, or adds one. The default gravity scale of 0
    /// keeps the body from falling unless the test asks for it.
    /// </summary>
    static Rigidbody2D Body(GameObject go, Vector2 velocity, float gravityScale = 0f)
    {
        var rb = go.GetComponent<Rigidbody2D>() ?? go.AddComponent<Rigidbody2D>();
        rb.gravityScale = gravityScale;
        rb.linearVelocity = velocity;
        return rb;
    }

    /// <summary>
    /// The component turns off the body's own gravity and applies 9.81 along gravityDirection.
    /// After one second the x velocity is about 9.81 and y stays at 0. Disabling the component
    /// gives the body back a gravity scale of 1.
    /// </summary>
    [Fact]
    public void ConstantGravity2DPullsItsBodySidewaysInsteadOfDown()
    {
        var go = Make("falling", typeof(Rigidbody2D), typeof(ConstantGravity2D));
        var g = go.GetComponent<ConstantGravity2D>();
        g.gravityDirection = Vector2.right;
        go.SetActive(true);

        Player.Seconds(1f);
        var rb = go.GetComponent<Rigidbody2D>();
        Assert.Equal(9.81f, rb.linearVelocity.x, 1);
        Assert.Equal(0f, rb.linearVelocity.y, 3);

        g.enabled = false;
        Assert.Equal(1f, rb.gravityScale);
    }

    /// <summary>
    /// An end radius of 2 yields three copies. The first is at the centre and the second at radius
    /// 1 and angle 1 rad, with its z rotation equal to that angle in degrees.
    /// </summary>
    [Fact]
    public void CreateSpiralPlacesCopiesAlongTheSpiralUntilTheEndRadius()
    {
        var spiral = new GameObject("spiral").AddComponent<CreateSpiral>();
        spiral.prefab = Player.Prefab("dot");
        spiral.endRadius = 2f;

        spiral.CreateSpiralButton();

        Assert.Equal(3, spiral.transform.childCount);
        Assert.Equal(Vector3.zero, spiral.transform.GetChild(0).localPosition);
        var second = spiral.transform.GetChild(1);
        Assert.Equal(Mathf.Cos(1f), second.localPosition.x, 4);
        Assert.Equal(Mathf.Sin(1f), second.localPosition.y, 4);
        Assert.Equal(Mathf.Rad2Deg, second.localEulerAngles.z, 2);
    }

    /// <summary>
    /// From (1,1), a pointer at (1,4) lies straight up, which is 90°, with no flip. A pointer at
    /// (-2,1) lies straight left, which is 180°, and that flips the sprite on y so it isn't drawn
    /// upside down.
    /// </summary>
    [Fact]
    public void FaceMouseControllerTurnsTowardThePointerAndFlipsWhenFacingLeft()
    {
        var input = FirstScene.Build().playerInputManager;
        var go = Make("eye", typeof(SpriteRenderer), typeof(FaceMouseController));
        go.transform.position = new Vector3(1f, 1f, 0f);
        var face = go.GetComponent<FaceMouseController>();
        face.spriteRendererToFlip = go.GetComponent<SpriteRenderer>();
        go.SetActive(true);

        input.mousePosWorldSpace = new Vector2(1f, 4f);
        Player.Frame();
        Assert.Equal(90f, go.transform.eulerAngles.z, 2);
        Assert.False(face.spriteRendererToFlip.flipY);

        input.mousePosWorldSpace = new Vector2(-2f, 1f);
        Player.Frame();
        Assert.Equal(180f, go.transform.eulerAngles.z, 2);
        Assert.True(face.spriteRendererToFlip.flipY);
    }

    /// <summary>
    /// The velocity (-2,2) points at 135°, and the -90° offset brings the rotation to 45°.
    /// </summary>
    [Fact]
    public void FaceVelocityDirectionTurnsTowardItsBodysVelocity()
    {
        var go = Make("arrow", typeof(Rigidbody2D), typeof(FaceVelocityDirection));
        go.GetComponent<FaceVelocityDirection>().rotationOffset = -90f;
        Body(go, new Vector2(-2f, 2f));
        go.SetActive(true);

        Player.Frames(2);

        Assert.Equal(45f, go.transform.eulerAngles.z, 2);
    }

    /// <summary>
    /// With all ranges pinned, the firework rises at 4 units per second, so y equals 4 times
    /// fixedTime. Its sideways sway never reaches beyond 1, twice the 0.5 radius, but is nonzero.
    /// </summary>
    [Fact]
    public void FireworkMotionClimbsAtItsSpeedWhileSwayingWithinItsRadius()
    {
        var go = Make("firework", typeof(Rigidbody2D), typeof(FireworkMotion));
        var fw = go.GetComponent<FireworkMotion>();
        fw.verticalSpeedRange = new Vector2(4f, 4f);
        fw.radiusRange = new Vector2(0.5f, 0.5f);
        fw.angularSpeedRange = new Vector2(90f, 90f);
        go.SetActive(true);

        float maxSway = 0f;
        for (int i = 0; i < 60; i++) { Player.Frame(); maxSway = Mathf.Max(maxSway, Mathf.Abs(go.transform.position.x)); }

        Assert.Equal(0f, go.GetComponent<Rigidbody2D>().gravityScale);
        Assert.Equal(4f * Time.fixedTime, go.transform.position.y, 3);
        Assert.InRange(maxSway, 0.01f, 1.0001f);
    }

    /// <summary>
    /// At 180° the y scale is mirrored to -2. Turning back to 30° restores 2, which shows the flip
    /// keeps the scale's magnitude.
    /// </summary>
    [Fact]
    public void FlipYScaleInAngleRangeMirrorsWhileTurnedIntoItsRange()
    {
        var go = Make("flipper", typeof(FlipYScaleInAngleRange));
        go.transform.localScale = new Vector3(1f, 2f, 1f);
        go.SetActive(true);

        go.transform.rotation = Quaternion.Euler(0f, 0f, 180f);
        Player.Frame();
        Assert.Equal(-2f, go.transform.localScale.y);

        go.transform.rotation = Quaternion.Euler(0f, 0f, 30f);
        Player.Frame();
        Assert.Equal(2f, go.transform.localScale.y);
    }

    /// <summary>
    /// In magnitude mode, (6,8) has speed 10 and is scaled down to the max of 5, giving (3,4). In
    /// PerAxis mode each axis is clamped on its own: x of -6 goes to -1 with its sign kept, and y
    /// of 8 stays under its limit of 10.
    /// </summary>
    [Fact]
    public void LimitVelocityCapsSpeedByMagnitudeOrPerAxis()
    {
        var go = Make("fast", typeof(Rigidbody2D), typeof(LimitVelocity));
        go.GetComponent<LimitVelocity>().maxSpeed = 5f;
        var rb = Body(go, new Vector2(6f, 8f));
        go.SetActive(true);
        Player.Frames(2);
        Assert.Equal(3f, rb.linearVelocity.x, 3);
        Assert.Equal(4f, rb.linearVelocity.y, 3);

        var limit = go.GetComponent<LimitVelocity>();
        limit.limitMode = LimitVelocity.LimitMode.PerAxis;
        limit.maxAxisSpeed = new Vector2(1f, 10f);
        rb.linearVelocity = new Vector2(-6f, 8f);
        Player.Frames(2);
        Assert.Equal(-1f, rb.linearVelocity.x, 3);
        Assert.Equal(8f, rb.linearVelocity.y, 3);
    }

    [Fact]
    public void MoveBackAndForthWithinXBoundsTurnsAtTheGridsEdges()
    {
        // Grid bounds 2 wide and expand 0 keep the patrol between x -1 and 1. The 0.04 tolerance
        // allows for one frame's overshoot before turning.
        FirstScene.Build().boundsManager.gridBounds = new Vector2(2f, 10f);
        var go = Make("patrol", typeof(MoveBackAndForthWithinXBounds));
        var mover = go.GetComponent<MoveBackAndForthWithinXBounds>();
        mover.expand = 0f;
        go.SetActive(true);

        float min = 0f, max = 0f;
        for (int i = 0; i < 180; i++) { Player.Frame(); min = Mathf.Min(min, go.transform.position.x); max = Mathf.Max(max, go.transform.position.x); }

        Assert.InRange(max, 1f, 1.04f);
        Assert.InRange(min, -1.04f, -1f);
    }

    [Fact]
    public void PerlinNoiseMover2DStepsItsBodyOntoTheNoiseTarget()
    {
        var go = Make("wisp", typeof(Rigidbody2D), typeof(PerlinNoiseMover2D));
        go.transform.position = new Vector3(2f, 3f, 0f);
        var rb = Body(go, Vector2.zero);
        go.SetActive(true);
        // Seeding twice replays the same random draws, so offX and offY equal the noise offsets
        // OnSpawn picks after the second seed.
        Random.InitState(5);
        float offX = Random.Range(0f, 1000f), offY = Random.Range(0f, 1000f);
        Random.InitState(5);
        go.GetComponent<PerlinNoiseMover2D>().OnSpawn();

        Player.Frames(3);

        float t = Time.fixedTime;
        // The body sits at its start plus noise recentred from 0..1 to -1..1, read at the current
        // fixedTime with each axis using its own offset.
        Assert.Equal(2f + (Mathf.PerlinNoise(t + offX, 0f) - 0.5f) * 2f, rb.position.x, 3);
        Assert.Equal(3f + (Mathf.PerlinNoise(0f, t + offY) - 0.5f) * 2f, rb.position.y, 3);
    }

    /// <summary>
    /// A target to the right means the up axis must point along +x, which is a z rotation of 270°,
    /// that is -90°.
    /// </summary>
    [Fact]
    public void PointAtTargetAimsItsUpAxisAtTheTarget()
    {
        var target = new GameObject("target").transform;
        var go = Make("pointer", typeof(PointAtTarget));
        go.GetComponent<PointAtTarget>().target = target;
        go.SetActive(true);

        target.position = new Vector3(3f, 0f, 0f);
        Player.Frame();
        Assert.Equal(270f, go.transform.eulerAngles.z, 2);
        Assert.Equal(1f, go.transform.up.x, 3);
    }

    /// <summary>
    /// allowEitherDirection false keeps the pinned 400 positive. Once the body is kinematic,
    /// stopIfKinematic zeroes its spin on the next frame.
    /// </summary>
    [Fact]
    public void RBRotatorSpinsItsBodyAndStopsItWhileKinematic()
    {
        var go = Make("spinner", typeof(Rigidbody2D), typeof(RBRotator));
        var rotator = go.GetComponent<RBRotator>();
        rotator.rotationSpeedRange = new Vector2(400f, 400f);
        rotator.allowEitherDirection = false;
        rotator.stopIfKinematic = true;
        var rb = Body(go, Vector2.zero);
        go.SetActive(true);

        Player.Frame();
        Assert.Equal(400f, rb.angularVelocity);

        rb.bodyType = RigidbodyType2D.Kinematic;
        Player.Frame();
        Assert.Equal(0f, rb.angularVelocity);
    }

    /// <summary>
    /// Both spawn behaviours run through the ISpawnBehavior interface. A cone pinned to 90° with
    /// speed 3 sends the body straight up at (0,3), and the angular range pinned at 50 gives
    /// exactly 50.
    /// </summary>
    [Fact]
    public void SpawnBehaviorsGiveRandomVelocitiesInTheirRanges()
    {
        var go = Make("shard", typeof(Rigidbody2D), typeof(RandomAngularVelocityOnSpawn), typeof(RandomVelocityOnSpawn));
        go.GetComponent<RandomAngularVelocityOnSpawn>().angularVelRange = new Vector2(50f, 50f);
        var rv = go.GetComponent<RandomVelocityOnSpawn>();
        FirstScene.Set(rv, "speedRange", new Vector2(3f, 3f));
        FirstScene.Set(rv, "useCone", true);
        FirstScene.Set(rv, "coneMinDeg", 90f);
        FirstScene.Set(rv, "coneMaxDeg", 90f);
        var rb = Body(go, Vector2.zero);
        go.SetActive(true);

        foreach (var s in go.GetComponents<ISpawnBehavior>()) s.OnSpawn();

        Assert.Equal(50f, rb.angularVelocity);
        Assert.Equal(0f, rb.linearVelocity.x, 4);
        Assert.Equal(3f, rb.linearVelocity.y, 4);
    }

    /// <summary>
    /// With the parent turned 45°, holding the child's world rotation at identity leaves its local
    /// z at -45°, which reads as 315°.
    /// </summary>
    [Fact]
    public void ResetWorldRotationKeepsTheChildUprightUnderATurningParent()
    {
        var parent = new GameObject("parent");
        var go = Make("child", typeof(ResetWorldRotation));
        go.transform.SetParent(parent.transform);
        go.GetComponent<ResetWorldRotation>().resetOnUpdate = true;
        go.SetActive(true);

        parent.transform.rotation = Quaternion.Euler(0f, 0f, 45f);
        Player.Frame();

        Assert.True(go.transform.rotation == Quaternion.identity);
        Assert.Equal(315f, go.transform.localEulerAngles.z, 2);
    }

    /// <summary>
    /// With default fields, the object is expected near 90° after half a second and at exactly 180°
    /// once the turn has finished.
    /// </summary>
    [Fact]
    public void RotateOverTimeOnSpawnTurnsFromStartToEndOverItsDuration()
    {
        var go = Make("door", typeof(RotateOverTimeOnSpawn));
        go.SetActive(true);
        go.GetComponent<RotateOverTimeOnSpawn>().OnSpawn();

        Player.Seconds(0.5f);
        Assert.InRange(go.transform.localEulerAngles.z, 85f, 95f);

        Player.Seconds(0.6f);
        Assert.Equal(180f, go.transform.localEulerAngles.z, 3);
    }

    /// <summary>
    /// Each child sways by sin of time·60 plus index·30 degrees on both axes, added to its own
    /// start. Child 2 starts at (5,0), so it is checked against 5 + sin and sin.
    /// </summary>
    [Fact]
    public void SineWaveChildMoverSwaysEachChildWithItsPhase()
    {
        var go = Make("chain", typeof(SineWaveChildMover));
        for (int i = 0; i < 3; i++) new GameObject("link" + i).transform.SetParent(go.transform);
        go.transform.GetChild(2).localPosition = new Vector3(5f, 0f, 0f);
        go.SetActive(true);

        Player.Frames(10);

        float angle = (Time.time * 60f + 2 * 30f) * Mathf.Deg2Rad;
        var p = go.transform.GetChild(2).localPosition;
        Assert.Equal(5f + Mathf.Sin(angle), p.x, 4);
        Assert.Equal(Mathf.Sin(angle), p.y, 4);
    }

    /// <summary>
    /// The kinematic body climbs at 2 units per second and sways on x by -0.5·sin(elapsed·90°). The
    /// clock starts after the first frame, when the mover has started.
    /// </summary>
    [Fact]
    public void SineWaveMover2DTravelsAlongItsAxisSwayingSideways()
    {
        var go = Make("seaweed", typeof(Rigidbody2D), typeof(SineWaveMover2D));
        var mover = go.GetComponent<SineWaveMover2D>();
        mover.randomizePhaseOnInit = false;
        mover.angularSpeedDeg = 90f;
        var rb = Body(go, Vector2.zero);
        rb.bodyType = RigidbodyType2D.Kinematic;
        go.SetActive(true);

        Player.Frame();
        float t0 = Time.time;
        Player.Seconds(1f);

        float elapsed = Time.fixedTime - t0;
        Assert.Equal(2f * elapsed, rb.position.y, 3);
        Assert.Equal(-0.5f * Mathf.Sin(elapsed * 90f * Mathf.Deg2Rad), rb.position.x, 3);
    }

    /// <summary>
    /// With default limits, the oscillator's local y reaches exactly -1 and 1 within 300 frames.
    /// </summary>
    [Fact]
    public void VerticalOscillatorBouncesBetweenItsLimits()
    {
        var go = Make("bob", typeof(VerticalOscillator));
        go.SetActive(true);

        float min = 1f, max = -1f;
        for (int i = 0; i < 300; i++) { Player.Frame(); min = Mathf.Min(min, go.transform.localPosition.y); max = Mathf.Max(max, go.transform.localPosition.y); }

        Assert.Equal(-1f, min);
        Assert.Equal(1f, max);
    }

    /// <summary>
    /// Linear damping of 0.5 per second halves the speed each second, so v = v0·0.5^dt. The angular
    /// Linear mode takes off a constant 90 per second, as the assertion expects.
    /// </summary>
    [Fact]
    public void SlowRigidbody2DOverTimeDecaysLinearAndAngularSpeed()
    {
        var go = Make("sliding", typeof(Rigidbody2D), typeof(SlowRigidbody2DOverTime));
        var slow = go.GetComponent<SlowRigidbody2DOverTime>();
        slow.linearDampingPerSecond = 0.5f;
        slow.angularMode = SlowRigidbody2DOverTime.DecayMode.Linear;
        var rb = Body(go, new Vector2(4f, 0f));
        rb.angularVelocity = 100f;
        go.SetActive(true);

        Player.Frame();
        float t0 = Time.fixedTime; Vector2 v0 = rb.linearVelocity; float w0 = rb.angularVelocity;
        Player.Seconds(1f);
        float dt = Time.fixedTime - t0;

        Assert.Equal(v0.x * Mathf.Pow(0.5f, dt), rb.linearVelocity.x, 2);
        Assert.Equal(w0 - 90f * dt, rb.angularVelocity, 2);
    }

    /// <summary>
    /// animateFromZero starts the joint distance at 0 and grows it to the pinned 1.5 within about
    /// 0.45 s. The spring then pushes the body from x 0.1 out to about 1.5 from the static post at
    /// the origin.
    /// </summary>
    [Fact]
    public void SpringJointRandomDistOnSpawnGrowsTheDistanceFromZero()
    {
        var go = Make("tether", typeof(Rigidbody2D), typeof(SpringJoint2D), typeof(SpringJointRandomDistOnSpawn));
        go.transform.position = new Vector3(0.1f, 0f, 0f);
        go.GetComponent<Rigidbody2D>().gravityScale = 0f;
        var s = go.GetComponent<SpringJointRandomDistOnSpawn>();
        s.randomDistRange = new Vector2(1.5f, 1.5f);
        s.animateFromZero = true;
        var joint = go.GetComponent<SpringJoint2D>();
        joint.connectedBody = new GameObject("post").AddComponent<Rigidbody2D>();
        joint.connectedBody.bodyType = RigidbodyType2D.Static;
        joint.frequency = 4f;
        joint.dampingRatio = 1f;
        go.SetActive(true);

        s.OnSpawn();
        Assert.Equal(0f, joint.distance);
        Player.Seconds(0.15f);
        Assert.InRange(joint.distance, 0.1f, 1.4f);
        Player.Seconds(0.3f);
        Assert.Equal(1.5f, joint.distance);
        Player.Seconds(1f);
        Assert.Equal(1.5f, go.transform.position.x, 1); // the spring pushed the body out to its distance
    }

    /// <summary>
    /// The pulse leaves the default gravity during its 0.5 s delay, sets gravity to +6 for its 1 s
    /// window, then restores -9.81. It needs the GravityOverrideManager created first.
    /// </summary>
    [Fact]
    public void UpdraftGravityPulseLiftsGravityForItsWindowAfterTheDelay()
    {
        new GameObject("gravity").AddComponent<GravityOverrideManager>();
        var go = Make("updraft", typeof(UpdraftGravityPulse));
        var pulse = go.GetComponent<UpdraftGravityPulse>();
        pulse.startDelay = 0.5f;
        pulse.duration = 1f;
        go.SetActive(true);

        pulse.Play();
        Player.Seconds(0.3f);
        Assert.Equal(-9.81f, Physics2D.gravity.y);
        Player.Seconds(0.4f);
        Assert.Equal(6f, Physics2D.gravity.y);
        Player.Seconds(1f);
        Assert.Equal(-9.81f, Physics2D.gravity.y);
    }

    /// <summary>
    /// For its three ticks the preserver holds x at 5, while y shows one fixed step of gravity.
    /// Once the ticks are used up, the component removes itself from the object.
    /// </summary>
    [Fact]
    public void VelocityPreserver2DHoldsTheVelocityForItsTicksThenRemovesItself()
    {
        var go = new GameObject("released");
        var rb = Body(go, Vector2.zero, 1f);
        var keeper = go.AddComponent<VelocityPreserver2D>();
        keeper.Init(rb, new Vector2(5f, 0f), 3);

        Player.Frames(2);
        Assert.Equal(5f, rb.linearVelocity.x);
        Assert.Equal(-9.81f * Time.fixedDeltaTime, rb.linearVelocity.y, 4);
        Player.Frames(4);
        Assert.Null(go.GetComponent<VelocityPreserver2D>());
    }

    /// <summary>
    /// The body's speed is 5, from (3,4), and with smoothing 0 the animator speed is the remapped
    /// value of 0.625 at once.
    /// </summary>
    [Fact]
    public void AnimatorSpeedFromVelocityRemapsTheBodysSpeed()
    {
        var go = Make("runner", typeof(Rigidbody2D), typeof(Animator), typeof(AnimatorSpeedFromVelocity));
        go.GetComponent<AnimatorSpeedFromVelocity>().smoothing = 0f;
        Body(go, new Vector2(3f, 4f));
        go.SetActive(true);

        Player.Frames(2);

        Assert.Equal(0.625f, go.GetComponent<Animator>().speed, 4);
    }

    /// <summary>
    /// Waypoint offsets are relative to the spawn point (1,1). At speed 2 the first leg of 2 units
    /// takes 1 s, reaching (3,1), then holds 0.5 s. The second leg goes up to (3,3), after which
    /// the object deactivates itself.
    /// </summary>
    [Fact]
    public void FollowTrajectoryVisitsItsWaypointsThenDeactivates()
    {
        var go = Make("courier", typeof(FollowTrajectory));
        go.transform.position = new Vector3(1f, 1f, 0f);
        var follow = go.GetComponent<FollowTrajectory>();
        follow.speed = 2f;
        follow.trajectoryPoints = new List<FollowTrajectory.Waypoint>
        {
            new FollowTrajectory.Waypoint { offset = new Vector2(2f, 0f), holdSeconds = 0.5f },
            new FollowTrajectory.Waypoint { offset = new Vector2(2f, 2f) },
        };
        go.SetActive(true);
        follow.OnSpawn();

        Player.Seconds(0.5f);
        Assert.Equal(2f, go.transform.position.x, 1);
        Player.Seconds(0.75f);
        Assert.Equal(new Vector3(3f, 1f, 0f), go.transform.position);
        Assert.True(go.activeSelf);
        Player.Seconds(1.4f);
        Assert.Equal(new Vector3(3f, 3f, 0f), go.transform.position);
        Assert.False(go.activeSelf);
    }

    [Fact]
    public void RandomizedPrefabSpawnerBurstsCopiesWithSpreadSpritesAndUniqueOrders()
    {
        var prefab = Player.Prefab("confetti", typeof(SpriteRenderer), typeof(Rigidbody2D));
        var tex = new Texture2D(4, 4);
        var sprites = new List<Sprite> { Sprite.Create(tex, new Rect(0, 0, 2, 2), Vector2.zero), Sprite.Create(tex, new Rect(2, 2, 2, 2), Vector2.zero) };
        var go = Make("cannon", typeof(RandomizedPrefabSpawner));
        var spawner = go.GetComponent<RandomizedPrefabSpawner>();
        spawner.prefab = prefab;
        spawner.possibleSprites = sprites;
        // A burst on start spawns all six copies in the first frame. The two sprites split three
        // and three, and the sorting orders 0 to 5 are each used once.
        spawner.useBurstMode = true;
        spawner.burstOnStart = true;
        spawner.burstCount = 6;
        spawner.minSortingOrder = 0;
        spawner.maxSortingOrder = 5;
        spawner.minSpeed = spawner.maxSpeed = 4f;
        spawner.directionSpread = 0f;
        go.SetActive(true);

        Player.Frame();

        var copies = new List<SpriteRenderer>();
        foreach (var sr in Object.FindObjectsByType<SpriteRenderer>(FindObjectsSortMode.None)) copies.Add(sr);
        Assert.Equal(6, copies.Count);
        Assert.Equal(3, copies.FindAll(sr => sr.sprite == sprites[0]).Count);
        var orders = new HashSet<int>();
        foreach (var sr in copies)
        {
            orders.Add(sr.sortingOrder);
            Assert.InRange(sr.transform.position.x, -2.5f, 2.5f);
            Assert.Equal(4f, sr.GetComponent<Rigidbody2D>().linearVelocity.y, 1);
        }
        Assert.Equal(6, orders.Count);
    }

    /// <summary>
    /// With default interval settings three drops spawn in 1.2 s, and StopSpawning prevents any
    /// more during the following second.
    /// </summary>
    [Fact]
    public void RandomizedPrefabSpawnerSpraysOnItsIntervalUntilStopped()
    {
        var prefab = Player.Prefab("drop", typeof(SpriteRenderer), typeof(Rigidbody2D));
        var go = Make("fountain", typeof(RandomizedPrefabSpawner));
        var spawner = go.GetComponent<RandomizedPrefabSpawner>();
        spawner.prefab = prefab;
        spawner.possibleSprites = new List<Sprite> { Sprite.Create(new Texture2D(2, 2), new Rect(0, 0, 2, 2), Vector2.zero) };
        go.SetActive(true);

        Player.Seconds(1.2f);
        spawner.StopSpawning();
        Player.Seconds(1f);

        Assert.Equal(3, Object.FindObjectsByType<Rigidbody2D>(FindObjectsSortMode.None).Length);
    }

    /// <summary>A 1x1 soft body of 2x2 nodes at x, with the extra components, activated.</summary>
    static SoftBodyMaker Jelly(float x = 0f, float y = 0f, params System.Type[] extra)
    {
        // MeshFilter and MeshRenderer are added because SoftBodyMaker builds a mesh from its
        // nodes.
        var go = Make("jelly", typeof(MeshFilter), typeof(MeshRenderer), typeof(SoftBodyMaker));
        go.transform.position = new Vector3(x, y, 0f);
        foreach (var t in extra) go.AddComponent(t);
        var sb = JellyShape(go);
        go.SetActive(true);
        return sb;
    }

    /// <summary>Gives the object's soft body a 1x1 sprite to shape its 2x2 nodes on, kept in bounds.</summary>
    internal static SoftBodyMaker JellyShape(GameObject go)
    {
        var art = new GameObject("art").AddComponent<SpriteRenderer>();
        // A 100-pixel sprite with a centred pivot, which the assertions treat as 1x1 world units,
        // so node and vertex positions run from -0.5 to 0.5.
        art.sprite = Sprite.Create(new Texture2D(100, 100), new Rect(0, 0, 100, 100), new Vector2(0.5f, 0.5f));
        art.transform.SetParent(go.transform, false);
        var sb = go.GetComponent<SoftBodyMaker>();
        sb.referenceSpriteRenderer = art;
        sb.resolutionX = sb.resolutionY = 2;
        // Turned off so bodies that fall off the board in tests aren't deactivated before they are
        // checked.
        sb.deactivateIfOutOfBounds = false;
        return sb;
    }

    /// <summary>
    /// Four nodes sit at ±0.25, with six springs for four edges and two diagonals. The mesh has 9
    /// vertices, a 3x3 grid from (-0.5,-0.5), and 24 indices, that is 8 triangles. After falling,
    /// the mesh's corner vertex tracks the corner node. OnSpawn puts nodes back in place with zero
    /// velocity.
    /// </summary>
    [Fact]
    public void SoftBodyMakerBuildsNodesSpringsAndAMeshThatFollowsTheNodes()
    {
        var sb = Jelly();

        var nodes = sb.GetComponentsInChildren<Rigidbody2D>();
        Assert.Equal(4, nodes.Length);
        Assert.Equal(new Vector3(0.25f, 0.25f, 0f), sb.transform.Find("Node_1_1").position);
        Assert.Equal(6, sb.GetComponentsInChildren<SpringJoint2D>().Length);
        var mesh = sb.GetComponent<MeshFilter>().sharedMesh;
        Assert.Equal(9, mesh.vertices.Length);
        Assert.Equal(24, mesh.triangles.Length);
        Assert.Equal(new Vector3(-0.5f, -0.5f, 0f), mesh.vertices[0]);

        Player.Frames(10);

        var corner = sb.transform.Find("Node_0_0").GetComponent<Rigidbody2D>();
        Assert.True(corner.position.y < -0.3f);
        Assert.Equal(corner.position.y, mesh.vertices[0].y, 4);
        Assert.Equal(0f, sb.centerOfMassPosition.x, 4);

        sb.OnSpawn();
        Assert.Equal(new Vector2(-0.25f, -0.25f), corner.position);
        Assert.Equal(Vector2.zero, corner.linearVelocity);
    }

    /// <summary>
    /// Several nodes touch the floor, but the soft body reports a single enter and then stays, with
    /// one aggregated contact. The tracker copies the centre of mass, which rests just above the
    /// floor's top at -0.5.
    /// </summary>
    [Fact]
    public void SoftBodyNodesRelayTheirContactsAsOneBodyContact()
    {
        Box("floor", new Vector2(0f, -1f), new Vector2(4f, 1f));
        var sb = Jelly();
        var tracker = new GameObject("label").AddComponent<TrackSoftBodyCOM>();
        tracker.softBody = sb;
        var events = new List<string>();
        sb.BodyCollisionEnter2D += c => events.Add("enter " + c.name);
        sb.BodyCollisionStay2D += c => events.Add("stay " + c.name);

        Player.Seconds(1f);

        Assert.Equal("enter floor", events[0]);
        Assert.Single(events.FindAll(e => e.StartsWith("enter")));
        Assert.Contains("stay floor", events);
        Assert.Equal(1, sb.aggregatedCollisionCount);
        Assert.Equal((Vector3)sb.centerOfMassPosition, tracker.transform.position);
        Assert.InRange(sb.centerOfMassPosition.y, -0.25f, -0.1f);
    }

    [Fact]
    public void SoftBodySpringsHoldItsShapeWhenItLandsAndPullAKickedNodeBack()
    {
        Box("floor", new Vector2(0f, -1f), new Vector2(8f, 1f));
        var sb = Jelly();
        Rigidbody2D Node(int x, int y) => sb.transform.Find($"Node_{x}_{y}").GetComponent<Rigidbody2D>();

        Player.Seconds(1f);
        // The bottom node rests at -0.4 on the floor, whose top is at -0.5.
        Assert.Equal(-0.4f, Node(0, 0).position.y, 2);
        Assert.InRange(Node(0, 1).position.y - Node(0, 0).position.y, 0.4f, 0.55f); // a spacing apart, not two radii

        // The kick moves one node away from the others. After a second the springs have brought it
        // back to about one spacing from its neighbours.
        Node(1, 1).linearVelocity = new Vector2(6f, 3f);
        Player.Seconds(1f);
        Assert.InRange(Vector2.Distance(Node(1, 1).position, Node(0, 1).position), 0.4f, 0.6f);
        Assert.InRange(Vector2.Distance(Node(1, 1).position, Node(1, 0).position), 0.4f, 0.6f);
    }

    /// <summary>
    /// No Rigidbody2D is added, so the box is a static collider used as a floor or target.
    /// </summary>
    static GameObject Box(string name, Vector2 pos, Vector2 size)
    {
        var go = new GameObject(name);
        go.transform.position = pos;
        go.AddComponent<BoxCollider2D>().size = size;
        return go;
    }

    /// <summary>
    /// moveWhileOutOfBounceState false holds the drifter still before the shot. Afterward it moves
    /// at (2,-1) per second, which is (+1, -0.5) over half a second. The start may already include
    /// one frame of motion, which is why start.x is checked within a single frame's step.
    /// </summary>
    [Fact]
    public void MoveConstantMovesOnlyWhileTheBallsBounce()
    {
        var board = new ItemBoard();
        var go = Make("drifter", typeof(MoveConstant));
        go.transform.position = new Vector3(-5f, 0f, 0f);
        var mover = go.GetComponent<MoveConstant>();
        mover.xSpeedRange = new Vector2(2f, 2f);
        mover.ySpeedRange = new Vector2(-1f, -1f);
        mover.moveWhileOutOfBounceState = false;
        go.SetActive(true);

        Player.Seconds(0.5f);
        Assert.Equal(new Vector3(-5f, 0f, 0f), go.transform.position);

        board.Fire();
        var start = go.transform.position;
        Player.Seconds(0.5f);
        Assert.InRange(start.x, -5f, -5f + 2f * Player.DeltaTime + 1e-4f);
        Assert.Equal(start.x + 1f, go.transform.position.x, 3);
        Assert.Equal(start.y - 0.5f, go.transform.position.y, 3);
    }

    /// <summary>
    /// When the ball enters the 2.5 trigger, the hound turns kinematic and heads toward it at more
    /// than 1 unit per second. It moves over 1 unit from its start. Once the ball is gone, its
    /// velocity drops to zero on the next frame.
    /// </summary>
    [Fact]
    public void FollowBallPIDChasesTheBallThatEntersItsTriggerUntilItIsGone()
    {
        var board = new ItemBoard();
        var go = Make("hound", typeof(Rigidbody2D), typeof(CircleCollider2D), typeof(FollowBallPID));
        go.transform.position = new Vector3(2f, 1f, 0f);
        var trigger = go.GetComponent<CircleCollider2D>();
        trigger.isTrigger = true;
        trigger.radius = 2.5f;
        go.GetComponent<FollowBallPID>().triggerCollider = trigger;
        go.SetActive(true);
        var rb = go.GetComponent<Rigidbody2D>();

        board.Fire();
        var ball = board.gsm.activeBalls[0];
        Player.Seconds(0.4f);

        Assert.Equal(RigidbodyType2D.Kinematic, rb.bodyType);
        Assert.True(rb.linearVelocity.magnitude > 1f);
        Assert.True(Vector2.Dot(rb.linearVelocity.normalized, ((Vector2)ball.transform.position - rb.position).normalized) > 0.9f);
        Assert.True(Vector2.Distance(rb.position, new Vector2(2f, 1f)) > 1f);

        Assert.True(Player.Until(() => !ball.gameObject.activeInHierarchy, 300));
        Player.Frame();
        Assert.Equal(Vector2.zero, rb.linearVelocity);
    }

    [Fact]
    public void FromSpawnToTargetOnBallBounceStepsTowardItsTargetOnEachBounce()
    {
        // The floor gives the ball something to bounce on. The climber should end at (3,2), half
        // of the way from (3,0) to its target (3,4), facing 90° along its travel.
        var board = new ItemBoard();
        Box("floor", new Vector2(0f, -2f), new Vector2(4f, 1f));
        var go = Make("climber", typeof(FromSpawnToTargetOnBallBounce));
        go.transform.position = new Vector3(3f, 0f, 0f);
        var step = go.GetComponent<FromSpawnToTargetOnBallBounce>();
        step.targetPosition = new Vector3(3f, 4f, 0f);
        step.stepFraction = 0.5f;
        step.stepDuration = 0.1f;
        go.SetActive(true);
        step.OnSpawn();

        board.Fire();
        Player.Seconds(1.2f);

        Assert.Equal(new Vector3(3f, 2f, 0f), go.transform.position);
        Assert.Equal(90f, go.transform.eulerAngles.z, 2);
    }

    /// <summary>
    /// The seeker settles within 0.15 of the cursor at (3,1), moving slowly, within 600 frames.
    /// Pausing makes it kinematic and clears the kick velocity, and unpausing makes it dynamic
    /// again.
    /// </summary>
    [Fact]
    public void RBMoveToTargetSteersToTheCursorAndFreezesWhilePaused()
    {
        var singleton = FirstScene.Build();
        singleton.playerInputManager.mousePosWorldSpace = new Vector2(3f, 1f);
        var go = Make("seeker", typeof(Rigidbody2D), typeof(RBMoveToTarget));
        var rb = go.GetComponent<Rigidbody2D>();
        rb.gravityScale = 0f;
        go.SetActive(true);

        Assert.True(Player.Until(() => Vector2.Distance(rb.position, new Vector2(3f, 1f)) < 0.15f && rb.linearVelocity.magnitude < 0.5f, 600));

        rb.linearVelocity = new Vector2(4f, 0f);
        singleton.pauseManager.SetPaused(true);
        Player.Frame();
        Assert.Equal(RigidbodyType2D.Kinematic, rb.bodyType);
        Assert.Equal(Vector2.zero, rb.linearVelocity);
        singleton.pauseManager.SetPaused(false);
        Player.Frame();
        Assert.Equal(RigidbodyType2D.Dynamic, rb.bodyType);
    }

    [Fact]
    public void LineGroupSpawnerLaysOutPooledCopiesAlongItsLine()
    {
        var singleton = FirstScene.Build();
        var peg = GameScene.Pooled(singleton.objectPoolManager, Player.Prefab("Peg", typeof(CircleCollider2D)), 0);
        var holder = new GameObject("pegs").transform;
        var go = Make("rows", typeof(LineGroupSpawner));
        var spawner = go.GetComponent<LineGroupSpawner>();
        spawner.spawnOnEnable = true;
        spawner.parentForSpawns = holder;
        // The spawner's first default group lays out 4 copies. With its centre at (1,0) and angle
        // 90°, the line is vertical, so copies sit at x 1, y -3, -1, 1 and 3. Each is turned 90°
        // to align its right axis and scaled to 0.5.
        var group = spawner.groups[0];
        group.pool = peg;
        group.lineCenter = new Vector2(1f, 0f);
        group.angleDeg = 90f;
        group.alignRotationToLineAxis = true;
        group.localAxisToAlign = LineGroupSpawner.GroupSpawnInfo.LocalAxis.Right;
        group.modifiers.Add(new TransformModifier { modifyScale = true, scaleMod = new Vector2(0.5f, 0.5f) });
        go.SetActive(true);

        Assert.Equal(4, holder.childCount);
        for (int i = 0; i < 4; i++)
        {
            var p = holder.GetChild(i);
            Assert.Equal(1f, p.position.x, 4);
            Assert.Equal(-3f + 2f * i, p.position.y, 4);
            Assert.Equal(90f, p.eulerAngles.z, 3);
            Assert.Equal(0.5f, p.localScale.x);
        }
    }

    /// <summary>
    /// The jelly rests on the target. It bonks nothing before the shot, bonks 6 to 8 times during a
    /// second of bounce with power 3 and not as a ball, and stops once StopTry ends the try.
    /// </summary>
    [Fact]
    public void SoftBodyBonkerBonksWhatTheBodyTouchesWhileBallsBounce()
    {
        var board = new ItemBoard();
        Box("floor", new Vector2(0f, -2f), new Vector2(2f, 1f));
        var target = Box("target", new Vector2(5f, -0.5f), new Vector2(3f, 1f)).AddComponent<BonkRecorder>();
        var sb = Jelly(5f, 0.6f, typeof(SoftBodyBonker));
        sb.GetComponent<SoftBodyBonker>().bonkValue = 3;

        Player.Seconds(0.5f);
        Assert.Empty(target.bonks);

        board.Fire();
        Player.Seconds(1f);
        int count = target.bonks.Count;
        Assert.InRange(count, 6, 8);
        Assert.All(target.bonks, b => Assert.Equal(3, b.bonkerPower));
        Assert.All(target.bonks, b => Assert.False(b.treatAsBall));

        board.gsm.StopTry();
        Player.Seconds(0.5f);
        Assert.Equal(count, target.bonks.Count);
    }

    [Fact]
    public void SoftBodyGivePointsOnFallThruBottomBanksPointsOnceItDropsOffTheBoard()
    {
        var board = new ItemBoard();
        // A floater prefab is needed for the points popup that the assertion reads.
        board.singleton.floaterManager.popFloater = GameScene.NewFloater("PopFloater");
        var sb = Jelly(5f, 0f, typeof(SoftBodyGivePointsOnFallThruBottom));
        var go = sb.gameObject;
        go.GetComponent<SoftBodyGivePointsOnFallThruBottom>().softBody = sb;

        // The jelly has no floor under it, so it falls until the component deactivates it, within
        // 200 frames. By then it has banked 10 points and shown "10" in a floater.
        Assert.True(Player.Until(() => !go.activeSelf, 200));

        Assert.Equal(10, board.gsm.currentRoundScore);
        Assert.True(sb.centerOfMassPosition.y < -5f);
        var floater = board.singleton.floaterManager.GetComponentInChildren<Floater>();
        Assert.Equal("10", floater.text.text);
    }
}

/// <summary>Records the bonks it gets (a bonkable of the test).</summary>
public class BonkRecorder : MonoBehaviour, IBonkable
{
    /// <summary>
    /// Keeps each BonkParams in arrival order so tests can count bonks and inspect their power and
    /// ball flag.
    /// </summary>
    public readonly List<BonkParams> bonks = new List<BonkParams>();
    public void Bonk(BonkParams bp) => bonks.Add(bp);
    /// <summary>
    /// Removing only deactivates the recorder's object, so its recorded list stays readable after
    /// removal.
    /// </summary>
    public void Remove() => gameObject.SetActive(false);
    public GameObject GetGameObject() => gameObject;
}
