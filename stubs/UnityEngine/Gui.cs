// Stand-in for Unity's immediate-mode GUI (recorded as text lines for Host.GuiDrawn), Screen, Cursor, Application and Debug.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum VerticalWrapMode { Truncate, Overflow }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
        public Texture2D background { get; set; }
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name; alignment = other.alignment; fontSize = other.fontSize; fontStyle = other.fontStyle; font = other.font;
            richText = other.richText; wordWrap = other.wordWrap; normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
        }
        public string name { get; set; } = "";
        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public Font font { get; set; }
        public bool richText { get; set; } = true;
        public bool wordWrap { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; set; } = new GUIStyle { name = "label", normal = new GUIStyleState { textColor = new Color(0.9f, 0.9f, 0.9f) } };
    }

    public static class GUI
    {
        internal static List<string> drawn = new List<string>();
        static GUISkin defaultSkin;
        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get => defaultSkin ??= ScriptableObject.CreateInstance<GUISkin>(); set => defaultSkin = value; }
        static string R(Rect r) => $"({r.x:0},{r.y:0},{r.width:0},{r.height:0})";
        static void Record(string kind, Rect r, string text) => drawn.Add(text == null ? $"{kind} {R(r)}" : $"{kind} {R(r)} {text}");

        /// <summary>
        /// Works outside OnGUI too, adding a line to whatever list is current, whereas Unity throws
        /// when GUI functions are called outside OnGUI.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Record("Label", position, text ?? "");
        public static void DrawTexture(Rect position, Texture image) => Record("DrawTexture", position, $"{color}");
        internal static void Reset() { drawn = new List<string>(); color = Color.white; defaultSkin = null; }
    }

    public static class GUIUtility
    {
        /// <summary>
        /// Held in memory only, whereas Unity reads and writes the system clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    public static class Screen
    {
        /// <summary>
        /// Always 1920 by 1080 here, whereas Unity reports the current screen or window size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        internal static bool focused = true;
        // Settable by the host; a change sends OnApplicationFocus(bool) to the running behaviours.
        public static bool isFocused
        {
            get => focused;
            set { if (focused == value) return; focused = value; foreach (MonoBehaviour mb in Scene.Behaviours()) Scene.Send(mb, "OnApplicationFocus", value); }
        }
    }

    public static class Debug
    {
        /// <summary>
        /// The LogType is ignored and the text goes only to standard output, whereas Unity also
        /// raises Application.logMessageReceived.
        /// </summary>
        static void Write(string prefix, object message, LogType type) => Console.Out.WriteLine(prefix + (message?.ToString() ?? "Null"));
        public static void Log(object message) => Write("[Unity] ", message, LogType.Log);
        public static void LogWarning(object message) => Write("[Unity warning] ", message, LogType.Warning);
        public static void LogError(object message) => Write("[Unity error] ", message, LogType.Error);
        public static void LogException(Exception exception) => Write("[Unity exception] ", exception, LogType.Exception);
    }
}
