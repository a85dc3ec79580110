/*
 * Opens the appearance shop from a dialogue. It first checks that the shared menu manager exists,
 * then shows the panel named by menuPanelName and fills the manager's appearance shop panel from
 * the assigned skin database. A missing database only logs a warning, so the panel still opens but
 * stays unpopulated. The task then waits one frame before finishing.
 */
using UnityEngine;
using UnityEngine.Localization;
using System.Collections;

[System.Serializable]
public class AppearanceShopDialogueTask : DialogueTask
{
    [Header("Appearance Shop Settings")]
    [Tooltip("Name of the menu panel to show (default: 'AppearanceShop').")]
    public string menuPanelName = "AppearanceShop";

    [Tooltip("The skin database to populate the shop with.")]
    public SkinDatabase skinDatabase;

    public override IEnumerator RunTask(DialogueContext dc)
    {
        // --- Sanity check singleton + menuManager
        if (Singleton.Instance == null || Singleton.Instance.menuManager == null)
        {
            Debug.LogError("DialogueTask_OpenAppearanceShop: Cannot find MenuManager!");
            // Without a menu manager nothing can be shown, so the task ends at once and the
            // dialogue moves on.
            yield break;
        }

        if (skinDatabase == null)
        {
            Debug.LogWarning("DialogueTask_OpenAppearanceShop: No skinDatabase assigned!");
        }

        // Get the AppearanceShopPanel from MenuManager
        var shopPanel = Singleton.Instance.menuManager.appearanceShopPanel;

        // Show the panel by name
        Singleton.Instance.menuManager.ShowPanel(menuPanelName);

        // Populate the panel with skin items from the database
        if (shopPanel != null && skinDatabase != null)
        {
            shopPanel.PopulateFromDatabase(skinDatabase);
        }

        yield return null;
    }
}
