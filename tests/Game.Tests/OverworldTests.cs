/*
 * Tests drive the overworld through one global scene that `Scene` builds: a main camera, a
 * persistent hero and the Singleton's managers on the test's own save. Overworld scenes are built
 * on demand. `Builds` and `BuildTown` register a builder under a scene name, and a scene exists
 * only once something loads that name: `Enter`, a go-to-scene button, or the hero walking into a
 * portal or entrance trigger. The fields `s`, `camera` and `hero` are set only by `Scene`, so each
 * test calls it before `Town`, `Enter` or any use of the hero. Time passes only through
 * `Player.Frame`, `Player.Seconds` and `Player.Until`, and each test ends by checking that no
 * exception was caught in those frames.
 */
using System;
using System.Collections.Generic;
using FMOD.Studio;
using MoreMountains.Feedbacks;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using Xunit;

/// <summary>
/// The overworld: the hero walks where the player clicks, NPCs walk their waypoints, portals and entrances change
/// the overworld scene, the camera follows, time of day lights the town, sound zones fade, the museum, the buildable,
/// the shopkeeper and the town's triggers and buttons.
/// </summary>
public class OverworldTests : OwnSaveTests
{
    /// <summary>
    /// The Singleton from `FirstScene.Build`. It is set by `Scene` and is null until then.
    /// </summary>
    Singleton s;
    /// <summary>
    /// The main camera. The camera controller sits on this camera's object, so the camera test
    /// reads this transform as the moving rig.
    /// </summary>
    Camera camera;
    /// <summary>
    /// The player-controlled character, which `Scene` also hands to the overworld manager while the
    /// Singleton is built.
    /// </summary>
    OverworldCharacter hero;

    /// <summary>A blank 1x1 sprite.</summary>
    internal static Sprite Blank() => Sprite.Create(null, new Rect(0, 0, 1, 1), Vector2.zero);

    /// <summary>n blank sprites, as an animation's frames.</summary>
    internal static Sprite[] Frames(int n)
    {
        // Each frame is a separate `Blank()` sprite, so `Assert.Same` and `Assert.Contains` can
        // tell by reference which frame is showing.
        var frames = new Sprite[n];
        for (int i = 0; i < n; i++) frames[i] = Blank();
        return frames;
    }

    /// <summary>
    /// The global scene, which overworld scene changes keep: the camera (with the overworld camera controller) and the
    /// persistent hero wearing skin; and the Singleton's managers (the overworld manager's hero among them) on a fresh
    /// save, with a load screen.
    /// </summary>
    void Scene(Skin skin = null)
    {
        // The "MainCamera" tag is what `Camera.main` looks for. The z of -10 puts the camera in
        // front of the 2D plane, and the camera test checks that following the hero keeps it
        // there.
        var cameraObject = new GameObject("Main Camera") { tag = "MainCamera" };
        camera = cameraObject.AddComponent<Camera>();
        cameraObject.transform.position = new Vector3(0f, 0f, -10f);
        var heroObject = new GameObject("Hero") { tag = "Player" };
        // The hero stays inactive while its components are added and the managers and save are
        // built. It is switched on only at the end, so whatever it does on enable already sees the
        // Singleton, the save and the skin.
        heroObject.SetActive(false);
        heroObject.AddComponent<NavMeshAgent>();
        hero = heroObject.AddComponent<OverworldCharacter>();
        hero.isPlayer = true;
        heroObject.AddComponent<BoxCollider2D>().size = new Vector2(0.5f, 0.5f);
        // A 2D trigger contact needs a Rigidbody2D on one side. Kinematic lets the portal,
        // entrance and panel triggers see the hero without physics pushing it around.
        heroObject.AddComponent<Rigidbody2D>().bodyType = RigidbodyType2D.Kinematic;
        // The child renderer that the skin and facing tests read through `GetComponentInChildren`.
        new GameObject("Sprite", typeof(SpriteRenderer)).transform.SetParent(heroObject.transform);

        // The callback runs during the build, so the overworld manager has the hero as its player
        // from the start.
        s = FirstScene.Build(scene => scene.overworldManager.player = hero);
        // The controller goes on the camera's own object, so the camera transform itself is what
        // moves.
        s.overworldManager.overworldCameraController = cameraObject.AddComponent<OverworldCameraController>();
        OwnSave(s);
        // Null by default. Only the tests that pass a skin give the hero sprites to show.
        s.skinManager.currentSkin = skin;
        heroObject.SetActive(true);
        // One frame lets the newly enabled hero and the managers run their start-up before the
        // test acts.
        Player.Frame();
    }

    /// <summary>The player clicks at a world point, and a frame passes.</summary>
    static void ClickAt(Vector2 world)
    {
        // The extra frame lets the click be handled before the caller checks anything.
        RunPlayer.ClickAt(world);
        Player.Frame();
    }

