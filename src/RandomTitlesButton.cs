/*
 * Shows and toggles whether the top or bottom player title is random, chosen by isTopTitle.
 * OnEnable reads the current setting from the player title manager into currentValue and the check
 * mark. ButtonDown flips that cached value, writes it back and updates the check mark.
 */
using UnityEngine.UI;
using UnityEngine;

public class RandomTitlesButton : MonoBehaviour, IButtonBehavior
{
    public bool isTopTitle = true;
    public Button button;
    public GameObject checkMark;
    private string title;
    private bool currentValue;

    void OnEnable()
    {
        // Auto-grab Button if not assigned
        if (button == null)
            button = GetComponent<Button>();

        // Get current title value from manager
        if (isTopTitle)
        {
            currentValue = Singleton.Instance.playerTitleManager.IsTopTitleRandom();
        }
        else
        {
            currentValue = Singleton.Instance.playerTitleManager.IsBottomTitleRandom();
        }
        
        // Update checkmark state based on current value
        if (checkMark != null)
            checkMark.SetActive(currentValue);
    }

    void ToggleRandom()
    {
        // The toggle starts from the cached value, so a change made in the manager while this is
        // enabled is not seen until the next OnEnable.
        currentValue = !currentValue; // Toggle value
        SetRandom(currentValue);
    }
    
    void SetRandom(bool value)
    {
        // Update in manager
        if (isTopTitle)
        {
            Singleton.Instance.playerTitleManager.SetTopTitleRandom(value);
        }
        else
        {
            Singleton.Instance.playerTitleManager.SetBottomTitleRandom(value);
        }

        // Update visual checkmark
        if (checkMark != null)
        {
            checkMark.SetActive(value);
        }
    }
    
    public void ButtonEntered()
    {
    }

    public void ButtonExited()
    {

    }

    public void ButtonDown()
    {
        // Presses on a non-interactable button are ignored. With no Button found, every press
        // toggles.
        if(button != null && !button.interactable) return;

        ToggleRandom();
    }
}
