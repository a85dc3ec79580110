using UnityEngine;
using UnityEngine.UI;
using TMPro;

using UnityEngine.Localization;

using UnityEngine.Playables;

public class RunStartPanel : MenuPanel
{
    public TMP_Text runTitleText;

    public Transform difficultyButtonParent;
    public Button difficultyButtonPrefab; //for each difficulty

    public Transform chaosCabbageParent;
    public TwitchModeToggle twitchModeToggle;

    RunData stagedRunData; //store a local reference to this SO

    private bool panelPopulated = false;


    public override void OnShow()
    {
        base.OnShow();

        // Populates only on the first show after a hide, reusing the RunData staged by the last
        // populate call.
        if (stagedRunData != null && !panelPopulated)
        {
            PopulateRunStartPanel(stagedRunData);
        }

        // Always refresh auth/interactable state when the panel becomes visible
        // so it reflects the latest Twitch auth and extension availability.
        if (twitchModeToggle != null)
        {
            twitchModeToggle.RefreshAuthAndInteractivity(revertToOffIfNotEligible: true);
        }
    }

    public override void OnHide()
    {
        base.OnHide();
        // Forces a rebuild of the buttons the next time the panel is shown.
        panelPopulated = false;
    }

    public void StartRun(Difficulty difficulty)
    {

        Singleton.Instance.playerStats.currentDifficulty = difficulty;
        // Uses the staged RunData, so PopulateRunStartPanel must have run before any button is
        // clicked.
        Singleton.Instance.runManager.StartNewRun(stagedRunData, "Map");
        Singleton.Instance.menuManager.HideAll();

    }

    public void PopulateRunStartPanel(RunData runData)
    {
        panelPopulated = true;
        //update any UI elements based on selected RunData
        if(runData.runDisplayName != null)
        {
            runTitleText.text = runData.runDisplayName.GetLocalizedString();
        }

        //destroy all children of the difficulty button parent
        foreach (Transform child in difficultyButtonParent)
        {
            Destroy(child.gameObject);
        }

        if (runData.allowChaosCabbages)
        {
            chaosCabbageParent.gameObject.SetActive(true);
        }
        else
        {
            chaosCabbageParent.gameObject.SetActive(false);
        }

        foreach (Difficulty difficulty in runData.difficulties)
        {
            //spawn & populate a button for this difficulty
            Button button = Instantiate(difficultyButtonPrefab, difficultyButtonParent); //spawn the button prefab inside the parent
            var hc = button.GetComponent<HoverableComponent>();

            if (hc != null)
            {
                hc.titleLoc = difficulty.displayName;
                // Only the first hover description is used; an empty list throws here.
                hc.descriptionLoc = difficulty.hoverDescriptions[0].GetLocalizedString(null);
                if (difficulty.icon != null)
                {
                    hc.image = difficulty.icon;
                }
            }

            var buttonText = button.GetComponentInChildren<TMP_Text>();
            var difficultyName = difficulty.displayName != null ? difficulty.displayName.GetLocalizedString() : "Difficulty";
            buttonText.text = difficultyName;

            //add the onClick listener for the button
            Difficulty capturedDiff = difficulty;
            button.onClick.AddListener(() =>
            {
                StartRun(capturedDiff);
            });
        }

        // Stored after building so later OnShow calls can rebuild from the same data.
        this.stagedRunData = runData;
    }
}
