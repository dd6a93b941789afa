using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using CCGrenadeContact;
using CCStableWitness;
using LiteNetLib;
using UnityEngine;
using Xunit;

namespace Tests
{
    // 003 (CCHitregV3) and 014 (CCGrenadeContact.Runtime) as the game joins them: the test netcode switched on where the
    // menu does it, the game's connection to a room server on 127.0.0.1, its event dispatch (also from the host), the
    // remote players' interpolation, the local player's moves, shots and grenades.
    public class StableTests : Run
    {
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        const string Nonce = "0123456789abcdef0123456789abcdef";

        static StableTests()
        {
            Assembly.Load("CCHitregV3");
            Assembly.Load("CCGrenadeContact.Runtime");
            CCNetcodeRuntime.Model4Env.Ensure();
        }

        // The game server's end of the connection: accepts the client, keeps the envelopes it sends, sends it events.
        internal sealed class RoomServer : IDisposable
        {
            readonly EventBasedNetListener listener = new EventBasedNetListener();
            public readonly NetManager Manager;
            public NetPeer Client;
            public readonly List<Hashtable> Received = new List<Hashtable>();

            public RoomServer()
            {
                Manager = new NetManager(listener) { IPv6Enabled = false };
                listener.ConnectionRequestEvent += r => r.Accept();
                listener.PeerConnectedEvent += p => Client = p;
                listener.NetworkReceiveEvent += (p, reader, channel, method) =>
                {
                    using (MemoryStream m = new MemoryStream(reader.GetRemainingBytes())) Received.Add(jq.Deserialize(m, (byte)m.ReadByte()) as Hashtable);
                    reader.Recycle();
                };
                Manager.Start(IPAddress.Loopback, IPAddress.IPv6Loopback, 0);
            }

            public void Send(int code, Hashtable data)
            {
                MemoryStream m = new MemoryStream();
                jq.Serialize(m, new Hashtable { { 244, code }, { 245, data } }, true);
                Client.Send(m.ToArray(), LiteNetLib.DeliveryMethod.ReliableOrdered);
            }

            public List<Hashtable> Sent(int code) { return Received.FindAll(h => h != null && Convert.ToInt32(h[244]) == code); }

            public bool Pump(Func<bool> done) { return Until(() => { Manager.PollEvents(); return done(); }); }

            public void Dispose() { Manager.Stop(); }
        }

        // The game's lobby connects to the server (kx.Connect, as the server list does) and greets it (280) once connected.
        static RoomServer Connect()
        {
            MainNetworkController.Instance = new GameObject("MainNetworkController").AddComponent<MainNetworkController>();
            RoomServer server = new RoomServer();
            kx.Connect(new ku { Host = "127.0.0.1", Ports = new[] { server.Manager.LocalPort } });
            Assert.True(server.Pump(() => { StandIn.Frame(); return server.Sent(280).Count > 0; }));
            return server;
        }

        // The server offers the pose capability (event 202) and the client takes it.
        static RoomServer Handshake()
        {
            RoomServer server = Connect();
            server.Send(202, new Hashtable { { "cc_pose_caps", 12 }, { "cc_pose_caps_nonce", Nonce } });
            Assert.True(server.Pump(() => CCStableTest.Runtime.Model4Enabled));
            return server;
        }

        static ix Sample(long at, float x) { return new ix { TimeStamp = at, Position = new Vector3(x, 0f, 0f) }; }

        // A remote player whose interpolation has received the given samples, oldest first.
        static NetworkTransformInterpolation Actor(int id, params ix[] samples)
        {
            GameObject body = new GameObject("Enemy" + id);
            CombatPlayer player = body.AddComponent<CombatPlayer>();
            player.playerID = id;
            player.SpawnTime = 500;
            NetworkTransformInterpolation actor = body.AddComponent<NetworkTransformInterpolation>();
            foreach (ix sample in samples) actor.Push(sample.Position, sample.TimeStamp);
            if (PlayerManager.Instance != null) PlayerManager.Instance.Players[id] = player;
            return actor;
        }

        static CombatPlayer Local()
        {
            PlayerManager players = new GameObject("PlayerManager").AddComponent<PlayerManager>();
            CombatPlayer local = new GameObject("Local").AddComponent<CombatPlayer>();
            local.playerID = 1;
            local.ShotController = local.gameObject.AddComponent<ShotController>();
            players.LocalPlayer = local;
            return local;
        }

        // The network clock, held where the test puts it unless it runs.
        static TimeManager Clock(long now, bool runs = false)
        {
            TimeManager time = new GameObject("TimeManager").AddComponent<TimeManager>();
            time.NetworkTime = now;
            time.enabled = runs;
            return time;
        }

