using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;

/// <summary>
/// A difficulty the player picks for a run: its level (1 = easiest; DifficultyDouble/Float/Int index their entries
/// by it), name, icon and hover text, and the round goals it sets: firstRoundGoal on map layer 0, growing by
/// roundGoalGrowth on each later layer.
/// </summary>
[CreateAssetMenu(fileName = "Difficulty", menuName = "Scriptable Objects/Difficulty")]
public class Difficulty : ScriptableObject
{
    public int difficultyLevel = 1;
    public LocalizedString displayName;
    public Sprite icon;
    public List<LocalizedString> hoverDescriptions = new List<LocalizedString>();

    [Header("Round goals")]
    public double firstRoundGoal = 10;
    [Tooltip("Each map layer's goal is the previous one times this.")]
    public double roundGoalGrowth = 2;

    /// <summary>
    /// Example: first goal 10 and growth 2 give 10, 20, 40 on layers 0, 1, 2. Layers below 0 count as 0.
    /// </summary>
    public double GetRoundGoal(int mapLayer)
    {
        return firstRoundGoal * System.Math.Pow(roundGoalGrowth, Mathf.Max(0, mapLayer));
    }
}
