// 017's voice loop: push-to-talk capture, Opus, the relay, one speaker per talking player.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using CCVoice;
using UnityEngine;
using VoiceRelay;
using Xunit;

public class VoiceTests : Tests.Run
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

    [Fact]
    public void AChangeToTheMirrorFileIsTakenASecondLater()
    {
        FieldInfo path = typeof(CCVoice.Runtime).Assembly.GetType("CCVoice.VoicePrefs", true).GetField("_mirror", BindingFlags.NonPublic | BindingFlags.Static);
        object kept = path.GetValue(null);
        string mirror = Path.Combine(Dir, "cc_voice_settings.ini");
        path.SetValue(null, mirror);
        try
        {
            PlayerPrefs.SetFloat("cc.voice.volume", 0.5f);
            PlayerPrefs.SetInt("cc.voice.microphone", (int)KeyCode.B);
            CCVoice.Runtime.SaveOptionsFromPlayerPrefs();
            File.WriteAllText(mirror, "enabled=1\nvolume=0.25\nmicrophone=" + (int)KeyCode.C + "\n");
            StandIn.Frame(1.5f);
            CCVoice.Runtime.CaptureOptionsInput();
            Assert.Equal(0.25f, PlayerPrefs.GetFloat("cc.voice.volume"));
            Assert.Equal((int)KeyCode.C, PlayerPrefs.GetInt("cc.voice.microphone"));
        }
        finally
        {
            path.SetValue(null, kept);
        }
    }

    // Two players through the host's relay: this host (the listener; entering the battle starts
    // its voice module) and a second host process (the talker), whose microphone gets a 440 Hz
    // tone while it holds V (or not). The listener's speaker under the voice root plays what
    // came and the listener draws the talker's row. Returns what played.
    private float[] Talk(bool holdKey, out bool shown)
    {
        CCVoice.Runtime.Stop();
        Host.Program.Open(Data);
        Host.Program.Run("battle enter");
        GameObject root = GameObject.Find("CCVoice.Runtime");
        Assert.True(root.GetComponent<VoiceClient>().networkStartAt > 0f);

        byte[] tone = new byte[4800 * 4];
        for (int i = 0; i < tone.Length / 4; i++)
            BitConverter.GetBytes(0.5f * (float)Math.Sin(2 * Math.PI * 440 * i / 12000.0)).CopyTo(tone, i * 4);
        File.WriteAllBytes(Path.Combine(Dir, "tone"), tone);
        File.WriteAllLines(Path.Combine(Dir, "talk"), new[] { "battle enter", holdKey ? "press V" : "frames 1",
            "mic " + Path.Combine(Dir, "tone"), "frames 3", "release V", "quit" });
        ProcessStartInfo start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            WorkingDirectory = Dir,
            UseShellExecute = false,
            RedirectStandardOutput = true,
        };
        start.ArgumentList.Add(typeof(Host.Program).Assembly.Location);
        foreach (string arg in new[] { "--data", Path.Combine(Dir, "talker"), "--script", Path.Combine(Dir, "talk") })
            start.ArgumentList.Add(arg);
        start.Environment["XDG_DATA_HOME"] = Dir;
        Process talker = Process.Start(start);
        StringBuilder said = new StringBuilder();
        talker.OutputDataReceived += (o, e) => { lock (said) said.AppendLine(e.Data); };
        talker.BeginOutputReadLine();
        bool seen = false;   // the talker's frames pass real time: its row may show while it talks
        Assert.True(Until(() => { seen |= StandIn.Screen.Exists(d => d.Kind == "Label" && d.Text == "Voice"); return talker.HasExited; }, 60), "the talker did not finish: " + said);

        StandIn.Frames(20);
        shown = seen || StandIn.Screen.Exists(d => d.Kind == "Label" && d.Text == "Voice");
        StandIn.Frames(70);
        CCVoiceSpeaker speaker = root.GetComponentInChildren<CCVoiceSpeaker>();
        return speaker == null ? null : speaker.GetComponent<AudioSource>().Played.ToArray();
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
