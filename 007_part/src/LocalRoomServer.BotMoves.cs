using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

// Bots for the local server: position sync, the think loop, the position guard and the senses.
public partial class LocalRoomServer : MonoBehaviour, INetEventListener
{
    void SendMove(Brain b, long now, bool force)
    {
        // 62 ms while a human is in the room, 100 ms otherwise
        int humans;
        roomHumans.TryGetValue(b.R, out humans);
        if (!force && now < b.NextMoveSend) return;
        b.NextMoveSend = now + (humans > 0 ? 62 : 100);
        Player p = b.P; NavMap nav = b.Nav;
        if (!float.IsNaN(b.SentX))
        {
            float dx = p.X - b.SentX, dz = p.Z - b.SentZ;
            float cap = Math.Max(2.5f, (p.Zombie ? 36f : 17f) * (now - b.SentAt) / 1000f * 1.3f);
            if (dx * dx + dz * dz > cap * cap) St(p.Room).Jerks++;
        }
        b.SentX = p.X; b.SentZ = p.Z; b.SentAt = now;
        if (moveLog && humans > 0) BotLog("mv " + p.Actor + " " + now + " " + P3(p.X, p.Y, p.Z)
            + (b.InAir ? " air" : "") + (b.VaultUntil > 0 ? " vault" : ""));

        float sx = p.X, sz = p.Z, eyeY = p.Y + 5.2f;
        float tx, ty, tz;
        if (b.Target != null && b.Target.Alive && now >= b.TargetSince)
        {
            tx = b.Target.X;
            ty = b.Target.Y + 3.6f + b.AimPitchY;
            tz = b.Target.Z;
        }
        else
        {
            tx = sx + (float)Math.Sin(b.Facing * Math.PI / 180) * 25f;
            tz = sz + (float)Math.Cos(b.Facing * Math.PI / 180) * 25f;
            ty = eyeY + b.AimPitchY;
        }
        // pitch toward a seen target, otherwise a small tilt; clamped to +-35 and packed into 0..1
        float dx2 = tx - sx, dz2 = tz - sz;
        float hd = (float)Math.Sqrt(dx2 * dx2 + dz2 * dz2);
        float spitch = (b.Target != null && b.Target.Alive && now >= b.TargetSince && !b.Lost)
            ? -(float)(Math.Atan2(ty - eyeY, Math.Max(4f, hd)) * 180 / Math.PI) : 0.5f + b.LookTilt;
        // small head tilts now and then: a perfectly frozen head reads as a slideshow
        if (now >= b.NextGlance)
        {
            b.NextGlance = now + 1500 + rng.Next(3500);
            b.LookTilt = (float)(rng.NextDouble() * 6 - 2.5);
        }
        spitch = Math.Max(-35f, Math.Min(35f, spitch));
        float packed = 0.5f + spitch / 180f;
        Hashtable tt = new Hashtable();
        tt[(byte)1] = p.X; tt[(byte)2] = p.Y; tt[(byte)3] = p.Z; tt[(byte)4] = packed;
        tt[(byte)5] = ((b.Facing % 360) + 360) % 360; tt[(byte)7] = b.Facing; tt[(byte)8] = now;
        Handle(p, 99, tt, DeliveryMethod.Unreliable);
    }

    // feet height: the body position minus the nav map's feet offset
    float FeetY(Brain b) { return b.P.Y - b.Nav.FeetOff; }

    void Think(Brain b, float dt, long now)
    {
        Player p = b.P; Room r = p.Room;
        if (r == null) { RemoveBot(b, "no room"); return; }
        if (b.Nav == null)
        {
            b.Nav = NavOf(r);
            if (b.Nav == null) return;
        }

        if (!p.Alive)
        {
            if (b.Leaving) return;
            if (now >= b.SpawnAt && b.SpawnAt > 0 && !r.Paused && !(r.Zm && p.ZOut))
            {
                if (p.Team < 0 || (r.Team && !r.Zm)) ChooseTeam(b);
                Hashtable sp = new Hashtable();
                sp[(byte)239] = (p.Team < 0 ? (short)0 : p.Team);
                Handle(p, 100, sp, DeliveryMethod.ReliableOrdered);
                if (p.Alive) OnSpawn(b, now); else b.SpawnAt = now + 3000;
            }
            return;
        }
        if (r.Paused)
        {
            // paused: stand still, now and then a round callout
            b.VX = b.VZ = 0;
            Anim(b, 0);
            b.Target = null;
            if (rng.Next(4000) == 0) Say(b, RoundLines[rng.Next(RoundLines.Length)], 500);
            return;
        }

        if (zmSpots != null)
        {
            ZmTest(b, now);
            if (ReferenceEquals(b, zmBait)) return;     // the bait stands by on the spot
        }

        if (b.NextTaunt > 0 && now >= b.NextTaunt) { b.NextTaunt = 0; Taunt(b); }
        Rocket(b, now);
        Melee(b, now);
        Senses(b, now);
        Decide(b, now);
        Move(b, dt, now);
        Guard(b, now);
        Combat(b, now);
        SendMove(b, now, false);
    }

