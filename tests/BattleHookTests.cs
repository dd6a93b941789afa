using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using CCNetcodeRuntime;
using UnityEngine;
using Xunit;

namespace Tests
{
    // 013's battle hooks where the game stand-in calls them: the fighter's walk and move sends, the spectator's camera.
    public class BattleHookTests : Run
    {
        // A battle as the host enters it, with 013's settings file beside the data folder; Bootstrap's first start runs again.
        CombatPlayer Battle(string config = "")
        {
            File.WriteAllText(Path.Combine(Dir, Config.FileName), config);
            typeof(Bootstrap).GetField("_started", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            Host.Program.Open(StandIn.DataFolder);
            Host.Program.Run("battle enter");
            return PlayerManager.Instance.LocalPlayer;
        }

        static void Do(params string[] lines) { foreach (string line in lines) Host.Program.Run(line); }

        [Fact] // movement: a held key walks the fighter at the run speed ahead, at the server's strafe share aside
        public void WalkKeysMoveAtTheRunSpeedAheadAndTheStrafeShareAside()
        {
            CombatPlayer me = Battle("strafe_speed_percent = 50");
            Do("press W", "frames 59", "release W", "frames 10");
            float ahead = me.transform.position.z;
            Do("press D", "frames 59", "release D", "frames 10");
            Assert.InRange(ahead, 5.5f, 6.5f);
            Assert.InRange(me.transform.position.x / ahead, 0.45f, 0.55f);
        }

        [Fact] // move send: the moves go out at the server's shorter interval, stamped with the camera's pitch
        public void MovesGoOutAtTheShorterIntervalStampedWithThePitch()
        {
            CombatPlayer me = Battle("move_interval_ms = 25");
            me.Camera.transform.localEulerAngles = new Vector3(10f, 0f, 0f);
            using (StableTests.RoomServer server = new StableTests.RoomServer())
            {
                kx.Connect(new ku { Host = "127.0.0.1", Ports = new[] { server.Manager.LocalPort } });
                Assert.True(server.Pump(() => server.Sent(99).Count > 0));
                int before = server.Sent(99).Count;
                StandIn.Frames(60);
                System.Threading.Thread.Sleep(300);
                server.Manager.PollEvents();
                Assert.InRange(server.Sent(99).Count - before, 23, 27);
                Assert.Equal(10f, Convert.ToSingle(((Hashtable)server.Sent(99)[before][245])[(byte)236]), 3);
            }
        }

        [Fact] // spectator: a dead player's fire looks through another's camera, which eases after his body instead of jumping with it
        public void DeadPlayersFireWatchesAnotherWhoseCameraEasesAfterHisBody()
        {
            CombatPlayer me = Battle();
            PlayerManager.Instance.InitEnemysServer(new Hashtable { { (byte)99, new Hashtable { { 5, new Hashtable() } } } });
            CombatPlayer him = PlayerManager.Instance.Players[5];
            me.IsDead = true;
            Do("frames 1", "press Mouse0", "release Mouse0", "frames 2");
            Assert.Equal(him.PlayerRemote.TPSCamera, PlayerManager.Instance.ActiveCamera);
            him.transform.position = new Vector3(1f, 0f, 0f);
            Do("frames 1");
            Assert.InRange(him.PlayerRemote.TPSCamera.transform.position.x, 0.05f, 0.5f);
        }

        // The game server's event through the game's dispatch (013's own peer), the actor in key 777.
        static void Server(int code, Hashtable data, int actor = 1)
        {
            new NEthereal(MainNetworkController.get_Instance(), false).DispatchClientEvent(code, new Hashtable { { 245, data }, { 777, actor } });
        }

        [Fact] // team pass-through: in a team room a newcomer's grab collider is switched off, in a free-for-all it stays
        public void NewcomersGrabColliderIsOffInATeamRoomOnly()
        {
            Battle();
            foreach (ii.a mode in new[] { ii.a.DeathMatch, ii.a.TeamDeathMatch })
            {
                PlayerManager.Instance.RoomSettings.GameMode = mode;
                Server(84, new Hashtable { { (byte)99, new Hashtable { { 10 + (int)mode, new Hashtable() } } } });
                Do("frames 1");
                Assert.Equal(mode == ii.a.DeathMatch, PlayerManager.Instance.Players[10 + (int)mode].transform.Find("Grab").GetComponent<Collider>().enabled);
            }
        }

        [Fact] // zoom: a spawn's live block turns the rifle's zoom on; the aim key then narrows the view by the optics factor
        public void SpawnBlockLetsTheRifleZoomAtTheOpticsFactor()
        {
            CombatPlayer me = Battle();
            me.playerID = 1;
            me.ShotController.ei[2] = new cn { Index = 2, Type = mm.Rifle, WeaponID = 3 };
            me.ShotController.SetWeapon(2);
            Do("press Mouse1", "release Mouse1");
            Assert.Equal(60f, me.Camera.fieldOfView);
            Server(100, new Hashtable { { (byte)237, new Hashtable { { (byte)1, 0f }, { (byte)2, 0f }, { (byte)3, 0f } } }, { (byte)239, (short)0 }, { (byte)100, 100 },
                { (byte)109, new Hashtable { { 2, new Hashtable { { (byte)80, 3 }, { (byte)88, (byte)1 } } } } } });
            Do("press Mouse1", "release Mouse1");
            Assert.Equal(30f, me.Camera.fieldOfView);
        }

        // The fighter's loadout: a weapon in each of the given slots, the first one in hand.
        static CombatPlayer Armed(CombatPlayer me, params int[] slots)
        {
            foreach (int slot in slots) me.ShotController.ei[slot] = new cn { Index = slot, Type = mm.Rifle, WeaponID = slot };
            me.ShotController.SetWeapon(slots[0]);
            return me;
        }

        [Fact] // wheel: the wheel steps in whole notches: a notch takes the next weapon, half a notch none, the second half the next
        public void WheelStepsInWholeNotches()
        {
            CombatPlayer me = Armed(Battle(), 1, 2, 3);
            Do("scroll 1", "frames 5");
            Assert.Equal(2, me.ShotController.CurrentWeapon.Index);
            Do("scroll 0.5", "frames 1");
            Assert.Equal(2, me.ShotController.CurrentWeapon.Index);
            Do("scroll 0.5", "frames 5");
            Assert.Equal(3, me.ShotController.CurrentWeapon.Index);
        }

        [Fact] // empty weapon: the shot that fires the last round takes the next weapon into the hand
        public void LastRoundTakesTheNextWeapon()
        {
            CombatPlayer me = Armed(Battle(), 1, 2);
            me.ShotController.CurrentWeapon.LoadedAmmo = 1;
            me.ShotController.CurrentWeapon.AmmoReserve = 0;
            Do("press Mouse0", "release Mouse0");
            Assert.Equal(2, me.ShotController.CurrentWeapon.Index);
        }

        [Fact] // electric slow: while the server's slow holds, the fighter walks ahead at its share of the run speed
        public void ElectricSlowHoldsTheWalkToItsShare()
        {
            CombatPlayer me = Battle();
            me.playerID = 3;
            Do("event 74 94=3 70=40 71=5000");   // the server's slow hit, through the battle's dispatch
            Do("press W", "frames 59", "release W", "frames 10");
            Assert.InRange(me.transform.position.z, 3.3f, 3.9f);
        }

        [Fact] // explosion: a grenade that lands blows with its smoke cloud thinned by 013
        public void LandedGrenadeBlowsWithItsSmokeThinned()
        {
            CombatPlayer me = Battle();
            me.ShotController.ei[5] = new cn { Index = 5, Type = mm.GrenadeExplosion };
            me.ShotController.SetWeapon(5);
            typeof(ShotController).GetMethod("DoLaunch", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(me.ShotController, null);
            Assert.True(Until(() => UnityEngine.Object.FindObjectOfType<ParticleEmitter>() != null));
            Assert.Equal(0.055f, UnityEngine.Object.FindObjectOfType<ParticleEmitter>().maxSize, 4);
        }

        [Fact] // gatling: another player's gatling shot starts 013's spin-up on his body (here with no model to turn)
        public void OtherPlayersGatlingShotStartsItsSpinUp()
        {
            Battle();
            Server(84, new Hashtable { { (byte)99, new Hashtable { { 5, new Hashtable() } } } });
            Server(97, new Hashtable { { (byte)91, (byte)6 } }, 5);
            lock (StandIn.Logged) Assert.Contains(StandIn.Logged, l => l.Contains("remote spin-up has nothing to turn"));
        }

        // The fighter connected to a room server stand-in that keeps what it is sent.
        static StableTests.RoomServer Connected()
        {
            StableTests.RoomServer server = new StableTests.RoomServer();
            kx.Connect(new ku { Host = "127.0.0.1", Ports = new[] { server.Manager.LocalPort } });
            Assert.True(server.Pump(() => server.Client != null));
            return server;
        }

        // A remote body with a hit box, straight ahead of the fighter's eye (0, 1.6, 0) at the given side offset.
        static CombatPlayer Target(int id, float side, float ahead)
        {
            Server(84, new Hashtable { { (byte)99, new Hashtable { { id, new Hashtable() } } } });
            CombatPlayer p = PlayerManager.Instance.Players[id];
            p.transform.position = new Vector3(side, 1.6f, ahead);
            p.gameObject.AddComponent<BoxCollider>().size = new Vector3(0.2f, 0.2f, 0.2f);
            return p;
        }

        // A weapon model in sight: 015 sends no shot of a hidden one.
        static Transform Drawn()
        {
            GameObject model = new GameObject("Model");
            model.AddComponent<MeshRenderer>();
            return model.transform;
        }

        // The shots (97) the server has got, once the given count is in.
        static List<Hashtable> Shots(StableTests.RoomServer server, int count)
        {
            Assert.True(server.Pump(() => server.Sent(97).Count >= count));
            return server.Sent(97).ConvertAll(h => (Hashtable)h[245]);
        }

        [Fact] // shotgun: the fire key's shotgun shot goes out with 013's pellet seed
        public void ShotgunShotGoesOutWithThePelletSeed()
        {
            CombatPlayer me = Battle();
            using (StableTests.RoomServer server = Connected())
            {
                me.ShotController.ei[3] = new cn { Index = 3, Type = (mm)7, WeaponID = 4, Angle = 0.2f };
                me.ShotController.SetWeapon(3);
                Do("press Mouse0", "release Mouse0");
                Assert.IsType<int>(Shots(server, 1)[0][Pellets.ShotKey]);
            }
        }

        [Fact] // shot radius: with the server's radius a rifle shot passing just beside a body hits it
        public void ServerShotRadiusLetsANearMissHit()
        {
            CombatPlayer me = Battle();
            using (StableTests.RoomServer server = Connected())
            {
                Do("event 197 5=30");
                Target(5, 0.2f, 10f);
                me.ShotController.ei[2] = new cn { Index = 2, Type = (mm)4, WeaponID = 3 };
                me.ShotController.SetWeapon(2);
                Do("press Mouse0", "release Mouse0");
                Assert.Equal(1, Convert.ToInt32(Shots(server, 1)[0][(byte)16]));
            }
        }

        [Fact] // launcher: the fighter's rocket launch goes out as the others take it: on another client its rockets fly
        public void ARocketLaunchGoesOutAsAnotherClientFliesIt()
        {
            CombatPlayer me = Battle();
            using (StableTests.RoomServer server = Connected())
            {
                me.ShotController.ei[5] = new cn { Index = 5, Type = mm.Rocket };
                me.ShotController.SetWeapon(5);
                Do("press Mouse0", "release Mouse0");
                Hashtable launch = Shots(server, 2).First(h => h.ContainsKey((byte)14));
                Server(84, new Hashtable { { (byte)99, new Hashtable { { 7, new Hashtable() } } } });
                Server(97, launch, 7);   // as the room server hands it on
                Assert.Equal(3, UnityEngine.Object.FindObjectsOfType<TripleRocketTracer>().Count(t => t.launchingPlayer == PlayerManager.Instance.Players[7]));
            }
        }

        [Fact] // launcher blast: the rocket landing by a live body goes out with him and the shooter, both within its ring,
        // once for the round's three rockets
        public void RocketBlastTakesThePlayersWithinItsRing()
        {
            CombatPlayer me = Battle();
            using (StableTests.RoomServer server = Connected())
            {
                Target(5, 0f, 20f).IsDead = false;
                me.ShotController.ei[5] = new cn { Index = 5, Type = mm.Rocket, Transform = Drawn() };
                me.ShotController.SetWeapon(5);
                Do("press Mouse0", "release Mouse0");
                Hashtable blast = Shots(server, 3)[2];   // after the launch and the aimed shot
                Assert.Equal(new[] { me.playerID, 5 }, ((IEnumerable)blast[(byte)86]).Cast<Hashtable>().Select(h => Convert.ToInt32(h[(byte)94])).OrderBy(id => id));
                Assert.True(server.Pump(() => UnityEngine.Object.FindObjectsOfType<TripleRocketTracer>().Length == 0));
                Assert.Equal(3, server.Sent(97).Count);
            }
        }

        [Fact] // ammo ledger: the fire key's shots go out with their slot and serial, and a count covering only the first of
        // them leaves the weapon its clip less the two shots still ahead; another player's relayed reload plays
        public void ShotsFillTheLedgerAndACountReachesTheWeapon()
        {
            CombatPlayer me = Battle();
            me.playerID = 7;
            using (StableTests.RoomServer server = Connected())
            {
                cn rifle = me.ShotController.ei[2] = new cn { Index = 2, Type = (mm)4, WeaponID = 3, LoadedAmmo = 30, Transform = Drawn() };
                me.ShotController.SetWeapon(2);
                for (int i = 0; i < 3; i++) Do("press Mouse0", "release Mouse0", "frames 10");
                Hashtable first = Shots(server, 3)[0];
                Assert.Equal(3, first[(byte)78]);
                Server(96, new Hashtable { { (byte)249, 1 }, { (byte)78, 2 }, { (byte)81, 30 }, { (byte)80, 90 }, { (byte)251, first[(byte)251] } }, 7);
                Assert.Equal(28, rifle.LoadedAmmo);
                CombatPlayer him = Target(9, 2f, 5f);   // another player's reload, relayed with its operation (252), plays on his body
                him.IsDead = false;
                GameObject model = new GameObject("RPG26");
                model.transform.parent = him.transform;
                model.AddComponent<Animation>().AddClip(new AnimationClip { length = 1.4f }, "Reload");
                him.gameObject.AddComponent<WeaponController>().CurrentWeapon = new cn { SystemName = "RPG26", Transform = model.transform };
                Server(96, new Hashtable { { (byte)89, (byte)8 }, { (byte)78, 6 }, { (byte)252, 5 } }, 9);
                Assert.True(model.GetComponent<Animation>().IsPlaying("Reload"));
            }
        }

        [Fact] // blast push: another player's rocket landing beside the fighter pushes him away from it
        public void RocketBlastBesideTheFighterPushesHimAway()
        {
            CombatPlayer me = Battle();
            Server(84, new Hashtable { { (byte)99, new Hashtable { { 7, new Hashtable() } } } });
            Server(97, new Hashtable { { (byte)91, (byte)8 }, { (byte)11, new Hashtable { { (byte)1, 1f }, { (byte)2, 0f }, { (byte)3, 0f } } }, { (byte)86, new Hashtable[0] } }, 7);
            Do("frames 10");
            Assert.True(me.transform.position.x < -0.2f);
        }

        [Fact] // melee: the knife's swing takes the live body beside its line in front once, not the one behind, and the knife,
        // which holds no rounds, stays in hand
        public void KnifeSwingTakesTheBodyInFrontOnceAndStaysInHand()
        {
            CombatPlayer me = Battle();
            using (StableTests.RoomServer server = Connected())
            {
                Target(5, 0.8f, 1.2f).IsDead = false;
                Target(6, 0f, -3f).IsDead = false;
                cn knife = me.ShotController.ei[0] = new cn { Index = 0, Type = mm.Melee, WeaponID = 1, Distance = 6f, Angle = 60f, LoadedAmmo = 0, AmmoReserve = 0 };
                me.ShotController.ei[1] = new cn { Index = 1, Type = (mm)3, WeaponID = 2 };
                me.ShotController.SetWeapon(0);
                Do("press Mouse0", "release Mouse0");
                Assert.Equal(new[] { 5 }, ((IEnumerable)Shots(server, 1)[0][(byte)86]).Cast<Hashtable>().Select(h => Convert.ToInt32(h[(byte)94])));
                Assert.Same(knife, me.ShotController.CurrentWeapon);
            }
        }

        [Fact] // launcher blast on a wall: it bursts just short of the wall's face, on the side it came from
        public void RocketOnAWallBurstsShortOfItsFace()
        {
            CombatPlayer me = Battle();
            using (StableTests.RoomServer server = Connected())
            {
                GameObject wall = new GameObject("Wall");
                wall.transform.position = new Vector3(0f, 0f, 21f);
                wall.AddComponent<BoxCollider>().size = new Vector3(40f, 20f, 2f);
                me.ShotController.ei[5] = new cn { Index = 5, Type = mm.Rocket, Transform = Drawn() };
                me.ShotController.SetWeapon(5);
                Do("press Mouse0", "release Mouse0");
                Assert.InRange(Convert.ToSingle(((Hashtable)Shots(server, 3)[2][(byte)11])[(byte)3]), 19.8f, 19.99f);
            }
        }
    }
}
