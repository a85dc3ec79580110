/*
 * Checks the game's Steam integration through the scene's Steam manager. Achievements are defined
 * for each fact and unlock from won runs. They are stored with the client and raise an event that
 * a toast shows. The wishlist and invite buttons open their pages in the Steam overlay or in the
 * browser. Scene builds the first scene with a camera on a fresh save of the fact's own. Win sets
 * the difficulty, starts and finishes a won run, and lets a frame pass so achievement checks run.
 * Disabling the Steam manager closes the client, which selects the browser path and shows that
 * unlocks survive into a new session.
 */
using System;
using System.Collections.Generic;
using Febucci.UI;
using Steamworks;
using Steamworks.Data;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

/// <summary>
/// Steam: the client starts with the game and stops with it, achievements unlock from game events once with a
/// toast, and the wishlist and Discord buttons open their pages.
/// </summary>
public class SteamTests : OwnSaveTests
{
    /// <summary>The first scene with a camera, on a fresh save of this test's own.</summary>
    Singleton Scene()
    {
        GameScene.MainCamera();
        var s = FirstScene.Build();
        OwnSave(s);
        return s;
    }

    static TypewriterByCharacter Line(string name, Transform parent)
    {
        // The typewriter animates a TMP text on the same object, so the text component is created
        // with the object before the typewriter is added.
        var go = new GameObject(name, typeof(TextMeshProUGUI));
        go.transform.SetParent(parent);
        return go.AddComponent<TypewriterByCharacter>();
    }

    static void Win(Singleton s, RunData run, int difficultyLevel)
    {
        // The difficulty level is what RunBeatenOnDifficultyAchievement compares with its minimum;
        // the meadow achievement needs 3.
        s.playerStats.currentDifficulty = RunTests.Difficulty(difficultyLevel);
        s.runManager.StartNewRun(run, null);
        // FinishRun(true) is a won run. The frame that follows lets the achievement manager react
        // to it.
        s.runManager.FinishRun(true);
        Player.Frame();
    }

