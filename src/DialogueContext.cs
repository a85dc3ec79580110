/// <summary>
/// What the tasks of one running dialogue share: the box they write to and the NPC a task spawned
/// (npcA), so later steps of the same dialogue can refer to it.
/// </summary>
public class DialogueContext
{
    public DialogueBox dialogueBox;
    public OverworldNPC npcA;
}
