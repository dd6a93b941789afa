/*
 * Chooses and commits a bot's tactical action against a target player. Act dispatches on an action
 * code. Hold (13) and suppress (14) only set timers. Flank, relocate, fallback and finish ask a
 * helper for a floor point, pass it to SetGoal and start a timed action. The helpers sample random
 * points around the threat, the bot or a nearby ally, snap each to the floor through NavMap and
 * test line of sight from the threat.
 */
using System;
using UnityEngine;

public partial class LocalRoomServer
{
    private bool Act(Brain b, Player t, int act, long now)
    {
        Player p = b.P;
        NavMap nav = b.Nav;
        Room r = p.Room;
        BotStats bst = St(r);
        float[] g = null;
        WeaponDef w = W(b, b.Slot);
        // Preferred engagement distance: 20 with no weapon, otherwise chosen by weapon type.
        float want = w == null ? 20f : w.Type == ExpRevenge ? KnockForce : w.Type == 3 ? 22f : 25f;
        if (act == 13)
        {
            b.Act = 13;
            // Hold lasts 2 to 5.5 s plus up to 2 s scaled by Calm; for example Calm 0.5 and a roll
            // of 1000 gives now + 4000. Clearing HasGoal stops movement during the hold.
            b.HoldUntil = now + 2_000 + rng.Next(3_500) + (long)(b.Calm * 2_000f);
            b.HasGoal = false;
            bst.Holds++;
            if (botsDebug)
            {
                BotLog("act " + p.Name + " hold at " + P3(p.X, p.Y, p.Z) + " watching " + P3(b.LX, b.LY, b.LZ) + " (" + t.Name + ")");
            }
            return true;
        }
        if (act == 14)
        {
            b.Act = 14;
            b.SuppressUntil = now + 900 + rng.Next(900);
            bst.Suppress++;
            if (botsDebug)
            {
                BotLog("act " + p.Name + " suppress at " + P3(b.LX, b.LY, b.LZ) + " (" + t.Name + ")");
            }
            // Suppress sets only a 0.9 to 1.8 s window, leaves any current goal in place and
            // returns false.
            return false;
        }
        if (act == 9) g = Flank(b, t, want);
        else if (act == ExpRevenge) g = Relocate(b, t);
        else if (act == 11) g = Fallback(b, t);
        else if (act == 12) g = new float[] { t.X, t.Y - nav.FeetOff, t.Z };
        if (g == null)
        {
            b.Act = 0;
            return false;
        }
        // FeetOff is added back to the floor height; SetGoal can still refuse the point, which the
        // next check catches.
        SetGoal(b, g[0], g[1] + nav.FeetOff, g[2], act);
        if (!b.HasGoal)
        {
            b.Act = 0;
            return false;
        }
        b.Act = act;
        // Finish runs 2.5 to 5 s, the other moves 6 to 8.5 s.
        b.ActUntil = now + (act == 12 ? 2_500 : 6_000) + rng.Next(2_500);
        if (act == 9) bst.Flanks++;
        else if (act == ExpRevenge) { bst.Relocs++; b.LastKillAt = 0; b.ShotsHere = 0; }
        else if (act == 11) bst.Fallbacks++;
        else bst.Finishes++;
        if (botsDebug)
        {
            BotLog("act " + p.Name + " " + (act == 9 ? "flank" : act == ExpRevenge ? "relocate" : act == 11 ? "fallback" : "finish") +
                " from " + P3(p.X, p.Y, p.Z) + " to " + P3(g[0], g[1], g[2]) + " vs " + t.Name);
        }
        return true;
    }