    // ground under the feet at five sample points, strict colliders only
    static bool GeoGround(Geo g, float x, float feet, float z)
    {
        bool old = Geo.Strict; Geo.Strict = true;
        try
        {
            for (int i = 0; i < GOX.Length; i++)
                if (g.Free(x + GOX[i], feet + 1, z + GOZ[i], x + GOX[i], feet - 1, z + GOZ[i], false) < 1.999f) return true;
            return false;
        }
        finally { Geo.Strict = old; }
    }

    // solid between the feet and 3 units above them
    static bool GeoUnderFloor(Geo g, float x, float feet, float z)
    {
        bool old = Geo.Strict; Geo.Strict = true;
        try { return g.Free(x, feet + 3f, z, x, feet, z, false) < 1.8f; }
        finally { Geo.Strict = old; }
    }

    // per-zombie 0.5 s position log lines: returns the due time and moves it on once reached
    long ZmPosNext(Brain b) { long t; zmPosAt.TryGetValue(b, out t); if (Now() >= t) zmPosAt[b] = Now() + 500; return t; }

    // zombie survival spot test: a human bot is the bait and stands on each spot in turn for 30 s;
    // the log tells how many zombies reached it and how soon
    void ZmTest(Brain b, long now)
    {
        Player p = b.P; Room r = p.Room;
        if (r == null || !r.Zm || !p.Alive) return;
        if (zmRoom == null)
        {
            if (p.Zombie) return;
            zmRoom = r; zmBait = b;
            BotLog("zmtest room " + r.Name + " map " + r.M.Name + ", bait " + p.Name);
        }
        if (!ReferenceEquals(r, zmRoom)) return;
        Brain cur;
        if (zmBait == null || !zmBait.P.Alive || zmBait.P.Zombie || !ReferenceEquals(zmBait.P.Room, r)
            || !brains.TryGetValue(zmBait.P.Actor, out cur) || !ReferenceEquals(cur, zmBait))
        {
            if (p.Zombie) return;
            zmBait = b;
        }
        if (!ReferenceEquals(b, zmBait))
        {
            if (p.Zombie && zmIdx >= 0 && now >= ZmPosNext(b))
                BotLog("zmpos " + zmRound + " " + (zmIdx + 1) + " " + p.Actor + " " + (now - zmAt) + " " + P3(p.X, p.Y, p.Z));
            if (p.Zombie && zmIdx >= 0)
            {
                float[] s = zmSpots[zmIdx];
                float dx = p.X - s[0], dz = p.Z - s[2], dy = p.Y - s[1];
                if (dx * dx + dz * dz < 16f && Math.Abs(dy) < 3f && zmReached.Add(p.Actor) && zmFirst < 0) zmFirst = now - zmAt;
            }
            return;
        }
        if (zmIdx < 0 || now - zmAt >= 30000)
        {
            if (zmIdx >= 0)
            {
                float[] s = zmSpots[zmIdx];
                int zombies = 0, below = 0;
                foreach (Player o in Members(r))
                {
                    if (!o.Alive || !o.Zombie) continue;
                    zombies++;
                    float dx = o.X - s[0], dz = o.Z - s[2];
                    if (dx * dx + dz * dz < 144f && o.Y < s[1] - 3f) below++;
                }
                BotLog("zmtest " + r.M.Name + " round " + zmRound + " spot " + (zmIdx + 1) + " " + P3(s[0], s[1], s[2])
                    + ": zombies " + zombies + ", reached " + zmReached.Count
                    + (zmFirst < 0 ? "" : " (first after " + (zmFirst / 1000f).ToString("0.0", CultureInfo.InvariantCulture) + " s)")
                    + ", below at the end " + below);
                foreach (Brain z in brains.Values)
                {
                    Player zp = z.P;
                    if (!ReferenceEquals(zp.Room, r) || !zp.Alive || !zp.Zombie) continue;
                    float dx = zp.X - s[0], dz = zp.Z - s[2];
                    BotLog("zmtest   " + zp.Name + " hd " + Math.Sqrt(dx * dx + dz * dz).ToString("0", CultureInfo.InvariantCulture)
                        + " dy " + (zp.Y - s[1]).ToString("0.0", CultureInfo.InvariantCulture)
                        + " target " + (z.Target != null ? z.Target.Name : "-") + (ReferenceEquals(z.Target, zmBait.P) ? "(bait)" : "")
                        + " goal " + (z.HasGoal ? z.GoalKind.ToString() : "-") + (z.LastPartial ? " partial" : "")
                        + (now < z.UnreachUntil ? " unreach " + z.Unreach : "") + " lost " + (z.Lost ? 1 : 0));
                }
            }
            zmIdx = (zmIdx + 1) % zmSpots.Count;
            if (zmIdx == 0) zmRound++;
            zmAt = now;
            zmReached.Clear();
            zmFirst = -1;
        }
        float[] spot = zmSpots[zmIdx];
        bool jump = p.X != spot[0] || p.Y != spot[1] || p.Z != spot[2];
        if (jump) b.SentX = float.NaN;          // a teleport: the sent-position jerk check must not count it
        p.X = spot[0]; p.Y = spot[1]; p.Z = spot[2];
        p.Health = 100000;
        b.HasGoal = false; b.Path.Clear(); b.InAir = false; b.VX = b.VZ = 0;
        b.Target = null;
        SendMove(b, now, jump);
    }

