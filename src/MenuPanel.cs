using UnityEngine;

/// <summary>
/// A menu screen the MenuManager shows and hides by panelName. Showing activates the panel's object, hiding
/// deactivates it; panels override OnShow/OnHide to refresh themselves and call the base.
/// </summary>
public class MenuPanel : MonoBehaviour
{
    [Tooltip("Name the MenuManager finds this panel by (e.g. \"RunStart\").")]
    public string panelName;

    public virtual void OnShow()
    {
        gameObject.SetActive(true);
    }

    public virtual void OnHide()
    {
        gameObject.SetActive(false);
    }
}
