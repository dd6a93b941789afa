using System.Collections;
using System.Linq;
using System.Reflection;
using CCNetcodeRuntime;
using UnityEngine;
using Xunit;

namespace Tests
{
    // 013's battle notices, moderation, animation and taunt hooks, reached through the game stand-in's own calls.
    public class BattleNoticeTests : Run
    {
        static CombatPlayer Battle()
        {
            ie.UserID = 501;
            typeof(Bootstrap).GetField("_started", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            Host.Program.Open(StandIn.DataFolder);
            Host.Program.Run("battle enter");
            return PlayerManager.Instance.LocalPlayer;
        }

        // A server event as the game's peer receives it, from the actor given.
        static void Server(int code, Hashtable data, int actor = 0)
        {
            new NEthereal(MainNetworkController.get_Instance(), false).DispatchClientEvent(code, new Hashtable { { 245, data }, { 777, actor } });
            StandIn.Frame();
        }

        // Another player in the room, as the room's state names him.
        static CombatPlayer Other(int actor, int account, string name)
        {
            Hashtable profile = new Hashtable { { (byte)242, name }, { (byte)241, account } };
            PlayerManager.Instance.InitEnemysServer(new Hashtable { { (byte)99, new Hashtable { { actor, new Hashtable { { (byte)96, profile }, { (byte)239, (short)-1 } } } } } });
            return PlayerManager.Instance.Players[actor];
        }

        static bool Drawn(string text) { return StandIn.Screen.Any(d => d.Text == text); }

        static bool Chat(string text) { return bk.Instance.Lines.Cast<ChatLine>().Any(l => l.gh == text); }

        [Fact] // 013 J31: a kick in a battle is a notice titled as the server's message; closing it leaves the battle
        public void AKickIsTheServersNoticeAndClosingItLeavesTheBattle()
        {
            Battle();
            NotificationWindow.Notices.Clear();
            Server(82, new Hashtable { { (byte)1, (short)-16 } });
            Host.Program.Run("frames 2");
            Assert.True(Drawn("Сообщение сервера"));
            Host.Program.Run("click OK");
            Host.Program.Run("frames 3");
            Assert.True(GameHUD.Instance == null);
        }

        [Fact] // 013 J21: the battle feed's domination marks the dominator's row and body for the one he dominates
        public void ADominationMarksTheDominatorsRowAndBody()
        {
            CombatPlayer me = Battle();
            CombatPlayer him = Other(2, 502, "Him");
            PlayerManager.GameScore.Rows[502] = new kq { UserID = 502 };
            Server(156, new Hashtable { { 1, 2 }, { 2, 502 }, { 3, me.AuthID } });
            Assert.True(PlayerManager.GameScore[502].cov);
            Assert.True((bool)typeof(CombatPlayer).GetField("sc", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(him));
            Assert.True(Chat("Him BattleFeed2 " + me.Name));
        }

        [Fact] // 013 J39: a player's team is said once in the chat; the same team again is not
        public void ATeamIsSaidOnce()
        {
            Battle();
            Other(2, 502, "Him");
            Server(66, new Hashtable { { (byte)239, (short)1 } }, 2);
            Server(66, new Hashtable { { (byte)239, (short)1 } }, 2);
            Assert.Single(bk.Instance.Lines.Cast<ChatLine>().Where(l => l.gh == "Him JoinedTeam1"));
        }
    }
}
