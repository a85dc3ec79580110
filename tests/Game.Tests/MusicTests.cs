using FMODUnity;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

/// <summary>
/// Music jobs: the MusicManager's beats, taken from the song's tempo and its instance's timeline, drive the dancing props.
/// </summary>
public class MusicTests
{
    public MusicTests() => Player.Reset();

    [Fact]
    public void PropBouncesToTheSongsBeatOnlyInDanceMode()
    {
        var music = FirstScene.Build().musicManager;
        var song = new EventReference { Guid = RuntimeManager.PathToGUID("event:/Music/Overworld"), Path = "event:/Music/Overworld" };
        music.songs.Add(new MusicManager.SongInfo { music = song, bpm = 150f });
        int beats = 0;
        music.MusicBeatEvent += () => beats++;

        var prop = new GameObject("Stage");
        prop.SetActive(false);
        prop.AddComponent<BounceToBeat>().amplitude = 1f;
        prop.SetActive(true);

        music.ChangeMusic(song, true, false);
        Player.Seconds(2.05f);
        Assert.Equal(6, beats); // 0, 0.4, 0.8, 1.2, 1.6 and 2.0 s at 150 BPM
        Assert.Equal(0.4f, music.GetBeatPeriodSeconds(), 4);
        Assert.Equal(0f, prop.transform.localPosition.y);

        music.StartDanceMode();
        Player.Seconds(0.5f);
        Assert.InRange(prop.transform.localPosition.y, 0.01f, 1f);

        music.StopDanceMode();
        Assert.Equal(0f, prop.transform.localPosition.y);
        Assert.Empty(Player.Exceptions);
    }
}
