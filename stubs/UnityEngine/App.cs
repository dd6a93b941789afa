// Stands in for the Unity engine: Time, Screen, Application, PlayerPrefs, Debug, scenes, Resources, JsonUtility, SystemInfo,
// and StandIn, the host's control surface (not Unity API): data folder, frames, clicks, keys, what was drawn and logged.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static partial class StandIn
    {
        public struct Drawn
        {
            public string Kind; public Rect Rect; public string Text;
            public override string ToString() { return Kind + " " + Rect + " " + Text; }
        }
        static string folder;
        static List<Drawn> screen = new List<Drawn>();
        static List<string> logged = new List<string>();
        internal static List<Drawn> drawing = new List<Drawn>();
        internal static string click, typed = "";
        internal static List<KeyCode> presses = new List<KeyCode>();
        internal static bool inFrame;
        internal static int main;
        internal static string sceneToLoad;
        public static string DataFolder
        {
            get { if (folder == null) DataFolder = Path.Combine(Path.GetTempPath(), "standin-data"); return folder; }
            set { if (folder != null) PlayerPrefs.Flush(); folder = value; Directory.CreateDirectory(value); PlayerPrefs.Load(); }
        }
        public static List<Drawn> Screen { get { return screen; } }
        public static List<string> Logged { get { return logged; } }
        public static event Action<string> SceneLoad;
        // The game's Resources folder: what the game's side registers under a path, made at the first load and again once destroyed.
        public static readonly Dictionary<string, Func<Object>> Assets = new Dictionary<string, Func<Object>>();
        // A skin standing for one of the game's that is not here: every style asked of it is there, blank (its font, a small clear background).
        public static GUISkin BlankSkin() { GUISkin s = ScriptableObject.CreateInstance<GUISkin>(); s.font = new Font("Arial"); s.blank = new Texture2D(4, 4); return s; }
        internal static void RaiseSceneLoad(string name) { if (SceneLoad != null) SceneLoad(name); }
        public static void Click(string text) { click = text; }
        public static void Press(KeyCode key) { Input.Down(key); }
        public static void Release(KeyCode key) { Input.Up(key); }
        public static void Type(string text) { typed += text; Input.typed += text; }
        // The mouse wheel turns by notches (up positive): the axis "Mouse ScrollWheel" reads 0.1 a notch, the GUI gets a ScrollWheel event.
        public static void Scroll(float notches) { Input.pendingScroll += notches * 0.1f; }
        public static void Scroll(float notches, Vector2 at) { Input.mouse = new Vector3(at.x, UnityEngine.Screen.height - at.y, 0); Scroll(notches); }   // over a place (as printed)
        public static void FeedMicrophone(float[] samples) { Microphone.Feed(samples); }
        // The window gains or loses focus: Application.isFocused follows, and every live behaviour hears OnApplicationFocus.
        public static void Focus(bool on)
        {
            Application.isFocused = on;
            foreach (MonoBehaviour b in Loop.behaviours.ToArray()) if (!b.destroyed && b.awake) Loop.Send(b, "OnApplicationFocus", on);
        }
        public static void Frames(int n) { for (int i = 0; i < n; i++) Frame(); }
        public static void Frame(float deltaTime = 1f / 60f)
        {
            inFrame = true; main = Environment.CurrentManagedThreadId;
            try
            {
                Time.Advance(deltaTime); Input.BeginFrame();
                Http.AwaitPending();
                Loop.Starts();
                int steps = 0;
                while (Time.fixedTime + Time.fixedDeltaTime <= Time.time + 1e-5f && steps++ < 10) { Time.fixedTime += Time.fixedDeltaTime; Time.inFixedTimeStep = true; Loop.Each("FixedUpdate", b => true); Time.inFixedTimeStep = false; }
                if (Time.fixedTime + Time.fixedDeltaTime <= Time.time) Time.fixedTime = Time.time;   // a long frame runs at most ten fixed steps
                Loop.Each("Update", b => b.started);
                Loop.RunInvokes();
                Loop.RunRoutines(false);
                Animation.Tick(Time.deltaTime); AudioSource.Tick(Time.unscaledDeltaTime);
                Loop.Each("LateUpdate", b => b.started);
                AudioSource.Pump(deltaTime);
                Camera.RenderAll();
                GUI.Frame();
                Loop.RunRoutines(true);
                Application.WriteShot();
                Loop.RunDestroys();
                if (sceneToLoad != null) { string s = sceneToLoad; sceneToLoad = null; SceneManager.Load(s); }
                Input.EndFrame(); PlayerPrefs.Flush();
            }
            finally { inFrame = false; }
        }
        public static void Reset()
        {
            foreach (GameObject g in Loop.Live().Where(g => g.tr.parent == null)) Loop.Kill(g);
            foreach (Object a in Loop.assets) Loop.Kill(a);
            Loop.objects.Clear(); Loop.behaviours.Clear(); Loop.destroys.Clear(); Loop.routines.Clear(); Loop.invokes.Clear(); Loop.assets.Clear();
            lock (logged) logged.Clear();
            screen.Clear(); drawing.Clear(); click = null; typed = ""; sceneToLoad = null;
            Input.Clear(); GUI.Clear(); Time.Clear(); SceneManager.active = "Main"; Application.isFocused = true;
            PlayerPrefs.Load();
        }
        internal static void Log(string line, string prefix)
        {
            lock (logged) logged.Add(line);
            Console.WriteLine(prefix + line);
        }
    }

    public static partial class Time
    {
        static float t, ut, rt, dt, udt;
        static int frames;
        public static float time { get { return t; } }
        public static float deltaTime { get { return dt; } }
        public static float unscaledTime { get { return ut; } }
        public static float unscaledDeltaTime { get { return udt; } }
        public static float realtimeSinceStartup { get { return rt; } }
        internal static float levelStart;
        public static float fixedTime { get; internal set; }
        public static float fixedDeltaTime { get; set; }
        public static float maximumDeltaTime { get; set; }
        public static float timeScale { get; set; }
        public static int frameCount { get { return frames; } }
        public static bool inFixedTimeStep { get; internal set; }
        static Time() { Clear(); }
        internal static void Clear() { t = ut = rt = dt = udt = levelStart = 0; frames = 0; fixedTime = 0; fixedDeltaTime = 0.02f; maximumDeltaTime = 0.3333333f; timeScale = 1; }
        internal static void Advance(float d) { frames++; udt = d; dt = d * timeScale; t += dt; ut += d; rt += d; }
    }

    public sealed partial class Resolution { public int width, height, refreshRate = 60; public override string ToString() { return width + " x " + height + " @ " + refreshRate + "Hz"; } }
    public enum ScreenOrientation { Unknown, Portrait, PortraitUpsideDown, LandscapeLeft, LandscapeRight, AutoRotation, Landscape = 3 }
    public static partial class Screen
    {
        static int w = 1280, h = 720;
        public static int width { get { return w; } }
        public static int height { get { return h; } }
        public static bool fullScreen { get; set; }
        public static bool lockCursor { get; set; }
        public static ScreenOrientation orientation { get; set; }
        public static void SetResolution(int width, int height, bool full) { w = width; h = height; fullScreen = full; }
        public static void SetResolution(int width, int height, bool full, int rate) { SetResolution(width, height, full); }
    }

    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17 }
    public enum SystemLanguage { Afrikaans, Arabic, Basque, Belarusian, Bulgarian, Catalan, Chinese, Czech, Danish, Dutch, English, Estonian, Faroese, Finnish, French, German, Greek, Hebrew, Icelandic = 19, Indonesian, Italian, Japanese, Korean, Latvian, Lithuanian, Norwegian, Polish, Portuguese, Romanian, Russian, SerboCroatian, Slovak, Slovenian, Spanish, Swedish, Thai, Turkish, Ukrainian, Vietnamese, ChineseSimplified, ChineseTraditional, Unknown, Hungarian = 18 }
    public enum LogType { Error, Assert, Warning, Log, Exception }
    public enum ThreadPriority { Low, BelowNormal, Normal, High = 4 }

    public static partial class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;
        internal static void Logged(string s, string st, LogType t)
        {
            LogCallback a = logMessageReceived, b = logMessageReceivedThreaded;
            bool main = StandIn.main == 0 || StandIn.main == Environment.CurrentManagedThreadId;   // the main-thread callbacks hear the main thread only
            try { if (a != null && main) a(s, st, t); if (b != null) b(s, st, t); } catch (Exception) { }
            try { if (legacy != null && main) legacy(s, st, t); } catch (Exception) { }
        }
        public static string dataPath { get { return StandIn.DataFolder; } }
        public static string persistentDataPath { get { return StandIn.DataFolder; } }
        public static bool isEditor { get { return false; } }
        public static bool isPlaying { get { return true; } }
        public static bool isFocused { get; internal set; } = true;
        public static RuntimePlatform platform { get { return RuntimePlatform.WindowsPlayer; } }
        public static string version { get { return "1.0"; } }
        public static SystemLanguage systemLanguage { get { return SystemLanguage.English; } }
        public static int targetFrameRate { get; set; }
        public static bool runInBackground { get; set; }
        public static void OpenURL(string url) { Debug.Log("OpenURL " + url); }
        public static void Quit()
        {
            foreach (MonoBehaviour b in Loop.behaviours.ToArray()) if (!b.destroyed && b.awake) Loop.Call(b, "OnApplicationQuit");
            if (quitting != null) quitting();
            PlayerPrefs.Flush();
        }
        public static void RegisterLogCallback(LogCallback handler) { legacy = handler; }
        static LogCallback legacy;
        internal static string shotPath;
        // No renderer: the screenshot is a plain grey picture of the screen's size, written at the end of the frame.
        public static void CaptureScreenshot(string filename) { CaptureScreenshot(filename, 1); }
        public static void CaptureScreenshot(string filename, int superSize) { shotPath = Path.IsPathRooted(filename) ? filename : Path.Combine(StandIn.DataFolder, filename); if (!StandIn.inFrame) WriteShot(); }
        internal static void WriteShot()
        {
            if (shotPath == null) return;
            string p = shotPath; shotPath = null;
            try { Texture2D t = new Texture2D(Screen.width / 10, Screen.height / 10); File.WriteAllBytes(p, t.EncodeToPNG()); Object.DestroyImmediate(t); }
            catch (Exception e) { Debug.LogError("Screenshot " + p + ": " + e.Message); }
        }
    }

    public static partial class PlayerPrefs
    {
        static Dictionary<string, object> d = new Dictionary<string, object>();
        static string File { get { return Path.Combine(StandIn.DataFolder, "PlayerPrefs.txt"); } }
        internal static void Load()
        {
            lock (d)
            {
                d.Clear();
                if (!System.IO.File.Exists(File)) return;
                foreach (string line in System.IO.File.ReadAllLines(File))
                {
                    string[] p = line.Split('\t'); if (p.Length != 3) continue;
                    string k = Uri.UnescapeDataString(p[0]), v = Uri.UnescapeDataString(p[2]);
                    d[k] = p[1] == "i" ? (object)int.Parse(v) : p[1] == "f" ? (object)float.Parse(v, System.Globalization.CultureInfo.InvariantCulture) : v;
                }
            }
        }
        public static void Save()
        {
            lock (d)
            {
                dirty = false;
                StringBuilder sb = new StringBuilder();
                foreach (KeyValuePair<string, object> e in d)
                    sb.Append(Uri.EscapeDataString(e.Key)).Append('\t').Append(e.Value is int ? "i" : e.Value is float ? "f" : "s").Append('\t')
                      .Append(Uri.EscapeDataString(e.Value is float ? ((float)e.Value).ToString("R", System.Globalization.CultureInfo.InvariantCulture) : e.Value.ToString())).Append('\n');
                System.IO.File.WriteAllText(File, sb.ToString());
            }
        }
        static bool dirty;
        // Kept in memory, written by Save() and at the end of each frame that changed a key.
        static void Set(string k, object v) { lock (d) { d[k] = v; dirty = true; } }
        internal static void Flush() { if (dirty) Save(); }
        static object Get(string k) { lock (d) { object v; return d.TryGetValue(k, out v) ? v : null; } }
        public static void SetInt(string key, int value) { Set(key, value); }
        public static void SetFloat(string key, float value) { Set(key, value); }
        public static void SetString(string key, string value) { Set(key, value ?? ""); }
        public static int GetInt(string key) { return GetInt(key, 0); }
        public static int GetInt(string key, int def) { object v = Get(key); return v is int ? (int)v : v is float ? (int)(float)v : def; }
        public static float GetFloat(string key) { return GetFloat(key, 0f); }
        public static float GetFloat(string key, float def) { object v = Get(key); return v is float ? (float)v : v is int ? (int)v : def; }
        public static string GetString(string key) { return GetString(key, ""); }
        public static string GetString(string key, string def) { object v = Get(key); return v is string ? (string)v : def; }
        public static bool HasKey(string key) { return Get(key) != null; }
        public static void DeleteKey(string key) { lock (d) { d.Remove(key); dirty = true; } }
        public static void DeleteAll() { lock (d) { d.Clear(); dirty = true; } }
    }

    public static partial class Debug
    {
        static void Write(string prefix, object m, LogType t)
        {
            string s = m == null ? "Null" : m.ToString();
            StandIn.Log(s, prefix);
            Application.Logged(s, "", t);
        }
        public static void Log(object message) { Write("", message, LogType.Log); }
        public static void Log(object message, Object context) { Log(message); }
        public static void LogWarning(object message) { Write("Warning: ", message, LogType.Warning); }
        public static void LogWarning(object message, Object context) { LogWarning(message); }
        public static void LogError(object message) { Write("Error: ", message, LogType.Error); }
        public static void LogError(object message, Object context) { LogError(message); }
        public static void LogException(Exception e) { Write("Exception: ", e, LogType.Exception); }
        public static void LogException(Exception e, Object context) { LogException(e); }
        public static void Assert(bool c) { if (!c) Write("Assertion failed", "", LogType.Assert); }
        public static void Assert(bool c, object m) { if (!c) Write("Assertion failed: ", m, LogType.Assert); }
        public static void DrawLine(Vector3 a, Vector3 b) { }
        public static void DrawLine(Vector3 a, Vector3 b, Color c, float d = 0, bool depthTest = true) { }
        public static void Break() { }
    }

    public partial class TextAsset : Object
    {
        byte[] b;
        public TextAsset() : this("") { }
        public TextAsset(string text) { b = System.Text.Encoding.UTF8.GetBytes(text ?? ""); }
        public string text { get { return Http.Text(b); } }
        public byte[] bytes { get { return b; } }
        public override string ToString() { return text; }
    }
    public partial class ResourceRequest : AsyncOperation { public Object asset { get; internal set; } }
    public static partial class Resources
    {
        static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();
        public static Object Load(string path) { return Load(path, typeof(Object)); }
        public static Object Load(string path, Type t)
        {
            Object o; Func<Object> make;
            if (path == null || !StandIn.Assets.TryGetValue(path, out make)) return null;
            if (!loaded.TryGetValue(path, out o) || o == null) { loaded[path] = o = make(); o.name = Path.GetFileName(path); }
            return t.IsInstanceOfType(o) ? o : null;
        }
        public static T Load<T>(string path) where T : Object { return Load(path, typeof(T)) as T; }
        public static Object[] FindObjectsOfTypeAll(Type t) { return Object.FindObjectsOfTypeAll(t); }
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Object.FindObjectsOfTypeAll(typeof(T)).Cast<T>().ToArray(); }
        public static ResourceRequest LoadAsync(string path) { return LoadAsync(path, typeof(Object)); }
        public static ResourceRequest LoadAsync(string path, Type t) { return new ResourceRequest { asset = Load(path, t) }; }
        public static ResourceRequest LoadAsync<T>(string path) where T : Object { return LoadAsync(path, typeof(T)); }
        public static Object GetBuiltinResource(Type t, string path) { return t == typeof(Font) ? new Font(Path.GetFileNameWithoutExtension(path)) : null; }
        public static T GetBuiltinResource<T>(string path) where T : Object { return GetBuiltinResource(typeof(T), path) as T; }
    }

    public static partial class SystemInfo
    {
        public static UnityEngine.Rendering.GraphicsDeviceType graphicsDeviceType { get { return UnityEngine.Rendering.GraphicsDeviceType.Null; } }
        public static bool graphicsMultiThreaded { get { return false; } }
        public static string operatingSystem { get { return "Windows 10 (10.0.0) 64bit"; } }
        public static int systemMemorySize { get { return 8192; } }
        public static string graphicsDeviceName { get { return "Stand-in"; } }
        public static int processorCount { get { return Environment.ProcessorCount; } }
    }

    public static partial class JsonUtility
    {
        public static string ToJson(object o) { return ToJson(o, false); }
        public static string ToJson(object o, bool pretty)
        {
            if (o == null) return "";
            return System.Text.Json.JsonSerializer.Serialize(o, o.GetType(), new System.Text.Json.JsonSerializerOptions { IncludeFields = true, WriteIndented = pretty });
        }
        public static T FromJson<T>(string json) { return (T)FromJson(json, typeof(T)); }
        public static object FromJson(string json, Type t) { return System.Text.Json.JsonSerializer.Deserialize(json, t, new System.Text.Json.JsonSerializerOptions { IncludeFields = true }); }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }
    public partial struct Scene
    {
        internal string n;
        public string name { get { return n; } }
        public static bool operator ==(Scene a, Scene b) { return a.n == b.n; }
        public static bool operator !=(Scene a, Scene b) { return a.n != b.n; }
        public override bool Equals(object o) { return o is Scene && ((Scene)o).n == n; }
        public override int GetHashCode() { return n == null ? 0 : n.GetHashCode(); }
        public string path { get { return n; } }
    }
    public static partial class SceneManager
    {
        internal static string active = "Main";
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;
        public static Scene GetActiveScene() { return new Scene { n = active }; }
        public static void LoadScene(string name) { LoadScene(name, LoadSceneMode.Single); }
        public static void LoadScene(int index) { LoadScene(index.ToString()); }
        public static void LoadScene(string name, LoadSceneMode mode) { if (StandIn.inFrame) StandIn.sceneToLoad = name; else Load(name); }
        public static AsyncOperation LoadSceneAsync(string name) { LoadScene(name); return new AsyncOperation { doneWhen = () => StandIn.sceneToLoad == null }; }
        public static AsyncOperation LoadSceneAsync(int index) { return LoadSceneAsync(index.ToString()); }
        public static AsyncOperation LoadSceneAsync(string name, LoadSceneMode mode) { return LoadSceneAsync(name); }
        internal static void Load(string name)
        {
            Scene old = GetActiveScene();
            foreach (GameObject g in Loop.Live().Where(g => g.tr.parent == null && !g.keep)) Loop.Kill(g);
            if (sceneUnloaded != null) sceneUnloaded(old);
            active = name; Time.levelStart = Time.time;
            StandIn.RaiseSceneLoad(name);
            foreach (MonoBehaviour b in Loop.behaviours.ToArray()) if (!b.destroyed && b.awake) Loop.Send(b, "OnLevelWasLoaded", 0);
            if (sceneLoaded != null) sceneLoaded(GetActiveScene(), LoadSceneMode.Single);
            if (activeSceneChanged != null) activeSceneChanged(old, GetActiveScene());
        }
    }
}
