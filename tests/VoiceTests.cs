// 017's voice loop: push-to-talk capture, Opus, the relay, one speaker per talking player.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CCVoice;
using UnityEngine;
using VoiceRelay;
using Xunit;

public class VoiceTests
{
    [Fact]
    public void RelayForwardsToTheOtherPlayersOfTheSameRoomOnly()
    {
        Relay relay = Relay.Start(0);
        try
        {
            Socket a = Join(relay.Port, "Arena"), b = Join(relay.Port, "Arena"), c = Join(relay.Port, "Desert");
            Thread.Sleep(100);
            byte[] voice = { 2, 7, 0, 0, 0, 1, 2, 3 };
            a.Send(voice);
            Assert.Equal(voice, Take(b));
            Assert.Null(Take(c));
            Assert.Null(Take(a));
        }
        finally
        {
            relay.Stop();
        }
    }

    [Fact]
    public void TheListenerPlaysWhatTheTalkerSaysIntoTheMicrophone()
    {
        bool shown;
        float[] played = Talk(true, out shown);
        Assert.NotNull(played);
        Assert.True(shown, "the talker's row was not drawn");
        float loud = 0f;
        int crossings = 0;
        for (int i = 1; i < played.Length; i++)
        {
            loud = Math.Max(loud, Math.Abs(played[i]));
            if ((played[i - 1] < 0f) != (played[i] < 0f))
                crossings++;
        }
        Assert.True(loud > 0.2f, "peak " + loud);
        // 440 Hz for 0.4 s: about 350 sign changes, whatever silence surrounds it.
        Assert.InRange(crossings, 250, 450);
    }

    [Fact]
    public void NothingIsSentWithoutThePushToTalkKey()
    {
        bool shown;
        Assert.Null(Talk(false, out shown));
    }

    // Two clients through the relay: the runtime's own (the listener) and a talker.
    // What the microphone gets while the talker holds V (or not) goes out; the
    // listener's speaker under the runtime's root plays it and the listener draws the
    // talker's row ("Voice": no game here to name the player). Returns what played.
    private static float[] Talk(bool holdKey, out bool shown)
    {
        shown = false;
        Relay relay = Relay.Start(0);
        string folder = Path.Combine(Path.GetTempPath(), "voice-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(typeof(VoiceClient).Assembly.Location), "ccvoice_v4.cfg"),
            "127.0.0.1:" + relay.Port + "\nhttp://127.0.0.1:5000/api/game/voice/ticket\n");
        try
        {
            StandIn.Reset();
            StandIn.DataFolder = folder;
            CCVoice.Runtime.Ensure();
            GameObject root = GameObject.Find("CCVoice.Runtime");
            VoiceClient listener = root.GetComponent<VoiceClient>();
            VoiceClient talker = new GameObject("talker").AddComponent<VoiceClient>();
            StandIn.Frames(2);
            Assert.True(listener.networkStartAt > 0f && talker.networkStartAt > 0f);
            Thread.Sleep(100);

            listener.enabled = false;
            if (holdKey)
                StandIn.Press(KeyCode.V);
            StandIn.Frame();
            float[] tone = new float[4800];
            for (int i = 0; i < tone.Length; i++)
                tone[i] = 0.5f * (float)Math.Sin(2 * Math.PI * 440 * i / 12000.0);
            StandIn.FeedMicrophone(tone);
            StandIn.Frames(3);
            Assert.Equal(holdKey, talker.localPushToTalk);
            StandIn.Release(KeyCode.V);
            StandIn.Frame();
            Thread.Sleep(200);

            talker.enabled = false;
            listener.enabled = true;
            StandIn.Frames(20);
            shown = StandIn.Screen.Exists(d => d.Kind == "Label" && d.Text == "Voice");
            StandIn.Frames(70);
            CCVoiceSpeaker speaker = root.GetComponentInChildren<CCVoiceSpeaker>();
            if (speaker == null)
                return null;
            return speaker.GetComponent<AudioSource>().Played.ToArray();
        }
        finally
        {
            CCVoice.Runtime.Stop();
            StandIn.Reset();
            relay.Stop();
        }
    }

    private static Socket Join(int port, string room)
    {
        Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        socket.Connect(new IPEndPoint(IPAddress.Loopback, port));
        socket.ReceiveTimeout = 300;
        byte[] name = Encoding.UTF8.GetBytes(room);
        byte[] hello = new byte[1 + name.Length];
        hello[0] = 1;
        name.CopyTo(hello, 1);
        socket.Send(hello);
        return socket;
    }

    private static byte[] Take(Socket socket)
    {
        byte[] buffer = new byte[2048];
        try
        {
            int count = socket.Receive(buffer);
            Array.Resize(ref buffer, count);
            return buffer;
        }
        catch (SocketException)
        {
            return null;
        }
    }
}
