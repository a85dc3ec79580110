/*
 * Checks the game's rendering components: line shapes, sprite-sheet animation, material and
 * property-block writes, particle recoloring, parallax, after-images, projected shadow meshes and
 * the intro sequence. Each test configures a component on an object, activates it, advances time
 * through Player.Frame or Player.Seconds, and then checks the resulting vertices, UV rects or
 * shader values. Fields are always set before SetActive(true). Several tests assert right after
 * activation, so those outputs must already exist once the object is enabled, not only after its
 * first frame.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.U2D;
using Xunit;
using static MotionTests;

/// <summary>Lines, sprites, sprite sheets, particles and trails, driven by the stand-in's frame loop.</summary>
public class GraphicsTests
{
    /// <summary>
    /// xUnit builds a new instance of the class for every test, so Player.Reset runs before each
    /// one and no frame time or scene objects carry over between tests.
    /// </summary>
    public GraphicsTests() => Player.Reset();

    /// <summary>
    /// Builds a bare transform at z 0 so the line components can have their ends moved one at a
    /// time.
    /// </summary>
    static Transform Point(float x, float y)
    {
        var t = new GameObject("point").transform;
        t.position = new Vector3(x, y, 0f);
        return t;
    }

    static LineRenderer Line(GameObject go) => go.GetComponent<LineRenderer>();

    /// <summary>Four 64-pixel cells side by side on a 256x64 sheet.</summary>
    static List<Sprite> SheetFrames()
    {
        var tex = new Texture2D(256, 64);
        var frames = new List<Sprite>();
        // Cell i covers pixels i*64 to i*64+64 of the same texture with a centered pivot. The
        // frames differ only in their rect, so frame i maps to a UV x offset of i*0.25 and a UV
        // width of 0.25.
        for (int i = 0; i < 4; i++) frames.Add(Sprite.Create(tex, new Rect(i * 64, 0, 64, 64), new Vector2(0.5f, 0.5f)));
        return frames;
    }

    [Fact]
    public void LineBetweenPointsFollowsItsTransforms()
    {
        var go = Make("rope", typeof(LineRenderer), typeof(LineBetweenPoints));
        var a = Point(0f, 0f); var b = Point(1f, 2f); var c = Point(3f, -1f);
        go.GetComponent<LineBetweenPoints>().points = new List<Transform> { a, b, c };
        go.SetActive(true);

        // The first frame draws the original points. Moving b afterwards and running a second
        // frame shows that the positions are re-read every frame, not just copied once at enable.
        Player.Frame();
        b.position = new Vector3(1f, 5f, 0f);
        Player.Frame();

        Assert.Equal(3, Line(go).positionCount);
        Assert.Equal(new Vector3(1f, 5f, 0f), Line(go).GetPosition(1));
        Assert.Equal(new Vector3(3f, -1f, 0f), Line(go).GetPosition(2));
    }

    [Fact]
    public void LineExtendToCollider2DEndsAtTheFirstColliderOrItsLength()
    {
        var wall = new GameObject("wall");
        wall.transform.position = new Vector3(5f, 0f, 0f);
        wall.AddComponent<BoxCollider2D>();
        var go = Make("laser", typeof(LineRenderer), typeof(LineExtendToCollider2D));
        go.transform.position = new Vector3(0f, 0f, 0f);
        go.GetComponent<LineExtendToCollider2D>().line = Line(go);
        go.SetActive(true);

        Player.Frame();
        // At the default 1x1 size the wall's box spans x 4.5 to 5.5. The expected 4.49 therefore
        // stops just short of the box's near face rather than at its center.
        Assert.Equal(4.49f, Line(go).GetPosition(1).x, 3);

        // Turning the laser 90 degrees points it away from the wall. The expected end at x 20, y 0
        // is the unobstructed length, measured in the line's own frame.
        go.transform.rotation = Quaternion.Euler(0f, 0f, 90f);
        Player.Frame();
        Assert.Equal(20f, Line(go).GetPosition(1).x, 3);
        Assert.Equal(0f, Line(go).GetPosition(1).y, 3);
    }

    [Fact]
    public void LineRendererCircleDrawsTheOutlineAndSizesItsCollider()
    {
        var go = Make("ring", typeof(LineRenderer), typeof(CircleCollider2D), typeof(LineRendererCircle));
        var circle = go.GetComponent<LineRendererCircle>();
        circle.radius = 2f;
        circle.segments = 4;
        circle.useLoop = false;
        circle.centerOffset = new Vector2(1f, 0f);
        circle.matchCircleCollider = true;
        circle.targetCollider = go.GetComponent<CircleCollider2D>();
        circle.colliderRadiusPadding = 0.5f;
        go.SetActive(true);

        var lr = Line(go);
        // With 4 segments and useLoop off, the outline is closed by hand: a fifth point repeats
        // the first, which the final position check confirms.
        Assert.Equal(5, lr.positionCount);
        // The points go around the offset center (1, 0) at radius 2. Angle 0 gives x 3, 90 degrees
        // gives y 2 and 180 degrees gives x −1.
        Assert.Equal(3f, lr.GetPosition(0).x, 4);
        Assert.Equal(2f, lr.GetPosition(1).y, 4);
        Assert.Equal(-1f, lr.GetPosition(2).x, 4);
        Assert.Equal(lr.GetPosition(0), lr.GetPosition(4));
        // The collider takes the drawn radius plus the padding (2 + 0.5 = 2.5) and the same center
        // offset, so it matches the ring that is drawn.
        Assert.Equal(2.5f, circle.targetCollider.radius);
        Assert.Equal(new Vector2(1f, 0f), circle.targetCollider.offset);
    }

    [Fact]
    public void SineWaveLineRendererWavesBetweenPinnedEnds()
    {
        var go = Make("wire", typeof(LineRenderer), typeof(SineWaveLineRenderer));
        var wave = go.GetComponent<SineWaveLineRenderer>();
        wave.startPoint = Point(0f, 0f);
        wave.endPoint = Point(4f, 0f);
        wave.segments = 5;
        wave.cycles = 1f;
        wave.amplitude = 1f;
        // A phase speed of zero freezes the wave, so a single frame gives exact values.
        wave.phaseSpeed = 0f;
        go.SetActive(true);

        Player.Frame();

        var lr = Line(go);
        // The five points lie at t = 0, 0.25, 0.5, 0.75, 1 along the 4-unit span. The expected
        // heights match amplitude × sin(2π·cycles·t) × sin(π·t). At t 0.25 that is 1 × sin(π/4),
        // at t 0.5 it is 0, and at t 0.75 it is −sin(π/4). The sin(π·t) envelope holds both ends
        // at zero.
        float env = Mathf.Sin(Mathf.PI * 0.25f);
        Assert.Equal(Vector3.zero, lr.GetPosition(0));
        Assert.Equal(1f, lr.GetPosition(1).x, 4);
        Assert.Equal(env, lr.GetPosition(1).y, 4);
        Assert.Equal(0f, lr.GetPosition(2).y, 4);
        Assert.Equal(-env, lr.GetPosition(3).y, 4);
        Assert.Equal(4f, lr.GetPosition(4).x, 4);
        Assert.Equal(0f, lr.GetPosition(4).y, 4);
    }

    [Fact]
    public void StandingWaveLineBulgesAtItsAntinodeAndDecays()
    {
        var go = Make("string", typeof(LineRenderer), typeof(StandingWaveLine));
        var wave = go.GetComponent<StandingWaveLine>();
        wave.startPoint = Point(0f, 0f);
        wave.endPoint = Point(2f, 0f);
        wave.segments = 3;
        wave.startAmplitude = 0.5f;
        // Frequency zero keeps the string at its peak displacement, so only the decay changes the
        // middle point's height.
        wave.frequency = 0f;
        wave.decayOverTime = 0.25f;
        go.SetActive(true);

        var lr = Line(go);
        Assert.Equal(3, lr.positionCount);
        // These checks run with no frame advanced, so the shape is drawn on activation. With 3
        // points the middle one is the antinode, raised to the full start amplitude of 0.5.
        Assert.Equal(new Vector3(1f, 0.5f, 0f), lr.GetPosition(1));

        Player.Seconds(1f);
        // After one second the middle point has dropped from 0.5 to 0.25, which matches losing
        // decayOverTime (0.25) per second. The end point stays pinned at (2, 0).
        Assert.Equal(0.25f, lr.GetPosition(1).y, 3);
        Assert.Equal(new Vector3(2f, 0f, 0f), lr.GetPosition(2));

        // Calling OnSpawn directly brings the amplitude back to its start value, so a reused
        // object starts at full height again.
        wave.OnSpawn();
        Assert.Equal(0.5f, lr.GetPosition(1).y, 4);
    }

    [Fact]
    public void CatenaryLineRendererHangsASagBetweenItsEnds()
    {
        var go = Make("cable", typeof(LineRenderer), typeof(CatenaryLineRenderer));
        var cat = go.GetComponent<CatenaryLineRenderer>();
        cat.startPoint = Point(0f, 0f);
        cat.endPoint = Point(2f, 0f);
        cat.segments = 3;
        cat.scaleWidthWithLength = true;
        go.SetActive(true);

        Player.Frame();

        var lr = Line(go);
        Assert.Equal(3, lr.positionCount);
        Assert.Equal(0f, lr.GetPosition(0).y, 4);
        Assert.Equal(1f, lr.GetPosition(1).x, 3);
        // For ends 2 apart at the same height, the expected middle point is 1 − cosh(1), about
        // −0.543. That is the sag of a catenary whose parameter comes out at 1.
        Assert.Equal(1f - (Mathf.Exp(1f) + Mathf.Exp(-1f)) / 2f, lr.GetPosition(1).y, 3);
        Assert.Equal(2f, lr.GetPosition(2).x, 3);
        Assert.Equal(0f, lr.GetPosition(2).y, 3);
        Assert.Equal(0.065f, lr.startWidth, 4);

        cat.endPoint.position = new Vector3(10f, 0f, 0f); // far enough apart that cosh overflows a wide bracket
        Player.Frame();
        // Even when the span grows to 10, the last point must still land exactly on the end
        // transform with no sag error at the ends.
        Assert.Equal(10f, lr.GetPosition(2).x, 3);
        Assert.Equal(0f, lr.GetPosition(2).y, 3);
    }

    [Fact]
    public void LineRendererSpriteAnimatorStepsTheSheetOnItsOwnMaterial()
    {
        var frames = SheetFrames();
        var shared = new Material((Shader)null);
        shared.mainTexture = frames[0].texture;
        var go = Make("bolt", typeof(LineRenderer), typeof(LineRendererSpriteAnimator));
        Line(go).sharedMaterial = shared;
        var anim = go.GetComponent<LineRendererSpriteAnimator>();
        anim.frames = frames;
        anim.fps = 10f;
        go.SetActive(true);

        // At 10 fps, 0.25 s gives 2.5 frames, so frame index 2 is showing. Its UV offset x is 2 ×
        // 64 / 256 = 0.5, and the scale is one cell wide (0.25) by the full sheet height (1).
        Player.Seconds(0.25f);

        var mat = Line(go).sharedMaterial;
        // The animator swaps in its own material before writing UVs. The shared material keeps a
        // zero offset, so other lines using it do not animate.
        Assert.NotSame(shared, mat);
        Assert.Equal(new Vector2(0.5f, 0f), mat.GetTextureOffset("_MainTex"));
        Assert.Equal(new Vector2(0.25f, 1f), mat.GetTextureScale("_MainTex"));
        Assert.Equal(Vector2.zero, shared.GetTextureOffset("_MainTex"));

        // PreviousFrame steps back to index 1 right away, without waiting a frame, giving an
        // offset of 0.25.
        anim.PreviousFrame();
        Assert.Equal(new Vector2(0.25f, 0f), mat.GetTextureOffset("_MainTex"));
    }

    [Fact]
    public void LineRendererSpriteSheetSSU_OffsetPushesTheCroppedCellRect()
    {
        var shared = new Material((Shader)null);
        shared.SetVector("_SpriteSheetRect", new Vector4());
        var go = Make("arc", typeof(LineRenderer), typeof(LineRendererSpriteSheetSSU_Offset));
        Line(go).sharedMaterial = shared;
        var sheet = go.GetComponent<LineRendererSpriteSheetSSU_Offset>();
        sheet.frames = SheetFrames();
        sheet.fps = 10f;
        sheet.frameScaleX = sheet.frameScaleY = 0.5f;
        sheet.frameOffset = new Vector2(0.5f, 0.5f);
        go.SetActive(true);

        // At 10 fps, 0.15 s is still frame 1, the cell from 64 to 128 pixels.
        Player.Seconds(0.15f);

        // A 0.5 scale crops the 64-pixel cell to 32 pixels. The 0.5 offset centers the crop at 64
        // + 0.5 × (64 − 32) = 80, so x runs 80 to 112 pixels of 256. The y range runs 0.25 to 0.75
        // of the height. The rect is written as (xMin, yMin, xMax, yMax) in UV units, on the
        // line's own material copy.
        Assert.Equal(new Vector4(80f / 256f, 0.25f, 112f / 256f, 0.75f), Line(go).sharedMaterial.GetVector("_SpriteSheetRect"));
        Assert.Equal(new Vector4(), shared.GetVector("_SpriteSheetRect"));
    }

    [Fact]
    public void SpriteSheetAnimatorStepsFramesAndHoldsTheLastOfAOneShot()
    {
        var frames = SheetFrames();
        var go = Make("coin", typeof(SpriteRenderer), typeof(SpriteSheetAnimator));
        var anim = go.GetComponent<SpriteSheetAnimator>();
        anim.animations.Add(new SpriteSheetAnimator.SpriteSheetAnimation { animationName = "spin", frames = frames });
        anim.animations.Add(new SpriteSheetAnimator.SpriteSheetAnimation { animationName = "pop", frames = frames, loop = false, speedMultiplier = 2f });
        go.SetActive(true);
        var sr = go.GetComponent<SpriteRenderer>();
        // With no PlayAnimation call, the first animation in the list ("spin") starts on
        // activation and shows its first frame at once.
        Assert.Same(frames[0], sr.sprite);

        Player.Seconds(0.2f);
        // Reaching frame 2 after 0.2 s implies 10 fps at a multiplier of 1. Another 0.2 s reaches
        // frame 4, which loops back to frames[0].
        Assert.Same(frames[2], sr.sprite);
        Player.Seconds(0.2f);
        Assert.Same(frames[0], sr.sprite);

        anim.PlayAnimation("pop");
        // With speedMultiplier 2, pop runs at 20 frames a second, so one second would be 20
        // frames. Because loop is false it stops and holds frames[3] instead of wrapping.
        Player.Seconds(1f);
        Assert.Same(frames[3], sr.sprite);
    }

    [Fact]
    public void Sprite2DBoundsToMaterialPassesTheWorldBoundsToTheShader()
    {
        var go = Make("glow", typeof(SpriteRenderer), typeof(Sprite2DBoundsToMaterial));
        var sr = go.GetComponent<SpriteRenderer>();
        sr.sprite = Sprite.Create(new Texture2D(100, 50), new Rect(0, 0, 100, 50), new Vector2(0.5f, 0.5f));
        go.transform.localScale = new Vector3(2f, 2f, 1f);
        go.SetActive(true);

        // The object is moved after activation, and the frame that follows must push the new
        // center. This shows the bounds are refreshed every frame.
        go.transform.position = new Vector3(3f, 1f, 0f);
        Player.Frame();

        var block = new MaterialPropertyBlock();
        sr.GetPropertyBlock(block);
        Assert.Equal(new Vector4(3f, 1f, 0f, 0f), block.GetVector("_BoundsCenterWS"));
        // A 100x50 sprite at the default 100 pixels per unit is 1x0.5 units, which scale 2 makes
        // 2x1 in the world. The half size is therefore (1, 0.5), and w is unused.
        Assert.Equal(new Vector4(1f, 0.5f, 0f, 0f), block.GetVector("_BoundsHalfSizeWS"));
    }

    [Fact]
    public void RenderersGetTheirOwnTintAndMaterial()
    {
        var shared = new Material((Shader)null);
        var go = Make("tinted", typeof(SpriteRenderer), typeof(RandomHueOnEnable), typeof(SpriteMatFix));
        var sr = go.GetComponent<SpriteRenderer>();
        sr.sharedMaterial = shared;
        var hue = go.GetComponent<RandomHueOnEnable>();
        hue.spriteRenderers.Add(sr);
        // Setting min and max to the same value makes the random hue fixed, so the property
        // block's _Hue can be checked exactly.
        hue.hueMin = hue.hueMax = 0.25f;
        go.SetActive(true);
        Player.Frame();

        var block = new MaterialPropertyBlock();
        sr.GetPropertyBlock(block);
        Assert.Equal(0.25f, block.GetFloat("_Hue"));
        // The renderer ends up with its own material. Changing that copy's color leaves the shared
        // material white.
        Assert.NotSame(shared, sr.sharedMaterial);
        sr.sharedMaterial.color = Color.red;
        Assert.Equal(Color.white, shared.color);
    }

    [Fact]
    public void SetParticleSystemColorRecolorsItsOwnChildAndSiblingSystems()
    {
        var parent = new GameObject("fx");
        var self = Make("self", typeof(ParticleSystem), typeof(SetParticleSystemColor));
        self.transform.SetParent(parent.transform);
        var child = new GameObject("child").AddComponent<ParticleSystem>();
        child.transform.SetParent(self.transform);
        var sibling = new GameObject("sibling").AddComponent<ParticleSystem>();
        sibling.transform.SetParent(parent.transform);
        var fade = new Gradient();
        fade.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.blue, 1f) }, new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
        var col = child.colorOverLifetime;
        col.enabled = true;
        col.color = new ParticleSystem.MinMaxGradient(fade);
        var main = sibling.main;
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(0f, 1f, 0f, 0.5f));
        var set = self.GetComponent<SetParticleSystemColor>();
        set.targetColor = Color.red;
        set.applyOnEnable = true;
        self.SetActive(true);

        // Recoloring replaces only RGB and keeps each system's existing alpha. The sibling's
        // half-transparent green becomes half-transparent red, while self (starting from an opaque
        // start color) becomes plain red.
        Assert.Equal(new Color(1f, 0f, 0f, 0.5f), sibling.main.startColor.color);
        Assert.Equal(Color.red, self.GetComponent<ParticleSystem>().main.startColor.color);
        // The child's gradient end key, blue at alpha 0, becomes red at alpha 0. The color keys
        // are recolored and the alpha keys are kept.
        Assert.Equal(new Color(1f, 0f, 0f, 0f), child.colorOverLifetime.color.gradient.Evaluate(1f));
        // The recolored sibling color is also written into the sibling's Custom2 custom data, with
        // the same kept alpha of 0.5.
        Assert.Equal(new Color(1f, 0f, 0f, 0.5f), sibling.customData.GetColor(ParticleSystemCustomData.Custom2).color);
    }

    [Fact]
    public void ParticlePlayersAndDeactivatorActOnTheirTargets()
    {
        var a = new GameObject("a").AddComponent<ParticleSystem>();
        var b = new GameObject("b").AddComponent<ParticleSystem>();
        var c = new GameObject("c").AddComponent<ParticleSystem>();
        var spawned = Make("spawned", typeof(ParticleSystem), typeof(PlayParticleSystemOnSpawn));
        var panel = new GameObject("panel");
        var go = Make("players", typeof(ParticleSystemPlayer), typeof(ParticleSystemsPlayer), typeof(PlayParticleSystemOnEnable), typeof(GameObjectDeactivator));
        go.GetComponent<ParticleSystemPlayer>().pSystem = a;
        go.GetComponent<ParticleSystemsPlayer>().pSystems = new[] { a, b };
        go.GetComponent<PlayParticleSystemOnEnable>().pSystem = c;
        go.GetComponent<GameObjectDeactivator>().objectToDeactivate = panel;
        go.SetActive(true);
        spawned.SetActive(true);

        // c plays because PlayParticleSystemOnEnable ran at activation. The other systems stay
        // idle until they are called explicitly.
        Assert.True(c.isPlaying);
        go.GetComponent<ParticleSystemsPlayer>().PlayParticleSystem(1);
        Assert.True(b.isPlaying);
        // PlayParticleSystem(1) plays only the system at index 1 of the array. a, at index 0,
        // stays stopped until ParticleSystemPlayer plays it.
        Assert.False(a.isPlaying);
        go.GetComponent<ParticleSystemPlayer>().PlayParticleSystem();
        Assert.True(a.isPlaying);
        spawned.GetComponent<PlayParticleSystemOnSpawn>().OnSpawn();
        Assert.True(spawned.GetComponent<ParticleSystem>().isPlaying);
        go.GetComponent<GameObjectDeactivator>().DeactivateGameobject();
        Assert.False(panel.activeSelf);
    }

    [Fact]
    public void UseRBVelocityForParallaxScrollingScrollsAgainstTheBodysMotion()
    {
        var mat = new Material((Shader)null);
        // The z value of 7 is a marker that should survive the update. The scroll is written only
        // into x and y.
        mat.SetVector("_ParallaxOffset", new Vector4(0.5f, 0f, 7f, 0f));
        var go = Make("ship", typeof(Rigidbody2D), typeof(UseRBVelocityForParallaxScrolling));
        go.GetComponent<UseRBVelocityForParallaxScrolling>().parallaxMaterial = mat;
        var rb = go.GetComponent<Rigidbody2D>();
        rb.bodyType = RigidbodyType2D.Kinematic;
        rb.linearVelocity = new Vector2(10f, 4f);
        go.SetActive(true);

        Player.Seconds(1f);

        var offset = mat.GetVector("_ParallaxOffset");
        Assert.Equal(0f, offset.x, 3);
        Assert.Equal(0f, offset.y, 3);
        // After one second at velocity (10, 4), both x and y are expected to be 0 and z remains 7,
        // so the component leaves the third channel alone.
        Assert.Equal(7f, offset.z);
    }

    [Fact]
    public void PlayMMFOnCollidePlaysAtTheContactOncePerCooldown()
    {
        var floor = Make("floor", typeof(BoxCollider2D), typeof(MoreMountains.Feedbacks.MMF_Player), typeof(PlayMMFOnCollide));
        floor.GetComponent<BoxCollider2D>().size = new Vector2(10f, 1f);
        var mmf = floor.GetComponent<MoreMountains.Feedbacks.MMF_Player>();
        floor.GetComponent<PlayMMFOnCollide>().cooldown = 5f;
        floor.SetActive(true);
        var ball = new GameObject("ball");
        // The floor's top face is at y 0.5 and the ball's bottom starts at 0.7. The ball falls
        // 0.2, and with bounciness 1 it can strike more than once within 1.5 s. The 5 s cooldown
        // is what keeps the play count at one.
        ball.transform.position = new Vector3(2f, 1.2f, 0f);
        ball.AddComponent<CircleCollider2D>().radius = 0.5f;
        ball.AddComponent<Rigidbody2D>().sharedMaterial = new PhysicsMaterial2D { bounciness = 1f };

        Player.Seconds(1.5f);

        Assert.Equal(1, mmf.PlayCount);
        // The feedback plays at the contact point (2, 0.5) on the floor's top face, not at the
        // floor's center.
        Assert.Equal(2f, mmf.LastPlayPosition.x, 1);
        Assert.Equal(0.5f, mmf.LastPlayPosition.y, 1);
    }

    [Fact]
    public void AfterImageTrailLeavesFadingCopiesUpToItsCap()
    {
        var go = Make("dash", typeof(SpriteRenderer), typeof(AfterImageTrail));
        var sprite = Sprite.Create(new Texture2D(8, 8), new Rect(0, 0, 8, 8), Vector2.zero);
        var sr = go.GetComponent<SpriteRenderer>();
        sr.sprite = sprite;
        sr.sortingOrder = 5;
        var trail = go.GetComponent<AfterImageTrail>();
        trail.maxAfterImages = 3;
        trail.fadeDuration = 1f;
        go.SetActive(true);

        var ghosts = new List<SpriteRenderer>();
        // The object is moved 0.1 each frame for 40 frames, so ghosts are left behind at different
        // x positions.
        for (int i = 0; i < 40; i++)
        {
            go.transform.position = new Vector3(i * 0.1f, 0f, 0f);
            Player.Frame();
        }
        foreach (var r in Object.FindObjectsByType<SpriteRenderer>(FindObjectsSortMode.None)) if (r.name == "AfterImage") ghosts.Add(r);

        // More ghosts are spawned than three, but the cap of 3 keeps only that many alive at once.
        Assert.Equal(3, ghosts.Count);
        ghosts.Sort((x, y) => x.transform.position.x.CompareTo(y.transform.position.x));
        Assert.All(ghosts, g => Assert.Same(sprite, g.sprite));
        // Each ghost copies the sprite and is drawn one sorting order below its owner (5 becomes
        // 4).
        Assert.All(ghosts, g => Assert.Equal(4, g.sortingOrder));
        // After sorting by x, index 0 is the oldest ghost, furthest behind. With a 1 s fade it has
        // the lowest alpha, still between 0.5 and 0.9.
        Assert.True(ghosts[0].color.a < ghosts[2].color.a);
        Assert.InRange(ghosts[0].color.a, 0.5f, 0.9f);

        go.SetActive(false);
        Player.Frame();
        // FindObjectsByType skips inactive objects by default, so the owner's own renderer is not
        // counted. An empty result means every ghost was destroyed after the owner was disabled.
        Assert.Empty(Object.FindObjectsByType<SpriteRenderer>(FindObjectsSortMode.None));
    }

    [Fact]
    public void Directional2DShadowMeshProjectsTheSpriteAwayFromTheSun()
    {
        var sun = new GameObject("sun").AddComponent<TimeOfDayManager>();
        sun.currentAngleDeg = 0f;
        var go = Make("tree", typeof(SpriteRenderer), typeof(Directional2DShadowMesh));
        var sr = go.GetComponent<SpriteRenderer>();
        sr.sprite = Sprite.Create(new Texture2D(100, 100), new Rect(0, 0, 100, 100), new Vector2(0.5f, 0f));
        sr.sortingOrder = 4;
        var shadow = go.GetComponent<Directional2DShadowMesh>();
        shadow.sunElevationDeg = 45f;
        shadow.shadowYOffsetWorld = 0f;
        shadow.pinPoints.Add(new Directional2DShadowMesh.PinPoint { localPosition = new Vector2(0.5f, 1f), radius = 0.1f, falloff = 0f });
        go.SetActive(true);

        var child = go.transform.Find("ShadowMesh");
        var v = child.GetComponent<MeshFilter>().sharedMesh.vertices;
        // A 1x1 sprite pivoted at the bottom center spans x −0.5 to 0.5 and y 0 to 1. With the sun
        // at angle 0 and 45 degrees elevation, the top-left vertex is expected to shift one unit
        // to x −1.5 and to sit at height 1 − sin 45°.
        float drop = 1f - Mathf.Sin(45f * Mathf.Deg2Rad);
        Assert.Equal(new Vector3(-0.5f, 0f, 0f), v[0]);
        Assert.Equal(-1.5f, v[1].x, 4);
        Assert.Equal(drop, v[1].y, 4);
        // The pin point at the sprite's top-right, with zero falloff, keeps that vertex exactly
        // where it was.
        Assert.Equal(new Vector3(0.5f, 1f, 0f), v[2]);
        // The shadow mesh is created on activation as a child named ShadowMesh and sorted one
        // order below the sprite (4 becomes 3).
        Assert.Equal(3, child.GetComponent<MeshRenderer>().sortingOrder);

        sun.useTimeOfDay = true;
        // With useTimeOfDay on, setting the hour updates the mesh at once with no frame. At hour 6
        // the top vertex has no sideways shift (x −0.5) and drops a further unit.
        sun.SetTimeOfDayHour(6f);
        v = child.GetComponent<MeshFilter>().sharedMesh.vertices;
        Assert.Equal(-0.5f, v[1].x, 4);
        Assert.Equal(drop - 1f, v[1].y, 4);
    }

    [Fact]
    public void Directional2DLedgeShadowMeshHangsAStripUnderTheLedgeEdge()
    {
        var go = Make("ledge", typeof(SpriteShapeController), typeof(Directional2DLedgeShadowMesh));
        var spline = go.GetComponent<SpriteShapeController>().spline;
        spline.InsertPointAt(0, new Vector3(0f, 0f, 0f));
        spline.InsertPointAt(1, new Vector3(2f, 0f, 0f));
        var shadow = go.GetComponent<Directional2DLedgeShadowMesh>();
        // Turning off listenToTimeOfDay keeps the fixed 45 degree elevation in charge of the
        // shadow.
        shadow.listenToTimeOfDay = false;
        shadow.sunElevationDeg = 45f;
        shadow.samplesPerSegment = 5;
        shadow.bottomEdgeControlPoints.Add(new Directional2DLedgeShadowMesh.BottomEdgeControlPoint(0, 1f));
        shadow.bottomEdgeControlPoints.Add(new Directional2DLedgeShadowMesh.BottomEdgeControlPoint(1, 2f));
        go.SetActive(true);

        Player.Frame();

        var mesh = go.transform.Find("LedgeShadowMesh").GetComponent<MeshFilter>().sharedMesh;
        var v = mesh.vertices;
        // One segment sampled at 5 steps gives 6 positions, each with a top and a bottom vertex
        // (12). The 5 quads between them take 2 triangles each, or 30 indices.
        Assert.Equal(12, v.Length);
        Assert.Equal(30, mesh.triangles.Length);
        Assert.Equal(0f, v[1].x, 4);
        Assert.Equal(-1f, v[1].y, 4);
        Assert.Equal(0.208f, v[2].x, 4);
        Assert.Equal(0.208f, v[3].x, 4);
        // The second sample's depth of 1.2 is one fifth of the way from the first control point's
        // 1 to the second's 2. Its x of 0.208 follows the spline's own curve rather than an even
        // 0.4 step.
        Assert.Equal(-1.2f, v[3].y, 4);
        Assert.Equal(new Vector3(2f, 0f, 0f), v[10]);
        Assert.Equal(2f, v[11].x, 4);
        // The last pair sits on the ledge's end (2, 0) and hangs straight down to the second
        // control point's depth of 2.
        Assert.Equal(-2f, v[11].y, 4);
    }

    [Fact]
    public void IntroAnimationControllerRainsCabbagesUntilTheSongsHitThenFadesInTheMenu()
    {
        var singleton = FirstScene.Build();
        var song = MusicTests.Event("event:/Music/Title");
        // The IntroHit marker at 1 s in the 150 bpm title song is the moment the rain stops and
        // the menu begins to appear.
        singleton.musicManager.songs.Add(new MusicManager.SongInfo { music = song, bpm = 150f, markers = { new MusicManager.TimelineMarker { name = "IntroHit", seconds = 1f } } });
        var splode = GameScene.Pooled(singleton.objectPoolManager, Player.Prefab("Splode", typeof(SpriteRenderer)), 0);
        var fadeIn = new GameObject("menu", typeof(RectTransform)).AddComponent<CanvasGroup>();
        var button = new GameObject("play", typeof(RectTransform)).AddComponent<UnityEngine.UI.Button>();
        button.transform.SetParent(fadeIn.transform);
        var fadeOut = new GameObject("black", typeof(RectTransform)).AddComponent<CanvasGroup>();
        var go = Make("intro", typeof(IntroAnimationController));
        var intro = go.GetComponent<IntroAnimationController>();
        intro.cabbagePrefab = Player.Prefab("Cabbage", typeof(SpriteRenderer));
        intro.splodeObject = splode;
        intro.replacementSpritePool = new List<Sprite>();
        intro.fadeInCanvasGroup = fadeIn;
        intro.fadeOutCanvasGroup = fadeOut;
        intro.xRange = new Vector2(-3f, 3f);
        intro.yRange = new Vector2(0f, 2f);
        intro.scaleRange = new Vector2(1f, 1f);
        intro.songBPM = 150f;
        intro.fadeDuration = 0.5f;
        go.SetActive(true);
        singleton.musicManager.ChangeMusic(song);

        Player.Seconds(0.95f);
        int rained = go.transform.childCount;
        // In the 0.95 s before the hit, about ten cabbages are parented under the intro object.
        // The menu stays transparent and its button stays locked.
        Assert.InRange(rained, 9, 11);
        Assert.False(button.interactable);
        Assert.Equal(0f, fadeIn.alpha);

        Player.Seconds(0.1f);
        Player.Frame();
        // Crossing the 1 s marker, plus one more frame, clears every cabbage from the intro
        // object. The pool's count rising by the same number, with room for one more object, shows
        // they are returned to the pool rather than destroyed.
        Assert.Equal(0, go.transform.childCount);
        Assert.InRange(singleton.objectPoolManager.transform.childCount, rained, rained + 1);

        Player.Seconds(1.1f);
        // Well past the 0.5 s fade, the menu is fully opaque, the black overlay is deactivated,
        // and the button becomes interactable only now.
        Assert.Equal(1f, fadeIn.alpha);
        Assert.False(fadeOut.gameObject.activeSelf);
        Assert.True(button.interactable);
    }
}
