using System;
using System.Collections;
using System.Threading;
using UnityEngine;
using Xunit;

namespace Tests
{
    // 013's main menu, with the tabs 001 and 007's arena add to it, as the host opens the menu scene.
    public class MenuTests : Run
    {
        [Fact]
        public void TheMenuDrawsItsMainButtonsWithoutAnException()
        {
            InMenu(() =>
            {
                foreach (string text in new[] { MenuStrings.QuickPlayText, MenuStrings.HomeText, MenuStrings.FightText, "Задания", "Арена" })
                    Assert.Contains(StandIn.Screen, d => d.Kind == "Button" && d.Text == text);
                lock (StandIn.Logged) Assert.DoesNotContain(StandIn.Logged, l => l.Contains("Exception:"));
            });
        }

        [Fact] // 009: while the battle browser (the fight tab's room list) is open, the room list is asked for every 3 s
        public void TheFightTabAsksForTheRoomListEveryThreeSeconds()
        {
            InLobby(lobby =>
            {
                Host.Program.Run("click " + MenuStrings.FightText);
                int opened = Browse(lobby, 1f, "Arena");
                Assert.Contains(StandIn.Screen, d => d.Kind == "Button" && d.Text == "Arena 1/8");
                Assert.Equal(opened + 3, Browse(lobby, 9.5f, "Arena"));
            });
        }

        // The menu on the web server stand-in, connected to a lobby (the fake room server); after the test, no lobby, the home tab.
        void InLobby(Action<StableTests.RoomServer> test)
        {
            Server.WebServer web = Server.WebServer.Start(0);
            string oldWeb = Environment.GetEnvironmentVariable("CC_WEB"), oldCcid = ie.ccid;
            StableTests.RoomServer lobby = new StableTests.RoomServer();
            try
            {
                Environment.SetEnvironmentVariable("CC_WEB", "http://127.0.0.1:" + web.Port);
                Again("CCPickupRuntime.Runtime, CCPickupRuntime", "endpointOverrideResolved");   // no test address here
                Host.Program.Open(Data);
                Host.Program.Run("battle leave");
                ie.ccid = "ccid-1";
                kx.Connect(new ku { Name = "Main", Host = "127.0.0.1", Ports = new[] { lobby.Manager.LocalPort } });
                Assert.True(lobby.Pump(() => lobby.Sent(86).Count > 0));
                test(lobby);
            }
            finally
            {
                lobby.Dispose(); js.Connection = null; kt.ServerList.Remove(kx.crj); kx.crj = null; ie.ccid = oldCcid; ip.MainMenuSelect = ip.a.Home;
                web.Stop(); Environment.SetEnvironmentVariable("CC_WEB", oldWeb);
            }
        }

        int answered;

        // Frames of 0.1 s for the given time, each room list asked for answered with the one room; the room lists asked for so far.
        int Browse(StableTests.RoomServer lobby, float time, string room)
        {
            for (float t = 0f; t < time; t += 0.1f)
            {
                StandIn.Frame(0.1f);
                Thread.Sleep(5);
                lobby.Manager.PollEvents();
                for (; answered < lobby.Sent(86).Count; answered++)
                    lobby.Send(86, new Hashtable { { room, new[] { "Arena_3lvl", "", "", "1", "", "", "1", "8", "", "False" } } });
            }
            for (int i = 0; i < 20; i++) { StandIn.Frame(0f); Thread.Sleep(10); lobby.Manager.PollEvents(); }
            return lobby.Sent(86).Count;
        }

