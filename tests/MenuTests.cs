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
            Server.WebServer web = Server.WebServer.Start(0);
            string oldWeb = Environment.GetEnvironmentVariable("CC_WEB");
            try
            {
                Environment.SetEnvironmentVariable("CC_WEB", "http://127.0.0.1:" + web.Port);
                Host.Program.Open(Data);
                Host.Program.Run("battle leave");
                Host.Program.Run("frames 3");
                foreach (string text in new[] { MenuStrings.QuickPlayText, MenuStrings.HomeText, MenuStrings.FightText, "Задания", "Арена" })
                    Assert.Contains(StandIn.Screen, d => d.Kind == "Button" && d.Text == text);
                lock (StandIn.Logged) Assert.DoesNotContain(StandIn.Logged, l => l.Contains("Exception:"));
            }
            finally { web.Stop(); Environment.SetEnvironmentVariable("CC_WEB", oldWeb); }
        }

        [Fact] // 009 J14: while the battle browser (the fight tab's room list) is open, the room list is asked for every 3 s
        public void TheFightTabAsksForTheRoomListEveryThreeSeconds()
        {
            Server.WebServer web = Server.WebServer.Start(0);
            string oldWeb = Environment.GetEnvironmentVariable("CC_WEB");
            StableTests.RoomServer lobby = new StableTests.RoomServer();
            try
            {
                Environment.SetEnvironmentVariable("CC_WEB", "http://127.0.0.1:" + web.Port);
                Again("CCPickupRuntime.Runtime, CCPickupRuntime", "endpointOverrideResolved");   // no test address here
                Host.Program.Open(Data);
                Host.Program.Run("battle leave");
                kx.Connect(new ku { Name = "Main", Host = "127.0.0.1", Ports = new[] { lobby.Manager.LocalPort } });
                Assert.True(lobby.Pump(() => lobby.Sent(86).Count > 0));
                Host.Program.Run("click " + MenuStrings.FightText);
                int answered = 0;
                Func<float, int> seconds = delegate(float time)  // frames of 0.1 s; each room list asked for is answered
                {
                    for (float t = 0f; t < time; t += 0.1f)
                    {
                        StandIn.Frame(0.1f);
                        Thread.Sleep(5);
                        lobby.Manager.PollEvents();
                        for (; answered < lobby.Sent(86).Count; answered++)
                            lobby.Send(86, new Hashtable { { "Arena", new[] { "Arena_3lvl", "", "", "1", "", "", "1", "8", "", "False" } } });
                    }
                    for (int i = 0; i < 20; i++) { StandIn.Frame(0f); Thread.Sleep(10); lobby.Manager.PollEvents(); }
                    return lobby.Sent(86).Count;
                };
                int opened = seconds(1f);
                Assert.Contains(StandIn.Screen, d => d.Kind == "Button" && d.Text == "Arena 1/8");
                Assert.Equal(opened + 3, seconds(9.5f));
            }
            finally { lobby.Dispose(); js.Connection = null; kx.crj = null; ip.MainMenuSelect = ip.a.Home; web.Stop(); Environment.SetEnvironmentVariable("CC_WEB", oldWeb); }
        }
    }
}