    // bot-guard test: drop a bot 5 units every N s (on the ground, not mid-air);
    // the bot's own guard must snap it back up onto the map
    void GuardTest(Brain b, long now)
    {
        Player p = b.P; Room r = p.Room;
        if (ReferenceEquals(guardTestBot, b) && now < guardTestUntil)
            if (now >= b.GuardAt) BotLog("guardtest track " + p.Name + " " + P3(p.X, FeetY(b), p.Z) + " air " + (b.InAir ? 1 : 0) + " t+" + (now - (guardTestUntil - 3000)));
        if (now < guardTestAt) return;
        if (b.InAir || r == null) return;       // already flying, or between rooms: try again later
        Player watcher = null;
        foreach (Player o in Members(r)) if (!IsBot(o.UserId) && o.Alive) { watcher = o; break; }
        if (watcher == null) return;            // nobody to watch: no show, no move
        foreach (Player o in Members(r))        // test the bot nearest to the watching player
            if (IsBot(o.UserId) && o.Alive && !ReferenceEquals(o, p) && Dist(o, watcher) < Dist(p, watcher)) return;
        guardTestAt = now + guardTestSec * 1000L; guardTestBot = b; guardTestUntil = now + 3000;
        BotLog("guardtest drop " + p.Name + " from " + P3(p.X, FeetY(b), p.Z) + " to 5 under the floor");
        p.Y -= 5;                               // 5 units down
        b.HasGoal = false; b.Path.Clear(); b.VX = b.VZ = 0;
        b.SentX = float.NaN;                    // a teleport: the sent-position jerk check must not count it
        SendMove(b, now, true);                 // the new position hits the wire now, not at the next beat
    }

    // bottom for the map: the lowest spawn point minus 8 units, computed once per map
    float MapBottom(MapData m)
    {
        float b;
        if (mapBottom.TryGetValue(m.Name, out b)) return b;
        b = float.MaxValue;
        foreach (SpawnPoint sp in m.Spawns) if (sp.Y < b) b = sp.Y;
        b = b == float.MaxValue ? -1e9f : b - 8;
        mapBottom[m.Name] = b;
        BotLog("map bottom " + m.Name + " " + b.ToString("0.0", CultureInfo.InvariantCulture) + " (lowest spawn - 8)");
        return b;
    }

