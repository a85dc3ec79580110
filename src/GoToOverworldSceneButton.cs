/*
 * Button behaviour that, when pressed, sends the overworld to a named scene at a named spawn point
 * and hides all menus; entering or leaving the button does nothing.
 */
using Febucci.UI;
using FMODUnity;
using Steamworks;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization;
using TMPro;
using UnityEngine;

public class GoToOverworldSceneButton : MonoBehaviour, IButtonBehavior
{
    public string sceneName;
    public string spawnPointName;
    public bool exclusive = true;

    public void ButtonEntered() { }
    public void ButtonExited() { }

    /// <summary>
    /// If either name is empty, it logs a warning and changes neither the scene nor the menus.
    /// </summary>
    public void ButtonDown()
    {
        if (string.IsNullOrEmpty(sceneName))
        {
            Debug.LogWarning("[GoToOverworldSceneButton] sceneName is empty.", this);
            return;
        }

        if (string.IsNullOrEmpty(spawnPointName))
        {
            Debug.LogWarning("[GoToOverworldSceneButton] spawnPointName is empty.", this);
            return;
        }

        Singleton.Instance.overworldManager.ChangeSceneBySpawn(sceneName, spawnPointName, null);
        Singleton.Instance.menuManager.HideAll();
    }
}
