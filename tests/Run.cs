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
            kx.crj = null; js.Connection = null; kt.ServerList.Clear();   // no server listed, chosen or connected, as at the program's start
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

        // A Gadyuka model on the object: the launcher's drum (open, y = 1) with its muzzle, the three reload clips of the
        // given length and the "Reset" pose that closes the drum (y = 0); its drum.
        protected static Transform Gadyuka(GameObject weapon, float clip)
        {
            Transform milkor = new GameObject("GL_Milkor_A").transform, drum = new GameObject("Drum").transform;
            milkor.parent = weapon.transform;
            drum.parent = milkor;
            new GameObject("MilkorMuzzle").transform.parent = drum;
            drum.localPosition = new Vector3(0, 1, 0);
            Animation animation = weapon.AddComponent<Animation>();
            foreach (string name in new[] { "ReloadStart", "ReloadAmmo", "ReloadEnd" }) animation.AddClip(new AnimationClip { length = clip }, name);
            AnimationClip reset = new AnimationClip();
            reset.SetCurve("GL_Milkor_A/Drum", typeof(Transform), "localPosition.y", AnimationCurve.Constant(0, 1, 0));
            animation.AddClip(reset, "Reset");
            return drum;
        }

        // A UDP port on this machine that nothing holds now.
        protected static int FreeUdp()
        {
            using (System.Net.Sockets.UdpClient u = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0)))
                return ((System.Net.IPEndPoint)u.Client.LocalEndPoint).Port;
        }

        // The menu on the web server stand-in; after the test, the home tab.
        protected void InMenu(Action test)
        {
            Server.WebServer web = Server.WebServer.Start(0);
            string oldWeb = Environment.GetEnvironmentVariable("CC_WEB");
            try
            {
                Environment.SetEnvironmentVariable("CC_WEB", "http://127.0.0.1:" + web.Port);
                Host.Program.Open(Data);
                Host.Program.Run("battle leave");
                Host.Program.Run("frames 3");
                test();
            }
            finally { ip.MainMenuSelect = ip.a.Home; ip.HeadquaterMenuSelect = ip.b.Weapon; ip.ClanMenuSelect = ip.e.MenuClanHall; GUICreateRoom.Show = false; web.Stop(); Environment.SetEnvironmentVariable("CC_WEB", oldWeb); }
        }

        // The menu on a lobby (the fake room server), connected as the console's connect does; after the test, no lobby.
        internal void InLobby(Action<StableTests.RoomServer> test)
        {
            InMenu(() =>
            {
                StableTests.RoomServer lobby = new StableTests.RoomServer();
                try
                {
                    kx.QuickConnect = false;
                    kx.Connect(kx.EnsureServerInListFromAddress("127.0.0.1:" + lobby.Manager.LocalPort));
                    Assert.True(lobby.Pump(() => lobby.Sent(86).Count > 0));
                    test(lobby);
                }
                finally { lobby.Dispose(); js.Connection = null; kt.ServerList.Remove(kx.crj); kx.crj = null; MainNetworkController.Instance.RoomList.Clear(); }
            });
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
