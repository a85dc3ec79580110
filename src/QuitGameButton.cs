/*
 * Saves through the save manager, then quits the application when pressed.
 */
using UnityEngine;

public class QuitGameButton : MonoBehaviour, IButtonBehavior
{
    public void ButtonDown()
    {
        Singleton.Instance.saveManager.SaveToDisk(false);
        Application.Quit();
    }
}
