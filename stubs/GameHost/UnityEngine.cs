// Stand-in for the Unity engine (UnityEngine): only the members the plug-in calls, and a plain player loop that
// GameHost runs frame by frame. Written for this project from the plug-in's calls; not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        /// <summary>The stand-in never unloads a scene, so every object already lives on.</summary>
        public static void DontDestroyOnLoad(Object target) { }
    }

    public enum HideFlags { HideAndDontSave = 61 }

    public class GameObject : Object
    {
        public HideFlags hideFlags;

        public GameObject(string name) { }

        public T AddComponent<T>() where T : MonoBehaviour { return (T)AddComponent(typeof(T)); }

        /// <summary>Creates the component, calls its Awake and hands it to the player loop.</summary>
        public MonoBehaviour AddComponent(Type type)
        {
            var component = (MonoBehaviour)Activator.CreateInstance(type);
            PlayerLoop.Behaviours.Add(component);
            PlayerLoop.Call(component, "Awake");
            return component;
        }
    }

    public class MonoBehaviour : Object
    {
        internal bool Started;

        /// <summary>Runs the routine to its first yield; the player loop steps it from then on.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine);
            if (coroutine.Step()) PlayerLoop.Coroutines.Add(coroutine);
            return coroutine;
        }
    }

    public class Coroutine
    {
        readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        object _wait;

        internal Coroutine(IEnumerator routine) { _stack.Push(routine); }

        /// <summary>Goes on until a wait that is not over; false once the routine has ended.</summary>
        internal bool Step()
        {
            while (_stack.Count > 0)
            {
                var seconds = _wait as WaitForSecondsRealtime;
                var operation = _wait as AsyncOperation;
                if (seconds != null && Time.unscaledTime < seconds.Until || operation != null && !operation.isDone) return true;
                IEnumerator top = _stack.Peek();
                _wait = null;
                if (!top.MoveNext()) { _stack.Pop(); continue; }
                // A yielded IEnumerator runs to its end before the routine that yielded it goes on.
                var inner = top.Current as IEnumerator;
                if (inner != null) _stack.Push(inner);
                else { _wait = top.Current; return true; }
            }
            return false;
        }
    }

    public class AsyncOperation
    {
        volatile bool _done;
        public bool isDone { get { return _done; } internal set { _done = value; } }
    }

    public sealed class WaitForSecondsRealtime
    {
        internal readonly float Until;
        public WaitForSecondsRealtime(float time) { Until = Time.unscaledTime + time; }
    }

    /// <summary>Each frame: Start once before the first Update, then Update, the coroutines, then OnGUI.</summary>
    internal static class PlayerLoop
    {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();

        internal static void Frame()
        {
            foreach (MonoBehaviour b in Behaviours.ToArray())
            {
                if (!b.Started) { b.Started = true; Call(b, "Start"); }
                Call(b, "Update");
            }
            foreach (Coroutine c in Coroutines.ToArray())
                try { if (!c.Step()) Coroutines.Remove(c); }
                catch (Exception e) { Coroutines.Remove(c); Console.WriteLine(e); }
            foreach (MonoBehaviour b in Behaviours.ToArray()) Call(b, "OnGUI");
            GUI.EndFrame();
            InputSystem.Keyboard.current.EndFrame();
        }

        /// <summary>The objects and their coroutines are gone; a last, empty frame clears the screen.</summary>
        internal static void Clear()
        {
            Behaviours.Clear();
            Coroutines.Clear();
            Frame();
        }

        /// <summary>Calls the message if the behaviour has it; an exception is printed and the loop goes on, as in the engine.</summary>
        internal static void Call(MonoBehaviour target, string message)
        {
            MethodInfo method = target.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method == null) return;
            try { method.Invoke(target, null); }
            catch (TargetInvocationException e) { Console.WriteLine(e.InnerException); }
        }
    }

    public static class Time
    {
        static readonly Stopwatch Clock = Stopwatch.StartNew();
        public static float unscaledTime { get { return (float)Clock.Elapsed.TotalSeconds; } }
    }

    public static class Mathf
    {
        public static float Min(float a, float b) { return Math.Min(a, b); }
        public static float Max(float a, float b) { return Math.Max(a, b); }
        public static int Clamp(int value, int min, int max) { return Math.Max(min, Math.Min(max, value)); }
        public static float Clamp01(float value) { return Math.Max(0f, Math.Min(1f, value)); }
    }

    public static class Screen
    {
        public static int width { get { return 1920; } }
        public static int height { get { return 1080; } }
    }

    public static class SystemInfo
    {
        public static string deviceName { get { return Environment.MachineName; } }
        public static string deviceUniqueIdentifier { get { return Environment.MachineName + "|" + Environment.UserName; } }
    }

    public static class Application
    {
        /// <summary>The browser is a host too: the stand-in prints the address it would open.</summary>
        public static void OpenURL(string url) { Console.WriteLine("[browser] " + url); }
    }

    public enum TextAnchor { UpperCenter }
    public enum FontStyle { Bold }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public class GUIStyleState { public Color textColor; }

    public class GUIStyle
    {
        public TextAnchor alignment;
        public FontStyle fontStyle;
        public bool wordWrap;
        public int fontSize;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment; fontStyle = other.fontStyle; wordWrap = other.wordWrap; fontSize = other.fontSize;
            normal.textColor = other.normal.textColor;
        }
    }

    public class GUISkin { public GUIStyle label = new GUIStyle(); }

    /// <summary>Draws on the console: a text is printed in the frame it appears, not again while it stays drawn.</summary>
    public static class GUI
    {
        public static GUISkin skin = new GUISkin();
        static HashSet<string> _drawn = new HashSet<string>(), _drawnBefore = new HashSet<string>();

        public static void Label(Rect position, string text, GUIStyle style)
        {
            if (_drawn.Add(text) && !_drawnBefore.Contains(text)) Console.WriteLine("[overlay] " + text);
        }

        internal static void EndFrame()
        {
            _drawnBefore = _drawn;
            _drawn = new HashSet<string>();
        }
    }
}
