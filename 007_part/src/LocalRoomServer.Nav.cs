using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

// The rest of the map geometry (rays through boxes and triangles) and of the
// navigation grid (its loader, links, walls, spans, path search scratch,
// tactical points and areas).
public partial class LocalRoomServer
{
    sealed partial class Geo
    {
        public float MinY, MaxY;

        public bool Clear(float ax, float ay, float az, float bx, float by, float bz)
        {
            float dx = bx - ax, dy = by - ay, dz = bz - az;
            return Free(ax, ay, az, bx, by, bz, true) >= (float)Math.Sqrt(dx * dx + dy * dy + dz * dz) - 0.01f;
        }

        // Distance from a towards b to the first solid (the whole length when none); shots pass what bullets pass.
        public float Free(float ax, float ay, float az, float bx, float by, float bz, bool shot)
        {
            float dx = bx - ax, dy = by - ay, dz = bz - az;
            float len = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
            if (nodes == 0 || len < 1e-6f) return len;
            float ix = 1f / (dx == 0 ? 1e-12f : dx), iy = 1f / (dy == 0 ? 1e-12f : dy), iz = 1f / (dz == 0 ? 1e-12f : dz);
            float best = 1f;
            Stack<int> st = new Stack<int>();
            st.Push(0);
            while (st.Count > 0)
            {
                int n = st.Pop();
                if (!SlabBox(nLo, nHi, n * 3, ax, ay, az, ix, iy, iz, best)) continue;
                if (nodeL[n] >= 0) { st.Push(nodeL[n]); st.Push(nodeR[n]); continue; }
                for (int i = nodeFirst[n]; i < nodeFirst[n] + nodeCount[n]; i++)
                {
                    int p = prim[i];
                    if (Skip(p, shot) || !SlabBox(Lo, Hi, p * 3, ax, ay, az, ix, iy, iz, best)) continue;
                    float t = p < NB ? BoxHit(p, ax, ay, az, dx, dy, dz) : TriHit(p - NB, ax, ay, az, dx, dy, dz);
                    if (t >= 0f && t < best) best = t;
                }
            }
            return best * len;
        }

        bool Skip(int p, bool shot)
        {
            if (shot && (Bul[p] & 1) != 0 || Strict && (Bul[p] & 2) != 0) return true;
            return p < NB && p >= NB - ND && DoorOpen(p);
        }

        // The box in its own frame is [-0.5, 0.5] on each axis.
        float BoxHit(int b, float ax, float ay, float az, float dx, float dy, float dz)
        {
            float px = ax - C[b * 3], py = ay - C[b * 3 + 1], pz = az - C[b * 3 + 2];
            float tIn = 0f, tOut = 1f;
            for (int r = 0; r < 3; r++)
            {
                int o = b * 9 + r * 3;
                float u = Inv[o] * px + Inv[o + 1] * py + Inv[o + 2] * pz, v = Inv[o] * dx + Inv[o + 1] * dy + Inv[o + 2] * dz;
                if (Math.Abs(v) < 1e-9f) { if (u < -0.5f || u > 0.5f) return -1f; continue; }
                float t0 = (-0.5f - u) / v, t1 = (0.5f - u) / v;
                if (t0 > t1) { float s = t0; t0 = t1; t1 = s; }
                tIn = Math.Max(tIn, t0); tOut = Math.Min(tOut, t1);
                if (tIn > tOut) return -1f;
            }
            return tIn;
        }

