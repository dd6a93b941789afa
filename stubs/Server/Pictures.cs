// Stands in for the game's web server's files: pictures (PNG) and sounds (16-bit WAV) drawn from
// their names, so the same address always gives the same bytes and a version hash can be checked.
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace Server
{
    static class Pictures
    {
        static uint[] crcTable;

        static uint Crc(byte[] b, int from, int count)
        {
            if (crcTable == null)
            {
                var t = new uint[256];
                for (uint n = 0; n < 256; n++) { uint c = n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1; t[n] = c; }
                crcTable = t;
            }
            uint x = 0xFFFFFFFF;
            for (int i = from; i < from + count; i++) x = crcTable[(x ^ b[i]) & 0xFF] ^ (x >> 8);
            return x ^ 0xFFFFFFFF;
        }

        static void Chunk(Stream o, string type, byte[] data)
        {
            var b = new byte[data.Length + 12];
            b[0] = (byte)(data.Length >> 24); b[1] = (byte)(data.Length >> 16); b[2] = (byte)(data.Length >> 8); b[3] = (byte)data.Length;
            Encoding.ASCII.GetBytes(type, 0, 4, b, 4);
            Array.Copy(data, 0, b, 8, data.Length);
            uint c = Crc(b, 4, data.Length + 4);
            b[b.Length - 4] = (byte)(c >> 24); b[b.Length - 3] = (byte)(c >> 16); b[b.Length - 2] = (byte)(c >> 8); b[b.Length - 1] = (byte)c;
            o.Write(b, 0, b.Length);
        }

        // A side x side RGBA picture: a disc in a colour taken from the name, on a darker ground.
        internal static byte[] Png(string name, int side)
        {
            byte[] h = SHA256.HashData(Encoding.UTF8.GetBytes(name));
            var raw = new MemoryStream();
            for (int y = 0; y < side; y++)
            {
                raw.WriteByte(0);
                for (int x = 0; x < side; x++)
                {
                    float dx = x - side / 2f, dy = y - side / 2f;
                    bool inside = dx * dx + dy * dy < side * side / 5f;
                    raw.WriteByte(inside ? h[0] : (byte)(h[0] / 3)); raw.WriteByte(inside ? h[1] : (byte)(h[1] / 3));
                    raw.WriteByte(inside ? h[2] : (byte)(h[2] / 3)); raw.WriteByte(255);
                }
            }
            var packed = new MemoryStream();
            using (var z = new ZLibStream(packed, CompressionLevel.Optimal, true)) raw.WriteTo(z);
            var o = new MemoryStream();
            o.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var ihdr = new byte[13];
            ihdr[2] = (byte)(side >> 8); ihdr[3] = (byte)side; ihdr[6] = (byte)(side >> 8); ihdr[7] = (byte)side;
            ihdr[8] = 8; ihdr[9] = 6;
            Chunk(o, "IHDR", ihdr);
            Chunk(o, "IDAT", packed.ToArray());
            Chunk(o, "IEND", new byte[0]);
            return o.ToArray();
        }

        // A short mono 16-bit tone whose pitch comes from the name.
        internal static byte[] Wav(string name)
        {
            const int rate = 22050;
            int n = rate / 3, freq = 220 + SHA256.HashData(Encoding.UTF8.GetBytes(name))[0] * 3;
            var o = new MemoryStream();
            var w = new BinaryWriter(o);
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + n * 2); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(n * 2);
            for (int i = 0; i < n; i++) w.Write((short)(Math.Sin(2 * Math.PI * freq * i / rate) * 8000 * (n - i) / n));
            w.Flush();
            return o.ToArray();
        }

        // Site pictures named by their own SHA-256 (enhancer icons): made once, kept to be served.
        static readonly System.Collections.Generic.Dictionary<string, byte[]> bySha = new System.Collections.Generic.Dictionary<string, byte[]>();

        internal static string IconUrl(string name)
        {
            byte[] b = Png(name, 64);
            string sha = Convert.ToHexString(SHA256.HashData(b)).ToLowerInvariant();
            lock (bySha) bySha[sha] = b;
            return "https://assets.example/api/game/bank/asset/" + sha + ".png";
        }

        internal static byte[] Asset(string file)
        {
            byte[] b;
            lock (bySha) if (file.EndsWith(".png") && bySha.TryGetValue(file.Substring(0, file.Length - 4), out b)) return b;
            return Png("asset:" + file, 64);
        }

        internal static byte[] Arm(int id) { return Png("arm" + id, 64); }

        // The address a clan emblem is listed under: its path and the first 8 bytes of its SHA-256.
        internal static string ArmAddress(int id) { return "/api/game/clan/arm-image/" + id + ".png?v=" + Version(Arm(id)); }
        internal static string Version(byte[] b) { return Convert.ToHexString(SHA256.HashData(b), 0, 8).ToLowerInvariant(); }
    }
}
