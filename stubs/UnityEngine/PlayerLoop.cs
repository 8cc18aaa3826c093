// Stand-in for the Unity engine (assembly UnityEngine): MonoBehaviour, coroutines, Invoke timers, time
// and the player loop that the stand-in game drives frame by frame. Not the real engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Component
    {
        internal bool started;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal readonly List<(MethodInfo method, float due, float repeat)> invokes = new List<(MethodInfo, float, float)>();

        MethodInfo Method(string name) =>
            GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
            ?? throw new MissingMethodException(GetType().Name, name);

        public void Invoke(string methodName, float time) => invokes.Add((Method(methodName), Time.realtimeSinceStartup + time, -1f));
        public void InvokeRepeating(string methodName, float time, float repeatRate) => invokes.Add((Method(methodName), Time.realtimeSinceStartup + time, repeatRate));

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(routine);
            coroutines.Add(c);
            c.Step(this);
            return c;
        }
    }

    public sealed class Coroutine
    {
        readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        float _until;
        internal bool Done => _stack.Count == 0;
        internal Coroutine(IEnumerator routine) { _stack.Push(routine); }

        // Runs the coroutine up to its next yield; a yielded IEnumerator runs nested, as Unity does.
        internal void Step(MonoBehaviour owner)
        {
            if (Time.realtimeSinceStartup < _until) return;
            try
            {
                while (_stack.Count > 0)
                {
                    var top = _stack.Peek();
                    if (!top.MoveNext()) { _stack.Pop(); continue; }
                    if (top.Current is IEnumerator nested) { _stack.Push(nested); continue; }
                    if (top.Current is WaitForSecondsRealtime w) _until = Time.realtimeSinceStartup + w.seconds;
                    return;
                }
            }
            catch (Exception e)
            {
                _stack.Clear();
                Debug.LogError(e.ToString());
            }
        }
    }

    public class WaitForSecondsRealtime
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float time) { seconds = time; }
    }

    public static class Time
    {
        static readonly Stopwatch Clock = Stopwatch.StartNew();
        internal static float levelStart;
        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
        public static float unscaledDeltaTime { get; internal set; }
        public static float timeSinceLevelLoad => realtimeSinceStartup - levelStart;
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static void Log(string message, LogType type) => logMessageReceived?.Invoke(message, "", type);
    }

    public static class Debug
    {
        public static void Log(object message) => Application.Log(message?.ToString(), LogType.Log);
        public static void LogWarning(object message) => Application.Log(message?.ToString(), LogType.Warning);
        public static void LogError(object message) => Application.Log(message?.ToString(), LogType.Error);
    }

    /// The player loop as the stand-in game drives it: one call of RunFrame is one frame.
    public static class PlayerLoop
    {
        static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        static float _lastFrame;

        internal static void Added(MonoBehaviour mb)
        {
            Behaviours.Add(mb);
            if (mb.gameObject.activeInHierarchy) Send(mb, "Awake");
        }

        static void Send(MonoBehaviour mb, string message)
        {
            var m = mb.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (m == null) return;
            try { m.Invoke(mb, null); }
            catch (TargetInvocationException e) { Debug.LogError(e.InnerException.ToString()); }
        }

        static List<MonoBehaviour> Active() => Behaviours.Where(b => !b.destroyed && b.gameObject.activeInHierarchy).ToList();

        public static void RunFrame()
        {
            Behaviours.RemoveAll(b => b.destroyed);
            float now = Time.realtimeSinceStartup;
            Time.unscaledDeltaTime = _lastFrame > 0f ? now - _lastFrame : 0f;
            _lastFrame = now;
            var key = Input.NextFrame();
            foreach (var mb in Active().Where(b => !b.started)) { mb.started = true; Send(mb, "Start"); }
            foreach (var mb in Active()) Send(mb, "Update");
            foreach (var mb in Active())
            {
                foreach (var inv in mb.invokes.Where(i => i.due <= now).ToList())
                {
                    mb.invokes.Remove(inv);
                    if (inv.repeat > 0f) mb.invokes.Add((inv.method, inv.due + inv.repeat, inv.repeat));
                    try { inv.method.Invoke(mb, null); }
                    catch (TargetInvocationException e) { Debug.LogError(e.InnerException.ToString()); }
                }
                foreach (var c in mb.coroutines.ToList()) c.Step(mb);
                mb.coroutines.RemoveAll(c => c.Done);
            }
            Gui.BeginFrame(key);
            foreach (var mb in Active()) Send(mb, "OnGUI");
            Gui.EndFrame();
        }

        /// A scene load: every object not kept with DontDestroyOnLoad goes, then the scene is built again.
        public static void LoadScene(Action build)
        {
            foreach (var go in Object.All<GameObject>().Where(g => g.transform.parent == null && !g.keepOnLoad)) Object.Destroy(go);
            Time.levelStart = Time.realtimeSinceStartup;
            build();
        }

        /// Quitting: OnApplicationQuit, then OnDestroy, on every behaviour.
        public static void Quit()
        {
            foreach (var mb in Active()) Send(mb, "OnApplicationQuit");
            foreach (var mb in Active()) { Send(mb, "OnDestroy"); Object.Destroy(mb); }
        }

        /// What the last frame's OnGUI drew, one line a row.
        public static List<string> GuiLines => Gui.Shown;
        /// Presses the IMGUI button with this text on the next frame; false if none was drawn.
        public static bool ClickGui(string text) => Gui.Click(text);
        /// The panel's text field returns this text on the next frame; false if none was drawn.
        public static bool TypeGui(string text) => Gui.Type(text);
        /// A key press in the next frame: Input.GetKeyDown in Update, a KeyDown event in OnGUI.
        public static void PressKey(KeyCode key) => Input.Press(key);
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    }
}
