using UnityEngine;
using UnityEngine.Localization;

/// <summary>
/// What kind of build this is (normal, release or demo), its version and its patch notes.
/// </summary>
public class BuildManager : MonoBehaviour
{
    public enum BuildMode
    {
        Normal,
        Release,
        Demo
    }

    public BuildMode buildMode = BuildMode.Normal;
    public string version = "1.0.0";
    public LocalizedString patchNotesLoc;

    public bool IsDemoMode()
    {
        return buildMode == BuildMode.Demo;
    }
}
