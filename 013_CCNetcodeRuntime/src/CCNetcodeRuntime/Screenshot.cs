using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using UnityEngine;

namespace CCNetcodeRuntime
{
    /// <summary>
    /// Print Screen saves a PNG to a client-only folder: in Pictures first, and in the
    /// game folder when that could not be reached.
    /// </summary>
    public static class Screenshot
    {
        // One level under the picture library: easy to find, clearly ours.
        private const string Folder = "Contra City";
        private const string GameFolder = "Screenshots";
        private const string SavedRu = "Скриншот сохранён: ";
        private const string SavedEn = "Screenshot saved: ";
        private const string FailedRu = "Не удалось сохранить скриншот";
        private const string FailedEn = "Could not save the screenshot";
        private const int MaxSuffix = 99;

        private const float Shown = 4f;
        private const float FadeIn = 0.12f;
        private const float FadeOut = 0.6f;
        private const float Top = 95f;
        private const float LineHeight = 30f;
        private const int MaxFontSize = 18;
        private const int StaleFrames = 30;
        internal const int HostDepth = -31000;

        private static readonly object Gate = new object();
        private static readonly Queue<Saved> Done = new Queue<Saved>();

        // The main thread never waits for the disk: it encodes the PNG and starts the
        // write, then counts down in Update/OnGUI.
        private static ScreenshotHost _host;
        private static bool _capturing;
        private static int _captureFrame = -100;
        private static int _inFlight;
        private static string _text;
        private static float _shownAt;
        private static int _drawnFrame = -100;
        private static bool _dirsBound;
        private static bool _styled;
        private static bool _keepLogged;
        private static string _primary;
        private static string _fallback;
        private static string _picturesError;
        private static GUIStyle _style;
        private static GUIStyle _shadow;

        /// <summary>Called at the moment Print Screen is accepted on the main thread.</summary>
        public static void Take()
        {
            try
            {
                if (_capturing && Time.frameCount - _captureFrame <= StaleFrames) return;
                EnsureHost();
                _capturing = true;
                _captureFrame = Time.frameCount;
                // The PNG is grabbed only after a frame's drawing is finished; a notice
                // already drawn in this frame is waited out for one more frame.
                _host.StartCoroutine(new Capture(_drawnFrame == Time.frameCount));
            }
            catch (Exception error)
            {
                _capturing = false;
                Report(Failure(error.Message));
            }
        }

        /// <summary>
        /// The detour that takes the place of the stock upload. Nothing is uploaded: it
        /// logs the first reach and saves the picture it was handed.
        /// </summary>
        public static IEnumerator Keep(byte[] png)
        {
            try
            {
                if (!_keepLogged)
                {
                    _keepLogged = true;
                    Debug.LogWarning("[CCNetcode] screenshot: the stock upload was reached; the picture is kept on disk, nothing is sent");
                }
                if (png != null && png.Length > 0)
                {
                    EnsureHost();
                    Queue(png, "stock", -1f);
                }
            }
            catch (Exception error) { Report(Failure(error.Message)); }
            return new object[0].GetEnumerator();
        }

        // Grab reads and encodes the pixels; the disk work happens off the main thread.
        private static void Grab()
        {
            // The capture texture is destroyed and the flag cleared in finally, so a
            // failure in Queue never leaves _capturing set.
            Texture2D texture = null;
            try
            {
                float begun = Time.realtimeSinceStartup;
                int width = Screen.width;
                int height = Screen.height;
                texture = new Texture2D(width, height, TextureFormat.RGB24, false);
                texture.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
                texture.Apply();
                byte[] png = texture.EncodeToPNG();
                Queue(png, width + "x" + height, (Time.realtimeSinceStartup - begun) * 1000f);
            }
            catch (Exception error) { Report(Failure(error.Message)); }
            finally
            {
                if (texture != null) UnityEngine.Object.Destroy(texture);
                _capturing = false;
            }
        }

        private static void Queue(byte[] png, string size, float encodeMs)
        {
            BindDirs();
            Job job = new Job();
            job.Png = png;
            job.Primary = _primary;
            job.Fallback = _fallback;
            job.Stamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture);
            job.Size = size;
            job.EncodeMs = encodeMs;
            // Unity's main thread is the only one allowed near the Texture2D; the ready
            // bytes are the job, so the screenshot thread never touches Unity objects.
            ThreadPool.QueueUserWorkItem(Write, job);
            _inFlight++;
        }

