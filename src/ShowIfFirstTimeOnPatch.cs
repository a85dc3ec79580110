/*
 * Turns a set of scene objects on when the save data says the current patch notes haven't been
 * seen, and off otherwise. Start calls Refresh, which reaches the save manager through
 * Singleton.Instance, asks whether the notes were seen, and can mark them seen on that first
 * showing. MarkSeenNow marks them seen and hides the targets.
 */
using System.Collections.Generic;
using UnityEngine;

public class ShowIfFirstTimeOnPatch : MonoBehaviour {
    [Tooltip("If true, we'll automatically mark the current patch notes as seen the first time we show these.")]
    [SerializeField] private bool markSeenOnFirstShow;
    
    [Tooltip("Objects to enable if this is the first time on this patch (e.g. 'NEW' label).")]
    [SerializeField] private List<GameObject> targets = new();

    private bool _initialized;

    private void Start() {
        Refresh();
    }

    public void Refresh() {
        // Outside play mode only the first call gets past here; in play mode every call reads the
        // save state again.
        if (_initialized && !Application.isPlaying)
            return;
        _initialized = true;
        
        var singleton = Singleton.Instance;
        
        if (singleton == null) {
            Debug.LogWarning("[ShowIfFirstTimeOnPatch] No Singleton.Instance found.");
            return;
        }

        var saveManager = singleton.saveManager;
        if (saveManager == null) {
            Debug.LogWarning("[ShowIfFirstTimeOnPatch] No SaveManager on Singleton.");
            return;
        }

        // With markSeenOnFirstShow set, the targets stay visible this time, but a later Refresh
        // finds the notes seen and hides them.
        bool firstTime = !saveManager.HasSeenCurrentPatchNotes();
        SetTargetsActive(firstTime);

        if (firstTime && markSeenOnFirstShow) {
            saveManager.MarkCurrentPatchNotesSeen();
        }
    }

    // Optional: call this if you want to explicitly mark seen when leaving this panel.
    public void MarkSeenNow() {
        var singleton = Singleton.Instance;
        if (singleton == null) return;

        var saveManager = singleton.saveManager;
        if (saveManager == null) return;

        saveManager.MarkCurrentPatchNotesSeen();
        SetTargetsActive(false);
    }
    
    private void SetTargetsActive(bool active) {
        if (targets == null) return;
        for (int i = 0; i < targets.Count; i++) {
            if (targets[i] != null)
                targets[i].SetActive(active);
        }
    }
}
