using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
    // The small parts as the game calls them: through the game stand-in's own menu, battle and weapon code.
    public class JoinTests : Run
    {
        // The web server stand-in in process; the game's hosts are sent to it.
        static Server.WebServer Web()
        {
            Server.WebServer web = Server.WebServer.Start(0);
            Environment.SetEnvironmentVariable("CC_WEB", "http://127.0.0.1:" + web.Port);
            return web;
        }

        static bool Drawn(string text) { return StandIn.Screen.Any(d => d.Text == text); }

        [Fact] // 001: the main menu shows the quests tab; opening it fetches the day's three tasks and draws their cards
        public void MainMenuQuestsTabShowsTheDaysTasks()
        {
            Server.WebServer web = Web();
            try
            {
                Host.Program.Open(Data);
                ie.ccid = new string('0', 31) + "7";
                Host.Program.Run("battle leave");
                Host.Program.Run("frames 2");
                Assert.True(Drawn("Задания"));
                Host.Program.Run("click Задания");
                Assert.True(Until(() => StandIn.Screen.Count(d => d.Text != null && d.Text.StartsWith("Заменить")) == 3));
                Assert.True(Drawn("Ежедневные"));
            }
            finally { web.Stop(); }
        }
    }
}
