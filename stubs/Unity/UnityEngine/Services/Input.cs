// Stand-in for Unity's UnityEngine.Input and KeyCode: key, button and pointer state that the host or a test sets, and
// the mouse events Unity sends from it (OnMouseDown, the EventSystem's pointer).
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        RightShift = 303, LeftShift, RightControl, LeftControl,
        Mouse0 = 323, Mouse1, Mouse2,
    }

    /// <summary>A press or release counts (GetKeyDown/GetKeyUp) until the end of the frame it falls in; set between
    /// frames, it counts for the next frame. Mouse buttons are the keys Mouse0..Mouse2.</summary>
    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), pressedNow = new HashSet<KeyCode>(), releasedNow = new HashSet<KeyCode>();

        public static Vector3 mousePosition { get; private set; }
        public static bool GetKeyDown(KeyCode key) => pressedNow.Contains(key);
        public static bool GetKeyUp(KeyCode key) => releasedNow.Contains(key);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);

        /// <summary>Stand-in hook: moves the pointer (screen pixels).</summary>
        public static void SetMousePosition(Vector2 position) => mousePosition = new Vector3(position.x, position.y, 0f);

        /// <summary>Stand-in hook: holds or lets go of a key; the change shows as Down/Up until the frame ends.</summary>
        public static void SetKey(KeyCode key, bool down)
        {
            if (down == held.Contains(key)) return;
            if (down) { held.Add(key); pressedNow.Add(key); }
            else { held.Remove(key); releasedNow.Add(key); }
        }

        /// <summary>Stand-in hook: SetKey for mouse button 0 (left), 1 (right) or 2 (middle).</summary>
        public static void SetMouseButton(int button, bool down) => SetKey(KeyCode.Mouse0 + button, down);

        /// <summary>Stand-in hook: a press and release within one frame (Down and Up both true, never held).</summary>
        public static void Click(int button = 0)
        {
            pressedNow.Add(KeyCode.Mouse0 + button);
            releasedNow.Add(KeyCode.Mouse0 + button);
        }

        /// <summary>From the frame loop before the Updates, as Unity's player loop: a press of the left button sends
        /// OnMouseDown to the object whose 2D collider is under the pointer (the one nearest the main camera), then the
        /// current EventSystem takes the press or release.</summary>
        internal static void SendPointerEvents()
        {
            if (!GetMouseButtonDown(0) && !GetMouseButtonUp(0)) return;
            Camera cam = Camera.main;
            if (GetMouseButtonDown(0) && cam != null)
            {
                Collider2D hit = Physics2D.OverlapPointAll(cam.ScreenToWorldPoint(mousePosition)).OrderBy(c => c.transform.position.z).FirstOrDefault();
                if (hit != null) Messages.Send(hit.gameObject, "OnMouseDown", null);
            }
            EventSystem events = EventSystem.current;
            if (events != null) events.ProcessPointer();
        }

        /// <summary>End of a frame (from the services' frame step): this frame's presses and releases are over.</summary>
        internal static void EndFrame() { pressedNow.Clear(); releasedNow.Clear(); }

        internal static void Clear()
        {
            held.Clear(); EndFrame();
            mousePosition = Vector3.zero;
        }
    }
}
