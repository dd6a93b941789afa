using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

public partial class LocalRoomServer
{
    // Moves one bot by one tick: vault, path following, combat strafing, collisions,
    // gravity and landing, facing, gesture, and stuck detection.
    void Move(Brain b, float dt, long now)
    {
        Player bot = b.P;
        NavMap nav = b.Nav;

        // Ring of the last eight positions.
        b.HN++;
        int hi = (b.HN - 1) & 7;
        b.HX[hi] = bot.X; b.HY[hi] = bot.Y; b.HZ[hi] = bot.Z; b.HT[hi] = now;

        float feet = FeetY(b); // standing elevation of the bot's segment
        if (b.VaultUntil > 0) // vault: straight line with a parabolic bow
        {
            float f = Mathf.Min(1f, (now - b.VaultAt) / Mathf.Max(1L, b.VaultUntil - b.VaultAt));
            bot.X = b.VaultX0 + (b.VaultX1 - b.VaultX0) * f;
            bot.Z = b.VaultZ0 + (b.VaultZ1 - b.VaultZ0) * f;
            bot.Y = b.VaultY0 + (b.VaultY1 - b.VaultY0) * f
                  + 4f * b.VaultPeak * f * (1f - f) + nav.FeetOff;
            Anim(b, 9);
            if (f >= 1f)
            {
                b.VaultUntil = 0; b.InAir = false; b.VY = 0; b.PathI++;
                if (b.PathI >= b.Path.Count) b.HasGoal = false;
            }
            return;
        }
        if (b.HasGoal && b.PathI < b.Path.Count && b.Path[b.PathI].Length > 3 && !b.InAir)
        {
            float[] st = b.Path[b.PathI];
            float hx = st[0] - bot.X, hz = st[2] - bot.Z;
            if (hx * hx + hz * hz < 7f * 7f)
            {
                b.VaultX0 = bot.X; b.VaultZ0 = bot.Z; b.VaultY0 = feet;
                b.VaultX1 = st[0]; b.VaultY1 = st[1]; b.VaultZ1 = st[2]; b.VaultPeak = st[3];
                b.VaultAt = now;
                b.VaultUntil = now + (st[3] > 3f ? 800 : 550);
                b.Facing = Bearing(bot.X, bot.Z, st[0], st[2]);
                St(bot.Room).Climbs++;
                BotLog("vault " + bot.Name + " " + P3(bot.X, feet, bot.Z) + " -> " + P3(st[0], st[1], st[2]));
                return;
            }
        }

        bool stealth = !bot.Zombie && b.Target == null && b.GoalKind == 3
                       && b.HasGoal && b.Skill > 0.45f && ((b.Seed >> 3) & 3) != 0;
        float maxSpeed = bot.Zombie ? 20.8f : stealth ? 7f : 16f;
        b.AllowDrop = b.HasGoal && b.PathI < b.Path.Count && b.Path[b.PathI][1] - feet < -1.5f;
        b.DropY = b.AllowDrop ? b.Path[b.PathI][1] : 0f;

        // Intent — movement direction on the ground plane.
        float ix = 0, iz = 0;
        byte gesture = 0; // animation id

        bool engaging = !bot.Zombie && b.Target != null && !b.Lost && now >= b.TargetSince;

        // Idle: look around.
        if (now < b.IdleUntil && b.Target == null)
        {
            b.Facing += (float)Math.Sin(now / 400d + b.Seed) * 90f * dt;
        }
        // Follow the path.
        else if (b.HasGoal && b.PathI < b.Path.Count)
        {
            float[] st = b.Path[b.PathI];
            float dxs = st[0] - bot.X, dzs = st[2] - bot.Z;
            float sd = Mathf.Sqrt(dxs * dxs + dzs * dzs);
            float dy = st[1] - feet;
            // The first node after a reset must be reached closely.
            bool center = b.CenterFirst && b.PathI == 0;
            // Waypoint reached: close enough, and not still below it while airborne.
            if (dy < 2.1f && (!b.InAir || dy < -1.5f)
                && ((sd < (center ? 0.3f : 1.2f))
                    || (!center && sd < 2.5f && b.PathI < b.Path.Count - 1 && Math.Abs(dy) < AcRangeMul)))
            {
                b.PathI++;
                b.CenterFirst = false;
                if (b.PathI >= b.Path.Count)
                {
                    b.HasGoal = false;
                    if (b.Target == null) b.IdleUntil = now + 200 + rng.Next(1400);
                }
            }
            else
            {
                if (sd > 0.05f) { ix = dxs / sd; iz = dzs / sd; }
                // Jump up to a higher waypoint.
                if (!b.InAir && st[1] - feet > AcRangeMul && sd < 3.2f && now >= b.NextJump)
                {
                    float ph = st[1] - feet;
                    float reach = bot.Zombie || (bot.Room != null && bot.Room.Zm && HasBoost(b)) ? 7.5f : 3.6f;
                    if (ph > reach + 0.8f)
                    {
                        // Too high to reach: search the route again.
                        if (now >= b.ReplanAt)
                        {
                            b.ReplanAt = now + 500;
                            int got = b.GoalKind;
                            SetGoal(b, b.GX, b.GY, b.GZ, got);
                        }
                    }
                    else if (ph > 4.2f && !bot.Zombie) // past one hop: power jump
                    {
                        // No power jump possible: give up the goal.
                        if (!PowerJump(b, ph, now)) { b.HasGoal = false; b.NextWander = now + 300; }
                    }
                    else Jump(b, ph + (bot.Zombie ? 1.6f : 0.9f), now);
                }
            }
        }

        // Combat: strafe around the target and hold a range for the weapon.
        if (engaging)
        {
            Player tg = b.Target;
            float bear = Bearing(bot.X, bot.Z, tg.X, tg.Z);
            // Pick a new strafe direction now and then.
            if (now >= b.StrafeUntil)
            {
                b.StrafeDir = rng.Next(2) == 0 ? -1f : 1f;
                b.StrafeUntil = now + 450 + rng.Next(900) + (long)((1 - b.Skill) * 500);
                if (rng.Next(100) < 40) b.StrafeDir = 0; // sometimes stand still
            }
            WeaponDef hw = W(b, b.Slot);
            bool ranged = hw != null && (hw.Type == 1 || hw.Type == 2 || hw.Type == 7);
            // Without a ranged weapon, only goals of kinds 4, 7 and 8 are kept.
            if (b.HasGoal && b.GoalKind != 4 && b.GoalKind != 7 && b.GoalKind != 8 && !ranged) b.HasGoal = false;
            if (b.HasGoal && ranged && b.StrafeDir == 0) b.StrafeDir = (b.Seed & 1) == 0 ? 1f : -1f;
            if (b.HasGoal && ranged) // strafe while closing
            {
                float rb = Bearing(bot.X, bot.Z, tg.X, tg.Z) * Mathf.Deg2Rad;
                ix = ix * 0.6f + Mathf.Cos(rb) * b.StrafeDir * 0.8f;
                iz = iz * 0.6f - Mathf.Sin(rb) * b.StrafeDir * 0.8f;
            }

            float rad = bear * Mathf.Deg2Rad;
            float sx = Mathf.Cos(rad) * b.StrafeDir, sz = -Mathf.Sin(rad) * b.StrafeDir;
            if (b.HasGoal) { ix = ix * 0.75f + sx * 0.45f; iz = iz * 0.75f + sz * 0.45f; }
            else
            {
                ix = sx; iz = sz;
                // Without a goal, hold the weapon's range.
                float dd = Dist(bot, tg);
                WeaponDef hw2 = W(b, b.Slot);
                float want = hw2 == null ? 25f : hw2.Type == 7 ? 9f
                    : hw2.Type == ExpRevenge ? 70f : (hw2.Type == 1 || hw2.Type == 2 ? AcRangeMul : 28f);
                float sbx = Mathf.Sin(rad), sbz = Mathf.Cos(rad); // bearing unit
                if (dd > want + 8f && b.StrafeDir != 0) { ix += sbx * 0.3f; iz += sbz * 0.3f; }
                else if (dd < want * 0.5f) { ix -= sbx * 0.6f; iz -= sbz * 0.6f; }
            }

            // Random combat jump, more often with skill.
            if (!b.InAir && now >= b.NextJump && rng.Next(1000) < (int)(6 + b.Skill * 18))
                Jump(b, 2.2f, now);

            // Low-skill bots move slower at times.
            if (b.Skill < 0.3f && rng.Next(4) == 0) { ix *= 0.5f; iz *= 0.5f; }
        }

        // Far from the target: turn a head-on approach into a sideways one.
        if (engaging && (Dist(bot, b.Target) > 15f))
        {
            float brad = Bearing(bot.X, bot.Z, b.Target.X, b.Target.Z) * Mathf.Deg2Rad;
            float wd = Mathf.Sqrt(ix * ix + iz * iz);
            float dot = wd > 0.1f ? (ix * Mathf.Sin(brad) + iz * Mathf.Cos(brad)) / wd : 0;
            if (wd > 0.1f && dot > 0.6f) // still closing: make it sideways
            {
                float sgn = b.StrafeDir != 0 ? b.StrafeDir : ((b.Seed & 1) == 0 ? 1f : -1f);
                float fs = Mathf.Sin(brad) * 0.57f + Mathf.Cos(brad) * sgn * 0.82f;
                float fc = Mathf.Cos(brad) * 0.57f - Mathf.Sin(brad) * sgn * 0.82f;
                ix = fs * wd; iz = fc * wd;
            }
        }

        // Count a charge when running straight at a far target.
        if (engaging && now >= b.ChargeAt && Dist(bot, b.Target) > 15f && b.GoalKind != 7)
        {
            float brad = Bearing(bot.X, bot.Z, b.Target.X, b.Target.Z) * Mathf.Deg2Rad;
            float wd = Mathf.Sqrt(ix * ix + iz * iz);
            if (wd > 0.1f && (ix * Mathf.Sin(brad) + iz * Mathf.Cos(brad)) / wd > 0.9f)
            { St(bot.Room).Charges++; b.ChargeAt = now + 1000; }
        }
        // Airborne climb: steer to the landing point.
        if (b.InAir && now < b.ClimbUntil)
        {
            float hx = b.ClimbX - bot.X, hz = b.ClimbZ - bot.Z;
            float hm = Mathf.Sqrt(hx * hx + hz * hz);
            if (hm > 0.3f) { ix = hx / hm; iz = hz / hm; }
        }
        // Hold still during a wall pause, and while reloading unless the goal is of kind 4.
        if (botsWallFix && now < b.PauseUntil && !b.InAir) { ix = 0; iz = 0; b.VX = 0; b.VZ = 0; }
        if (now < b.ReloadUntil && (!b.HasGoal || b.GoalKind != 4)
            && !bot.Zombie) { ix = 0; iz = 0; }
        float il = Mathf.Sqrt(ix * ix + iz * iz);
        if (il > 0.01f) { ix /= il; iz /= il; }

        // Integrate XZ: velocity chases intent; knockback and other bodies are added.
        float x0 = bot.X, z0 = bot.Z;
        float tx = ix * maxSpeed, tz = iz * maxSpeed;
        float acc = b.InAir ? 3f : 12f; // less control in the air
        b.VX += (tx - b.VX) * Mathf.Min(1f, acc * dt);
        b.VZ += (tz - b.VZ) * Mathf.Min(1f, acc * dt);
        // Knockback stops at walls and where the bot cannot stand.
        if (b.KX != 0f || b.KZ != 0f)
        {
            float km = Mathf.Sqrt(b.KX * b.KX + b.KZ * b.KZ);
            float kd = km * dt;
            float kux = b.KX / km, kuz = b.KZ / km;
            if (nav.RayFree(bot.X, feet + 0.6f, bot.Z, kux, 0, kuz, kd + 0.8f) < kd + 0.6f
                || nav.RayFree(bot.X, feet + 2.5f, bot.Z, kux, 0, kuz, kd + 0.8f) < kd + 0.6f
                || !CanBe(b, bot.X + kux * kd, bot.Z + kuz * kd, feet))
            { b.KX = 0f; b.KZ = 0f; St(bot.Room).KnockStops++; }
        }
        float nx = bot.X + (b.VX + b.KX) * dt;
        float nz = bot.Z + (b.VZ + b.KZ) * dt;
        float kdecay = Mathf.Max(0, 1f - 5f * dt); // impulse fades over ~0.2s
        b.KX *= kdecay; b.KZ *= kdecay;
        if (Mathf.Abs(b.KX) + Mathf.Abs(b.KZ) < 0.2f) { b.KX = 0; b.KZ = 0; }
        foreach (Player o in Members(bot.Room))
        {
            if (o == bot || !o.Alive || Mathf.Abs(o.Y - bot.Y) > 4f) continue;
            float ox = nx - o.X, oz = nz - o.Z;
            float m = Mathf.Sqrt(ox * ox + oz * oz);
            if (m >= BodyGap) continue;
            if (m < 0.01f) { // exactly co-located: a direction from the user id
                double a = (bot.UserId % 360) * Math.PI / 180;
                ox = (float)Math.Cos(a); oz = (float)Math.Sin(a); m = 1f;
            }
            // Against another bot, move half of the overlap; it moves the other half.
            float push = (BodyGap - m) * (IsBot(o.UserId) ? 0.5f : 1f);
            nx += ox / m * push; nz += oz / m * push;
        }
        float dx = nx - bot.X, dz = nz - bot.Z;

        // Blocked: try turning the step, then single axes, then stop.
        if (!CanBe(b, nx, nz, feet) && !b.InAir)
        {
            // Navigate around: rotate the chase direction until the step is walkable.
            float hx0 = nx - bot.X, hz0 = nz - bot.Z;
            for (int ri = 1; ri <= 6; ri++)
            {
                float a = ((ri % 2 == 1 ? 1 : -1) * ((ri + 1) / 2)) * 30 * Mathf.Deg2Rad;
                float ca = Mathf.Cos(a), sa = Mathf.Sin(a);
                float rx = hx0 * ca - hz0 * sa, rz = hx0 * sa + hz0 * ca;
                if (CanBe(b, bot.X + rx, bot.Z + rz, feet))
                { nx = bot.X + rx; nz = bot.Z + rz; b.VX *= 0.85f; b.VZ *= 0.85f; break; }
            }
        }
        if (!CanBe(b, nx, nz, feet))
        {
            if (CanBe(b, nx, bot.Z, feet)) { nz = bot.Z; if (!b.InAir) b.VZ *= 0.3f; }
            else if (CanBe(b, bot.X, nz, feet)) { nx = bot.X; if (!b.InAir) b.VX *= 0.3f; }
            else { nx = bot.X; nz = bot.Z; St(bot.Room).Walls++;
                   if (!b.InAir) { b.VZ = b.VX = 0; if (b.BlockedSince == 0) b.BlockedSince = now;
                   // Blocked for 300ms: wall stop; otherwise search the route again.
                   if (botsWallFix && now - b.BlockedSince >= 300) WallStop(b, dx, dz, now);
                   else if (b.HasGoal && now >= b.ReplanAt)
                   { b.ReplanAt = now + 500; int got = b.GoalKind; SetGoal(b, b.GX, b.GY, b.GZ, got);
                     b.RepathAt = now;
                     if (b.HasGoal) { b.PathI = 0; b.CenterFirst = true; } } } }
        }
        if (nx != bot.X || nz != bot.Z) b.BlockedSince = 0L;

        // Gravity 60; land on the floor below, or snap to a node when there is none.
        if (b.InAir)
        {
            b.VY -= 60f * dt;
            float ny2 = feet + b.VY * dt;
            float floor = nav.FloorBelow(nx, nz, feet, 0.6f);
            if (float.IsNaN(floor)) // no floor there: stay in this column
            { nx = bot.X; nz = bot.Z; floor = nav.FloorBelow(nx, nz, feet, 0.6f); }
            else if (!float.IsNaN(b.DropPlanned) && floor < b.DropPlanned - AcRangeMul && feet > b.DropPlanned - 0.5f)
            {
                // Would land well below a planned drop: stay above it if possible.
                float prev = nav.FloorBelow(bot.X, bot.Z, feet, 0.6f);
                if (!float.IsNaN(prev) && prev >= b.DropPlanned - AcRangeMul)
                { nx = bot.X; nz = bot.Z; floor = prev; b.VX *= 0.3f; b.VZ *= 0.3f; }
            }
            // Still no floor: snap to the nearest node.
            if (float.IsNaN(floor))
            {
                int lk = nav.NodeAt(bot.X, bot.Z, feet, 80f);
                if (lk >= 0) { nx = nav.NX0(lk); nz = nav.NZ0(lk); ny2 = nav.NY(lk); }
                b.InAir = false; b.VY = 0f; St(bot.Room).Snaps++;
            }
            else if (ny2 <= floor && b.VY <= 0f)
            {
                ny2 = floor; b.InAir = false; b.VY = 0;
                // Count and log unplanned falls.
                if (b.TakeoffY - floor > 5f && (float.IsNaN(b.DropPlanned) || floor < b.DropPlanned - 2.5f))
                {
                    St(bot.Room).Falls++;
                    if (now > fallLogAt)
                    {
                        fallLogAt = now + (botsDebug ? 300 : 20000);
                        BotLog("fell " + bot.Room.Name + " at " + nx.ToString("0") + "," + floor.ToString("0.0")
                               + "," + nz.ToString("0") + " from " + b.TakeoffY.ToString("0.0")
                               + (float.IsNaN(b.DropPlanned) ? " (hop/knock)" : " planned " + b.DropPlanned.ToString("0.0")));
                    }
                }
                if (b.AirFrom - floor > 23.5f)
                { FallReport(b, b.AirFrom - floor); if (!bot.Alive || bot.Room == null) return; }
            }
            feet = ny2;
            if (feet > b.AirFrom) b.AirFrom = feet; // rose past the launch point
        }
        else
        {
            float floor = nav.FloorBelow(nx, nz, feet, 1.5f);
            if (float.IsNaN(floor)) // no floor there: stay
            { nx = bot.X; nz = bot.Z; }
            else if (feet - floor > AcRangeMul)
            { b.InAir = true; b.VY = 0; b.AirFrom = feet; b.TakeoffY = feet;
              b.DropPlanned = b.AllowDrop ? b.DropY : float.NaN; }
            else feet = floor; // step down
        }

        // Commit.
        {
            var o = St(bot.Room);
            float dmoved = Mathf.Sqrt((nx - bot.X) * (nx - bot.X) + (nz - bot.Z) * (nz - bot.Z));
            o.Dist += dmoved; o.Time += dt;
            if (dmoved / dt > 3f) o.Moving += dt; // ≥3 m/s horizontal
        }
        bot.X = nx; bot.Z = nz;
        bot.Y = feet + nav.FeetOff;

        if (b.Target == null) engaging = false;

        // Turn toward the target, or the direction of travel; faster in combat with skill.
        float targetFacing = engaging
            ? (b.Lost ? Bearing(bot.X, bot.Z, b.LX, b.LZ) : Bearing(bot.X, bot.Z, b.Target.X, b.Target.Z))
            : (il > 0.01f ? Mathf.Atan2(b.VX, b.VZ) * Mathf.Rad2Deg : b.Facing);
        float dFac = Mathf.DeltaAngle(b.Facing, targetFacing);
        float rot = (engaging ? 220f + b.Skill * 700f : 300f) * dt;
        b.Facing = Mathf.MoveTowards(b.Facing, b.Facing + dFac, rot);
        b.Facing = (b.Facing % 360f + 360f) % 360f;

        // Gesture from the actual velocity.
        float svx = dt > 0 ? (bot.X - x0) / dt : 0;
        float svz = dt > 0 ? (bot.Z - z0) / dt : 0;
        float capSpeed = Mathf.Sqrt(svx * svx + svz * svz);
        if (b.InAir) gesture = 9;
        else if (capSpeed < 4f) gesture = 0;
        else
        {
            // Relative bearing: forward within 50°, backward past 130°, otherwise a strafe.
            float rel = Mathf.DeltaAngle(b.Facing, Mathf.Atan2(svx, svz) * Mathf.Rad2Deg);
            gesture = Mathf.Abs(rel) < 50f ? (byte)2 : (Mathf.Abs(rel) > 130f ? (byte)4 : rel > 0 ? (byte)8 : (byte)7);
            if ((stealth || capSpeed < 9f) && capSpeed < 9f) // walking
                gesture = gesture == 2 ? (byte)1 : gesture == 8 ? (byte)6 : gesture == 4 ? (byte)3 : (byte)5;
        }
        Anim(b, gesture);

        // Progress checks: time spent moving in place, standing against walls, and stuck goals.
        {
            float mvx = nx - x0, mvz = nz - z0;
            float dm = Mathf.Sqrt(mvx * mvx + mvz * mvz);
            bool still = gesture == 0 || gesture == 9 || b.InAir;
            if (!still && dm < maxSpeed * dt * 0.25f) St(bot.Room).InPlace += dt;
            // Wants to move but barely moves, with no target: count once past two seconds.
            if (il > 0.01f && !b.InAir && (b.Target == null || b.Lost) && now >= b.PauseUntil
                && !(now < b.ReloadUntil) && dm < maxSpeed * dt * 0.25f)
            {
                if (b.StandSince == 0) b.StandSince = now;
                else if (!b.StandCounted && now - b.StandSince > SpawnProtection)
                {
                    b.StandCounted = true; St(bot.Room).WallStand++;
                    if (botsDebug) BotLog("wallstand " + bot.Room.Name + " actor " + bot.Actor + " " + bot.Name
                                          + " at " + P3(bot.X, FeetY(b), bot.Z));
                }
            }
            else { b.StandSince = 0L; b.StandCounted = false; }
            // Every 300ms: under a third of the expected progress triggers a wall stop.
            if (b.ProgAt == 0 || il < 0.01f || b.InAir || now < b.PauseUntil)
            { b.ProgAt = now; b.ProgX = bot.X; b.ProgZ = bot.Z; }
            else if (now - b.ProgAt >= 300)
            {
                float pg = Dist3(bot.X, bot.Z, b.ProgX, b.ProgZ);
                float cover = maxSpeed * (now - b.ProgAt) / 1000f;
                if (botsWallFix && pg < cover * 0.33f && (b.Target == null || b.Lost)
                    && !(bot.Zombie && b.Target != null))
                    WallStop(b, ix, iz, now);
                b.ProgAt = now; b.ProgX = bot.X; b.ProgZ = bot.Z;
            }
            if ((now < b.IdleUntil && b.Target == null) || (b.Target != null && !b.Lost))
            { b.StuckAt = now + 1800; b.StuckX = bot.X; b.StuckZ = bot.Z; }
            if (now >= b.StuckAt)
            {
                if (b.HasGoal && Dist3(bot.X, bot.Z, b.StuckX, b.StuckZ) < 2.5f && now > stuckLogAt
                    && b.PathI < b.Path.Count)
                {
                    stuckLogAt = now + (botsDebug ? 300 : 20000);
                    float[] wp = b.Path[b.PathI];
                    BotLog("stuck " + bot.Room.Name + " at " + bot.X.ToString("0") + "," + FeetY(b).ToString("0.0") + "," + bot.Z.ToString("0")
                           + " next " + wp[0].ToString("0") + "," + wp[1].ToString("0.0") + "," + wp[2].ToString("0")
                           + " kind " + b.GoalKind + (bot.Zombie ? " zombie" : "") + (b.InAir ? " air" : "")
                           + (b.Target != null ? " target" : "") + (now < b.IdleUntil ? " idle" : "")
                           + " pathi " + b.PathI + "/" + b.Path.Count + " d " + Dist3(bot.X, bot.Z, wp[0], wp[2]).ToString("0.0")
                           + " v " + Mathf.Sqrt(b.VX * b.VX + b.VZ * b.VZ).ToString("0.0"));
                }
                if (b.HasGoal && Dist3(bot.X, bot.Z, b.StuckX, b.StuckZ) < 2.5f)
                { St(bot.Room).Stuck++; b.HasGoal = false; b.NextWander = now;
                  if (b.Target == null) b.IdleUntil = 0; } // repick away from here
                b.StuckAt = now + 1800; b.StuckX = bot.X; b.StuckZ = bot.Z;
            }
        }
    }

