using System;
using System.Collections;
using UnityEngine;
using Xunit;

namespace Tests
{
    // 013's menu and lobby hooks as the game stand-in calls them, from the menu the host opens.
    public class MenuHookTests : Run
    {
        [Fact] // 013: the clan list's buy-requests call fails (a hidden-string address) and the button comes back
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

        [Fact] // 013: a player in no clan opens the create-clan form from the clan page, and goes back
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

        [Fact] // 013: the headquarters' sub-tabs open the abilities shop and the workshop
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

        [Fact] // 013: the quick battle button joins the room the server's settings (key 29) pick, the join tagged with the pick
        public void TheQuickBattleJoinsThePickedRoomWithItsTag()
        {
            InLobby(lobby =>
            {
                lobby.Send(197, new Hashtable { { (byte)29, new[] { 1, 1, 1, 25, 20, 20, 20, 15 } } });
                lobby.Send(86, new Hashtable { { "Arena", new[] { "Arena_3lvl", "", "", "1", "", "", "1", "8", "", "False" } },
                    { "Full", new[] { "Arena_3lvl", "", "", "1", "", "", "8", "8", "", "False" } } });
                Assert.True(lobby.Pump(() => MainNetworkController.Instance.RoomList.Count == 2));
                Host.Program.Run("click " + MenuStrings.QuickPlayText);
                Assert.True(lobby.Pump(() => lobby.Sent(124).Count > 0));
                Hashtable join = (Hashtable)lobby.Sent(124)[0][245];
                Assert.Equal("Arena", join["name"]);
                Assert.NotNull(join["quick"]);
            });
        }

        [Fact] // 013: the screenshot key in the menu saves a picture through the runtime
        public void TheScreenshotKeySavesAPicture()
        {
            InMenu(() =>
            {
                Host.Program.Run("press F12");
                Assert.True(Until(() => { lock (StandIn.Logged) return StandIn.Logged.Exists(l => l.Contains("screenshot: saved")); }));
            });
        }

        [Fact] // 013: the options' OK writes the game's options anew: the runtime's keys stay, the game's are written back, others go
        public void TheOptionsSaveKeepsTheRuntimesKeys()
        {
            InMenu(() =>
            {
                PlayerPrefs.SetInt("cc.kill_fx_off", 1);
                PlayerPrefs.SetInt("left.over", 1);
                jb.Sensivity = 2f;
                OptionPopup.Show = true;
                try { Host.Program.Run("click VIDEO"); Host.Program.Run("click OK"); }
                finally { OptionPopup.Show = false; }
                Assert.Equal(1, PlayerPrefs.GetInt("cc.kill_fx_off", 0));
                Assert.Equal(2f, jb.Sensivity);
                Assert.False(PlayerPrefs.HasKey("left.over"));
            });
        }

        [Fact] // 013: the fight tab's new-room panel sends a room of the runtime's sizes and the player's level, under a name the
        // cleanup never leaves empty
        public void TheNewRoomPanelSendsTheRoomOfTheChosenSize()
        {
            InLobby(lobby =>
            {
                foreach (string click in new[] { MenuStrings.FightText, "CreateRoom", "Map", "Zombi", "10", "Create" }) Host.Program.Run("click " + click);
                Assert.True(lobby.Pump(() => lobby.Sent(124).Count > 0));
                Hashtable room = (Hashtable)lobby.Sent(124)[0][245];
                Assert.Equal("Zombi", room["map"]);
                Assert.Equal(10, Convert.ToInt32(room["max_users"]));
                Assert.Equal(ie.Level, Convert.ToInt32(room["lvl_max"]));   // the room's level, so the room server keeps a newcomer's room his
                Assert.NotEqual("", room["name"]);
            });
        }

        [Fact] // 013: the lobby's out-of-date refusal shows the runtime's notice, and the next join is held, not sent
        public void AnOutdatedClientsJoinIsHeld()
        {
            InLobby(lobby =>
            {
                lobby.Send(86, new Hashtable { { "Arena", new[] { "Arena_3lvl", "", "", "1", "", "", "1", "8", "", "False" } } });
                lobby.Send(82, new Hashtable { { (byte)3, "client-outdated" }, { (byte)2, "Update the game" } });
                Assert.True(lobby.Pump(() => MainNetworkController.Instance.RoomList.Count == 1 && CCNetcodeRuntime.Outdated.Busy));
                Host.Program.Run("click " + MenuStrings.FightText);
                Host.Program.Run("click Arena 1/8");
                Until(() => { lobby.Manager.PollEvents(); return lobby.Sent(124).Count > 0; }, 1);
                Assert.Empty(lobby.Sent(124));
                Assert.Equal(MainNetworkController.NetworkState.Wait, MainNetworkController.Instance.State);
                Host.Program.Run("battle enter");   // a battle on the same server ends the notice
                Host.Program.Run("battle leave");
                Assert.False(CCNetcodeRuntime.Outdated.Busy);
            });
        }
    }
}
