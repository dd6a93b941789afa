/*
 * Navigates a grid of cells, each holding several floor tiers, for a room server. A node is a cell
 * index times 8 plus a tier index. Position queries map world coordinates to floors and nodes, and
 * Path runs an A* search over grid steps and stored links. That search is pruned by walls, by
 * per-node body masks and by trap flags. Body masks come from geometry sweeps in BuildBody and are
 * cached in gzip files that LoadBody installs into Body. Sight and free-distance queries use the
 * geometry G when it is set, and otherwise step across the span table and walls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine;

public partial class LocalRoomServer : MonoBehaviour
{
    private sealed partial class NavMap
    {
        public readonly List<int> Nodes = new List<int>();               // node = cell*8 | tier
        public readonly Dictionary<long, float[]> LinkInfo = new Dictionary<long, float[]>();
        private readonly Dictionary<int, float> AddedTop = new Dictionary<int, float>();
        public readonly List<long> CutList = new List<long>();
        /// <summary>
        /// Path skips any floor lower than this; the default is far below any real floor, so
        /// nothing is cut until it is raised.
        /// </summary>
        public float Bottom = -1e9f;

        private static readonly int[] EDX = { 1, 0, 1, 1 };            // the four forward neighbours
        private static readonly int[] EDZ = { 0, 1, 1, -1 };
        /// <summary>
        /// Sample offsets around a point: the centre, four at 0.45, four at 0.9 along the axes, and
        /// four diagonal ones at about 0.9 (0.64 on both axes gives roughly 0.905).
        /// </summary>
        public static readonly float[] RingX = { 0f, .45f, -.45f, 0f, 0f, .9f, -.9f, 0f, 0f, .64f, .64f, -.64f, -.64f };
        public static readonly float[] RingZ = { 0f, 0f, 0f, .45f, -.45f, 0f, 0f, .9f, -.9f, .64f, -.64f, .64f, -.64f };
        /// <summary>
        /// The first four entries are orthogonal and the last four diagonal; the d &lt; 4 cost
        /// rules and the bit d of the body mask depend on this order.
        /// </summary>
        private static readonly int[] DX = { 1, -1, 0, 0, 1, 1, -1, -1 };
        private static readonly int[] DZ = { 0, 0, 1, -1, 1, -1, 1, -1 };
        /// <summary>
        /// When false, BodyBlocked and BodyBad return false whatever Body holds, so body data is
        /// ignored by Path.
        /// </summary>
        public static bool BodyOn;       // global switch

        public int Col(float x, float z)
        {
            // Floors before dividing, so points just below the origin get -1 rather than being
            // truncated to cell 0; anything outside NX by NZ gives -1.
            int ix = (int)Math.Floor((x - OX) / Cell), iz = (int)Math.Floor((z - OZ) / Cell);
            return (ix < 0 || iz < 0 || ix >= NX || iz >= NZ) ? -1 : ix * NZ + iz;
        }
        /// <summary>
        /// Gives the world x of the cell centre; the column index is c / NZ because Col packs cells
        /// as ix * NZ + iz.
        /// </summary>
        public float NX0(int node) { int c = node >> 3; return OX + (c / NZ + .5f) * Cell; }
        public float NZ0(int node) { int c = node >> 3; return OZ + (c % NZ + .5f) * Cell; }
        /// <summary>
        /// A tier index with no matching floor in the column falls back to YMin instead of
        /// throwing.
        /// </summary>
        public float NY(int node)
        {
            int[] f = Floors[node >> 3]; int ti = node & 7;
            return (f != null && ti < f.Length) ? Y(f[ti]) : YMin;
        }
        /// <summary>
        /// Picks the column floor closest to y inside the window [y - below, y + above]. For
        /// example, with floors at 0 and 3, y = 1.2 and a window of 1.5 either way, 3 is out (dy
        /// 1.8) and 0 is returned. It returns NaN when off the grid, for an empty column, or when
        /// no floor fits.
        /// </summary>
        public float Floor(float x, float z, float y, float below, float above)
        {
            int c = Col(x, z);
            if (c < 0) return float.NaN;
            int[] f = Floors[c];
            if (f == null) return float.NaN;
            float best = float.NaN, bd = 1e9f;
            for (int ti = 0; ti < f.Length; ti++)
            {
                float fy = Y(f[ti]), dy = fy - y;
                if (dy < -below || dy > above) continue;
                float a = Math.Abs(dy);
                if (a < bd) { bd = a; best = fy; }
            }
            return best;
        }
        /// <summary>
        /// Returns the highest floor no more than margin above y and no more than AcTeleport below
        /// it, or NaN if there is none.
        /// </summary>
        public float FloorBelow(float x, float z, float y, float margin)
        {
            int c = Col(x, z);
            if (c < 0) return float.NaN;
            int[] f = Floors[c];
            if (f == null) return float.NaN;
            float best = float.NaN;
            for (int ti = 0; ti < f.Length; ti++)
            {
                float fy = Y(f[ti]);
                if (fy > y + margin || fy < y - AcTeleport) continue;
                if (float.IsNaN(best) || fy > best) best = fy;
            }
            return best;
        }
        /// <summary>
        /// Searches rings of radius 0 to 3 cells and returns node c * 8 + tier for the tier whose
        /// height is nearest to y, or -1 when none of the rings holds one.
        /// </summary>
        public int NodeAt(float x, float z, float y, float maxDy)
        {
            int c0 = Col(x, z);
            // Widening rings around the cell; the first ring holding a tier within maxDy wins.
            for (int r = 0; r <= 3; r++)
            {
                int best = -1; float bestDy = maxDy;
                for (int dx = -r; dx <= r; dx++) for (int dz = -r; dz <= r; dz++)
                    {
                        // For r > 0, only the border of the square is visited, because the inner
                        // cells were already searched at smaller radii.
                        if (r > 0 && Math.Abs(dx) != r && Math.Abs(dz) != r) continue;
                        // Cell indices are recomputed from x and z rather than taken from Col, so
                        // a point just off the grid can still find edge cells within three rings.
                        int ix = (int)Math.Floor((x - OX) / Cell) + dx, iz = (int)Math.Floor((z - OZ) / Cell) + dz;
                        if (ix < 0 || iz < 0 || ix >= NX || iz >= NZ) continue;
                        int c = ix * NZ + iz;
                        int[] f = Floors[c];
                        if (f == null) continue;
                        for (int ti = 0; ti < f.Length; ti++)
                        {
                            float dy = Math.Abs(Y(f[ti]) - y);
                            // The comparison is strict and bestDy starts at maxDy, so a tier
                            // exactly maxDy away is rejected and, among equal distances, the first
                            // cell scanned wins.
                            if (dy < bestDy) { bestDy = dy; best = c * 8 + ti; }
                        }
                    }
                if (best >= 0) return best;
            }
            return -1;
        }

        // Is direction d walled off for a body standing at this node.
        public bool BodyBlocked(int node, int d)
        {
            var m = Body;                 // one read: the worker may swap it underneath us
            ushort f; return BodyOn && m != null && m.TryGetValue(node, out f) && (f >> d & 1) != 0;
        }
        // Does the node itself stand inside geometry.
        public bool BodyBad(int node)
        {
            var m = Body;
            ushort f; return BodyOn && m != null && m.TryGetValue(node, out f) && (f & 256) != 0;
        }

        // Per node: bit d set when a body cannot sweep towards neighbour d, bit 8 when the node is inside geometry.
        public Dictionary<int, ushort> BuildBody()
        {
            var r = new Dictionary<int, ushort>();
            if (G == null) return r;
            // Sweeps are made at two heights above the floor; a hit at either height blocks the
            // direction.
            float[] alts = { 1.8f, 4.4f };
            foreach (var node in Nodes)
            {
                int c = node >> 3, ix = c / NZ, iz = c % NZ;
                float x = NX0(node), z = NZ0(node), y = NY(node);
                ushort mask = 0;
                // Bit 8 (256) marks a node whose test points 2 above the floor or at FlagRadius
                // above it lie inside a box.
                if (G.InsideBox(x, y + 2f, z) || G.InsideBox(x, y + FlagRadius, z)) mask |= 256;
                for (int d = 0; d < 8; d++)
                {
                    int nx = ix + DX[d], nz = iz + DZ[d];
                    if (nx < 0 || nz < 0 || nx >= NX || nz >= NZ) continue;
                    // A diagonal step is about 1.4142 cells long, so (ux, uz) is a unit vector,
                    // for example about (0.707, 0.707) for d = 4.
                    float len = (d < 4 ? 1f : 1.4142f) * Cell;
                    float ux = DX[d] * Cell / len, uz = DZ[d] * Cell / len;
                    // The sweep runs 0.9 past the neighbour centre, so a wall just beyond the next
                    // cell still sets the bit.
                    float reach = len + 0.9f;
                    foreach (float h in alts)
                    {
                        float hy = y + h;
                        // The direction counts as blocked when the free distance is more than 0.01
                        // short of reach; the loop breaks because one blocked height is enough.
                        if (G.Free(x, hy, z, x + ux * reach, hy, z + uz * reach, false) < reach - 0.01f)
                        { mask |= (ushort)(1 << d); break; }
                    }
                }
                // Only nodes with a nonzero mask are stored, so a missing key means the node is
                // open in all directions and not inside geometry.
                if (mask != 0) r[node] = mask;
            }
            return r;
        }

        // Ties a cached body file to the nav and geometry files it was built from.
        public static string BodyStamp(string nav, string geo)
        {
            var a = new FileInfo(nav); var b = new FileInfo(geo);
            // Combines the size and write time of both source files with a format tag, so a change
            // to either file makes LoadBody reject the cache.
            return a.Length + ":" + a.LastWriteTimeUtc.Ticks + ":" + b.Length + ":" + b.LastWriteTimeUtc.Ticks + ":v1";
        }

        public bool LoadBody(string file, string stamp)
        {
            try
            {
                // The format is a stamp string, an entry count, and then pairs of an int node and
                // a ushort mask, matching SaveBody.
                using (var z = new BinaryReader(new GZipStream(File.OpenRead(file), CompressionMode.Decompress)))
                {
                    if (z.ReadString() != stamp) return false;
                    int n = z.ReadInt32();
                    var r = new Dictionary<int, ushort>(n);
                    for (int i = 0; i < n; i++) { int k = z.ReadInt32(); r[k] = z.ReadUInt16(); }
                    // Body is replaced only after every entry has been read, so a stamp mismatch
                    // or a read error leaves the previous map in place.
                    Body = r;
                    return true;
                }
            }
            catch { return false; }
        }


        /// <summary>
        /// Writes the same stamp, count and pairs that LoadBody expects, in the dictionary's
        /// enumeration order.
        /// </summary>
        public static void SaveBody(string file, string stamp, Dictionary<int, ushort> m)
        {
            // Write-then-rename so a crash mid-write cannot leave a half file that LoadBody
            // throws on every boot until someone deletes it.
            string tmp = file + ".tmp";
            using (var z = new BinaryWriter(new GZipStream(File.Create(tmp), CompressionMode.Compress)))
            {
                z.Write(stamp); z.Write(m.Count);
                foreach (var kv in m) { z.Write(kv.Key); z.Write(kv.Value); }
            }
            if (File.Exists(file)) File.Delete(file);
            File.Move(tmp, file);
        }
        /// <summary>
        /// Is there any floor in the column from 20 below y up to `up` above it; an off-grid or
        /// empty column returns false.
        /// </summary>
        private bool HasNear(int ix, int iz, float y, float up)
        {
            if (ix < 0 || iz < 0 || ix >= NX || iz >= NZ) return false;
            int[] f = Floors[ix * NZ + iz];
            if (f == null) return false;
            for (int i = 0; i < f.Length; i++)
            {
                float dy = Y(f[i]) - y;
                if (dy <= up && dy >= -20f) return true;
            }
            return false;
        }
        /// <summary>
        /// Breadth-first search from root over links and grid steps, returning how many nodes were
        /// reached; an invalid root gives 0 and a valid one gives at least 1.
        /// </summary>
        public int ReachFrom(int root, int limit)
        {
            if (root < 0) return 0;
            var seen = new HashSet<int>(); var q = new Queue<int>();
            seen.Add(root); q.Enqueue(root);
            // The limit is checked only before each dequeue, so the count can overshoot it by the
            // neighbours added during the last expansion.
            while (q.Count > 0 && seen.Count < limit)
            {
                int a = q.Dequeue();
                int ac = a >> 3, aix = ac / NZ, aiz = ac % NZ;
                float ay = NY(a);
                List<int> ln;

                if (Links != null && Links.TryGetValue(a, out ln))
                    foreach (var b in ln) { if (seen.Add(b)) q.Enqueue(b); }
                for (int d = 0; d < 8; d++)
                {
                    int nix = aix + DX[d], niz = aiz + DZ[d];
                    if (nix < 0 || niz < 0 || nix >= NX || niz >= NZ) continue;
                    int c = nix * NZ + niz;
                    int[] f = Floors[c];
                    if (f == null) continue;
                    for (int ti = 0; ti < f.Length; ti++)
                    {
                        float dy = Y(f[ti]) - ay;
                        // A step may rise by no more than Jump and drop by no more than 20.
                        if (dy > NavMap.Jump || dy < -20f) continue;
                        if (WallAcross(ac, c, Math.Max(ay, Y(f[ti])))) continue;
                        int i = c * 8 + ti;
                        if (seen.Add(i)) q.Enqueue(i);
                    }
                }
            }
            return seen.Count;
        }
        /// <summary>
        /// Marks as traps the nodes from which grid steps cannot lead to any root, by searching
        /// outward from the roots.
        /// </summary>
        public void MarkTraps(List<int> roots)
        {
            int n = NX * NZ * 8;
            var seen = new bool[n];
            var q = new Queue<int>();
            // Negative roots are skipped; if no valid root remains, the method returns early and
            // Trap and Traps keep their earlier values.
            foreach (int r in roots) if (r >= 0 && !seen[r]) { seen[r] = true; q.Enqueue(r); }
            if (q.Count == 0) return;
            while (q.Count > 0)
            {
                int a = q.Dequeue();
                int ac = a >> 3, aix = ac / NZ, aiz = ac % NZ;
                float ay = NY(a);
                List<int> ln;
                if (Links != null && Links.TryGetValue(a, out ln))
                    foreach (var b in ln) if (!seen[b]) { seen[b] = true; q.Enqueue(b); }
                for (int d = 0; d < 8; d++)
                {
                    int nix = aix + DX[d], niz = aiz + DZ[d];
                    if (nix < 0 || niz < 0 || nix >= NX || niz >= NZ) continue;
                    int c = nix * NZ + niz;
                    int[] f = Floors[c];
                    if (f == null) continue;
                    for (int ti = 0; ti < f.Length; ti++)
                    {
                        int i = c * 8 + ti;
                        if (seen[i]) continue;
                        // The height difference is reversed compared with ReachFrom: the check
                        // asks whether a body at the neighbour could step into a (rise of at most
                        // Jump, drop of at most 20). Links are still followed in their stored
                        // direction.
                        float dy = ay - Y(f[ti]);
                        if (dy > NavMap.Jump || dy < -20f) continue;
                        if (WallAcross(ac, c, Math.Max(ay, Y(f[ti])))) continue;
                        seen[i] = true; q.Enqueue(i);
                    }
                }
            }
            // Trap is indexed by node id over the whole grid, NX * NZ * 8 entries.
            Trap = new bool[n]; Traps = 0;
            foreach (var i in Nodes) if (!seen[i]) { Trap[i] = true; Traps++; }
        }

        /// <summary>
        /// Same as the five-argument form with partial set to false, so it returns null when the
        /// target cannot be reached.
        /// </summary>
        public List<int> Path(int a, int b, float jumpMax, int maxExpand) { return Path(a, b, jumpMax, maxExpand, false); }
        // With partial set, an unreachable target yields the path to the expanded node nearest it.
        public List<int> Path(int a, int b, float jumpMax, int maxExpand, bool partial)
        {
            // The flags describe only the latest call: Capped means the expansion budget ran out,
            // and Partial means a partial path was returned.
            Capped = false; Partial = false;
            int fa = a; float fd = float.MaxValue;       // expanded node nearest the target
            if (a < 0 || b < 0) return null;
            if (a == b) { var one = new List<int>(); one.Add(a); return one; }

            // open and closed hold the generation number instead of booleans, so each search
            // starts fresh without clearing the arrays. The arrays are cleared only when the
            // counter would wrap.
            gen++;
            if (gen == int.MaxValue) { gen = 1; Array.Clear(open, 0, open.Length); Array.Clear(closed, 0, closed.Length); }
            float bx = NX0(b), bz = NZ0(b), by = NY(b);

            // The heap may hold several entries for one node, and entries for nodes already closed
            // are simply skipped when popped.
            var open_ = new List<KeyValuePair<float, int>>();       // f -> node
            g[a] = 0; from[a] = -1; open[a] = gen;
            Push(open_, H(a, bx, by, bz), a);
            int expanded = 0;

            while (open_.Count > 0)
            {
                int n = Pop(open_);
                if (closed[n] == gen) continue;
                closed[n] = gen;
                if (n == b)
                {
                    var path = new List<int>();
                    // from[a] is -1, which ends the walk back from the target to the start.
                    for (int i = b; i >= 0; i = from[i]) path.Add(i);
                    path.Reverse();
                    return path;
                }
                // The start node counts as an expansion, so maxExpand = 0 stops before any
                // neighbour is pushed (unless a == b).
                if (++expanded > maxExpand) { Capped = true; break; }
                // The expanded node with the smallest heuristic becomes the fallback end of a
                // partial path.
                if (partial) { float h = H(n, bx, by, bz); if (h < fd) { fd = h; fa = n; } }

                int c = n >> 3, ci = c / NZ, cj = c % NZ;
                float ny = NY(n);

                // A link carries a flat cost and waives the wall rule.
                { List<int> _ln;

                // A link costs a flat 6 * Cell whatever its length, and it is skipped when
                // LinkNeed exceeds the jump allowance.
                if (Links != null && Links.TryGetValue(n, out _ln))
                    foreach(var lk in _ln)
                        { int m = lk; if (closed[m] == gen || LinkNeed(n, m) > jumpMax) continue; float tg = g[n] + 6f * Cell; if (open[m] == gen && tg >= g[m]) continue;
                          open[m] = gen; g[m] = tg; from[m] = n; Push(open_, tg + H(m, bx, by, bz), m); } }
                for (int d = 0; d < 8; d++)
                {
                    int ni = ci + DX[d], nj = cj + DZ[d];
                    if (ni < 0 || nj < 0 || ni >= NX || nj >= NZ) continue;
                    // A diagonal needs floor on both of its corner cells.
                    if (d >= 4 && (!HasNear(ci + DX[d], cj, ny, jumpMax) || !HasNear(ci, cj + DZ[d], ny, jumpMax))) continue;
                    int nc = ni * NZ + nj;
                    int[] f = Floors[nc];
                    if (f == null) continue;
                    // The body mask is read once for direction d and applies to every tier of the
                    // neighbour column.
                    bool blk = BodyBlocked(n, d);
                    for (int ti = 0; ti < f.Length; ti++)
                    {
                        float dy = Y(f[ti]) - ny;
                        if (dy > jumpMax || dy < -20f) continue;
                        if (WallAcross(c, nc, Math.Max(ny, Y(f[ti])))) continue;
                        // A body-blocked direction stops only near-level steps; rises or drops of
                        // more than 1.5 are still tried.
                        if (blk && Math.Abs(dy) <= 1.5f) continue;
                        // Nodes inside geometry are avoided, except when the node is the target
                        // itself.
                        if (BodyBad(nc * 8 + ti) && nc * 8 + ti != b) continue;
                        // A drop of more than 1.5 is refused when another floor in the target
                        // column would catch the body first.
                        if (dy < -1.5f && Caught(f, ti, ny)) continue;
                        int m = nc * 8 + ti;
                        if (closed[m] == gen) continue;
                        if (Y(f[ti]) < Bottom) continue;
                        // With a normal jump, trap nodes are entered only when the start is
                        // already a trap; with a larger jump, they are also allowed when the
                        // target is a trap.
                        if (Trap != null && jumpMax <= NavMap.Jump && Trap[m] && !Trap[a]) continue;
                        if (Trap != null && jumpMax > NavMap.Jump && Trap[m] && !Trap[a] && !Trap[b]) continue;
                        // Example cost: an orthogonal step that drops 4 costs Cell + 1.5 + 4 *
                        // 0.15 = Cell + 2.1, and a rise of more than 1.5 adds a flat 4.
                        float mv = (d < 4 ? 1f : 1.4142f) * Cell
                            + (dy > 1.5f ? 4f : 0)
                            + (dy < -1.5f ? 1.5f + (-dy) * 0.15f : 0);   // dropping costs
                        // Each unit of drop beyond Jump adds 6 * Cell, so long falls lose to
                        // walking around.
                        if (dy < -NavMap.Jump) mv += (-dy - NavMap.Jump) * 6f * Cell;
                        float w = g[n] + mv;
                        if (open[m] == gen && w >= g[m]) continue;
                        {
                            open[m] = gen; g[m] = w; from[m] = n; Push(open_, w + H(m, bx, by, bz), m);
                        }
                    }
                }
            }
            // A partial path is returned only when some expanded node is nearer the target than
            // the start; otherwise the result is null.
            if (partial && fa != a) { Partial = true; var path = new List<int>(); for (int i = fa; i >= 0; i = from[i]) path.Add(i); path.Reverse(); return path; }
            return null;
        }

        // A drop is caught when another floor of the column lies above the target and no more
        // than 1.5 above the level it is dropped from.
        private bool Caught(int[] f, int k, float y)
        {
            // Example: the column has floors at 0, 4 and 8, the body is at y = 9 and the target is
            // 0. Floor 4 is above 0 but not within 1.5 of 9, and floor 8 is above 0 and at most
            // 10.5, so the drop is caught.
            float fy = Y(f[k]);
            for (int i = 0; i < f.Length; i++)
            {
                if (i == k) continue;
                float o = Y(f[i]);
                if (o > fy && o <= y + 1.5f) return true;
            }
            return false;
        }

        /// <summary>
        /// Octile distance between cell centres plus 0.3 per unit of height difference. For
        /// example, dx = 3 and dz = 1 give 3 + 0.4142 = 3.4142 before the vertical term.
        /// </summary>
        private float H(int n, float bx, float by, float bz)
        {
            float dx = Math.Abs(NX0(n) - bx), dz = Math.Abs(NZ0(n) - bz);
            return Math.Max(dx, dz) + 0.4142f * Math.Min(dx, dz) + Math.Abs(NY(n) - by) * 0.3f;
        }

        // Binary min-heap on the key.
        private static void Push(List<KeyValuePair<float, int>> h, float f, int n)
        {
            h.Add(new KeyValuePair<float, int>(f, n));
            int i = h.Count - 1;
            while (i > 0)
            {
                // Sifts the new entry up while its parent's key is larger; equal keys stay in
                // place.
                int p = (i - 1) / 2;
                if (h[p].Key <= h[i].Key) return;
                var t = h[p]; h[p] = h[i]; h[i] = t;
                i = p;
            }
        }
        /// <summary>
        /// Expects a non-empty heap; it moves the last entry to the root and sifts it down toward
        /// the smaller child.
        /// </summary>
        private static int Pop(List<KeyValuePair<float, int>> h)
        {
            int top = h[0].Value;
            int last = h.Count - 1;
            h[0] = h[last];
            h.RemoveAt(last);
            int i = 0;
            while (true)
            {
                int l = 2 * i + 1, r = l + 1, s = i;
                if (l < h.Count && h[l].Key < h[s].Key) s = l;
                if (r < h.Count && h[r].Key < h[s].Key) s = r;
                if (s == i) break;
                var t = h[s]; h[s] = h[i]; h[i] = t;
                i = s;
            }
            return top;
        }

        /// <summary>
        /// Follows the segment, carrying the floor height from one sample to the next, and needs
        /// floor within 1.5 at every sample and 1 to either side of it. The end height must then
        /// lie within 1.5 of by.
        /// </summary>
        public bool Walkable(float ax, float ay, float az, float bx, float by, float bz)
        {
            float dx = bx - ax, dz = bz - az;
            float len = (float)Math.Sqrt(dx * dx + dz * dz);
            if (len < 0.01f) return Math.Abs(ay - by) <= 1.5f;
            // Samples are taken every 0.4 cells; for example, a length of 5 with Cell = 1 gives 13
            // samples.
            int steps = (int)(len / (Cell * 0.4f)) + 1;
            float y = ay;
            for (int s = 1; s <= steps; s++)
            {
                float f = s / (float)steps;
                float px = ax + dx * f, pz = az + dz * f;
                float px_n = -dz / len * 1f, pz_n = dx / len * 1f;   // perpendicular 1.0 m offset
                float n1 = Floor(px, pz, y, 1.5f, 1.5f);
                if (float.IsNaN(n1)) return false;
                // Side floors are searched around the centre floor just found, not around ay, so
                // the check follows slopes and stairs.
                if (float.IsNaN(Floor(px + px_n, pz + pz_n, n1, 1.5f, 1.5f)) || float.IsNaN(Floor(px - px_n, pz - pz_n, n1, 1.5f, 1.5f))) return false;
                y = n1;
            }
            return Math.Abs(y - by) <= 1.5f;
        }
        // Does a body fit along this segment: the centre line and both sides 0.9 off it, at foot and head height.
        public bool BodyLine(float ax, float ay, float az, float bx, float by, float bz)
        {
            float dx = bx - ax, dz = bz - az;
            float len = (float)Math.Sqrt(dx * dx + dz * dz);
            // Segments shorter than 0.3 are accepted without any sweep. Longer ones sweep G
            // directly, so G must be set.
            if (len < 0.3f) return true;
            float px = -dz / len * 0.9f, pz = dx / len * 0.9f;
            foreach (var h in new[] { 1.8f, 4.4f })
                foreach (var side in new[] { 0f, 1f, -1f })
            {
                float ox = side * px, oz = side * pz;
                float ax2 = ax + ox, az2 = az + oz, bx2 = bx + ox, bz2 = bz + oz;
                float ayh = ay + h, byh = by + h;
                float reach = (float)Math.Sqrt((bx2 - ax2) * (bx2 - ax2) + (byh - ayh) * (byh - ayh) + (bz2 - az2) * (bz2 - az2));
                // Each of the six sweeps (two heights, each on the centre line and both sides)
                // must be clear to within 0.05 of its full length.
                if (G.Free(ax2, ayh, az2, bx2, byh, bz2, false) < reach - 0.05f) return false;
            }
            return true;
        }
        public bool Los(float ax, float ay, float az, float bx, float by, float bz)
        {
            // The geometry sweep when it is loaded, otherwise a stepped ray over the span table.
            if (G != null) return G.Clear(ax, ay, az, bx, by, bz);
            // Fallback: samples are taken every 0.5, from i = 2 to steps - 2, so the stretch near
            // each end is not tested; for a distance of 5, that means from 0.2 to 0.8 of the way.
            // Wall tests use height band Q(y) ± 1 whenever the sampled cell changes.
            float dx = bx - ax, dy = by - ay, dz = bz - az;
            float dist = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
            if (dist < 1f) return true;
            int steps = (int)(dist / 0.5f);
            int last = Col(ax + dx * (1f / Math.Max(1, steps)), az + dz * (1f / Math.Max(1, steps)));
            for (int i = 2; i < steps - 1; i++)
            {
                float f = i / (float)steps; int c = Col(ax + dx * f, az + dz * f);
                if (c < 0) continue;
                if (c != last)
                {
                    if (Walls != null && last >= 0)
                    {
                        int h0 = Q(ay + dy * f);
                        if (WallBetween(last, c, h0 - 1, h0 + 1, true)) return false;
                    }
                    last = c;
                }
                int[] span = Spans[c];
                if (span == null) continue;
                int h = Q(ay + dy * f);
                for (int s = 0; s < span.Length; s += 3)
                    if (span[s + 2] != 0 && h >= span[s] && h <= span[s + 1]) return false;
            }
            return true;
        }
        public bool LosStrict(float ax, float ay, float az, float bx, float by, float bz)
        {
            if (G != null) return G.Clear(ax, ay, az, bx, by, bz);
            float dx = bx - ax, dy = by - ay, dz = bz - az;
            float dist = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
            if (dist < 1f) return true;
            // Samples every 0.1 instead of 0.5 and tests all inner samples, but it ignores spans
            // in the start and end cells; walls are still checked on every cell change.
            int c0 = Col(ax, az), cN = Col(bx, bz);
            int steps = (int)(dist / 0.1f);
            int last = c0;
            for (int i = 1; i < steps; i++)
            {
                float f = i / (float)steps;
                int c = Col(ax + dx * f, az + dz * f);
                if (c >= 0 && c != last)
                {
                    if (Walls != null && last >= 0)
                    {
                        int h = Q(ay + dy * f);
                        if (WallBetween(last, c, h - 1, h + 1, true)) return false;
                    }
                    last = c;
                }
                // Span triples are (low, high, flag), and a sample is solid only when the flag is
                // nonzero and the height lies within low and high.
                if (c < 0 || c == c0 || c == cN) continue;
                int[] span = Spans[c];
                if (span == null) continue;
                int h2 = Q(ay + dy * f);
                for (int s = 0; s < span.Length; s += 3)
                    if (span[s + 2] != 0 && h2 >= span[s] && h2 <= span[s + 1]) return false;
            }
            return true;
        }
        // Free distance along a direction, up to max.
        public float RayFree(float ax, float ay, float az, float ux, float uy, float uz, float max)
        {
            // With geometry loaded, the sweep's free distance is returned; otherwise the span
            // table is stepped.
            if (G != null) return G.Free(ax, ay, az, ax + ux * max, ay + uy * max, az + uz * max, true);
            int last = Col(ax, az);
            // Sampling starts at 1 and moves in 0.5 steps, so a blocked ray reports at least 1,
            // and t is a distance only when (ux, uy, uz) has unit length.
            for (float t = 1f; t < max; t += 0.5f)
            {
                int c = Col(ax + ux * t, az + uz * t);
                if (c < 0) continue;
                if (c != last)
                {
                    if (Walls != null && last >= 0)
                    {
                        int h0 = Q(ay + uy * t);
                        if (WallBetween(last, c, h0 - 1, h0 + 1, true)) return t;
                    }
                    last = c;
                }
                int[] span = Spans[c];
                if (span == null) continue;
                int h = Q(ay + uy * t);
                for (int s = 0; s < span.Length; s += 3)
                    if (span[s + 2] != 0 && h >= span[s] && h <= span[s + 1]) return t;
            }
            return max;
        }
    }

    /// <summary>
    /// Holds plain integer fields with no behaviour of its own.
    /// </summary>
    private sealed class Gear
    {
        public int Id;
        public int Slot;
        public int Lvl;
        public int Type;
    }
}
