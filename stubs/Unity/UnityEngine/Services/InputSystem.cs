// Stand-in for the Input System package's Mouse and Touchscreen: the mouse reads UnityEngine.Input's state.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.Controls
{
    public class Vector2Control
    {
        readonly Func<Vector2> read;
        internal Vector2Control(Func<Vector2> read) { this.read = read; }
        public Vector2 ReadValue() => read();
    }

    public class TouchControl
    {
        internal Vector2 at;
        public TouchControl() { position = new Vector2Control(() => at); }
        public Vector2Control position { get; }
    }
}

namespace UnityEngine.InputSystem
{
    public class Mouse
    {
        /// <summary>The one mouse, always attached.</summary>
        public static Mouse current { get; } = new Mouse();

        public Vector2Control position { get; } = new Vector2Control(() => Input.mousePosition);
    }

    public class Touchscreen
    {
        /// <summary>Null: the stand-in machine has no touchscreen.</summary>
        public static Touchscreen current { get; internal set; }
        public IReadOnlyList<TouchControl> touches { get; } = new List<TouchControl>();
    }
}