        float TriHit(int t, float ax, float ay, float az, float dx, float dy, float dz)
        {
            int o = t * 9;
            float e1x = V[o + 3], e1y = V[o + 4], e1z = V[o + 5], e2x = V[o + 6], e2y = V[o + 7], e2z = V[o + 8];
            float px = dy * e2z - dz * e2y, py = dz * e2x - dx * e2z, pz = dx * e2y - dy * e2x;
            float det = e1x * px + e1y * py + e1z * pz;
            if (Math.Abs(det) < 1e-9f) return -1f;
            float inv = 1f / det, sx = ax - V[o], sy = ay - V[o + 1], sz = az - V[o + 2];
            float u = (sx * px + sy * py + sz * pz) * inv;
            if (u < 0f || u > 1f) return -1f;
            float qx = sy * e1z - sz * e1y, qy = sz * e1x - sx * e1z, qz = sx * e1y - sy * e1x;
            float v = (dx * qx + dy * qy + dz * qz) * inv;
            if (v < 0f || u + v > 1f) return -1f;
            return (e2x * qx + e2y * qy + e2z * qz) * inv;
        }

        public bool InsideBox(float x, float y, float z)
        {
            if (nodes == 0) return false;
            Stack<int> st = new Stack<int>();
            st.Push(0);
            while (st.Count > 0)
            {
                int n = st.Pop();
                if (x < nLo[n * 3] || x > nHi[n * 3] || y < nLo[n * 3 + 1] || y > nHi[n * 3 + 1] || z < nLo[n * 3 + 2] || z > nHi[n * 3 + 2]) continue;
                if (nodeL[n] >= 0) { st.Push(nodeL[n]); st.Push(nodeR[n]); continue; }
                for (int i = nodeFirst[n]; i < nodeFirst[n] + nodeCount[n]; i++)
                {
                    int b = prim[i];
                    if (b >= NB || Skip(b, false)) continue;
                    bool inside = true;
                    for (int r = 0; r < 3 && inside; r++)
                    {
                        int o = b * 9 + r * 3;
                        inside = Math.Abs(Inv[o] * (x - C[b * 3]) + Inv[o + 1] * (y - C[b * 3 + 1]) + Inv[o + 2] * (z - C[b * 3 + 2])) <= 0.5f;
                    }
                    if (inside) return true;
                }
            }
            return false;
        }
    }

    private sealed partial class NavMap
    {
        public const float Jump = 4f;
        const float Step = 0.25f;                  // height quantum of floors, spans and walls
        public float OX, OZ, Cell = 2f, YMin, FeetOff;
        public int NX, NZ;
        public int[][] Floors, Spans;              // per column: floor heights; solid spans as lo, hi, solid
        public Geo G;
        public Dictionary<int, List<int>> Links = new Dictionary<int, List<int>>();
        public Dictionary<long, List<int>> Walls;  // cell pair -> quantised lo, hi pairs
        public Dictionary<int, ushort> Body;
        public bool[] Trap;
        public int Traps, Filled, Pruned, Cut, LinkCount, Added, Restored, WallCount, Areas;
        public bool Capped, Partial;
        public float[] TacP;                       // x, y, z per tactical point
        public Dictionary<int, List<int>> TacCells;
        byte[] tacFull, tacHalf;                   // octants with full and with half cover
        int[] area;
        int gen;
        int[] open, closed, from;
        float[] g;
        static readonly Dictionary<string, KeyValuePair<string, Dictionary<int, ushort>>> hosted = new Dictionary<string, KeyValuePair<string, Dictionary<int, ushort>>>();

        public float Y(int q) { return YMin + q * Step; }
        public int Q(float y) { return (int)Math.Round((y - YMin) / Step); }

        static float F(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }
        static long Pair(int a, int b) { return a < b ? (long)a << 32 | (uint)b : (long)b << 32 | (uint)a; }