    [Fact]
    public void TheHeroWalksToTheClickedPointFacingAndAnimatingItsWayInItsSkin()
    {
        // Only the down, right and right-walk sprites are set, which is all a walk due east and a
        // stop facing it need.
        var skin = ScriptableObject.CreateInstance<Skin>();
        skin.downSprite = Blank();
        skin.rightSprite = Blank();
        skin.walkRightSprites = Frames(3);
        Scene(skin);
        var sprite = hero.GetComponentInChildren<SpriteRenderer>();
        // Standing still before any click, the hero faces down.
        Assert.Same(skin.downSprite, sprite.sprite);

        // A click 4 units east, so the whole walk uses the right-facing sprites.
        ClickAt(new Vector2(4f, 0f));
        Player.Seconds(0.3f);
        // Part-way along, the shown sprite is one of the three walk frames. It is not checked
        // which one.
        Assert.Contains(sprite.sprite, skin.walkRightSprites);
        Player.Seconds(1.5f);
        Assert.Equal(4f - hero.stoppingDistance, hero.transform.position.x, 3); // stops at its stopping distance
        Assert.Same(skin.rightSprite, sprite.sprite);

        // A click on a door sends the hero to the door's own target instead.
        var door = new GameObject("Door", typeof(BoxCollider2D), typeof(OverworldClickTargetOverride));
        door.transform.position = new Vector3(4f, 3f, 0f);
        door.GetComponent<OverworldClickTargetOverride>().target = new GameObject("Step").transform;
        door.GetComponent<OverworldClickTargetOverride>().target.position = new Vector3(2f, 2f, 0f);
        // The door's default 1x1 box around (4, 3) spans 3.5 to 4.5 on x and 2.5 to 3.5 on y, so
        // (4.2, 3.2) lands on the door rather than on open ground.
        ClickAt(new Vector2(4.2f, 3.2f));
        s.pauseManager.SetPaused(true); // a pause on the way holds the hero, who walks on after it
        Player.Seconds(0.5f);
        s.pauseManager.SetPaused(false);
        // This allows up to 300 frames for the hero to come within 0.11 of the door's step target
        // at (2, 2).
        Assert.True(Player.Until(() => Vector2.Distance(hero.transform.position, new Vector2(2f, 2f)) < 0.11f, 300));

        var cape = ScriptableObject.CreateInstance<Skin>();
        cape.downSprite = Blank();
        s.skinManager.EquipSkin(cape); // a new skin shows at once, facing down
        Assert.Same(cape.downSprite, sprite.sprite);
        // `Player.Exceptions` gathers what was thrown during the simulated frames, so an error in
        // any component fails the test here.
        Assert.Empty(Player.Exceptions);
    }

    /// <summary>An overworld scene built when its name loads: its bounds and the objects made by fill.</summary>
    static void Builds(string name, Vector2 min, Vector2 max, Action<OverworldScene> fill = null)
    {
        // The builder is keyed by scene name, so registering the same name again replaces the
        // earlier builder. Nothing is made until that name loads.
        SceneManager.Builders[name] = () =>
        {
            // The root object carries the scene's name, which is what `Enter` and the tests
            // compare against `currentScene.name`.
            var scene = new GameObject(name).AddComponent<OverworldScene>();
            scene.min = min;
            scene.max = max;
            // Fill runs after the bounds are set and can parent its objects to the scene root.
            fill?.Invoke(scene);
        };
    }

