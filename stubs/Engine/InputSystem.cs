// Stand-in for the engine's Input System (UnityEngine.InputSystem): a keyboard the host presses;
// a key pressed by the host reads as wasPressedThisFrame in the next frame.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public sealed class KeyControl
    {
        public bool wasPressedThisFrame { get; internal set; }
    }

    public sealed class Keyboard
    {
        readonly Dictionary<Key, KeyControl> m_Keys = new();
        readonly HashSet<Key> m_Pressed = new();

        /// <summary>
        /// Settable and holding a keyboard from the start in this stub, unlike Unity, where current
        /// has no public setter and stays null until a keyboard device is added.
        /// </summary>
        public static Keyboard current { get; set; } = new();

        public KeyControl this[Key key] => m_Keys.TryGetValue(key, out var k) ? k : m_Keys[key] = new KeyControl();

        /// <summary>The host presses a key; the next frame sees it.</summary>
        public void Press(Key key) => m_Pressed.Add(key);

        internal void NextFrame()
        {
            foreach (var pair in m_Keys) pair.Value.wasPressedThisFrame = false;
            foreach (Key key in m_Pressed) this[key].wasPressedThisFrame = true;
            m_Pressed.Clear();
        }
    }
}