    // Blocked against a wall: pause, remember the blocked spot, and detour to a free
    // point off to the side; without one, drop the goal.
    void WallStop(Brain b, float mx, float mz, long now)
    {
        Player bot = b.P; NavMap nav = b.Nav;
        float ln = Mathf.Sqrt(mx * mx + mz * mz);
        float ux = ln > 0.001f ? mx / ln : Mathf.Sin(b.Facing * Mathf.Deg2Rad);
        float uz = ln > 0.001f ? mz / ln : Mathf.Cos(b.Facing * Mathf.Deg2Rad);
        b.BlockedSince = 0L;
        b.PauseUntil = now + 250 + rng.Next(200);
        b.VX = b.VZ = 0f;
        b.Avoid.RemoveAll(a => a[2] < now);
        b.Avoid.Add(new float[] { bot.X + ux * AcRangeMul, bot.Z + uz * AcRangeMul, now + Intermission });
        St(bot.Room).WallStops++;

        float feet = FeetY(b);
        float heading = Mathf.Atan2(ux, uz);
        for (int i = 0; i < 24; i++) // a point 4-10 units off, 90-180 degrees from the blocked heading
        {
            float hd = heading + (rng.Next(2) == 0 ? 1f : -1f) * (float)((90 + rng.NextDouble() * 90) * Mathf.Deg2Rad);
            float dist = 4f + (float)rng.NextDouble() * 6f;
            float cx = bot.X + Mathf.Sin(hd) * dist, cz = bot.Z + Mathf.Cos(hd) * dist;
            bool near = false;
            foreach (float[] bad in b.Avoid) if (Dist3(cx, cz, bad[0], bad[1]) < 2f) { near = true; break; }
            if (near) continue;
            float nf = nav.Floor(cx, cz, feet, 3f, 3f);
            if (float.IsNaN(nf) || !CanBe(b, cx, cz, nf)) continue;
            SetGoal(b, cx, nf + nav.FeetOff, cz, MoneySurvive);
            if (b.HasGoal) { b.ActUntil = now + 3000;
                if (botsDebug) BotLog("wallstop " + bot.Room.Name + " actor " + bot.Actor + " " + bot.Name
                                      + " at " + P3(bot.X, feet, bot.Z) + " detour to " + P3(cx, nf, cz)); return; }
        }
        b.HasGoal = false; b.NextWander = now + 300;
        if (botsDebug) BotLog("wallstop " + bot.Room.Name + " " + bot.Name + " at " + P3(bot.X, feet, bot.Z) + " no detour");
    }

