// Stand-in for the Unity engine's input, window and IMGUI: Input, KeyCode, Application, Screen, Cursor
// and GUI. The host sets the input state between frames; GUI.Box draws into a record the host reads.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift = 304, LeftControl = 306, LeftAlt = 308,
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> keys = new(), keysBefore = new();
        static readonly bool[] buttons = new bool[3], buttonsBefore = new bool[3];
        public static Vector3 mousePosition { get; set; }
        /// <summary>The scroll of this frame; the host sets it, and it returns to zero after the frame.</summary>
        public static Vector2 mouseScrollDelta { get; set; }

        public static void SetKey(KeyCode key, bool down) { if (down) keys.Add(key); else keys.Remove(key); }
        public static void SetMouseButton(int button, bool down) => buttons[button] = down;

        public static bool GetKey(KeyCode key) => keys.Contains(key);
        public static bool GetKeyDown(KeyCode key) => keys.Contains(key) && !keysBefore.Contains(key);
        public static bool GetMouseButton(int button) => buttons[button];
        public static bool GetMouseButtonDown(int button) => buttons[button] && !buttonsBefore[button];
        public static bool GetMouseButtonUp(int button) => !buttons[button] && buttonsBefore[button];

        internal static void Reset()
        {
            keys.Clear(); System.Array.Clear(buttons, 0, 3);
            EndFrame();
            mousePosition = Vector3.zero;
        }

        internal static void EndFrame()
        {
            keysBefore.Clear(); keysBefore.UnionWith(keys);
            buttons.CopyTo(buttonsBefore, 0);
            mouseScrollDelta = Vector2.zero;
        }
    }

    public static class Application
    {
        public static bool isFocused { get; set; } = true;
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
    }

    public static class GUI
    {
        /// <summary>The boxes drawn in this frame's OnGUI.</summary>
        public static readonly List<(Rect rect, string text)> Boxes = new();
        public static void Box(Rect position, string text) => Boxes.Add((position, text));
    }
}
