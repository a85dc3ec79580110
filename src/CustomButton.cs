/*
 * Invokes the configured UnityEvent when ButtonDown is called; the mouse-down handler does
 * nothing.
 */
using UnityEngine;
using UnityEngine.Events;

public class CustomButton : MonoBehaviour, IButtonBehavior
{
    public UnityEvent eventOnClick;

    private void OnMouseDown()
    {
        return;
    }

    public void ButtonDown()
    {
        eventOnClick?.Invoke();
    }
}
