/*
 * Closes the MenuPanel that holds this button when the button is pressed, either by deactivating
 * that panel's GameObject or by calling Back() on the shared menu manager.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Button))]
public class ClosePanelButton : MonoBehaviour, IButtonBehavior
{
    private Button _button;

    [Tooltip("If true, simply deactivates the MenuPanel GameObject instead of using MenuManager.Back().")]
    public bool simpleGameObjectDeactivate = false; // если true — просто отключаем панель

    void Awake()
    {
        _button = GetComponent<Button>();
    }

    public void ButtonEntered() { }
    public void ButtonExited() { }

    public void ButtonDown()
    {
        // Presses are ignored while the cached Button is non-interactable.
        if (_button != null && !_button.interactable) return;
        ClosePanel();
    }

    /// <summary>
    /// Закрывает панель, в которой находится кнопка
    /// </summary>
    public void ClosePanel()
    {
        // GetComponentInParent also checks this GameObject and returns the nearest MenuPanel.
        MenuPanel panel = GetComponentInParent<MenuPanel>();
        if (panel == null)
        {
            Debug.LogWarning("ClosePanelButton: no parent MenuPanel found to close.", this);
            return;
        }

        if (simpleGameObjectDeactivate)
        {
            panel.gameObject.SetActive(false);
        }
        else
        {
            // The found panel is not passed on here, so it only needs to exist.
            Singleton.Instance.menuManager.Back();
        }
    }
}
