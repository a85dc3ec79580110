using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// This defines the behaviors when a BoardGamePlayer lands on a BoardGameSquare
/// </summary>
[CreateAssetMenu(fileName = "BoardGameSquare", menuName = "BoardGame/BoardGameSquare")]
public class BoardGameSquareSO : ScriptableObject
{
    public Sprite icon;
    /// <summary>
    /// SerializeReference keeps each task's concrete subclass, so mixed task types survive
    /// serialization.
    /// </summary>
    [SerializeReference]
    public List<DialogueTask> onLandedTasks;
    public Color frameColor = Color.white;
}
