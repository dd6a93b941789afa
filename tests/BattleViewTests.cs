using System;
using System.Collections;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
    // Other players, the camera and the battle HUD as the game stand-in runs them: the room's events come through the
    // game-server peer's own dispatch, keys and clicks through the host.
    public class BattleViewTests : Run
    {
        const int Me = 5, Bot = 7;

        // The server's event for an actor, as the peer hands it on.
        static void Event(int code, int actor, Hashtable data)
        {
            new jf(MainNetworkController.Instance, false).triggerClientEvent(code, new Hashtable { { 244, code }, { 245, data }, { 777, actor } });
        }

        // A battle joined: the room's state (84) for the local fighter, with one other player (a bot on team 2 holding a
        // sniper in slot 3 and a rifle in slot 1); he is at (1, 0, 1).
        CombatPlayer Joined(ii.a mode = ii.a.DeathMatch)
        {
            Again("CCVoice.Runtime, CCVoice.Runtime", "started");   // the voice part's root (its Tab cursor) comes with each battle
            Host.Program.Open(Data);
            Host.Program.Run("battle enter");
            Hashtable arms = new Hashtable { { 0, new Hashtable { { (byte)98, (byte)2 }, { (byte)99, "Rifle" } } }, { 2, new Hashtable { { (byte)98, (byte)10 }, { (byte)99, "Sniper" } } } };
            Hashtable bot = new Hashtable { { (byte)96, new Hashtable { { (byte)242, "Bot7" }, { (byte)241, 170 }, { (byte)94, arms } } }, { (byte)239, (short)2 } };
            Event(84, Me, new Hashtable { { (byte)99, new Hashtable { { Bot, bot } } } });
            PlayerManager.Instance.RoomSettings.GameMode = mode;
            CombatPlayer p = PlayerManager.Instance.Players[Bot];
            Event(100, Bot, new Hashtable { { (byte)237, new Hashtable { { (byte)1, 1f }, { (byte)2, 0f }, { (byte)3, 1f } } }, { (byte)239, (short)2 }, { (byte)100, 100 } });
            Host.Program.Run("frames 2");
            return p;
        }

        [Fact] // another player's moves (99) reach his body through his interpolation
        public void OtherPlayersMovesMoveHisBody()
        {
            CombatPlayer p = Joined();
            for (int i = 1; i <= 10; i++)
            {
                Event(99, Bot, new Hashtable { { (byte)1, 1f + i }, { (byte)2, 0f }, { (byte)3, 1f } });
                Host.Program.Run("frames 3");
            }
            Assert.True(Until(() => p.transform.position.x > 9f, 5));
        }

        [Fact] // another player's spawn (100) places him, on his team and alive
        public void OtherPlayersSpawnPlacesHim()
        {
            CombatPlayer p = Joined();
            p.IsDead = true;
            Event(100, Bot, new Hashtable { { (byte)237, new Hashtable { { (byte)1, 4f }, { (byte)2, 2f }, { (byte)3, -6f } } }, { (byte)239, (short)1 }, { (byte)100, 80 } });
            Assert.Equal(new Vector3(4f, 2f, -6f), p.transform.position);
            Assert.False(p.IsDead);
            Assert.Equal(1, p.Team);
            Assert.Equal(80, p.Health);
        }

        [Fact] // another player's weapon change (98) puts the slot's weapon in his hand
        public void OtherPlayersWeaponChangePutsItInHisHand()
        {
            CombatPlayer p = Joined();
            Event(98, Bot, new Hashtable { { (byte)78, 3 }, { (byte)89, (byte)10 } });
            cn w = p.get_WeaponController().CurrentWeapon;
            Assert.Equal(mm.Sniper, w.Type);
            Assert.Equal(2, w.Index);
            Assert.Equal("Sniper", w.SystemName);
        }

        [Fact] // a moving key held by another player whose body stands still is cleared by 013's stance check
        public void StillBodysMovingKeyIsCleared()
        {
            CombatPlayer p = Joined();
            Event(77, Bot, new Hashtable { { (byte)59, (byte)2 } });
            Assert.Equal(2, p.PlayerRemote.Key);
            Assert.True(Until(() => p.PlayerRemote.Key == 0, 5));
        }

        [Fact] // killed by another player, the local fighter looks through the killer's third-person camera, and 007's death
               // camera pulls it in front of a wall between them; alive again, through his own eyes
        public void DeadPlayerLooksThroughTheKillersCamera()
        {
            CombatPlayer p = Joined();
            CombatPlayer me = PlayerManager.Instance.LocalPlayer;
            Host.Program.Run("frames 2");
            Event(95, Bot, new Hashtable { { (byte)94, Me } });
            me.IsDead = true;
            Host.Program.Run("frames 2");
            Camera eye = PlayerManager.Instance.ActiveCamera;
            Assert.NotNull(eye.GetComponent<TPSCamera>());
            Assert.True(eye.enabled && eye.transform.IsChildOf(p.transform) && !me.Camera.enabled);
            me.IsDead = false;
            Host.Program.Run("frames 2");
            Assert.Same(me.Camera, PlayerManager.Instance.ActiveCamera);
            Assert.True(me.Camera.enabled && !eye.enabled);
        }

        [Fact] // Tab shows the board: the other player's row with the damage 013 reads from the server's board
        public void TabShowsTheBoardWithDamage()
        {
            Joined();
            Hashtable rows = new Hashtable { { Bot, new Hashtable { { (byte)239, (short)0 }, { (byte)69, 3 }, { (byte)68, 1 }, { (byte)67, 4 }, { (byte)247, 250 } } } };
            Event(90, Me, new Hashtable { { (byte)88, rows } });
            string screen = Host.Program.Run("press Tab");
            Assert.Contains(") Bot7", screen);
            Assert.Contains(") Damage", screen);
            Assert.Contains(") 250", screen);
            Assert.DoesNotContain(") Bot7", Host.Program.Run("release Tab"));
        }

        [Fact] // with Tab held and the voice part's cursor up (Mouse1), a click on a nick opens 013's row menu with the
               // voice part's controls for that player
        public void NickClickOpensTheRowMenuWithVoiceControls()
        {
            Joined();
            // 013 keeps the frame the cursor was last locked on; the engine's reset between tests counts the frames from 0 again
            typeof(CCNetcodeRuntime.Tab).GetField("_lockedFrame", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, -10);
            Event(90, Me, new Hashtable { { (byte)88, new Hashtable { { Bot, new Hashtable { { (byte)239, (short)0 } } } } } });
            Host.Program.Run("press Tab");
            Host.Program.Run("press Mouse1");
            Host.Program.Run("frames 3");
            Host.Program.Run("click Bot7");
            string screen = Host.Program.Run("frames 1");
            Assert.Contains(") Mute voice", screen);
            Assert.Contains(") 170", screen);
        }

        [Fact] // in a team mode a player without a team gets the team window; its button picks the team and the window goes
        public void TeamWindowPicksTheTeam()
        {
            Joined(ii.a.TeamDeathMatch);
            Assert.Contains(") Team1", Host.Program.Run("frames 2"));
            Host.Program.Run("click Team1");
            Assert.Equal(1, PlayerManager.Instance.LocalPlayer.Team);
            Assert.DoesNotContain(") Team1", Host.Program.Run("frames 2"));
        }

        [Fact] // a kick vote (70) opens its window, its time left counted by 013's vote timer from the time already gone
        public void KickVoteWindowShowsTimeLeft()
        {
            Joined();
            Event(70, -1, new Hashtable { { (byte)1, 170 }, { (byte)9, (byte)2 }, { (byte)10, "Alice" }, { (byte)11, "Bot7" }, { (byte)12, 10000 }, { (byte)6, 1 } });
            string screen = Host.Program.Run("frames 1");
            Assert.Matches("Voting time left: (19\\.[5-9]|20\\.0) s\\.", screen);
            Assert.Contains(") Yes", screen);
            Event(70, -1, new Hashtable { { (byte)1, 170 }, { (byte)6, 1 }, { (byte)7, 2 }, { (byte)2, false } });
            Assert.DoesNotContain("Voting time left", Host.Program.Run("frames 1"));
        }

        [Fact] // Shift+BackQuote opens 013's console in battle too, and its DeathFreeCam frees a dead player's camera; the
               // chat stays shut meanwhile
        public void ConsoleFreesTheDeadPlayersCamera()
        {
            Joined();
            Host.Program.Run("press LeftShift");
            Host.Program.Run("press BackQuote");
            try
            {
                Assert.Contains("ConsoleWindowTitle", Host.Program.Run("release BackQuote"));
                Host.Program.Run("release LeftShift");
                PlayerManager.Instance.LocalPlayer.IsDead = true;
                Host.Program.Run("frames 2");
                Camera eye = PlayerManager.Instance.ActiveCamera;
                Host.Program.Run("type DeathFreeCam");
                Host.Program.Run("press Return");
                Assert.False(eye.enabled);
                Assert.False(bk.IsWrite);
            }
            finally { cy.IsShow = false; }   // the console outlives the scene
        }
    }
}
