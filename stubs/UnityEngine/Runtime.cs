// Stand-in for the Unity engine's runtime services (UnityEngine.CoreModule, IMGUIModule,
// InputLegacyModule): Debug, Time, Input, Application, Screen, Cursor, RenderSettings and the
// immediate-mode GUI. Nothing is drawn: GUI calls and Application.Quit are recorded, and the log goes
// to the console and to Application.logMessageReceived.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        public static void Log(object message) { Write(LogType.Log, message); }
        public static void LogWarning(object message) { Write(LogType.Warning, message); }
        public static void LogError(object message) { Write(LogType.Error, message); }
        public static void LogException(Exception exception) { Write(LogType.Exception, exception); }

        static void Write(LogType type, object message)
        {
            string text = message == null ? "Null" : message.ToString();
            Console.WriteLine(type == LogType.Log ? text : type + ": " + text);
            Application.Raise(text, type);
        }
    }

    public static class Time
    {
        static float scale = 1f;

        public static float timeScale
        {
            get { return scale; }
            set { scale = Math.Max(0f, value); }
        }

        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup { get { return unscaledTime; } }
        public static int frameCount { get; private set; }

        internal static void Advance(float step)
        {
            frameCount++;
            unscaledDeltaTime = step;
            unscaledTime += step;
            deltaTime = step * scale;
            time += deltaTime;
        }
    }

    public enum KeyCode { None = 0, Tab = 9, Escape = 27 }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) { return down.Contains(key); }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        /// <summary>Set once something asked the application to quit.</summary>
        public static bool quitRequested { get; private set; }

        /// <summary>The folder above Managed, which holds the engine and the game's assemblies.</summary>
        public static string dataPath
        {
            get { return Path.GetDirectoryName(Path.GetDirectoryName(typeof(Application).Assembly.Location)); }
        }

        public static string temporaryCachePath
        {
            get { return Path.Combine(Path.GetTempPath(), "UnityStandIn"); }
        }

        public static void Quit() { quitRequested = true; }

        internal static void Raise(string text, LogType type)
        {
            logMessageReceived?.Invoke(text, "", type);
        }
    }

    public static class Screen
    {
        public static int width { get { return 1920; } }
        public static int height { get { return 1080; } }
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; }
    }

    public static class RenderSettings
    {
        public static Material skybox { get; set; }
        public static Light sun { get; set; }
        public static bool fog { get; set; }
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent();
        public string text = "";
    }

    public class GUIStyleState
    {
        public Color textColor;
    }

    public class GUIStyle
    {
        public TextAnchor alignment;
        public FontStyle fontStyle;
        public int fontSize;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            fontStyle = other.fontStyle;
            fontSize = other.fontSize;
            normal.textColor = other.normal.textColor;
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    public static class GUI
    {
        /// <summary>What the last frame's OnGUI asked to draw, in order.</summary>
        public static readonly List<string> drawn = new List<string>();

        public static GUISkin skin { get; } = new GUISkin();
        public static int depth { get; set; }
        public static Color color { get; set; } = Color.white;

        public static void Box(Rect position, GUIContent content) { drawn.Add("Box: " + content.text); }
        public static void Label(Rect position, string text, GUIStyle style) { drawn.Add("Label: " + text); }
    }
}