    // is the bot outside the map, below its bottom, over no floor, or with solid just above its feet?
    bool BotUnder(Brain b)
    {
        Player p = b.P; NavMap n = b.Nav;
        if (n == null) return false;
        float feet = FeetY(b);
        if (n.Col(p.X, p.Z) < 0) return true;                 // outside the map
        if (p.Room != null && p.Room.M != null && feet < MapBottom(p.Room.M)) return true;
        if (float.IsNaN(n.FloorBelow(p.X, p.Z, feet + 1, 0))) return true;   // nothing to stand on below the feet
        return n.G != null && GeoUnderFloor(n.G, p.X, feet, p.Z);
    }

    // a shot from a bot that is under the map: counted in the room's stats
    bool BotShooterUnder(Player shooter)
    {
        Brain sb; if (!brains.TryGetValue(shooter.Actor, out sb)) return false;
        if (!BotUnder(sb)) return false;
        St(shooter.Room).UnderShots++;
        return true;
    }

    // bot guard: half a second in a bad position (too long in the air, outside or under the map,
    // inside a box) snaps the bot to the nearest safe floor node, or else to a spawn point
    void Guard(Brain b, long now)
    {
        if (guardTestSec > 0) GuardTest(b, now);
        if (b.VaultUntil > 0) { b.BadSince = 0; return; }     // mid-vault: nothing to judge here
        if (now < b.GuardAt) return;
        b.GuardAt = now + 250;
        Player p = b.P; NavMap n = b.Nav; Room r = p.Room;
        if (n == null || r == null || r.M == null || r.M.Spawns.Count == 0) return;
        string bad = null;
        float feet = FeetY(b);
        if (b.InAir)
        {
            if (b.AirSince == 0) b.AirSince = now;
            if (now - b.AirSince > 3000) bad = "in the air for 3 s";
            else if (BotUnder(b)) bad = "fell under the floor";
        }
        else
        {
            b.AirSince = 0;
            if (n.Col(p.X, p.Z) < 0) bad = "outside the map";
            else if (r.M != null && feet < MapBottom(r.M)) bad = "below the map bottom";
            else if (float.IsNaN(n.FloorBelow(p.X, p.Z, feet + 1, 0))) bad = "nothing to stand on below";
            // the map's own colliders: inside a box, no ground, or solid over the feet
            else if (n.G != null)
            {
                if (n.G.InsideBox(p.X, feet + AcRangeMul, p.Z) || n.G.InsideBox(p.X, feet + 4, p.Z)) bad = "inside a solid box";
                else if (!GeoGround(n.G, p.X, feet, p.Z)) bad = "no real ground under the feet";
                else if (GeoUnderFloor(n.G, p.X, feet, p.Z)) bad = "under the real floor";
            }
        }
        if (now - guardSumAt > 600000L) { guardSumAt = now;
            if (guardByMap.Count > 0) { var gs = new StringBuilder("guard by map (since start):");
                foreach (KeyValuePair<string, int> kv in guardByMap) gs.Append(' ').Append(kv.Key).Append(' ').Append(kv.Value);
                BotLog(gs.ToString()); } }
        if (bad == null) { b.BadSince = 0; return; }
        if (b.BadSince == 0) { b.BadSince = now; return; }
        if (now - b.BadSince < 500) return;
        b.BadSince = 0; b.AirSince = 0;
        St(r).Guard++;
        int c; guardByMap.TryGetValue(r.M.Name, out c); guardByMap[r.M.Name] = ++c;
        int best = -1; float bestScore = float.MaxValue;
        int ci = (int)Math.Floor((p.X - n.OX) / n.Cell), cj = (int)Math.Floor((p.Z - n.OZ) / n.Cell);
        for (int di = -8; di <= 8; di++)
        {
            for (int dj = -8; dj <= 8; dj++)
            {
                int i = ci + di, j = cj + dj;
                if (i < 0 || j < 0 || i >= n.NX || j >= n.NZ) continue;
                int[] fl = n.Floors[i * n.NZ + j];
                if (fl == null) continue;
                for (int f = 0; f < fl.Length; f++)
                {
                    int idx = (i * n.NZ + j) * 8 + f;
                    float fy = n.Y(fl[f]);
                    float dyf = fy - feet;
                    if (dyf > AcRangeAdd || dyf < -25) continue;     // underfoot only: no uphill yank-up either
                    if (n.Trap != null && n.Trap[idx]) continue;
                    float score = di * di + dj * dj + dyf * dyf * 0.25f;  // prefer staying put
                    if (score >= bestScore) continue;
                    float nx = n.NX0(idx), nz = n.NZ0(idx);
                    // the node needs real ground, no solid just over it and no box around the body
                    if (n.G != null && (!GeoGround(n.G, nx, fy, nz) || GeoUnderFloor(n.G, nx, fy, nz)
                        || n.G.InsideBox(nx, fy + AcRangeMul, nz) || n.G.InsideBox(nx, fy + 4, nz))) continue;
                    bestScore = score; best = idx;
                }
            }
        }
        float nx0, ny0, nz0;
        if (best >= 0) { nx0 = n.NX0(best); ny0 = n.NY(best) + n.FeetOff; nz0 = n.NZ0(best); }
        else
        {
            SpawnPoint sp = r.M.Spawns[rng.Next(r.M.Spawns.Count)];
            float f = n.Floor(sp.X, sp.Z, sp.Y, 6, 3);
            nx0 = sp.X; nz0 = sp.Z; ny0 = float.IsNaN(f) ? sp.Y : f + n.FeetOff;
        }
        BotLog("guard: " + r.M.Name + " #" + c + " " + p.Name + " " + bad + " at " + P3(p.X, feet, p.Z) + " in " + r.Name + " -> " + (best >= 0 ? "nearest floor " : "spawn point ") + P3(nx0, ny0, nz0));
        p.X = nx0; p.Z = nz0; p.Y = ny0;      // body position over the chosen floor
        b.InAir = false; b.VY = 0; b.HasGoal = false; b.Path.Clear(); b.VX = b.VZ = 0; b.KX = b.KZ = 0; b.SentX = float.NaN;
        SendMove(b, now, true);
    }

