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
        public float ReadValue() => isPressed ? 1f : 0f;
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

    public class KeyControl : ButtonControl
    {
        public KeyControl(Key keyCode) { this.keyCode = keyCode; }
        public Key keyCode { get; }
    }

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
    public enum Key
    {
        None, Space, Enter, Tab,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete
    }

    /// <summary>Mouse.current is never null. Scroll returns to zero at the end of every frame.</summary>
    public class Mouse
    {
        public static Mouse current { get; } = new Mouse();
        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control scroll { get; } = new Vector2Control();
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public ButtonControl middleButton { get; } = new ButtonControl();
        internal void EndFrame() { leftButton.EndFrame(); rightButton.EndFrame(); middleButton.EndFrame(); scroll.Set(Vector2.zero); }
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
            foreach (Key key in Enum.GetValues(typeof(Key))) if (key != Key.None) _keys[key] = new KeyControl(key);
            Pair(Key.LeftShift, Key.RightShift, shiftKey); Pair(Key.LeftCtrl, Key.RightCtrl, ctrlKey); Pair(Key.LeftAlt, Key.RightAlt, altKey);
        }
        void Pair(Key left, Key right, ButtonControl either) { Action sync = () => either.Set(this[left].isPressed || this[right].isPressed); this[left].Changed += sync; this[right].Changed += sync; }
        internal void EndFrame() { foreach (var key in _keys.Values) key.EndFrame(); shiftKey.EndFrame(); ctrlKey.EndFrame(); altKey.EndFrame(); }
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl deleteKey => this[Key.Delete];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl rightShiftKey => this[Key.RightShift];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl rightCtrlKey => this[Key.RightCtrl];
        public KeyControl leftAltKey => this[Key.LeftAlt];
        public KeyControl rightAltKey => this[Key.RightAlt];
        public KeyControl gKey => this[Key.G];
    }
}
