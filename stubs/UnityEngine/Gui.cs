// Stand-in for the Unity engine (assembly UnityEngine): legacy input and IMGUI. Each OnGUI pass records
// what it draws, so the stand-in game can show it and press its buttons. Not the real engine.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// These members have Unity's names but not its numbers (Unity gives Backspace 8 and A 97, for
    /// instance), so casting an int to KeyCode here won't match Unity.
    /// </summary>
    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Delete, Insert, Home, End, PageUp, PageDown, Pause,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public enum EventType { KeyDown, Repaint, Used }

    public class Event
    {
        /// <summary>
        /// One event per frame here, either KeyDown or Repaint. Unity calls OnGUI several times a
        /// frame, for layout, repaint and each input event.
        /// </summary>
        public static Event current { get; internal set; }
        public EventType type { get; internal set; }
        public KeyCode keyCode { get; internal set; }
        public void Use() => type = EventType.Used;
    }

    public static class Input
    {
        static KeyCode _pending = KeyCode.None, _down = KeyCode.None;
        internal static void Press(KeyCode key) => _pending = key;
        internal static KeyCode NextFrame() { _down = _pending; _pending = KeyCode.None; return _down; }
        public static bool GetKeyDown(KeyCode key) => key != KeyCode.None && key == _down;
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Screen
    {
        /// <summary>
        /// Always 1920 here; Unity reports the real width of the window.
        /// </summary>
        public static int width => 1920;
    }

    public static class GUIUtility
    {
        /// <summary>
        /// Kept in memory only; in Unity it reads and writes the system clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public bool wordWrap;
        public Font font;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; fontStyle = other.fontStyle; wordWrap = other.wordWrap; font = other.font; }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle(), box = new GUIStyle(), button = new GUIStyle(), textField = new GUIStyle();
    }

    public sealed class GUILayoutOption { }

    internal static class Gui
    {
        static List<string> _drawing = new List<string>();
        static List<string> _row;
        internal static List<string> Shown = new List<string>();
        static string _click, _type;

        internal static void BeginFrame(KeyCode key)
        {
            Event.current = new Event { type = key != KeyCode.None ? EventType.KeyDown : EventType.Repaint, keyCode = key };
            _drawing = new List<string>();
        }

        internal static void EndFrame()
        {
            Shown = _drawing;
            Event.current = null;
            _click = null;
            _type = null;
        }

        internal static bool Click(string text) { _click = text; return Shown.Any(l => l.Contains("[" + text + "]")); }
        internal static bool Type(string text) { _type = text; return Shown.Any(l => l.Contains("field")); }

        internal static void Add(string item)
        {
            if (_row != null) _row.Add(item);
            else _drawing.Add(item);
        }

        internal static bool Pressed(string text)
        {
            Add("[" + text + "]");
            if (_click != text) return false;
            _click = null;
            return true;
        }

        internal static void BeginRow() => _row = new List<string>();
        internal static void EndRow() { var row = _row; _row = null; if (row != null && row.Count > 0) Add(string.Join("  ", row)); }

        internal static string Field(string text)
        {
            if (_type != null) { text = _type; _type = null; }
            Add("field: [" + text + "]");
            return text;
        }
    }

    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();
        public static bool Button(Rect position, string text) => Gui.Pressed(text);
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static void BeginArea(Rect screenRect, GUIStyle style) { }
        public static void EndArea() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) => Gui.BeginRow();
        public static void EndHorizontal() => Gui.EndRow();
        public static void Space(float pixels) { }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Gui.Add(text);
        public static bool Button(string text, params GUILayoutOption[] options) => Gui.Pressed(text);
        public static string TextField(string text, params GUILayoutOption[] options) => Gui.Field(text);
    }
}
