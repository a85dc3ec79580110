/*
 * Spawns one pooled dialogue start button for this trigger, places it at an offset from a base
 * position, and shows or hides it as the overworld player enters or leaves the trigger collider.
 * The button is created hidden in OnEnable and returned to the object pool in OnDisable.
 * SetDialogue re-initialises the button and hides it again. The button starts the dialogue itself
 * when clicked; this component only places the button and toggles whether it can be seen.
 */
using UnityEngine;

[RequireComponent(typeof(Collider2D))]
public class NPCDialogueTrigger : MonoBehaviour
{
    [Header("Dialogue")]
    [Tooltip("Dialogue to play when the button is clicked.")]
    public Dialogue dialogueToPlay;

    [Header("Button Prefab / Position")]
    [Tooltip("Optional parent for the button (e.g., a world-space UI canvas). If null, it will be parented to this transform.")]
    public Transform buttonParent;
    [Tooltip("Offset from this object's position where the button should appear (world units).")]
    public Vector2 buttonOffset = new Vector2(0f, 1.5f);

    public bool pause = true;

    NPCDialogueStartButton spawnedButton;
    Collider2D col;

    /// <summary>
    /// Runs in the editor when the component is added or reset, so the required collider is already
    /// a trigger before play; Awake repeats this at runtime.
    /// </summary>
    void Reset()
    {
        col = GetComponent<Collider2D>();
        if (col != null) col.isTrigger = true;
    }

    void Awake()
    {
        col = GetComponent<Collider2D>();
        if (col != null) col.isTrigger = true;
    }
    
    void OnEnable()
    {
        // If the button doesn't exist yet (e.g., first enable), spawn it once.
        if (spawnedButton == null)
        {
            // The button is spawned at the base position and only moved to the offset position
            // later by InitializeButton.
            Transform basePos = buttonParent != null ? buttonParent : transform;

            GameObject buttonObj = Singleton.Instance.prefabReferences.npcDialogueStartButton.Spawn(
                basePos.position,
                default(Quaternion)
            );
            if (buttonObj == null) return;

            spawnedButton = buttonObj.GetComponent<NPCDialogueStartButton>();

            // Example: a base at (3, 2) with the default offset (0, 1.5) puts the button at (3,
            // 3.5).
            Vector2 buttonPos = basePos.position;
            buttonPos += buttonOffset;

            spawnedButton.InitializeButton(buttonPos, dialogueToPlay, pause);
            // buttonParent is passed as it is, so a null value unparents the button; SetParent
            // keeps the world position set just above.
            spawnedButton.transform.SetParent(buttonParent);

            // Ensure it starts hidden & non-interactive
            spawnedButton.HideInstant();
            return;
        }

        // If it already exists, just make sure it’s reset to a valid hidden state.
        {
            // This branch runs only when the reference survived OnDisable, which clears it only if
            // Singleton.Instance existed at that time.
            Transform basePos = buttonParent != null ? buttonParent : transform;
            Vector2 buttonPos = (Vector2)basePos.position + buttonOffset;
            spawnedButton.InitializeButton(buttonPos, dialogueToPlay, pause);
            spawnedButton.HideInstant();
            spawnedButton.transform.SetParent(buttonParent);
        }
    }

    void OnDisable()
    {
        // Clean up the spawned button when this trigger is disabled
        if (spawnedButton != null && spawnedButton.gameObject != null && Singleton.Instance != null)
        {
            Singleton.Instance.objectPoolManager.ReturnToPool(Singleton.Instance.prefabReferences.npcDialogueStartButton, spawnedButton.gameObject);
            // Clearing the reference makes the next OnEnable spawn a fresh button instead of
            // reusing the pooled one.
            spawnedButton = null;
        }
    }

    void OnTriggerEnter2D(Collider2D other)
    {
        if (dialogueToPlay == null) return;

        if (Singleton.Instance.dialogueManager.IsPlayingDialogue())
        {
            return;
        }

        // The collider's own GameObject must carry an OverworldCharacter and must also be the
        // overworld manager's player, so other characters and child colliders of the player are
        // ignored.
        var player = other.GetComponent<OverworldCharacter>();
        if (player == null) return;

        // only the overworld player triggers this button
        OverworldCharacter overworldPlayer = Singleton.Instance != null ? Singleton.Instance.overworldManager?.player : null;
        if (overworldPlayer == null) return;

        if (other.gameObject == overworldPlayer.gameObject && spawnedButton != null)
        {
            spawnedButton.ShowButton();
        }
    }

    void OnTriggerExit2D(Collider2D other)
    {
        // Unlike entry, exit does not check for a playing dialogue, so leaving hides the button
        // even during a dialogue.
        if (dialogueToPlay == null) return;

        OverworldCharacter overworldPlayer = Singleton.Instance != null ? Singleton.Instance.overworldManager?.player : null;
        if (overworldPlayer == null) return;

        if (other.gameObject == overworldPlayer.gameObject && spawnedButton != null)
        {
            spawnedButton.HideButton();
        }
    }

    public void SetDialogue(Dialogue newDialogue)
    {
        dialogueToPlay = newDialogue;
        // With no button spawned yet, the new dialogue is only stored and is passed to the button
        // on the next OnEnable.
        if (spawnedButton == null) return;
        Transform basePos = buttonParent != null ? buttonParent : transform;
        Vector2 buttonPos = (Vector2)basePos.position + buttonOffset;
        spawnedButton.InitializeButton(buttonPos, dialogueToPlay, pause);
        // ShowButton is called only from OnTriggerEnter2D, so a player already inside the trigger
        // must leave and re-enter to see the button again.
        spawnedButton.HideInstant();
    }
}
