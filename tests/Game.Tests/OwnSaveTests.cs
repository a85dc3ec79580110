using System;
using System.IO;
using UnityEngine;
using UnityEngine.StandIn;

/// <summary>
/// Tests whose first scene saves to a file of the test's own, deleted after the test.
/// </summary>
public abstract class OwnSaveTests : IDisposable
{
    readonly string saveFolder = "tests-" + Guid.NewGuid().ToString("N");

    protected OwnSaveTests() => Player.Reset();

    public void Dispose()
    {
        string dir = Path.Combine(Application.persistentDataPath, saveFolder);
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }

    /// <summary>Points the save manager at this test's own save file, and loads it.</summary>
    protected void OwnSave(Singleton s)
    {
        s.saveManager.saveFileName = Path.Combine(saveFolder, "save.json");
        s.saveManager.LoadFromDisk();
    }
}
