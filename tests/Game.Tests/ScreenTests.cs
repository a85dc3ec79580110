/*
 * Drives the game's screens through simulated pointer input and frames, then checks the results.
 * Scene builds a camera rig with an orthographic main camera and the first scene. Button places
 * world-space buttons that the pointer finds through 2D colliders, and ScreenCanvas with UIButton
 * places overlay UI buttons. Each fact then points, clicks or waits, and reads back button scale,
 * listener counts, panel state, the save file, the active scene, the camera or renderer features.
 * PointAt and Click advance frames themselves, so hover and click handling have run before an
 * assertion reads state.
 */
using System;
using MoreMountains.Feedbacks;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Screens, buttons and camera: the pointer's buttons through 2D physics, the buttons' actions, slider labels, the
/// load screen over a scene swap, the camera's controllers, shakers, the CRT effect and objects locked to the camera.
/// </summary>
public class ScreenTests : OwnSaveTests
{
    /// <summary>The first scene with its main camera (orthographic, size 5) at z -10 under a rig at the origin, and the
    /// button behaviour manager.</summary>
    static (Singleton s, Camera cam) Scene()
    {
        // The camera is a child of the rig, so controllers can move the rig while shakes change
        // only the camera's local position. Size 5 is half the view height, so ten world units fit
        // vertically.
        var rig = new GameObject("CameraRig");
        // The MainCamera tag lets Camera.main find this camera. The camera fact checks that the
        // manager picked up this camera and its parent as the rig.
        var camObject = new GameObject("Main Camera") { tag = "MainCamera" };
        camObject.transform.SetParent(rig.transform);
        camObject.transform.localPosition = new Vector3(0f, 0f, -10f);
        var cam = camObject.AddComponent<Camera>();
        cam.orthographicSize = 5f;
        var s = FirstScene.Build();
        // Every world-space button fact clicks through this manager, so Scene always adds one next
        // to the first scene.
        new GameObject("ButtonBehaviorManager").AddComponent<ButtonBehaviorManager>();
        return (s, cam);
    }

    /// <summary>A world-space button: a 1x1 box collider at the point, with the behaviours given.</summary>
    static GameObject Button(string name, Vector2 at, params Type[] behaviours)
    {
        var go = new GameObject(name);
        // Awake is deferred on an inactive object. Activating the object only after the position,
        // collider and all behaviours are in place means each behaviour starts with its siblings
        // already present.
        go.SetActive(false);
        go.transform.position = at;
        // A default BoxCollider2D is 1x1, so the button covers its position plus or minus half a
        // unit. The hover point (2.3, 0.8) falls inside a button at (2, 1), whose box spans
        // 1.5..2.5 by 0.5..1.5.
        go.AddComponent<BoxCollider2D>();
        foreach (var t in behaviours) go.AddComponent(t);
        go.SetActive(true);
        return go;
    }

    /// <summary>The player moves the pointer over the world point (as the main camera shows it) and lets a few frames pass.</summary>
    static void PointAt(Vector2 world)
    {
        RunPlayer.PointAt(world);
        // Two frames pass so the hover is detected and the enter event is handled before the
        // caller continues.
        Player.Frames(2);
    }

    static void Click()
    {
        // Input.Click presses and releases the button. The next frame lets that click be handled
        // before anything is asserted.
        Input.Click();
        Player.Frame();
    }

