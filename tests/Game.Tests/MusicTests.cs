/*
 * Exercises the music systems by building the first scene's managers and driving them frame by
 * frame through Player. MusicManager derives beats from a song's listed tempo and its FMOD
 * instance's timeline, and these beats drive bouncing props, spawners and dances. FMOD events are
 * checked by comparing their Guids with the instances recorded in RuntimeManager.Instances. The
 * MIDI helpers build charts byte by byte for the parser and for the rhythm board. On that board,
 * the metronome's effect spawns hit targets, and mouse clicks are judged against them.
 */
using System.Collections.Generic;
using System.Linq;
using FMODUnity;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

/// <summary>
/// Music: the MusicManager's beats, taken from the song's tempo and its instance's timeline, drive the dancing props;
/// the rhythm mode charts a song's MIDI into hit targets and judges clicks; the DJ; the sound players.
/// </summary>
public class MusicTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so the player state is reset before every test
    /// and nothing carries over from earlier tests.
    /// </summary>
    public MusicTests() => Player.Reset();

    [Fact]
    public void PropBouncesToTheSongsBeatOnlyInDanceMode()
    {
        var music = FirstScene.Build().musicManager;
        var song = Event("event:/Music/Overworld");
        music.songs.Add(new MusicManager.SongInfo { music = song, bpm = 150f });
        int beats = 0;
        music.MusicBeatEvent += () => beats++;

        var prop = new GameObject("Stage");
        // Components added while the object is inactive are configured (amplitude here) before
        // activation runs their setup.
        prop.SetActive(false);
        prop.AddComponent<BounceToBeat>().amplitude = 1f;
        prop.SetActive(true);

        music.ChangeMusic(song, true, false);
        Player.Seconds(2.05f);
        // At 150 BPM a beat lasts 60/150 = 0.4 s, so 2.05 s holds six beats when the first beat
        // falls at 0.
        Assert.Equal(6, beats); // 0, 0.4, 0.8, 1.2, 1.6 and 2.0 s at 150 BPM
        Assert.Equal(0.4f, music.GetBeatPeriodSeconds(), 4);
        // Beats alone leave the prop still; it bounces only once dance mode is on, and stopping
        // dance mode returns it to 0 at once.
        Assert.Equal(0f, prop.transform.localPosition.y);

        music.StartDanceMode();
        Player.Seconds(0.5f);
        Assert.InRange(prop.transform.localPosition.y, 0.01f, 1f);

        music.StopDanceMode();
        Assert.Equal(0f, prop.transform.localPosition.y);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void TheMusicChangesSongsAndRaisesEachSongsMarkersAsItsTimelinePassesThem()
    {
        var music = FirstScene.Build().musicManager;
        EventReference intro = Event("event:/Music/Intro"), boss = Event("event:/Music/Boss");
        music.songs.Add(new MusicManager.SongInfo { music = intro, bpm = 100f, markers = {
            new MusicManager.TimelineMarker { name = "IntroHit", seconds = 0.5f }, new MusicManager.TimelineMarker { name = "Drop", seconds = 1f } } });
        var marks = new List<string>();
        var changes = new List<EventReference>();
        music.OnTimelineMarker += marks.Add;
        music.OnMusicChanged += changes.Add;

        // Intro is listed at 100 BPM, so its beat period is 60/100 = 0.6 s, and both markers (0.5
        // s and 1 s) are passed within 1.2 s.
        music.ChangeMusic(intro);
        Player.Seconds(1.2f);
        music.ChangeMusic(intro); // the same song goes on
        Assert.Equal(new[] { "IntroHit", "Drop" }, marks);
        // The repeated ChangeMusic call kept the timeline running, because 1.2 s is still
        // reported.
        Assert.Equal(1.2f, music.GetTimelineSeconds(), 1);
        Assert.Equal(0.6f, music.GetBeatPeriodSeconds(), 4);

        music.ChangeMusic(intro, true, true); // restarted: its markers come again
        Player.Seconds(0.6f);
        // After the restart only 0.6 s has played, so IntroHit (0.5 s) is raised again but Drop (1
        // s) is not.
        Assert.Equal(new[] { "IntroHit", "Drop", "IntroHit" }, marks);
        music.ChangeMusic(boss);
        // The second instance recorded is the restarted intro, because the repeated call made no
        // new instance.
        FMOD.Studio.EventInstance old = RuntimeManager.Instances[1].instance;
        Assert.False(old.isValid()); // stopped and released
        Assert.Equal(boss.Guid, music.GetCurrentEvent().Guid);
        Assert.Equal(0.5f, music.GetBeatPeriodSeconds(), 4); // not listed: the default 120 BPM
        Player.Seconds(0.3f);
        // The song's DSP clock starts from zero for the new song, so 0.3 s of boss gives 0.3.
        Assert.Equal(0.3f, music.GetSongDSPSeconds(), 1);

        music.StopMusic(false);
        // With nothing playing there is no beat, so the period is 0 rather than the 120 BPM
        // default.
        Assert.Equal(0f, music.GetBeatPeriodSeconds());
        // The changes list holds four entries: intro, intro, boss, and a default reference for the
        // stop. Only the restart adds the second intro.
        Assert.Equal(new[] { intro.Guid, intro.Guid, boss.Guid, default }, changes.Select(c => c.Guid));
        Assert.Equal(3, marks.Count);
    }

    /// <summary>The first scene's managers with a song of the given tempo playing.</summary>
    static Singleton Playing(float bpm)
    {
        // Starts the song straight away, so callers measure time from the song's start.
        Singleton s = FirstScene.Build();
        EventReference song = Event("event:/Music/Club");
        s.musicManager.songs.Add(new MusicManager.SongInfo { music = song, bpm = bpm });
        s.musicManager.ChangeMusic(song);
        return s;
    }

    [Fact]
    public void AnOffsetterStaggersTheBeatsOfTheBouncersUnderIt()
    {
        var music = Playing(120f).musicManager;
        music.StartDanceMode();
        var row = new GameObject("Row");
        row.SetActive(false);
        // Each bouncer gets a linear curve, so its height equals its beat fraction times its
        // amplitude, and the offsets can be read straight from the heights.
        var bouncers = new BounceToBeat[2];
        for (int i = 0; i < 2; i++)
        {
            var child = new GameObject("Bouncer " + i);
            child.transform.SetParent(row.transform);
            bouncers[i] = child.AddComponent<BounceToBeat>();
            bouncers[i].amplitude = 1f;
            bouncers[i].bounceCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);
        }
        // The offsetter is added before the row is activated, so it sees both children when it
        // sets them up.
        row.AddComponent<BPMOffsetter>().offsetPerObject = 0.5f;
        row.SetActive(true);

        // At 120 BPM a beat lasts 0.5 s, so at 0.6 s the first bouncer is at fraction 0.2 (height
        // 0.2). The second is shifted by half a beat, which gives 0.7.
        Player.Seconds(0.6f); // 0.1 s, a fifth of a beat, past the beat at 0.5 s
        float first = bouncers[0].transform.localPosition.y, second = bouncers[1].transform.localPosition.y;
        Assert.InRange(first, 0.1f, 0.3f);
        Assert.Equal(first + 0.5f, second, 2); // half a beat ahead
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void ASpeakerInTheDanceZoneSpawnsANoteOnEachBeatThatPlaysItsSoundWhereItAppears()
    {
        Singleton s = Playing(120f);
        EventReference pop = Event("event:/SFX/NotePop");
        var note = Player.Prefab("Note", typeof(PlaySFXOnSpawn));
        note.GetComponent<PlaySFXOnSpawn>().sfx = new SFXInfo { sfx = pop };
        // Only one pooled note is made, which is enough for one note per beat in this test.
        var noteData = GameScene.Pooled(s.objectPoolManager, note, 1);

        var zone = new GameObject("Dance floor");
        zone.transform.position = new Vector3(5f, 0f, 0f);
        zone.AddComponent<BoxCollider2D>().isTrigger = true;
        zone.AddComponent<DanceZone>();
        // The kinematic body with a trigger collider lets the speaker register overlap with the
        // zone's trigger when it is moved by hand.
        var speaker = MotionTests.Make("Speaker", typeof(Rigidbody2D), typeof(CircleCollider2D), typeof(SpawnObjectToBeat));
        speaker.GetComponent<Rigidbody2D>().bodyType = RigidbodyType2D.Kinematic;
        speaker.GetComponent<CircleCollider2D>().isTrigger = true;
        var spawner = speaker.GetComponent<SpawnObjectToBeat>();
        spawner.pooledObject = noteData;
        // Dance mode is never started here, so the dance zone alone decides whether notes spawn.
        spawner.requireDanceMode = false;
        spawner.requireDanceZone = true;
        speaker.SetActive(true);
        int Pops() => RuntimeManager.Instances.Count(i => i.ev.Guid == pop.Guid);

        Player.Seconds(1.2f); // beats at 0, 0.5 and 1 s, off the floor
        Assert.Equal(0, Pops());
        // Moving onto the floor puts the speaker at x = 5, so every later note appears there.
        speaker.transform.position = zone.transform.position;
        Player.Seconds(1f); // beats at 1.5 and 2 s
        Assert.Equal(2, Pops());
        RuntimeManager.Instances.Last().instance.get3DAttributes(out FMOD.ATTRIBUTES_3D at);
        // The pop is played at the spawned note's position, which is the zone's x = 5.
        Assert.Equal(5f, at.position.x);
        speaker.transform.position = Vector3.zero;
        Player.Seconds(1f);
        // Back off the floor, the beats at 2.5, 3 and 3.5 s spawn nothing, so the count stays at
        // 2.
        Assert.Equal(2, Pops());
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void ACharacterDanceFacesDownLeftUpRightOnItsBeatsAndHoldsWhileTheGameIsPaused()
    {
        Singleton s = FirstScene.Build();
        var skin = ScriptableObject.CreateInstance<Skin>();
        Sprite[] sprites = OverworldTests.Frames(4);
        (skin.downSprite, skin.leftSprite, skin.upSprite, skin.rightSprite) = (sprites[0], sprites[1], sprites[2], sprites[3]);
        s.skinManager.currentSkin = skin;
        var dancer = MotionTests.Make("Dancer", typeof(SpriteRenderer), typeof(CurrentSkinSpriteRenderer), typeof(CharacterOrPetDance));
        var look = dancer.GetComponent<SpriteRenderer>();
        var body = dancer.GetComponent<CurrentSkinSpriteRenderer>();
        // Sets the private field that links the skin renderer to the SpriteRenderer, because this
        // test never sets it through the Inspector.
        FirstScene.Set(body, "targetRenderer", look);
        dancer.GetComponent<CharacterOrPetDance>().skinRenderer = body; // 120 BPM, turning on beats 0, 2, 4 and 6 of 8
        dancer.SetActive(true);
        // Clearing the sprite means every sprite read afterwards must have been set by the dance.
        look.sprite = null;

        var faced = new List<Sprite>();
        for (int i = 0; i < 4; i++)
        {
            // Each sample is taken 0.25 s after a turn, away from the beat boundaries, so frame
            // timing cannot change which sprite is showing.
            Player.Seconds(i == 0 ? 0.75f : 1f); // beats 0, 2, 4 and 6 at 0.5, 1.5, 2.5 and 3.5 s
            faced.Add(look.sprite);
        }
        Assert.Equal(sprites, faced);

        s.pauseManager.SetPaused(true);
        // While paused the dance does not advance, so the last facing (right) holds for the 2 s.
        Player.Seconds(2f);
        Assert.Same(sprites[3], look.sprite);
        s.pauseManager.SetPaused(false);
        Player.Seconds(1f);
        Assert.Same(sprites[0], look.sprite); // beat 8, the loop's beat 0, 0.75 s on
        Assert.Empty(Player.Exceptions);
    }

    /// <summary>The latest instance made of the event.</summary>
    static FMOD.Studio.EventInstance Latest(EventReference ev) => RuntimeManager.Instances.Last(i => i.ev.Guid == ev.Guid).instance;

    [Fact]
    public void SoundPlayersPlayAButtonsSoundAtTheCameraAndAWallHitLouderTheFasterItIs()
    {
        FirstScene.Build();
        var camera = new GameObject("Main Camera") { tag = "MainCamera" };
        // The camera sits at (1, 2), and a UI button's sound is expected at those x and y
        // coordinates.
        camera.AddComponent<Camera>().transform.position = new Vector3(1f, 2f, -10f);
        EventReference click = Event("event:/SFX/Click"), thud = Event("event:/SFX/Thud");
        var button = ScreenTests.UIButton("Button", ScreenTests.ScreenCanvas(), new Vector2(400f, 300f));
        var sfxPlayer = button.gameObject.AddComponent<SFX_Player>();
        sfxPlayer.sfx = new SFXInfo { sfx = click, vol = 0.8f };
        button.onClick.AddListener(sfxPlayer.PlaySFX);
        ScreenTests.Press(button);
        Latest(click).get3DAttributes(out FMOD.ATTRIBUTES_3D at);
        Latest(click).getVolume(out float volume);
        // The button's sound plays at the camera's x and y with the volume set in its SFXInfo.
        Assert.Equal((1f, 2f, 0.8f), (at.position.x, at.position.y, volume));

        var wall = MotionTests.Make("Wall", typeof(BoxCollider2D), typeof(PlaySFXOnCollide));
        wall.transform.position = new Vector3(3f, 0f, 0f);
        wall.GetComponent<PlaySFXOnCollide>().sfx = new SFXInfo { sfx = thud };
        wall.SetActive(true);
        var ball = MotionTests.Make("Ball", typeof(CircleCollider2D), typeof(Rigidbody2D));
        ball.GetComponent<Rigidbody2D>().gravityScale = 0f;
        // The ball starts at the origin with no gravity and moves at 6 units a second toward the
        // wall at x = 3. Player.Until gives it up to 60 frames to hit.
        ball.GetComponent<Rigidbody2D>().linearVelocity = new Vector2(6f, 0f);
        ball.SetActive(true);
        Assert.True(Player.Until(() => RuntimeManager.Instances.Any(i => i.ev.Guid == thud.Guid), 60));
        Latest(thud).getVolume(out volume);
        Latest(thud).get3DAttributes(out at);
        // The sound plays at the wall's own position, not at the contact point.
        Assert.Equal((3f, 0.375f), (at.position.x, volume)); // 6 of 0..12 units a second: halfway from 0.25 to 0.5
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void ALoopPausesWithTheGameAndASpinnerTicksAndPitchesItWithItsSpin()
    {
        Singleton s = FirstScene.Build();
        EventReference hum = Event("event:/SFX/Hum"), tick = Event("event:/SFX/Tick");
        var spinner = MotionTests.Make("Spinner", typeof(Rigidbody2D), typeof(SFXLooper), typeof(AngularVelocityFX));
        var body = spinner.GetComponent<Rigidbody2D>();
        body.gravityScale = 0f;
        // With 720 taken as the top speed, 360 gives 4 ticks a second and a pitch of 0.9 + 0.5 ×
        // 0.3 = 1.05.
        body.angularVelocity = 360f; // half of 720: 4 ticks a second, pitch halfway from 0.9 to 1.2
        spinner.GetComponent<SFXLooper>().sfxInfo = new SFXInfo { sfx = hum, vol = 0.3f };
        var fx = spinner.GetComponent<AngularVelocityFX>();
        fx.sfx = new SFXInfo { sfx = tick };
        fx.looper = spinner.GetComponent<SFXLooper>();
        fx.velocitySmoothing = 0f;
        spinner.SetActive(true);
        FMOD.Studio.EventInstance loop = Latest(hum);
        int Ticks() => RuntimeManager.Instances.Count(i => i.ev.Guid == tick.Guid);
        // Reads the loop's timeline in seconds. Because pitch speeds playback, 2 s of play at 1.05
        // gives 2.1 s of timeline.
        float Timeline() { loop.getTimelinePosition(out int ms); return ms / 1000f; }

        Player.Seconds(2f);
        // Four ticks a second for 2 s gives 8; a tick at a frame boundary can fall either side, so
        // 7 is also accepted.
        Assert.InRange(Ticks(), 7, 8);
        Assert.Equal(2.1f, Timeline(), 0.02f); // played at pitch 1.05

        s.pauseManager.SetPaused(true);
        Player.Seconds(1f);
        loop.getPaused(out bool paused);
        Assert.True(paused);
        // Pausing the game paused the loop, so neither the timeline nor the tick count moved
        // during the paused second.
        Assert.Equal(2.1f, Timeline(), 0.02f);
        Assert.InRange(Ticks(), 7, 8);
        s.pauseManager.SetPaused(false);
        Player.Seconds(1f);
        loop.getPaused(out paused);
        Assert.False(paused);
        // One more second at pitch 1.05 adds 1.05 s, so the timeline reaches 2.1 + 1.05 = 3.15.
        Assert.Equal(3.15f, Timeline(), 0.02f);

        spinner.SetActive(false);
        Assert.False(loop.isValid()); // stopped and released
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void AtNightTheDJWalksInWithDancersPlaysTheirSongInDanceModeAndLeavesAtItsEnd()
    {
        Singleton s = FirstScene.Build();
        s.overworldManager.SetCurrentScene(new GameObject("Club").AddComponent<OverworldScene>());
        TimeOfDayManager clock = s.timeOfDayManager;
        (clock.useTimeOfDay, clock.autoAdvanceTimeOfDay, clock.secondsPerDay, clock.timeOfDayHour) = (true, true, 24f, 19.5f); // an hour a second
        EventReference club = Event("event:/Music/Club"), set = Event("event:/Music/DJSet");
        var npc = Player.Prefab("NPC", typeof(UnityEngine.AI.NavMeshAgent), typeof(OverworldNPC));
        // Three NPCs are pooled: one for the DJ and one for each of the two dancers that
        // maxDancers allows, even though three dancer infos are listed.
        var npcData = GameScene.Pooled(s.objectPoolManager, npc, 3);

        var dj = MotionTests.Make("DJ booth", typeof(DJSpawner));
        var spawner = dj.GetComponent<DJSpawner>();
        Transform Spot(float x, float y) { var t = new GameObject("Spot").transform; t.position = new Vector3(x, y, 0f); return t; }
        (spawner.djSpawnTransform, spawner.djPlayTransform, spawner.dancerSpawnTransform, spawner.dancerTargetCenter) = (Spot(0f, 0f), Spot(4f, 0f), Spot(0f, -2f), Spot(4f, -3f));
        spawner.npcPooledObject = npcData;
        spawner.defaultMusic = club;
        spawner.availableDJs.Add(new DJSpawner.DJInfo { musicEvent = set, djName = "Kale" });
        spawner.availableDancers.AddRange(new[] { new DJSpawner.DancerInfo(), new DJSpawner.DancerInfo(), new DJSpawner.DancerInfo() });
        spawner.maxDancers = 2;
        dj.SetActive(true);
        OverworldNPC[] People() => Object.FindObjectsByType<OverworldNPC>(FindObjectsSortMode.None);

        Player.Seconds(0.4f);
        // At 0.4 s the clock reads 19:54, before 20:00, so nobody has come in yet.
        Assert.Empty(People());
        Assert.True(Player.Until(() => People().Length == 3, 30)); // at 20:00, the DJ and two dancers
        Assert.True(Player.Until(() => s.musicManager.GetCurrentEvent().Guid == set.Guid, 120)); // the DJ reached the decks
        Assert.True(s.musicManager.IsInDanceMode);
        // The first NPC found is taken to be the DJ, standing within arrivalThreshold of the
        // decks.
        Assert.True(Vector2.Distance(People()[0].transform.position, spawner.djPlayTransform.position) <= spawner.arrivalThreshold);
        Player.Seconds(1f);
        // The dancers end up within 2 units in x and 1 in y of the floor's centre at (4, -3).
        Assert.All(People().Skip(1), d => Assert.True(Mathf.Abs(d.transform.position.x - 4f) <= 2.1f && Mathf.Abs(d.transform.position.y + 3f) <= 1.1f)); // on the floor

        // From 19:30 to 2:00 is 6.5 game hours, or 6.5 s, which fits within 7 × 60 frames.
        Assert.True(Player.Until(() => s.musicManager.GetCurrentEvent().Guid == club.Guid, 7 * 60)); // 2:00
        Assert.False(s.musicManager.IsInDanceMode);
        Player.Seconds(2.1f);
        // About 2 s after the set ends, every NPC has left.
        Assert.Empty(People());
        Assert.Empty(Player.Exceptions);
    }

    /// <summary>
    /// The Guid is derived from the path through RuntimeManager, so these references compare equal
    /// to instances recorded for the same path.
    /// </summary>
    internal static EventReference Event(string path) => new EventReference { Guid = RuntimeManager.PathToGUID(path), Path = path };

    /// <summary>A MIDI file of one header (format 1, 480 ticks a quarter) and the given tracks' event bytes.</summary>
    internal static byte[] Midi(params byte[][] tracks)
    {
        // The header declares a format of 1 and a track count taken from tracks.Length. Its last
        // two bytes give 0x01E0 = 480 ticks a quarter.
        var bytes = new List<byte> { 0x4D, 0x54, 0x68, 0x64, 0, 0, 0, 6, 0, 1, 0, (byte)tracks.Length, 0x01, 0xE0 };
        foreach (byte[] events in tracks)
        {
            // The length field is a single byte that counts the events plus the four end-of-track
            // bytes appended below.
            bytes.AddRange(new byte[] { 0x4D, 0x54, 0x72, 0x6B, 0, 0, 0, (byte)(events.Length + 4) });
            bytes.AddRange(events);
            bytes.AddRange(new byte[] { 0, 0xFF, 0x2F, 0 }); // end of track
        }
        return bytes.ToArray();
    }

    [Fact]
    public void AMidiFileGivesItsNotesWithTheirTimesAtTheSongsTempo()
    {
        byte[] midi = Midi(
            new byte[] { 0, 0xFF, 0x51, 3, 0x07, 0xA1, 0x20, // tempo (the song's bpm rules)
                         0, 0xC0, 5,                         // program change: one data byte
                         0x83, 0x60, 0x90, 60, 100,          // +480: note 60 on
                         0x81, 0x70, 60, 0,                  // +240: running status, velocity 0 ends it
                         0, 62, 90,                          // note 62 on
                         0x87, 0x40, 0x80, 62, 0 },          // +960: note 62 off
            new byte[] { 0x87, 0x40, 0x90, 64, 80, 0x83, 0x60, 0x80, 64, 0 }); // second track: note 64 at 960 to 1440
        // At 60 BPM a quarter note lasts 1 s, so 480 ticks make a second. The second argument is
        // the tempo used, and the file's own tempo event is ignored.
        var notes = MinimalMidiParser.Parse(midi, 60f).Select(n => (n.noteNumber, n.startSec, n.endSec));
        // The notes are ordered by start time across both tracks: 60 runs from 480 to 720 ticks,
        // 62 from 720 to 1680, and 64 from 960 to 1440.
        Assert.Equal(new[] { (60, 1f, 1.5f), (62, 1.5f, 3.5f), (64, 2f, 3f) }, notes); // 480 ticks a second at 60 BPM
    }

    /// <summary>
    /// The item board in rhythm mode: a metronome item starts it as the round aims, its database charts the song
    /// (event:/Music/Rhythm, after another song's entry) from the MIDI files, one a difficulty from 0 on; the floor far
    /// below for the ball's long fall; one cabbage at cabbageAt; the song plays.
    /// </summary>
    internal static ItemBoard RhythmBoard(Vector2 cabbageAt, out Cabbage cabbage, System.Action<ItemBoard> setup, params byte[][] charts)
    {
        // Each chart is written as chartN.mid into a fresh temporary directory, so that
        // Resources.Load("chartN") finds it below.
        string dir = System.IO.Directory.CreateTempSubdirectory("rhythm").FullName;
        for (int i = 0; i < charts.Length; i++)
            System.IO.File.WriteAllBytes(System.IO.Path.Combine(dir, "chart" + i + ".mid"), charts[i]);
        // The variable is set only around the loads, so later Resources loads do not read these
        // files.
        System.Environment.SetEnvironmentVariable("UNITY_STANDIN_RESOURCES", dir);
        EventReference song = Event("event:/Music/Rhythm");
        var database = ScriptableObject.CreateInstance<RhythmDatabase>();
        // Another song's entry comes first, so the effect must look the song up by its event
        // instead of taking the first entry.
        database.entries.Add(new RhythmInfo { fmodEvent = Event("event:/Music/Other") });
        database.entries.Add(new RhythmInfo { fmodEvent = song, midiFiles = Enumerable.Range(0, charts.Length).Select(i => Resources.Load<TextAsset>("chart" + i)).ToList() });
        System.Environment.SetEnvironmentVariable("UNITY_STANDIN_RESOURCES", null);

        var board = new ItemBoard(b =>
        {
            b.gsm.floorY = -100f;
            // The large vertical margin and the low floor let the ball fall for a long time
            // without leaving the play bounds or landing during the song.
            b.singleton.boundsManager.playBoundsMargin = new Vector2(4f, 100f);
            b.Give(EffectTests.Prefab("Metronome", new AimStateEnteredTrigger(), new RhythmModeEffect { rhythmDatabase = database, hitTargetPrefab = b.Pooled(Player.Prefab("Hit target", typeof(LineRenderer), typeof(RhythmHitTarget))) }), 0);
            setup?.Invoke(b);
            RhythmConductor conductor = b.singleton.rhythmConductor;
            foreach (JudgmentSettings j in new[] { conductor.perfect, conductor.great, conductor.good, conductor.miss })
                j.judgmentNameSingular = new UnityEngine.Localization.LocalizedString(); // as the Inspector leaves an unset name
            b.singleton.musicManager.ChangeMusic(song);
        });
        cabbage = EffectObjectTests.CabbageAt(board, cabbageAt);
        return board;
    }

    [Fact]
    public void ARhythmClickOnTimeIsPerfectALateOneAMissAndEachHitIsJudgedOnce()
    {
        // Taps (MIDI note 60) at 2.0, 2.5 and 3.0 s at 120 BPM; the conductor plays them 0.1 s later (its global offset).
        byte[] tap = { 0x90, 60, 100, 0x78, 0x80, 60, 0 };
        // The first delta, 0x8F 0x00, is 1920 ticks, or four quarters, which is 2 s at 120 BPM.
        // Each tap lasts 120 ticks and each 0x82 0x68 gap adds 360, so the taps start 480 ticks
        // (0.5 s) apart.
        byte[] chart = Midi(new byte[] { 0x8F, 0x00 }.Concat(tap).Concat(new byte[] { 0x82, 0x68 }).Concat(tap)
            .Concat(new byte[] { 0x82, 0x68 }).Concat(tap).ToArray());
        EventReference missSound = Event("event:/SFX/Miss");
        var board = RhythmBoard(new Vector2(3f, -3f), out Cabbage cabbage, null, chart);
        board.singleton.rhythmConductor.miss.sfx = new SFXInfo { sfx = missSound };
        var judged = new List<JudgmentSettings.JudgmentEnum>();
        RhythmConductor.JudgmentDelegate onJudged = (j, pos, c) => judged.Add(j);
        // The event is static, so this handler is removed before the asserts to keep it from
        // collecting judgments in later tests.
        RhythmConductor.JudgmentHitEvent += onJudged;
        board.Fire();
        RhythmHitTarget[] targets = null;
        Assert.True(Player.Until(() => (targets = Object.FindObjectsByType<RhythmHitTarget>(FindObjectsSortMode.None)).Length == 3, 300));
        // Every target is placed on the cabbage, so clicking the cabbage's position counts as
        // clicking the target.
        Assert.All(targets, t => Assert.Equal(cabbage.transform.position, t.transform.position));
        float first = targets.Min(t => t.HitStart);
        // The targets start 0.5 s apart, measured from the earliest one so that the conductor's
        // offset cancels out.
        Assert.Equal(new[] { 0f, 0.5f, 1f }, targets.Select(t => t.HitStart - first).OrderBy(d => d).Select(d => (float)System.Math.Round(d, 2)));

        MusicManager music = board.singleton.musicManager;
        void ClickAt(float songTime) // the click lands one or two frames (17-33 ms) after songTime
        {
            // Waits on the song's DSP clock rather than on frames, so the click lands just after
            // songTime in the song's own time.
            Player.Until(() => music.GetSongDSPSeconds() >= songTime);
            board.singleton.playerInputManager.mousePosWorldSpace = cabbage.transform.position;
            Input.Click();
            // One frame is advanced so the click is handled before the next wait begins.
            Player.Frame();
        }
        ClickAt(first);                      // on time: perfect
        Assert.Equal(3.0, cabbage.points);   // bonked with the perfect judgment's power
        // Adding the one or two frames' delay, the error is about 0.147 to 0.163 s.
        ClickAt(first + 0.5f + 0.13f);       // past great (0.14 s), within good (0.19 s)
        ClickAt(first + 1f + 0.22f);         // past good: no judgment, the target times out a miss
        Player.Seconds(0.5f);
        RhythmConductor.JudgmentHitEvent -= onJudged;
        // Only the two clicks that were judged raise the event; the timed-out third target adds no
        // judgment to the list.
        Assert.Equal(new[] { JudgmentSettings.JudgmentEnum.perfect, JudgmentSettings.JudgmentEnum.good }, judged);
        // The miss sound plays once, for the third target that timed out.
        Assert.Equal(1, RuntimeManager.Instances.Count(i => i.ev.Guid == missSound.Guid));
        Assert.Empty(Player.Exceptions);
    }
}
