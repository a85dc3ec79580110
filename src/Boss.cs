/*
 * Stores one boss encounter as an asset: its name, dialogue character, fight and after-fight
 * music, dialogue tasks before the fight and after defeat, and its phases.
 */
using UnityEngine;
using System.Collections.Generic;
using FMODUnity;

[CreateAssetMenu(fileName = "Boss", menuName = "Scriptable Objects/Boss")]
public class Boss : ScriptableObject
{
    public string bossName;
    public DialogueCharacter bossCharacter;
    public EventReference bossMusic;
    public EventReference bossAfterMusic;


    [SerializeReference]
    public List<DialogueTask> preFightTasks;
    [SerializeReference]
    public List<DialogueTask> postBeatTasks;


    public List<BossPhase> phases = new();
}
