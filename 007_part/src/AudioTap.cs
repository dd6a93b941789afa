using System;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Captures the game's audible mix into a 16-bit wav.
/// A tap sits on every audio listener and only the active one records.
/// Mute clears the output after it has been captured.
/// </summary>
public class AudioTap : MonoBehaviour
{
    public static volatile bool On;
    public static volatile bool Mute;
    public static volatile AudioTap Active;
    static readonly MemoryStream buf = new MemoryStream();
    static readonly object gate = new object();
    public static int Rate = 48000;
    public static int Channels = 2;
    static double dspStart;

    public static void Begin()
    {
        lock (gate) buf.SetLength(0);
        dspStart = AudioSettings.dspTime;
        On = true;
    }

    public static float Seconds()
    {
        lock (gate) return Rate > 0 && Channels > 0 ? buf.Length / 2f / Channels / Rate : 0;
    }

    void OnAudioFilterRead(float[] data, int channels)
    {
        if (On && ReferenceEquals(this, Active))
        {
            Channels = channels;
            byte[] pcm = new byte[data.Length * 2];
            for (int i = 0; i < data.Length; i++)
            {
                float v = data[i];
                if (v > 1f) v = 1f; else if (v < -1f) v = -1f;
                short s = (short)(v * 32767f);
                pcm[2 * i] = (byte)s;
                pcm[2 * i + 1] = (byte)(s >> 8);
            }
            // Each block is placed by dspTime since Begin, so gaps are padded with
            // silence and the stream stays in step with real time.
            long at = (long)((AudioSettings.dspTime - dspStart) * Rate) * channels * 2;
            if (at < 0) at = 0;
            lock (gate)
            {
                if (buf.Length < at)
                {
                    buf.Position = buf.Length;
                    byte[] gap = new byte[at - buf.Length];
                    buf.Write(gap, 0, gap.Length);
                }
                if (buf.Length <= at + pcm.Length / 2) { buf.Position = at; buf.Write(pcm, 0, pcm.Length); }
            }
        }
        if (Mute) Array.Clear(data, 0, data.Length);
    }

    public static void WriteWav(string path)
    {
        byte[] pcm;
        lock (gate) pcm = buf.ToArray();
        using (BinaryWriter w = new BinaryWriter(File.Create(path)))
        {
            w.Write(Encoding.ASCII.GetBytes("RIFF"));
            w.Write(36 + pcm.Length);
            w.Write(Encoding.ASCII.GetBytes("WAVE"));
            w.Write(Encoding.ASCII.GetBytes("fmt "));
            w.Write(16);
            w.Write((short)1);
            w.Write((short)Channels);
            w.Write(Rate);
            w.Write(Rate * Channels * 2);
            w.Write((short)(Channels * 2));
            w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data"));
            w.Write(pcm.Length);
            w.Write(pcm);
        }
    }
}