    [Fact]
    public void AHardMeadowWinUnlocksItsAchievementOnceStoredOnSteamAndTheToastShowsItsName()
    {
        // This defines the display name and description as the Steam client reports them. The
        // toast must show exactly these strings.
        SteamUserStats.Definitions["ACH_MEADOW_HARD"] = ("Meadow Master", "Win the meadow on hard.");
        var s = Scene();
        var toastObject = new GameObject("AchievementToast");
        // The toast is wired while inactive, so its panel, typewriters and progress text are all
        // set before it starts.
        toastObject.SetActive(false);
        var toast = toastObject.AddComponent<AchievementUnlockedUI>();
        toast.achievementPanelParent = new GameObject("Panel", typeof(RectTransform));
        toast.achievementPanelParent.transform.SetParent(toastObject.transform);
        toast.titleTypewriter = Line("Title", toast.achievementPanelParent.transform);
        toast.descriptionTypewriter = Line("Description", toast.achievementPanelParent.transform);
        toast.achievementProgressText = new GameObject("Progress").AddComponent<TextMeshProUGUI>();
        toastObject.SetActive(true);
        var meadow = ScriptableObject.CreateInstance<RunData>();
        meadow.runDataName = "meadow";
        var managerObject = new GameObject("Achievements");
        // The manager stays inactive while its list is filled, so it starts with both
        // achievements.
        managerObject.SetActive(false);
        var manager = managerObject.AddComponent<SteamAchievementManager>();
        manager.achievements = new List<SteamAchievementManager.SteamAchievementInfo>
        {
            new SteamAchievementManager.RunBeatenOnDifficultyAchievement { achievementId = "ACH_MEADOW_HARD", requiredRunData = meadow, minDifficultyLevel = 3 },
            new SteamAchievementManager.RoundScoreAchievement { achievementId = "ACH_SCORE_MILLION", requiredScore = 1e6 },
        };
        managerObject.SetActive(true);
        // One frame after the manager is enabled, the Steam client is running.
        Player.Frame();
        Assert.True(SteamClient.IsValid);
        int toasts = 0;
        Action<SteamAchievementManager.AchievementUnlockedParams> count = p => toasts++;
        SteamAchievementManager.AchievementUnlockedEvent += count;
        try
        {
            Win(s, meadow, 2); // not hard enough
            Assert.False(new Achievement("ACH_MEADOW_HARD").State);
            Assert.False(toast.achievementPanelParent.activeSelf);

            // Level 3 meets minDifficultyLevel 3. The achievement is stored as unlocked and the
            // toast panel opens.
            Win(s, meadow, 3);
            Assert.True(new Achievement("ACH_MEADOW_HARD").State);
            Assert.True(toast.achievementPanelParent.activeSelf);
            Player.Seconds(2f);
            Assert.Equal("Meadow Master", toast.titleTypewriter.GetComponent<TMP_Text>().text);
            Assert.Equal("Win the meadow on hard.", toast.descriptionTypewriter.GetComponent<TMP_Text>().text);
            // One of the two listed achievements is unlocked, so the progress reads 1 / 2, that is
            // 50%.
            Assert.Equal("1 / 2 (50%)", toast.achievementProgressText.text);
            toastObject.SetActive(false); // hidden mid-toast: later toasts still show
            toastObject.SetActive(true);
            // This toast has no icon and an empty description, and it still shows its title. Two
            // seconds later the panel has hidden itself.
            toast.ShowAchievement(null, "Next", "");
            Player.Seconds(2f);
            Assert.Equal("Next", toast.titleTypewriter.GetComponent<TMP_Text>().text);
            Player.Seconds(2f);
            Assert.False(toast.achievementPanelParent.activeSelf);

            Win(s, meadow, 3); // once only
            // Only the first qualifying win raised the unlocked event; the repeat win adds
            // nothing.
            Assert.Equal(1, toasts);
        }
        finally { SteamAchievementManager.AchievementUnlockedEvent -= count; }

        s.steamManager.enabled = false; // the game closes the client; the unlock was stored with Steam
        Assert.False(SteamClient.IsValid);
        // A new Steam manager starts the client again, and the achievement still reads as
        // unlocked.
        new GameObject("NextSession").AddComponent<SteamManager>();
        Assert.True(new Achievement("ACH_MEADOW_HARD").State);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void TheWishlistButtonOpensTheStorePageInTheOverlayElseTheBrowserAndTheDiscordButtonItsInvite()
    {
        var s = Scene();
        // The store address in the log and the URL is built from FullAppId.
        s.steamManager.FullAppId = 480;
        new GameObject("Buttons").AddComponent<ButtonBehaviorManager>();
        var wishlist = new GameObject("Wishlist", typeof(BoxCollider2D), typeof(SteamWishlistButton));
        wishlist.transform.position = new Vector3(-2f, 0f, 0f);
        var discord = new GameObject("Discord", typeof(BoxCollider2D), typeof(DiscordJoinButton));
        discord.transform.position = new Vector3(2f, 0f, 0f);
        discord.GetComponent<DiscordJoinButton>().inviteUrl = "https://discord.gg/cabbage";
        var logs = new List<string>();
        Action<LogType, string> log = (type, message) => logs.Add(message);
        // Log capture is removed in finally, so the handler does not outlive the fact.
        Player.LogReceived += log;
        try
        {
            Click(wishlist.transform.position);
            // With the client running, the store page opens in the overlay and nothing is sent to
            // the browser.
            Assert.Contains("[Steam] Store overlay opened for app 480: https://store.steampowered.com/app/480/", logs);
            Assert.Empty(Services.OpenedUrls);
        }
        finally { Player.LogReceived -= log; }

        s.steamManager.enabled = false; // no client: the browser
        Click(wishlist.transform.position);
        Click(discord.transform.position);
        // Without a client, both buttons open their pages in the browser, in click order.
        Assert.Equal(new[] { "https://store.steampowered.com/app/480/", "https://discord.gg/cabbage" }, Services.OpenedUrls);
        Assert.Empty(Player.Exceptions);
    }

    /// <summary>The player clicks at a world point (the camera is at the origin).</summary>
    static void Click(Vector2 world)
    {
        // The sequence is: point, let a frame register the hover, click, then wait two frames for
        // the button's action to run.
        RunPlayer.PointAt(world);
        Player.Frame();
        Input.Click();
        Player.Frames(2);
    }
}
