using UnityEngine;

/// <summary>
/// A point of the map's next layer that the player can pick: pressing it enters the map point and shows the game
/// scene that plays its round or boss.
/// </summary>
public class MapPointButton : MonoBehaviour, IButtonBehavior
{
    public MapPoint mapPoint;

    public void ButtonDown()
    {
        RunManager run = Singleton.Instance.runManager;
        run.EnterMapPoint(mapPoint);
        run.GoToSceneExclusive(run.gameSceneName);
    }
}