    // is this map spawn point one a bot can walk out of? Measured once per map: from the spawn's node
    // at least a fifth of the map's non-trap nodes (50 at least) must be reachable
    bool BotSpawnOk(Room r, SpawnPoint s)
    {
        NavMap n = null; try { n = NavOf(r); } catch { }
        if (n == null || r.M == null) return true;        // no nav: the spawn counts as fine
        Dictionary<SpawnPoint, bool> d;
        if (!spawnOk.TryGetValue(r.M.Name, out d)) spawnOk[r.M.Name] = d = new Dictionary<SpawnPoint, bool>();
        if (d.TryGetValue(s, out bool ok)) return ok;
        float gy = n.Floor(s.X, s.Z, s.Y, 6, 3);
        int idx = float.IsNaN(gy) ? -1 : n.NodeAt(s.X, s.Z, gy, 2);
        int need = Math.Max(50, (n.Nodes.Count - n.Traps) / 5), got = idx < 0 ? 0 : n.ReachFrom(idx, need);
        ok = got >= need; d[s] = ok;
        if (!ok) BotLog("spawn " + r.M.Name + " " + s.Team + " " + P3(s.X, s.Y, s.Z) + ": a bot could not walk out (" + got + " floors) - bots skip it");
        return ok;
    }

    // a walkable spot 2 to 14 cells from the target player, on its level and in the bot's own area;
    // the bot's seed turns the preferred direction around the target
    float[] LevelSpot(Brain b, Player t)
    {
        NavMap n = b.Nav; Player p = b.P;
        int idx = n.NodeAt(p.X, p.Z, FeetY(b), 4); if (idx < 0) return null;
        float tfy = t.Y - n.FeetOff;
        int ci = (int)Math.Floor((t.X - n.OX) / n.Cell), cj = (int)Math.Floor((t.Z - n.OZ) / n.Cell);
        float best = float.MaxValue; int bi = -1;
        double rot = b.Seed % 360 * Math.PI / 180;
        for (int di = -14; di <= 14; di++) for (int dj = -14; dj <= 14; dj++)
        {
            if (di * di + dj * dj > 196 || di * di + dj * dj < 4) continue;   // between 2 and 14 cells away
            int i = ci + di, j = cj + dj; if (i < 0 || j < 0 || i >= n.NX || j >= n.NZ) continue;
            int[] fl = n.Floors[i * n.NZ + j]; if (fl == null) continue;
            for (int f = 0; f < fl.Length; f++)
            {
                int cand = (i * n.NZ + j) * 8 + f;
                if (Math.Abs(n.Y(fl[f]) - tfy) > AcRangeMul || !n.SameArea(idx, cand)) continue;
                if (n.Trap != null && n.Trap[cand]) continue;
                double an = Math.Atan2(dj, di) - rot;   // prefer the seed's direction
                float sc = (float)(1 - Math.Cos(an)) * 6f + (float)Math.Sqrt(di * di + dj * dj);
                if (sc < best) { best = sc; bi = cand; }
            }
        }
        return bi < 0 ? null : new[] { n.NX0(bi), n.NY(bi), n.NZ0(bi) };
    }

