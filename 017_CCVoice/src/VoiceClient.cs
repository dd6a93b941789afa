using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CCVoice
{
    // Push-to-talk voice over UDP. The voice server's host:port is the first line of
    // ccvoice_v4.cfg beside the game's assemblies. Packets:
    //   [1][room, UTF-8]                                   join (repeated as keep-alive)
    //   [2][actor i32][auth i32][codec][seq u32][ts u32][payload]   a 20 ms frame; no payload: released
    // The server hands each one to the other players of the same room unchanged.
    public sealed class VoiceClient : MonoBehaviour
    {
        private const int SampleRate = 12000;
        private const int FrameSamples = 240;
        private const int FrameDurationMs = 20;
        private const int Bitrate = 16000;
        private const int HeaderBytes = 18;
        private const byte CodecOpus20 = 2;
        private const float SpeakerIdleSeconds = 30f;
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static |
            BindingFlags.Public | BindingFlags.NonPublic;

        private static readonly Dictionary<string, Type> types = new Dictionary<string, Type>();
        private static MethodInfo managerInstance;
        private static FieldInfo playersField;
        private static FieldInfo localField;
        private static FieldInfo playerIdField;
        private static MethodInfo playerAuth;
        private static MethodInfo playerName;

        public bool localPushToTalk;
        public float networkStartAt;

        private readonly Dictionary<long, CCVoiceSpeaker> speakers = new Dictionary<long, CCVoiceSpeaker>();
        private readonly float[] frame = new float[FrameSamples];
        private readonly byte[] encoded = new byte[200];
        private readonly byte[] received = new byte[2048];
        private Socket socket;
        private float nextOpenAt;
        private float nextHelloAt;
        private AudioClip microphone;
        private int microphoneRead;
        private int frameFill;
        private IntPtr encoder;
        private bool encoderFailed;
        private uint sequence;
        private uint timestamp;
        private int localActor;
        private int localAuth;

        private void Start()
        {
            Open();
        }

        private void Update()
        {
            float now = Time.realtimeSinceStartup;
            if (socket == null)
            {
                if (now < nextOpenAt)
                    return;
                nextOpenAt = now + 2f;
                if (!Open())
                    return;
            }
            if (now >= nextHelloAt)
            {
                nextHelloAt = now + 2f;
                Hello();
                Sweep(now);
            }

            bool talking = VoiceRuntimeSettings.Enabled &&
                Input.GetKey(VoiceRuntimeSettings.MicrophoneKeyCode);
            if (!talking && localPushToTalk)
                Send(0, null, 0);
            localPushToTalk = talking;
            if (!VoicePrefs.MicSkip(talking))
                Capture();
            Receive();
        }

        private void OnGUI()
        {
            int row = 0;
            foreach (CCVoiceSpeaker speaker in speakers.Values)
            {
                if (speaker != null && speaker.DrawIcon(null, row))
                    row++;
            }
            if (localPushToTalk)
                DrawVoiceListRow(null, GetLocalDisplayName(), row, true);
        }

        private void OnDestroy()
        {
            OpusCodecNative.DestroyEncoder(ref encoder);
            if (microphone != null)
                Microphone.End(null);
            if (socket != null)
                socket.Close();
            socket = null;
        }

        private bool Open()
        {
            string path = Path.Combine(Path.GetDirectoryName(typeof(VoiceClient).Assembly.Location),
                "ccvoice_v4.cfg");
            try
            {
                if (!File.Exists(path))
                    return false;
                string address = File.ReadAllLines(path)[0].Trim();
                int colon = address.LastIndexOf(':');
                string host = address.Substring(0, colon);
                IPAddress ip;
                if (!IPAddress.TryParse(host, out ip))
                    ip = Array.Find(Dns.GetHostAddresses(host),
                        a => a.AddressFamily == AddressFamily.InterNetwork);
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                socket.Blocking = false;
                socket.Connect(new IPEndPoint(ip, int.Parse(address.Substring(colon + 1))));
                networkStartAt = Mathf.Max(Time.realtimeSinceStartup, 0.001f);
                Debug.Log("CCVoice voice server " + address);
                return true;
            }
            catch (Exception ex)
            {
                Debug.Log("CCVoice voice server not opened: " + ex.Message);
                if (socket != null)
                    socket.Close();
                socket = null;
                return false;
            }
        }

        private void Hello()
        {
            object local = LocalPlayer();
            localActor = local != null ? (int)playerIdField.GetValue(local) : 0;
            localAuth = GetLocalAuthIdForTabControls();
            byte[] room = Encoding.UTF8.GetBytes(SceneManager.GetActiveScene().name ?? "");
            byte[] packet = new byte[1 + room.Length];
            packet[0] = 1;
            Buffer.BlockCopy(room, 0, packet, 1, room.Length);
            Transmit(packet);
        }

        private void Capture()
        {
            if (microphone == null)
            {
                microphone = Microphone.Start(null, true, 1, SampleRate);
                if (microphone == null)
                    return;
            }
            int position = Microphone.GetPosition(null);
            if (VoicePrefs.MicWoke())
            {
                microphoneRead = VoicePrefs.Synced(microphoneRead, position);
                frameFill = 0;
                timestamp = Math.Max(timestamp, (uint)(Time.realtimeSinceStartup * 1000f));
            }
            int length = microphone.samples;
            int available = (position - microphoneRead + length) % length;
            if (position < 0 || available == 0)
                return;
            float[] data = new float[available];
            microphone.GetData(data, microphoneRead);
            microphoneRead = position;
            for (int i = 0; i < data.Length; i++)
            {
                frame[frameFill++] = data[i];
                if (frameFill < FrameSamples)
                    continue;
                frameFill = 0;
                SendFrame();
            }
        }

        private void SendFrame()
        {
            if (encoder == IntPtr.Zero)
            {
                if (encoderFailed)
                    return;
                try
                {
                    encoder = OpusCodecNative.CreateEncoder(SampleRate, Bitrate);
                    Debug.Log("CCVoice Opus encoder ready " + OpusCodecNative.Version());
                }
                catch (Exception ex)
                {
                    encoderFailed = true;
                    Debug.Log("CCVoice Opus encoder unavailable: " + ex.Message);
                    return;
                }
            }
            int count = OpusCodecNative.Encode(encoder, frame, FrameSamples, encoded);
            if (count > 0)
                Send(CodecOpus20, encoded, count);
            timestamp += FrameDurationMs;
        }

        private void Send(byte codec, byte[] payload, int count)
        {
            byte[] packet = new byte[HeaderBytes + count];
            packet[0] = 2;
            Put(packet, 1, (uint)localActor);
            Put(packet, 5, (uint)localAuth);
            packet[9] = codec;
            Put(packet, 10, sequence++);
            Put(packet, 14, timestamp);
            if (count > 0)
                Buffer.BlockCopy(payload, 0, packet, HeaderBytes, count);
            Transmit(packet);
        }

        private void Transmit(byte[] packet)
        {
            try
            {
                socket.Send(packet);
            }
            catch (SocketException)
            {
            }
        }

        private static void Put(byte[] packet, int offset, uint value)
        {
            for (int i = 0; i < 4; i++)
                packet[offset + i] = (byte)(value >> (8 * i));
        }

        private void Receive()
        {
            while (socket != null && socket.Available > 0)
            {
                int count;
                try
                {
                    count = socket.Receive(received);
                }
                catch (SocketException)
                {
                    return;
                }
                if (count < HeaderBytes || received[0] != 2)
                    continue;
                int actor = BitConverter.ToInt32(received, 1);
                int auth = BitConverter.ToInt32(received, 5);
                uint seq = BitConverter.ToUInt32(received, 10);
                uint ts = BitConverter.ToUInt32(received, 14);
                CCVoiceSpeaker speaker = SpeakerFor(actor, auth);
                speaker.SetPushToTalk(count > HeaderBytes);
                if (received[9] == CodecOpus20)
                    speaker.EnqueueOpus(seq, ts, received, HeaderBytes, count - HeaderBytes);
                else if (count > HeaderBytes)
                    speaker.EnqueueMuLaw(seq, ts, received, HeaderBytes, count - HeaderBytes);
            }
        }

        private CCVoiceSpeaker SpeakerFor(int actor, int auth)
        {
            long key = ((long)actor << 32) | (uint)auth;
            CCVoiceSpeaker speaker;
            if (speakers.TryGetValue(key, out speaker) && speaker != null)
                return speaker;
            GameObject node = new GameObject("CCVoiceSpeaker " + actor + "/" + auth);
            node.transform.parent = transform;
            speaker = node.AddComponent<CCVoiceSpeaker>();
            speaker.SetIdentity(actor, auth, NameOf(FindPlayer(actor, auth)));
            speakers[key] = speaker;
            return speaker;
        }

        private void Sweep(float now)
        {
            foreach (long key in new List<long>(speakers.Keys))
            {
                CCVoiceSpeaker speaker = speakers[key];
                if (speaker != null && !speaker.IsIdle(now, SpeakerIdleSeconds))
                {
                    speaker.SetIdentity(speaker.ActorId, speaker.AuthId,
                        NameOf(FindPlayer(speaker.ActorId, speaker.AuthId)) ?? speaker.DisplayName);
                    continue;
                }
                speakers.Remove(key);
                if (speaker != null)
                {
                    speaker.Shutdown();
                    Destroy(speaker.gameObject);
                }
            }
        }

        public string GetLocalDisplayName()
        {
            return NameOf(LocalPlayer()) ?? "";
        }

        public static void DrawVoiceListRow(Texture2D icon, string name, int index, bool local)
        {
            if (index < 0)
                return;
            Rect rect = new Rect(10f, Screen.height * 0.25f + index * 26f, 240f, 24f);
            Color oldColor = GUI.color;
            GUI.color = local ? new Color(0.6f, 1f, 0.6f, 1f) : Color.white;
            if (icon != null)
            {
                GUI.DrawTexture(new Rect(rect.x, rect.y + 4f, 16f, 16f), icon);
                rect.x += 21f;
            }
            GUI.Label(rect, name);
            GUI.color = oldColor;
        }

        public static bool IsMuted(int authId, string name)
        {
            return !VoiceRuntimeSettings.Enabled || TabControls.IsVoiceMuted(authId, name);
        }

        public static float GetVoiceVolume(int authId, string name)
        {
            return VoiceRuntimeSettings.OutputVolume * TabControls.GetVolume(authId, name);
        }

        // G.711 mu-law byte to a sample in [-1, 1].
        public static float MuLawToLinear(byte value)
        {
            int u = ~value & 0xFF;
            int magnitude = (((u & 0x0F) << 3) + 0x84) << ((u & 0x70) >> 4);
            return ((u & 0x80) != 0 ? 0x84 - magnitude : magnitude - 0x84) / 32768f;
        }

        public static Transform FindActorTransform(int actorId, int authId)
        {
            Component player = FindPlayer(actorId, authId) as Component;
            return player != null ? player.transform : null;
        }

        public static int GetLocalAuthIdForTabControls()
        {
            object local = LocalPlayer();
            return local != null ? (int)playerAuth.Invoke(local, null) : 0;
        }

        public static Type FindType(string name)
        {
            Type type;
            if (types.TryGetValue(name, out type))
                return type;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                type = assembly.GetType(name, false);
                if (type != null)
                {
                    types[name] = type;
                    return type;
                }
            }
            return null;
        }

        // The game's players: PlayerManager.get_Instance().Players (actor id -> CombatPlayer)
        // and .LocalPlayer; CombatPlayer.playerID, get_AuthID(), get_Name().
        private static object Manager()
        {
            if (managerInstance == null)
            {
                Type manager = FindType("PlayerManager");
                Type player = FindType("CombatPlayer");
                if (manager == null || player == null)
                    return null;
                playersField = manager.GetField("Players", Any);
                localField = manager.GetField("LocalPlayer", Any);
                playerIdField = player.GetField("playerID", Any);
                playerAuth = player.GetMethod("get_AuthID", Any, null, Type.EmptyTypes, null);
                playerName = player.GetMethod("get_Name", Any, null, Type.EmptyTypes, null);
                if (playersField == null || localField == null || playerIdField == null ||
                    playerAuth == null || playerName == null)
                    return null;
                managerInstance = manager.GetMethod("get_Instance", Any, null, Type.EmptyTypes, null);
                if (managerInstance == null)
                    return null;
            }
            UnityEngine.Object instance = managerInstance.Invoke(null, null) as UnityEngine.Object;
            return instance != null ? instance : null;
        }

        private static object LocalPlayer()
        {
            object manager = Manager();
            UnityEngine.Object local = manager != null ? localField.GetValue(manager) as UnityEngine.Object : null;
            return local != null ? local : null;
        }

        private static object FindPlayer(int actorId, int authId)
        {
            object manager = Manager();
            IDictionary players = manager != null ? playersField.GetValue(manager) as IDictionary : null;
            if (players == null)
                return null;
            UnityEngine.Object found = players.Contains(actorId) ? players[actorId] as UnityEngine.Object : null;
            if (found == null && authId > 0)
            {
                foreach (object player in players.Values)
                {
                    UnityEngine.Object candidate = player as UnityEngine.Object;
                    if (candidate != null && (int)playerAuth.Invoke(candidate, null) == authId)
                        found = candidate;
                }
            }
            return found != null ? found : null;
        }

        private static string NameOf(object player)
        {
            return player != null ? playerName.Invoke(player, null) as string : null;
        }
    }
}
