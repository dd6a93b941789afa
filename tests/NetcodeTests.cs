using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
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

        // Host commands in turn; what the last one drew and logged.
        static string Do(params string[] lines)
        {
            string shown = "";
            foreach (string line in lines) shown = Host.Program.Run(line);
            return shown;
        }

        static string Field() { return StandIn.Screen.Last(d => d.Kind == "TextField").Text; }

        static bool Said(string text) { lock (StandIn.Logged) return StandIn.Logged.Any(l => l.Contains(text)); }

        // The game server's peer (013's own client); Server hands it an event as its receive does, with the actor in key 777.
        NEthereal peer;

        void Server(int code, Hashtable data, int actor = 1)
        {
            if (peer == null) peer = new NEthereal(MainNetworkController.get_Instance(), false);
            peer.DispatchClientEvent(code, new Hashtable { { 245, data }, { 777, actor } });
        }

        // A remote player's body, registered with the battle's players.
        static CombatPlayer Body(int id, short team, float z)
        {
            CombatPlayer p = new GameObject("Player" + id).AddComponent<CombatPlayer>();
            p.playerID = id;
            p.Team = team;
            p.transform.position = new Vector3(0f, 1.6f, z);
            p.gameObject.AddComponent<BoxCollider>();
            PlayerManager.Instance.Players[id] = p;
            return p;
        }

        // The sound pack's clips in the game's folder (0.1 s of silence each, 8 kHz mono 16-bit); the pack loads once a
        // process: the next battle's folder is read anew, alone.
        void Pack(params string[] names)
        {
            Directory.CreateDirectory(Path.Combine(Data, "cc_sounds"));
            byte[] wav = new byte[44 + 1600];
            Encoding.ASCII.GetBytes("RIFF").CopyTo(wav, 0); BitConverter.GetBytes(wav.Length - 8).CopyTo(wav, 4);
            Encoding.ASCII.GetBytes("WAVEfmt ").CopyTo(wav, 8); BitConverter.GetBytes(16).CopyTo(wav, 16);
            new byte[] { 1, 0, 1, 0, 0x40, 0x1f, 0, 0, 0x80, 0x3e, 0, 0, 2, 0, 16, 0 }.CopyTo(wav, 20);
            Encoding.ASCII.GetBytes("data").CopyTo(wav, 36); BitConverter.GetBytes(1600).CopyTo(wav, 40);
            foreach (string name in names) File.WriteAllBytes(Path.Combine(Data, "cc_sounds", name + ".wav"), wav);
            typeof(SoundPack).GetField("_waiting", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, -1);
            ((IDictionary)typeof(SoundPack).GetField("_clips", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
        }

        [Fact] // start: Bootstrap.Init through the host logs its revision bound to the game, and the Driver runs every frame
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
            Server(96, count, 7);
            Assert.Equal(27, count[(byte)81]);

            Body(9, 2, 0f).IsDead = true;
            Server(96, new Hashtable { { (byte)78, 1 } }, 9);
            Assert.True(Said("reload of actor 9 arrived after his death"));
        }

        [Fact] // kill: the server's kill event puts the remote victim's body where the server saw him die
        public void KillEventPlacesTheVictimsBodyWhereTheServerSawIt()
        {
            Battle();
            CombatPlayer victim = Body(9, 2, 0f);
            Server(95, new Hashtable { { (byte)94, 9 }, { (byte)56, new Hashtable { { (byte)1, 2f }, { (byte)2, 0f }, { (byte)3, 3f } } }, { (byte)57, 90f } }, 4);
            Assert.Equal(new Vector3(2f, 0f, 3f), victim.transform.position);
            Assert.Equal(90f, victim.transform.localEulerAngles.y, 3);
        }

        [Fact] // announcer: the fourth kill in a row says the pack's UltraKill through the game's sound player, after the game's own voices;
        // the next spawn ends the series
        public void FourthKillInARowSaysUltraKillAfterTheGamesVoices()
        {
            Pack("UltraKill");
            CombatPlayer me = Battle();
            me.playerID = 7;
            Assert.True(Until(() => Said("sound pack: 1 of 22 clips")));
            for (int kill = 1; kill <= 4; kill++) Server(95, new Hashtable { { (byte)94, 10 + kill } }, 7);
            Assert.Equal(4, PlayerManager.Instance.killSeries);
            StandIn.Frames(60);
            Assert.Null(me.transform.Find("CCVoiceSound"));
            Assert.True(Until(() => me.transform.Find("CCVoiceSound") != null));
            AudioSource voice = me.transform.Find("CCVoiceSound").GetComponent<AudioSource>();
            Assert.Equal("UltraKill", voice.clip.name);
            Assert.True(voice.isPlaying);
            Server(100, new Hashtable { { (byte)237, new Hashtable { { (byte)1, 0f }, { (byte)2, 0f }, { (byte)3, 0f } } }, { (byte)239, (short)0 }, { (byte)100, 100 } }, 7);
            Assert.Equal(0, PlayerManager.Instance.killSeries);   // a spawn ends the series
        }

        [Fact] // clock filter: a lone jump of the server's time sync is refused, a second sync agreeing with it is taken
        public void ServerClockJumpIsTakenOnlyWhenASecondSyncAgrees()
        {
            Battle();
            Server(555, new Hashtable { { 1, 1000000L } });
            Server(555, new Hashtable { { 1, 1060000L } });
            Assert.InRange(peer.get_ServerTimeInMilliSeconds(), 1000000, 1010000);
            Server(555, new Hashtable { { 1, 1060000L } });
            Assert.InRange(peer.get_ServerTimeInMilliSeconds(), 1060000, 1070000);
        }

        [Fact] // server progress: event 197 key 16 sets the account's level, exp and rank range
        public void ServerProgressEventSetsLevelExpAndRank()
        {
            Battle();
            Server(197, new Hashtable { { (byte)16, new[] { 12, 3400, 5, 9 } } });
            Assert.Equal(12, ie.Level);
            Assert.Equal(3400, ie.Exp);
            Assert.Equal(new[] { 5, 9 }, new[] { ie.get_Instance().bog, ie.get_Instance().boh });
        }

        [Fact] // team window: with the ESC menu up, the game's menu is drawn in its place
        public void TeamWindowGivesWayToTheEscMenu()
        {
            Battle();
            GameHUD.IsShowMenu = true;
            new GameObject("Team window").AddComponent<Gui>();
            Gui.Draw = delegate { TeamPick.Draw(GameHUD.Instance); };
            Host.Program.Run("click ExitToMenu");
            GameHUD.IsShowMenu = false;
            Assert.NotNull(GameObject.Find("MainMenu"));
        }

        [Fact] // ban plate: a call to a check puts up the plate with its reason; the call's end takes it down
        public void CheckCallShowsThePlateUntilItsEnd()
        {
            Battle();
            Server(82, new Hashtable { { (byte)1, -16 }, { (byte)3, "check-call" }, { (byte)5, "скриншоты" } });
            string screen = Do("frames 1");
            Assert.Contains("ВЫЗОВ НА ПРОВЕРКУ", screen);
            Assert.Contains("скриншоты", screen);
            Server(82, new Hashtable { { (byte)1, -16 }, { (byte)3, "check-call-end" } });
            Assert.DoesNotContain("ВЫЗОВ НА ПРОВЕРКУ", Do("frames 1"));
        }

        static string B64(byte[] b) { return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }

        [Fact] // relay list: a list signed with a pinned key opens with its relays; one altered after signing is refused
        public void SignedRelayListOpensAndAnAlteredOneIsRefused()
        {
            RSA rsa = RSA.Create(2048);
            RSAParameters k = rsa.ExportParameters(false);
            Dictionary<string, string> keys = RelayListCheck.KeysFor("main", B64(k.Modulus) + "." + B64(k.Exponent), null, null, null);
            string payload = B64(Encoding.UTF8.GetBytes("{\"schema\":\"cc-relays-v1\",\"aud\":\"main\",\"mode\":\"on\",\"iat\":1000,\"exp\":9000,"
                + "\"relays\":[{\"id\":\"r1\",\"ip\":\"127.0.0.1\",\"port\":52550}]}"));
            string sig = B64(rsa.SignData(Encoding.ASCII.GetBytes(payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)), why;
            RelayListData list = RelayListCheck.Open("{\"kid\":\"k1\",\"payload\":\"" + payload + "\",\"sig\":\"" + sig + "\"}", "main", keys, 2000, true, 0, out why);
            Assert.Equal("127.0.0.1:52550", list.Relays.Single().Ip + ":" + list.Relays[0].Port);
            Assert.Null(RelayListCheck.Open("{\"kid\":\"k1\",\"payload\":\"" + "f" + payload.Substring(1) + "\",\"sig\":\"" + sig + "\"}", "main", keys, 2000, true, 0, out why));
            Assert.Equal("bad signature", why);
        }

        [Fact] // domination: the account that dominates this player is marked nemesis on the board
        public void DominationMarksTheNemesisRow()
        {
            Battle();
            Server(197, new Hashtable { { (byte)3, 500 } });
            kq row = PlayerManager.GameScore.Rows[600] = new kq { UserID = 600 };
            Assert.True(Domination.Message(2, new Hashtable { { 2, 600 }, { 3, 500 } }));
            Assert.True(row.cov);
        }

        [Fact] // battle chat: a sent line comes back with the up arrow in the reopened input line
        public void SentChatLineComesBackWithTheUpArrow()
        {
            Battle();
            Do("press Return", "release Return", "type hello all", "press Return", "release Return");
            Do("press Return", "release Return");
            Assert.Equal("", Field());
            Do("press UpArrow");
            Assert.Equal("hello all", Field());
            Do("press Return", "release Return"); // sent again: the chat closes and the voice key comes back
        }

        [Fact] // outdated client: the server's notice puts up the update plaque in battle, and "В штаб" leaves the battle
        public void OutdatedClientNoticeShowsThePlaqueAndLeavesToTheMenu()
        {
            Battle();
            Server(82, new Hashtable { { (byte)1, -16 }, { (byte)3, "client-outdated" }, { (byte)2, "Версия 36 вышла" } });
            string screen = Do("frames 1");
            Assert.Contains("Нужно обновить клиент", screen);
            Assert.Contains("Версия 36 вышла", screen);
            Do("click В штаб", "frames 1");
            Assert.NotNull(GameObject.Find("MainMenu"));
        }

        [Fact] // mute while a battle loads: the listener is silent as the battle scene starts, then fades back in
        public void BattleLoadIsMutedThenFadesIn()
        {
            AudioListener.volume = 1f;
            typeof(Bootstrap).GetField("_started", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            typeof(CCNetcodeRuntime.Audio).GetField("_muted", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);   // an earlier battle's mute, in this process
            Host.Program.Open(Data);
            UnityEngine.SceneManagement.SceneManager.LoadScene("Battle");
            Assert.Equal(0f, AudioListener.volume);
            Assert.True(Until(() => AudioListener.volume == 1f, 3));
        }

        [Fact] // speed readout: the server's event 210 shows the speeds on the right for a moment
        public void SpeedEventShowsTheReadoutForAMoment()
        {
            Battle();
            string screen = Do("event 210 1=7.5 2=6 3=8 4=15");
            Assert.Contains("Скорость, ед/с", screen);
            Assert.Contains("-15 %", screen);
            StandIn.Frame(1.6f);
            Assert.DoesNotContain(StandIn.Screen, d => d.Text == "Скорость, ед/с");
        }

        [Fact] // cursor guard: a cursor left locked with no battle on screen is given back; in battle it stays locked
        public void CursorLockedWithNoBattleIsGivenBack()
        {
            Battle();
            Screen.lockCursor = true;
            Do("frames 1");
            Assert.True(Screen.lockCursor);
            Do("battle leave", "frames 1");
            Assert.False(Screen.lockCursor);
        }

        [Fact] // battle weapon numbers: event 197 key 26 gives the clip and total the battle uses; other weapons keep the site's
        public void BattleWeaponNumbersReplaceTheSitesForTheWeaponsSent()
        {
            Battle();
            Do("event 197 26=7\u001F12\u001F48\u001E9\u001F5\u001F20");
            Assert.Equal(new uint[] { 12, 48, 30 }, new[] { LobbyAmmo.Clip(7, 30), LobbyAmmo.Total(7, 90), LobbyAmmo.Clip(8, 30) });
        }

        [Fact] // friendly fire off: the game's straight shot passes through a teammate and hits the opponent behind him
        public void ShotPassesThroughATeammateToTheOpponentBehind()
        {
            Battle().Team = 1;
            Body(5, 1, 4f);
            Body(6, 2, 8f);
            lb shot = lc.StraightShot(new Ray(new Vector3(0f, 1.6f, 1f), Vector3.forward), null, 3, 100, true);
            Assert.Equal(6, shot.Targets.Single().cus);
        }

        [Fact] // server correction: event 195 puts the local soldier where the server has him
        public void ServerCorrectionMovesTheLocalSoldier()
        {
            CombatPlayer me = Battle();
            Server(195, new Hashtable { { (byte)1, 10f }, { (byte)2, 0f }, { (byte)3, 5f } });
            Assert.Equal(new Vector3(10f, 0f, 5f), me.SoldierController.transform.position);
        }

        [Fact] // host kick: a room moderator's instant kick carries the reason typed in the kick card
        public void ModeratorsInstantKickCarriesTheTypedReason()
        {
            Battle();
            Server(197, new Hashtable { { (byte)1, true } });
            Hashtable kick = new Hashtable { { (byte)9, (byte)4 } };
            new GameObject("Kick card").AddComponent<Gui>();
            Gui.Draw = delegate { KickUi.ReasonField(4); if (KickUi.Button("Kick", GUI.skin.button, null)) KickUi.Stamp(kick); };
            Do("frames 1", "type Читер", "click Kick");
            Assert.Equal("Читер", kick[(byte)13]);
        }

        [Fact] // menu links: a portal address opens in the browser, any other address is left to the stock click
        public void MenuLinkOpensOnlyPortalAddresses()
        {
            Assert.True(MenuLink.Open("url:https://news.portal.example/event?id=3"));
            Assert.True(Said("OpenURL https://news.portal.example/event?id=3"));
            Assert.False(MenuLink.Open("url:https://portal.example.evil.example/"));
        }

        [Fact] // room names: invisible characters and runs of three are dropped; a name left empty becomes the player's
        public void RoomNameIsCleanedAndNeverEmpty()
        {
            Assert.Equal("Arena of fun", RoomName.Sendable("\u00A0Arena\u200B of fun!!!", "Petya"));
            Assert.StartsWith("Petya", RoomName.Sendable("\u200B!!!!", "Petya"));
        }

        [Fact] // vote timer: the vote's start is set back by the time the server says has passed, shown in seconds
        public void VoteTimerStartsBackdatedAndShowsSeconds()
        {
            long start = VoteTimer.Start(100000, new Hashtable { { (byte)12, 5000L } });
            Assert.Equal("25.0 s.", VoteTimer.Text("{0}", 30000 - (100000 - start)));
        }

        [Fact] // electric slow: a hit on this player caps his walk speed for the time the server gives, then lets go
        public void ElectricSlowCapsTheWalkSpeedForItsTime()
        {
            CombatPlayer me = Battle();
            me.playerID = 3;
            Slow.OnImpact(new Hashtable { { (byte)94, 3 }, { (byte)70, 40 }, { (byte)71, 2000 } });
            Assert.Equal(6f, Slow.MaxSpeed(10f, me.CharacterMotor), 3);
            StandIn.Frame(2.1f);
            Assert.Equal(10f, Slow.MaxSpeed(10f, me.CharacterMotor));
        }

        [Fact] // workshop texts: the battle's upgrade lines (event 197 key 22) answer for the weapons they name
        public void BattleUpgradeLinesAnswerForTheirWeapons()
        {
            Battle();
            Do("event 197 22=7\u001FУрон+10%");
            Assert.Equal("Урон+10%", Workshop.UpgradeText(7));
        }

        [Fact] // main menu frame: a tab click turns the menu to its page; the bottom bar shows the player's money
        public void MainMenuTabTurnsThePageAndTheBarShowsTheMoney()
        {
            Host.Program.Open(Data);
            MenuSelectManager.MainMenuSelect = MenuSelectManager.State.Home;
            ie.Money = 4321;
            string screen = Do("battle leave", "frames 1", "click " + MenuStrings.FightText);
            Assert.Equal(MenuSelectManager.State.Fight, MenuSelectManager.MainMenuSelect);
            Assert.Contains("4321", screen);
            MenuSelectManager.MainMenuSelect = MenuSelectManager.State.Home;
        }

        [Fact] // settings: the options popup draws 013's window; its audio tab mutes the game, OK (under the video tab) closes it
        public void OptionsWindowAudioTabMutesAndOkCloses()
        {
            Host.Program.Open(Data);
            jb.SoundIsMute = false;
            OptionPopup.Show = true;
            try
            {
                Assert.Contains("Master Volume", Do("battle leave", "frames 1", "click AUDIO"));
                Do("click YES");
                Assert.True(jb.SoundIsMute);
                Do("click VIDEO", "click OK");
                Assert.False(OptionPopup.Show);
            }
            finally { OptionPopup.Show = false; jb.SoundIsMute = false; }
        }

        [Fact] // rental time: the headquarters' weapon tab shows the time left of a rented weapon under it, none for an expired one
        public void HeadquartersShowsTheTimeLeftOfARentedWeaponOnly()
        {
            Host.Program.Open(Data);
            fi.Instance.pn = 1700000000;
            fi.Instance.JsonItems2Inventory(new fl("[{\"itype\":1,\"id\":71,\"w_id\":71,\"eD\":1700187300,\"xe\":1700187300},"
                + "{\"itype\":1,\"id\":72,\"w_id\":72,\"eD\":1699990000,\"xe\":1699990000}]"), true);
            ip.HeadquaterMenuSelect = ip.b.Weapon;
            Do("battle leave", "frames 1", "click " + MenuStrings.HeadquartersText);
            string[] rows = StandIn.Screen.Select(d => d.Text).SkipWhile(t => t != "#71").ToArray();
            try { Assert.Equal(new[] { "#71", "Remains: 2 d. 4 h.", "#72" }, rows.Take(3)); Assert.DoesNotContain(rows.Skip(3), t => t.StartsWith("Remains")); }
            finally { MenuSelectManager.MainMenuSelect = MenuSelectManager.State.Home; fi.Instance.JsonItems2Inventory(null, true); }
        }

        [Fact] // warm-up: the game state on joining draws the loadout's weapons and asks their textures before the spawn;
        // a newcomer's body is built ahead of his spawn
        public void GameStateWarmsTheLoadoutAndANewcomersBodyAhead()
        {
            foreach (string off in new[] { "_joinOff", "_bodiesOff" }) typeof(WarmUp).GetField(off, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            Battle();
            Hashtable arms = new Hashtable();
            foreach (string name in new[] { "Knife", "AK47" }) arms[arms.Count] = new Hashtable { { (byte)98, (byte)2 }, { (byte)99, name }, { (byte)92, 30 }, { (byte)91, 90 } };
            Server(84, new Hashtable { { (byte)96, new Hashtable { { (byte)94, arms } } } }, 7);
            Do("frames 3");
            Assert.True(Said("warm-up: join done") && Said("weapons 2, textures asked 2") && Said("meshes drawn 2 in 2 render(s)"));
            PlayerManager.Instance.InitEnemysServer(new Hashtable { { 99, new Hashtable { { 5, new Hashtable() } } } });
            PlayerManager.Instance.Players[5].IsDead = true;   // not spawned yet
            Do("frames 5");
            Cmd.Allow(new object[] { "warmup" });
            Assert.True(Said("newcomers this scene 1 prepared"));
        }

        [Fact] // local reload: once the server answers reloads, the reload key's reload runs on the schedule of the weapon's block
        // (first round 300 ms, then every 200 ms): the weapon's timer, the plan's hold on the launcher's clips and its sound, the
        // drum closed at the schedule's end
        public void ReloadKeyRunsTheLaunchersReloadOnTheServersSchedule()
        {
            CombatPlayer me = Battle();
            Reload.Reset();
            Hashtable block = new Hashtable { { (byte)80, 12 }, { (byte)98, (byte)9 }, { (byte)99, "GL_Milkor_A" }, { (byte)92, 3 }, { (byte)91, 5 },
                { (byte)100, 300 }, { (byte)101, 200 } };
            Server(84, new Hashtable { { (byte)96, new Hashtable { { (byte)94, new Hashtable { { 0, block } } } } } }, 7);
            Server(96, new Hashtable { { (byte)78, 1 }, { (byte)81, 3 }, { (byte)80, 2 }, { (byte)252, 1 }, { (byte)253, 3 } }, 7);   // an earlier reload's end
            cn w = me.ShotController.ei[0];
            GameObject model = new GameObject("Weapon");
            Transform drum = Gadyuka(model, 0.02f);
            w.Transform = model.transform;
            w.ComplexReload = true;
            w.LoadedAmmo = 1;   // two of its three rounds fired
            me.ShotController.SetWeapon(0);
            Do("frames 2", "press R");
            Assert.Equal(5100000, w.ReloadTime);   // 2 rounds: 500 ms and a tick's pad, in 100 ns ticks
            Assert.Equal(0f, model.GetComponent<Animation>()["ReloadStart"].speed);
            Assert.NotNull(me.transform.Find("CCReloadSound.0"));
            Assert.Equal(1f, drum.localPosition.y);
            Do("frames 40");   // 0.67 s: the clip is filled and the drum closed on the schedule, not after the weapon's own 2 s
            Assert.Equal(3, w.LoadedAmmo);
            Assert.Equal(0f, drum.localPosition.y);
        }

        [Fact] // resume: in a room on the local room server, the master's resumable restart notice leaves the battle, connects
        // again once the server is back and joins the room of the same name
        public void RestartNoticeLeavesReconnectsAndJoinsTheSameRoom()
        {
            global::Server.WebServer web = global::Server.WebServer.Start(0);
            try
            {
                int port = FreeUdp();
                Again("CCPickupRuntime.Runtime, CCPickupRuntime", "endpointOverrideResolved");   // no test address here
                Host.Program.Open(Data);
                Host.Program.Start(new[] { "game", "-local-server", "-local-server-port", port.ToString(), "-local-master-port", (port + 1).ToString() }, web.Port);
                Assert.True(Until(() => Text(Path.Combine(Data, "room", "server.log")).Contains(":" + port + " ok=True")));
                ie.ccid = new string('0', 31) + "5";
                Do("battle leave");
                kx.Connect(new ku { Host = "127.0.0.1", Ports = new[] { port } });
                Assert.True(Until(() => MainNetworkController.Instance.RoomList.Count > 0));
                string room = MainNetworkController.Instance.RoomList.Keys.First();
                typeof(Bootstrap).GetField("_started", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
                MainNetworkController.Instance.JoinRoom(room, "", false);
                Assert.True(Until(() => PlayerManager.Instance != null));
                js first = js.Connection;
                Do("event 82 1=-16 3=server-restart-resume");
                UnityEngine.Object.Destroy(UnityEngine.Object.FindObjectOfType<LocalRoomServer>().gameObject);   // the master restarts
                Do("frames 1");
                UnityEngine.Object.DontDestroyOnLoad(new GameObject(nameof(LocalRoomServer)).AddComponent<LocalRoomServer>().gameObject);
                Assert.True(Until(() => Said("[CCNetcode] resume: back in"), 30));
                Assert.NotSame(first, js.Connection);
                Assert.Equal(room, MainNetworkController.Instance.JoinedRoom);
                Assert.NotNull(PlayerManager.Instance);
            }
            finally { js.Connection = null; kx.crj = null; web.Stop(); }
        }

        [Fact] // remote reload: another player's reload event plays on the battle's schedule (3 rounds, first 300 ms, then every
        // 200 ms): his weapon's clip paced to its 700 ms, a round's sound from his own source; his shot cuts it
        public void AnotherPlayersReloadRunsOnTheBattlesScheduleAndHisShotCutsIt()
        {
            Battle();
            Reload.Reset();
            Server(96, new Hashtable { { (byte)78, 1 }, { (byte)81, 3 }, { (byte)80, 2 }, { (byte)252, 1 }, { (byte)253, 3 } }, 7);   // the server answers reloads
            CombatPlayer him = Body(9, 2, 5f);
            him.Audio = him.gameObject.AddComponent<AudioSource>();
            GameObject model = new GameObject("RPG26");
            model.transform.parent = him.transform;
            model.AddComponent<Animation>().AddClip(new AnimationClip { length = 1.4f }, "Reload");
            him.gameObject.AddComponent<WeaponController>().CurrentWeapon = new cn { SystemName = "RPG26", Transform = model.transform };
            Server(96, new Hashtable { { (byte)78, 0 }, { (byte)100, 300 }, { (byte)101, 200 }, { (byte)103, 3 } }, 9);
            AnimationState clip = model.GetComponent<Animation>()["Reload"];
            Assert.Equal(2f, clip.speed, 3);   // the 1.4 s clip in 700 ms
            Assert.Null(him.transform.Find("CCReloadSound.0"));
            Do("frames 10");   // past the first round's sound (at 120 ms)
            Assert.Equal("RPG26_Reload", him.transform.Find("CCReloadSound.0").GetComponent<AudioSource>().clip.name);
            Assert.Equal(1f, clip.weight);
            Server(97, new Hashtable { { (byte)78, 1 }, { (byte)91, (byte)5 }, { (byte)16, 0 } }, 9);
            Assert.Equal(0f, clip.weight);
            Assert.True(Said("remote reload: actor 9 cut by his shot at 166 of 700 ms"));
            Assert.True(Said("another player's reload sound cut by his shot, 2 delayed clip(s) dropped"));
        }

        [Fact] // sound pack hit sounds: the player's own rocket strikes with the game's BulletImpact and Bat_Shot_Enemy, another
        // player's shot with the pack's
        public void OwnShotStrikesWithTheGamesClipsAnothersWithThePacks()
        {
            Pack("BulletImpact", "Bat_Shot_Enemy");
            ClientPrefs.ClassicSounds = true;   // the pack's newer weapon sounds play
            CombatPlayer me = Battle();
            Assert.True(Until(() => Said("sound pack: 2 of 22 clips")));
            GameObject rocket = new GameObject("TripleRocket");
            new GameObject("trail").AddComponent<TrailRenderer>().transform.parent = rocket.transform;
            long now = TimeManager.Instance.NetworkTime;
            rocket.AddComponent<TripleRocketTracer>().Launch(new lb(Vector3.zero, Vector3.forward, (byte)mm.Laser)
                { Origin = new Vector3(0, 0, 30), TimeStamp = now, LandingTimeStamp = now + 50 }, me, true, 0f);
            Do("frames 10");
            AudioClip impact = (AudioClip)Resources.Load("Sounds/BulletImpact"), hit = (AudioClip)Resources.Load("Sounds/Bat_Shot_Enemy");
            AudioSource own = UnityEngine.Object.FindObjectsOfType<AudioSource>().Single(s => s.name == "Impact");
            Assert.Same(impact, own.clip);
            Assert.Same(hit, me.Audio.clip);
            EffectManager.Instance.launcherEffect(new lb(new Vector3(0, 0, 5), Vector3.back, (byte)mm.Laser) { TimeStamp = now }, Body(9, 2, 20f), me, false);
            AudioSource theirs = UnityEngine.Object.FindObjectsOfType<AudioSource>().Single(s => s.name == "Impact" && s != own);
            Assert.Equal("BulletImpact", theirs.clip.name);
            Assert.NotSame(impact, theirs.clip);
            Assert.Equal("Bat_Shot_Enemy", me.Audio.clip.name);
            Assert.NotSame(hit, me.Audio.clip);
        }

        [Fact] // what the client sends reaches the room server: a list as its items, any enum as its number
        public void AListAndAnEnumReachTheRoomServerWhole()
        {
            MemoryStream m = new MemoryStream();
            jq.Serialize(m, new Hashtable { { (byte)1, new List<int> { 4, 5 } }, { (byte)2, KeyCode.C } }, true);
            m.Position = 0;
            Hashtable read = (Hashtable)Protocol.Deserialize(m, (byte)m.ReadByte());
            Assert.Equal(new object[] { 4, 5 }, read[(byte)1]);
            Assert.Equal((int)KeyCode.C, read[(byte)2]);
        }
    }
}
