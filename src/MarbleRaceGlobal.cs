/*
 * Holds shared settings for the marble race: the pooled marble, the stop button, a color palette,
 * race timings, sounds, dialogue and localized strings. Marbles read the palette through GetColor,
 * and callers draw random filler names and winner lines from its lists. The stop button is hidden
 * every time this component is enabled and stays hidden until ActivateStopButton is called.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;


public class MarbleRaceGlobal : MonoBehaviour
{
    [System.Serializable]
    public class ColorInfo
    {
        public LocalizedString label;
        public Color color = Color.white;
    }

    [Header("Pooling")]
    public PooledObjectData marblePooledObject;
    public StopTryButton stopButton;

    [Header("Colors")]
    [Tooltip("Mapping of a color index to a color. Used by Marble.AssignColor(int).")]
    public List<ColorInfo> colorList = new List<ColorInfo>();

    [Header("Race")]
    public float timeBeforeStopButtonShows = 20f;
    public float spawnDelayBetweenMarbles = 0.05f;
    public float winnerToastDuration = 2.5f;
    public Transform marblesParent;
    
    public float winnerLerpDuration = 1f;
    public float winnerEndScale = 3f;

    public PooledObjectData winnerVFX;
    public SFXInfo winnerSFX;
    public SFXInfo countdown3;
    public SFXInfo countdown2;
    public SFXInfo countdown1;
    public SFXInfo countdownGO;
    
    [Header("Dialogue")]
    public DialogueLine winnerDialogueLine;
    public DialogueLine notARealChatterLine;

    public DialogueSequenceTask predictedCorrectlyTask;
    public DialogueSequenceTask predictedIncorrectlyTask;
    public DialogueSequenceTask stoppedRaceTask;
    
    [Header("Localization")]
    public LocalizedString marbleWinnerLoc;
    public LocalizedString pickMarbleColorLoc;
    public LocalizedString goLoc;
    public List<LocalizedString> fillerMarbleUsernames;
    public List<LocalizedString> winnerDialogueOptionsLoc;
    
    public Color GetColor(int colorIndex)
    {
        // A null or empty palette gives white for every index.
        if (colorList == null || colorList.Count == 0)
        {
            return Color.white;
        }

        if (colorIndex < 0)
        {
            // Negative indices go to the first entry instead of wrapping.
            colorIndex = 0;
        }

        // Example: with 4 colors, index 6 gives entry 2 and index -3 gives entry 0.
        int idx = colorIndex % colorList.Count;
        return colorList[idx].color;
    }

    public string GetRandomFillerName()
    {
        // The integer overload of Random.Range excludes its upper bound, so every entry can be
        // drawn; the list needs at least one.
        int index = Random.Range(0, fillerMarbleUsernames.Count);
        
        // Resolved synchronously into a plain string for the current locale.
        return fillerMarbleUsernames[index].GetLocalizedString();
    }
    
    public LocalizedString GetRandomWinnerOption()
    {
        int index = Random.Range(0, winnerDialogueOptionsLoc.Count);
        
        // Returns the LocalizedString itself, leaving resolution to the caller.
        return winnerDialogueOptionsLoc[index];
    }

    void OnEnable()
    {
        // Every enable starts with the stop button hidden.
        DeActivateStopButton();
    }

    public void ActivateStopButton()
    {
        stopButton.gameObject.SetActive(true);
    }

    public void DeActivateStopButton()
    {
        stopButton.gameObject.SetActive(false);
    }
}
