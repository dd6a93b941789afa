using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using LiteNetLib;
using UnityEngine;
using Xunit;

namespace Tests
{
    // 007's room server, started as the program starts it, driven by clients speaking its protocol over loopback UDP.
    public class RoomServerTests : Run, IDisposable
    {
        const string Arena = "Мясорубка партийных бойцов", Tdm = "Полигон бодрых игроков", Ctf = "Знамя над ареной", Cp = "Высота у ворот",
            Zombies = "Зона-Z: заражение";
        readonly List<Client> clients = new List<Client>();
        Server.WebServer web;
        Server.WebServer Web { get { return web ?? (web = Server.WebServer.Start(FreeTcp())); } }
        GameObject host;
        string rs;
        int port, masterPort;

        // One client: a LiteNetLib peer that keeps every envelope the server sends.
        sealed class Client
        {
            public readonly NetManager Net;
            public readonly NetPeer Peer;
            public readonly List<Hashtable> Got = new List<Hashtable>();
            public int Actor = -1;
            readonly bool master;

            public Client(int port, string key, bool master = false)
            {
                this.master = master;
                EventBasedNetListener l = new EventBasedNetListener();
                l.NetworkReceiveEvent += (p, r, ch, m) =>
                {
                    MemoryStream ms = new MemoryStream(r.GetRemainingBytes());
                    r.Recycle();
                    Got.Add((Hashtable)Protocol.Deserialize(ms, (byte)ms.ReadByte()));
                };
                Net = new NetManager(l) { ChannelsCount = 3 };
                Net.Start();
                Peer = Net.Connect("127.0.0.1", port, key);
            }

            public void Send(int code, Hashtable data)
            {
                Hashtable env = new Hashtable();
                if (master) { env[(byte)244] = code; env[(byte)245] = data; } else { env[244] = code; env[245] = data; }
                MemoryStream ms = new MemoryStream();
                Protocol.Serialize(ms, env, true);
                Peer.Send(ms.ToArray(), 0, LiteNetLib.DeliveryMethod.ReliableOrdered);
            }

            public IEnumerable<Hashtable> Of(int code)
            {
                return Got.ToArray().Where(e => Convert.ToInt32(e[master ? (object)(byte)244 : 244] ?? -1) == code)
                    .Select(e => (Hashtable)e[master ? (object)(byte)245 : 245]);
            }

            public Hashtable Last(int code) { return Of(code).LastOrDefault(); }
        }

        static Hashtable H(params object[] kv)
        {
            Hashtable h = new Hashtable();
            for (int i = 0; i < kv.Length; i += 2) h[kv[i]] = kv[i + 1];
            return h;
        }

        static int FreeTcp() { TcpListener t = new TcpListener(IPAddress.Loopback, 0); t.Start(); int p = ((IPEndPoint)t.LocalEndpoint).Port; t.Stop(); return p; }

        static string Source()
        {
            for (string d = AppContext.BaseDirectory; d != null; d = Path.GetDirectoryName(d))
                if (Directory.Exists(Path.Combine(d, "007_part", "data"))) return Path.Combine(d, "007_part", "data");
            throw new DirectoryNotFoundException("007_part/data");
        }

        static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
            foreach (string d in Directory.GetDirectories(from)) Copy(d, Path.Combine(to, Path.GetFileName(d)));
        }

        // The server as the program starts it: its switches on the command line, then AddComponent and frames.
        void Start(params string[] extra)
        {
            rs = Path.Combine(Dir, "rs");
            Copy(Source(), rs);
            string maps = Path.Combine(rs, "maps");
            port = FreeUdp();
            masterPort = FreeUdp();
            List<string> a = new List<string> { "game", "-local-server", "-local-server-port", port.ToString(), "-local-master-port", masterPort.ToString(),
                "-local-api", "http://127.0.0.1:" + Web.Port, "-local-map", "Arena_3lvl",
                "-local-spawns", Path.Combine(maps, "Arena_3lvl-spawns.json"), "-local-items", Path.Combine(maps, "Arena_3lvl-items.json"),
                "-local-modes", Path.Combine(maps, "Arena_3lvl-modes.json"), "-local-maps", "Zombi", "-local-maps-dir", maps,
                "-local-catalog", Path.Combine(rs, "catalog.txt"), "-local-wear", Path.Combine(rs, "wear.txt"), "-local-sets", Path.Combine(rs, "sets.txt"),
                "-local-player-state", Path.Combine(rs, "players"), "-local-state", Path.Combine(rs, "status.json"),
                "-local-server-log", Path.Combine(rs, "server.log") };
            a.AddRange(extra);
            typeof(LocalRoomServer).Assembly.GetType("RecoveryBootstrap").GetField("argsCache", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, a.ToArray());
            host = new GameObject(nameof(LocalRoomServer));
            host.AddComponent<LocalRoomServer>();
            Assert.True(Pump(() => Text(Path.Combine(rs, "server.log")).Contains("listen 127.0.0.1:" + port + " ok=True")));
        }

