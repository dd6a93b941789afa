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

        [Fact] // 013-top J6: a player in no clan opens the create-clan form from the clan page, and goes back
        public void TheCreateClanFormOpensByClick()
        {
            InMenu(() =>
            {
                Host.Program.Run("click " + MenuStrings.ClanText);
                Host.Program.Run("click CreateClan");
                Assert.Contains(StandIn.Screen, d => d.Kind == "Button" && d.Text == "btn_CreateClan_btnCreateClan_Label");
                Host.Program.Run("click Back");
                Assert.Contains(StandIn.Screen, d => d.Kind == "Button" && d.Text == "CreateClan");
            });
        }

        [Fact] // 013-top J7/J9: the headquarters' sub-tabs open the abilities shop and the workshop
        public void TheHeadquartersSubTabsOpenByClick()
        {
            InMenu(() =>
            {
                Host.Program.Run("click " + MenuStrings.HeadquartersText);
                Host.Program.Run("click AlSoldier");
                Assert.Contains(StandIn.Screen, d => d.Text == "tab_upgraded_weapons");
                Host.Program.Run("click Weapon");
                Assert.DoesNotContain(StandIn.Screen, d => d.Text == "tab_upgraded_weapons");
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
            finally { ip.MainMenuSelect = ip.a.Home; ip.HeadquaterMenuSelect = ip.b.Weapon; ip.ClanMenuSelect = ip.e.MenuClanHall; web.Stop(); Environment.SetEnvironmentVariable("CC_WEB", oldWeb); }
        }
    }
}
