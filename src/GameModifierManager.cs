/*
 * Holds the game modifiers active during a run and relays game events to them. At run start each
 * modifier in the run's data is cloned, stored and told it was added, with the current state
 * machine or null. State machine enabling, board population and scene loads are passed to every
 * stored modifier in list order. Run end, or disabling this component, removes each stored
 * modifier and empties the list.
 */
using System.Collections.Generic;
using UnityEngine;

public class GameModifierManager : MonoBehaviour
{
    [HideInInspector]
    public BoardPopulateInfo boardPopulateInfo;
    [SerializeReference]
    public List<GameModifier> gameModifiers = new List<GameModifier>();

    private void OnEnable()
    {
        GameStateMachine.GSM_Enabled_Event += GSMEnabledListener;
        GameStateMachine.BoardFinishedPopulatingAction += BoardFinishedPopulatingListener;
        
        RunManager.SceneFinishedLoadingEvent += SceneChangedListener;
        RunManager.RunStartEvent += RunStartListener;
        RunManager.RunEndedEvent += ClearAllModifiers;
    }

    private void OnDisable()
    {
        GameStateMachine.GSM_Enabled_Event -= GSMEnabledListener;
        GameStateMachine.BoardFinishedPopulatingAction -= BoardFinishedPopulatingListener;

        RunManager.SceneFinishedLoadingEvent -= SceneChangedListener;
        RunManager.RunStartEvent -= RunStartListener;
        RunManager.RunEndedEvent -= ClearAllModifiers;

        ClearAllModifiers();
    }

    // A run's rules come with its RunData and last until the run ends.
    void RunStartListener(RunManager.RunStartParams rsp)
    {
        if (rsp.runData == null) return;
        // Each entry goes through AddGameModifier, so the list holds copies rather than the
        // entries of the run's data.
        foreach (var m in rsp.runData.gameModifiers) AddGameModifier(m);
    }

    void GSMEnabledListener(GameStateMachine gsm){
        foreach(var m in gameModifiers){
            m.OnStateMachineStart(gsm);
        }
    }

    void BoardFinishedPopulatingListener()
    {
        foreach(var m in gameModifiers){
            m.OnBoardFinishedPopulating(GameSingleton.Instance.gameStateMachine);
        }
    }

    void SceneChangedListener(string s, GameObject go){
        foreach(var m in gameModifiers){
            m.OnSceneLoaded(s,go);
        }
    }

    public void ClearAllModifiers()
    {
        // Resetting here means a later run does not see board info left over from the previous
        // run.
        boardPopulateInfo = null;

        // Try to get the GSM so we can remove modifiers correctly
        GameStateMachine gsm = null;
        if (GameSingleton.Instance != null)
            gsm = GameSingleton.Instance.gameStateMachine;

        // If no GameSingleton exists, each modifier's RemoveModifier gets null for the state
        // machine.
        foreach (var m in gameModifiers)
        {
            m.RemoveModifier(gsm);
        }

        // Clearing only after the loop means each stored modifier gets exactly one RemoveModifier
        // call.
        gameModifiers.Clear();
    }

    public void AddGameModifier(GameModifier gm){
        // The clone, not the passed-in instance, is what gets stored and later notified and
        // removed.
        GameModifier gmc  = Helpers.DeepClone<GameModifier>(gm);

        gameModifiers.Add(gmc);

        GameStateMachine gsm = null;
        if (GameSingleton.Instance != null)
            gsm = GameSingleton.Instance.gameStateMachine;

        gmc.OnModAdd(gsm);
    }
}