    // Wide circuit: ~55-110 degree arc off the threat line.
    private float[] Flank(Brain b, Player t, float want)
    {
        NavMap nav = b.Nav;
        Player p = b.P;
        // When the target is lost, its last known position stands in; ty is raised 5.2 as the
        // viewpoint for line-of-sight tests.
        float tx = b.Lost ? b.LX : t.X;
        float tz = b.Lost ? b.LZ : t.Z;
        float ty = (b.Lost ? b.LY : t.Y) + 5.2f;
        float center = (float)Math.Atan2(p.X - tx, p.Z - tz);
        float sign = rng.Next(2) == 0 ? 1f : -1f;
        float[] cover = null;
        for (int tries = 0; tries < 36; tries++)
        {
            // The first 18 tries stay on one side of the threat line, the last 18 switch to the
            // other.
            if (tries == 18) sign = -sign;
            float ang = center + sign * (float)((55.0 + rng.NextDouble() * 55.0) * Math.PI / 180.0);
            // want is capped at 30 and held at or above AcRangeAdd, then scaled by 0.8 to 1.3;
            // want 25 gives 20 to 32.5.
            float d = Math.Max(AcRangeAdd, Math.Min(30f, want)) * (0.8f + (float)rng.NextDouble() * 0.5f);
            float gx = tx + (float)Math.Sin(ang) * d;
            float gz = tz + (float)Math.Cos(ang) * d;
            float gy = nav.Floor(gx, gz, FeetY(b), 6f, 3f);
            if (float.IsNaN(gy)) continue;
            if (Dist3(gx, gz, p.X, p.Z) < 8f) continue;
            // The first point hidden from the threat wins; otherwise the first reachable visible
            // point is returned.
            if (!nav.Los(tx, ty, tz, gx, gy + 3.6f, gz)) return new float[] { gx, gy, gz };
            if (cover == null) cover = new float[] { gx, gy, gz };
        }
        return cover;
    }

    private float[] Relocate(Brain b, Player t)
    {
        NavMap nav = b.Nav;
        Player p = b.P;
        float tx = b.Lost ? b.LX : t.X;
        float tz = b.Lost ? b.LZ : t.Z;
        float ty = (b.Lost ? b.LY : t.Y) + 5.2f;
        for (int tries = 0; tries < 40; tries++)
        {
            float ang = (float)(rng.NextDouble() * Math.PI * 2.0);
            float d = 8f + (float)rng.NextDouble() * 14f;
            float gx = p.X + (float)Math.Sin(ang) * d;
            float gz = p.Z + (float)Math.Cos(ang) * d;
            float gy = nav.Floor(gx, gz, FeetY(b), 6f, 3f);
            if (float.IsNaN(gy)) continue;
            // Rejects points more than 4 units closer to the threat than the bot is now.
            if (Dist3(gx, gz, tx, tz) < Dist3(p.X, p.Z, tx, tz) - 4f) continue;
            if (nav.Los(tx, ty, tz, gx, gy + 3.6f, gz)) continue;
            return new float[] { gx, gy, gz };
        }
        return null;
    }

    private float[] Fallback(Brain b, Player t)
    {
        NavMap nav = b.Nav;
        Player p = b.P;
        Player ally = null;
        // The nearest living teammate at a distance from AcRangeAdd up to, but not including,
        // AcMaxSpeed is picked.
        float best = AcMaxSpeed;
        foreach (Player a in Members(p.Room))
        {
            if (a == p || !a.Alive || a.Team != p.Team) continue;
            float d = Dist(p, a);
            if (d >= AcRangeAdd && d < best) { best = d; ally = a; }
        }
        if (ally == null) return null;
        // Points lie 3 to 7 units beyond the ally on the side facing away from the threat, within
        // about 0.6 rad of that line.
        float away = (float)Math.Atan2(ally.X - t.X, ally.Z - t.Z);
        for (int tries = 0; tries < 12; tries++)
        {
            float d = 3f + (float)rng.NextDouble() * 4f;
            float ang = away + (float)(rng.NextDouble() - 0.5) * 1.2f;
            float gx = ally.X + (float)Math.Sin(ang) * d;
            float gz = ally.Z + (float)Math.Cos(ang) * d;
            float gy = nav.Floor(gx, gz, ally.Y - nav.FeetOff, 4f, 3f);
            if (!float.IsNaN(gy)) return new float[] { gx, gy, gz };
        }
        return null;
    }
}
