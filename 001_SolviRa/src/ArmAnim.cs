using System.Collections.Generic;
using UnityEngine;

namespace SolviRa
{
    /// <summary>
    /// Clan emblems of ours as the arms list names them: per emblem its 64 and 100 px
    /// picture versions. No emblem here carries frames, so every emblem is settled and
    /// its callers (the shop, the TAB board) draw the still picture.
    /// </summary>
    internal static class ArmAnim
    {
        internal static readonly Dictionary<int, string[]> Known = new Dictionary<int, string[]>();

        internal static void Versions(List<int> ids, List<string> small, List<string> big)
        {
            for (int i = 0; i < ids.Count; i++)
                Known[ids[i]] = new[] { i < small.Count ? small[i] : "", i < big.Count ? big[i] : "" };
        }

        internal static void Tick(float now, bool inMenu) { }

        internal static Texture Icon(int id) { return Tab(id); }

        public static Texture2D Tab(int id) { return null; }

        internal static bool Settled(int id) { return true; }

        // A PNG whose header gives both sides within max.
        internal static bool PngWithin(byte[] b, int max)
        {
            if (b.Length < 24 || b[0] != 0x89 || b[1] != 'P' || b[2] != 'N' || b[3] != 'G' || b[12] != 'I' || b[13] != 'H' || b[14] != 'D' || b[15] != 'R') return false;
            int w = b[16] << 24 | b[17] << 16 | b[18] << 8 | b[19], h = b[20] << 24 | b[21] << 16 | b[22] << 8 | b[23];
            return w > 0 && h > 0 && w <= max && h <= max;
        }
    }
}
