using UnityEngine;

public class OW_MenuPanelTrigger : MonoBehaviour
{
    public string menuPanelName;
    private float enableTime;

    private void OnEnable()
    {
        // Reset on every enable, so the one-second grace period restarts each time the trigger is
        // re-enabled.
        enableTime = Time.time;
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        // Only trigger if enabled at least 1 second ago
        if (Time.time - enableTime < 1f)
            return;

        OverworldCharacter overworldCharacter = other.GetComponent<OverworldCharacter>();
        if (overworldCharacter == null)
            return;

        // Only react to player
        if (!overworldCharacter.isPlayer)
            return;

        // Ensure the player is not just passing through mid-move:
        // require its target position to be close to its current position.
        if (Vector2.Distance(overworldCharacter.GetTargetPosition(), overworldCharacter.transform.position) > 2.5f)
            return;

        // Ensure player is stopped before menu opens
        overworldCharacter.ForceStop();

        // Assumes menuManager exists; there is no null guard here.
        Singleton.Instance.menuManager.ShowPanel(menuPanelName);
    }
}
