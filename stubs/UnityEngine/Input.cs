// Stand-in for Unity's input: legacy Input/KeyCode/Cursor and the Input System's Keyboard/Mouse. State is set by a
// runner through StandIn (PressKey/ReleaseKey/PressMouse/...); the this-frame flags clear when StandIn.StepFrame runs.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Quote = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();
        internal static readonly Dictionary<string, float> axes = new Dictionary<string, float>();
        internal static Vector3 mouse;
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetMouseButtonDown(int button) => down.Contains(KeyCode.Mouse0 + button);
        /// <summary>
        /// An axis name that was never set reads 0 in this stub, unlike Unity, which throws an
        /// ArgumentException for an axis that is not set up in the Input Manager.
        /// </summary>
        public static float GetAxisRaw(string axis) => axes.TryGetValue(axis, out var v) ? v : 0f;
    }

    public static partial class StandIn
    {
        // Legacy and Input System keys move together; a KeyCode without an Input System name is legacy-only.
        public static void PressKey(KeyCode key)
        {
            if (Input.held.Add(key)) Input.down.Add(key);
            var k = InputSystem.Keyboard.MapKey(key);
            if (k != InputSystem.Key.None) InputSystem.Keyboard.current[k].Press();
        }
        public static void ReleaseKey(KeyCode key)
        {
            Input.held.Remove(key);
            var k = InputSystem.Keyboard.MapKey(key);
            if (k != InputSystem.Key.None) InputSystem.Keyboard.current[k].Release();
        }
        // The pointer, bottom-left origin like Unity's Input.mousePosition (Event.mousePosition outside a queued
        // click follows it).
        public static void SetMousePosition(Vector2 screenPoint) => Input.mouse = screenPoint;
        // button 0 = left, 1 = right.
        public static void PressMouse(int button)
        {
            PressKey(KeyCode.Mouse0 + button);
            InputSystem.Mouse.current.Button(button)?.Press();
        }
        public static void ReleaseMouse(int button)
        {
            ReleaseKey(KeyCode.Mouse0 + button);
            InputSystem.Mouse.current.Button(button)?.Release();
        }
        // Mouse movement and scroll for this frame (legacy axes "Mouse X", "Mouse Y", "Mouse ScrollWheel" get them too;
        // Input System scroll is 120 per notch, the legacy wheel axis 1 per notch).
        public static void SetMouseDelta(Vector2 delta)
        {
            InputSystem.Mouse.current.delta.value = delta;
            Input.axes["Mouse X"] = delta.x; Input.axes["Mouse Y"] = delta.y;
        }
        public static void ScrollMouse(float notches)
        {
            InputSystem.Mouse.current.scroll.value = new Vector2(0f, notches * 120f);
            Input.axes["Mouse ScrollWheel"] = notches;
        }
        public static void SetAxis(string axis, float value) => Input.axes[axis] = value;
        // false makes Keyboard.current / Mouse.current null, as when the Input System has no such device.
        public static void SetInputSystemDevices(bool present)
        {
            InputSystem.Keyboard.current = present ? InputSystem.Keyboard.device : null;
            InputSystem.Mouse.current = present ? InputSystem.Mouse.device : null;
        }

        static partial void EndInputFrame()
        {
            Input.down.Clear();
            Input.axes.Remove("Mouse X"); Input.axes.Remove("Mouse Y"); Input.axes.Remove("Mouse ScrollWheel");
            InputSystem.Keyboard.device.EndFrame();
            InputSystem.Mouse.device.EndFrame();
        }
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public class InputControl<T> where T : struct
    {
        internal T value;
        public T ReadValue() => value;
    }

    public class ButtonControl : InputControl<float>
    {
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }
        internal void Press() { if (!isPressed) { isPressed = true; wasPressedThisFrame = true; value = 1f; } }
        internal void Release() { if (isPressed) { isPressed = false; value = 0f; } }
        internal void EndFrame() { wasPressedThisFrame = false; }
    }

    public sealed class Vector2Control : InputControl<Vector2> { }

    public sealed class Keyboard
    {
        internal static readonly Keyboard device = new Keyboard();
        public static Keyboard current { get; internal set; } = device;
        readonly ButtonControl[] keys;
        Keyboard()
        {
            keys = new ButtonControl[(int)Key.F12 + 1];
            for (int i = 0; i < keys.Length; i++) keys[i] = new ButtonControl();
        }
        public ButtonControl this[Key key] => keys[(int)key];
        internal void EndFrame() { foreach (var k in keys) k.EndFrame(); }

        // KeyCode name → Key name, the same renames the Input System uses.
        internal static Key MapKey(KeyCode code)
        {
            string name = code.ToString();
            if (name == "Return") name = "Enter";
            else if (name == "KeypadEnter") name = "NumpadEnter";
            else if (name.StartsWith("Alpha", StringComparison.Ordinal)) name = "Digit" + name.Substring(5);
            else if (name.StartsWith("Keypad", StringComparison.Ordinal)) name = "Numpad" + name.Substring(6);
            else if (name == "LeftControl") name = "LeftCtrl";
            else if (name == "RightControl") name = "RightCtrl";
            return !char.IsDigit(name[0]) && Enum.TryParse(name, true, out Key k) ? k : Key.None;
        }
    }

    public sealed class Mouse
    {
        internal static readonly Mouse device = new Mouse();
        public static Mouse current { get; internal set; } = device;
        public Vector2Control delta { get; } = new Vector2Control();
        public Vector2Control scroll { get; } = new Vector2Control();
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        /// <summary>
        /// Only left and right exist in this stub. The Input System's Mouse also has middleButton,
        /// forwardButton and backButton, so pressing buttons 2 to 4 here sets only the legacy
        /// Mouse2 to Mouse4 KeyCodes.
        /// </summary>
        internal ButtonControl Button(int i) => i == 0 ? leftButton : i == 1 ? rightButton : null;
        internal void EndFrame()
        {
            leftButton.EndFrame(); rightButton.EndFrame();
            delta.value = Vector2.zero; scroll.value = Vector2.zero;
        }
    }
}
