/*
 * Opens the appearance shop when the player character enters this object's trigger: the player is
 * stopped, the named menu panel is shown, and the shop panel is filled from the assigned skin
 * database.
 */
using UnityEngine;
using UnityEngine.Events;

[RequireComponent(typeof(Collider2D))]
public class AppearanceShopTrigger : MonoBehaviour
{
    [Header("Skins")]
    public SkinDatabase skinDatabase;

    private float enableTime;

    private void OnEnable()
    {
        enableTime = Time.time;
        var col = GetComponent<Collider2D>();
        if (col) col.isTrigger = true;
    }

    // Unity Event, on trigger enter
    private void OnTriggerEnter2D(Collider2D other)
    {
        // Ignores entries in the first second after enabling, and entries while the player is
        // still more than 2.5 units short of its movement target.
        if (Time.time - enableTime < 1f) return;
        var oc = other.GetComponentInParent<OverworldCharacter>();
        if (oc == null || !oc.isPlayer) return;
        if (Vector2.Distance(oc.GetTargetPosition(), oc.transform.position) > 2.5f) return;
        oc.ForceStop();

        var panel = Singleton.Instance.menuManager.appearanceShopPanel;
        Singleton.Instance.menuManager.ShowPanel(menuPanelName);

        if (panel != null && skinDatabase != null)
        {
            panel.PopulateFromDatabase(skinDatabase);
        }
    }

    [Header("Menu")]
    public string menuPanelName = "AppearanceShop";
}
