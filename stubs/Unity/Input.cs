// Stand-in for the Unity engine: the Input System keyboard. EngineHost.PressKey presses a key for one frame.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, Escape, LeftArrow, RightArrow, UpArrow, DownArrow,
        Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public class InputDevice { }

    public class KeyControl
    {
        public Key keyCode { get; }
        internal KeyControl(Key key) { keyCode = key; }
        public bool wasPressedThisFrame => Keyboard.pressed.Contains(keyCode);
    }

    public class Keyboard : InputDevice
    {
        internal static readonly HashSet<Key> pressed = new();
        readonly Dictionary<Key, KeyControl> keys = Enum.GetValues<Key>().Where(k => k != Key.None).ToDictionary(k => k, k => new KeyControl(k));
        /// <summary>
        /// Never null here, where Unity's Keyboard.current is null when no keyboard is present.
        /// </summary>
        public static Keyboard current { get; } = new();
        public KeyControl this[Key key] => keys[key];
        public IReadOnlyList<KeyControl> allKeys => keys.Values.ToArray();
        public KeyControl f4Key => keys[Key.F4];
        public KeyControl escapeKey => keys[Key.Escape];
    }
}