        // Binds once, on the main thread: paths must not be read from the pool thread
        // and the error survives for every later save.
        private static void BindDirs()
        {
            if (_dirsBound) return;
            _dirsBound = true;
            try
            {
                string pictures = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
                if (!String.IsNullOrEmpty(pictures)) _primary = Path.Combine(pictures, Folder);
                else _picturesError = "no Pictures folder";
            }
            catch (Exception error) { _picturesError = error.Message; }
            try { _fallback = Path.Combine(Path.GetDirectoryName(Application.dataPath), GameFolder); }
            catch (Exception error) { Debug.LogWarning("[CCNetcode] screenshot: no game folder: " + error.Message); }
        }

        // Worker thread: tries Pictures first, then the game folder.
        private static void Write(object state)
        {
            Saved saved = new Saved();
            Job job;
            try
            {
                job = (Job)state;
                saved.Size = job.Size;
                saved.Bytes = job.Png.Length;
                saved.EncodeMs = job.EncodeMs;
                saved.Note = job.Primary == null ? _picturesError : null;
                if (job.Primary != null)
                {
                    try { saved.Path = Store(job.Primary, job); }
                    catch (Exception error) { saved.Note = error.Message; }
                }
                if (saved.Path == null)
                {
                    try { saved.Path = Store(job.Fallback, job); }
                    catch (Exception error) { saved.Error = error.Message; }
                }
            }
            catch (Exception error) { saved.Error = error.Message; }
            lock (Gate) Done.Enqueue(saved);
        }

