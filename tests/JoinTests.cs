using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Linq;
using System.Reflection;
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
                Again("SolviRa.Menu, CCDailyQuests.Runtime", "ready");
                Again("SolviRa.Clan, CCDailyQuests.Runtime", "Shown");   // the daily sub-tab, as a new game opens the tab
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

        // A battle with the local fighter holding one weapon in slot 0 (as a spawn gives it); the weapon's model is given.
        cn Battle()
        {
            Again("CCRespawnLifecycleRuntime.Runtime, CCRespawnLifecycleRuntime");
            Again("CCWeaponTransportRuntime.Runtime, CCWeaponTransportRuntime");
            Again("CCWeaponStabilityRuntime.Runtime, CCWeaponStabilityRuntime");
            Host.Program.Open(Data);
            Host.Program.Run("battle enter");
            ShotController shots = PlayerManager.Instance.LocalPlayer.ShotController;
            cn w = new cn { Type = mm.Sniper, Index = 0, LoadedAmmo = 5, AmmoReserve = 60 };
            shots.ei[0] = w;
            shots.SetWeapon(0);
            Host.Program.Run("frames 10");
            return w;
        }

        [Fact] // 005: the reload key's packet carries the operation id and the 1-based slot; the server's id-less progress for that slot ends the operation
        public void ReloadPacketIsStampedAndItsProgressEndsTheOperation()
        {
            cn w = Battle();
            Host.Program.Run("press R");
            string log = Text(Path.Combine(Data, "cc_weapon_transport.log"));
            Assert.Contains("packet ready op=", log);
            Assert.Contains("index=0 slot=1", log);
            Hashtable progress = new Hashtable { { (byte)78, 1 }, { (byte)81, 30 }, { (byte)80, 35 } };
            jt e = new jt();
            e.set_ActorID(PlayerManager.Instance.LocalPlayer.playerID);
            e.set_Code(96);
            e.set_Data(progress);
            NetworkManager.Instance.onConnectionEvent(e);
            Assert.Contains("legacy ammo progress", Text(Path.Combine(Data, "cc_weapon_transport.log")));
        }

        [Fact] // 005: an empty launcher of the room's clip (1) reloaded unattended, as 007's helper reloads it, takes its one round
        // from the reserve beside it (its total less the clip) and 005 replays its reload
        public void EmptyLauncherReloadsItsClipAndReplaysTheReload()
        {
            Battle();
            Host.Program.Run("event 84 96={94={5={80=6 98=(byte)8 99=Rocket 92=1 91=6}}}");
            ShotController shots = PlayerManager.Instance.LocalPlayer.ShotController;
            cn rocket = shots.ei[5];
            shots.SetWeapon(5);
            rocket.LoadedAmmo = 0;
            typeof(ShotController).GetMethod("Reload", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(shots, new object[] { rocket });
            Assert.Contains("visual replay scheduled reason=auto-launcher", Text(Path.Combine(Data, "cc_weapon_transport.log")));
            Assert.True(Until(() => rocket.LoadedAmmo == 1));
            Assert.Equal(4, rocket.AmmoReserve);
        }

        [Fact] // 015: a dead player's shot is not sent, the guard says why, and the weapon state line tells the weapon in hand
        public void DeadPlayersShotIsBlocked()
        {
            Battle();
            PlayerManager.Instance.LocalPlayer.IsDead = true;
            Host.Program.Run("press Mouse0");
            string log = Path.Combine(Data, "cc_weapon_stability.log");
            Assert.True(Until(() => Text(log).Contains("block shot reason=dead")));
            Assert.True(Until(() => Text(log).Contains("state dead=1") && Text(log).Contains("index=0 type=10")));
        }

        [Fact] // 004: a spawn request the server does not answer is sent again by the respawn watchdog
        public void UnansweredSpawnRequestIsSentAgain()
        {
            Battle();
            PlayerManager.Instance.LocalPlayer.IsDead = true;
            GameHUD.Instance.PlayerState = GameHUD.a.Joining;   // as the HUD asks
            NetworkManager.Instance.SendSpawnRequest(0);
            Host.Program.Run("frames 120");
            Assert.Contains("request retry generation=1 next_attempt=2", Text(Path.Combine(Data, "cc_respawn_lifecycle.log")));
        }

        [Fact] // 002: the Gadyuka's reload key plays its reload clips, and after them its drum closes to the "Reset" pose
        public void GadyukaReloadClosesTheDrum()
        {
            cn w = Battle();
            GameObject model = new GameObject("Weapon");
            Transform drum = Gadyuka(model, 0.02f);
            w.Transform = model.transform;
            w.ComplexReload = true;
            Host.Program.Run("press R");
            Assert.Equal(1f, drum.localPosition.y);
            Host.Program.Run("frames 90");
            Assert.Equal(0f, drum.localPosition.y);
        }

        [Fact] // 012: F10 hides the battle HUD's lines and brings them back
        public void HudKeyHidesAndShowsTheBattleHud()
        {
            Battle();
            Assert.Contains("HP 100", Host.Program.Run("frames 1"));
            Host.Program.Run("release F10");
            Assert.DoesNotContain("HP 100", Host.Program.Run("press F10"));
            Host.Program.Run("release F10");
            Assert.Contains("HP 100", Host.Program.Run("press F10"));
        }

        [Fact] // 016: the own triple rocket's blast shows as it blows, and the server's echo of that shot shows no second one
        public void OwnRocketBlastShowsOnceThoughTheServerEchoesIt()
        {
            Battle();
            CombatPlayer me = PlayerManager.Instance.LocalPlayer;
            GameObject rocket = new GameObject("TripleRocket");
            GameObject trail = new GameObject("trail");
            trail.transform.parent = rocket.transform;
            trail.AddComponent<TrailRenderer>();
            TripleRocketTracer tracer = rocket.AddComponent<TripleRocketTracer>();
            long now = TimeManager.Instance.NetworkTime;
            lb shot = new lb(Vector3.zero, Vector3.forward, (byte)mm.Laser) { Origin = new Vector3(0, 0, 30), TimeStamp = now, LandingTimeStamp = now + 50 };
            tracer.Launch(shot, me, true, 0f);
            int before = EffectManager.Instance.Blasts.Count;
            Host.Program.Run("frames 10");
            Assert.Equal(before + 1, EffectManager.Instance.Blasts.Count);
            lb echo = new lb(shot.Origin, shot.Direction, (byte)mm.Laser) { TimeStamp = now };
            EffectManager.Instance.launcherEffect(echo, me, me, false);
            Assert.Equal(before + 1, EffectManager.Instance.Blasts.Count);
        }

        [Fact] // 009: a server above the player's level asks first; its "Войти" connects
        public void HigherRealmServerAsksBeforeConnecting()
        {
            Host.Program.Open(Data);
            Host.Program.Run("battle leave");
            ie.Level = 3;
            ku server = new ku { Name = "High", Host = "127.0.0.1", Ports = new[] { 9 }, LevelMin = 10, LevelMax = 100 };
            kx.crj = null;
            kx.Connect(server);
            Assert.Null(kx.crj);
            iy notice = (iy)NotificationWindow.Notices[NotificationWindow.Notices.Count - 1];
            Assert.Equal("Войти", notice.Button);
            notice.Action(notice.Tag);
            Assert.Same(server, kx.crj);
        }

        [Fact] // 010: ccpickup_test.cfg beside the data folder sends the battle connection to the address it names
        public void BattleConnectionGoesToThePickupTestAddress()
        {
            using (UdpClient listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                int port = ((IPEndPoint)listener.Client.LocalEndPoint).Port;
                File.WriteAllText(Path.Combine(Dir, "ccpickup_test.cfg"), "127.0.0.1:" + port + "\n");
                Again("CCPickupRuntime.Runtime, CCPickupRuntime", "endpointOverrideResolved");
                Host.Program.Open(Data);
                Host.Program.Run("battle leave");
                kx.Connect(new ku { Name = "Main", Host = "battle.example", Ports = new[] { 5055 }, LevelMax = 100 });
                listener.Client.ReceiveTimeout = 5000;
                IPEndPoint from = null;
                Assert.NotEmpty(listener.Receive(ref from));
            }
        }

        [Fact] // 001: the clan tasks sub-tab asks the clan tasks server and tells a player without a clan what it needs
        public void ClanTasksTabAsksTheServer()
        {
            Server.WebServer web = Web();
            try
            {
                Again("SolviRa.Menu, CCDailyQuests.Runtime", "ready");
                Host.Program.Open(Data);
                ie.ccid = new string('0', 31) + "9";
                Host.Program.Run("battle leave");
                Host.Program.Run("click Задания");
                Host.Program.Run("click Клановые");
                Assert.True(Until(() => StandIn.Screen.Any(d => d.Text != null && d.Text.StartsWith("Клановые задания доступны участникам клана"))));
            }
            finally { web.Stop(); }
        }

        [Fact] // 001: the clan hall's enhancer tab is the quests module's clan shop, with its sections and the clan tasks button
        public void ClanHallShopIsTheQuestsModulesShop()
        {
            Server.WebServer web = Web();
            try
            {
                Again("SolviRa.Menu, CCDailyQuests.Runtime", "ready");
                Host.Program.Open(Data);
                ie.ccid = new string('0', 31) + "8";
                Host.Program.Run("battle leave");
                cf.SelectedClan = new bw { ClanID = 1, Name = "Clan", FullLoad = true };
                ip.ClanMenuSelect = ip.e.MenuClanHall;
                Host.Program.Run("click ClanText");
                Assert.True(Drawn("Clan shop"));
                Host.Program.Run("click Clan shop");
                Assert.True(Until(() => Drawn("Личные кейсы") && Drawn("Задания клана")));
            }
            finally { web.Stop(); }
        }

        [Fact] // 008: when the round's time is over the results count down from ten seconds, until the next round starts
        public void TimeOverCountsDownToTheNextRound()
        {
            Battle();
            jt e = new jt();
            e.set_Code(92);
            e.set_Data(new Hashtable());
            NetworkManager.Instance.onConnectionEvent(e);
            Assert.Contains("NextRound 10", Host.Program.Run("frames 1"));
            e.set_Code(91);
            NetworkManager.Instance.onConnectionEvent(e);
            Assert.DoesNotContain("NextRound", Host.Program.Run("frames 1"));
        }

        [Fact] // 010: a taken static pickup hides (its number from the agreed anchor order) and shows again when it is back
        public void TakenStaticPickupHidesAndComesBack()
        {
            Battle();
            GameObject far = new GameObject("Pickup"), near = new GameObject("Pickup");
            far.transform.position = new Vector3(60, 0, 0);
            near.transform.position = new Vector3(40, 0, 0);
            far.AddComponent<ProximityPickup>();
            near.AddComponent<ProximityPickup>();
            jt e = new jt();
            e.set_Code(93);
            e.set_Data(new Hashtable { { (byte)75, 1000 } });
            NetworkManager.Instance.onConnectionEvent(e);
            Host.Program.Run("frames 1");
            Assert.False(near.activeInHierarchy);
            Assert.True(far.activeInHierarchy);
            e.set_Code(94);
            NetworkManager.Instance.onConnectionEvent(e);
            Assert.True(near != null && near.activeInHierarchy);
        }
    }
}
