using UnityEngine;
using UnityEngine.StandIn;

/// <summary>
/// The player's clicks through a run: on the map it presses a point of the next layer (the pick-th, in a row of
/// them), on the board, whenever the game waits for aim, it points at a cabbage (a different one each shot).
/// </summary>
public sealed class RunPlayer
{
    public int pick;
    int shots;

    /// <summary>Clicks once if the game waits for the player, then lets two frames pass.</summary>
    void Click()
    {
        GameStateMachine gsm = GameSingleton.Instance != null ? GameSingleton.Instance.gameStateMachine : null;
        MapPointButton[] points = MapSingleton.Instance != null ? MapSingleton.Instance.GetComponentsInChildren<MapPointButton>() : new MapPointButton[0];
        if (points.Length > 0)
            ClickAt(points[pick % points.Length].transform.position);
        else if (gsm != null && gsm.currentState is GameStateMachine.AimState && gsm.ballsRemaining > 0 && gsm.activeCabbages.Count > 0)
            ClickAt(gsm.activeCabbages[(shots++ * 7) % gsm.activeCabbages.Count].transform.position);
        else return;
        Player.Frames(2);
    }

    /// <summary>Plays frames, clicking where the player would, until the run ends; true if it ended in maxFrames.</summary>
    public bool PlayRun(RunManager run, int maxFrames)
    {
        for (int frame = 0; frame < maxFrames && run.IsInRun(); frame++)
        {
            Click();
            Player.Frame();
        }
        return !run.IsInRun();
    }

    /// <summary>Points at the screen position where the main camera shows world and clicks.</summary>
    public static void ClickAt(Vector3 world)
    {
        PointAt(world);
        Input.Click(0);
    }

    /// <summary>Points at the screen position where the main camera shows world.</summary>
    public static void PointAt(Vector3 world)
    {
        Camera camera = Camera.main;
        Vector3 viewport = camera.WorldToViewportPoint(world);
        Input.SetMousePosition(new Vector2(viewport.x * camera.pixelWidth, viewport.y * camera.pixelHeight));
    }
}
