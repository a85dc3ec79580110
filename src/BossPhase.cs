using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One phase of a boss fight: the tasks that play when the phase starts (dialogue, boss items, music...).
/// </summary>
[System.Serializable]
public class BossPhase
{
    [SerializeReference]
    public List<DialogueTask> phaseStartTasks = new List<DialogueTask>();
}
