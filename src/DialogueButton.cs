/*
 * Dialogue choice button. ButtonDown sets buttonPressed to true and nothing here clears it;
 * SetText changes the label only when a text component is assigned, and the enter and exit hooks
 * do nothing.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class DialogueButton : MonoBehaviour, IButtonBehavior
{
    public TMP_Text buttonText;
    [HideInInspector]
    public bool buttonPressed = false;

    public void ButtonEntered() { return; }
    public void ButtonExited() { return; }
    public void ButtonDown()
    {
        buttonPressed = true;
    }
    
    public void SetText(string text)
    {
        if (buttonText != null)
        {
            buttonText.text = text;
        }
    }
}
