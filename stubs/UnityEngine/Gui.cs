// Stand-in for Unity's immediate-mode GUI (recorded as text lines for Host.GuiDrawn), Screen, Cursor, Application and Debug.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum VerticalWrapMode { Truncate, Overflow }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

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
        public Vector2 CalcSize(GUIContent content) { float s = fontSize > 0 ? fontSize : 13; return new Vector2((content?.text?.Length ?? 0) * s * 0.5f, s * 1.15f); }
        public static GUIStyle none => new GUIStyle();
    }

    public sealed class GUIContent
    {
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
        public string text { get; set; } = "";
        public string tooltip { get; set; } = "";
        public Texture image { get; set; }
        public static GUIContent none => new GUIContent();
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; set; } = new GUIStyle { name = "label", normal = new GUIStyleState { textColor = new Color(0.9f, 0.9f, 0.9f) } };
        public GUIStyle box { get; set; } = new GUIStyle { name = "box" };
        public GUIStyle button { get; set; } = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter };
        public Font font { get; set; }
    }

    public static class GUI
    {
        internal static List<string> drawn = new List<string>();
        static GUISkin defaultSkin;
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static int depth { get; set; }
        public static GUISkin skin { get => defaultSkin ??= ScriptableObject.CreateInstance<GUISkin>(); set => defaultSkin = value; }
        static string R(Rect r) => $"({r.x:0},{r.y:0},{r.width:0},{r.height:0})";
        static void Record(string kind, Rect r, string text) => drawn.Add(text == null ? $"{kind} {R(r)}" : $"{kind} {R(r)} {text}");

        public static void Label(Rect position, string text) => Record("Label", position, text ?? "");
        public static void Label(Rect position, string text, GUIStyle style) => Record("Label", position, text ?? "");
        public static void Label(Rect position, GUIContent content) => Record("Label", position, content?.text ?? "");
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Record("Label", position, content?.text ?? "");
        public static void Box(Rect position, string text) => Record("Box", position, text ?? "");
        public static void Box(Rect position, string text, GUIStyle style) => Record("Box", position, text ?? "");
        public static bool Button(Rect position, string text) { Record("Button", position, text ?? ""); return false; }
        public static void DrawTexture(Rect position, Texture image) => Record("DrawTexture", position, $"{color}");
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => DrawTexture(position, image);
        internal static void Reset() { drawn = new List<string>(); color = backgroundColor = contentColor = Color.white; enabled = true; depth = 0; defaultSkin = null; }
    }

    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
        public static float dpi => 96f;
        public static bool fullScreen { get; set; } = true;
    }

    public enum CursorLockMode { None, Locked, Confined }
    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public enum RuntimePlatform { WindowsPlayer = 2, LinuxPlayer = 13, OSXPlayer = 1 }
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
        public static bool isPlaying => true;
        public static bool isBatchMode => true;
        public static bool isEditor => false;
        public static string version => "0.0.0";
        public static string unityVersion => "2022.3.0f1";
        public static string productName => "Valheim";
        public static string companyName => "IronGate";
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static string dataPath => Environment.CurrentDirectory;
        public static string persistentDataPath => System.IO.Path.Combine(System.IO.Path.GetTempPath(), "unity-persistent");
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; } = true;
    }

    public static class Debug
    {
        static void Write(string prefix, object message, LogType type) => Console.Out.WriteLine(prefix + (message?.ToString() ?? "Null"));
        public static void Log(object message) => Write("[Unity] ", message, LogType.Log);
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => Write("[Unity warning] ", message, LogType.Warning);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => Write("[Unity error] ", message, LogType.Error);
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception exception) => Write("[Unity exception] ", exception, LogType.Exception);
        public static void LogException(Exception exception, Object context) => LogException(exception);
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
        public static void LogWarningFormat(string format, params object[] args) => LogWarning(string.Format(format, args));
        public static void LogErrorFormat(string format, params object[] args) => LogError(string.Format(format, args));
        public static void DrawLine(Vector3 start, Vector3 end, Color color = default, float duration = 0f) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color = default, float duration = 0f) { }
    }
}
