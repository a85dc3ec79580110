/*
 * On trigger, calls TurnOnFloor on the game state machine unless the run's current biome is listed
 * in excludedBiomes; in that case the description is empty as well.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Serialization;

public class TurnOnFloorItemEffect : ItemEffect
{
    public List<Biome> excludedBiomes;

    private readonly LocalizedString templateLoc = new LocalizedString("Effects", "turnOnFloorItemEffect.template");

    public override void TriggerItemEffect(TriggerContext tc)
    {
        // excludedBiomes must be assigned, and this check runs before the GameSingleton null
        // check.
        if (excludedBiomes.Contains(Singleton.Instance.runManager.currentBiome))
            return;

        if (GameSingleton.Instance == null)
            return;

        GameSingleton.Instance.gameStateMachine.TurnOnFloor();
    }

    public override string GetDescription()
    {
        if (excludedBiomes.Contains(Singleton.Instance.runManager.currentBiome))
            return "";

        // Each word falls back to English when its localized string is unset; the template gets
        // them as the named values ball and board, and the plain sentence is used only when no
        // template is set.
        string ball = LanguageManager.ballPlural.IsEmpty ? "balls" : LanguageManager.ballPlural.GetLocalizedString();
        string board = LanguageManager.board.IsEmpty ? "board" : LanguageManager.board.GetLocalizedString();

        if (!templateLoc.IsEmpty)
            return templateLoc.GetLocalizedString(new { ball, board });

        return ball + " can no longer fall through the bottom of the " + board;
    }
}