        // A text file: "grid ox oz cell nx nz ymin", then floors "f ix0 iz0 ix1 iz1 y", solid spans
        // "s ix0 iz0 ix1 iz1 ylo yhi", thin walls "w ix iz jx jz ylo yhi" and jump links "l ax ay az bx by bz need peak".
        // The cut file lists floors "x y z" where the body touches a wall.
        public static NavMap Load(string nav, Geo geo, string cutFile)
        {
            NavMap n = new NavMap();
            n.G = geo;
            List<string[]> later = new List<string[]>();
            List<float>[] fl = null;
            List<int>[] sp = null;
            foreach (string line in File.ReadAllLines(nav))
            {
                string[] a = line.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (a.Length == 0 || a[0].StartsWith("#")) continue;
                if (a[0] == "grid")
                {
                    n.OX = F(a[1]); n.OZ = F(a[2]); n.Cell = F(a[3]); n.NX = int.Parse(a[4]); n.NZ = int.Parse(a[5]); n.YMin = F(a[6]);
                    fl = new List<float>[n.NX * n.NZ]; sp = new List<int>[n.NX * n.NZ];
                    continue;
                }
                if (a[0] == "l" || a[0] == "w") { later.Add(a); continue; }
                for (int ix = int.Parse(a[1]); ix <= int.Parse(a[3]); ix++)
                    for (int iz = int.Parse(a[2]); iz <= int.Parse(a[4]); iz++)
                    {
                        int c = ix * n.NZ + iz;
                        if (a[0] == "f") (fl[c] ?? (fl[c] = new List<float>())).Add(F(a[5]));
                        else if (a[0] == "s") (sp[c] ?? (sp[c] = new List<int>())).AddRange(new[] { n.Q(F(a[5])), n.Q(F(a[6])), 1 });
                    }
            }
            if (cutFile != null && File.Exists(cutFile))
                foreach (string line in File.ReadAllLines(cutFile))
                {
                    string[] a = line.Trim().Split(' ');
                    if (a.Length < 3) continue;
                    int c = n.Col(F(a[0]), F(a[2]));
                    if (c >= 0 && fl[c] != null && fl[c].RemoveAll(y => Math.Abs(y - F(a[1])) < 1f) > 0) { n.Cut++; n.CutList.Add((long)c << 32 | (uint)n.Q(F(a[1]))); }
                }
            // A single missing column whose four neighbours share one floor gets that floor.
            for (int ix = 1; ix < n.NX - 1; ix++)
                for (int iz = 1; iz < n.NZ - 1; iz++)
                {
                    int c = ix * n.NZ + iz;
                    if (fl[c] != null) continue;
                    List<float> w = fl[c - n.NZ], e = fl[c + n.NZ], s = fl[c - 1], t = fl[c + 1];
                    if (w == null || e == null || s == null || t == null) continue;
                    float y = w[0];
                    if (e.Exists(v => Math.Abs(v - y) < .5f) && s.Exists(v => Math.Abs(v - y) < .5f) && t.Exists(v => Math.Abs(v - y) < .5f))
                    { fl[c] = new List<float> { y }; n.Filled++; }
                }
            n.Floors = new int[n.NX * n.NZ][];
            n.Spans = new int[n.NX * n.NZ][];
            for (int c = 0; c < fl.Length; c++)
            {
                if (sp[c] != null) n.Spans[c] = sp[c].ToArray();
                if (fl[c] == null) continue;
                List<int> q = new List<int>();
                foreach (float y in fl[c])
                {
                    float x = n.OX + (c / n.NZ + .5f) * n.Cell, z = n.OZ + (c % n.NZ + .5f) * n.Cell;
                    // with geometry, a floor needs something solid under it
                    if (geo != null && geo.Free(x, y + .5f, z, x, y - 1f, z, false) > 1.49f) { n.Pruned++; continue; }
                    if (!q.Contains(n.Q(y)) && q.Count < 8) q.Add(n.Q(y));
                }
                q.Sort();
                if (q.Count == 0) continue;
                n.Floors[c] = q.ToArray();
                for (int ti = 0; ti < q.Count; ti++) n.Nodes.Add(c * 8 + ti);
            }
            foreach (string[] a in later)
            {
                if (a[0] == "w")
                {
                    if (n.Walls == null) n.Walls = new Dictionary<long, List<int>>();
                    long k = Pair(int.Parse(a[1]) * n.NZ + int.Parse(a[2]), int.Parse(a[3]) * n.NZ + int.Parse(a[4]));
                    List<int> l;
                    if (!n.Walls.TryGetValue(k, out l)) n.Walls[k] = l = new List<int>();
                    l.Add(n.Q(F(a[5]))); l.Add(n.Q(F(a[6])));
                    n.WallCount++;
                    continue;
                }
                int from = n.NodeAt(F(a[1]), F(a[3]), F(a[2]), 2f), to = n.NodeAt(F(a[4]), F(a[6]), F(a[5]), 2f);
                if (from < 0 || to < 0) continue;
                List<int> ln;
                if (!n.Links.TryGetValue(from, out ln)) n.Links[from] = ln = new List<int>();
                ln.Add(to);
                n.LinkInfo[(long)from << 32 | (uint)to] = new[] { F(a[7]), F(a[8]) };
                n.LinkCount++;
            }
            int size = n.NX * n.NZ * 8;
            n.open = new int[size]; n.closed = new int[size]; n.from = new int[size]; n.g = new float[size];
            n.MarkAreas();
            return n;
        }

