/*
 * Chooses where each bot moves next and turns that choice into a walkable waypoint list. Decide
 * runs per bot. With a target it weighs, in order, cover when hurt, holding commitments, Utility's
 * scored actions, peeking, advancing, zombie climbs and a chase of the last-seen spot. With no
 * target it picks an objective, a sniper perch, a teammate, a foe, a spawn or a random node. Every
 * branch ends in SetGoal, which sets HasGoal only when it built a usable path, so callers test
 * HasGoal straight after each call to decide whether to return or fall through. Objective, Cover,
 * Advance and Peek return [x,y,z] candidates or null; Cover, Advance and Peek give floor heights,
 * which callers raise by nav.FeetOff.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public partial class LocalRoomServer : MonoBehaviour {
    /// <summary>
    /// Finds a node path from the bot's feet to the point, string-pulls it into b.Path and records
    /// the goal and its kind. The kinds used here are 1 for objective or wander, 2 for chase, 4 for
    /// cover, 5 for a sniper perch, 7 for advance and 8 for peek. The start node is searched within
    /// 4 units but the goal node within 30, so loosely placed targets still resolve.
    /// </summary>
    private void SetGoal(Brain b, float x, float y, float z, int kind) {
        NavMap nav = b.Nav;
        Player p = b.P;
        int from = nav.NodeAt(p.X, p.Z, FeetY(b), 4f);
        int to = nav.NodeAt(x, z, y - nav.FeetOff, 30f);
        // Unlike the no-path case below, this exit leaves NextWander untouched.
        if (from < 0 || to < 0) { b.HasGoal = false; return; }
        // The search tolerance widens from 3.6 to 7.5 for zombies, for boosted bots in Zm rooms,
        // and (next line) when the start node is flagged in nav.Trap.
        float tol = p.Zombie ? 7.5f
            : (p.Room != null && p.Room.Zm && HasBoost(b)) ? 7.5f : 3.6f;
        if (nav.Trap != null && nav.Trap[from]) tol = 7.5f;
        List<int> path;
        // Nodes in different areas skip the strict search and go straight to the relaxed variant
        // (last argument true), capped at 4000.
        if (!nav.SameArea(from, to)) path = nav.Path(from, to, tol, 4000, true);
        else {
            path = nav.Path(from, to, tol, 25000);
            // A capped search is inconclusive, not proof of separate spaces.
            // Keep searching (throttled, bounded): a real path ends it early,
            // only a genuine >250k-node flood gets cut and the relaxed search
            // takes over.
            if (path == null && nav.Capped && (Now() >= bigSearchAt ||
                    (p.Zombie && Now() >= b.BigSearchAt))) {
                // Big searches are throttled by a shared 150 ms window, which a zombie may bypass
                // if its own 3 s window has passed.
                bigSearchAt = Now() + 150; b.BigSearchAt = Now() + 3000;
                path = nav.Path(from, to, tol, 250000);
            }
            // The relaxed fallback runs only when the strict search was exhausted rather than
            // capped; a still-capped result leaves path null.
            if (path == null && !nav.Capped) path = nav.Path(from, to, tol, 4000, true);
        }
        // Partial paths are counted, and those with fewer than 4 nodes are dropped as not worth
        // walking.
        if (path != null && nav.Partial) {
            St(p.Room).Partial++;
            if (path.Count < 4) path = null;
        }
        if (path == null || path.Count == 0) {
            // On failure the bot waits 400 ms before its next wander pick.
            b.HasGoal = false; b.NextWander = Now() + 400;
            St(p.Room).NoPath++;
            // This log is limited to once per 30 s across all bots.
            if (Now() > noPathLogAt) {
                noPathLogAt = Now() + 30000;
                BotLog("nopath " + p.Room.Name + " from " + nav.NX0(from).ToString("0") + "," +
                       nav.NY(from).ToString("0.0") + "," + nav.NZ0(from).ToString("0") + " to " +
                       nav.NX0(to).ToString("0") + "," + nav.NY(to).ToString("0.0") + "," +
                       nav.NZ0(to).ToString("0") + " goal " + x.ToString("0") + "," + y.ToString("0.0") +
                       "," + z.ToString("0") + " kind " + kind);
            }
            return;
        }
        St(p.Room).Paths++;
        // String-pull: greedily extend each waypoint over walk-clear,
        // height-flat nodes; timed-link edges stay exact, one node apart.
        b.Path.Clear();
        int i = 0;
        // The first waypoint is the start node itself; PathI is set to 1 below so it is skipped.
        b.Path.Add(new float[] { nav.NX0(path[0]), nav.NY(path[0]), nav.NZ0(path[0]) });
        while (i < path.Count - 1) {
            int best = i + 1;
            // Looks up to 24 nodes ahead, farthest first, and takes the first one reachable in a
            // straight walk. For a 10-node path at i = 0, k runs 9 down to 2; if none is walkable,
            // best stays at 1.
            for (int k = Math.Min(path.Count - 1, i + 24); k > i + 1; k--)
                if (nav.Walkable(nav.NX0(path[i]), nav.NY(path[i]), nav.NZ0(path[i]),
                        nav.NX0(path[k]), nav.NY(path[k]), nav.NZ0(path[k]))) { best = k; break; }
            // Cuts the jump short at the first node-to-node height change above AcRangeMul, so a
            // step becomes a waypoint of its own.
            for (int k = i + 1; k <= best; k++)
                if (Math.Abs(nav.NY(path[k]) - nav.NY(path[k - 1])) > AcRangeMul) { best = k; break; }
            bool jl = false; float jlPeak = 2.3f;
            // A link edge may not be skipped over. If it lies beyond the first edge, the waypoint
            // stops at the link's start node; if it is the first edge, the link end becomes the
            // waypoint and carries its peak.
            for (int k = i + 1; k <= best; k++)
                if (nav.IsLink(path[k - 1], path[k])) {
                    if (k - 1 > i) best = k - 1;
                    else { best = k; jl = true; jlPeak = nav.LinkPeak(path[k - 1], path[k]); }
                    break;
                }
            // Adds jitter of ±0.4 on x and z so bots sharing a route don't stack on the same line.
            float jx = (float)(rng.NextDouble() - 0.5) * 0.8f;
            float jz = (float)(rng.NextDouble() - 0.5) * 0.8f;
            // No jitter on the final waypoint or on one reached by a height step, where an offset
            // could miss the ledge.
            if (best == path.Count - 1 || Math.Abs(nav.NY(path[best]) - nav.NY(path[best - 1])) > AcRangeMul) { jx = 0; jz = 0; }
            if (jl) { jx = 0; jz = 0; }
            // A 4-element waypoint marks a link, with the peak as its fourth value; plain
            // waypoints have 3.
            b.Path.Add(jl
                ? new float[] { nav.NX0(path[best]), nav.NY(path[best]), nav.NZ0(path[best]), jlPeak }
                : new float[] { nav.NX0(path[best]) + jx, nav.NY(path[best]), nav.NZ0(path[best]) + jz });
            i = best;
        }
        b.LastPartial = nav.Partial;
        b.PathI = 1; b.CenterFirst = false;
        b.GX = x; b.GY = y; b.GZ = z; b.HasGoal = true; b.GoalKind = kind;
        // Repath falls due 2500–3999 ms later.
        b.RepathAt = Now() + 2500 + rng.Next(1500);
    }

    private void Decide(Brain b, long now) {
        Player p = b.P;
        Room r = p.Room;
        NavMap nav = b.Nav;
        // Idling is cut short as soon as a target exists.
        if (now < b.IdleUntil && b.Target == null) return;
        // Hurt: break off to COVER (disengaged) instead of duel-to-death.
        if (b.Target != null) {
            Player te = b.Target;
            // Careful bots retreat below 45 health; the rest below EnhFire.
            int hurt = b.Style == "careful" ? 45 : EnhFire;
            // Healing back over the threshold re-arms the roll, so a later drop rolls again.
            if (p.Health >= hurt) { b.LowRolled = false; b.WantCover = false; }
            else if (!b.LowRolled && !p.Zombie) { // one roll per episode
                b.LowRolled = true;
                St(r).LowHp++;
                // Next(4) yields 0–3, so values 0, 1 and 2 give cover: a 75% chance.
                b.WantCover = rng.Next(4) < 3; // 75%
                b.RetreatUntil = 0; b.CoverAsk = now;
            }
            // ReloadCover also triggers a cover search. RetreatUntil was zeroed at the roll so the
            // first attempt can proceed.
            if ((b.WantCover || b.ReloadCover) && now > b.RetreatUntil && !p.Zombie) {
                float[] cov = Cover(b, te);
                // After 2 s without a cover spot, only the low-health case (not ReloadCover)
                // relaxes.
                if (cov == null && b.WantCover && now - b.CoverAsk > 2000) {
                    // Relax: hide AWAY from the foe, however close.
                    float ang = (float)Math.Atan2(p.X - te.X, p.Z - te.Z);
                    for (float rr = 18f; rr >= 6f && cov == null; rr -= 4f) {
                        float cx = p.X + (float)Math.Sin(ang) * rr, cz = p.Z + (float)Math.Cos(ang) * rr;
                        float cf = nav.Floor(cx, cz, FeetY(b), 6f, 3f);
                        if (!float.IsNaN(cf)) cov = new float[]{cx, cf, cz};
                    }
                }
                if (cov != null) {
                    // Cover returns floor height, so FeetOff is added as SetGoal expects.
                    SetGoal(b, cov[0], cov[1] + nav.FeetOff, cov[2], 4);
                    if (b.HasGoal) {
                        if (b.WantCover) St(r).LowCover++;
                        b.WantCover = false; b.ReloadCover = false;
                        // Retreat HOLD: stay dug in while regenerating.
                        b.RetreatUntil = now + ZombieRegenDelay + rng.Next(3000);
                        // If SetGoal failed, the cover flags stay set and the next Decide tries
                        // again.
                        return;
                    }
                }
            }
            // Hold the coverspot until the retreat window closes.
            if (b.GoalKind == 4 && b.HasGoal && now < b.RetreatUntil) return;
            // want is the preferred fighting distance per weapon type. Zombies use 0, so they
            // always fall into the chase branch.
            float d = Dist(p, te);
            WeaponDef w = W(b, b.Slot);
            float want = p.Zombie ? 0f : w == null ? 20f
                : (w.Type == 1 || w.Type == 2) ? 2f : w.Type == 7 ? 9f
                : w.Type == ExpRevenge ? 70f : w.Type == 8 ? 35f : w.Type == 3 ? 22f : 28f;
            // A commitment is a promise to execute: while one is active, keep it.
            if (!p.Zombie) {
                // Acts 9–12 are kept while their own goal kind is active and ActUntil has not
                // passed.
                if (b.Act >= 9 && b.Act <= 12 && b.HasGoal && b.GoalKind == b.Act && now < b.ActUntil) return;
                // Act 13 with the foe lost holds position, clearing the goal until HoldUntil.
                if (b.Act == 13 && b.Lost && now < b.HoldUntil) { b.HasGoal = false; return; }
                // Utility reasoning: rank the options with noise, may COMMIT.
                if (botsUtility && now >= b.NextChoice && Utility(b, te, d, want, w, now)) return;
            }
            // Lost the foe: peek a covered angle at its last spot before giving up.
            if (b.Lost && !p.Zombie && now - b.LastSeen < 5000 && b.GoalKind != 8 && now >= b.ChaseRetryAt) {
                // Peeking applies only within 5 s of losing sight, when no peek goal exists and
                // the retry timer has passed.
                float[] pk = Peek(b);
                if (pk != null) {
                    SetGoal(b, pk[0], pk[1] + nav.FeetOff, pk[2], 8);
                    if (b.HasGoal) { St(r).Peeks++; return; }
                }
                // A failed peek search waits 600 ms before one retry.
                b.ChaseRetryAt = now + 600; // no spot yet: one retry, then fall through
            }
            // Keep a peek goal while the foe has been out of sight for under 6s.
            if (b.GoalKind == 8 && b.HasGoal && b.Lost && now - b.LastSeen < 6000) return;
            // Known but out of killing range: close the distance.
            if (!b.Lost && !p.Zombie && d > want * 1.6f + 6f) {
                // An existing advance goal is kept rather than recomputed. The trigger distance is
                // want × 1.6 + 6, e.g. 50.8 for the default 28.
                if (b.GoalKind == 7 && b.HasGoal) return;
                if (now < b.ChaseRetryAt) { /* wait out the failure penalty */ }
                else {
                    float[] ap = Advance(b, te);
                    if (ap != null) {
                        SetGoal(b, ap[0], ap[1] + nav.FeetOff, ap[2], 7);
                        if (b.HasGoal) { St(r).Advances++; return; }
                    }
                    // A failed advance search costs a 1200–1999 ms penalty.
                    b.ChaseRetryAt = now + 1200 + rng.Next(800);
                }
                // Weapons preferring more than 9 units stop rather than chase when out of range.
                // Close-range ones (want 2 or 9) fall through to the chase below.
                if (want > 9f) { b.HasGoal = false; return; }
            }
            // Zombie climb: when the prey stands on a ledge within jump reach
            // above and the jump is clear, jump first and let the chase close
            // the rest in the air.
            if (p.Zombie && !b.InAir && now >= b.NextJump) {
                // A climb needs the prey more than 2 and less than ZombieClimbMax above, and under
                // 8 units away horizontally.
                float dy = te.Y - p.Y;
                float qx = te.X - p.X, qz = te.Z - p.Z;
                float ph = (float)Math.Sqrt(qx * qx + qz * qz);
                // The debug line appears at most every 5 s and only evaluates ClimbClear when the
                // range tests would pass.
                if (botsDebug && dy > 2f && now > climbLogAt) {
                    climbLogAt = now + 5000;
                    BotLog("climb check " + r.Name + ": " + p.Name + " under " + te.Name +
                           " dy " + dy.ToString("0.0", CultureInfo.InvariantCulture) +
                           " hd " + ph.ToString("0.0", CultureInfo.InvariantCulture) +
                           " clear " + (ph < 8f && dy < ZombieClimbMax ? ClimbClear(b, te).ToString() : "-") +
                           " at " + P3(p.X, p.Y, p.Z) + " prey " + P3(te.X, te.Y, te.Z));
                }
                if (dy > 2f && dy < ZombieClimbMax && ph < 8f && ClimbClear(b, te)) {
                    // Clearing HasGoal makes the chase repath after the jump.
                    ClimbJump(b, te, dy, now); St(r).Climbs++; b.HasGoal = false; return;
                }
            }
            // Repath only when stalled, stale, missing, or the prey moved.
            if (b.Lost || d > want * 1.6f + 6f || p.Zombie) {
                // Repaths only after the retry timer, and then only when there is no goal,
                // RepathAt has passed, or the goal has drifted over 6 units (horizontally) from
                // the last-seen spot.
                if (now >= b.ChaseRetryAt && (!b.HasGoal || now > b.RepathAt || Dist3(b.GX, b.GZ, b.LX, b.LZ) > 6f)) {
                    // Seed mod 360 is used as degrees. For Seed 725 that is 5°, giving an offset
                    // of about (2.49, 0.22) at radius 2.5.
                    float seed2 = (b.Seed % 360) * (float)Math.PI / 180f; // stable per bot
                    float gx = b.LX + (float)Math.Cos(seed2) * 2.5f, gz = b.LZ + (float)Math.Sin(seed2) * 2.5f;
                    // Zombies near the prey aim at a per-bot offset around the
                    // last seen spot when that offset has floor.
                    if (p.Zombie && Dist(p, te) < 25f && !float.IsNaN(nav.Floor(gx, gz, b.LY - nav.FeetOff, 0.8f, 0.8f)))
                        { SetGoal(b, gx, b.LY, gz, 2); if (!b.HasGoal) SetGoal(b, b.LX, b.LY, b.LZ, 2); }
                    else SetGoal(b, b.LX, b.LY, b.LZ, 2);
                    // The offset goal falls back to the exact last-seen spot before counting as a
                    // failure.
                    if (!b.HasGoal) {
                        // Failed searches wait before retrying; a zombie tries a
                        // climb or a jump before giving up on the prey.
                        b.ChaseRetryAt = now + 700 + rng.Next(800);
                        // After a successful climb the counter is zeroed, then the increment below
                        // leaves it at 1.
                        if (p.Zombie) {
                            float dyc = te.Y - p.Y, qx = te.X - p.X, qz = te.Z - p.Z;
                            float ph = (float)Math.Sqrt(qx * qx + qz * qz);
                            if (!b.InAir && dyc > 2f && dyc < ZombieClimbMax && ph < 8f && ClimbClear(b, te)) {
                                ClimbJump(b, te, dyc, now);
                                b.ChaseFails = 0; St(r).Climbs++;
                            } else if (!b.InAir && rng.Next(3) == 0) {
                                // On a 1-in-3 chance, the bot makes a jump of strength 6–8.5.
                                Jump(b, 6f + (float)rng.NextDouble() * 2.5f, now);
                            }
                            // Four consecutive failures mark the target unreachable for 8–15 s and
                            // drop it.
                            if (++b.ChaseFails >= 4) { // prey unreachable
                                b.Unreach = te.Actor; b.UnreachUntil = now + 8000 + rng.Next(7000);
                                b.Target = null; b.ChaseFails = 0;
                            }
                        }
                    } else b.ChaseFails = 0;
                }
            } else b.HasGoal = false; // walking in range
        } else {
            // Wandering toward an assigned objective: hold it through its own,
            // longer lifetime instead of dissolving into random wander.
            if (b.HasGoal && b.GoalKind == MoneySurvive && now < b.ActUntil) return;
            // Other goals are held until 6 s past their RepathAt.
            if (b.HasGoal && now < b.RepathAt + 6000) return;
            if (now < b.NextWander) return;
            // The next wander pick comes 800–1999 ms later.
            b.NextWander = now + 800 + rng.Next(1200);
            // A recently blocked objective is skipped until ObjBlockedUntil.
            float[] obj = now < b.ObjBlockedUntil ? null : Objective(b);
            if (obj != null) {
                SetGoal(b, obj[0], obj[1], obj[2], 1);
                // A partial path is still followed, but later objective picks are blocked for
                // 12–22 s.
                if (b.HasGoal) { if (b.LastPartial) b.ObjBlockedUntil = now + 12000 + rng.Next(10000); return; }
                // A failed objective path blocks further objective picks for ZombieRegenDelay plus
                // 0–3999 ms.
                b.ObjBlockedUntil = now + ZombieRegenDelay + rng.Next(4000);
            }
            // Sniper: take a high position nearby.
            if (b.Role == "sniper" && nav.Nodes.Count > 0) {
                // Once a perch goal (kind 5) is no longer held, the sniper idles 8–22 s. The kind
                // is set to 6 so the next pass looks for a new perch.
                if (b.GoalKind == 5 && !b.HasGoal) { b.IdleUntil = now + 8000 + rng.Next(14000); b.GoalKind = 6; return; }
                float bestS = float.MinValue; int best = -1;
                for (int t = 0; t < 40; t++) {
                    int cand = nav.Nodes[rng.Next(nav.Nodes.Count)];
                    // The score is height above the feet minus 0.05 per unit of horizontal
                    // distance. A node 10 up and 60 away scores 10 − 3 = 7, which passes the > 2
                    // bar.
                    float sc = (nav.NY(cand) - FeetY(b)) - Dist3(nav.NX0(cand), nav.NZ0(cand), p.X, p.Z) * 0.05f;
                    if (sc > bestS) { bestS = sc; best = cand; }
                }
                if (best >= 0 && bestS > 2f) {
                    SetGoal(b, nav.NX0(best), nav.NY(best) + nav.FeetOff, nav.NZ0(best), 5);
                    if (b.HasGoal) { b.GoalKind = 5; return; }
                }
            }
            // Camper idles more once in place.
            if (b.Style == "camper" && !b.HasGoal && b.Target == null && rng.Next(3) == 0) {
                // One call in three, an idle camper rests for 3.5–10.5 s.
                b.IdleUntil = now + 3500 + rng.Next(7000);
            } else {
                // Only in team rooms outside Zm mode: support bots regroup 70% of the time, others
                // 35%.
                if (r.Team && !r.Zm && rng.Next(100) < (b.Style == "support" ? 70 : 35)) {
                    Player mate = null;
                    // Each later matching member replaces the pick with a 1-in-2 chance, so later
                    // members are favoured.
                    foreach (Player m in Members(r)) if (m != p && m.Alive && m.Team == p.Team && (mate == null || rng.Next(2) == 0)) mate = m;
                    // Only mates more than 20 units away are followed, to a point within ±6 of
                    // them.
                    if (mate != null && Dist(p, mate) > 20f) {
                        SetGoal(b, mate.X + ((float)rng.NextDouble() - 0.5f) * 12f, mate.Y, mate.Z + ((float)rng.NextDouble() - 0.5f) * 12f, 1);
                        if (b.HasGoal) return;
                    }
                }
                // Drift toward a random foe, more often for aggressive bots.
                List<Player> threats = new List<Player>();
                foreach (Player m in Members(r)) if (IsFoe(p, m)) threats.Add(m);
                // The chance is 15% for campers and 45% for others, plus Aggro × 40 truncated.
                // Aggro 0.5 makes it 65%.
                if (threats.Count > 0 && rng.Next(100) < (b.Style == "camper" ? 15 : 45) + (int)(b.Aggro * 40)) {
                    Player th = threats[rng.Next(threats.Count)];
                    // The goal scatters ±20 around the foe, so this drifts toward it rather than
                    // homing in.
                    SetGoal(b, th.X + ((float)rng.NextDouble() - 0.5f) * 40f, th.Y, th.Z + ((float)rng.NextDouble() - 0.5f) * 40f, 1);
                    if (b.HasGoal) return;
                }
                // Patrol toward a random spawn.
                if (r.M != null && r.M.Spawns.Count > 0 && rng.Next(2) == 0) {
                    // This spawn patrol happens on half the calls.
                    SpawnPoint s = r.M.Spawns[rng.Next(r.M.Spawns.Count)];
                    SetGoal(b, s.X, s.Y, s.Z, 1);
                    if (b.HasGoal) return;
                }
                // With an empty node list nothing is chosen and any earlier failed goal stays
                // cleared.
                if (nav.Nodes.Count == 0) return;
                int cur = nav.NodeAt(p.X, p.Z, FeetY(b), 4f);
                int pick = nav.Nodes[rng.Next(nav.Nodes.Count)];
                int tries;
                // Up to 12 redraws seek a node in the bot's own area. If the bot has no node, or
                // the draws run out, SetGoal handles the cross-area case with its relaxed search.
                for (tries = 0; tries < 12 && cur >= 0 && !nav.SameArea(cur, pick); tries++)
                    pick = nav.Nodes[rng.Next(nav.Nodes.Count)];
                SetGoal(b, nav.NX0(pick), nav.NY(pick) + nav.FeetOff, nav.NZ0(pick), 1);
            }
        }
    }

    /// <summary>
    /// Despite its name this is horizontal distance over x and z only.
    /// </summary>
    private static float Dist3(float ax, float az, float bx, float bz) {
        float dx = ax - bx, dz = az - bz;
        return (float)Math.Sqrt(dx * dx + dz * dz);
    }

    // Objective goal point: humans chase zombies, defend carriers, push the
    // enemy base; zombies herd toward live humans. [x,y,z] or null.
    private float[] Objective(Brain b) {
        // Player positions are returned as stored, without a FeetOff adjustment.
        Player p = b.P;
        Room r = p.Room;
        if (r.Zm) {
            if (p.Zombie) {
                Player near = null;
                // 1e9 serves as a "none found" distance.
                float nd = 1e9f;
                foreach (Player m in Members(r)) if (m.Alive && !m.Zombie) {
                    float d = Dist(p, m); if (d < nd) { nd = d; near = m; }
                }
                // A zombie heads for the nearest live human; with none alive it gets null.
                if (near != null) return new float[] { near.X, near.Y, near.Z };
            } else {
                Player buddy = null;
                foreach (Player m in Members(r)) if (m != p && m.Alive && !m.Zombie) {
                    // A coin flip per candidate, so later humans are favoured.
                    if (buddy == null || rng.Next(2) == 0) buddy = m;
                }
                // Humans within 18 units of the chosen buddy get null; otherwise they get a point
                // ±5 around the buddy.
                if (buddy != null && Dist(p, buddy) > 18f) return new float[] { buddy.X + ((float)rng.NextDouble() - 0.5f) * 10f, buddy.Y, buddy.Z + ((float)rng.NextDouble() - 0.5f) * 10f };
            }
            return null;
        } else if (r.Ctf && r.Flags != null && p.Team >= 1) {
            // mine is the entry at the other team's index and theirs the entry at the bot's own
            // index; the logic below uses them as named.
            Flag mine = r.Flags[p.Team == 1 ? 2 : 1], theirs = r.Flags[p.Team];
            // The bot carrying mine heads for theirs' home position (HX, HY, HZ).
            if (mine.Bearer == p.Actor) return new float[] { theirs.HX, theirs.HY, theirs.HZ }; // capture: their base
            if (theirs.State == 2) return new float[] { theirs.X, theirs.Y, theirs.Z }; // stolen: secure first
            if (theirs.State == 1) { // carrier out
                // If the bearer isn't in byActor, the bot falls through to the remaining rules.
                if (byActor.TryGetValue(theirs.Bearer, out Player cArr)) return new float[] { cArr.X, cArr.Y, cArr.Z };
            }
            // Defenders roam ±15 around theirs' home.
            if (b.Role == "defend") return new float[] { theirs.HX + ((float)rng.NextDouble() - 0.5f) * 30f, theirs.HY, theirs.HZ + ((float)rng.NextDouble() - 0.5f) * 30f };
            if (mine.State == 1) { // our flag carried: hunt or intercept
                // Half the time the bot chases the carrier; otherwise it falls through to mine's
                // position.
                if (byActor.TryGetValue(mine.Bearer, out Player car) && rng.Next(2) == 0) return new float[] { car.X, car.Y, car.Z };
            }
            return new float[] { mine.X, mine.Y, mine.Z }; // base
        } else if (r.Cp && r.Points != null && r.Points.Length > 0 && p.Team >= 1) {
            // Owned points count 2.5× farther and each gets a 0.8–1.3 random factor. An owned
            // point 20 away (50 × f) usually loses to an unowned one 40 away (40 × f).
            CPoint best = null; float bd = 1e9f;
            foreach (CPoint c in r.Points) {
                float d = Dist3(p.X, p.Z, c.X, c.Z) * (c.Owner == p.Team ? 2.5f : 1f) * (0.8f + (float)rng.NextDouble() * 0.5f);
                if (d < bd) { bd = d; best = c; }
            }
            // The goal scatters ±4 around the chosen point.
            if (best != null) return new float[] { best.X + ((float)rng.NextDouble() - 0.5f) * 8f, best.Y, best.Z + ((float)rng.NextDouble() - 0.5f) * 8f };
        }
        // Other modes, and team numbers below 1, yield no objective.
        return null;
    }

    // Tactical cover: a nearby indexed cell that opens distance from the
    // threat and is out of its sight, closest first with jitter; falls back
    // to a random scan around the bot.
    private float[] Cover(Brain b, Player t) {
        NavMap nav = b.Nav;
        Player p = b.P;
        // The tactical index is tried first when the nav has one.
        if (nav.TacCells != null) {
            float bestT = float.MaxValue; int best = -1;
            float dPT = Dist(p, t);
            foreach (int c in nav.TacNear(p.X, p.Z, 28f)) {
                float cx = nav.TacP[c * 3], cfy = nav.TacP[c * 3 + 1], cz = nav.TacP[c * 3 + 2];
                // Cells more than 8 above or below the feet are ignored.
                if (Math.Abs(cfy - FeetY(b)) > 8f) continue;
                float dC = Dist3(cx, cz, p.X, p.Z), dT = Dist3(cx, cz, t.X, t.Z);
                // Rejects cells within 2 of the bot, cells over 2 closer to the threat than the
                // bot is now, and cells within 8 of the threat.
                if (dC < 2f || dT < dPT - 2f || dT < 8f) continue;
                if (!nav.TacCovers(c, NavMap.Octant(cx, cz, t.X, t.Z), true)) continue;
                // Line of sight runs from 5.2 above the threat to 3.6 above the cell floor;
                // visible cells are skipped.
                if (nav.Los(t.X, t.Y + 5.2f, t.Z, cx, cfy + 3.6f, cz)) continue;
                // Nearest wins, with up to 3 units of noise so bots spread out.
                float score = dC + (float)rng.NextDouble() * 3f;
                if (score < bestT) { bestT = score; best = c; }
            }
            if (best >= 0) { St(p.Room).TacUsed++; return new float[] { nav.TacP[best * 3], nav.TacP[best * 3 + 1], nav.TacP[best * 3 + 2] }; }
        }
        // The fallback samples 80 random points at radius 5–30, accepting the first that has floor
        // within the Floor call's limits, is no closer to the threat than the bot, and is out of
        // its sight.
        float tEyeY = t.Y + 5.2f;
        for (int tries = 0; tries < 80; tries++) {
            double ang = rng.NextDouble() * Math.PI * 2.0;
            float rad = 5f + (float)rng.NextDouble() * 25f;
            float x = p.X + (float)Math.Sin(ang) * rad, z = p.Z + (float)Math.Cos(ang) * rad;
            float fy = nav.Floor(x, z, FeetY(b), 6f, 3f);
            if (float.IsNaN(fy)) continue;
            if (Dist3(x, z, t.X, t.Z) < Dist(p, t)) continue; // must open distance
            if (nav.Los(t.X, tEyeY, t.Z, x, fy + 3.6f, z)) continue; // must not SEE threat
            return new float[] { x, fy, z };
        }
        return null;
    }

    // A position where the bot SEES and SHOOTS the threat while out of its
    // killing reach — forward enough to matter, far enough to be safe.
    private float[] Advance(Brain b, Player t) {
        NavMap nav = b.Nav;
        Player p = b.P;
        // The threat's eye height is 5.2 above its position, matching Cover and Peek.
        float tEyeY = t.Y + 5.2f;
        float dNow = Dist(p, t);
        if (nav.TacCells != null) {
            float bestA = float.MaxValue; int best = -1;
            // The search is limited to cells within KnockMax of the bot.
            foreach (int c in nav.TacNear(p.X, p.Z, KnockMax)) {
                float cx = nav.TacP[c * 3], cfy = nav.TacP[c * 3 + 1], cz = nav.TacP[c * 3 + 2];
                if (Math.Abs(cfy - FeetY(b)) > 8f) continue;
                float dC = Dist3(cx, cz, p.X, p.Z), dT = Dist3(cx, cz, t.X, t.Z);
                // A cell must be at least 5 from the bot, at least 5 nearer the threat than now,
                // and no closer than 8. With dNow 50, dT must lie in 8–45.
                if (dC < 5f || dT > dNow - 5f || dT < 8f) continue;
                if (!nav.TacCovers(c, NavMap.Octant(cx, cz, t.X, t.Z), false)) continue;
                // Cells the threat's eye line reaches are skipped.
                if (nav.Los(t.X, tEyeY, t.Z, cx, cfy + 3.6f, cz)) continue;
                // Cells nearest the threat win, with travel weighted half and up to 3 units of
                // noise.
                float score = dT + dC * 0.5f + (float)rng.NextDouble() * 3f;
                if (score < bestA) { bestA = score; best = c; }
            }
            if (best >= 0) { St(p.Room).TacUsed++; return new float[] { nav.TacP[best * 3], nav.TacP[best * 3 + 1], nav.TacP[best * 3 + 2] }; }
        }
        // The fallback draws 48 random points at radius 6–24 under the same distance and sight
        // tests.
        for (int tries = 0; tries < 48; tries++) {
            double ang = rng.NextDouble() * Math.PI * 2.0;
            float rad = 6f + (float)rng.NextDouble() * 18f;
            float x = p.X + (float)Math.Sin(ang) * rad, z = p.Z + (float)Math.Cos(ang) * rad;
            float fy = nav.Floor(x, z, FeetY(b), 6f, 3f);
            if (float.IsNaN(fy)) continue;
            float dT = Dist3(x, z, t.X, t.Z);
            if (dT > dNow - 5f || dT < 8f) continue;
            if (nav.Los(t.X, tEyeY, t.Z, x, fy + 3.6f, z)) continue;
            return new float[] { x, fy, z };
        }
        return null;
    }

    // Peek spot near the bot with a clear line to the prey's last-seen
    // position, from the tactical index or a short random scan.
    private float[] Peek(Brain b) {
        NavMap nav = b.Nav;
        Player p = b.P;
        if (nav.TacCells != null) {
            float bestD = float.MaxValue; int best = -1;
            // The search covers only cells within 7 units of the bot and within 2 of its foot
            // height.
            foreach (int c in nav.TacNear(p.X, p.Z, 7f)) {
                float cx = nav.TacP[c * 3], cfy = nav.TacP[c * 3 + 1], cz = nav.TacP[c * 3 + 2];
                if (Math.Abs(cfy - FeetY(b)) > 2f) continue;
                // The cell must cover the octant facing the last-seen spot.
                if (!nav.TacCovers(c, NavMap.Octant(cx, cz, b.LX, b.LZ), false)) continue;
                // A strict sight line is required from eye height 5.2 above the cell to 4 above
                // the last-seen spot.
                if (!nav.LosStrict(cx, cfy + 5.2f, cz, b.LX, b.LY + 4f, b.LZ)) continue;
                float score = Dist3(cx, cz, p.X, p.Z) + (float)rng.NextDouble();
                if (score < bestD) { bestD = score; best = c; }
            }
            if (best >= 0) {
                St(p.Room).TacUsed++;
                return new float[] { nav.TacP[best*3], nav.TacP[best*3+1], nav.TacP[best*3+2] };
            }
        }
        // The fallback samples 24 points at radius 1.5–6 with a tighter floor search.
        for (int tries = 0; tries < 24; tries++) {
            double ang = rng.NextDouble() * Math.PI * 2.0;
            float rad = 1.5f + (float)rng.NextDouble() * 4.5f;
            float cx = p.X + (float)Math.Sin(ang) * rad, cz = p.Z + (float)Math.Cos(ang) * rad;
            float cy = nav.Floor(cx, cz, FeetY(b), 3f, 3f);
            if (float.IsNaN(cy)) continue;
            if (!nav.LosStrict(cx, cy + 5.2f, cz, b.LX, b.LY + 4f, b.LZ)) continue;
            return new float[] { cx, cy, cz };
        }
        return null;
    }

    /// <summary>
    /// Returns noise between 0 and 0.15.
    /// </summary>
    private float UNoise() { return (float)rng.NextDouble() * 0.15f; }

    // Utility AI: scores tactical actions from personality weights plus
    // per-decision noise; the best one above the baseline is handed to Act.
    private bool Utility(Brain b, Player t, float d, float want, WeaponDef w, long now) {
        Player p = b.P;
        Room r = p.Room;
        // The next choice comes 800–1399 ms later, whether or not an act wins.
        b.NextChoice = now + 800 + rng.Next(600);
        // age is 0 while the foe is in sight.
        long age = b.Lost ? now - b.LastSeen : 0;
        float myHp = p.Health / 100f, thHp = t.Health / 100f;
        // Type 3 counts as both explosive and close-quarters.
        bool expl = w != null && (w.Type == 10 || w.Type == 3);
        bool cqc = w != null && (w.Type == 4 || w.Type == 3);
        string st = b.Style ?? "";
        // Each option must strictly beat the running best, starting at a 0.45–0.6 baseline, so an
        // earlier option keeps a tie.
        float norm = 0.45f + UNoise();
        int act = 0;
        // Shortly after losing sight (under 4.5 s) the options are holding (13), pushing (9) and,
        // for close-quarters weapons, act 14. A calm camper (Calm 1, Aggro 0) scores 0.25 + 0.45 +
        // 0.35 = 1.05 plus noise for holding.
        if (b.Lost && age < 4500) {
            float f = 0.25f + 0.45f * b.Calm - 0.3f * b.Aggro
                + (st == "camper" || st == "sniper" ? 0.35f : st == "careful" ? 0.2f : 0f)
                + (expl ? 0.12f : 0f) + (myHp < 0.5f ? 0.12f : 0f) + UNoise();
            if (f > norm) { norm = f; act = 13; }
            // Aggressive styles push the last-seen spot instead of peeking.
            float q = 0.12f + 0.45f * b.Aggro + 0.2f * b.Skill
                + (st == "rusher" ? 0.25f : st == "support" ? 0.1f : 0f)
                - (myHp < 0.5f ? 0.3f : 0f) + UNoise();
            if (q > norm) { norm = q; act = 9; }
            // Act 14 needs sight lost under 1.5 s ago and more than 6 rounds loaded in the current
            // slot.
            if (cqc && age < 1500 && p.Loaded[b.Slot] > 6) {
                float fl = 0.18f + 0.3f * b.Aggro + (st == "support" ? 0.35f : 0f)
                    + (r.Team ? 0.1f : 0f) + UNoise();
                if (fl > norm) { norm = fl; act = 14; }
            }
        }
        // Act 12 requires the foe under 35% health and the bot over 40%, within 15 units if
        // visible or within 25 if lost under 3 s ago.
        if (thHp < 0.35f && myHp > 0.4f && ((!b.Lost && d <= 15f) || (b.Lost && age < 3000 && d <= 25f))) {
            float f = 0.32f + 0.5f * b.Aggro + (st == "rusher" ? 0.25f : 0f)
                + (thHp < 0.2f ? 0.2f : 0f) - (st == "careful" ? 0.2f : 0f) + UNoise();
            if (f > norm) { norm = f; act = 12; }
        }
        // Act 10 is considered within 3.5 s of a kill, or after over 4 shots here (snipers) or
        // over 9 (campers and careful bots).
        if (now - b.LastKillAt < 3500 || (b.ShotsHere > (st == "sniper" ? 4 : 9) && (st == "sniper" || st == "camper" || st == "careful"))) {
            float f = 0.3f + (st == "sniper" ? 0.4f : st == "camper" ? 0.3f : st == "careful" ? 0.2f : 0f)
                + 0.2f * b.Calm + UNoise();
            if (f > norm) { norm = f; act = 10; }
        }
        // Act 11 is considered only in team non-Zm rooms, below 45% health, and when cover isn't
        // already wanted.
        if (r.Team && !r.Zm && myHp < 0.45f && !b.WantCover) {
            float f = 0.28f + (1f - myHp) * 0.5f + (st == "careful" || st == "support" ? 0.2f : 0f)
                - 0.25f * b.Aggro + UNoise();
            if (f > norm) { norm = f; act = 11; }
        }
        // With no winner, Act is cleared so Decide's commitment checks stop holding.
        if (act == 0) { b.Act = 0; return false; }
        // Act's result is returned to Decide, where true ends that bot's decision.
        return Act(b, t, act, now);
    }
}
