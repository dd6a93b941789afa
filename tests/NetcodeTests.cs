using System.Collections;
using System.Linq;
using System.Reflection;
using CCNetcodeRuntime;
using UnityEngine;
using Xunit;

namespace Tests
{
    // 013's runtime, started by the host as the game starts it and driven through its hooks where the game calls them.
    public class NetcodeTests : Run
    {
        // A battle as the host enters it, in a fresh process: Bootstrap's first start runs again.
        static CombatPlayer Battle()
        {
            typeof(Bootstrap).GetField("_started", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            Host.Program.Open(StandIn.DataFolder);
            Host.Program.Run("battle enter");
            return PlayerManager.Instance.LocalPlayer;
        }

        static bool Said(string text) { lock (StandIn.Logged) return StandIn.Logged.Any(l => l.Contains(text)); }

        [Fact] // J1 start: Bootstrap.Init through the host logs its revision bound to the game, and the Driver runs every frame
        public void StartLogsTheRevisionAndTheDriverTicksEveryFrame()
        {
            CombatPlayer me = Battle();
            Assert.True(Said("[CCNetcode] revision 35 bound=True"));
            for (int i = 0; i < 2; i++)
            {
                me.Audio.priority = 128;
                StandIn.Frame();
                Assert.Equal(96, me.Audio.priority);
            }
        }

        [Fact] // ammo ledger: a count takes off the sent shots it does not cover yet; a dead player's reload is dropped
        public void AmmoCountTakesOffUncoveredShotsAndDropsADeadPlayersReload()
        {
            CombatPlayer me = Battle();
            me.playerID = 7;
            me.ShotController.ei[1] = new cn { LoadedAmmo = 30 };
            for (int shot = 1; shot <= 3; shot++) Shot.Append(new Hashtable { { (byte)251, shot }, { (byte)78, 2 }, { (byte)91, 3 } }, null);
            Hashtable count = new Hashtable { { (byte)249, 1 }, { (byte)78, 1 }, { (byte)81, 29 }, { (byte)80, 90 }, { (byte)251, 1 } };
            Assert.False(Ammo.OnCount(PlayerManager.Instance, 7, count));
            Assert.Equal(27, count[(byte)81]);

            CombatPlayer dead = new GameObject("Enemy").AddComponent<CombatPlayer>();
            dead.playerID = 9;
            dead.IsDead = true;
            PlayerManager.Instance.Players[9] = dead;
            Assert.True(Ammo.OnCount(PlayerManager.Instance, 9, new Hashtable { { (byte)78, 1 } }));
        }

        [Fact] // clock filter: a lone jump of the server's time sync is refused, a second sync agreeing with it is taken
        public void ServerClockJumpIsTakenOnlyWhenASecondSyncAgrees()
        {
            Battle();
            NEthereal peer = new NEthereal(MainNetworkController.get_Instance(), false);
            Sync(peer, 1000000);
            Sync(peer, 1060000);
            Assert.InRange(peer.get_ServerTimeInMilliSeconds(), 1000000, 1010000);
            Sync(peer, 1060000);
            Assert.InRange(peer.get_ServerTimeInMilliSeconds(), 1060000, 1070000);
        }

        static void Sync(NEthereal peer, long ms) { peer.DispatchClientEvent(555, new Hashtable { { 245, new Hashtable { { 1, ms } } } }); }

        [Fact] // server progress: event 197 key 16 sets the account's level, exp and rank range
        public void ServerProgressEventSetsLevelExpAndRank()
        {
            Battle();
            Perm.OnEvent(197, new Hashtable { { (byte)16, new[] { 12, 3400, 5, 9 } } });
            Assert.Equal(12, ie.Level);
            Assert.Equal(3400, ie.Exp);
            Assert.Equal(new[] { 5, 9 }, new[] { ie.get_Instance().bog, ie.get_Instance().boh });
        }
    }
}
