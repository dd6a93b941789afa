using System;
using System.IO;
using System.Reflection;
using System.Threading;
using UnityEngine;
using Xunit;

// The engine's state is static: every test runs in one collection, one after another.
[assembly: CollectionBehavior(CollectionBehavior.CollectionPerAssembly)]

namespace Tests
{
    // Each test starts from a clean engine and its own game folder (Dir) holding the data folder (Data).
    public abstract class Run
    {
        protected readonly string Dir, Data;

        protected Run()
        {
            StandIn.Reset();
            Gui.Draw = null;
            Dir = Path.Combine(Path.GetTempPath(), "cc-test-" + Guid.NewGuid().ToString("N"));
            Data = Path.Combine(Dir, "data");
            Directory.CreateDirectory(Data);
            StandIn.DataFolder = Data;
        }

        // A file's text as it is now ("" while missing), read beside a writer that keeps it open.
        protected static string Text(string path)
        {
            if (!File.Exists(path)) return "";
            using (StreamReader r = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))) return r.ReadToEnd();
        }

        // A part makes its runtime object once per game process; the engine's reset between tests destroyed it.
        protected static void Again(string type, string flag = "installed")
        {
            Type.GetType(type, true).GetField(flag, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        }

        // Runs frames until done() holds, for at most the given wall-clock seconds.
        protected static bool Until(Func<bool> done, int seconds = 10)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!done())
            {
                if (DateTime.UtcNow > end) return false;
                StandIn.Frame();
                Thread.Sleep(10);
            }
            return true;
        }
    }

    // A behaviour whose OnGUI draws what the test gives it, as a game screen would.
    public sealed class Gui : MonoBehaviour
    {
        public static Action Draw;
        void OnGUI() { if (Draw != null) Draw(); }
    }
}
