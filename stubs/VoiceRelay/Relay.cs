// Stands in for the game's voice server: a plain UDP relay on 127.0.0.1.
// A client joins a room with [1][room name, UTF-8] (sent again every few seconds);
// every other packet it sends goes unchanged to the other clients of its room.
// A client not heard from for 10 s is dropped.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace VoiceRelay
{
    public sealed class Relay
    {
        private sealed class Member
        {
            public string Room;
            public DateTime Seen;
        }

        private readonly Socket socket;
        private readonly Dictionary<EndPoint, Member> members = new Dictionary<EndPoint, Member>();
        private readonly Thread thread;
        private volatile bool stopped;

        public int Port { get; private set; }

        public static Relay Start(int port)
        {
            return new Relay(port);
        }

        private Relay(int port)
        {
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.Bind(new IPEndPoint(IPAddress.Loopback, port));
            Port = ((IPEndPoint)socket.LocalEndPoint).Port;
            thread = new Thread(Run) { IsBackground = true, Name = "VoiceRelay" };
            thread.Start();
        }

        public void Stop()
        {
            stopped = true;
            socket.Close();
            thread.Join(1000);
        }

        private void Run()
        {
            byte[] buffer = new byte[2048];
            while (!stopped)
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int count;
                try { count = socket.ReceiveFrom(buffer, ref from); }
                catch (Exception) { continue; }
                if (count == 0)
                    continue;
                DateTime now = DateTime.UtcNow;
                Member sender;
                if (buffer[0] == 1)
                {
                    if (!members.TryGetValue(from, out sender))
                        members[from] = sender = new Member();
                    sender.Room = Encoding.UTF8.GetString(buffer, 1, count - 1);
                    sender.Seen = now;
                    continue;
                }
                if (!members.TryGetValue(from, out sender))
                    continue;
                sender.Seen = now;
                List<EndPoint> gone = new List<EndPoint>();
                foreach (KeyValuePair<EndPoint, Member> other in members)
                {
                    if (now - other.Value.Seen > TimeSpan.FromSeconds(10))
                        gone.Add(other.Key);
                    else if (other.Value != sender && other.Value.Room == sender.Room)
                    {
                        try { socket.SendTo(buffer, 0, count, SocketFlags.None, other.Key); }
                        catch (Exception) { }
                    }
                }
                foreach (EndPoint key in gone)
                    members.Remove(key);
            }
        }

        // VoiceRelay [port | path of ccvoice_v4.cfg]: the port is the one on the
        // settings file's first line (host:port), 18557 when there is none.
        public static void Main(string[] args)
        {
            string arg = args.Length > 0 ? args[0] : "ccvoice_v4.cfg";
            int port;
            if (!int.TryParse(arg, out port))
            {
                string line = File.Exists(arg) ? File.ReadAllLines(arg)[0].Trim() : "";
                if (!int.TryParse(line.Substring(line.LastIndexOf(':') + 1), out port))
                    port = 18557;
            }
            Relay relay = Start(port);
            Console.WriteLine("voice relay on 127.0.0.1:" + relay.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
