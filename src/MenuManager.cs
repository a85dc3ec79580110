using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Shows the menu panels by name, one at a time: showing a panel hides the one on top and remembers it, so Back
/// closes the top panel and shows the one before it again. HideAll closes every panel and forgets the history.
/// </summary>
public class MenuManager : MonoBehaviour
{
    public List<MenuPanel> allPanels = new List<MenuPanel>();
    public AppearanceShopPanel appearanceShopPanel;

    readonly List<MenuPanel> history = new List<MenuPanel>();

    MenuPanel Top => history.Count > 0 ? history[history.Count - 1] : null;

    public T GetPanel<T>(string panelName) where T : MenuPanel
    {
        return allPanels.Find(p => p != null && p.panelName == panelName) as T;
    }

    public void ShowPanel(string panelName)
    {
        MenuPanel panel = GetPanel<MenuPanel>(panelName);
        if (panel == null)
        {
            Debug.LogWarning("MenuManager: no panel named " + panelName);
            return;
        }
        // Showing the panel already on top only refreshes it.
        if (Top != null && Top != panel) Top.OnHide();
        history.Remove(panel);
        history.Add(panel);
        panel.OnShow();
    }

    /// <summary>Closes the top panel and shows the previous one, if any.</summary>
    public void Back()
    {
        MenuPanel top = Top;
        if (top == null) return;
        history.RemoveAt(history.Count - 1);
        top.OnHide();
        if (Top != null) Top.OnShow();
    }

    public void HideAll()
    {
        history.Clear();
        foreach (MenuPanel panel in allPanels)
            if (panel != null && panel.gameObject.activeSelf) panel.OnHide();
    }
}
