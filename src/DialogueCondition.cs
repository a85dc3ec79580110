using System;

/// <summary>
/// A yes/no question about the game's state that a dialogue asks before taking a branch or offering a choice.
/// </summary>
[Serializable]
public abstract class DialogueCondition
{
    public abstract bool IsConditionMet();
}
