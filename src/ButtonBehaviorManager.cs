/*
 * Each frame, this finds the button under the mouse by testing 2D colliders at the world-space
 * mouse position. For each hit collider, it walks up the hierarchy to the first MonoBehaviour that
 * implements IButtonBehavior. If any menu panel is active and the restriction flag is set, hits
 * outside the active panels are skipped. When the chosen root changes, every behavior on the old
 * root is told it was exited before the new root's behaviors are told they were entered. A left
 * click then sends ButtonDown to the current root's behaviors.
 */
using System.Linq;
using UnityEngine;

/// <summary>
/// Detects which ButtonBehavior-derived object the mouse is hovering (via 2D physics)
/// and triggers its ButtonEntered / ButtonExited when the target changes.
/// </summary>
public class ButtonBehaviorManager : MonoBehaviour
{
    [Tooltip("If true, when any menu panel is open, only buttons under open panels will be interactable.")]
    public bool restrictToOpenPanelsWhenAnyPanelOpen = true;

    [Header("Debug")]
    [Tooltip("If true, logs when the hovered button root changes and which IButtonBehavior components are on it.")]
    public bool debugHover;

    [SerializeField]
    [Tooltip("Current hovered button root (read-only, for debugging).")]
    Transform currentHoverRoot;

    /// <summary>
    /// This shared empty array keeps currentHoverBehaviors non-null after a hover change, so the
    /// Length check in the click test is valid.
    /// </summary>
    static readonly IButtonBehavior[] EmptyBehaviors = System.Array.Empty<IButtonBehavior>();
    IButtonBehavior[] currentHoverBehaviors = System.Array.Empty<IButtonBehavior>();

    void Update()
    {
        Vector2 mousePos = Singleton.Instance.playerInputManager.mousePosWorldSpace;

        // Only allow buttons under open panels when any panel is open
        Transform[] openPanelRoots = Singleton.Instance.menuManager.allPanels
            .Where(p => p.gameObject.activeInHierarchy)
            .Select(p => p.transform)
            .ToArray();
        bool anyPanelOpen = openPanelRoots.Length > 0;

        Collider2D[] hits = Physics2D.OverlapPointAll(mousePos);

        Transform newRoot = null;
        IButtonBehavior[] newBehaviors = null;

        foreach (Collider2D col in hits)
        {
            // Inactive parents are excluded, and the first IButtonBehavior found becomes the
            // candidate root.
            var mb = col.GetComponentsInParent<MonoBehaviour>(false)
                        .FirstOrDefault(mb => mb is IButtonBehavior);
            if (mb == null) continue;

            Transform root = mb.transform;
            if (anyPanelOpen && restrictToOpenPanelsWhenAnyPanelOpen)
            {
                // IsChildOf is also true when the root is the panel object itself.
                bool underOpenPanel = openPanelRoots.Any(panel => root.IsChildOf(panel));
                if (!underOpenPanel) continue;
            }

            // The first qualifying hit in the array wins and stops the search.
            newRoot = root;
            // Every IButtonBehavior on the root object itself is gathered, so several effects on
            // one button all receive the same events.
            newBehaviors = root.GetComponents<MonoBehaviour>()
                               .Where(mb => mb is IButtonBehavior)
                               .Cast<IButtonBehavior>()
                               .ToArray();
            break;
        }

        // Hover changed: exit previous, enter new
        if (newRoot != currentHoverRoot)
        {
            // Exit runs before the swap, so moving straight from one button to another still exits
            // the old button first.
            if (currentHoverBehaviors != null)
                foreach (var b in currentHoverBehaviors)
                    b?.ButtonExited();

            currentHoverRoot = newRoot;
            currentHoverBehaviors = newBehaviors ?? EmptyBehaviors;

            if (currentHoverRoot != null)
                foreach (var b in currentHoverBehaviors)
                    b?.ButtonEntered();

            if (debugHover)
            {
                if (currentHoverRoot != null)
                {
                    string behaviorNames = string.Join(", ", 
                        currentHoverBehaviors
                            .Where(b => b != null)
                            .Select(b => b.GetType().Name));
                    Debug.Log($"[ButtonBehaviorManager] Hovering root: {currentHoverRoot.name} | Behaviors: {behaviorNames}", currentHoverRoot);
                }
                else
                {
                    Debug.Log("[ButtonBehaviorManager] Hovering: None");
                }
            }
        }

        // The click is checked after the hover update, so a click in the frame the pointer arrives
        // goes to the new root.
        if (currentHoverRoot != null && currentHoverBehaviors.Length > 0 && Input.GetMouseButtonDown(0))
        {
            foreach (var b in currentHoverBehaviors)
                b?.ButtonDown();
        }
    }
}
