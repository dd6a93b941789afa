/*
 * Declares the record types the room server keeps for players, rooms, maps, objectives, kits,
 * weapons, items and kick votes, plus Geo, a map's collision geometry. Geo.Load reads a
 * gzip-compressed binary file into flat arrays of oriented boxes (doors placed last) and
 * triangles, then calls Build, which sorts the primitives into a bounding volume tree whose root
 * bounds become the map extents. SlabBox tests a ray against one axis-aligned box in these arrays.
 * DoorOpen judges a door box against positions that the calling thread has placed in the
 * per-thread Near list.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.IO.Compression;
using UnityEngine;

public partial class LocalRoomServer : MonoBehaviour, INetEventListener
{
    #region members

    /// <summary>
    /// Mutable state for one peer; the readonly collections are created with the object and cannot
    /// be replaced, so code holding a reference to one always sees the player's current contents.
    /// </summary>
    class Player {
        public NetPeer Peer;
        public int Actor;
        public int UserId;
        public Room Room;
        public bool Alive;
        public float X, Y, Z, Yaw;
        public int Kills, Deaths, Points, Damage;
        public Hashtable Spawn;
        public int Moves, Shots, Hits, Reloads;
        public long MoveT0, MoveMaxGap, MoveLast;
        public float AimYawDeg;
        public long AimAt;
        public int AimHN;
        public WeaponDef[] Weapons;
        public int DExp, DMoney, DKills, DDeaths, DShots, DHits, DWins, DLosses, DSeconds, DPicks;
        public int RoundMoney;
        public int DZmInfects, DZmKills, DZmHeads, DZmCarriers;
        public int DmgMoneyCarry;
        public float SecondsCarry;
        public int KnownLevel;
        public bool Ready;
        public int DHeads, DDoms, DStreakBest, DWinMode;
        public int Streak;
        public int LastZone;
        public SetDef Set;
        public int Clan;
        public int RoundExp;
        public int RHits, RHeads, RAssists, RClose, RStreak4, RStreak5;
        public int ClanTreasury;
        public long JoinedAt;
        public long DotUntil, DotNext;
        public int DotDps, DotType;
        public Player DotFrom;
        public byte DotWeapon;
        public long SpawnedAt, FiredAt;
        public double AcTok;
        public long AcTokAt, AcMoveAt, AcTime;
        public float AcDist;
        public int SlowDrops;
        public long SlowLogAt;
        public bool Zombie, ZOut;
        public byte ZClass;
        public int PowerLvl;
        public int DmgCarry;
        public bool PowerShown;
        public long LastHurtAt;

        /// <summary>
        /// True exactly when Room is set, so clearing Room to null is what takes a player out of a
        /// room.
        /// </summary>
        public bool InRoom { get { return Room != null; } }

        /// <summary>The per-weapon counters for a weapon id, made on first use.</summary>
        public int[] W(int id) {
            int[] counters;
            // Each id gets one array of five zeroed counters on its first call, and later calls
            // return that same array, so callers can increment entries in place.
            if (!DWeapons.TryGetValue(id, out counters)) {
                counters = new int[5];
                DWeapons[id] = counters;
            }
            return counters;
        }

        public string Ccid = "";
        public string Name = "";
        /// <summary>
        /// Team defaults to -1 rather than 0, while Health, Energy and MaxHealth start at 100.
        /// </summary>
        public short Team = -1;
        public int Health = 100;
        public int Energy = 100;
        public float AimP01 = -1f;
        /// <summary>
        /// The six Aim arrays share a fixed length of 48 and cannot be reassigned.
        /// </summary>
        public readonly float[] AimHP = new float[48];
        public readonly float[] AimHY = new float[48];
        public readonly float[] AimHX = new float[48];
        public readonly float[] AimHH = new float[48];
        public readonly float[] AimHZ = new float[48];
        public readonly long[] AimHT = new long[48];
        /// <summary>
        /// Loaded, Reserve and Clip hold seven entries each, the same count as SlowTok and SlowAt
        /// below.
        /// </summary>
        public int[] Loaded = new int[7];
        public int[] Reserve = new int[7];
        public int[] Clip = new int[7];
        public readonly Dictionary<int, int[]> DWeapons = new Dictionary<int, int[]>();
        public readonly List<int> DKilledUids = new List<int>();
        public readonly List<int> DKilledBy = new List<int>();
        public int MaxHealth = 100;
        public int[] Abil = new int[17];
        public string RoundJson = "";
        public readonly Dictionary<string, int> RClassKills = new Dictionary<string, int>();
        public readonly Dictionary<string, int> RClassHeads = new Dictionary<string, int>();
        public readonly Dictionary<int, long> HitBy = new Dictionary<int, long>();
        public readonly List<int> Enh = new List<int>();
        public readonly double[] SlowTok = new double[7];
        public readonly long[] SlowAt = new long[7];
        public readonly Dictionary<string, int> AcCount = new Dictionary<string, int>();
        public readonly Dictionary<string, long> AcSent = new Dictionary<string, long>();
        public readonly Dictionary<int, int> KillsOn = new Dictionary<int, int>();
    }

    class Flag {
        public short Team;
        public float HX, HY, HZ;
        public float X, Y, Z;
        public int State;
        public long DroppedAt;
        /// <summary>
        /// Bearer starts at -1, not 0.
        /// </summary>
        public int Bearer = -1;
    }

    class CPoint {
        public short Index;
        public float X, Y, Z;
        public int State;
        public int Progress;
        public long SentAt;
        /// <summary>
        /// Owner and Capturer start at -1, while Index, State and Progress start at zero.
        /// </summary>
        public short Owner = -1;
        public short Capturer = -1;
    }

    class MapData {
        public string Name = "";
        public string ItemsFile = "";
        public readonly List<SpawnPoint> Spawns = new List<SpawnPoint>();
        /// <summary>
        /// Three outer slots whose inner arrays start null until filled; Points and Spawns grow as
        /// entries are added.
        /// </summary>
        public float[][] Flags = new float[3][];
        public readonly List<float[]> Points = new List<float[]>();
    }

    class SetDef {
        public int Id;
        public int Hp;
        public int Armor;
        public int Speed;
        public int[] Items;
        public readonly Dictionary<int, int> Prot = new Dictionary<int, int>();
        public readonly List<int[]> Dmg = new List<int[]>();
    }

    class SpawnPoint {
        public string Team;
        public string Source;
        public float X, Y, Z, Yaw;
    }

    class WeaponDef {
        public int Id;
        public int Type;
        public int Slot;
        public int Damage;
        public string SName;
        public int[] Net;
        public float Angle;
        public int ReloadFirst;
        public int ReloadStep;
        public int Effect;
        public int Crit;
        public int[] Bands;
    }

    class Item {
        public int Id;
        public byte Type;
        public short Size;
        public long RespawnAt;
        public bool Active = true;
    }

    class Room {
        public string Name;
        public string Map;
        public bool FriendlyFire;
        public long Start;
        public bool Paused;
        public long NextRoundAt;
        public bool Permanent;
        public MapData M;
        public KickVote Vote;
        public Flag[] Flags;
        public CPoint[] Points;
        public long NextObjTick;
        public long NextCpScore;
        public byte ZPhase;
        public long ZPhaseAt;
        public int ZWinner;
        public bool NoBots;
        public long NextRegen;

        /// <summary>
        /// Team holds for every Mode of 2 or more, so Ctf (4), Cp (8) and Zm (64) rooms all count
        /// as team rooms while the default Mode 1 does not; the other three each match one exact
        /// value.
        /// </summary>
        public bool Team { get { return Mode >= 2; } }
        public bool Ctf  { get { return Mode == 4; } }
        public bool Cp   { get { return Mode == 8; } }
        public bool Zm   { get { return Mode == 64; } }

        public string Password = "";
        public byte Mode = 1;
        public short TimeLimit = 10;
        public short FragLimit = 50;
        public short MaxUsers = 16;
        public readonly List<Item> Items = new List<Item>();
        public readonly Dictionary<int, long> Excluded = new Dictionary<int, long>();
        public readonly int[] Obj = new int[3];
        public short LvlMin = 1;
        public short LvlMax = 100;
        public int Bracket = 3;
    }

    class KickVote {
        public int Target;
        public int TargetActor;
        public int Yes;
        public int No;
        public byte Reason;
        public long Ends;
        public string By = "";
        public string Whom = "";
        /// <summary>
        /// Voted is a set, so adding the same id twice leaves a single entry.
        /// </summary>
        public readonly HashSet<int> Voted = new HashSet<int>();
        public readonly Dictionary<int, long> BotAt = new Dictionary<int, long>();
    }

    #endregion

    #region geometry

    /// <summary>
    /// A map's collision geometry: oriented boxes, the doors among them last,
    /// and triangles, with a bounding volume tree over all of them.
    /// </summary>
    sealed partial class Geo {
        /// <summary>
        /// NB counts every box including the ND doors, which sit at indices NB - ND to NB - 1;
        /// triangles follow all boxes in Bul, Lo and Hi at indices NB to NB + NT - 1.
        /// </summary>
        int NB, NT;
        /// <summary>
        /// C keeps three floats per box, Inv nine per box, and V nine per triangle.
        /// </summary>
        float[] C, Inv, V;
        byte[] Bul;
        float[] Lo, Hi;
        /// <summary>
        /// A leaf has nodeCount above zero and covers prim[nodeFirst .. nodeFirst + nodeCount); an
        /// inner node has nodeCount 0 and children nodeL and nodeR. prim is reordered during Build,
        /// so it, not primitive number, gives leaf contents.
        /// </summary>
        int[] nodeL, nodeR, nodeFirst, nodeCount;
        float[] nLo, nHi;
        int nodes;
        int[] prim;
        public float MinX, MaxX, MinZ, MaxZ;
        int ND;
        /// <summary>
        /// DC holds three floats per door, DR one radius and DT one type byte; DScan is set only by
        /// files of version 3 or later.
        /// </summary>
        float[] DC, DR;
        byte[] DT;
        bool DScan;

        /// <summary>
        /// Each thread sees its own Near, which is null until that thread assigns it.
        /// </summary>
        [ThreadStatic]
        public static List<float> Near;

        [ThreadStatic]
        public static bool Strict;

        public int Boxes { get { return NB; } }
        public int Doors { get { return ND; } }
        public float[] DoorCentres { get { return DC; } }
        public int Tris { get { return NT; } }

        /// <summary>
        /// Whether anything in Near (x, y, z, kind per entry) stands within the
        /// door's radius, not counting those of the kind the door keeps shut.
        /// </summary>
        bool DoorOpen(int box) {
            List<float> near = Near;
            if (near == null) return false;
            // Turns a box index into a door index: with NB 10 and ND 3, boxes 7, 8 and 9 become
            // doors 0, 1 and 2, so box must be one of the last ND boxes.
            int door = box - (NB - ND);
            float cx = DC[door * 3], cy = DC[door * 3 + 1], cz = DC[door * 3 + 2];
            float r2 = DR[door] * DR[door];
            // Without scanned door data the tested heights are raised by 3 before comparing with
            // the door centre; scanned data uses them as given.
            float lift = DScan ? 0f : 3f;
            // Type 0 maps to kind 0, which the skip test below never excludes; type 1 excludes
            // kind 2 and any other type excludes kind 1.
            int shut = DT[door] == 0 ? 0 : DT[door] == 1 ? 2 : 1;
            // Steps through whole groups of four; a trailing partial group is ignored.
            for (int i = 0; i + 3 < near.Count; i += 4) {
                int kind = (int) near[i + 3];
                if (kind == shut && kind != 0) continue;
                float dx = near[i] - cx;
                float dy = near[i + 1] + lift - cy;
                float dz = near[i + 2] - cz;
                // Strictly inside the sphere: a distance exactly equal to the radius does not open
                // the door.
                if (dx * dx + dy * dy + dz * dz < r2) return true;
            }
            return false;
        }

        /// <summary>
        /// Reads the header, boxes, triangles and optional door records in that fixed order, then
        /// builds the tree; a wrong tag throws, and a short file fails inside BinaryReader.
        /// </summary>
        public static Geo Load(string file) {
            Geo geo = new Geo();
            using (FileStream fs = File.OpenRead(file))
            using (GZipStream gz = new GZipStream(fs, CompressionMode.Decompress))
            using (BinaryReader rd = new BinaryReader(new BufferedStream(gz, 65536))) {
                // The first four bytes must spell CCGE.
                byte[] magic = rd.ReadBytes(4);
                if (magic.Length < 4 || magic[0] != 'C' || magic[1] != 'C' || magic[2] != 'G' || magic[3] != 'E')
                    throw new Exception("not a geo file");
                int version = rd.ReadInt32();
                geo.NB = rd.ReadInt32();
                geo.NT = rd.ReadInt32();
                // Door counts exist only from version 2; older files have no doors.
                geo.ND = version >= 2 ? rd.ReadInt32() : 0;
                // Doors are stored as the final boxes, so adding ND here makes the box loop read
                // them too.
                geo.NB += geo.ND;
                geo.DC = new float[geo.ND * 3];
                int total = geo.NB + geo.NT;
                geo.C = new float[geo.NB * 3];
                geo.Inv = new float[geo.NB * 9];
                geo.V = new float[geo.NT * 9];
                geo.Bul = new byte[total];
                geo.Lo = new float[total * 3];
                geo.Hi = new float[total * 3];
                // Box indices from here on are doors.
                int firstDoor = geo.NB - geo.ND;

                // Boxes: a centre, three half-axis columns, and a flag byte.
                for (int b = 0; b < geo.NB; b++) {
                    float cx = rd.ReadSingle(), cy = rd.ReadSingle(), cz = rd.ReadSingle();
                    float[] m = new float[9];
                    for (int n = 0; n < 9; n++) m[n] = rd.ReadSingle();
                    geo.Bul[b] = rd.ReadByte();
                    geo.C[b * 3] = cx;
                    geo.C[b * 3 + 1] = cy;
                    geo.C[b * 3 + 2] = cz;
                    if (b >= firstDoor) {
                        int d = b - firstDoor;
                        geo.DC[d * 3] = cx;
                        geo.DC[d * 3 + 1] = cy;
                        geo.DC[d * 3 + 2] = cz;
                    }
                    // Determinant of the 3x3 matrix m, expanded along its first row.
                    float det = m[0] * (m[4] * m[8] - m[7] * m[5])
                              - m[3] * (m[1] * m[8] - m[7] * m[2])
                              + m[6] * (m[1] * m[5] - m[4] * m[2]);
                    // A near-zero determinant is replaced by positive 1e-9 before inverting, even
                    // when the original value was negative.
                    if (Math.Abs(det) < 1e-09f) det = 1e-09f;
                    float inv = 1f / det;
                    int o = b * 9;
                    // Adjugate entries scaled by 1/det give the inverse matrix, stored as nine
                    // floats per box.
                    geo.Inv[o]     = (m[4] * m[8] - m[7] * m[5]) * inv;
                    geo.Inv[o + 1] = (m[6] * m[5] - m[3] * m[8]) * inv;
                    geo.Inv[o + 2] = (m[3] * m[7] - m[6] * m[4]) * inv;
                    geo.Inv[o + 3] = (m[7] * m[2] - m[1] * m[8]) * inv;
                    geo.Inv[o + 4] = (m[0] * m[8] - m[6] * m[2]) * inv;
                    geo.Inv[o + 5] = (m[6] * m[1] - m[0] * m[7]) * inv;
                    geo.Inv[o + 6] = (m[1] * m[5] - m[4] * m[2]) * inv;
                    geo.Inv[o + 7] = (m[3] * m[2] - m[0] * m[5]) * inv;
                    geo.Inv[o + 8] = (m[0] * m[4] - m[3] * m[1]) * inv;
                    // Each axis extent is half the sum of that component's magnitudes over the
                    // three columns: columns (4,0,0), (0,2,0), (0,0,6) at centre (10,0,0) give x
                    // from 8 to 12.
                    for (int axis = 0; axis < 3; axis++) {
                        float centre = axis == 0 ? cx : axis == 1 ? cy : cz;
                        float half = 0.5f * (Math.Abs(m[axis]) + Math.Abs(m[3 + axis]) + Math.Abs(m[6 + axis]));
                        geo.Lo[b * 3 + axis] = centre - half;
                        geo.Hi[b * 3 + axis] = centre + half;
                    }
                }

                // Triangles: three corners, kept as a corner and two edges.
                for (int t = 0; t < geo.NT; t++) {
                    float[] p = new float[9];
                    for (int n = 0; n < 9; n++) p[n] = rd.ReadSingle();
                    // Triangle t shares the per-primitive arrays at slot NB + t.
                    int slot = geo.NB + t;
                    geo.Bul[slot] = rd.ReadByte();
                    int o = t * 9;
                    geo.V[o]     = p[0];
                    geo.V[o + 1] = p[1];
                    geo.V[o + 2] = p[2];
                    geo.V[o + 3] = p[3] - p[0];
                    geo.V[o + 4] = p[4] - p[1];
                    geo.V[o + 5] = p[5] - p[2];
                    geo.V[o + 6] = p[6] - p[0];
                    geo.V[o + 7] = p[7] - p[1];
                    geo.V[o + 8] = p[8] - p[2];
                    for (int axis = 0; axis < 3; axis++) {
                        float lo = Math.Min(p[axis], Math.Min(p[3 + axis], p[6 + axis]));
                        float hi = Math.Max(p[axis], Math.Max(p[3 + axis], p[6 + axis]));
                        // Padding by 0.01 gives a flat triangle a bounding box of nonzero
                        // thickness.
                        geo.Lo[slot * 3 + axis] = lo - 0.01f;
                        geo.Hi[slot * 3 + axis] = hi + 0.01f;
                    }
                }

                geo.DR = new float[geo.ND];
                geo.DT = new byte[geo.ND];
                // Every door starts with radius 25 and type 0, centred on its box, until version 3
                // data overrides these.
                for (int d = 0; d < geo.ND; d++) geo.DR[d] = 25f;
                if (version >= 3) {
                    // DScan also switches off the height lift in DoorOpen.
                    geo.DScan = true;
                    for (int d = 0; d < geo.ND; d++) {
                        geo.DC[d * 3]     = rd.ReadSingle();
                        geo.DC[d * 3 + 1] = rd.ReadSingle();
                        geo.DC[d * 3 + 2] = rd.ReadSingle();
                        geo.DR[d] = rd.ReadSingle();
                        geo.DT[d] = rd.ReadByte();
                    }
                }
            }
            // The tree is built only after all bounds are filled, since Split reads Lo and Hi.
            geo.Build();
            return geo;
        }

        /// <summary>
        /// Node 0 is the root, so its bounds become the map extents; with no primitives those
        /// extents stay 0.
        /// </summary>
        void Build() {
            int count = NB + NT;
            prim = new int[count];
            for (int i = 0; i < count; i++) prim[i] = i;
            // A binary tree with at most count leaves has at most 2 * count - 1 nodes; the floor
            // of 1 keeps the arrays nonempty when count is 0.
            int cap = Math.Max(1, 2 * count);
            nodeL = new int[cap];
            nodeR = new int[cap];
            nodeFirst = new int[cap];
            nodeCount = new int[cap];
            nLo = new float[cap * 3];
            nHi = new float[cap * 3];
            nodes = 0;
            if (count > 0) {
                Split(0, count);
                MinX = nLo[0];
                MinY = nLo[1];
                MinZ = nLo[2];
                MaxX = nHi[0];
                MaxY = nHi[1];
                MaxZ = nHi[2];
            }
        }

        /// <summary>
        /// Makes a node over prim[first .. first + count) and, above four
        /// primitives, halves it along its widest axis.
        /// </summary>
        int Split(int first, int count) {
            // Nodes are numbered in creation order, depth first, so a parent always precedes its
            // children.
            int node = nodes++;
            float[] lo = { float.MaxValue, float.MaxValue, float.MaxValue };
            float[] hi = { float.MinValue, float.MinValue, float.MinValue };
            for (int i = first; i < first + count; i++) {
                int p = prim[i];
                for (int axis = 0; axis < 3; axis++) {
                    lo[axis] = Math.Min(lo[axis], Lo[p * 3 + axis]);
                    hi[axis] = Math.Max(hi[axis], Hi[p * 3 + axis]);
                }
            }
            for (int axis = 0; axis < 3; axis++) {
                nLo[node * 3 + axis] = lo[axis];
                nHi[node * 3 + axis] = hi[axis];
            }
            nodeFirst[node] = first;
            nodeCount[node] = count;
            nodeL[node] = nodeR[node] = -1;
            // Four or fewer primitives make a leaf.
            if (count <= 4) return node;

            int widest = 0;
            float span = -1f;
            for (int axis = 0; axis < 3; axis++) {
                if (hi[axis] - lo[axis] > span) {
                    span = hi[axis] - lo[axis];
                    widest = axis;
                }
            }
            // Sorting a copy and writing it back rearranges only this node's range of prim,
            // leaving other ranges untouched.
            int[] order = new int[count];
            Array.Copy(prim, first, order, 0, count);
            float[] keys = new float[count];
            for (int i = 0; i < count; i++) {
                int p = order[i];
                // Lo + Hi is twice the centre on the widest axis, so sorting by it orders
                // primitives by centre without dividing.
                keys[i] = Lo[p * 3 + widest] + Hi[p * 3 + widest];
            }
            Array.Sort(keys, order);
            Array.Copy(order, 0, prim, first, count);
            // Splits at the median count: 9 primitives give halves of 4 and 5, and the 5 splits
            // again into 2 and 3.
            int half = count / 2;
            nodeL[node] = Split(first, half);
            nodeR[node] = Split(first + half, count - half);
            // Zero marks an inner node; its primitives are reached through its children.
            nodeCount[node] = 0;
            return node;
        }

        /// <summary>
        /// Whether a ray from (ox, oy, oz) with inverse direction (ix, iy, iz)
        /// meets the box at lo/hi[o] within tmax.
        /// </summary>
        static bool SlabBox(float[] lo, float[] hi, int o, float ox, float oy, float oz,
                            float ix, float iy, float iz, float tmax) {
            // The ray's parameter starts as the range 0 to tmax and each axis narrows it to where
            // the ray lies between that axis's two planes; once the range empties, the ray misses.
            // o is the x entry, with y and z at o + 1 and o + 2.
            float tIn = 0f, tOut = tmax;
            float t0 = (lo[o] - ox) * ix, t1 = (hi[o] - ox) * ix;
            if (t0 > t1) { float s = t0; t0 = t1; t1 = s; }
            tIn = Math.Max(tIn, t0);
            tOut = Math.Min(tOut, t1);
            if (tIn > tOut) return false;
            t0 = (lo[o + 1] - oy) * iy;
            t1 = (hi[o + 1] - oy) * iy;
            if (t0 > t1) { float s = t0; t0 = t1; t1 = s; }
            tIn = Math.Max(tIn, t0);
            tOut = Math.Min(tOut, t1);
            if (tIn > tOut) return false;
            t0 = (lo[o + 2] - oz) * iz;
            t1 = (hi[o + 2] - oz) * iz;
            if (t0 > t1) { float s = t0; t0 = t1; t1 = s; }
            tIn = Math.Max(tIn, t0);
            tOut = Math.Min(tOut, t1);
            return tIn <= tOut;
        }
    }

    #endregion
}
