using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Chat-command router for a single world object.
/// - Subscribes only while this component is ENABLED (OnEnable/OnDisable) to avoid GC timing leaks.
/// - Routes eligible commands to polymorphic TwitchControl instances.
/// </summary>
public class TwitchCommandableObject : MonoBehaviour
{
    [Header("Controls")]
    [Tooltip("Add one or more controls (polymorphic).")]
    [SerializeReference] public List<TwitchControl> controls = new();

    [Header("Runtime")]
    [Tooltip("Parsing gate. When disabled, incoming chat messages are ignored.")]
    public bool controlsEnabled = true;

    // ---------------- Lifecycle ----------------
    void OnEnable()
    {
        TwitchChatMessageListener.OnChatMessage += HandleChatMessage;

        // Controls are initialized on every enable and disabled on every disable, so they must
        // cope with repeated cycles.
        for (int i = 0; i < controls.Count; i++)
        {
            controls[i]?.InitializeControl(this);
        }
    }

    void OnDisable()
    {
        TwitchChatMessageListener.OnChatMessage -= HandleChatMessage;

        for (int i = 0; i < controls.Count; i++)
        {
            controls[i]?.DisableControl();
        }
    }

    // ---------------- Event handling ----------------
    
    /// <summary>
    /// Chat message has been received. Search for applicable commands that fire events.
    /// </summary>
    /// <param name="chatterLogin">The login name used by Twitch for the chat message user.</param>
    /// <param name="text">The entire chat message text.</param>
    void HandleChatMessage(string chatterLogin, string text)
    {
        if (!controlsEnabled)
        {
            return;
        }
        
        // Only the first chat message in a frame is processed; later ones that frame are dropped,
        // even from other chatters.
        if (Time.frameCount == _lastProcessedFrame)
        {
            return;
        }
        // The frame is marked before the empty-text check, so a blank message still uses up the
        // frame.
        _lastProcessedFrame = Time.frameCount;
        
        if (string.IsNullOrWhiteSpace(text)) return;
        
        for (int i = 0; i < controls.Count; i++)
        {
            var control = controls[i];
            if (control == null) continue;

            // The first matching control wins; list order sets priority and one message fires at
            // most one control.
            if (control.CheckForCommand(text))
            {
                control.commandSFX.Play(transform.position);
                control.FireControl(chatterLogin, text);
                return;
            }
        }
    }

    // ---------------- Public toggles ----------------
    public void EnableControls()
    {
        controlsEnabled = true;
    }

    /// <summary>
    /// Unlike EnableControls, this also resets each control's state, not just the parsing gate.
    /// </summary>
    public void DisableControls()
    {
        controlsEnabled = false;

        for (int i = 0; i < controls.Count; i++)
        {
            controls[i]?.DisableControl();
        }
    }

    /// <summary>
    /// Starts at -1 so the first message is never taken as a repeat of the current frame.
    /// </summary>
    private int _lastProcessedFrame = -1;
}
