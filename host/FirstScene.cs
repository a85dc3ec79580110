using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Febucci.UI;
using MoreMountains.Feedbacks;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.StandIn;
using UnityEngine.UI;

/// <summary>The objects of the game's first scene, made in code as the scene file would hold them.</summary>
public static class FirstScene
{
    /// <summary>The Singleton object with a child object per manager that is in the build, wired to its fields, and
    /// the Inspector references the managers use (the screen shake's feedbacks, the load screen, the Twitch notice
    /// and features, the run-complete panel); <paramref name="scene"/> sets the values the scene file would hold
    /// before the managers wake.</summary>
    public static Singleton Build(Action<Singleton> scene = null)
    {
        var root = new GameObject("Singleton");
        root.SetActive(false);
        var singleton = root.AddComponent<Singleton>();
        foreach (var field in typeof(Singleton).GetFields(BindingFlags.Instance | BindingFlags.Public))
        {
            if (!typeof(Component).IsAssignableFrom(field.FieldType)) continue;
            var child = new GameObject(field.FieldType.Name);
            child.transform.SetParent(root.transform);
            field.SetValue(singleton, child.AddComponent(field.FieldType));
        }
        singleton.screenShaker.shakePlayer = singleton.screenShaker.gameObject.AddComponent<MMF_Player>();
        singleton.loadScreenManager.loadScreenCanvasGroup = Child<CanvasGroup>(singleton.loadScreenManager, "LoadScreen");

        Twitch_GeneralUI notices = singleton.twitchGeneralUI;
        var notice = Child<TextMeshProUGUI>(notices, "Notification");
        Set(notices, "notificationText", notice);
        Set(notices, "notificationTextTypewriter", notice.gameObject.AddComponent<TypewriterByCharacter>());
        Set(notices, "notificationCanvasGroup", notices.gameObject.AddComponent<CanvasGroup>());
        var picture = Child<Image>(notices, "NotificationSprite");
        Set(notices, "notificationSpriteImage", picture);
        Set(notices, "notificationSpriteFrame", picture.gameObject);
        Set(notices, "notificationFeel", notices.gameObject.AddComponent<MMF_Player>());

        // The features the Twitch settings switch: the chatter avatars and the special map layers.
        var features = (List<FeatureBinding>)Get(singleton.twitchModeManager, "_features");
        features.Add(new FeatureBinding { key = TwitchFeatureKey.Avatars, featureComponent = singleton.gameModeAvatarsFeature, enabled = true });
        features.Add(new FeatureBinding { key = TwitchFeatureKey.SpecialMapLayers, enabled = true,
            featureComponent = singleton.twitchModeManager.gameObject.AddComponent<Twitch_SpecialMapLayersFeature>() });

        RunCompletePanel(singleton);
        scene?.Invoke(singleton);
        root.SetActive(true);
        return singleton;
    }

    /// <summary>The menu's run-complete panel, hidden: its three sliders with their values and grades, and the row
    /// of the bosses beaten. Grades read the "UI" table's run-grade-low, -mid and -high entries.</summary>
    static void RunCompletePanel(Singleton singleton)
    {
        var panel = Child<RunCompletedPanel>(singleton.menuManager, "RunCompletedPanel");
        panel.gameObject.SetActive(false);
        panel.panelName = singleton.runManager.runCompletePanelName;
        singleton.menuManager.allPanels.Add(panel);
        panel.runTimeSlider = Slider(panel, "RunTime");
        panel.runTimeGradeLabel = Child<TextMeshProUGUI>(panel, "RunTimeGrade");
        panel.runTimeGrades = Grades(worst: 1800, best: 300);
        panel.highestRoundSlider = Slider(panel, "HighestRound");
        panel.highestRoundGradeLabel = Child<TextMeshProUGUI>(panel, "HighestRoundGrade");
        panel.highestRoundGrades = Grades(worst: 0, best: 500);
        panel.totalBonkSlider = Slider(panel, "TotalBonk");
        panel.totalBonkGradeLabel = Child<TextMeshProUGUI>(panel, "TotalBonkGrade");
        panel.totalBonkGrades = Grades(worst: 0, best: 1000);
        panel.bossBeatSpriteParent = Child<ArrangeChildrenInGrid>(panel, "Bosses");
        panel.bossBeatChibiPrefab = Player.Prefab("BossChibi", typeof(Image), typeof(BossBeatChibi)).GetComponent<BossBeatChibi>();
    }

    static WelvezoSlider Slider(Component panel, string name)
    {
        var slider = Child<Slider>(panel, name);
        var shown = slider.gameObject.AddComponent<WelvezoSlider>();
        Set(shown, "slider", slider);
        Set(shown, "valueTMP", Child<TextMeshProUGUI>(slider, "Value"));
        return shown;
    }

    static RunCompletedPanel.StatGradeInfo Grades(double worst, double best)
    {
        var grades = new RunCompletedPanel.StatGradeInfo { worstValue = worst, bestValue = best };
        foreach (string grade in new[] { "low", "mid", "high" }) grades.gradeDescriptions.Add(new LocalizedString("UI", "run-grade-" + grade));
        return grades;
    }

    public static T Child<T>(Component parent, string name) where T : Component
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go.AddComponent<T>();
    }

    /// <summary>Sets a serialized field, public or private, as the scene file does.</summary>
    public static void Set(object target, string field, object value) => Field(target, field).SetValue(target, value);

    public static object Get(object target, string field) => Field(target, field).GetValue(target);

    static FieldInfo Field(object target, string field)
        => target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

    public static string Managers(Singleton singleton)
    {
        var names = typeof(Singleton).GetFields(BindingFlags.Instance | BindingFlags.Public)
            .Where(f => f.GetValue(singleton) is Component).Select(f => f.Name).ToArray();
        return names.Length == 0 ? "none yet" : string.Join(", ", names);
    }
}