    void ChooseTeam(Brain b)
    {
        Player p = b.P; Room r = p.Room;
        if (!r.Team) { p.Team = 0; return; }
        // no team choice for bots in survival rooms
        if (r.Zm) return;
        if (p.Team >= 1) return;                // already on a team
        int h = 0, z = 0;
        foreach (Player o in Members(r)) if (!ReferenceEquals(o, p)) { if (o.Team == 1) h++; else if (o.Team == 2) z++; }
        short t = (short)(h < z ? 1 : z < h ? 2 : 1 + rng.Next(2));
        Hashtable tt = new Hashtable(); tt[(byte)239] = t;
        Handle(p, 156, tt, DeliveryMethod.ReliableOrdered);
    }

    void OnSpawn(Brain b, long now)
    {
        Player p = b.P;
        b.Path.Clear(); b.HasGoal = false; b.Target = null;
        b.InAir = false; b.VY = 0; b.VX = b.VZ = 0; b.KX = b.KZ = 0;
        b.Facing = p.Yaw; b.LastHp = p.Health; b.SentX = float.NaN;
        b.Burst = 0; b.RocketSlot = -1; b.MeleeVictim = null;
        float fy = b.Nav.Floor(p.X, p.Z, p.Y, 8, 4);
        if (!float.IsNaN(fy)) p.Y = fy + b.Nav.FeetOff;
        if (p.Zombie) { b.Slot = 0; b.ReadyAt = now + 300; }
        else
        {
            int s = ChooseSlot(b, 40f); if (s < 0) s = 2;
            b.Slot = -1; SwitchTo(b, s, now);
        }
        b.IdleUntil = now + 300 + rng.Next(900);
        b.StuckAt = now + 1500; b.StuckX = p.X; b.StuckZ = p.Z;
        // CTF: defend or attack by style; otherwise a human with a type-10 weapon in slot 6 may take the sniper role
        if (p.Room.Ctf) { b.Role = rng.Next(100) < (b.Style == "camper" || b.Style == "careful" ? 60 : b.Style == "rusher" ? 15 : 35) ? "defend" : "attack"; }
        else { WeaponDef sr = W(b, 6); b.Role = !p.Zombie && sr != null && sr.Type == 10 && rng.Next(100) < (b.Style == "sniper" ? 85 : b.Style == "rusher" ? 5 : 25) ? "sniper" : ""; }
        SendMove(b, now, true);         // the spawn position must hit the wire this frame
    }

    // ===== senses

    // every living enemy is tested by Senses, not just the nearest
    bool IsFoe(Player me, Player o)
    {
        if (ReferenceEquals(o, me) || !o.Alive || !ReferenceEquals(o.Room, me.Room)) return false;
        Room r = me.Room;
        if (r.Zm) return o.Zombie != me.Zombie;
        if (r.Team) return o.Team != me.Team;
        return true;
    }