    // Whether the bot can stand at (x, z) from its current position.
    bool CanBe(Brain b, float x, float z, float feet)
    {
        // A floor must exist near the feet.
        float floor = b.Nav.FloorBelow(x, z, feet, b.InAir ? 0.6f : AcRangeMul);
        if (float.IsNaN(floor)) return false;
        // A wall between the two columns blocks the step.
        int aCol = b.Nav.Col(b.P.X, b.P.Z);
        int bCol = b.Nav.Col(x, z);
        if (aCol != bCol && b.Nav.WallAcross(aCol, bCol, feet)) return false;
        if (b.Nav.G != null)
        {
            // Sweep the step at each body height, with 0.9 units of padding.
            float bx = x - b.P.X, bz = z - b.P.Z;
            float bl = Mathf.Sqrt(bx * bx + bz * bz);
            if (bl > 0.02f)
            {
                float ux = bx / bl, uz = bz / bl;
                float tol = bl + 0.9f;
                foreach (float cy in BodyHeights)
                {
                    float arm = feet + cy;
                    if (b.Nav.G.Free(b.P.X, arm, b.P.Z, b.P.X + ux * tol, arm, b.P.Z + uz * tol,
                                     false) < tol - 0.01f)
                    { return false; }
                }
            }
            // Never end up inside a box.
            if (b.Nav.G.InsideBox(x, feet + 2f, z)) return false;
        }
        if (!b.InAir && !b.AllowDrop && floor < feet - AcRangeMul) return false;

        // A planned drop may step down onto its target height.
        bool plannedLand = b.AllowDrop && floor >= b.DropY - 2.5f;
        if (!b.InAir && floor < feet - AcRangeMul && !plannedLand) return false;

        float limit = !float.IsNaN(b.DropPlanned) ? b.DropPlanned : b.TakeoffY;
        if (b.InAir && feet > limit - AcRangeMul && floor < limit - AcRangeMul - 1f && !plannedLand) return false;
        return true;
    }

