// Stand-in for Unity's player loop: the frame runner the stand-in game host drives (Start, Update,
// coroutines, LateUpdate, Canvas.willRenderCanvases, then deferred destroys), plus Time, Screen,
// Application, Debug and a file-backed PlayerPrefs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        public const float FrameSeconds = 1f / 60f;
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>The game folder: PlayerPrefs are kept in a file there.</summary>
        public static string GameFolder { get; set; } = Directory.GetCurrentDirectory();

        /// <summary>Destroys every object and clears the clock, for a fresh game in the same process.</summary>
        public static void Reset()
        {
            foreach (var go in objects.ToArray()) if (go.transform.parent == null) go.DestroyNow();
            objects.Clear(); pendingDestroy.Clear(); coroutines.Clear();
            Time.frameCount = 0; Time.unscaledTime = 0; Time.time = 0;
            PlayerPrefs.Unload();
            SceneManagement.SceneManager.activeName = "start";
        }

        internal static MethodInfo Find(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out var m)) return m;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && m == null; t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            methods[(type, name)] = m;
            return m;
        }

        internal static void Call(Component c, string name)
        {
            var m = Find(c.GetType(), name);
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        internal static void Awaken(Component c)
        {
            if (c.awoken) return;
            c.awoken = true;
            Call(c, "Awake");
            if (!c.destroyed && c is Behaviour b && b.isActiveAndEnabled) Call(c, "OnEnable");
        }

        // Calls Awake/OnEnable/OnDisable for behaviours whose active state changed.
        internal static void ApplyActivation(List<(Behaviour, bool)> before)
        {
            foreach (var (b, was) in before)
            {
                if (b.destroyed) continue;
                bool now = b.isActiveAndEnabled;
                if (!b.awoken) { if (b.gameObject.activeInHierarchy) Awaken(b); continue; }
                if (was != now) Call(b, now ? "OnEnable" : "OnDisable");
            }
            foreach (var (b, _) in before)
                if (!b.destroyed && !b.awoken && b.gameObject.activeInHierarchy) Awaken(b);
        }

        static IEnumerable<Behaviour> Live()
        {
            foreach (var go in objects.ToArray())
            {
                if (go.destroyed || !go.activeInHierarchy) continue;
                foreach (var c in go.components.ToArray())
                    if (c is Behaviour b && !b.destroyed && b.awoken && b.enabled) yield return b;
            }
        }

        /// <summary>One frame of 1/60 s.</summary>
        public static void RunFrame()
        {
            Time.frameCount++;
            Time.unscaledTime += FrameSeconds;
            Time.time += FrameSeconds * Time.timeScale;
            Time.unscaledDeltaTime = FrameSeconds;
            Time.deltaTime = FrameSeconds * Time.timeScale;
            foreach (var b in Live().ToArray()) if (!b.started && !b.destroyed) { b.started = true; Call(b, "Start"); }
            // Each frame here runs only Start, Update, coroutines and LateUpdate, whereas Unity
            // also runs FixedUpdate, physics and rendering.
            foreach (var b in Live().ToArray()) if (b.started && !b.destroyed && b.isActiveAndEnabled) Call(b, "Update");
            foreach (var co in coroutines.ToArray()) co.Step();
            coroutines.RemoveAll(c => c.finished);
            foreach (var b in Live().ToArray()) if (b.started && !b.destroyed && b.isActiveAndEnabled) Call(b, "LateUpdate");
            Canvas.RaiseWillRender();
            EndOfFrame();
        }

        internal static void EndOfFrame()
        {
            while (pendingDestroy.Count > 0)
            {
                var list = pendingDestroy.ToArray();
                pendingDestroy.Clear();
                foreach (var o in list) o.DestroyNow();
            }
            SceneManagement.SceneManager.FinishPendingLoad();
        }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float time { get; internal set; }
        /// <summary>
        /// Unlike Unity, where this is wall-clock time, it advances by exactly one frame step per
        /// RunFrame, however long the frame really took.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        public static float deltaTime { get; internal set; } = Engine.FrameSeconds;
        public static float unscaledDeltaTime { get; internal set; } = Engine.FrameSeconds;
        public static float timeScale { get; set; } = 1f;
    }

    public static class Screen
    {
        /// <summary>
        /// In Unity these sizes are read-only and follow the real window; here they are fixed
        /// defaults that any code may overwrite.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Application
    {
        /// <summary>Every URL the game was asked to open, newest last.</summary>
        public static readonly List<string> OpenedUrls = new List<string>();
        /// <summary>
        /// Nothing is opened here, unlike Unity, which hands the URL to the system browser; it is
        /// only recorded and printed.
        /// </summary>
        public static void OpenURL(string url) { OpenedUrls.Add(url); Console.WriteLine("[browser] opened " + url); }
        /// <summary>
        /// Returns a fixed string rather than the version set in the project's player settings, as
        /// Unity does.
        /// </summary>
        public static string version => "0.220.5";
        public static bool isPlaying => true;
        /// <summary>
        /// An empty body: a Unity player would shut down here.
        /// </summary>
        public static void Quit() { }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine("[Unity] " + message);
        public static void LogWarning(object message) => Console.WriteLine("[Unity warning] " + message);
        public static void LogError(object message) => Console.WriteLine("[Unity error] " + message);
        public static void LogException(Exception e) => Console.WriteLine("[Unity exception] " + e);
    }

    public static class PlayerPrefs
    {
        static Dictionary<string, string> values;
        static string FilePath => Path.Combine(Engine.GameFolder, "PlayerPrefs.txt");

        static Dictionary<string, string> Values
        {
            get
            {
                if (values != null) return values;
                values = new Dictionary<string, string>();
                if (File.Exists(FilePath))
                    foreach (string line in File.ReadAllLines(FilePath))
                    {
                        int eq = line.IndexOf('=');
                        if (eq > 0) values[line.Substring(0, eq)] = line.Substring(eq + 1);
                    }
                return values;
            }
        }
        internal static void Unload() { values = null; }

        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void DeleteKey(string key) => Values.Remove(key);
        public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out var v) && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => Values.TryGetValue(key, out var v) && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : defaultValue;
        public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out var v) ? v : defaultValue;
        public static void SetInt(string key, int value) => Values[key] = value.ToString(CultureInfo.InvariantCulture);
        public static void SetFloat(string key, float value) => Values[key] = value.ToString("R", CultureInfo.InvariantCulture);
        /// <summary>
        /// Newlines become spaces so that one entry stays on one line of the file; Unity stores the
        /// string unchanged.
        /// </summary>
        public static void SetString(string key, string value) => Values[key] = (value ?? "").Replace("\n", " ");
        public static void Save()
        {
            Directory.CreateDirectory(Engine.GameFolder);
            File.WriteAllLines(FilePath, Values.Select(p => p.Key + "=" + p.Value));
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        readonly string sceneName;
        internal Scene(string name) { sceneName = name; }
        public string name => sceneName;
        public bool IsValid() => sceneName != null;
        public bool isLoaded => sceneName != null;
    }

    public static class SceneManager
    {
        internal static string activeName = "start";
        static string pending;
        public static event Events.UnityAction<Scene, Scene> activeSceneChanged;
        public static event Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() => new Scene(activeName);

        /// <summary>Loads the scene at the end of the current frame, destroying what the old one held.</summary>
        public static void LoadScene(string name) { pending = name; }

        internal static void FinishPendingLoad()
        {
            if (pending == null) return;
            string name = pending;
            pending = null;
            foreach (var go in Engine.objects.ToArray())
                if (!go.destroyed && go.transform.parent == null && !go.dontDestroy) go.DestroyNow();
            var old = GetActiveScene();
            activeName = name;
            activeSceneChanged?.Invoke(old, GetActiveScene());
            sceneLoaded?.Invoke(GetActiveScene(), LoadSceneMode.Single);
        }
    }
}
