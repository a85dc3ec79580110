/*
 * Publishes its boardPopulateInfo to the shared gameModifierManager when the modifier is added,
 * and sets it back to null on removal.
 */
using UnityEngine;

[System.Serializable]
public class BoardPopulateModifier : GameModifier
{
    public BoardPopulateInfo boardPopulateInfo;

    public override void OnModAdd(GameStateMachine gsm)
    {
        Singleton.Instance.gameModifierManager.boardPopulateInfo = boardPopulateInfo;
    }

    public override void RemoveModifier(GameStateMachine gsm)
    {
        Singleton.Instance.gameModifierManager.boardPopulateInfo = null;
    }
}
