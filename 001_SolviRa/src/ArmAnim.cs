using System.Collections.Generic;
using UnityEngine;

namespace SolviRa
{
    /// <summary>
    /// Clan emblems of ours as the arms list names them: per emblem its 64 and 100 px
    /// picture versions, fetched and cached by the emblem pictures. An emblem with frames
    /// is a strip of square frames, top to bottom; its callers (the shop, the TAB board)
    /// get the frame of the moment, the others the still picture.
    /// </summary>
    internal static class ArmAnim
    {
        internal static readonly Dictionary<int, string[]> Known = new Dictionary<int, string[]>();
        private static readonly Dictionary<int, Texture2D[]> strips = new Dictionary<int, Texture2D[]>();
        private const float Fps = 8f;
        private static int step;

        internal static void Versions(List<int> ids, List<string> small, List<string> big)
        {
            for (int i = 0; i < ids.Count; i++)
                Known[ids[i]] = new[] { i < small.Count ? small[i] : "", i < big.Count ? big[i] : "" };
        }

        internal static void Tick(float now, bool inMenu) { step = (int)(now * Fps); }

        internal static Texture Icon(int id) { return Picture(id, 1); }

        public static Texture2D Tab(int id) { return Picture(id, 0); }

        internal static bool Settled(int id)
        {
            Texture2D[] strip;
            return !Known.ContainsKey(id) || !ArmPictures.Coming(id) && !strips.TryGetValue(id, out strip);
        }

        // The emblem's picture (a bare 16-digit version names our own address), or its frame of the moment.
        private static Texture2D Picture(int id, int size)
        {
            string[] v;
            if (!Known.TryGetValue(id, out v) || v[size].Length == 0) return null;
            string a = v[size].Length == 16 && v[size].IndexOf('/') < 0 ? "/api/game/clan/arm-image/" + id + ".png?v=" + v[size] : v[size];
            Texture2D pic = ArmPictures.Get(id, a) as Texture2D;
            if (pic == null || pic.width <= 0 || pic.height <= pic.width || pic.height % pic.width != 0) return pic;
            int n = pic.height / pic.width, f = step % n, w = pic.width;
            Texture2D[] strip;
            if (!strips.TryGetValue(id, out strip) || strip.Length != n) strips[id] = strip = new Texture2D[n];
            if (strip[f] == null)
            {
                strip[f] = new Texture2D(w, w, TextureFormat.RGBA32, false);
                strip[f].SetPixels(pic.GetPixels(0, pic.height - (f + 1) * w, w, w));
                strip[f].Apply();
            }
            return strip[f];
        }

        // A PNG whose header gives both sides within max.
        internal static bool PngWithin(byte[] b, int max)
        {
            if (b.Length < 24 || b[0] != 0x89 || b[1] != 'P' || b[2] != 'N' || b[3] != 'G' || b[12] != 'I' || b[13] != 'H' || b[14] != 'D' || b[15] != 'R') return false;
            int w = b[16] << 24 | b[17] << 16 | b[18] << 8 | b[19], h = b[20] << 24 | b[21] << 16 | b[22] << 8 | b[23];
            return w > 0 && h > 0 && w <= max && h <= max;
        }
    }
}