    /// <summary>
    /// The parent is set before the position, so the position given is in world space whatever the
    /// parent's transform is.
    /// </summary>
    static T Place<T>(string name, Vector2 position, Transform parent) where T : Component
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent);
        go.transform.position = position;
        return go.AddComponent<T>();
    }

    /// <summary>
    /// This makes a trigger box of the given size and puts T on the same object, so T receives that
    /// trigger's contacts.
    /// </summary>
    static T Zone<T>(string name, Vector2 position, Vector2 size, Transform parent) where T : Component
    {
        var box = Place<BoxCollider2D>(name, position, parent);
        box.size = size;
        box.isTrigger = true;
        return box.gameObject.AddComponent<T>();
    }

    /// <summary>Goes to the scene's spawn point as the overworld does, and waits until it is current.</summary>
    void Enter(string scene, string spawn)
    {
        // The scene change goes through the same entry point the overworld uses, by scene name and
        // spawn id.
        s.overworldManager.ChangeSceneBySpawn(scene, spawn);
        // This waits up to 120 frames for the load and fails if the scene never becomes current.
        Assert.True(Player.Until(() => s.overworldManager.currentScene != null && s.overworldManager.currentScene.name == scene, 120));
    }

    /// <summary>The town (40 by 20, a "Center" spawn point at the origin) with the objects fill makes, built when it
    /// loads.</summary>
    static void BuildTown(Action<Transform> fill)
        => Builds("Town", new Vector2(-20f, -10f), new Vector2(20f, 10f), town =>
        {
            // The spawn id matches the "Center" that `Town` enters by.
            Place<OverworldSpawnPoint>("Center", Vector2.zero, town.transform).spawnId = "Center";
            fill(town.transform);
        });

    /// <summary>Builds the town with fill's objects and goes to its center.</summary>
    void Town(Action<Transform> fill)
    {
        BuildTown(fill);
        Enter("Town", "Center");
    }

    [Fact]
    public void TheGoToSceneButtonPortalsAndEntrancesChangeTheSceneAndPlaceTheHero()
    {
        Scene();
        // House is an Inside scene. The test later checks that the hero's sprite takes this
        // material there.
        hero.insideMaterial = new Material((Shader)null);
        BuildTown(town =>
        {
            // A 1x1 portal at (6, 0) sends the hero to the "Door" spawn in House.
            var portal = Zone<OverworldScenePortal>("ToHouse", new Vector2(6f, 0f), Vector2.one, town);
            portal.targetSceneName = "House";
            portal.targetSpawnId = "Door";
        });
        Builds("House", new Vector2(-5f, -5f), new Vector2(5f, 5f), house =>
        {
            house.environmentMode = OverworldScene.EnvironmentMode.Inside;
            // The door spawn sits at (0, -3) in House, facing up.
            var door = Place<OverworldSpawnPoint>("Door", new Vector2(0f, -3f), house.transform);
            door.spawnId = "Door";
            door.facingHint = Vector2.up;
            // The exit trigger is a 2 by 0.5 strip at (0, -4.5). It sends the hero to town at (6,
            // -1) and then one unit further down.
            var exit = Zone<OverworldBuildingEntranceTrigger>("Exit", new Vector2(0f, -4.5f), new Vector2(2f, 0.5f), house.transform);
            exit.sceneToLoad = "Town";
            exit.spawnPos = new Vector2(6f, -1f);
            exit.targetPosDelta = Vector2.down;
        });
        // The map panel is open first, because the button must close it.
        var map = MetaTests.Panel<MenuPanel>(s.menuManager, "Map");
        s.menuManager.ShowPanel("Map");
        var button = new GameObject("GoToTown").AddComponent<GoToOverworldSceneButton>();
        button.sceneName = "Town";
        button.spawnPointName = "Center";

        // Pressing the go-to button hides the map, loads Town, and puts the hero on the Center
        // spawn at the origin.
        button.ButtonDown();
        Assert.False(map.gameObject.activeSelf);
        Assert.True(Player.Until(() => s.overworldManager.currentScene != null, 120));
        // The builder's root object lives in a Unity scene named after the loaded name.
        Assert.Equal("Town", s.overworldManager.currentScene.gameObject.scene.name);
        Assert.True(s.overworldManager.IsInOverworld());
        Assert.Equal(Vector3.zero, hero.transform.position);

        Player.Seconds(1f);
        // Clicking on the portal walks the hero into its trigger, which loads House.
        ClickAt(new Vector2(6f, 0f));
        Assert.True(Player.Until(() => s.overworldManager.currentScene.name == "House", 600));
        // The hero is placed exactly on the door spawn, not somewhere near it.
        Assert.Equal(new Vector3(0f, -3f, 0f), hero.transform.position);
        Assert.Same(hero.insideMaterial, hero.GetComponentInChildren<SpriteRenderer>().sharedMaterial);
        Player.Seconds(1f);
        Assert.Null(GameObject.Find("ToHouse")); // the town is unloaded
        // A kinematic body that is not the hero, placed in the exit strip, must leave the scene
        // unchanged.
        var cat = new GameObject("Cat", typeof(CircleCollider2D), typeof(Rigidbody2D));
        cat.GetComponent<Rigidbody2D>().bodyType = RigidbodyType2D.Kinematic;
        cat.transform.position = new Vector3(0f, -4.5f, 0f); // only the hero goes out through the door
        Player.Seconds(0.5f);
        Assert.Equal("House", s.overworldManager.currentScene.name);
        UnityEngine.Object.Destroy(cat);

        ClickAt(new Vector2(0f, -4.5f)); // out through the door: back in town at the entrance, a step further down
        Assert.True(Player.Until(() => s.overworldManager.currentScene.name == "Town", 600));
        Assert.Equal(new Vector3(6f, -1f, 0f), hero.transform.position);
        Player.Seconds(1f);
        // Worked example: the hero arrives at y = -1, and `targetPosDelta` (0, -1) gives a target
        // at y = -2. The hero stops short by its stopping distance, which leaves y = -2 +
        // stoppingDistance.
        Assert.Equal(-2f + hero.stoppingDistance, hero.transform.position.y, 3);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void TheCameraFollowsTheHeroWithinTheSceneAndBlendsToItsZones()
    {
        Scene();
        Town(town =>
        {
            // The pier zone is a 2x2 box at (-6, 0) with size 3 and offset (0, 1). The field zone
            // is a 2x2 box at (-2, -6) with size 11.
            var pier = Zone<OverworldCameraZone>("Pier", new Vector2(-6f, 0f), new Vector2(2f, 2f), town);
            pier.cameraOrthographicSize = 3f;
            pier.cameraOffset = new Vector2(0f, 1f);
            Zone<OverworldCameraZone>("Field", new Vector2(-2f, -6f), new Vector2(2f, 2f), town).cameraOrthographicSize = 11f;
        });
        Transform rig = camera.transform;

        ClickAt(new Vector2(8f, 0f));
        Player.Seconds(3f);
        // Out in the open, the camera centres on the hero, which stopped at 8 minus its stopping
        // distance.
        Assert.Equal(8f - hero.stoppingDistance, rig.position.x, 2);
        ClickAt(new Vector2(16f, 0f)); // the view stops at the town's east edge
        Player.Seconds(3f);
        // Worked example: with Unity's default orthographic size of 5, half the view width is 5 *
        // aspect. The town's east edge is at 20, so the camera's x is held at 20 - 5 * aspect.
        Assert.Equal(20f - 5f * camera.aspect, rig.position.x, 3);
        Assert.Equal(-10f, rig.position.z);

        hero.SetTargetPosition(new Vector2(-6f, 0f)); // into the pier's zone: closer in, looking a little higher
        Player.Seconds(6f);
        // Inside the pier zone the size blends to 3 and the y to 0 + 1 from the zone's offset.
        Assert.Equal(3f, camera.orthographicSize, 2);
        Assert.Equal(1f, rig.position.y, 2);
        hero.SetTargetPosition(new Vector2(-2f, 0f));
        Player.Seconds(3f);
        // Out of the zone again, the view returns to size 5 with no offset.
        Assert.Equal(5f, camera.orthographicSize, 2);
        Assert.Equal(0f, rig.position.y, 2);
        hero.SetTargetPosition(new Vector2(-2f, -6f)); // a view taller than the town is centred on it
        Player.Seconds(6f);
        // Worked example: a size of 11 gives a view 22 tall, and the town spans only 20 (-10 to
        // 10). The camera is centred at y = 0 rather than following the hero to -6.
        Assert.Equal(11f, camera.orthographicSize, 2);
        Assert.Equal(0f, rig.position.y, 2);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void ANpcWalksItsWaypointLoopHoldingAtEachWaypoint()
    {
        Scene();
        var looks = ScriptableObject.CreateInstance<DialogueCharacter>();
        looks.sprite = Blank();
        looks.leftSprite = Blank();
        looks.rightSprite = Blank();
        Town(town =>
        {
            // The Well is at (-3, 4) and the Gate at (3, 4), 6 units apart.
            var well = Place<NPCWaypoint>("Well", new Vector2(-3f, 4f), town);
            var gate = Place<NPCWaypoint>("Gate", new Vector2(3f, 4f), town);
            well.waypointName = "Well";
            gate.waypointName = "Gate";
            var npcObject = new GameObject("Baker", typeof(NavMeshAgent));
            npcObject.SetActive(false);
            npcObject.transform.SetParent(town);
            // The baker starts at the well.
            npcObject.transform.position = well.transform.position;
            new GameObject("Sprite", typeof(SpriteRenderer)).transform.SetParent(npcObject.transform);
            var npc = npcObject.AddComponent<OverworldNPC>();
            npc.character = looks;
            npc.movementType = OverworldNPC.MovementType.WayPointLoop;
            // The loop lists the gate first, so the first leg goes east to the gate.
            npc.waypointLoop = new[] { gate, well };
            npc.waypointLoopSpeed = 2f;
            npc.waypointHoldTime = 1f;
            npcObject.SetActive(true);
        });
        var baker = GameObject.Find("Baker").transform;
        var sprite = baker.GetComponentInChildren<SpriteRenderer>();

        // Worked example: after 1 s at 2 units a second, x = -3 + 2 = -1, facing right.
        Player.Seconds(1f);
        Assert.Equal(-1f, baker.position.x, 1); // two units a second toward the gate
        Assert.Same(looks.rightSprite, sprite.sprite);
        // The leg to the gate takes 6 / 2 = 3 s. At 3.5 s the baker is holding at the gate in its
        // front-facing sprite, just short by its stopping distance.
        Player.Seconds(2.5f);
        Assert.InRange(baker.position.x, 3f - 0.15f, 3f - 0.1f); // at the gate (within its stopping distance), holding
        Assert.Same(looks.sprite, sprite.sprite);
        // At 5 s the 3 s walk and the 1 s hold are over, so the baker has walked about a second
        // back west, facing left.
        Player.Seconds(1.5f);
        Assert.True(baker.position.x < 2.5f); // back toward the well
        Assert.Same(looks.leftSprite, sprite.sprite);
        // The manager's list is Well then Gate. That is the order the waypoints were made in the
        // town, not the gate-first loop order.
        Assert.Equal(new[] { "Well", "Gate" }, s.overworldManager.npcWaypoints.ConvertAll(w => w.waypointName));
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void TimeOfDayRunsOnFromTheSavedHourLightingLampsAtNightAndSavingEachNewDay()
    {
        Scene();
        // The saved clock is 17:00 on day 3.
        s.saveManager.SetTimeOfDayHour(17f);
        s.saveManager.SetDayNumber(3);
        var clock = s.timeOfDayManager;
        clock.useTimeOfDay = clock.autoAdvanceTimeOfDay = true;
        clock.secondsPerDay = 24f; // an hour a second
        // The save is loaded again so the clock starts from the hour and day just set.
        s.saveManager.LoadFromDisk();
        Light2D lamp = null;
        GameObject stall = null;
        Town(town =>
        {
            // A lamp driven by the clock.
            lamp = Place<Light2D>("Lamp", new Vector2(2f, 2f), town);
            lamp.gameObject.AddComponent<TimeOfDayLight>();
            stall = new GameObject("Stall");
            // The market shows the stall from 6:00 to 18:00. The stall is not parented to the
            // town.
            var market = Place<TimeOfDayActivator>("Market", Vector2.zero, town);
            market.activateHour = 6f;
            market.deactivateHour = 18f;
            market.targets.Add(stall);
        });
        Player.Frame();
        // Just after 17:00 the lamp is off and the stall is on.
        Assert.InRange(clock.timeOfDayHour, 17f, 17.5f); // on from the saved hour
        Assert.Equal(0f, lamp.intensity);
        Assert.True(stall.activeSelf);

        // Worked example: 1 s is one hour, taking the clock from about 17 to just past 18. The
        // stall turns off and the lamp goes to 1.
        Player.Seconds(1f); // past six in the evening
        Assert.Equal(1f, lamp.intensity);
        Assert.False(stall.activeSelf);
        // 6.5 more hours takes the clock from just past 18 to past 24, so the day becomes 4 and is
        // written to the save.
        Player.Seconds(6.5f); // past midnight: a new day, kept in the save
        Assert.Equal(4, clock.dayNumber);
        Assert.Equal(4, s.saveManager.GetDayNumber());
        // 6.5 more hours passes 6:00 in the morning, so the stall is back and the lamp is off.
        Player.Seconds(6.5f);
        Assert.True(stall.activeSelf); // morning
        Assert.Equal(0f, lamp.intensity);

        clock.enabled = false; // leaving keeps the hour too
        Assert.Equal(clock.timeOfDayHour, s.saveManager.GetTimeOfDayHour());
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void TheFountainsSoundAndTheMusicsMuffleFadeWithTheHerosDistance()
    {
        Scene();
        OverworldSFXZoneFader fountain = null;
        Town(town =>
        {
            // The town's music event, whose "Muffle" parameter the beach fader drives.
            town.GetComponent<OverworldScene>().music = MusicTests.Event("event:/Music/Town");
            var fountainObject = new GameObject("Fountain");
            fountainObject.SetActive(false);
            fountainObject.transform.SetParent(town);
            fountain = fountainObject.AddComponent<OverworldSFXZoneFader>();
            // The fountain plays at volume 0.5 inside radius 2 and falls to 0 over a further 4
            // units.
            fountain.sfxInfo = new SFXInfo { sfx = MusicTests.Event("event:/SFX/Fountain"), vol = 0.5f };
            fountain.radius = 2f;
            fountain.falloffDistance = 4f;
            fountainObject.SetActive(true);
            // Muffle runs along the line from the origin (start) to the "Sea" point at (10, 0).
            var muffle = Place<OverworldFmodParameterFader>("Beach", Vector2.zero, town);
            muffle.parameterName = "Muffle";
            muffle.startPoint = muffle.transform;
            muffle.endPoint = Place<Transform>("Sea", new Vector2(10f, 0f), town);
            muffle.smoothSpeed = 0f;
        });
        // `FirstScene.Get` reads the private event instances by field name, so the test can query
        // the live FMOD values.
        var splash = (EventInstance)FirstScene.Get(fountain, "_eventInstance");
        var music = (EventInstance)FirstScene.Get(s.musicManager, "musicInstance");
        Player.Seconds(1f);
        splash.getVolume(out float volume);
        // The hero is at the origin, within radius 2, so the fountain plays at its full 0.5.
        Assert.Equal(0.5f, volume); // full inside the radius

        hero.SetTargetPosition(new Vector2(4.1f, 0f)); // halfway through the falloff
        Player.Seconds(2f);
        splash.getVolume(out volume);
        // Worked example: at a distance of 4 the hero is 2 into the 4-unit falloff, so volume =
        // 0.5 * (1 - 2/4) = 0.25. Along the 10-unit beach line, Muffle = 4 / 10 = 0.4.
        Assert.Equal(0.25f, volume, 3);
        music.getParameterByName("Muffle", out float muffled);
        Assert.Equal(0.4f, muffled, 3);
        // Near x = 12 the hero is past radius plus falloff (6), so the fountain is silent. It is
        // also past the sea end at 10, so Muffle holds at 1.
        hero.SetTargetPosition(new Vector2(12.1f, 0f));
        Player.Seconds(3f);
        splash.getVolume(out volume);
        Assert.Equal(0f, volume);
        music.getParameterByName("Muffle", out muffled);
        Assert.Equal(1f, muffled);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void TheMuseumShowsThePetsAndChaosCabbagesOfTheRecordedClearsWithTheirBestDifficulty()
    {
        // These localized strings are what the museum exhibits show, checked through their text.
        LocalizationSettings.StringDatabase.AddEntry("UI", "en", "difficulty.Medium", "Medium");
        LocalizationSettings.StringDatabase.AddEntry("UI", "en", "difficulty.Hard", "Hard");
        LocalizationSettings.StringDatabase.AddEntry("Common", "en", "pet.singular", "Pet");
        LocalizationSettings.StringDatabase.AddEntry("Museum", "en", "best", "Best clear: {object}");
        Scene();
        var meadow = ScriptableObject.CreateInstance<RunData>();
        meadow.runDataName = "meadow";
        var hen = ScriptableObject.CreateInstance<PetDefinition>();
        hen.dataName = "hen";
        hen.displayName = "Hen";
        hen.downSprite = Blank();
        var cat = ScriptableObject.CreateInstance<PetDefinition>();
        cat.dataName = "cat";
        var feathers = ScriptableObject.CreateInstance<ChaosCabbageSO>();
        feathers.dataName = "cc_hen";
        feathers.displayName = "Feathers";
        // Two hen clears are recorded on meadow, the second with the cc_hen chaos cabbage. The
        // cat's only clear is a demo one.
        s.saveManager.RecordRun("meadow", "hen", 2, null, 600f, 1000, false, false);
        s.saveManager.RecordRun("meadow", "hen", 3, new List<string> { "cc_hen" }, 900f, 5000, false, false);
        s.saveManager.RecordRun("meadow", "cat", 3, null, 100f, 100, true, false); // a demo clear does not count
        Light2D cleared = null;
        Builds("Museum", new Vector2(-10f, -5f), new Vector2(10f, 5f), museum =>
        {
            Place<OverworldSpawnPoint>("Entrance", Vector2.zero, museum.transform).spawnId = "Entrance";
            // The meadow statue's light starts off. A counted clear of meadow must switch it on.
            var statue = Place<SpriteRenderer>("MeadowStatue", new Vector2(0f, 3f), museum.transform);
            cleared = statue.gameObject.AddComponent<Light2D>();
            cleared.enabled = false;
            var managerObject = new GameObject("Museum");
            // The manager stays inactive until every reference is filled, then is activated inside
            // the builder, before `Enter` returns.
            managerObject.SetActive(false);
            managerObject.transform.SetParent(museum.transform);
            var manager = managerObject.AddComponent<MuseumManager>();
            manager.petDatabase = ScriptableObject.CreateInstance<PetDatabase>();
            manager.petDatabase.allPets = new List<PetDefinition> { hen, cat };
            manager.chaosCabbageCollection = ScriptableObject.CreateInstance<ChaosCabbageCollection>();
            manager.chaosCabbageCollection.chaosCabbages = new List<ChaosCabbageSO> { feathers };
            manager.statues.Add(new MuseumManager.RunStatueInfo { runData = meadow, statueRenderer = statue, clearedLight = cleared });
            // One prefab serves both pet and chaos-cabbage exhibits.
            manager.petMuseumHoverablePrefab = manager.chaosMuseumHoverablePrefab =
                Player.Prefab("Exhibit", typeof(SpriteRenderer), typeof(HoverableComponent), typeof(MuseumHoverable)).GetComponent<MuseumHoverable>();
            // The `{object}` slot of "Best clear: {object}" is filled with the best difficulty's
            // name, giving "Best clear: Hard".
            manager.hardestDifficultyDesc = new SmartDescription { templateLoc = new LocalizedString("Museum", "best") };
            manager.hardMaterial = new Material((Shader)null);
            managerObject.SetActive(true);
        });
        Enter("Museum", "Entrance");

        Assert.True(cleared.enabled);
        // Exhibits are named by kind, run and data name, which is how the test finds them.
        var henExhibit = GameObject.Find("PetStatue_meadow_hen").GetComponent<HoverableComponent>();
        Assert.Equal("Hen", henExhibit.title);
        Assert.Equal("Pet", henExhibit.type);
        Assert.Equal("Best clear: Hard", henExhibit.description);
        Assert.Same(hen.downSprite, henExhibit.GetComponent<SpriteRenderer>().sprite);
        // The cat's exhibit exists as a child of the statue but stays inactive.
        Assert.False(cleared.transform.Find("PetStatue_meadow_cat").gameObject.activeSelf); // no clear with the cat
        var feathersExhibit = GameObject.Find("ChaosStatue_meadow_cc_hen").GetComponent<HoverableComponent>();
        Assert.Equal("Feathers", feathersExhibit.title);
        // The cabbage's exhibit uses the hard material.
        Assert.Same(s.overworldManager.currentScene.GetComponentInChildren<MuseumManager>().hardMaterial, feathersExhibit.GetComponent<SpriteRenderer>().sharedMaterial);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void TheBuildableShowsTheStageTheSaveHasReachedAndTheNextWhenItsStepIsSaved()
    {
        Scene();
        // The bridge's progress is a saved int that starts at 1.
        var step = ScriptableObject.CreateInstance<SavedIntVariable>();
        step.dataName = "bridge";
        step.SetValue(1);
        // A pool of five Dust objects, used as each stage's effect.
        var dust = GameScene.Pooled(s.objectPoolManager, Player.Prefab("Dust"), 5);
        var stages = new GameObject[3];
        Buildable bridge = null;
        Town(town =>
        {
            var bridgeObject = new GameObject("Bridge", typeof(BoxCollider2D));
            bridgeObject.SetActive(false);
            bridgeObject.transform.SetParent(town);
            bridge = bridgeObject.AddComponent<Buildable>();
            bridge.stepSavedInt = step;
            for (int i = 0; i < stages.Length; i++)
            {
                stages[i] = new GameObject("Stage " + i);
                stages[i].transform.SetParent(bridgeObject.transform);
                bridge.stages.Add(new Buildable.Stage { stageObject = stages[i], vfx = dust });
            }
            bridgeObject.SetActive(true);
        });
        // With the step at 1, only stage 1 shows. Loading plays no effect, and `GameObject.Find`
        // sees only active objects, so no Dust is active.
        Assert.Equal(new[] { false, true, false }, Array.ConvertAll(stages, g => g.activeSelf));
        Assert.Null(GameObject.Find("Dust"));

        step.SetValue(2); // as the story's saved-int task does
        // Moving to step 2 swaps the shown stage, plays the dust effect and shakes the screen
        // once.
        Assert.Equal(new[] { false, false, true }, Array.ConvertAll(stages, g => g.activeSelf));
        Assert.NotNull(GameObject.Find("Dust"));
        Assert.Equal(1, s.screenShaker.shakePlayer.PlayCount);

        step.SetValue(0);
        Assert.True(bridge.TryBuildOneStep()); // a free step: one shake for it, not two
        Assert.Equal(1, step.GetValue());
        // `PlayCount` keeps counting across the test: it was 1 after the stage-2 change and is 3
        // after the reset to 0 and the built step.
        Assert.Equal(3, s.screenShaker.shakePlayer.PlayCount);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void TheShopkeeperCheersWhenAnItemIsBoughtThenIdlesAgain()
    {
        Scene();
        var keeperObject = new GameObject("Shopkeeper", typeof(SpriteRenderer), typeof(MMF_Player));
        keeperObject.SetActive(false);
        var keeper = keeperObject.AddComponent<ShopKeeperSpriteController>();
        keeper.purchaseFeedback = keeperObject.GetComponent<MMF_Player>();
        // Idle has two frames 0.5 s apart. The cheer has two frames 0.25 s apart.
        keeper.idleAnimation = new ShopKeeperSpriteController.AnimationInfo { sprites = Frames(2), timeBetweenFrames = 0.5f };
        var cheer = new ShopKeeperSpriteController.AnimationInfo { sprites = Frames(2), timeBetweenFrames = 0.25f };
        keeper.itemPurchasedAnimations.Add(cheer);
        keeperObject.SetActive(true);
        var sprite = keeperObject.GetComponent<SpriteRenderer>();
        Player.Seconds(0.6f);
        // After 0.6 s, idle has moved past its first 0.5 s frame onto the second.
        Assert.Same(keeper.idleAnimation.sprites[1], sprite.sprite);

        // An empty inventory slot to buy into.
        var bag = new GameObject("ItemSlot").AddComponent<ItemSlot>();
        s.itemManager.itemSlots.Add(bag);
        var jam = s.itemManager.GenerateItemWithWrapper(Player.Prefab("Jam", typeof(Item)).GetComponent<Item>(), Vector2.zero);
        // Jam sits on a separate shelf slot priced at 3, with 5 coins in hand, so moving it to the
        // bag is a purchase the player can afford.
        s.itemManager.AddItemToSlot(jam, new GameObject("Shelf").AddComponent<ItemSlot>());
        jam.purchasable = true;
        jam.price = 3;
        s.playerStats.coins = 5;
        Assert.True(s.itemManager.TryMoveItem(jam, bag)); // bought
        Assert.Equal(1, keeper.purchaseFeedback.PlayCount);
        // A purchase plays the feedback once and starts the cheer on its first frame.
        Assert.Same(cheer.sprites[0], sprite.sprite);
        Player.Seconds(0.3f);
        // 0.3 s is past the cheer's 0.25 s frame time, so the second frame shows.
        Assert.Same(cheer.sprites[1], sprite.sprite);
        Player.Seconds(0.3f);
        // After another 0.3 s the cheer is over, and idle starts again from its first frame.
        Assert.Same(keeper.idleAnimation.sprites[0], sprite.sprite);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void StoppingOnTheNoticeBoardOrAtTheTailorOpensItsPanel()
    {
        Scene();
        var quests = MetaTests.Panel<MenuPanel>(s.menuManager, "Quests");
        var shop = s.menuManager.appearanceShopPanel = MetaTests.Panel<AppearanceShopPanel>(s.menuManager, "AppearanceShop");
        var hat = ScriptableObject.CreateInstance<Skin>();
        var skins = ScriptableObject.CreateInstance<SkinDatabase>();
        skins.skinInfos.Add(new SkinDatabase.SkinInfo { skin = hat });
        Town(town =>
        {
            // The notice board at (4, 0) opens the Quests panel. The tailor at (-4, 0) opens the
            // appearance shop with the given skins.
            Zone<OW_MenuPanelTrigger>("NoticeBoard", new Vector2(4f, 0f), Vector2.one, town).menuPanelName = "Quests";
            Zone<AppearanceShopTrigger>("Tailor", new Vector2(-4f, 0f), Vector2.one, town).skinDatabase = skins;
        });
        Player.Seconds(1f);

        hero.SetTargetPosition(new Vector2(8f, 0f)); // walking past the board opens nothing
        Player.Seconds(2f);
        Assert.False(quests.gameObject.activeSelf);
        // Clicking on the board sends the hero there, and stopping there opens Quests.
        ClickAt(new Vector2(4f, 0f));
        Player.Seconds(1.5f);
        Assert.True(quests.gameObject.activeSelf);
        Vector3 stoppedAt = hero.transform.position;
        Player.Seconds(0.5f);
        // The hero stays where it stopped instead of walking on into the board.
        Assert.Equal(stoppedAt, hero.transform.position); // stopped at the board's edge

        ClickAt(new Vector2(-4f, 0f));
        Player.Seconds(2.5f);
        Assert.True(shop.gameObject.activeSelf);
        // The shop offers exactly the skins in the tailor's database.
        Assert.Equal(new[] { hat }, shop.skinsOnSale);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void SkinAndCharacterSpritesFaceThePointerOrTheirPoint()
    {
        var skin = ScriptableObject.CreateInstance<Skin>();
        skin.upSprite = Blank();
        skin.leftSprite = Blank();
        skin.rightSprite = Blank();
        Scene(skin);
        var mirror = new GameObject("Mirror");
        mirror.SetActive(false);
        mirror.AddComponent<SpriteRenderer>();
        // The mirror turns to face the pointer using the hero's skin sprites.
        mirror.AddComponent<CharacterSkinSprite>().spriteDir = CharacterSkinSprite.SpriteDir.faceCursor;
        mirror.SetActive(true);
        var looks = ScriptableObject.CreateInstance<DialogueCharacter>();
        looks.upSprite = Blank();
        looks.chibiSprite = Blank();
        var guard = new GameObject("Guard");
        guard.SetActive(false);
        guard.transform.position = new Vector3(0f, -2f, 0f);
        guard.AddComponent<SpriteRenderer>();
        var guardSprite = guard.AddComponent<CharacterTopDownSprite>();
        guardSprite.character = looks;
        // The guard at (0, -2) faces whatever world point it is given.
        guardSprite.spriteDir = CharacterTopDownSprite.SpriteDir.faceWorldPosition;
        guard.SetActive(true);

        // The pointer at (-3, 1) lies mostly to the mirror's left, since 3 is greater than 1, so
        // the left sprite shows.
        RunPlayer.PointAt(new Vector2(-3f, 1f));
        Player.Frames(2);
        Assert.Same(skin.leftSprite, mirror.GetComponent<SpriteRenderer>().sprite);
        // At (1, 3) the pointer lies mostly above, so the up sprite shows.
        RunPlayer.PointAt(new Vector2(1f, 3f));
        Player.Frames(2);
        Assert.Same(skin.upSprite, mirror.GetComponent<SpriteRenderer>().sprite);

        // (0, 5) is straight above the guard at (0, -2), so the up sprite shows.
        guardSprite.worldPositionToFace = new Vector3(0f, 5f, 0f);
        Player.Frame();
        Assert.Same(looks.upSprite, guard.GetComponent<SpriteRenderer>().sprite);
        guardSprite.worldPositionToFace = new Vector3(-4f, -2f, 0f); // no left sprite: the chibi one
        Player.Frame();
        Assert.Same(looks.chibiSprite, guard.GetComponent<SpriteRenderer>().sprite);
        Assert.Empty(Player.Exceptions);
    }
}
