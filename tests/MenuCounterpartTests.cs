using System;
using System.Collections;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests
{
    // 013's menu hooks as the game stand-in's counterparts of the game's screens call them, from the menu the host opens.
    public class MenuCounterpartTests : Run
    {
        [Fact] // 013: the new room's frag button goes back to its default when the mode turns capture the flag, and a map change keeps it
        public void TheFragButtonFollowsTheRuntimesRules()
        {
            InLobby(lobby =>
            {
                foreach (string click in new[] { MenuStrings.FightText, "CreateRoom", "Mode", "DeathMatch", "100", "Mode", "CaptureTheFlag" }) Host.Program.Run("click " + click);
                Assert.Contains(StandIn.Screen, d => d.Kind == "Label" && d.Text.Contains(" CaptureTheFlag ") && d.Text.EndsWith(" 3"));
                foreach (string click in new[] { "5", "Map", "Zombi", "Create" }) Host.Program.Run("click " + click);
                Assert.True(lobby.Pump(() => lobby.Sent(124).Count > 0));
                Assert.Equal(5, Convert.ToInt32(((Hashtable)lobby.Sent(124)[0][245])["frag_limit"]));
            });
        }

        [Fact] // 013: an item picked from the new-room panel's drop-down is taken (the first popup claims the click) and the list closes
        public void ADropDownPickIsTaken()
        {
            InMenu(() =>
            {
                foreach (string click in new[] { MenuStrings.FightText, "CreateRoom", "Mode", "Zombie" }) Host.Program.Run("click " + click);
                Assert.Contains(StandIn.Screen, d => d.Kind == "Label" && d.Text.Contains(" Zombie "));
                Assert.DoesNotContain(StandIn.Screen, d => d.Text == "TeamDeathMatch");
            });
        }

        [Fact] // 013: a weapon of the loadout starts with the battle's clip and total (key 26) where the battle sent them,
        // the total less the clip in reserve
        public void TheLoadoutTakesTheBattlesWeaponNumbers()
        {
            typeof(CCNetcodeRuntime.Bootstrap).GetField("_started", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            Host.Program.Open(Data);
            Host.Program.Run("battle enter");
            try
            {
                Host.Program.Run("event 197 26=4242\u001F6\u001F40");
                Host.Program.Run("event 84 96={94={0={80=4242 98=(byte)2 99=AK47 92=30 91=90} 1={80=4243 98=(byte)2 99=AK47 92=30 91=90}}}");
                cn[] arms = PlayerManager.Instance.LocalPlayer.ShotController.ei;
                Assert.Equal(new[] { 6, 34, 30, 60 }, new[] { arms[0].LoadedAmmo, arms[0].AmmoReserve, arms[1].LoadedAmmo, arms[1].AmmoReserve });
            }
            finally { Host.Program.Run("event 197 1=false"); }
        }

        [Fact] // 013: the menu's master link looks the master's name up on the runtime's lookup thread
        public void TheMastersNameIsLookedUpOffTheMainThread()
        {
            int ran = CCNetcodeRuntime.MasterDns.Ran;
            ie.Name = "Player";   // the menu links to the master for a player with a name
            try
            {
                InMenu(() => Assert.True(Until(() => CCNetcodeRuntime.MasterDns.Ran > ran)));
            }
            finally { ie.Name = ""; }
        }

        [Fact] // 013: the Halloween theme dresses the first loading window and the menu's background in the runtime's pictures
        public void TheHalloweenThemeDressesTheLoadingWindowAndTheMenu()
        {
            Directory.CreateDirectory(Path.Combine(Data, "cc_hq"));
            File.WriteAllBytes(Path.Combine(Data, "cc_hq", "background.jpg"), new Texture2D(16, 16).EncodeToPNG());
            CCNetcodeRuntime.Config.Theme = "halloween";   // as ccnetcode.cfg says it
            Again("CCNetcodeRuntime.HqBackground, Assembly-CSharp", "_unavailable");   // an earlier Halloween without the picture
            try
            {
                InMenu(() =>
                {
                    SceneManager.LoadScene("FirstLoading");
                    Host.Program.Run("frames 3");
                    Assert.Contains(StandIn.Logged, l => l.Contains("loading look: halloween"));
                    Assert.True(Until(() => UnityEngine.Object.FindObjectOfType<GUITexture>()?.texture.name == "cc_hq_background"));
                });
            }
            finally { CCNetcodeRuntime.Config.Theme = ""; }
        }
    }
}