        private static string Store(string dir, Job job)
        {
            if (String.IsNullOrEmpty(dir)) throw new IOException("no folder");
            Directory.CreateDirectory(dir);
            for (int index = 1; index <= MaxSuffix; index++)
            {
                // One second is the stamp's resolution: never rename an earlier
                // shot, and never delete one either - the folder is the player's.
                string path = Path.Combine(dir, "ContraCity_" + job.Stamp
                    + (index == 1 ? "" : "_" + index.ToString(CultureInfo.InvariantCulture)) + ".png");
                if (File.Exists(path)) continue;
                FileStream file;
                try { file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None); }
                catch (IOException)
                {
                    // Same name and same second: the other shot won the race, count on.
                    if (File.Exists(path)) continue;
                    throw;
                }
                try
                {
                    file.Write(job.Png, 0, job.Png.Length);
                    file.Close();
                    file = null;
                    return path;
                }
                finally { if (file != null) Discard(file, path); }
            }
            throw new IOException(MaxSuffix + " pictures in one second");
        }

        // A half-written file is not a picture the player asked for.
        private static void Discard(FileStream file, string path)
        {
            try { file.Close(); File.Delete(path); } catch (Exception) { }
        }

        private static Saved Failure(string error)
        {
            Saved saved = new Saved();
            saved.Error = error;
            return saved;
        }

        private static void Report(Saved saved)
        {
            bool russian = Chat.Russian();
            if (saved.Path != null)
            {
                _text = (russian ? SavedRu : SavedEn) + Path.GetFileName(saved.Path);
                Debug.Log("[CCNetcode] screenshot: saved " + saved.Path + " " + saved.Size + " "
                    + saved.Bytes + " bytes, encode " + Mathf.RoundToInt(saved.EncodeMs) + " ms"
                    + (saved.Note != null ? "; Pictures: " + saved.Note : ""));
            }
            else
            {
                _text = russian ? FailedRu : FailedEn;
                Debug.LogWarning("[CCNetcode] screenshot: not saved: " + saved.Error
                    + (saved.Note != null ? "; Pictures: " + saved.Note : ""));
            }
            _shownAt = Time.realtimeSinceStartup;
            EnsureHost();
        }

        private static void EnsureHost()
        {
            if (_host == null)
            {
                GameObject go = new GameObject("CCNetcode screenshot");
                go.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(go);
                _host = go.AddComponent<ScreenshotHost>();
            }
            _host.enabled = true;
        }

        /// <summary>Main thread, every frame: ready jobs, then the finished messages.</summary>
        internal static bool Tick()
        {
            Saved[] finished = null;
            lock (Gate)
            {
                if (Done.Count > 0)
                {
                    finished = Done.ToArray();
                    Done.Clear();
                }
            }
            if (finished != null)
            {
                for (int index = 0; index < finished.Length; index++)
                {
                    _inFlight--;
                    Report(finished[index]);
                }
            }
            if (_capturing && Time.frameCount - _captureFrame > StaleFrames)
            {
                // A shot that never reached the end of a frame would stop every later
                // one: drop the flag and keep the screen.
                _capturing = false;
                Debug.LogWarning("[CCNetcode] screenshot: the capture never reached the end of a frame");
            }
            return _capturing || _inFlight > 0 || (_text != null && Time.realtimeSinceStartup - _shownAt < Shown);
        }

        /// <summary>
        /// Our own OnGUI pass: the message is not drawn while a capture is pending, so
        /// it is never in the picture.
        /// </summary>
        internal static void Draw()
        {
            if (_text == null || _capturing) return;
            Event current = Event.current;
            if (current == null || current.type != EventType.Repaint) return;
            float age = Time.realtimeSinceStartup - _shownAt;
            if (age >= Shown) { _text = null; return; }
            // A fixed one-line message that only fades: nothing in the game moves.
            float alpha = age < FadeIn ? age / FadeIn : Mathf.Min(1f, (Shown - age) / FadeOut);
            Style();
            Color before = GUI.color;
            try
            {
                GUI.color = new Color(before.r, before.g, before.b, before.a * Mathf.Clamp01(alpha));
                Rect rect = new Rect(0f, Top, Screen.width, LineHeight);
                // A four-way shadow under the text; no box.
                GUI.Label(new Rect(rect.x - 1f, rect.y, rect.width, rect.height), _text, _shadow);
                GUI.Label(new Rect(rect.x + 1f, rect.y, rect.width, rect.height), _text, _shadow);
                GUI.Label(new Rect(rect.x, rect.y - 1f, rect.width, rect.height), _text, _shadow);
                GUI.Label(new Rect(rect.x, rect.y + 1f, rect.width, rect.height), _text, _shadow);
                GUI.Label(rect, _text, _style);
                _drawnFrame = Time.frameCount;
            }
            finally { GUI.color = before; }
        }

        private static void Style()
        {
            if (_styled) return;
            _styled = true;
            // The battle's own text style, with a plain fallback when it is missing.
            GUISkin skin = Plaque.Skin("GUI/Skins/BattleText");
            GUIStyle body = skin != null ? skin.FindStyle("displayed") : null;
            GUIStyle ring = skin != null ? skin.FindStyle("displayedBorder") : null;
            _style = new GUIStyle(body != null ? body : GUI.skin.label);
            _shadow = new GUIStyle(ring != null ? ring : _style);
            if (body == null) _style.normal.textColor = new Color(0.96f, 0.93f, 0.88f, 1f);
            if (ring == null) _shadow.normal.textColor = new Color(0f, 0f, 0f, 0.85f);
            int size = _style.fontSize;
            if (size <= 0 || size > MaxFontSize) size = MaxFontSize;
            GUIStyle[] styles = new GUIStyle[] { _style, _shadow };
            for (int index = 0; index < styles.Length; index++)
            {
                // Message, not dialog: centred, one line, no rectangle around the words.
                styles[index].fontSize = size;
                styles[index].alignment = TextAnchor.MiddleCenter;
                styles[index].wordWrap = false;
                styles[index].richText = false;
                styles[index].clipping = TextClipping.Overflow;
                styles[index].normal.background = null;
                styles[index].padding = new RectOffset(0, 0, 0, 0);
                styles[index].margin = new RectOffset(0, 0, 0, 0);
            }
            if (body == null || ring == null)
                Debug.LogWarning("[CCNetcode] screenshot: the game's message style was not found, plain look");
        }

        // What the pool thread needs, filled in on the main thread.
        private sealed class Job
        {
            public byte[] Png;
            public string Primary;
            public string Fallback;
            public string Stamp;
            public string Size;
            public float EncodeMs;
        }

        private sealed class Saved
        {
            public string Path;
            public string Error;
            public string Note;
            public string Size;
            public int Bytes;
            public float EncodeMs;
        }

        /// <summary>
        /// A hand-written coroutine: an optional skipped frame, then WaitForEndOfFrame,
        /// then the grab on the next MoveNext.
        /// </summary>
        private sealed class Capture : IEnumerator
        {
            private bool _skip;
            private bool _atEnd;
            private object _current;

            public Capture(bool skipFrame) { _skip = skipFrame; }

            public object Current { get { return _current; } }

            public bool MoveNext()
            {
                if (_skip) { _skip = false; _current = null; return true; }
                if (!_atEnd)
                {
                    _atEnd = true;
                    _current = new WaitForEndOfFrame();
                    return true;
                }
                _current = null;
                Grab();
                return false;
            }

            public void Reset() { }
        }
    }

    /// <summary>A hidden object that only drains the screenshot results and draws the message.</summary>
    public sealed class ScreenshotHost : MonoBehaviour
    {
        void Awake()
        {
            useGUILayout = false;
        }

        void OnGUI()
        {
            GUI.depth = Screenshot.HostDepth;
            Screenshot.Draw();
        }

        void Update()
        {
            if (!Screenshot.Tick()) enabled = false;
        }
    }
}
