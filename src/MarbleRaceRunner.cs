/*
 * Runs one marble race as a coroutine: it pauses gameplay, has the spawner create a marble per
 * chatter, asks the player to bet on a color in the dialogue box, counts down and unpauses. Marble
 * finish events and the stop button set shared fields (_winner, stopButtonPressed) that the main
 * loop polls each frame, while _raceRunning decides which finishes count and whether the stop
 * button appears. A winner gets VFX, a move to the centre, a crown and dialogue chosen by whether
 * the bet matched; pressing stop instead clears the marbles and plays the stopped-race dialogue.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Localization;

public class MarbleRaceRunner : MonoBehaviour
{
    public delegate void ChatterDelegate(ChatterInfo ci);
    /// <summary>
    /// Raised with the winner's ChatterInfo after the losers are hidden and before the winner
    /// animation starts.
    /// </summary>
    public static ChatterDelegate RaceWonEvent;


    [Header("UI")]
    [Tooltip("Seconds to show the 'Winner' notification.")]
    public float winnerToastDuration = 3f;

    [Header("Refs")]
    public MarbleSpawner spawner;

    /// <summary>
    /// True from race setup until a winner is handled; while false, finish events and the delayed
    /// stop button are ignored.
    /// </summary>
    private bool _raceRunning = false;
    private Marble _winner = null;
    private Coroutine _raceRoutine = null;

    /// <summary>
    /// Index of the color button the player picked, compared with the winner's assignedColorIndex
    /// once the race ends.
    /// </summary>
    int bettedIndex;

    /// <summary>
    /// The handlers are subscribed only while this object is active; the selector switches off
    /// every runner but the chosen one, so only that runner reacts.
    /// </summary>
    private void OnEnable()
    {
        MarbleRaceFinishTrigger.MarbleFinishedEvent += OnMarbleFinished;
        RunManager.RunEndedEvent += OnRunEnded;
        StopTryButton.StopButtonPressedAction += OnStopButtonPressed;
    }

    private void OnDisable()
    {
        MarbleRaceFinishTrigger.MarbleFinishedEvent -= OnMarbleFinished;
        RunManager.RunEndedEvent -= OnRunEnded;
        StopTryButton.StopButtonPressedAction -= OnStopButtonPressed;
    }

    private bool stopButtonPressed = false;
    void OnStopButtonPressed()
    {
        stopButtonPressed = true;
    }

    private void OnRunEnded()
    {
        // Halts coroutines started on this component, such as the spawn, stop-button and
        // winner-move routines.
        StopAllCoroutines();
    }

    private void OnMarbleFinished(Marble marble)
    {
        // Only the first marble to finish during a running race is kept; later finishes, and
        // finishes outside a race, are dropped.
        if (!_raceRunning || _winner != null) return;
        _winner = marble;
    }

    /// <summary>
    /// General runner that:
    /// - Spawns marbles from chatterInfos
    /// - Counts down (3-2-1)
    /// - Waits for the first finish event
    /// - Handles winner celebration & notification
    /// - Returns control when finished
    /// </summary>
    public IEnumerator RunRaceRoutine(List<ChatterInfo> chatterInfos, DialogueContext dc)
    {
        if (spawner == null)
        {
            Debug.LogWarning("[MarbleRaceRunner] No spawner assigned.");
            yield break;
        }

        // Without the spawner or the global race settings, the routine ends before it touches the
        // pause state.
        MarbleRaceGlobal marbleRaceGlobal = MarbleSingleton.Instance?.marbleRaceGlobal;
        if (marbleRaceGlobal == null)
        {
            Debug.LogWarning("[MarbleRaceRunner] MarbleRaceGlobal not found.");
            yield break;
        }

        // Reset per-race state
        _winner = null;
        _raceRunning = true;
        // Reset here so that a press left over from an earlier race cannot stop this one.
        stopButtonPressed = false;

        Singleton.Instance.pauseManager.SetPaused(true); // Pause gameplay

        yield return new WaitForSeconds(0.01f);

        // 1) Spawn marbles
        yield return StartCoroutine(spawner.SpawnMarbles(chatterInfos));

        // This is the spawner's own list, refilled with this race's marbles.
        List<Marble> spawnedMarbles = spawner.GetSpawnedMarbles();

        yield return StartCoroutine(dc.dialogueBox.FadeInDialogueBox());
        dc.dialogueBox.SetDialogueText(marbleRaceGlobal.pickMarbleColorLoc.GetLocalizedString(), true);

        // Offers only as many choices as there are both colors and marbles; for example, 6 colors
        // and 4 marbles give 4 buttons.
        int numColors = Mathf.Min(marbleRaceGlobal.colorList.Count, spawnedMarbles.Count);
        dc.dialogueBox.ActivateButtons(numColors);

        for (int i = 0; i < numColors; i++)
        {
            dc.dialogueBox.choiceButtons[i].SetText(marbleRaceGlobal.colorList[i].label.GetLocalizedString());
            dc.dialogueBox.choiceButtons[i].buttonText.color = marbleRaceGlobal.colorList[i].color;
        }

        bool buttonSelected = false;

        // Polls the buttons every frame; if several report a press in the same frame, the highest
        // index is kept.
        while (!buttonSelected)
        {
            for (int i = 0; i < numColors; i++) //there's technically an edge case where there's less buttons than marbles
            {
                if (dc.dialogueBox.choiceButtons[i].buttonPressed)
                {
                    bettedIndex = i;
                    buttonSelected = true;
                }
            }
            yield return null;
        }

        dc.dialogueBox.HideAllChoiceButtons();
        yield return StartCoroutine(dc.dialogueBox.FadeOutDialogueBox());

        // 3) Countdown
        Singleton.Instance.uiManager.ShowNotification("3", 1, 1);
        // Each countdown step shows a one-second notification with its sound, so GO appears about
        // three seconds after the bet.
        marbleRaceGlobal.countdown3.Play(Vector3.zero);
        yield return new WaitForSeconds(1f);

        Singleton.Instance.uiManager.ShowNotification("2", 1, 1);
        marbleRaceGlobal.countdown2.Play(Vector3.zero);
        yield return new WaitForSeconds(1f);

        Singleton.Instance.uiManager.ShowNotification("1", 1, 1);
        marbleRaceGlobal.countdown1.Play(Vector3.zero);
        yield return new WaitForSeconds(1f);

        Singleton.Instance.uiManager.ShowNotification(marbleRaceGlobal.goLoc.GetLocalizedString(), 1, 1);
        marbleRaceGlobal.countdownGO.Play(Vector3.zero);

        // 4) Resume the game (race begins)
        Singleton.Instance.pauseManager.SetPaused(false);

       // Started without being awaited; it only shows the stop button after a configured delay and
       // skips showing it if a winner arrives first.
       StartCoroutine(StopButtonRoutine());


        // 5) Wait for winner or stop button
        while (_winner == null)
        {
            
            // The stop path runs its own cleanup and dialogue and then ends the routine, skipping
            // all of the winner handling below.
            if (stopButtonPressed)
            {
                yield return StartCoroutine(StopRaceCoroutine(dc, spawnedMarbles));
                yield break;
            }
            yield return null;
        }

        // 6) Winner path: pause again, winner animation
        _raceRunning = false;
        // Hides the stop button in case the delayed routine has already shown it.
        marbleRaceGlobal.DeActivateStopButton();

        foreach (Marble m in spawnedMarbles)
        {
            if (m != null)
                m.SetRBKinematic();
        }

        // The VFX is tinted to the winner's color when it carries a SetParticleSystemColor
        // component.
        GameObject winnerVFX = marbleRaceGlobal.winnerVFX.Spawn(_winner.transform.position);

        if (winnerVFX != null)
        {
            SetParticleSystemColor winnerSetParticleSystemColor = winnerVFX.GetComponent<SetParticleSystemColor>();
            if (winnerSetParticleSystemColor != null)
            {
                winnerSetParticleSystemColor.targetColor = _winner.assignedColor;
                winnerSetParticleSystemColor.Apply();
                winnerSetParticleSystemColor.Play();

            }
        }

        marbleRaceGlobal.winnerSFX.Play(Vector3.zero);

        // Disable other marbles
        foreach (Marble m in spawnedMarbles)
        {
            // Each pass waits 0.02 s, the winner's turn included, so 10 marbles take about 0.2 s
            // to clear.
            if (m != _winner) m.gameObject.SetActive(false); //disable losers
            yield return new WaitForSeconds(0.02f);

        }

        if (RaceWonEvent != null)
            RaceWonEvent.Invoke(_winner.chatterInfo);

        _winner.SetAsWinner();
        // Not awaited: the winner glides to the centre while the toast and crown steps below run.
        StartCoroutine(MoveWinnerToCenterCoroutine(_winner));


        // 7) Winner notification
        string winnerName = _winner.chatterInfo.username;
        // The localized text gets winnerName from the anonymous object and is prefixed with a
        // color tag in the winner's color.
        string msg = Helpers.ColorTag(_winner.assignedColor) + marbleRaceGlobal.marbleWinnerLoc.GetLocalizedString(new { winnerName });
        Singleton.Instance.twitchGeneralUI.ShowNotification(msg, marbleRaceGlobal.winnerToastDuration); // toast
        // The toast's on-screen time comes from the global settings, while this wait uses this
        // runner's own winnerToastDuration, so the two can differ.
        yield return new WaitForSeconds(winnerToastDuration);

        //crown animation
        _winner.AwardCrown();
        // The crown goes both to the marble and, by username, to the chatter manager.
        Singleton.Instance.chatterManager.AwardCrown(_winner.chatterInfo.username);


        // 8) Win/lose dialogue
        yield return new WaitForSeconds(2f);

        for (int i = 0; i < numColors; i++)
        {
            // Sets the choice button text back to white, since the bet step tinted it with marble
            // colors and the dialogue box is reused.
            dc.dialogueBox.choiceButtons[i].buttonText.color = Color.white;
        }


        LocalizedString lsMarbleWinnerDialogue = marbleRaceGlobal.GetRandomWinnerOption();

        lsMarbleWinnerDialogue["name"] = new UnityEngine.Localization.SmartFormat.PersistentVariables.StringVariable
        { Value = _winner.chatterInfo.username }; //needed for username insertion. cause when you give a name, locker is all "oohhh yeah", doesn't say name like other chatters

        DialogueLine winnerDLine = marbleRaceGlobal.winnerDialogueLine;
        // This DialogueLine comes from the shared settings, so each race overwrites its localized
        // line before running it.
        winnerDLine.dialogueLineLoc = lsMarbleWinnerDialogue;

        // Each dialogue step is wrapped in a Task and polled once per frame until it stops
        // running, which keeps the lines in order.
        Task dialogueTask = new Task(winnerDLine.RunTask(dc));
        while (dialogueTask.Running)
            yield return null;

        Task notRealTask;
        // Filler marbles made by the spawner have realChatter set to false and get an extra line
        // after the winner's.
        if (!_winner.chatterInfo.realChatter)
        {
            notRealTask = new Task(marbleRaceGlobal.notARealChatterLine.RunTask(dc));
            while (notRealTask.Running)
                yield return null;
        }

        bool correctlyPredicted = false;

        // Decides which of the two prediction dialogues closes the race.
        if (_winner.assignedColorIndex == bettedIndex)
            correctlyPredicted = true;

        if (correctlyPredicted)
        {
            notRealTask = new Task(marbleRaceGlobal.predictedCorrectlyTask.RunTask(dc));

            while (notRealTask.Running)
                yield return null;

        }

        else
        {

            notRealTask = new Task(marbleRaceGlobal.predictedIncorrectlyTask.RunTask(dc));

            while (notRealTask.Running)
                yield return null;

        }
    }

    /// <summary>
    /// Over winnerLerpDuration, moves the winner's rigidbody toward the world origin, scales it
    /// uniformly from its current x scale toward winnerEndScale and turns its rotation toward 0.
    /// Here t is elapsed/duration, so with a 2 s duration the marble is halfway at 1 s; a duration
    /// of 0 or less skips the loop.
    /// </summary>
    private IEnumerator MoveWinnerToCenterCoroutine(Marble winner)
    {
        // Get references to config values
        float duration = MarbleSingleton.Instance.marbleRaceGlobal.winnerLerpDuration;
        float elapsedTime = 0f;

        // Get references to marble transform & RB
        Rigidbody2D marbleRb = winner.rb;
        Vector2 startPoint = marbleRb.position;
        Vector2 endPoint = Vector2.zero;
        float endScale = MarbleSingleton.Instance.marbleRaceGlobal.winnerEndScale;
        float startScale = winner.transform.localScale.x;
        float startRotation = marbleRb.rotation;
        float endRotation = 0f;

        // Animate over duration
        while (elapsedTime < duration)
        {
            // Lerp position
            float t = elapsedTime / duration;
            marbleRb.position = Vector2.Lerp(startPoint, endPoint, t);

            // Lerp scale
            float currentScale = Mathf.Lerp(startScale, endScale, t);
            winner.transform.localScale = new Vector3(currentScale, currentScale, currentScale);

            // Lerp rotation
            float newRotation = Mathf.Lerp(startRotation, endRotation, t);
            marbleRb.rotation = newRotation;

            // Increment time
            elapsedTime += Time.deltaTime;

            yield return null;
        }

    }

    //yielding "null" basically yields for a single FRAME

    

    private IEnumerator StopRaceCoroutine(DialogueContext dc, List<Marble> spawnedMarbles)
    {
        // No winner is set on this path, so the loop below disables every marble.
        MarbleSingleton.Instance.marbleRaceGlobal.DeActivateStopButton();

        //StopConductingRace
        foreach (Marble m in spawnedMarbles)
        {
            if (m != null)
                m.SetRBKinematic();
        }

        // Disable other marbles with a delay
        foreach (Marble m in spawnedMarbles)
        {
            if (m != _winner) m.gameObject.SetActive(false); //disable losers
            yield return new WaitForSeconds(0.02f);

        }

        if (MarbleSingleton.Instance != null)
        {
            // Plays the stopped-race dialogue and waits for it to finish before the race routine
            // ends.
            Task dialogueTask = new Task(MarbleSingleton.Instance.marbleRaceGlobal.stoppedRaceTask.RunTask(dc));

            while (dialogueTask.Running)
                yield return null;

        }
    }

    /// <summary>
    /// Shows the stop button after timeBeforeStopButtonShows, but only if the race has not already
    /// been won by then.
    /// </summary>
    private IEnumerator StopButtonRoutine()
    {

        if (MarbleSingleton.Instance == null) yield break;

        yield return new WaitForSeconds(MarbleSingleton.Instance.marbleRaceGlobal.timeBeforeStopButtonShows);
        if (MarbleSingleton.Instance == null || !_raceRunning) yield break;
        MarbleSingleton.Instance.marbleRaceGlobal.ActivateStopButton();

    }

}