    void Senses(Brain b, long now)
    {
        if (now < b.NextScan) return;
        b.NextScan = now + 180 + rng.Next(140);
        Player p = b.P; NavMap n = b.Nav;
        float ex = p.X, ey = p.Y + 5.2f, ez = p.Z;
        Player best = null; float bestScore = float.MaxValue, bestDist = float.MaxValue;
        foreach (Player o in Members(p.Room))
        {
            if (!IsFoe(p, o)) continue;
            float d = Dist(p, o); if (d > 230) continue;
            if (p.Zombie && now < b.UnreachUntil && o.Actor == b.Unreach && d > 6) continue;   // an unreachable foe only counts within 6 units
            float rel = Angle(b.Facing, Bearing(p.X, p.Z, o.X, o.Z));
            // beyond 14 units only what lies within 75 degrees of the facing is seen, besides the current target
            if (d >= 14 && o != b.Target && rel >= 75) continue;
            // line of sight against the map's own colliders, to the torso or the head
            Geo.Strict = true;
            bool see = n.LosStrict(ex, ey, ez, o.X, o.Y + 3.6f, o.Z)
                    || n.LosStrict(ex, ey, ez, o.X, o.Y + 5.4f, o.Z);   // head only: arm-only peeks stay unseen
            Geo.Strict = false;
            if (!see) continue;
            // nearest wins; the current target and humans are preferred
            float sc = d * (o == b.Target ? 0.6f : 1) * (IsBot(o.UserId) ? 1.1f : 1);
            if (sc < bestScore) { bestScore = sc; best = o; bestDist = d; }
        }
        if (best != null && best != b.Target && b.HurtBy != null && ReferenceEquals(b.Target, b.HurtBy) && b.HurtBy.Alive
            && ReferenceEquals(b.HurtBy.Room, p.Room) && now - b.HurtAt < 30000 && bestDist > 18) best = null;   // stay on a recent attacker unless the new foe is close
        if (best != null)
        {
            if (!ReferenceEquals(best, b.Target)) { int rt = Reaction(b); b.Target = best; b.TargetSince = now + rt; b.Burst = 0; BotStats st = St(p.Room); st.ReactSum += rt; st.ReactN++; }
            b.LX = best.X; b.LY = best.Y; b.LZ = best.Z; b.LastSeen = now; b.Lost = false;
        }
        else if (b.Target != null)
        {
            if (!b.Target.Alive || !ReferenceEquals(b.Target.Room, p.Room)) b.Target = null;
            else if (!b.Lost) { b.Lost = true; }            // lose sight: run a timer
            else if (now - b.LastSeen > (ReferenceEquals(b.HurtBy, b.Target) && now - b.HurtAt < 90000 ? 45000 : 6000 + (long)(b.Aggro * 5000)))
            {
                if (ReferenceEquals(b.HurtBy, b.Target))
                {
                    BotStats st = St(p.Room); long gap = now - b.HurtAt; st.GiveUpSum += gap; st.GiveUpN++;
                    if (st.GiveUpN == 1 || gap < st.GiveUpMin) st.GiveUpMin = (int)gap;
                    BotLog("memory: " + p.Name + " gave up " + b.Target.Name + " " + gap / 1000 + " s after being hurt, last seen " + (now - b.LastSeen) / 1000 + " s ago");
                }
                b.Target = null;
            }
        }

        // survival: a zombie without a seen target heads for the nearest reachable foe
        if (p.Zombie && p.Room != null && p.Room.Zm && (b.Target == null || b.Lost))
        {
            Player near = null; float best2 = float.MaxValue;
            foreach (Player o in Members(p.Room)) { if (!o.Alive || !IsFoe(p, o)) continue; if (o.Actor == b.Unreach && now < b.UnreachUntil) continue; float d = Dist(p, o); if (d < best2) { best2 = d; near = o; } }
            if (near != null)
            {
                if (!ReferenceEquals(near, b.Target)) { b.Target = near; b.TargetSince = now; }
                b.Lost = true; b.LX = near.X; b.LY = near.Y; b.LZ = near.Z; b.LastSeen = now;
            }
        }

        if (b.Target == null && !b.HasGoal)
        {
            foreach (Noise ns in noises)
            {
                if (ns.Actor == p.Actor || now - ns.At > 2500) continue;
                Player snd; if (!byActor.TryGetValue(ns.Actor, out snd) || !IsFoe(p, snd)) continue;
                float dx = ns.X - p.X, dz = ns.Z - p.Z; if (dx * dx + dz * dz > 90 * 90) continue;
                SetGoal(b, ns.X, ns.Y, ns.Z, 3);
                if (b.HasGoal && now < b.IdleUntil) b.IdleUntil = Math.Min(b.IdleUntil, now + 150 + rng.Next(350));
                break;
            }
        }
    }

    static float Bearing(float ax, float az, float bx, float bz) { return (float)(Math.Atan2(bx - ax, bz - az) * 180 / Math.PI); }
    static float Angle(float a, float b) { float d = Math.Abs(((b - a) % 360 + 540) % 360 - 180); return d; }
}
