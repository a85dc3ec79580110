using System.Collections;
using UnityEngine;

/// <summary>
/// A coroutine that runs on its own: callers that are not MonoBehaviours (dialogue tasks, scriptable objects) or
/// that may be disabled before the routine ends start it here. It runs on a hidden runner object kept across scene
/// loads; Running stays true until the routine has finished or Stop is called.
/// </summary>
public class Task
{
    public bool Running { get; private set; }

    private readonly IEnumerator routine;
    private static TaskRunner runner;

    public Task(IEnumerator c, bool autoStart = true)
    {
        routine = c;
        if (autoStart) Start();
    }

    public void Start()
    {
        if (Running) return;
        Running = true;
        // The runner is made on first use and again after it was destroyed (Unity's null check).
        if (runner == null)
        {
            GameObject go = new GameObject("TaskManager");
            Object.DontDestroyOnLoad(go);
            runner = go.AddComponent<TaskRunner>();
        }
        runner.StartCoroutine(Run());
    }

    public void Stop()
    {
        Running = false;
    }

    /// <summary>
    /// Steps the routine itself so that Running drops the moment it ends, and Stop takes effect at its next step.
    /// </summary>
    private IEnumerator Run()
    {
        while (Running)
        {
            if (routine == null || !routine.MoveNext())
            {
                Running = false;
                yield break;
            }
            yield return routine.Current;
        }
    }

    private class TaskRunner : MonoBehaviour
    {
    }
}
