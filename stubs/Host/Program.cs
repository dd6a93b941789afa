// Stands in for the game's executable: makes the data folder, loads every part's assembly, starts the parts where the game
// does, runs frames and reads typed commands from standard input or a script file, printing what each drew and logged.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Host
{
    public static class Program
    {
        // The parts' assemblies, by the names their callers look up.
        static readonly string[] Parts = {
            "Assembly-CSharp", "CCDailyQuests.Runtime", "CCGadyukaReloadRuntime", "CCHitregV3", "CCRespawnLifecycleRuntime",
            "CCWeaponTransportRuntime", "CCBanNotice.Runtime", "LocalRoomServer", "CCVoiceOptionsRuntime", "CCBattleBrowser.Runtime",
            "CCPickupRuntime", "CCMenuSync.Runtime", "CCHudVisual", "CCGrenadeContact.Runtime", "CCWeaponStabilityRuntime",
            "CCProjectilePredictionRuntime", "CCVoice.Runtime" };

        // Where the game starts its parts: when, assembly, type, static method.
        static readonly string[][] Starts = {
            new[] { "open", "Assembly-CSharp", "GameScenes", "Install" },
            new[] { "start", "Assembly-CSharp", "RecoveryBootstrap", "Start" },
            new[] { "menu", "CCMenuSync.Runtime", "CCMenuSyncRuntime.MenuSync", "Ensure" },
            new[] { "leave", "CCVoice.Runtime", "CCVoice.Runtime", "Stop" },
            new[] { "battle", "Assembly-CSharp", "CCNetcodeRuntime.Bootstrap", "Init" },
            new[] { "battle", "CCRespawnLifecycleRuntime", "CCRespawnLifecycleRuntime.Runtime", "Ensure" },
            new[] { "battle", "CCWeaponTransportRuntime", "CCWeaponTransportRuntime.Runtime", "Ensure" },
            new[] { "battle", "CCWeaponStabilityRuntime", "CCWeaponStabilityRuntime.Runtime", "Ensure" },
            new[] { "battle", "CCVoice.Runtime", "CCVoice.Runtime", "Ensure" },
            new[] { "event", "Assembly-CSharp", "js", "Receive" } };

        public static void Main(string[] args)
        {
            string data = "data", script = null;
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == "--data") data = args[i + 1];
                if (args[i] == "--script") script = args[i + 1];
            }
            object web = Load("Server") == null ? null : Web();
            // The game's quit (Application.Quit, e.g. the expiry check's) ends the program, as the player's process ends.
            Application.quitting += () => { PlayerPrefs.Save(); Console.WriteLine("quit"); Environment.Exit(0); };
            Open(data);
            Start(Environment.GetCommandLineArgs(), new Uri(Environment.GetEnvironmentVariable("CC_WEB") ?? "http://127.0.0.1:5000").Port);
            // The game's bootstrap loads its first scene itself (after its login); without the game, the host opens the menu.
            if (Type.GetType("RecoveryBootstrap, Assembly-CSharp") == null) SceneManager.LoadScene("MainMenu");
            TextReader input = script == null ? Console.In : new StreamReader(script);
            string line;
            while ((line = input.ReadLine()) != null && line.Trim() != "quit")
            {
                if (script != null) Console.WriteLine("> " + line);
                try { Console.Write(Run(line)); } catch (Exception e) { Console.WriteLine("error: " + e.Message); }
            }
            if (web != null) web.GetType().GetMethod("Stop").Invoke(web, null);
            Environment.Exit(0);
        }

        // The web server stand-in, in process, on the port of CC_WEB.
        static object Web()
        {
            int port = new Uri(Environment.GetEnvironmentVariable("CC_WEB") ?? "http://127.0.0.1:5000").Port;
            try
            {
                object web = Type.GetType("Server.WebServer, Server").GetMethod("Start").Invoke(null, new object[] { port });
                Console.WriteLine("web server stand-in on http://127.0.0.1:" + port + "/");
                return web;
            }
            catch (Exception e) { Console.WriteLine("web server stand-in not started on " + port + ": " + (e.InnerException ?? e).Message); return null; }
        }

        // The data folder, the parts, and the starts hooked to the scenes (the game's own hook first).
        public static void Open(string data)
        {
            Directory.CreateDirectory(data);
            StandIn.DataFolder = Path.GetFullPath(data);
            foreach (string part in Parts) if (Load(part) == null) Console.WriteLine(part + ": not built, skipped");
            Voice();
            Call("open", null);
            StandIn.SceneLoad -= Scene;
            StandIn.SceneLoad += Scene;
        }

        // The voice server stand-in on 127.0.0.1:18557 (a second host on the machine joins the first one's), named on the
        // first line of ccvoice_v4.cfg beside the voice assembly, where the game's start puts the file.
        static object relay;

        static void Voice()
        {
            Assembly voice = Load("CCVoice.Runtime");
            Type type = Type.GetType("VoiceRelay.Relay, VoiceRelay");
            if (voice == null || type == null) return;
            try { if (relay == null) relay = type.GetMethod("Start").Invoke(null, new object[] { 18557 }); }
            catch (TargetInvocationException e) { Console.WriteLine("voice relay stand-in not started: " + e.InnerException.Message); }
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(voice.Location), "ccvoice_v4.cfg"), "127.0.0.1:18557\n");
        }

        // The game's start with the command line of its mode: a client on the local web server (API and site), or with
        // -local-server the room server, its data files (007's data, copied once into the data folder) and state beside them.
        public static void Start(string[] args, int webPort)
        {
            List<string> a = new List<string>(args);
            string web = "http://127.0.0.1:" + webPort, room = Path.Combine(StandIn.DataFolder, "room"), maps = Path.Combine(room, "maps");
            Add(a, "-local-api", web, "-local-site", web);
            if (a.Contains("-local-server"))
            {
                if (!Directory.Exists(room)) for (string d = AppContext.BaseDirectory; d != null; d = Path.GetDirectoryName(d))
                    if (Directory.Exists(Path.Combine(d, "007_part", "data"))) { Copy(Path.Combine(d, "007_part", "data"), room); break; }
                Add(a, "-local-spawns", Path.Combine(maps, "Arena_3lvl-spawns.json"), "-local-items", Path.Combine(maps, "Arena_3lvl-items.json"),
                    "-local-modes", Path.Combine(maps, "Arena_3lvl-modes.json"), "-local-maps", "Zombi", "-local-maps-dir", maps,
                    "-local-catalog", Path.Combine(room, "catalog.txt"), "-local-wear", Path.Combine(room, "wear.txt"), "-local-sets", Path.Combine(room, "sets.txt"),
                    "-local-player-state", Path.Combine(room, "players"), "-local-state", Path.Combine(room, "status.json"),
                    "-local-server-log", Path.Combine(room, "server.log"));
            }
            // RecoveryBootstrap (and the room server's reader of it) reads the command line once and keeps it, with the API root.
            foreach (string asm in new[] { "Assembly-CSharp", "LocalRoomServer" })
                foreach (FieldInfo f in (Type.GetType("RecoveryBootstrap, " + asm) ?? typeof(object)).GetFields(BindingFlags.NonPublic | BindingFlags.Static))
                    if (f.Name == "argsCache" || f.Name == "apiChecked" || f.Name == "api") f.SetValue(null, f.Name == "argsCache" ? a.ToArray() : null);
            Call("start", null);
        }

        static void Add(List<string> a, params string[] kv)
        {
            for (int i = 0; i < kv.Length; i += 2) if (!a.Contains(kv[i])) a.AddRange(new[] { kv[i], kv[i + 1] });
        }

        static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
            foreach (string d in Directory.GetDirectories(from)) Copy(d, Path.Combine(to, Path.GetFileName(d)));
        }

        static string scene;

        static void Scene(string name)
        {
            if (name == "MainMenu" && scene != null && scene != "MainMenu" && scene != "FirstLoading" && scene != "Main") Call("leave", null);   // the battle left
            scene = name;
            Call(name == "MainMenu" ? "menu" : name == "FirstLoading" || name == "Main" ? "" : "battle", null);
        }

        static Assembly Load(string name)
        {
            try { return Assembly.Load(name); } catch (FileNotFoundException) { return null; }
        }

        static void Call(string when, object[] args)
        {
            foreach (string[] s in Starts)
            {
                if (s[0] != when) continue;
                Assembly part = Load(s[1]);
                Type type = part == null ? null : part.GetType(s[2]);
                if (type == null) { Console.WriteLine(s[2] + ": not in the build, skipped"); continue; }
                try { type.GetMethod(s[3], BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args); }
                catch (TargetInvocationException e) { Debug.LogError(s[2] + " start failed: " + e.InnerException); }
            }
        }

        // One typed command; returns what the frame drew (the engine writes what is logged as it is logged).
        public static string Run(string line)
        {
            string[] w = line.Trim().Split(new[] { ' ' }, 2);
            string rest = w.Length > 1 ? w[1] : "";
            switch (w[0])
            {
                case "frames": for (int n = int.Parse(rest); n > 0; n--) Frame(); break;
                case "click": StandIn.Click(rest); Frame(); break;
                case "press": StandIn.Press((KeyCode)Enum.Parse(typeof(KeyCode), rest, true)); Frame(); break;
                case "release": StandIn.Release((KeyCode)Enum.Parse(typeof(KeyCode), rest, true)); Frame(); break;
                case "type": StandIn.Type(rest); Frame(); break;
                case "scroll":
                    string[] at = rest.Split(' ', ','); float notches = float.Parse(at[0], CultureInfo.InvariantCulture);
                    if (at.Length > 2) StandIn.Scroll(notches, new Vector2(float.Parse(at[1], CultureInfo.InvariantCulture), float.Parse(at[2], CultureInfo.InvariantCulture))); else StandIn.Scroll(notches);
                    Frame(); break;
                case "mic":
                    byte[] raw = File.ReadAllBytes(rest); float[] pcm = new float[raw.Length / 4];
                    Buffer.BlockCopy(raw, 0, pcm, 0, pcm.Length * 4); StandIn.FeedMicrophone(pcm); Frame(); break;
                case "battle":
                    if (rest != "enter" && GameHUD.Instance != null) GameHUD.Instance.ExitToMenu();   // as the battle menu's ExitToMenu
                    else SceneManager.LoadScene(rest == "enter" ? "Battle" : "MainMenu");
                    Frame(); break;
                case "event": Call("event", Event(rest)); Frame(); break;
                case "focus": StandIn.Focus(rest != "off"); Frame(); break;
                case "screen": case "": break;
                default: return "unknown command: " + w[0] + "\n";
            }
            StringWriter o = new StringWriter();
            foreach (StandIn.Drawn d in StandIn.Screen) o.WriteLine("  " + d);
            // The 3-D view: the camera each enabled one looks through (the scene's path to it), and from where.
            foreach (Camera c in Camera.allCameras) o.WriteLine("  view: " + Named(c.transform) + " at " + c.transform.position);
            return o.ToString();
        }

        static string Named(Transform t) { return t.parent == null ? t.name : Named(t.parent) + "/" + t.name; }

        // A frame of the engine lasts its 1/60 s of real time (a slower one longer), so a script's frames pass real time and
        // the network and the parts' clocks see it pass, as a live run's do.
        static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        static double due;

        static void Frame()
        {
            StandIn.Frame();
            due = Math.Max(due + 1000.0 / 60, clock.Elapsed.TotalMilliseconds);
            int wait = (int)(due - clock.Elapsed.TotalMilliseconds);
            if (wait > 0) Thread.Sleep(wait);
        }

        // "CODE key=value ...": byte keys (typed (int)N keys as int, text keys as text), values as int, float, bool or text, or typed: (short)N, (byte)N,
        // (long)N, (double)X; [v,v,...] an array (of its items' one type, else object[]); {key=value ...} a nested table.
        static object[] Event(string text)
        {
            string[] w = text.Trim().Split(new[] { ' ' }, 2);
            return new object[] { int.Parse(w[0]), Table(w.Length > 1 ? w[1] : "") };
        }

        static Hashtable Table(string text)
        {
            Hashtable data = new Hashtable();
            foreach (string item in Items(text, ' '))
            {
                string[] kv = item.Split(new[] { '=' }, 2);
                byte k;
                data[byte.TryParse(kv[0], out k) ? (object)k : kv[0].StartsWith("(int)") ? Value(kv[0]) : kv[0]] = Value(kv.Length > 1 ? kv[1] : "");
            }
            return data;
        }

        static readonly string[] Casts = { "(short)", "(byte)", "(int)", "(long)", "(double)" };
        static readonly Type[] CastTypes = { typeof(short), typeof(byte), typeof(int), typeof(long), typeof(double) };

        static object Value(string v)
        {
            if (v.StartsWith("{") && v.EndsWith("}")) return Table(v.Substring(1, v.Length - 2));
            if (v.StartsWith("[") && v.EndsWith("]"))
            {
                List<object> items = Items(v.Substring(1, v.Length - 2), ',').ConvertAll(Value);
                Array a = Array.CreateInstance(items.Count > 0 && items.TrueForAll(o => o.GetType() == items[0].GetType()) ? items[0].GetType() : typeof(object), items.Count);
                for (int i = 0; i < items.Count; i++) a.SetValue(items[i], i);
                return a;
            }
            for (int i = 0; i < Casts.Length; i++)
                if (v.StartsWith(Casts[i])) return Convert.ChangeType(v.Substring(Casts[i].Length), CastTypes[i], CultureInfo.InvariantCulture);
            int n; float f; bool b;
            return int.TryParse(v, out n) ? n : float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out f) ? f : bool.TryParse(v, out b) ? (object)b : v;
        }

        // The items of a list split at sep outside brackets and braces.
        static List<string> Items(string text, char sep)
        {
            List<string> items = new List<string>();
            int depth = 0, from = 0;
            for (int i = 0; i <= text.Length; i++)
            {
                char c = i < text.Length ? text[i] : sep;
                if (c == '[' || c == '{') depth++;
                else if (c == ']' || c == '}') depth--;
                else if (c == sep && depth == 0) { if (text.Substring(from, i - from).Trim() != "") items.Add(text.Substring(from, i - from).Trim()); from = i + 1; }
            }
            return items;
        }
    }
}
