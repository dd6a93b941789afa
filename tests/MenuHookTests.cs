using System;
using UnityEngine;
using Xunit;

namespace Tests
{
    // 013's menu and lobby hooks as the game stand-in calls them, from the menu the host opens.
    public class MenuHookTests : Run
    {
        [Fact] // 013-top J5: the clan list's buy-requests call fails (a hidden-string address) and the button comes back
        public void AFailedBuyRequestsCallEndsItsWait()
        {
            InMenu(() =>
            {
                Host.Program.Run("click " + MenuStrings.ClanText);
                Host.Program.Run("click " + "委");
                Assert.True(cf.BuyRequestInProgress);
                Assert.True(Until(() => !cf.BuyRequestInProgress));
                Host.Program.Run("frames 1");
                Assert.Contains(StandIn.Screen, d => d.Kind == "Button" && d.Text == "委");
            });
        }

        // The menu on the web server stand-in; after the test, the home tab.
        void InMenu(Action test)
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
            finally { ip.MainMenuSelect = ip.a.Home; web.Stop(); Environment.SetEnvironmentVariable("CC_WEB", oldWeb); }
        }
    }
}