        // The local player throws what it holds, as its launch key does.
        static GrenadeTracer Throw(CombatPlayer owner)
        {
            typeof(ShotController).GetMethod("DoLaunch", Any).Invoke(owner.ShotController, null);
            return UnityEngine.Object.FindObjectOfType<GrenadeTracer>();
        }

        [Fact] // 003: the server's event 202 (here also typed at the host) reaches the test netcode through the game's dispatch; 204 answers it
        public void PoseCapabilityOfferedByEvent202IsAnsweredWith204()
        {
            using (RoomServer server = Connect())
            {
                Assert.False(CCStableTest.Runtime.Model4Enabled);
                server.Send(202, new Hashtable { { "cc_pose_caps", 11 }, { "cc_pose_caps_nonce", Nonce } });
                Host.Program.Run("event 202 cc_pose_caps=12 cc_pose_caps_nonce=" + Nonce);
                Assert.True(server.Pump(() => server.Sent(204).Count > 0));
                Hashtable answer = (Hashtable)server.Sent(204)[0][245];
                Assert.Equal(12, answer["cc_pose_caps"]);
                Assert.Equal(Nonce, answer["cc_pose_caps_nonce"]);
                Assert.Single(server.Sent(204));
                Assert.True(CCStableTest.Runtime.Model4Enabled);
                kx.Connect(new ku { Host = "127.0.0.1", Ports = new[] { server.Manager.LocalPort } });
                Assert.False(CCStableTest.Runtime.Model4Enabled);
            }
        }

        static Hashtable Room()
        {
            return new Hashtable {
                { "time_limit", (short)10 }, { "frag_limit", (short)50 }, { "friendly_fire", false }, { "lvl_min", (short)1 },
                { "lvl_max", (short)100 }, { "game_mode", (byte)1 }, { "max_users", (short)12 }, { "map", "Port" }, { "name", "Room 1" },
                { "game_param", new Hashtable { { "transform_per_second", 20 }, { "remote_animation_send", true }, { "remote_animation_receive", true },
                    { "destroy_geometry", false }, { "tcp_transform_per_second", 10 }, { "interpolation_mode", (byte)3 } } } };
        }

        [Fact] // 003: lobby event 103 with room settings of the exact shape joins the room as code 125
        public void RoomSettingsOfTheExactShapeJoinTheRoom()
        {
            using (RoomServer server = Connect())
            {
                FieldInfo lastCode = typeof(MainNetworkController).GetField("cac", Any);
                Hashtable loose = Room();
                loose["time_limit"] = 10;
                server.Send(103, loose);
                Assert.True(server.Pump(() => (int)lastCode.GetValue(MainNetworkController.Instance) == 103));
                Assert.Null(MainNetworkController.Instance.JoinedRoom);
                server.Send(103, Room());
                Assert.True(server.Pump(() => MainNetworkController.Instance.JoinedRoom != null));
            }
        }

        [Fact] // 003: in test mode the interpolation buffer starts at 64 and grows with the back time; moves go out every third fixed step
        public void ProfileSizesTheBufferAndPacesMoves()
        {
            using (RoomServer server = Connect())
            {
                FieldInfo buffer = typeof(NetworkTransformInterpolation).GetField("cfm", Any);
                NetworkTransformInterpolation actor = Actor(7);
                Assert.Equal(64, ((ix[])buffer.GetValue(actor)).Length);
                iv.cee = 1500;
                for (int i = 1; i <= 100; i++) actor.Push(new Vector3(i, 0f, 0f), i * 50);
                iv.cee = 0;
                Assert.Equal(91, ((ix[])buffer.GetValue(actor)).Length);
                TimeManager time = Clock(1000);
                new GameObject("Me").AddComponent<PlayerLocal>();
                for (int i = 0; i < 13; i++) { StandIn.Frame(0.02f); time.NetworkTime += 10; }
                Assert.True(server.Pump(() => server.Sent(99).Count >= 5));
                Assert.Equal(5, server.Sent(99).Count);
            }
        }

        [Fact] // 003: with the capability, the remote actor is drawn at the canonical pose and cited only while it stands there
        public void CanonicalPoseMovesTheRemoteActorAndIsCitedWhileItStands()
        {
            using (Handshake())
            {
                NetworkTransformInterpolation actor = Actor(7, Sample(1000, 0f), Sample(1100, 1f));
                TimeManager time = Clock(1150);
                StandIn.Frame();
                Assert.Equal(0.5f, actor.transform.position.x, 4);
                Assert.Equal(1050, actor.lastPositionTimeStamp);
                Canonical.Frame frame = Canonical.Snapshot(actor);
                Assert.Equal((byte)CompactPoseKind.Interpolation, frame.Kind);
                Assert.True(frame.Provable);
                time.NetworkTime = 1400;
                StandIn.Frame();
                Assert.Equal(3f, actor.transform.position.x, 4);
                Assert.Equal((byte)CompactPoseKind.Extrapolation, Canonical.Snapshot(actor).Kind);
                actor.transform.position += Vector3.up;
                Assert.Null(Canonical.Snapshot(actor));
            }
        }

