// Stand-in for Unity's Input System: Mouse and Keyboard devices whose state the host sets (stand-in Set methods).
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }
        public bool wasReleasedThisFrame { get; private set; }
        internal event Action Changed;
        /// <summary>Stand-in only: a change sets wasPressed/wasReleasedThisFrame until the end of the next StandInHost.RunFrame.</summary>
        public void Set(bool pressed)
        {
            if (pressed == isPressed) return;
            isPressed = pressed; if (pressed) wasPressedThisFrame = true; else wasReleasedThisFrame = true;
            Changed?.Invoke();
        }
        internal void EndFrame() { wasPressedThisFrame = false; wasReleasedThisFrame = false; }
    }

    public class KeyControl : ButtonControl { }

    public class Vector2Control
    {
        private Vector2 _value;
        public Vector2 ReadValue() => _value;
        /// <summary>Stand-in only.</summary>
        public void Set(Vector2 value) => _value = value;
    }
}

namespace UnityEngine.InputSystem
{
    /// <summary>The keys the project reads.</summary>
    public enum Key { G, LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, Escape }

    /// <summary>Mouse.current is never null. Scroll returns to zero at the end of every frame.</summary>
    public class Mouse
    {
        public static Mouse current { get; } = new Mouse();
        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control scroll { get; } = new Vector2Control();
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        internal void EndFrame() { leftButton.EndFrame(); rightButton.EndFrame(); scroll.Set(new Vector2(0, 0)); }
    }

    /// <summary>Keyboard.current is never null; keyboard[key] and the named keys are the same controls; shift/ctrl/alt follow either side.</summary>
    public class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();
        private readonly Dictionary<Key, KeyControl> _keys = new Dictionary<Key, KeyControl>();
        public KeyControl this[Key key] => _keys[key];
        public ButtonControl shiftKey { get; } = new ButtonControl();
        public ButtonControl ctrlKey { get; } = new ButtonControl();
        public ButtonControl altKey { get; } = new ButtonControl();
        Keyboard()
        {
            foreach (Key key in Enum.GetValues(typeof(Key))) _keys[key] = new KeyControl();
            Pair(Key.LeftShift, Key.RightShift, shiftKey); Pair(Key.LeftCtrl, Key.RightCtrl, ctrlKey); Pair(Key.LeftAlt, Key.RightAlt, altKey);
        }
        void Pair(Key left, Key right, ButtonControl either) { Action sync = () => either.Set(this[left].isPressed || this[right].isPressed); this[left].Changed += sync; this[right].Changed += sync; }
        internal void EndFrame() { foreach (var key in _keys.Values) key.EndFrame(); shiftKey.EndFrame(); ctrlKey.EndFrame(); altKey.EndFrame(); }
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl gKey => this[Key.G];
    }
}
