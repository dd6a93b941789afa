using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using LiteNetLib;
using UnityEngine;
using Xunit;

namespace Tests
{
    // The battle screen and the room, on 007's room server started in the program as the host starts it: the team window's
    // clock, scores and points, Tab over it, leaving a room, a password room, a launcher's reload.
    public class RoomScreenTests : Run
    {
        static string Do(params string[] lines)
        {
            string shown = "";
            foreach (string line in lines) shown = Host.Program.Run(line);
            return shown;
        }

        static bool Drawn(string text) { return StandIn.Screen.Any(d => d.Text == text); }

        static Rect At(string kind, int nth = 0) { return StandIn.Screen.Where(d => d.Kind == kind).ElementAt(nth).Rect; }

        static string Click(Rect r) { return "click " + (int)(r.x + 2) + "," + (int)(r.y + 2); }

        // The room server in the program and the game connected to it (account 5), in the menu; the server's log file.
        string Connected(Server.WebServer web, int port)
        {
            Again("CCPickupRuntime.Runtime, CCPickupRuntime", "endpointOverrideResolved");
            Host.Program.Open(Data);
            Host.Program.Start(new[] { "game", "-local-server", "-local-server-port", port.ToString(), "-local-master-port", (port + 1).ToString() }, web.Port);
            string log = Path.Combine(Data, "room", "server.log");
            Assert.True(Until(() => Text(log).Contains(":" + port + " ok=True")));
            ie.ccid = new string('0', 31) + "5";
            Do("battle leave");
            kx.Connect(new ku { Host = "127.0.0.1", Ports = new[] { port } });
            Assert.True(Until(() => MainNetworkController.Instance.RoomList.Count > 0));
            return log;
        }

        [Fact] // a control points room: the team window shows the clock counting down, the teams' scores and the points' states;
        // Tab held over it shows the board; a launcher's reload plays its clips and 002 closes its drum after them
        public void TeamWindowShowsTheRoundAndTabShowsTheBoard()
        {
            Server.WebServer web = Server.WebServer.Start(0);
            try
            {
                Connected(web, FreeUdp());
                MainNetworkController.Instance.JoinRoom(MainNetworkController.Instance.RoomList.First(r => r.Value.MapMode == ii.a.ControlPoint).Key, "", false);
                Assert.True(Until(() => StandIn.Screen.Any(d => d.Text == "A -") && Drawn("Team1")));
                string clock = StandIn.Screen.First(d => d.Rect.y == 7f && d.Text.Contains(":")).Text;
                Assert.Matches("^[0-9]+:[0-5][0-9]$", clock);
                Assert.True(Until(() => StandIn.Screen.Any(d => d.Rect.y == 7f && d.Text.Contains(":") && d.Text != clock), 5));
                Assert.Equal(new[] { "0", "0" }, StandIn.Screen.Where(d => d.Rect.y == 7f && !d.Text.Contains(":")).Select(d => d.Text));
                Assert.True(Drawn("B -"));
                Do("press Tab");
                Assert.True(Drawn("Kills") && !Drawn("Team1"));
                Do("release Tab");
                Assert.True(Drawn("Team1"));

                Do("click Team1");
                Assert.True(Until(() => GameHUD.Instance.PlayerState == GameHUD.a.Spawn));
                Do("event 84 96={94={0={80=12 98=(byte)9 99=GL_Milkor_A 92=3 91=6 101=1}}}", "press Alpha1", "release Alpha1", "press Mouse0", "release Mouse0", "frames 30", "press R");
                Transform model = PlayerManager.Instance.LocalPlayer.ShotController.ei[0].Transform;
                Assert.True(model.GetComponent<Animation>().IsPlaying("ReloadStart"));
                Assert.Contains(model.GetComponents<MonoBehaviour>(), b => b.GetType().Name == "CloseWatcher");
            }
            finally { js.Connection = null; kx.crj = null; web.Stop(); }
        }

        [Fact] // a room made with a password is listed as locked; joining it asks the password, a wrong one is refused with a word, the right
        // one lets in; `battle leave` takes the player out of the room on the server
        public void PasswordRoomAsksItsPasswordAndLeavingTakesThePlayerOut()
        {
            Server.WebServer web = Server.WebServer.Start(0);
            NetManager other = null;
            try
            {
                int port = FreeUdp();
                string log = Connected(web, port);
                other = Creator(port, web);
                Assert.True(Until(() => { MainNetworkController.Instance.UpdateRoomList(); return MainNetworkController.Instance.RoomList.ContainsKey("Locked"); }));
                Do("click FightText", "frames 2");
                Assert.Equal("Password", StandIn.Screen.SkipWhile(d => d.Text != "Locked 1/16").ElementAt(1).Text);
                Do("click Locked 1/16", "frames 1");
                Assert.True(Drawn("Password: Locked"));
                Do(Click(At("TextField")), "type 1111", "click Join");
                Assert.True(Until(() => Text(log).Contains("wrong password for Locked")));
                Assert.True(Until(() => { StandIn.Frame(); return Drawn("Неверный пароль для этой битвы."); }));
                Assert.Null(PlayerManager.Instance);
                Do("click Locked 1/16", "frames 1");
                Do(Click(At("TextField")), "type 4321", "click Join");
                Assert.True(Until(() => PlayerManager.Instance != null && Text(log).Contains("joined room Locked")));
                Do("frames 10", "battle leave");
                Assert.True(Until(() => Text(log).Contains("left room Locked")));
                string status = Path.Combine(Data, "room", "status.json");
                Assert.True(Until(() => Text(status).Contains("\"name\":\"Locked\",\"map\":\"Arena_3lvl\",\"mode\":1,\"online\":1,")));
            }
            finally { if (other != null) other.Stop(); js.Connection = null; kx.crj = null; web.Stop(); }
        }

        // Another player (account 2) on the room server, as the game's wire speaks it: signed in (280), he makes the room
        // "Locked" with the password 4321 through the new-room panel's data (124) and stays in it.
        static NetManager Creator(int port, Server.WebServer web)
        {
            NetManager net = new NetManager(new EventBasedNetListener()) { ChannelsCount = 3 };
            net.Start();
            NetPeer peer = net.Connect("127.0.0.1", port, (string)typeof(LocalRoomServer).GetField("ConnectionKey", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
            Assert.True(Until(() => { net.PollEvents(); return peer.ConnectionState == ConnectionState.Connected; }));
            Action<int, Hashtable> send = (code, data) =>
            {
                MemoryStream ms = new MemoryStream();
                Protocol.Serialize(ms, new Hashtable { { 244, code }, { 245, data } }, true);
                peer.Send(ms.ToArray(), 0, LiteNetLib.DeliveryMethod.ReliableOrdered);
            };
            send(280, new Hashtable { { (byte)1, "2" } });
            Until(() => { net.PollEvents(); return false; }, 1);
            send(124, new Hashtable { { "name", "Locked" }, { "game_mode", (byte)1 }, { "map", "Arena_3lvl" }, { "lvl_max", 10 }, { "password", "4321" } });
            return net;
        }
    }
}
