using System;
using System.Collections;
using System.Collections.Generic;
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


        // The room's state for the local fighter (84): his loadout (a rifle in slot 1, a pistol in slot 2) and taunt slots.
        static CombatPlayer Armed()
        {
            CombatPlayer me = Battle();
            Hashtable arms = new Hashtable { { 1, Block(4, "M4") }, { 2, Block(2, "Deagle") } };
            Server(84, new Hashtable { { (byte)96, new Hashtable { { (byte)94, arms }, { (byte)106, new Dictionary<int, int> { { 0, 5 } } } } } }, 1);
            return me;
        }

        static Hashtable Block(byte type, string name) { return new Hashtable { { (byte)98, type }, { (byte)99, name }, { (byte)92, 30 }, { (byte)91, 90 }, { (byte)93, 20000000 } }; }

        static Animation Hands(CombatPlayer me) { return me.ShotController.GetComponentInChildren<WeaponLook>(true).transform.parent.GetComponent<Animation>(); }

        static bool Said(string text) { lock (StandIn.Logged) return StandIn.Logged.Any(l => l.Contains(text)); }

        static bool Drawn(string text) { return StandIn.Screen.Any(d => d.Text == text); }

        static bool Chat(string text) { return bk.Instance.Lines.Cast<ChatLine>().Any(l => l.gh == text); }

        [Fact] // 013: a kick in a battle is a notice titled as the server's message; closing it leaves the battle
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

        [Fact] // 013: the battle feed's domination marks the dominator's row (drawn on the board) and body for the one he dominates
        public void ADominationMarksTheDominatorsRowAndBody()
        {
            CombatPlayer me = Battle();
            CombatPlayer him = Other(2, 502, "Him");
            Server(90, new Hashtable { { (byte)88, new Hashtable { { 2, new Hashtable() } } } });
            Server(156, new Hashtable { { 1, 2 }, { 2, 502 }, { 3, me.AuthID } });
            Assert.True(PlayerManager.GameScore[502].cov);
            Assert.True((bool)typeof(CombatPlayer).GetField("sc", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(him));
            Assert.True(Chat("Him BattleFeed2 " + me.Name));
            Host.Program.Run("press Tab");
            Assert.True(Drawn("Nemesis"));
        }

        [Fact] // the local player's own board row reads dead at his death (95) and no longer after his spawn (100)
        public void TheOwnBoardRowIsAliveAgainAfterTheSpawn()
        {
            CombatPlayer me = Battle();
            Server(90, new Hashtable { { (byte)88, new Hashtable { { me.playerID, new Hashtable() } } } });
            Server(95, new Hashtable { { (byte)94, me.playerID } }, 2);
            Assert.True(PlayerManager.GameScore[me.AuthID].IsDead);
            Server(100, new Hashtable { { (byte)237, new Hashtable { { (byte)1, 0f }, { (byte)2, 0f }, { (byte)3, 0f } } }, { (byte)239, (short)1 }, { (byte)100, 100 } }, me.playerID);
            Host.Program.Run("press Tab");
            Assert.False(Drawn("Dead"));
        }

        [Fact] // leaving (106): the player who left goes from the board, the room's players and the scene
        public void APlayerWhoLeavesGoesFromTheBoardAndTheScene()
        {
            Battle();
            CombatPlayer him = Other(2, 502, "Him");
            Server(90, new Hashtable { { (byte)88, new Hashtable { { 2, new Hashtable() } } } });
            Server(106, new Hashtable(), 2);
            Assert.False(PlayerManager.GameScore.ContainsUser(502));
            Assert.False(PlayerManager.Instance.Players.ContainsKey(2));
            Assert.True(him == null);
        }

        [Fact] // 013: a player's team is said once in the chat; the same team again is not
        public void ATeamIsSaidOnce()
        {
            Battle();
            Other(2, 502, "Him");
            Server(66, new Hashtable { { (byte)239, (short)1 } }, 2);
            Server(66, new Hashtable { { (byte)239, (short)1 } }, 2);
            Assert.Single(bk.Instance.Lines.Cast<ChatLine>().Where(l => l.gh == "Him JoinedTeam1"));
        }

        [Fact] // 013: the hands made with the loadout get 013's rig guard; a weapon taken in hand plays its draw there
        public void TheLoadoutsHandsAreGuardedAndTheWheelPlaysTheDraw()
        {
            CombatPlayer me = Armed();
            Assert.StartsWith("rig: container=Hands", Rig.Report());
            me.ShotController.SetWeapon(1);
            Host.Program.Run("frames 2");
            Assert.Equal("WeaponChangeAnimation", Anim.DrawClipOf(Hands(me)));
            Assert.True(Hands(me).IsPlaying("WeaponChangeAnimation"));
        }

        [Fact] // 013: the reload key holds the reload clip on the hands while the weapon reloads, and lets it go after
        public void TheReloadIsHeldOnTheHandsWhileTheWeaponReloads()
        {
            CombatPlayer me = Armed();
            me.ShotController.SetWeapon(1);
            me.ShotController.CurrentWeapon.LoadedAmmo = 10;
            Host.Program.Run("press R");
            Host.Program.Run("frames 30");
            Assert.True(ReloadDraw.Holding(Hands(me)));
            Host.Program.Run("frames 120");
            Assert.False(ReloadDraw.Holding(Hands(me)));
        }

        [Fact] // 013: the taunt key launches its slot's taunt (the join's slots, which the server's key 15 replaces); the hands come back as a taunt's return
        public void TheTauntKeyLaunchesItsSlotsTaunt()
        {
            CombatPlayer me = Armed();
            Host.Program.Run("press F1");
            Host.Program.Run("release F1");
            Assert.True(Said("taunt 5"));
            Server(197, new Hashtable { { (byte)15, new[] { 0, 6 } } });
            Host.Program.Run("frames 150");
            Assert.True(Said("rig: re-activated cause=taunt"));
            Host.Program.Run("press F1");
            Assert.True(Said("taunt 6"));
        }

        [Fact] // 013: the fire key shoots, but not while the chat holds the cursor
        public void TheFireKeyIsHeldWhileTheChatIsWritten()
        {
            CombatPlayer me = Armed();
            me.ShotController.SetWeapon(1);
            Host.Program.Run("press Return");
            Host.Program.Run("press Mouse0");
            Host.Program.Run("release Mouse0");
            Assert.Equal(30, me.ShotController.CurrentWeapon.LoadedAmmo);
        }

        [Fact] // 013: a moderator's kick window lists the others but not himself, and an instant kick carries the typed reason
        public void AModeratorsInstantKickCarriesTheTypedReason()
        {
            CombatPlayer me = Armed();
            Other(2, 502, "Him");
            Server(90, new Hashtable { { (byte)88, new Hashtable { { 1, new Hashtable { { (byte)239, (short)0 } } }, { 2, new Hashtable { { (byte)239, (short)0 } } } } } });
            Server(197, new Hashtable { { (byte)1, true }, { (byte)3, me.AuthID } });
            using (StableTests.RoomServer server = new StableTests.RoomServer())
            {
                kx.Connect(new ku { Host = "127.0.0.1", Ports = new[] { server.Manager.LocalPort } });
                Assert.True(server.Pump(() => server.Client != null));
                Host.Program.Run("press Escape");
                Host.Program.Run("click Kick");
                Host.Program.Run("frames 1");
                Assert.Equal("Him", Assert.Single(StandIn.Screen, d => d.Kind == "Toggle").Text);
                Host.Program.Run("click Him");
                Host.Program.Run("type cheats");
                Host.Program.Run("click KickPlayer");
                Assert.True(server.Pump(() => server.Sent(70).Count > 0));
                Hashtable kick = (Hashtable)server.Sent(70)[0][245];
                Assert.Equal(502, Convert.ToInt32(kick[(byte)1]));
                Assert.Equal("cheats", kick[(byte)13]);
            }
        }

        [Fact] // 013: a room with a password asks for it, unless the server lets the moderator pass
        public void APasswordRoomAsksForItsPasswordUnlessTheModeratorPasses()
        {
            using (StableTests.RoomServer server = new StableTests.RoomServer())
            {
                Host.Program.Open(Data);
                Host.Program.Run("battle leave");
                kx.Connect(new ku { Host = "127.0.0.1", Ports = new[] { server.Manager.LocalPort } });
                Assert.True(server.Pump(() => server.Client != null));
                MainNetworkController.Instance.RoomList["Locked"] = new jz { Name = "Locked", IsPassword = true, UserMax = 10 };
                Host.Program.Run("click FightText");
                Host.Program.Run("click Locked 0/10");
                Assert.True(Drawn("Password: Locked"));
                Host.Program.Run("click Back");
                Server(197, new Hashtable { { (byte)1, true }, { (byte)11, true } });
                Host.Program.Run("click Locked 0/10");
                Assert.True(server.Pump(() => server.Sent(124).Count > 0));
                Assert.False(Drawn("Password: Locked"));
            }
        }
    }
}