        [Fact] // 003: a direct shot at a drawn player goes out with the hit evidence under key 672
        public void DirectShotCarriesHitEvidence()
        {
            using (RoomServer server = Handshake())
            {
                CombatPlayer local = Local();
                NetworkTransformInterpolation actor = Actor(7, Sample(1000, 9f), Sample(1100, 10f));
                actor.gameObject.AddComponent<BoxCollider>();
                Clock(1160);
                StandIn.Frame();
                NetworkManager.Instance.SendShot(lc.StraightShot(new Ray(Vector3.zero, Vector3.right), local.transform, (int)mm.pxw, 100, true));
                Assert.True(server.Pump(() => server.Sent(97).Count > 0));
                Hashtable extra = ((Hashtable)server.Sent(97)[0][245])[Sidecar.Key] as Hashtable;
                Assert.NotNull(extra);
                Assert.Equal(7, extra[(byte)7]);
                byte[] batch = (byte[])extra[(byte)8];
                Assert.Equal(0x34425743u, BitConverter.ToUInt32(batch, 0));
                Assert.Equal(1, batch[5]);
                Assert.Equal(7, BitConverter.ToInt32(batch, 28));
            }
        }

        [Fact] // 003: without the capability, the interpolation steps the game draws are kept and encoded as a witness
        public void InterpolationStepsAreKeptAsAWitness()
        {
            js.Connection = null;
            iv.ceh = fh.enl;
            TimeManager time = Clock(0);
            NetworkTransformInterpolation actor = Actor(7, Sample(1000, 0f), Sample(1100, 1f));
            for (int i = 0; i < 32; i++) { time.NetworkTime = 1100 + i * 3; StandIn.Frame(); }
            byte[] witness = WitnessCodec.Encode(actor, actor.transform.position);
            Assert.NotNull(witness);
            Assert.Equal(861034307u, BitConverter.ToUInt32(witness, 0));
            Assert.Equal(32, witness[5]);
            Assert.Equal(2, witness[6]);
            Assert.Equal(1000, BitConverter.ToInt64(witness, 8));
        }

        [Fact] // 014: the local player's grenade, ticked through 013's Grenade.Tick, blows where its arc meets a player
        public void GrenadeBlowsWhereItMeetsAPlayer()
        {
            CombatPlayer owner = Local();
            owner.ShotController.CurrentWeapon = new cn { Type = mm.GrenadeExplosion };
            TimeManager time = Clock(0, true);
            StandIn.Frame();
            GrenadeTracer tracer = Throw(owner);
            Vector3 meet = (Vector3)tracer.rocketShot.Trajectory[20];
            CombatPlayer enemy = new GameObject("Enemy7").AddComponent<CombatPlayer>();
            enemy.playerID = 7;
            enemy.transform.position = meet - Vector3.up * 3.5f;
            PlayerManager.Instance.Players[7] = enemy;
            Assert.True(Until(() => !tracer.launched));
            Assert.True(time.NetworkTime < tracer.rocketShot.LandingTimeStamp);
            Assert.InRange(Vector3.Distance(tracer.transform.position, meet), 0f, 6.01f);
        }

        [Fact] // 014: the local grenade's blow by a drawn player goes out with the evidence under key 673
        public void GrenadeImpactCarriesEvidence()
        {
            using (RoomServer server = Handshake())
            {
                CombatPlayer owner = Local();
                owner.ShotController.ei[0] = owner.ShotController.CurrentWeapon = new cn { Type = mm.GrenadeExplosion, Distance = 20f };
                Actor(7, Sample(1000, 9f), Sample(1100, 10f));
                TimeManager time = Clock(1150);
                StandIn.Frame();
                GrenadeTracer tracer = Throw(owner);
                // The players in the blow's reach, as the game's radial shot lists them.
                tracer.rocketShot.Targets.Add(new lf { cux = lg.Player, cus = 7 });
                StandIn.Frame();
                time.NetworkTime = tracer.rocketShot.LandingTimeStamp;
                Assert.True(server.Pump(() => server.Sent(97).Count > 0));
                Hashtable evidence = ((Hashtable)server.Sent(97)[0][245])[Impact.Key] as Hashtable;
                Assert.NotNull(evidence);
                Assert.Equal(2, evidence[(byte)1]);
                Assert.Equal(3150L, evidence[(byte)2]);
                byte[] batch = (byte[])evidence[(byte)6];
                Assert.Equal(0x34425743u, BitConverter.ToUInt32(batch, 0));
                Assert.Equal(7, BitConverter.ToInt32(batch, 28));
            }
        }
    }
}