        // Areas: the floors joined by steps within a jump either way, or by a link.
        void MarkAreas()
        {
            area = new int[NX * NZ * 8];
            for (int i = 0; i < area.Length; i++) area[i] = -1;
            Dictionary<int, List<int>> back = new Dictionary<int, List<int>>();
            foreach (KeyValuePair<int, List<int>> kv in Links)
                foreach (int b in kv.Value) { List<int> l; if (!back.TryGetValue(b, out l)) back[b] = l = new List<int>(); l.Add(kv.Key); }
            foreach (int root in Nodes)
            {
                if (area[root] >= 0) continue;
                Queue<int> q = new Queue<int>();
                area[root] = Areas; q.Enqueue(root);
                while (q.Count > 0)
                {
                    int a = q.Dequeue(), ac = a >> 3, ix = ac / NZ, iz = ac % NZ;
                    float ay = NY(a);
                    List<int> next = new List<int>(), l;
                    if (Links.TryGetValue(a, out l)) next.AddRange(l);
                    if (back.TryGetValue(a, out l)) next.AddRange(l);
                    for (int d = 0; d < 8; d++)
                    {
                        int nx = ix + DX[d], nz = iz + DZ[d];
                        if (nx < 0 || nz < 0 || nx >= NX || nz >= NZ) continue;
                        int c = nx * NZ + nz;
                        int[] f = Floors[c];
                        if (f == null) continue;
                        for (int ti = 0; ti < f.Length; ti++)
                            if (Math.Abs(Y(f[ti]) - ay) <= Jump && !WallAcross(ac, c, Math.Max(ay, Y(f[ti])))) next.Add(c * 8 + ti);
                    }
                    foreach (int b in next) if (area[b] < 0) { area[b] = Areas; q.Enqueue(b); }
                }
                Areas++;
            }
        }

        public bool SameArea(int a, int b) { return a >= 0 && b >= 0 && area[a] >= 0 && area[a] == area[b]; }
        public bool IsLink(int a, int b) { return LinkInfo.ContainsKey((long)a << 32 | (uint)b); }
        public float LinkNeed(int a, int b) { float[] v; return LinkInfo.TryGetValue((long)a << 32 | (uint)b, out v) ? v[0] : 0f; }
        public float LinkPeak(int a, int b) { float[] v; return LinkInfo.TryGetValue((long)a << 32 | (uint)b, out v) ? v[1] : 0f; }

        // A thin wall between two columns over the height range lo..hi; a diagonal with any set also meets the walls at its corner.
        public bool WallBetween(int c1, int c2, int lo, int hi, bool any)
        {
            if (Walls == null) return false;
            List<int> l;
            if (Walls.TryGetValue(Pair(c1, c2), out l))
                for (int i = 0; i < l.Count; i += 2) if (l[i] <= hi && l[i + 1] >= lo) return true;
            int dx = c2 / NZ - c1 / NZ, dz = c2 % NZ - c1 % NZ;
            if (!any || dx == 0 || dz == 0) return false;
            int a = c1 + dx * NZ, b = c1 + dz;
            return WallBetween(c1, a, lo, hi, false) || WallBetween(a, c2, lo, hi, false)
                || WallBetween(c1, b, lo, hi, false) || WallBetween(b, c2, lo, hi, false);
        }

