using System;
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
    }
}
