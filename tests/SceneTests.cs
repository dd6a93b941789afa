using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests
{
    // The battle scene holds what the map and the room hold: the ground, the flags, points and bases, the room's items, the
    // triple rocket of a launcher shot; the room server's events move them.
    public class SceneTests : Run, IDisposable
    {
        readonly Server.WebServer web = Server.WebServer.Start(0);

        public void Dispose()
        {
            StandIn.Reset();
            js.Connection = null; kx.crj = null;
            web.Stop();
        }

        // The room server as its own program runs it, then the client's start with the given switches, in a room of it.
        void Room(params string[] switches)
        {
            int port = FreeUdp(), master = FreeUdp();
            string[] ports = { "-local-server-port", port.ToString(), "-local-master-port", master.ToString() };
            Again("CCPickupRuntime.Runtime, CCPickupRuntime", "endpointOverrideResolved");
            Host.Program.Open(Data);
            Host.Program.Start(new[] { "game", "-local-server" }.Concat(ports).ToArray(), web.Port);
            Assert.True(Until(() => Text(Path.Combine(Data, "room", "server.log")).Contains("listen 127.0.0.1:" + port + " ok=True")));
            kx.EnsureServerInListFromAddress("127.0.0.1:" + port);
            Host.Program.Start(new[] { "game", "-local-auto-join", "-local-auto-spawn" }.Concat(switches).Concat(ports).ToArray(), web.Port);
            Assert.True(Until(() => Me != null && GameHUD.Instance.PlayerState == GameHUD.a.Spawn, 30));
        }

        static CombatPlayer Me { get { return PlayerManager.Instance == null ? null : PlayerManager.Instance.LocalPlayer; } }
        string ServerLog { get { return Text(Path.Combine(Data, "room", "server.log")); } }

        [Fact] // ground: the walking fighter stays on the map's ground
        public void TheFighterWalksOnTheGround()
        {
            Room("-local-auto-walk");
            Vector3 at = Me.transform.position;
            Assert.True(Until(() => (Me.transform.position - at).magnitude > 2f));
            Assert.Equal(0f, Me.transform.position.y, 3);
        }

        [Fact] // flags: in a CTF room the enemy's flag stands on its stand and the fighter who walks to it carries it (89)
        public void TheFlagIsTakenInACaptureTheFlagRoom()
        {
            Room("-local-auto-room", "Local Arena CTF", "-local-auto-flag");
            FlagPoint enemy = UnityEngine.Object.FindObjectsOfType<FlagPoint>().Single(f => f.team != Me.Team);
            Assert.Equal(enemy.transform.position, enemy.flagObject.transform.position);
            Assert.True(Until(() => enemy.bearerID == Me.playerID, 30));
            Assert.Same(Me.transform, enemy.flagObject.transform.parent);
        }

        [Fact] // points: in a CP room the point the fighter stands on hears him (013's ControlPointProximity) and tells the server;
        // its bar fills as the server takes it (88)
        public void ThePointsProximityIsReportedInAControlPointRoom()
        {
            Room("-local-auto-room", "Local Arena CP", "-local-auto-point");
            Assert.True(Until(() => ServerLog.Contains("code 88 {61(Byte)=1(Int16)"), 30));
            Transform fill = GameObject.Find("ControlPoint1").transform.Find("ProgressBar/Fill");
            Assert.True(Until(() => fill.localScale.x > 0.1f, 30));   // the server's 88: the point is being taken
        }

        [Fact] // items: the fighter walks onto an ammo kit, the server gives it (93), 010 hides it until it is back (94)
        public void AKitTakenIsHiddenUntilItIsBack()
        {
            Room("-local-auto-room", "Local Arena TDM", "-local-auto-items");
            GameObject kit = UnityEngine.Object.FindObjectsOfType<ProximityPickup>().Single(p => p.name == "AmmoKit").gameObject;
            Assert.True(Until(() => !kit.activeInHierarchy, 20));
            Assert.Same(kit, NetworkManager.Instance.Items[1000]);
            Assert.Contains("pick actor " + Me.playerID + " item 1000", ServerLog);
            Host.Program.Run("event 94 75=1000");
            Assert.True(kit.activeInHierarchy);
        }

        static CombatPlayer Battle()
        {
            typeof(CCNetcodeRuntime.Bootstrap).GetField("_started", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            Host.Program.Open(StandIn.DataFolder);
            Host.Program.Run("battle enter");
            return PlayerManager.Instance.LocalPlayer;
        }

        [Fact] // triple rocket: the local launcher shot flies three rockets, which land where it points and ring there
        public void TheLaunchersShotFliesItsRocketsAndLands()
        {
            CombatPlayer me = Battle();
            me.ShotController.ei[5] = new cn { Type = mm.Rocket };
            me.ShotController.SetWeapon(5);
            int before = EffectManager.Instance.Blasts.Count;
            Host.Program.Run("press Mouse0");
            Assert.Equal(3, UnityEngine.Object.FindObjectsOfType<TripleRocketTracer>().Length);
            Assert.True(Until(() => EffectManager.Instance.Blasts.Count > before));
            Assert.Equal(new Vector3(0f, 1.6f, 100f), EffectManager.Instance.Blasts[before]);
            Assert.Contains(UnityEngine.Object.FindObjectsOfType<AudioSource>(), s => s.name == "Impact");
        }

        [Fact] // triple rocket: another player's launch (97 with where it lands) flies its rockets; its blast rings where it lands
        public void AnotherPlayersRocketFliesAndItsBlastRings()
        {
            Battle();
            CombatPlayer him = new GameObject("Enemy7").AddComponent<CombatPlayer>();
            PlayerManager.Instance.Players[7] = him;
            NEthereal peer = new NEthereal(MainNetworkController.get_Instance(), false);
            Func<float, Hashtable> at = z => new Hashtable { { (byte)1, 0f }, { (byte)2, 1f }, { (byte)3, z } };
            peer.DispatchClientEvent(97, new Hashtable { { 245, new Hashtable { { (byte)91, (byte)8 }, { (byte)11, at(0f) }, { (byte)14, at(20f) }, { (byte)8, 1000L }, { (byte)9, 1300L } } }, { 777, 7 } });
            Assert.Equal(3, UnityEngine.Object.FindObjectsOfType<TripleRocketTracer>().Count(t => t.launchingPlayer == him && !t.isOwner));
            peer.DispatchClientEvent(97, new Hashtable { { 245, new Hashtable { { (byte)91, (byte)8 }, { (byte)11, at(20f) }, { (byte)86, new Hashtable[0] } } }, { 777, 7 } });
            Assert.Equal(new Vector3(0f, 1f, 20f), EffectManager.Instance.Blasts.Last());
            Assert.Contains(UnityEngine.Object.FindObjectsOfType<AudioSource>(), s => s.name == "Impact");
        }
        [Fact] // effects: a launcher's landing rings from an effect that follows the effects' volume and is gone after 2 s
        public void TheLandingsEffectFollowsTheVolumeAndGoes()
        {
            Battle();
            Static.SoundVolumeEffect = 0.5f;
            EffectManager.Instance.launcherEffect(new lb(Vector3.zero, Vector3.down, (byte)mm.Rocket), null, null, false);
            AudioSource impact = UnityEngine.Object.FindObjectsOfType<AudioSource>().Single(s => s.name == "Impact");
            Host.Program.Run("frames 2");
            Assert.Equal(0.5f, impact.volume);
            Static.SoundVolumeEffect = 1f;
            Assert.True(Until(() => impact == null, 5));
        }

        [Fact] // katana: the loadout's katana model carries the texture switch 013's blood binds to at the spawn
        public void TheKatanaCarriesTheTextureSwitchBloodBindsTo()
        {
            Battle();
            NEthereal peer = new NEthereal(MainNetworkController.get_Instance(), false);
            Hashtable katana = new Hashtable { { (byte)98, (byte)2 }, { (byte)99, "Katana" }, { (byte)92, 1 }, { (byte)91, 0 } };
            peer.DispatchClientEvent(84, new Hashtable { { 245, new Hashtable { { (byte)96, new Hashtable { { (byte)94, new Hashtable { { 0, katana } } } } } } }, { 777, 7 } });
            peer.DispatchClientEvent(100, new Hashtable { { 245, new Hashtable { { (byte)237, new Hashtable { { (byte)1, 0f }, { (byte)2, 0f }, { (byte)3, 0f } } }, { (byte)239, (short)0 }, { (byte)100, 100 } } }, { 777, 7 } });
            Assert.Equal("Katana_Blood", PlayerManager.Instance.LocalPlayer.GetComponentInChildren<RuntimeTextureSwitch>(true).textureIDList);
            lock (StandIn.Logged) Assert.DoesNotContain(StandIn.Logged, l => l.Contains("blood off"));
        }

        [Fact] // durations: in the menu an owned item whose time is out is told to the game (db)
        public void AnItemWhoseTimeIsOutIsToldInTheMenu()
        {
            Host.Program.Open(Data);
            Host.Program.Run("battle leave");
            object ended = null;
            db.a told = owner => ended = owner;
            db.brq(told);
            db.Add(new da(0), "rented");
            Assert.True(Until(() => ended != null, 5));
            db.brr(told);
            Assert.Equal("rented", ended);
        }
    }
}