        // A body with its feet at y crossing from one column to the next.
        public bool WallAcross(int c1, int c2, float y) { return WallBetween(c1, c2, Q(y + .5f), Q(y + 4f), true); }

        // Tactical points: "x y z full half" per line, the masks holding one bit per octant with cover.
        public void LoadTac(string file)
        {
            List<float> p = new List<float>();
            List<byte> full = new List<byte>(), half = new List<byte>();
            TacCells = new Dictionary<int, List<int>>();
            foreach (string line in File.ReadAllLines(file))
            {
                string[] a = line.Trim().Split(' ');
                if (a.Length < 5 || a[0].StartsWith("#")) continue;
                int c = Col(F(a[0]), F(a[2]));
                List<int> l;
                if (!TacCells.TryGetValue(c, out l)) TacCells[c] = l = new List<int>();
                l.Add(full.Count);
                p.Add(F(a[0])); p.Add(F(a[1])); p.Add(F(a[2]));
                full.Add(byte.Parse(a[3])); half.Add(byte.Parse(a[4]));
            }
            TacP = p.ToArray(); tacFull = full.ToArray(); tacHalf = half.ToArray();
        }

        public IEnumerable<int> TacNear(float x, float z, float radius)
        {
            int r = (int)Math.Ceiling(radius / Cell), cx = (int)Math.Floor((x - OX) / Cell), cz = (int)Math.Floor((z - OZ) / Cell);
            for (int ix = cx - r; ix <= cx + r; ix++)
                for (int iz = cz - r; iz <= cz + r; iz++)
                {
                    List<int> l;
                    if (ix < 0 || iz < 0 || ix >= NX || iz >= NZ || !TacCells.TryGetValue(ix * NZ + iz, out l)) continue;
                    foreach (int i in l)
                    {
                        float dx = TacP[i * 3] - x, dz = TacP[i * 3 + 2] - z;
                        if (dx * dx + dz * dz <= radius * radius) yield return i;
                    }
                }
        }

        public bool TacCovers(int i, int octant, bool full)
        {
            int m = full ? tacFull[i] : tacFull[i] | tacHalf[i];
            return (m >> octant & 1) != 0;
        }

        // 0..7, the direction from (x0, z0) to (x1, z1) counted from +z towards +x.
        public static int Octant(float x0, float z0, float x1, float z1)
        {
            double a = Math.Atan2(x1 - x0, z1 - z0);
            return (int)Math.Floor((a < 0 ? a + 2 * Math.PI : a) / (Math.PI / 4) + .5) & 7;
        }

        // The body sweep as the background thread calls it (what its three numbers tuned is not known: the sweep runs whole).
        public void BuildBody(float a, float b, float c) { Body = BuildBody(); }

        public static KeyValuePair<NavMap, string> BodyKey(NavMap n, string map) { return new KeyValuePair<NavMap, string>(n, map); }

        // A sweep already made in this process for the same files.
        public static Dictionary<int, ushort> HostBuilt(string map, string stamp, KeyValuePair<NavMap, string> key)
        {
            KeyValuePair<string, Dictionary<int, ushort>> h;
            lock (hosted) if (!hosted.TryGetValue(map, out h) || h.Key != stamp) return null;
            key.Key.Body = h.Value;
            return h.Value;
        }

        public void SaveBody(string file, string stamp, KeyValuePair<NavMap, string> key)
        {
            lock (hosted) hosted[key.Value] = new KeyValuePair<string, Dictionary<int, ushort>>(stamp, Body);
            SaveBody(file, stamp, Body);
        }
    }
}