    // Launch upward fast enough to reach the given apex under gravity 60.
    void Jump(Brain b, float height, long now)
    {
        if (b.InAir) return;
        float apex = Mathf.Max(AcRangeMul, Mathf.Min(b.P.Zombie ? 8f : 4.2f, height));
        b.VY = Mathf.Sqrt(120f * apex);
        b.InAir = true; b.AirFrom = FeetY(b); b.TakeoffY = b.AirFrom; b.DropPlanned = float.NaN;
        b.NextJump = now + 600 + rng.Next(900);
        St(b.P.Room).Jumps++;
        Anim(b, 9);
    }

    // Report a fall as if the bot had sent it.
    void FallReport(Brain b, float height)
    {
        var h = new Hashtable();
        h[(byte)200] = height; h[(byte)58] = Now();
        Handle(b.P, (byte)77, h, DeliveryMethod.ReliableOrdered);
    }

    // Play the first of the bot's taunts.
    void Taunt(Brain b)
    {
        int ti = ReadTaunts(b.P.UserId).Count > 0 ? new List<int>(ReadTaunts(b.P.UserId).Values)[0] : 0;
        if (ti <= 0) return;
        var h = new Hashtable();
        h[(byte)55] = ti; h[(byte)45] = 0;
        St(b.P.Room).Taunts++;
        Handle(b.P, (byte)77, h, DeliveryMethod.ReliableOrdered);
    }

    static Hashtable Vec(float x, float y, float z) { var v = new Hashtable(); v[(byte)1] = x; v[(byte)2] = y; v[(byte)3] = z; return v; }

    // Pack a unit direction into bytes, 127 at zero, clamped to 0..254.
    static Hashtable Dir(float x, float y, float z)
    {
        float m = Mathf.Sqrt(x * x + y * y + z * z); if (m < 0.0001f) m = 1f;
        var v = new Hashtable();
        v[(byte)19] = (byte)Mathf.Max(0, Mathf.Min(254, Mathf.Round(x / m * 127f + 127f)));
        v[(byte)20] = (byte)Mathf.Max(0, Mathf.Min(254, Mathf.Round(y / m * 127f + 127f)));
        v[(byte)21] = (byte)Mathf.Max(0, Mathf.Min(254, Mathf.Round(z / m * 127f + 127f)));
        return v;
    }
}