    /// <summary>The scene's UI: an overlay canvas (its units are screen pixels) under the parent, and an EventSystem.</summary>
    internal static Transform ScreenCanvas(Transform parent = null)
    {
        // The EventSystem routes pointer input to canvas elements. Without it, neither UI buttons
        // nor the overlay would be hit.
        new GameObject("EventSystem", typeof(UnityEngine.EventSystems.EventSystem));
        // A new Canvas renders as a screen-space overlay by default, so positions on it are in
        // screen pixels.
        var canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas)).transform;
        canvas.SetParent(parent);
        return canvas;
    }

    /// <summary>A button on the canvas: a 100-pixel square rect with the image the pointer hits, at the screen point.</summary>
    internal static Button UIButton(string name, Transform canvas, Vector2 at)
    {
        // A new RectTransform is 100x100 by default. The Image is the graphic the pointer's
        // raycast hits.
        var go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
        go.transform.SetParent(canvas);
        // On an overlay canvas the world position equals screen pixels, so this puts the button's
        // centre at the given screen point.
        go.transform.position = at;
        return go.GetComponent<Button>();
    }

    /// <summary>The player presses and lets go over the button (its centre on an overlay canvas); a frame passes.</summary>
    internal static void Press(Button button)
    {
        // This moves the pointer straight to the centre in screen pixels. It only fits
        // overlay-canvas buttons, not world-space ones, whose positions are world units.
        Input.SetMousePosition(button.transform.position);
        Click();
    }

    [Fact]
    public void APointerOverAButtonSendsEnterAndAClickDownAndLeavingItSendsExit()
    {
        var (s, cam) = Scene();
        var play = Button("Play", new Vector2(2f, 1f), typeof(ButtonFX), typeof(CustomButton));
        int clicks = 0;
        play.GetComponent<CustomButton>().eventOnClick.AddListener(() => clicks++);

        // After half a second of hovering over the button at (2, 1), ButtonFX has grown it to a
        // scale of 1.15. The click then reaches the listener once.
        PointAt(new Vector2(2.3f, 0.8f));
        Player.Seconds(0.5f);
        Assert.Equal(1.15f, play.transform.localScale.x, 2);
        Click();
        Assert.Equal(1, clicks);

        // The point (-3, -3) lies off the button, so exit returns the scale to 1. A click there
        // leaves the count at 1.
        PointAt(new Vector2(-3f, -3f));
        Player.Seconds(0.5f);
        Assert.Equal(1f, play.transform.localScale.x, 2);
        Click();
        Assert.Equal(1, clicks);
    }

    [Fact]
    public void WhileAPanelIsOpenOnlyItsButtonsTakeThePointerAndItsCloseButtonClosesIt()
    {
        var (s, cam) = Scene();
        int behindClicks = 0;
        // The behind button and Close both sit on 1x1 boxes at the origin. While the panel is
        // open, the panel's button must win the click.
        Button("Behind", Vector2.zero, typeof(CustomButton)).GetComponent<CustomButton>().eventOnClick.AddListener(() => behindClicks++);
        var panel = MetaTests.Panel<MenuPanel>(s.menuManager, "Settings");
        var close = Button("Close", Vector2.zero, typeof(Button), typeof(ClosePanelButton));
        close.transform.SetParent(panel.transform);

        // With the panel shown, a click at the origin hits Close. That closes the panel, and the
        // behind button stays at zero clicks.
        s.menuManager.ShowPanel("Settings");
        PointAt(Vector2.zero);
        Click();
        Assert.False(panel.gameObject.activeSelf);
        Assert.Equal(0, behindClicks);

        // The point (0.2, 0) is still inside the behind button's box (-0.5..0.5). With the panel
        // closed, the click now reaches that button.
        PointAt(new Vector2(0.2f, 0f));
        Click();
        Assert.Equal(1, behindClicks);
    }

    [Fact]
    public void TheQuitButtonAsksToQuitAndTheSaveOnDiskHasTheClocksDayAndHour()
    {
        var (s, cam) = Scene();
        // OwnSave gives this fact its own save location, so LoadFromDisk reads back what the quit
        // click wrote.
        OwnSave(s);
        (s.timeOfDayManager.dayNumber, s.timeOfDayManager.timeOfDayHour) = (12, 17.5f);
        Button("Quit", new Vector2(-2f, 2f), typeof(QuitGameButton));
        PointAt(new Vector2(-2f, 2f));
        // Hovering alone requests nothing; only the click does.
        Assert.False(Services.QuitRequested);
        Click();
        Assert.True(Services.QuitRequested);
        // The day is cleared in memory first. The values seen after the load therefore came from
        // the file written on quit: day 12, hour 17.5.
        s.saveManager.saveData.dayNumber = 0;
        s.saveManager.LoadFromDisk();
        Assert.Equal((12, 17.5f), (s.saveManager.saveData.dayNumber, s.saveManager.saveData.timeOfDayHour));
    }

    [Fact]
    public void TheShopsLeaveButtonFinishesTheShopPoint()
    {
        var (s, cam) = Scene();
        var shop = ScriptableObject.CreateInstance<MapPoint>();
        MapPoint exited = null;
        Action<MapPoint> onExit = p => exited = p;
        // The event is static, so the handler is removed in finally. Otherwise it would outlive
        // the fact and keep writing to this local.
        RunManager.MapPointExitedEvent += onExit;
        try
        {
            s.runManager.EnterMapPoint(shop);
            Button("Leave", new Vector2(3f, -2f), typeof(OnClickLeaveShop));
            PointAt(new Vector2(3f, -2f));
            Click();
            // Leaving raises the exit event with the shop point itself and clears the run's
            // current point.
            Assert.Same(shop, exited);
            Assert.Null(s.runManager.currentMapPoint);
        }
        finally
        {
            RunManager.MapPointExitedEvent -= onExit;
        }
    }

    [Fact]
    public void SliderLabelsShowTheirValues()
    {
        var go = new GameObject("Volume");
        // The object stays inactive while the slider value, format and text are set, so
        // SliderNumber first reads a fully wired slider.
        go.SetActive(false);
        var slider = go.AddComponent<Slider>();
        slider.value = 0.25f;
        var number = go.AddComponent<SliderNumber>();
        number.format = "F2";
        number.tmpText = new GameObject("Value").AddComponent<TextMeshProUGUI>();
        go.SetActive(true);
        Player.Frame();
        Assert.Equal("0.25", number.tmpText.text);
        slider.value = 0.5f;
        // The label follows the value change in the same step, without waiting a frame. F2 gives
        // two decimals, so 0.5 shows as 0.50.
        Assert.Equal("0.50", number.tmpText.text);

        var bar = new GameObject("RunTime");
        bar.SetActive(false);
        bar.AddComponent<Slider>();
        var label = bar.AddComponent<WelvezoSlider>();
        var text = new GameObject("Label").AddComponent<TextMeshProUGUI>();
        FirstScene.Set(label, "valueTMP", text);
        FirstScene.Set(label, "labelMode", WelvezoSlider.LabelMode.Time);
        bar.SetActive(true);
        // The bar's 0..1 maps onto 0..3600 seconds. So 0.75 gives 2700 seconds, which time mode
        // shows as 45:00.
        label.SetNormalizedDisplayRange(0, 3600);
        label.UpdateValue(0.75f);
        Assert.Equal("45:00", text.text);
        label.UpdateValue(1.5f); // clamped to the bar's 0..1
        // The clamped value 1 maps to 3600 seconds, which time mode shows with an hours field:
        // 1:00:00.
        Assert.Equal("1:00:00", text.text);
        Assert.Equal(1f, label.CurrentValue);
    }

    [Fact]
    public void TheLoadScreenFadesInOverTheSwapLoadsTheSceneAndFadesOutWhileTheUIBlocksThePointer()
    {
        var (s, cam) = Scene();
        // The overlay image is centred and sized to the whole screen, so any pointer position hits
        // it while it is active.
        var overlay = new GameObject("Overlay", typeof(RectTransform));
        overlay.transform.SetParent(ScreenCanvas());
        overlay.transform.position = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
        ((RectTransform)overlay.transform).sizeDelta = new Vector2(Screen.width, Screen.height);
        overlay.AddComponent<Image>();
        var group = overlay.AddComponent<CanvasGroup>();
        // The overlay starts inactive. The load screen turns it on through its canvas group while
        // it is showing.
        overlay.SetActive(false);
        s.loadScreenManager.loadScreenCanvasGroup = group;
        int built = 0;
        // Every build of Minigame is counted. Its root makes the new scene active on Awake, so the
        // active scene tells which instance is current.
        SceneManager.Builders["Minigame"] = () => { built++; new GameObject("MinigameRoot").AddComponent<SetActiveSceneOnAwake>(); };
        SceneManager.LoadScene("Minigame", LoadSceneMode.Additive);
        Player.Frames(2);
        Scene old = SceneManager.GetActiveScene();
        Assert.Equal("Minigame", old.name);
        // While the overlay is inactive, the pointer at (400, 300) pixels is not over UI.
        Input.SetMousePosition(new Vector2(400f, 300f));
        Assert.False(UIBlocker.IsPointerOverUI());

        // This unloads this Minigame instance and loads the scene again behind the fade.
        s.loadScreenManager.UnloadAndLoadSceneWithFade(old);
        Player.Frame();
        Assert.True(s.loadScreenManager.IsShowing);
        Assert.True(UIBlocker.IsPointerOverUI());
        float alphaAtUnload = -1f;
        // The loop records the overlay alpha on the first frame the old scene is no longer loaded,
        // then waits until the load screen stops showing.
        Player.Until(() =>
        {
            if (alphaAtUnload < 0f && !old.isLoaded) alphaAtUnload = group.alpha;
            return !s.loadScreenManager.IsShowing;
        });
        // Alpha 1 at unload means the screen was fully covered before the swap. A second build,
        // and an active scene different from the old one, mean the scene was reloaded.
        Assert.Equal(1f, alphaAtUnload);
        Assert.Equal(2, built);
        Scene now = SceneManager.GetActiveScene();
        Assert.Equal("Minigame", now.name);
        Assert.NotEqual(old, now);
        Assert.False(overlay.activeSelf);
        Assert.False(UIBlocker.IsPointerOverUI());
    }

    [Fact]
    public void EnteringTheGameSceneSwitchesToTheStaticCameraThatHoldsItsViewAndLockedObjectsFollowTheRig()
    {
        var (s, cam) = Scene();
        var manager = s.cameraManager;
        Transform rig = cam.transform.parent;
        Assert.Same(cam, manager.mainCamera);
        Assert.Same(rig, manager.cameraRig);
        var boardCam = new GameObject("BoardCamera").AddComponent<StaticCameraController>();
        // With useCurrentPositionAsStatic off, the controller uses staticPosition (0, 2, 0) rather
        // than where its own object stands.
        boardCam.useCurrentPositionAsStatic = false;
        boardCam.staticPosition = new Vector3(0f, 2f, 0f);
        boardCam.orthographicSize = 8f;
        manager.defaultStaticCameraController = boardCam;
        var hud = new GameObject("Hud").AddComponent<LockToCameraPosition>();
        // The HUD copies only the camera's position, offset 4 units down.
        hud.lockMode = LockToCameraPosition.LockMode.position;
        hud.positionOffset = new Vector3(0f, -4f, 0f);
        var frame = new GameObject("Frame");
        // Frame is configured while inactive. When activated, it is reparented to the rig at the
        // rig's position plus its offset, and it keeps its own z.
        frame.SetActive(false);
        frame.transform.position = new Vector3(1f, 1f, 3f);
        frame.AddComponent<LockToCameraPosition>().positionOffset = new Vector3(0f, 1f, 0f);

        // Creating the game singleton switches the manager to the default static controller at
        // once.
        new GameObject("Game").AddComponent<GameSingleton>();
        Assert.Same(boardCam, manager.currentController);
        // The rig is moved away. On the next frame the controller puts it back at (0, 2, 0) with
        // size 8, and the HUD lands at (0, 2 - 4, 0) = (0, -2, 0).
        rig.position = new Vector3(5f, 5f, 0f);
        Player.Frame();
        Assert.Equal(new Vector3(0f, 2f, 0f), rig.position);
        Assert.Equal(8f, cam.orthographicSize);
        Assert.Equal(new Vector3(0f, -2f, 0f), hud.transform.position);
        frame.SetActive(true);
        Assert.Same(rig, frame.transform.parent);
        // Frame takes the rig's y of 2 plus its offset of 1, and keeps its z of 3: (0, 3, 3).
        Assert.Equal(new Vector3(0f, 3f, 3f), frame.transform.position);

        // This controller has no static position set. Switching to it leaves the rig where it was
        // just moved, (-4, 0, 0), with size 12, and the HUD follows to (-4, -4, 0).
        var overview = new GameObject("Overview").AddComponent<StaticCameraController>();
        overview.orthographicSize = 12f;
        rig.position = new Vector3(-4f, 0f, 0f);
        manager.ChangeCameraController(overview);
        Player.Frame();
        Assert.Equal(new Vector3(-4f, 0f, 0f), rig.position);
        Assert.Equal(12f, cam.orthographicSize);
        Assert.Equal(new Vector3(-4f, -4f, 0f), hud.transform.position);
    }

    [Fact]
    public void ShakesMoveTheCameraAndSettleBackAndTheScreenShakerPlaysItsFeedback()
    {
        var (s, cam) = Scene();
        // A fixed seed makes the shake's random offsets the same on every run.
        UnityEngine.Random.InitState(5);
        var shaker = cam.gameObject.AddComponent<CameraShakeSimpleScript>();
        Button("Rumble", new Vector2(1f, 1f), typeof(CustomButton)).GetComponent<CustomButton>().eventOnClick.AddListener(shaker.ShakeCamera);
        PointAt(new Vector2(1f, 1f));
        Click();
        float furthest = 0f;
        Player.Until(() =>
        {
            // This tracks the camera's largest distance from its rest local position until two
            // seconds of game time have passed.
            furthest = Mathf.Max(furthest, Vector3.Distance(cam.transform.localPosition, new Vector3(0f, 0f, -10f)));
            return Time.time > 2f;
        });
        // The shake must move between 0.01 and 0.25 units, and it must end exactly back at rest.
        Assert.InRange(furthest, 0.01f, 0.25f);
        Assert.Equal(new Vector3(0f, 0f, -10f), cam.transform.localPosition);

        MMF_Player feel = s.screenShaker.shakePlayer;
        // A 0.3 second feedback gives the player something to play. After 0.4 seconds it has
        // finished.
        feel.FeedbacksList.Add(new MMF_Feedback { FeedbackDuration = 0.3f });
        s.screenShaker.ShakeScreen(2f);
        // ShakeScreen(2) plays the feedback player once, passes 2 as the intensity, and leaves it
        // playing.
        Assert.Equal((1, 2f, true), (feel.PlayCount, feel.LastPlayIntensity, feel.IsPlaying));
        Player.Seconds(0.4f);
        Assert.False(feel.IsPlaying);
    }

    [Fact]
    public void ThePostProcessManagerStartsWithTheCRTEffectOffAndTogglesIt()
    {
        var crt = ScriptableObject.CreateInstance<CRTPostProcessFeature>();
        var data = ScriptableObject.CreateInstance<Renderer2DData>();
        data.rendererFeatures.Add(crt);
        var go = new GameObject("PostProcess");
        // The object stays inactive until rendererData is set, so the manager starts up with the
        // renderer data that holds the CRT feature.
        go.SetActive(false);
        var manager = go.AddComponent<PostProcessManager>();
        FirstScene.Set(manager, "rendererData", data);
        go.SetActive(true);
        // At startup, the manager switches the CRT feature off.
        Assert.False(crt.isActive);

        manager.EnableCRTEffect();
        Assert.True(manager.IsCRTEffectEnabled());
        manager.DisableCRTEffect();
        Assert.False(crt.isActive);
    }
}
