using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using UnityEngine;
using Xunit;

namespace Tests
{
    // The console's and the menu's connects to the game logic server, the staff rights, the language table's names and
    // the room server's status file, as the program runs them.
    public class ConsoleMenuTests : Run
    {
        static bool Logged(string text) { lock (StandIn.Logged) return StandIn.Logged.Any(l => l.Contains(text)); }

        static void Console(string command)
        {
            foreach (string line in new[] { "press LeftShift", "press BackQuote", "release BackQuote", "release LeftShift", "type " + command, "press Return", "release Return" })
                Host.Program.Run(line);
        }

        [Fact] // the console's `commuservers Preconnect 0` connects the server list's first row (the local room server) and
        // lists its rooms, the account's staff rights bind, and a room named with a quote and a backslash leaves valid JSON
        public void ConsolePreconnectJoinsTheFirstServerAndAQuotedRoomLeavesValidStatus()
        {
            Server.WebServer web = Server.WebServer.Start(0);
            try
            {
                int port = FreeUdp();
                Host.Program.Open(Data);
                Directory.CreateDirectory(Path.Combine(Data, "room", "players"));
                File.WriteAllText(Path.Combine(Data, "room", "players", "6.json"), "{\"powerLvl\":5}");   // past the newcomers' rooms
                Host.Program.Start(new[] { "game", "-local-server", "-local-server-port", port.ToString(), "-local-master-port", (port + 1).ToString() }, web.Port);
                Assert.True(Until(() => Text(Path.Combine(Data, "room", "server.log")).Contains(":" + port + " ok=True")));
                ie.ccid = new string('0', 31) + "6";
                Host.Program.Run("battle leave");
                kx.EnsureServerInListFromAddress("127.0.0.1:" + port);
                Console("commuservers Preconnect 0");
                Assert.True(Until(() => MainNetworkController.Instance.RoomList.Count > 0));
                Assert.Equal(port, fa.GameLogicServer.Ports[0]);
                Assert.True(fa.GameLogicServer.IsConnected);
                Assert.False(Logged("staff: a member of the account"));
                Assert.False(CCNetcodeRuntime.Staff.Row(false));
                ie.Permission.Kick = true;
                Host.Program.Run("frames 1");
                Assert.True(CCNetcodeRuntime.Staff.Row(false));   // a moderator sees a row his level would disable
                ie.Permission.Kick = false;
                MainNetworkController.Instance.CreateRoom(new @is("Q\"uote\\x", 0, 0) { Map = ih.Instance.Maps["Arena_3lvl"] });
                string status = Path.Combine(Data, "room", "status.json");
                Assert.True(Until(() => Text(status).Contains("uote")));
                using (JsonDocument json = JsonDocument.Parse(Text(status)))
                    Assert.Contains(json.RootElement.GetProperty("rooms").EnumerateArray(), r => r.GetProperty("name").GetString().StartsWith("Q\"uote\\x"));
            }
            finally { js.Connection = null; kx.crj = null; fa.GameLogicServer = null; ie.Permission.Kick = false; cy.IsShow = false; web.Stop(); }
        }

        [Fact] // a named player's menu connects to the first server as QuickPlay does, so the fight tab has the rooms; the
        // language table loaded holds weapon 111's and the Halloween map's names
        public void NamedPlayersMenuConnectsAndTheTableHoldsTheRuntimesNames()
        {
            System.Collections.Hashtable table = (System.Collections.Hashtable)typeof(ie).Assembly.GetType("LanguageManager").GetField("bod").GetValue(null);
            Assert.Equal("Звездочет", table["w_111_name"]);
            Assert.Equal("Хэллоуин", table["map_Halloween_name"]);
            StableTests.RoomServer lobby = new StableTests.RoomServer();
            try
            {
                InMenu(() =>
                {
                    kt.ServerList.Insert(0, new ku { Host = "127.0.0.1", Ports = new[] { lobby.Manager.LocalPort } });   // the list's first row
                    ie.Name = "Tester";
                    Host.Program.Run("battle leave");
                    Assert.True(lobby.Pump(() => lobby.Sent(86).Count > 0));   // the room list asked on the connect
                    Assert.True(fa.GameLogicServer.IsConnected);
                });
            }
            finally { ie.Name = ""; lobby.Dispose(); js.Connection = null; kx.crj = null; fa.GameLogicServer = null; }
        }
    }
}
