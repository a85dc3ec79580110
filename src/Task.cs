using System.Collections;
using UnityEngine;

/// <summary>
/// A coroutine that runs on its own: callers that are not MonoBehaviours (dialogue tasks, scriptable objects) or
/// that may be disabled before the routine ends start it here. It runs on a hidden runner object kept across scene
/// loads; Running stays true until the routine has finished.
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

    private void Start()
    {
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

    /// <summary>
    /// Steps the routine itself so that Running drops the moment it ends.
    /// </summary>
    private IEnumerator Run()
    {
        while (routine != null && routine.MoveNext())
        {
            yield return routine.Current;
        }
        Running = false;
    }

    private class TaskRunner : MonoBehaviour
    {
    }
}
