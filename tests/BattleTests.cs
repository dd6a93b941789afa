using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using LiteNetLib;
using UnityEngine;
using Xunit;

namespace Tests
{
    // A battle of the local fighter in a room of 007's room server, started in this process as the program starts it, with
    // another player of the room (a peer speaking the server's protocol) as his opponent.
    public class BattleTests : Run, IDisposable
    {
        readonly global::Server.WebServer web = global::Server.WebServer.Start(0);
        NetManager rivalNet;
        NetPeer rival;
        int rivalActor;

        public void Dispose()
        {
            if (rivalNet != null) rivalNet.Stop();
            js.Connection = null;
            kx.crj = null;
            web.Stop();
        }

        static CombatPlayer Me { get { return PlayerManager.Instance == null ? null : PlayerManager.Instance.LocalPlayer; } }
        static bool Playing { get { return Me != null && !Me.IsDead && GameHUD.Instance.PlayerState == GameHUD.a.Spawn; } }
        string ServerLog { get { return Text(Path.Combine(Data, "room", "server.log")); } }

        void Rival(int code, Hashtable data)
        {
            MemoryStream m = new MemoryStream();
            Protocol.Serialize(m, new Hashtable { { 244, code }, { 245, data } }, true);
            rival.Send(m.ToArray(), LiteNetLib.DeliveryMethod.ReliableOrdered);
        }

        // The room server, the rival spawned in its first deathmatch room and standing 10 units off the map's centre (its
        // pillar), then the local fighter joined to that room and spawned, 3 units in front of the rival and facing him.
        void Fight()
        {
            int port = FreeUdp();
            Again("CCRespawnLifecycleRuntime.Runtime, CCRespawnLifecycleRuntime");
            Again("CCWeaponTransportRuntime.Runtime, CCWeaponTransportRuntime");
            Again("CCWeaponStabilityRuntime.Runtime, CCWeaponStabilityRuntime");
            Host.Program.Open(Data);
            Host.Program.Start(new[] { "game", "-local-server", "-local-server-port", port.ToString(), "-local-master-port", FreeUdp().ToString() }, web.Port);
            Assert.True(Until(() => ServerLog.Contains(":" + port + " ok=True")));
            Host.Program.Run("battle leave");
            ie.ccid = new string('0', 31) + "5";
            kx.Connect(new ku { Host = "127.0.0.1", Ports = new[] { port } });
            Assert.True(Until(() => MainNetworkController.Instance.RoomList.Count > 0));
            string room = MainNetworkController.Instance.RoomList.First(r => r.Value.MapMode == ii.a.DeathMatch).Key;
            rivalNet = new NetManager(new EventBasedNetListener());
            rivalNet.Start();
            rival = rivalNet.Connect("127.0.0.1", port, (string)typeof(LocalRoomServer).GetField("ConnectionKey", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
            Assert.True(Until(() => rival.ConnectionState == ConnectionState.Connected));
            Rival(280, new Hashtable { { (byte)1, "6" } });
            Rival(124, new Hashtable { { "name", room } });
            Rival(84, new Hashtable());
            Rival(100, new Hashtable { { (byte)239, (short)-1 } });
            Assert.True(Until(() => ServerLog.Contains("spawn actor")));
            rivalActor = int.Parse(ServerLog.Split("spawn actor ")[1].Split(' ')[0]);
            Rival(99, new Hashtable { { (byte)1, 10f }, { (byte)2, 0f }, { (byte)3, 0f } });
            Rival(97, new Hashtable { { (byte)91, (byte)4 }, { (byte)16, 0 }, { (byte)86, new Hashtable[0] } });   // his spawn protection ends
            typeof(CCNetcodeRuntime.Bootstrap).GetField("_started", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            MainNetworkController.Instance.JoinRoom(room, "", false);
            Assert.True(Until(() => Playing, 20));
            Me.transform.position = new Vector3(10f, 0f, -3f);
            DateTime moved = DateTime.UtcNow.AddSeconds(1);   // the fighter's moves tell the server where he stands
            Assert.True(Until(() => DateTime.UtcNow > moved && PlayerManager.Instance.Players.ContainsKey(rivalActor)));
        }

        [Fact] // the weapon key takes the loadout's rifle in hand (its model shows); the fire key's shot hits the rival on the
        // room server, and the reload key's reload is answered with a full clip
        public void WeaponKeyArmsAndTheShotHitsOnTheServer()
        {
            Fight();
            Host.Program.Run("press Alpha3");
            cn rifle = Me.ShotController.CurrentWeapon;
            Assert.Equal("Rifle", rifle.SystemName);
            Assert.True(rifle.Transform.gameObject.activeInHierarchy);
            Assert.True(Until(() => ServerLog.Contains("<- actor " + Me.playerID + " code 98")));
            Host.Program.Run("press Mouse0");
            Assert.True(Until(() => ServerLog.Contains("hit " + Me.playerID + " -> " + rivalActor + " weapon 4")));
            Host.Program.Run("press R");
            Assert.True(Until(() => ServerLog.Contains("<- actor " + Me.playerID + " code 96") && rifle.LoadedAmmo == rifle.MaxLoadedAmmo));
        }

        [Fact] // the rival's head shots hurt the fighter (the HUD's health) and kill him: he is dead and the HUD shows it; 004's
        // respawn flow makes him ready again, his spawn request brings him back on the server with his health, and his rifle
        // full again: its clip, and the rest of its total in reserve, as the room server counts it
        public void KilledFighterIsShownDeadAndRespawnsThrough004()
        {
            Fight();
            Host.Program.Run("press Alpha3");
            cn rifle = Me.ShotController.CurrentWeapon;
            Hashtable block = (Hashtable)Me.WeaponInfo[rifle.Index];
            int clip = Convert.ToInt32(block[(byte)92]), reserve = Convert.ToInt32(block[(byte)91]) - clip;
            Assert.Equal(reserve, rifle.AmmoReserve);
            Host.Program.Run("press Mouse0");
            Host.Program.Run("press R");
            Assert.True(Until(() => rifle.AmmoReserve < reserve));
            Hashtable head = new Hashtable { { (byte)91, (byte)4 }, { (byte)16, 1 }, { (byte)86, new[] { new Hashtable { { (byte)94, Me.playerID }, { (byte)68, (byte)33 } } } } };
            Assert.True(Until(() => { Rival(97, head); return Me.Health < 105; }));
            Assert.Contains("HP " + Me.Health, Host.Program.Run("frames 1"));
            Assert.True(Until(() => { Rival(97, head); return Me.IsDead; }));
            Assert.Equal(GameHUD.a.Dead, GameHUD.Instance.PlayerState);
            Assert.True(Until(() => Playing, 30));
            Assert.True(Me.Health > 0);
            string flow = Text(Path.Combine(Data, "cc_respawn_lifecycle.log"));
            Assert.Contains("repair DeadReady generation=1", flow);
            Assert.Contains("spawn acknowledged generation=1", flow);
            Assert.Equal(2, ServerLog.Split("spawn actor " + Me.playerID).Length - 1);
            Assert.Equal(new[] { clip, reserve }, new[] { rifle.LoadedAmmo, rifle.AmmoReserve });
        }
    }
}
