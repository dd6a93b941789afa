// Stands in for the game's executable: makes the data folder, loads every part's assembly, starts the parts where the game
// does, runs frames and reads typed commands from standard input or a script file, printing what each drew and logged.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Reflection;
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
            new[] { "battle", "Assembly-CSharp", "CCNetcodeRuntime.Bootstrap", "Init" },
            new[] { "battle", "CCRespawnLifecycleRuntime", "CCRespawnLifecycleRuntime.Runtime", "Ensure" },
            new[] { "battle", "CCWeaponTransportRuntime", "CCWeaponTransportRuntime.Runtime", "Ensure" },
            new[] { "battle", "CCWeaponStabilityRuntime", "CCWeaponStabilityRuntime.Runtime", "Ensure" },
            new[] { "event", "Assembly-CSharp", "CCNetcodeRuntime.Perm", "OnEvent" } };

        static int logged;

        public static void Main(string[] args)
        {
            string data = "data", script = null;
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == "--data") data = args[i + 1];
                if (args[i] == "--script") script = args[i + 1];
            }
            object web = Load("Server") == null ? null : Web();
            Open(data);
            Call("start", null);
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
            Call("open", null);
            StandIn.SceneLoad -= Scene;
            StandIn.SceneLoad += Scene;
        }

        static void Scene(string name)
        {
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

        // One typed command; returns what the frame drew and what was logged since the last command.
        public static string Run(string line)
        {
            string[] w = line.Trim().Split(new[] { ' ' }, 2);
            string rest = w.Length > 1 ? w[1] : "";
            switch (w[0])
            {
                case "frames": StandIn.Frames(int.Parse(rest)); break;
                case "click": StandIn.Click(rest); StandIn.Frame(); break;
                case "press": StandIn.Press((KeyCode)Enum.Parse(typeof(KeyCode), rest, true)); StandIn.Frame(); break;
                case "release": StandIn.Release((KeyCode)Enum.Parse(typeof(KeyCode), rest, true)); StandIn.Frame(); break;
                case "type": StandIn.Type(rest); StandIn.Frame(); break;
                case "battle": SceneManager.LoadScene(rest == "enter" ? "Battle" : "MainMenu"); StandIn.Frame(); break;
                case "event": Call("event", Event(rest)); StandIn.Frame(); break;
                case "screen": case "": break;
                default: return "unknown command: " + w[0] + "\n";
            }
            StringWriter o = new StringWriter();
            foreach (StandIn.Drawn d in StandIn.Screen) o.WriteLine("  " + d);
            lock (StandIn.Logged)
            {
                if (logged > StandIn.Logged.Count) logged = 0;
                for (; logged < StandIn.Logged.Count; logged++) o.WriteLine("log: " + StandIn.Logged[logged]);
            }
            return o.ToString();
        }

        // "CODE key=value ...": byte keys, values as int, float, bool or text.
        static object[] Event(string text)
        {
            string[] w = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Hashtable data = new Hashtable();
            for (int i = 1; i < w.Length; i++)
            {
                string[] kv = w[i].Split(new[] { '=' }, 2);
                string v = kv.Length > 1 ? kv[1] : "";
                int n; float f; bool b;
                data[byte.Parse(kv[0])] = int.TryParse(v, out n) ? n : float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out f) ? f
                    : bool.TryParse(v, out b) ? (object)b : v;
            }
            return new object[] { int.Parse(w[0]), data };
        }
    }
}