        public void Dispose()
        {
            if (host != null) UnityEngine.Object.Destroy(host);
            StandIn.Frame();
            foreach (Client c in clients) c.Net.Stop();
            if (web != null) web.Stop();
        }

        bool Pump(Func<bool> done, int seconds = 10)
        {
            return Until(() => { foreach (Client c in clients.ToArray()) c.Net.PollEvents(); return done(); }, seconds);
        }

        void Wait(int ms)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(ms);
            Pump(() => DateTime.UtcNow > end, 60);
        }

        string Key() { return (string)typeof(LocalRoomServer).GetField("ConnectionKey", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null); }

        // A signed-in client (user id = its client id): 280 handshake answered by 197 and the room list.
        Client Login(int uid)
        {
            Client c = new Client(port, Key());
            clients.Add(c);
            Assert.True(Pump(() => c.Peer.ConnectionState == ConnectionState.Connected));
            c.Send(280, H((byte)1, uid.ToString()));
            Assert.True(Pump(() => c.Last(197) != null && c.Last(86) != null));
            c.Actor = Convert.ToInt32(c.Got.First(e => Convert.ToInt32(e[244]) == 197)[777]);
            return c;
        }

        // In the room, ready (84) and spawned (100) on a team.
        Client Enter(int uid, string room, short team)
        {
            Client c = Login(uid);
            c.Send(124, H("name", room));
            Assert.True(Pump(() => c.Last(125) != null));
            c.Send(84, new Hashtable());
            Assert.True(Pump(() => c.Last(84) != null));
            if (team >= 0)
            {
                c.Send(100, H((byte)239, team));
                Assert.True(Pump(() => c.Of(100).Any(s => Convert.ToInt16(s[(byte)239]) == team)));
            }
            return c;
        }

        static void Move(Client c, float x, float z, float yaw = 0f)
        {
            c.Send(99, H((byte)1, x, (byte)2, 0f, (byte)3, z, (byte)7, yaw, (byte)4, 0.5f, (byte)5, yaw));
        }

        static Hashtable Rifle(int victim, byte zone = 17)
        {
            return H((byte)91, (byte)4, (byte)78, 3, (byte)16, 1, (byte)86, new[] { H((byte)94, victim, (byte)68, zone) });
        }

        [Fact] // boot, session check, room list, join
        public void ClientSignsInSeesTheRoomsAndJoins()
        {
            Start();
            Client c = Login(1);
            Hashtable list = c.Last(86);
            string mine = Arena + " (до 10 ур.)";                    // the rooms of the player's strength bracket
            Assert.True(list.ContainsKey(mine) && list.ContainsKey(Ctf + " (до 10 ур.)") && !list.ContainsKey(Arena));
            Assert.Equal("Arena_3lvl", ((string[])list[mine])[0]);
            c.Send(124, H("name", Arena));
            Assert.True(Pump(() => c.Last(125) != null));
            Assert.Equal(Arena, c.Last(125)["name"]);
        }

        [Fact] // a client without a session is refused with a reason under byte keys
        public void EmptySessionIsRefused()
        {
            Start();
            Client c = new Client(port, Key());
            clients.Add(c);
            Assert.True(Pump(() => c.Peer.ConnectionState == ConnectionState.Connected));
            c.Send(280, H((byte)1, ""));
            Assert.True(Pump(() => c.Last(82) != null));
            Assert.Equal((short)-21, c.Last(82)[(byte)1]);
            Assert.True(Pump(() => c.Peer.ConnectionState != ConnectionState.Connected));
        }

        [Fact] // ready brings the game state, with the room's items
        public void ReadyBringsTheGameState()
        {
            Start();
            Client c = Enter(1, Arena, -1);
            Assert.NotNull(c.Last(84));
            Assert.NotNull(c.Last(197));
        }

        [Fact] // spawn on a team, told to the room
        public void SpawnIsToldToTheRoom()
        {
            Start();
            Client a = Enter(1, Tdm, 1), b = Enter(2, Tdm, 2);
            Hashtable s = b.Last(100);
            Assert.Equal((short)2, s[(byte)239]);
            Assert.Equal(100 + 5, s[(byte)100]);                    // health ability level 1: +5 %
            Assert.True(Pump(() => a.Of(100).Any(x => Convert.ToInt16(x[(byte)239]) == 2)));
            Assert.NotNull(a.Last(90));
        }

        [Fact] // moves are relayed; a jump across the map is reported to the anticheat endpoint
        public void MovesAreRelayedAndTeleportIsReported()
        {
            Start();
            Client a = Enter(1, Arena, 0), b = Enter(2, Arena, 0);
            Wait(2500);                                               // past the spawn protection
            Move(a, 19f, 19f);
            Assert.True(Pump(() => b.Of(99).Any(m => (float)m[(byte)1] == 19f)));
            Move(a, -19f, -19f);
            Assert.True(Pump(() => { lock (web.State) return web.State.Reports.Any(r => r.Contains("\"kind\":\"teleport\"")); }));
        }

        [Fact] // a rifle hit costs the victim health, told to the victim (85) and the room (74)
        public void ShotHurtsTheVictim()
        {
            Start();
            Client a = Enter(1, Arena, 0), b = Enter(2, Arena, 0);
            Move(a, -10f, -10f); Move(b, -10f, 10f);
            Wait(3000);
            b.Send(97, Rifle(a.Actor));                              // the victim fires first: its spawn protection ends
            a.Send(97, Rifle(b.Actor));
            Assert.True(Pump(() => b.Last(85) != null && Convert.ToInt32(b.Last(85)[(byte)100]) < 105));
            Assert.True(Pump(() => a.Of(74).Any(h => Convert.ToInt32(h[(byte)94]) == b.Actor)));
        }

        [Fact] // a wall of the map's geometry stops a shot
        public void ShotThroughThePillarIsRefused()
        {
            Start();
            Client a = Enter(1, Arena, 0), b = Enter(2, Arena, 0);
            Move(a, -10f, 0f, 90f); Move(b, 10f, 0f, 270f);
            Wait(3000);
            b.Send(97, Rifle(a.Actor));
            a.Send(97, Rifle(b.Actor));
            Assert.True(Pump(() => Text(Path.Combine(rs, "server.log")).Contains("hit rejected: no line of sight")));
            Assert.Null(b.Last(85));
        }

        [Fact] // enough hits kill; the kill (95) and the score (90) go to the room
        public void HitsKill()
        {
            Start();
            Client a = Enter(1, Arena, 0), b = Enter(2, Arena, 0);
            Move(a, -10f, -10f); Move(b, -10f, 10f);
            Wait(3000);
            b.Send(97, Rifle(a.Actor));
            for (int i = 0; i < 12 && b.Last(95) == null; i++) { a.Send(97, Rifle(b.Actor, 33)); Wait(1000); }
            Assert.True(Pump(() => b.Last(95) != null));
            Assert.Equal(b.Actor, Convert.ToInt32(a.Last(95)[(byte)94]));
            Hashtable score = (Hashtable)a.Last(90)[(byte)88];
            Assert.Equal(1, ((Hashtable)score[a.Actor])[(byte)69]);
        }

        [Fact] // the frag limit ends the round (92); after the pause the next one starts (91)
        public void FragLimitEndsTheRound()
        {
            Start("-local-frag-limit", "1");
            Client a = Enter(1, Arena, 0), b = Enter(2, Arena, 0);
            Move(a, -10f, -10f); Move(b, -10f, 10f);
            Wait(3000);
            b.Send(97, Rifle(a.Actor));
            for (int i = 0; i < 12 && b.Last(95) == null; i++) { a.Send(97, Rifle(b.Actor, 33)); Wait(1000); }
            Assert.True(Pump(() => a.Last(92) != null && b.Last(92) != null));
            Assert.True(Pump(() => a.Last(91) != null, 15));
        }

        [Fact] // the enemy flag is picked up at its stand and delivered at the own one
        public void FlagIsCapturedAndDelivered()
        {
            Start();
            Client a = Enter(1, Ctf, 2);
            Move(a, -16f, 0f);
            Assert.True(Pump(() => a.Of(89).Any(e => Convert.ToInt16(e[(byte)85]) == 0)));
            Move(a, 16f, 0f);
            Assert.True(Pump(() => a.Of(89).Any(e => Convert.ToInt16(e[(byte)85]) == 1)));
        }

        [Fact] // standing on a control point captures it for the team
        public void PointIsCaptured()
        {
            Start();
            Client a = Enter(1, Cp, 1);
            Move(a, 0f, -12f);
            Assert.True(Pump(() => a.Of(88).Any(e => Convert.ToInt16(((Hashtable)e[(byte)82])[(byte)60]) == 1), 15));
        }

        [Fact] // with enough ready players the epidemic counts down and picks a first zombie
        public void ZombieRoundPicksTheFirstZombie()
        {
            Start("-local-zm-min", "2");
            Client a = Enter(1, Zombies, -1), b = Enter(2, Zombies, -1), c = Enter(3, Zombies, -1);
            Assert.True(Pump(() => a.Of(73).Any(e => e.ContainsKey((byte)51) && Convert.ToByte(e[(byte)51]) == 3)));
            Assert.True(Pump(() => a.Of(73).Any(e => e.ContainsKey((byte)10) && Convert.ToByte(e[(byte)10]) == 2), 30));
        }

        [Fact] // a kick vote that passes puts the target out and reports it to the web server
        public void KickVoteRemovesThePlayer()
        {
            Start();
            Client a = Enter(1, Arena, 0), b = Enter(2, Arena, 0), c = Enter(3, Arena, 0);
            a.Send(70, H((byte)1, 3, (byte)9, (byte)1));
            Assert.True(Pump(() => b.Last(70) != null));
            b.Send(70, H((byte)1, 3, (byte)2, true));
            Assert.True(Pump(() => c.Of(82).Any(e => (short)e[(byte)1] == -16)));
            Assert.True(Pump(() => a.Got.Any(e => Convert.ToInt32(e[244]) == 106 && Convert.ToInt32(e[777]) == c.Actor)));
            Assert.True(Pump(() => { lock (web.State) return web.State.Reports.Any(r => r.Contains("\"target\":3")); }));
        }

        [Fact] // chat reaches the room; a player muted by moderation gets the moderator's note instead
        public void ChatAndModeratorMute()
        {
            lock (Web.State) Web.State.Moderation.Add("mute 2 10 spam");
            Start();
            Client a = Enter(1, Arena, -1), b = Enter(2, Arena, -1);
            Assert.True(Pump(() => Text(Path.Combine(rs, "server.log")).Contains("moderation: 0 mute 2")));
            a.Send(155, H((byte)77, "привет", (byte)80, (byte)253));
            Assert.True(Pump(() => b.Of(155).Any(m => (string)m[(byte)77] == "привет")));
            b.Send(155, H((byte)77, "spam", (byte)80, (byte)253));
            Assert.True(Pump(() => b.Of(155).Any(m => (string)m[(byte)85] == "Модератор")));
            Assert.DoesNotContain(a.Of(155), m => (string)m[(byte)77] == "spam");
        }

        [Fact] // server bots fill a showcase room of a map with a nav grid and play in it
        public void BotsJoinAShowcaseRoom()
        {
            Start("-local-bots", "-local-bots-showcase", "1");
            Assert.True(Pump(() => System.Text.RegularExpressions.Regex.IsMatch(Text(Path.Combine(rs, "status.json")), "\"user\":1\\d\\d,[^}]*\"moves\":[1-9]"), 20));
            Assert.Contains("[bots] nav Arena_3lvl", Text(Path.Combine(rs, "server.log")));
        }

        [Fact] // the master server lists friends and passes an invite to the other user
        public void MasterPassesAFriendInvite()
        {
            Start();
            Client a = new Client(masterPort, "1", true), b = new Client(masterPort, "2", true);
            clients.Add(a); clients.Add(b);
            Assert.True(Pump(() => a.Last(224) != null && b.Last(224) != null && a.Last(214) != null));
            a.Send(222, H((byte)207, 2));
            Assert.True(Pump(() => b.Last(222) != null));
            Assert.Equal(1, Convert.ToInt32(b.Last(222)[777]));
        }
    }
}
