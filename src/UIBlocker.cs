using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Small UI helpers that need nothing but built-in Unity:
/// 1) Check if the pointer is over anything the EventSystem raycasters hit.
/// </summary>
public static class UIBlocker
{
    /// <summary>
    /// Returns true if the mouse/touch is over anything hit by the EventSystem raycasts.
    /// </summary>
    public static bool IsPointerOverUI()
    {
        if (EventSystem.current == null) return false;

        var pos = GetPointerPosition();

        var pointerData = new PointerEventData(EventSystem.current) { position = pos };
        // Shared static buffer: this is not reentrant, and results from a previous call are
        // discarded.
        _results.Clear();
        EventSystem.current.RaycastAll(pointerData, _results);

        // Any raycast hit counts, including elements that do not handle clicks.
        if (_results.Count <= 0) return false;
        
        return true; // hits something
    }
    
    private static Vector2 GetPointerPosition()
    {
        // Default (new Input System): mouse position
        if (UnityEngine.InputSystem.Mouse.current != null)
            return UnityEngine.InputSystem.Mouse.current.position.ReadValue();

        // Touch fallback
        if (UnityEngine.InputSystem.Touchscreen.current != null &&
            UnityEngine.InputSystem.Touchscreen.current.touches.Count > 0)
            return UnityEngine.InputSystem.Touchscreen.current.touches[0].position.ReadValue();

        // With no pointer device it raycasts at screen origin, which can still report a hit.
        return Vector2.zero;
    }

    static readonly System.Collections.Generic.List<RaycastResult> _results = new(8);
}