        [Fact] // 009: a battle joined from the browser pauses it (no room list asked for, not even on the battle's own reconnect) until it is
        // shown again, or the lobby is lost (104): quick play after a battle then connects anew and joins from the list it gets
        public void ABattleJoinedFromTheBrowserPausesItUntilItIsShownAgain()
        {
            InLobby(lobby =>
            {
                Host.Program.Run("click " + MenuStrings.FightText);
                Browse(lobby, 1f, "Arena");
                Host.Program.Run("click Arena 1/8");
                Assert.True(lobby.Pump(() => lobby.Sent(124).Count > 0));
                lobby.Send(125, new Hashtable { { "name", "Arena" } });
                Assert.True(Until(() => PlayerManager.Instance != null));
                int asked = lobby.Sent(86).Count;
                Assert.Equal(asked, Browse(lobby, 10f, "Arena"));
                var first = lobby.Client;
                kx.Connect(kx.crj);   // the battle's own reconnect (013's resume connects the same way)
                Assert.True(lobby.Pump(() => lobby.Client != null && lobby.Client != first));
                Assert.Equal(asked, Browse(lobby, 1f, "Arena"));
                Host.Program.Run("battle leave");
                Assert.True(Browse(lobby, 1f, "Dome") > asked);
                Assert.Contains(StandIn.Screen, d => d.Kind == "Button" && d.Text == "Dome 1/8");
                Host.Program.Run("click Dome 1/8");   // again, then home; the lobby is lost and quick play connects anew
                Assert.True(lobby.Pump(() => lobby.Sent(124).Count > 1));
                lobby.Send(125, new Hashtable { { "name", "Dome" } });
                Assert.True(Until(() => PlayerManager.Instance != null));
                Host.Program.Run("battle leave");
                Host.Program.Run("click " + MenuStrings.HomeText);
                lobby.Client.Disconnect();
                Assert.True(Until(() => !js.Connection.Connected));
                kt.ServerList.Insert(0, kx.crj);
                Host.Program.Run("click " + MenuStrings.QuickPlayText);
                Browse(lobby, 1f, "Dome");
                Assert.Equal(3, lobby.Sent(124).Count);
            });
        }

        [Fact] // 009 and 013's presence: a battle joined as a guest is not the player's status; one joined from the browser is, until left
        public void OnlyANonGuestBattleIsPublishedUntilItIsLeft()
        {
            InLobby(lobby =>
            {
                Host.Program.Run("click " + MenuStrings.FightText);
                Browse(lobby, 1f, "Arena");
                MainNetworkController.Instance.JoinRoom("Arena", "", true);   // the game's guest join
                Assert.True(lobby.Pump(() => lobby.Sent(124).Count > 0));
                lobby.Send(125, new Hashtable { { "name", "Arena" } });
                Assert.True(Until(() => PlayerManager.Instance != null));
                Assert.Contains("armed=no", CCNetcodeRuntime.Presence.Report());
                Host.Program.Run("battle leave");
                Browse(lobby, 1f, "Arena");
                Host.Program.Run("click Arena 1/8");
                Assert.True(lobby.Pump(() => lobby.Sent(124).Count > 1));
                lobby.Send(125, new Hashtable { { "name", "Arena" } });
                Assert.True(Until(() => PlayerManager.Instance != null));
                Assert.Contains("armed=yes room=\"Arena\" host=Arena_3lvl", CCNetcodeRuntime.Presence.Report());
                Host.Program.Run("battle leave");
                Assert.Contains("armed=no", CCNetcodeRuntime.Presence.Report());
            });
        }

        [Fact] // 013's lobby order: with the player's score and bucket from the lobby (197, key 21) the room list shows the joinable rooms
        // first, then those nearest the player's score (row field 10) in buckets, then the fuller
        public void TheRoomListIsOrderedByFit()
        {
            InLobby(lobby =>
            {
                lobby.Send(197, new Hashtable { { (byte)21, new[] { 50, 10 } } });
                Host.Program.Run("click " + MenuStrings.FightText);
                Hashtable rooms = new Hashtable();
                foreach (string[] r in new[] { new[] { "Far", "2", "90" }, new[] { "Full", "8", "50" }, new[] { "Near", "1", "52" }, new[] { "Busy", "3", "55" } })
                    rooms[r[0]] = new[] { "Arena_3lvl", "", "", "1", "", "", r[1], "8", "", "False", r[2] };
                lobby.Send(86, rooms);
                Assert.True(lobby.Pump(() => MainNetworkController.Instance.RoomList.Count == 4));
                Assert.Equal(new[] { "Busy", "Near", "Far", "Full" }, new System.Collections.Generic.List<string>(MainNetworkController.Instance.RoomList.Keys));
            });
        }

        [Fact] // 009: quick play's room join (124) and the battle's state request (84) carry the selected realm (501), 84 also the player's credential (500)
        public void QuickPlayAndTheBattleTellTheLobbyTheRealm()
        {
            InLobby(lobby =>
            {
                Browse(lobby, 0.5f, "Arena");
                Host.Program.Run("click " + MenuStrings.QuickPlayText);
                Assert.True(lobby.Pump(() => lobby.Sent(124).Count > 0));
                Assert.Equal(2, ((Hashtable)lobby.Sent(124)[0][245])[501]);
                Host.Program.Run("battle enter");
                Assert.True(lobby.Pump(() => lobby.Sent(84).Count > 0));
                Hashtable state = (Hashtable)lobby.Sent(84)[0][245];
                Assert.Equal(2, state[501]);
                Assert.Equal("ccid-1", state[500]);
            });
        }
    }
}
