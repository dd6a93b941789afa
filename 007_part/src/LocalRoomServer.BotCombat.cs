/*
 * Drives the firing side of each bot's brain. Combat decides on each call whether the bot switches
 * weapon, waits, reloads or fires at its target. It builds a shot message and passes it through
 * Handle as if the bot's own player had sent it. Hit or miss is rolled on the server from skill,
 * distance, target speed, aim settle time and a per-room adjustment, capped against human targets,
 * and per-room BotStats counters record the outcome. Melee swings and rockets work in two phases:
 * the swing or launch stores a victim or impact point on the Brain, and Melee or Rocket resolves
 * it on a later call once the stored time has passed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

public partial class LocalRoomServer : MonoBehaviour, INetEventListener
{
    /// <summary>
    /// Works as a chain of early returns, so later gates (ready, reload, shot timer, facing within
    /// 14 degrees, range, ammo, line of sight) run only when earlier ones pass. A return leaves
    /// NextShot unchanged unless its branch sets a short delay.
    /// </summary>
    private void Combat(Brain b, long now) {
        Player self = b.P;
        Player target = b.Target;
        // When the target is still alive but lost from view, a non-zombie bot keeps firing at the
        // last known spot until SuppressUntil instead of going idle.
        if (target != null && target.Alive && b.Lost && now < b.SuppressUntil && !self.Zombie) { Suppress(b, now); return; }
        // There is no target to engage here. The burst count is reset, aim pitch decays by 10% per
        // call when there is no target at all, and the idle time is used to reload or top up.
        if (target == null || !target.Alive || b.Lost || now < b.TargetSince) {
            b.Burst = 0;
            if (target == null) b.AimPitchY *= 0.9f;
            MaybeReload(b, now);
            return;
        }
        float dist = Dist(self, target);
        int slot = self.Zombie ? b.Slot : ChooseSlot(b, dist);
        // A switch needs the current reload to be finished plus one of three things: the current
        // slot is out of ammo, an 8% random roll succeeds, or the new slot scores more than
        // AcRangeMul times the current one at this distance. Zombies keep their slot.
        if (slot >= 0 && slot != b.Slot && now >= b.ReloadUntil && (Ammo(b, b.Slot) <= 0 || rng.Next(100) < 8 || SlotScore(b, slot, dist) > AcRangeMul * SlotScore(b, b.Slot, dist))) SwitchTo(b, slot, now);
        if (now < b.ReadyAt || now < b.ReloadUntil || now < b.NextShot) return;
        WeaponDef w = W(b, b.Slot);
        if (w == null) return;
        if (Angle(b.Facing, Bearing(self.X, self.Z, target.X, target.Z)) > 14f) return;
        bool melee = self.Zombie || w.Type == 1 || w.Type == 2;
        bool mayFire = true;
        // While pursuing these goal kinds, a ranged bot fires only when its movement key is
        // neither 2 nor 4; otherwise it retries after 150 ms.
        if (!melee && b.HasGoal && (b.GoalKind == 4 || b.GoalKind == 7 || b.GoalKind == 9 || b.GoalKind == ExpRevenge || b.GoalKind == 11))
            mayFire = b.Key != 2 && b.Key != 4;
        if (!mayFire) { b.NextShot = now + 150L; return; }
        float range = w.Net != null && w.Net[4] > 0 ? w.Net[4] : AcTeleport;
        // Melee reach is 6.5 for zombies, otherwise 80% of range but at least 5. Ranged reach
        // grows with skill. Example: range 40 at skill 0.5 gives 40 * 1.1 = 44 plus AcRangeAdd,
        // and it is never under 30.
        if (melee) {
            if (dist > (self.Zombie ? 6.5f : Math.Max(5f, range * 0.8f))) return;
        } else if (dist > Math.Max(range * (0.7f + 0.8f * b.Skill) + AcRangeAdd, 30f)) return;
        if (!melee && self.Loaded[b.Slot] <= 0) { MaybeReload(b, now); return; }
        NavMap nav = b.Nav;
        float ex = self.X, ey = self.Y + 5.2f, ez = self.Z;
        // The cheaper check comes first. The shot continues only if the eye point, 5.2 above the
        // bot, sees the target at either 3.6 or 5.4 above its Y.
        if (!nav.Los(ex, ey, ez, target.X, target.Y + 3.6f, target.Z) && !nav.Los(ex, ey, ez, target.X, target.Y + 5.4f, target.Z)) return;
        // Geo.Strict is a static flag switched on only around the strict checks and reset straight
        // after, so it is not left on for later calls.
        Geo.Strict = true;
        bool strictLos = nav.LosStrict(ex, ey, ez, target.X, target.Y + 3.6f, target.Z) || nav.LosStrict(ex, ey, ez, target.X, target.Y + 5.4f, target.Z);
        Geo.Strict = false;
        // Passing the loose test but failing the strict one counts as NoLos and delays the next
        // attempt by 250 ms.
        if (!strictLos) { St(self.Room).NoLos++; b.NextShot = now + 250L; return; }
        int interval = w.Net != null && w.Net[6] > 0 ? w.Net[6] : 500;
        // Jitter adds 5% to 47% of the interval at skill 0 and less as skill rises. With interval
        // 500 and skill 1 it ranges from 25 to 60 ms.
        long jitter = (long)(interval * (0.05 + rng.NextDouble() * 0.35 * (1.2 - b.Skill)));
        b.NextShot = now + interval + jitter;
        bool keepBurst = true;
        // Type 4 counts consecutive shots. Once Burst reaches a random limit of 4 to 9, that shot
        // still fires, then the burst resets and an extra 150 to 499 ms pause is added.
        if (w.Type == 4) { b.Burst++; keepBurst = b.Burst < 4 + rng.Next(6); }
        if (!keepBurst) { b.Burst = 0; b.NextShot += 150 + rng.Next(350); }
        // Melee and type 8 leave here after the timer is set; their damage is resolved later by
        // Melee and Rocket.
        if (melee) { MeleeSwing(b, w, target, now); return; }
        if (w.Type == 8) { FireRocket(b, w, target, now); return; }

        float adj;
        // roomAdj defaults to 1. Bot targets ignore it entirely. Human targets get it times 0.92,
        // and times 0.8 again when Level is not above 3.
        if (!roomAdj.TryGetValue(self.Room, out adj)) adj = 1f;
        if (IsBot(target.UserId)) adj = 1f;
        else { adj *= 0.92f; if (!(b.Level > 3)) adj *= 0.8f; }
        // settle rises from 0 to 1 over 350 ms at skill 1, or 1000 ms at skill 0, counted from
        // TargetSince. It scales chance from 45% to 100%.
        float settle = Math.Min(1f, (now - b.TargetSince) / (350f + (1f - b.Skill) * 650f));
        // Example: range 40 gives a scale of 52. At dist 26 falloff is 1 - 0.25 * 0.75 = 0.8125,
        // and far targets are floored at 0.15.
        float falloff = Math.Max(0.15f, 1f - (float)Math.Pow(dist / Math.Max(20f, range * 1.3f), 2d) * 0.75f);
        float speed = TargetSpeed(target);
        float moving = speed > 9f ? 0.72f : speed > 3f ? 0.86f : 1f;
        float strafing = Math.Abs(b.VX) + Math.Abs(b.VZ) > 8f ? 0.85f : 1f;
        float weaponMul = w.Type == 7 ? (dist < 12f ? 1.35f : dist < 25f ? 0.85f : 0.35f)
            : w.Type == ExpRevenge ? (dist > 30f ? 1f : 0.85f)
            : w.Type == 3 ? 0.95f : 0.8f;
        // Example: skill 0.5, falloff 0.8125, still target, no strafing, type 3, fully settled,
        // adj 1 gives 0.54 * 0.8125 * 0.95, about 0.417. This is then clamped to 0.03..0.92.
        float chance = (0.3f + 0.48f * b.Skill) * falloff * moving * strafing * weaponMul * (0.45f + 0.55f * settle) * adj;
        chance = Math.Max(0.03f, Math.Min(0.92f, chance));
        if (!IsBot(target.UserId)) {
            float baseCap = w.Type == ExpRevenge ? 0.473f : w.Type == 4 ? 0.308f : w.Type == 6 ? 0.37f : w.Type == 3 ? 0.325f : w.Type == 7 ? 0.207f : w.Type == 5 ? 0.4f : 0.3f;
            // Against humans the per-type cap shrinks with skill. With skill 0.5 a type 3 weapon
            // is capped at 0.325 * 0.8 = 0.26, and each capped shot is counted.
            float cap = baseCap * (0.6f + 0.4f * b.Skill);
            if (chance > cap) { chance = cap; St(self.Room).CapShots++; }
        }
        bool hit = rng.NextDouble() < chance;
        BotStats stats = St(self.Room);
        // Per-type counters are kept only for human targets, with type values below MoneySurvive
        // used as indexes.
        if (!IsBot(target.UserId) && w.Type < MoneySurvive) {
            stats.PShots[w.Type]++;
            if (hit) stats.PHits[w.Type]++;
        }
        if (w.Type == 4 || w.Type == ExpRevenge) {
            stats.RifleShots++;
            if (dist < AcRangeAdd) stats.CloseRifle++;
        }
        // A rolled hit on a human becomes a miss when G reports no clear line at any of three
        // heights (1.2, 3.6, 5.4). The case is logged and counted as DmgNoSight.
        if (hit && !IsBot(target.UserId) && nav.G != null && !nav.G.Clear(ex, ey, ez, target.X, target.Y + 3.6f, target.Z)
            && !nav.G.Clear(ex, ey, ez, target.X, target.Y + 5.4f, target.Z) && !nav.G.Clear(ex, ey, ez, target.X, target.Y + 1.2f, target.Z)) {
            St(self.Room).DmgNoSight++;
            BotLog("audit: " + self.Name + " hit " + target.Name + " without a 3D line, " + P3(ex, ey, ez) + " -> " + P3(target.X, target.Y, target.Z) + " - shot cancelled");
            hit = false;
        }
        // Hits aim 5.4 above target Y with probability 8% plus 28% of skill, otherwise 3.6. The
        // hit code gains EnhPoison for the higher aim, or MoneySurvive in 4% of other hits.
        float aimY = target.Y + (hit && rng.NextDouble() < 0.08 + 0.28 * b.Skill ? 5.4f : 3.6f);
        byte hitCode = 9;
        if (hit && aimY > target.Y + 5f) hitCode |= EnhPoison; else if (hit && rng.Next(100) < 4) hitCode |= MoneySurvive;
        float aimX = target.X, aimZ = target.Z, aimH = aimY;
        // Misses are displaced by a random angle at a radius from 1.2 up to 3.7 plus 4% of
        // distance, and vertically by -1.2 to +1.8.
        if (!hit) {
            float miss = 1.2f + (float)rng.NextDouble() * (2.5f + dist * 0.04f);
            float angle = (float)(rng.NextDouble() * Math.PI * 2d);
            aimX += (float)Math.Cos(angle) * miss;
            aimZ += (float)Math.Sin(angle) * miss;
            aimH += (float)(rng.NextDouble() - 0.4) * 3f;
        }
        // AimPitchY keeps half the vertical offset of the chosen aim: 0.9 after the higher aim and
        // 0 otherwise.
        b.AimPitchY = (aimY - (target.Y + 3.6f)) * 0.5f;
        Hashtable shot = new Hashtable();
        shot[(byte)11] = Vec(ex, ey, ez);
        shot[(byte)12] = Dir(aimX - ex, aimH - ey, aimZ - ez);
        shot[(byte)91] = (byte)w.Type;
        shot[(byte)8] = now;
        shot[(byte)78] = b.Slot + 1;
        // Seq is incremented before use, so each message built in this file carries a new value.
        shot[(byte)251] = ++b.Seq;
        List<Hashtable> hits = new List<Hashtable>();
        // Only a hit adds an entry under key 86; a miss sends an empty array.
        if (hit) hits.Add(new Hashtable { { (byte)94, target.Actor }, { (byte)68, hitCode } });
        shot[(byte)86] = hits.ToArray();
        Handle(self, 97, shot, DeliveryMethod.ReliableOrdered);
        BotStats after = St(self.Room);
        after.Shots++;
        if (hit) after.Hits++;
        // Shots are also bucketed by movement key: 0 counts as still, 5 to 8 as side, and every
        // other key as run.
        if (b.Key == 0) after.ShotStill++; else if (b.Key >= 5 && b.Key <= 8) after.ShotSide++; else after.ShotRun++;
        // ShotsHere counts shots fired within 6 units of the anchor HereX/HereZ. Moving farther
        // moves the anchor and restarts the count.
        if (Dist3(self.X, self.Z, b.HereX, b.HereZ) > 6f) { b.HereX = self.X; b.HereZ = self.Z; b.ShotsHere = 0; }
        b.ShotsHere++;
        // If the magazine is now empty, a reload is tried at once.
        if (!(self.Loaded[b.Slot] > 0)) MaybeReload(b, now);
    }
    /// <summary>
    /// Fires at the last known position LX/LZ with no hit entries, so it spends ammo without
    /// dealing damage. It stops once 2 or fewer rounds are loaded. Aim spreads ±1 horizontally and
    /// 3 to 5.5 above LY.
    /// </summary>
    private void Suppress(Brain b, long now) {
        Player self = b.P;
        if (now < b.ReadyAt || now < b.ReloadUntil || now < b.NextShot) return;
        WeaponDef w = W(b, b.Slot);
        if (w == null || self.Loaded[b.Slot] <= 2) return;
        if (Angle(b.Facing, Bearing(self.X, self.Z, b.LX, b.LZ)) > 14f) return;
        int interval = w.Net != null && w.Net[6] > 0 ? w.Net[6] : 500;
        // The gap is the weapon interval plus up to AcRateSlack times that interval.
        b.NextShot = now + interval + (long)(interval * rng.NextDouble() * AcRateSlack);
        float ex = self.X, ey = self.Y + 5.2f, ez = self.Z;
        float tx = b.LX + (float)(rng.NextDouble() - 0.5) * 2f;
        float ty = b.LY + 3f + (float)rng.NextDouble() * 2.5f;
        float tz = b.LZ + (float)(rng.NextDouble() - 0.5) * 2f;
        Hashtable shot = new Hashtable();
        shot[(byte)11] = Vec(ex, ey, ez);
        shot[(byte)12] = Dir(tx - ex, ty - ey, tz - ez);
        shot[(byte)91] = (byte)w.Type;
        shot[(byte)8] = now;
        shot[(byte)78] = b.Slot + 1;
        shot[(byte)251] = ++b.Seq;
        shot[(byte)86] = new Hashtable[0];
        Handle(self, 97, shot, DeliveryMethod.ReliableOrdered);
        St(self.Room).Shots++;
    }
    /// <summary>
    /// Bots report their own horizontal velocity. For other players, speed is AcDist over AcTime in
    /// seconds, capped at 20, with 8 assumed when AcTime is zero. Example: AcDist 30 over 2000 ms
    /// gives 15.
    /// </summary>
    private float TargetSpeed(Player t) {
        Brain tb;
        if (brains.TryGetValue(t.Actor, out tb)) return (float)Math.Sqrt(tb.VX * tb.VX + tb.VZ * tb.VZ);
        return t.AcTime > 0L ? Math.Min(20f, t.AcDist / Math.Max(0.1f, t.AcTime / 1000f)) : 8f;
    }
    /// <summary>
    /// Reloads when the magazine is empty, or, with no target, when it is under half of Net[0].
    /// Nothing happens without reserve rounds or while a reload is running. Example: with Net[0] 30
    /// and 14 loaded, it tops up only when idle.
    /// </summary>
    private void MaybeReload(Brain b, long now) {
        Player self = b.P;
        int slot = b.Slot;
        WeaponDef w = W(b, slot);
        if (w == null || w.Net == null || w.Net[0] <= 0 || now < b.ReloadUntil) return;
        bool empty = self.Loaded[slot] <= 0;
        bool topUp = b.Target == null && self.Loaded[slot] < w.Net[0] * 0.5f;
        if (!empty && !topUp || self.Reserve[slot] <= 0) return;
        bool engaged = b.Target != null && b.Target.Alive && !b.Lost;
        bool holding = b.GoalKind == 4 && !b.HasGoal;
        // In a fight, unless holding (goal kind 4 with no active goal), the bot does not reload.
        // It switches instead to the first other loaded slot from 0 to 6 that is usable and not
        // type 1, 2 or 8. ReloadCover is set even when none is found.
        if (engaged && !holding) {
            b.ReloadCover = true;
            for (int i = 0; i < 7; i++) {
                WeaponDef other = W(b, i);
                if (i != slot && Usable(other) && other.Type != 1 && other.Type != 2 && other.Type != 8 && self.Loaded[i] > 0) { SwitchTo(b, i, now); break; }
            }
            return;
        }
        St(self.Room).Reloads++;
        if (engaged) St(self.Room).ReloadInSight++;
        b.ReloadCover = false;
        Hashtable reload = new Hashtable();
        reload[(byte)78] = slot + 1;
        reload[(byte)89] = (byte)w.Type;
        reload[(byte)251] = ++b.Seq;
        Handle(self, 96, reload, DeliveryMethod.ReliableOrdered);
        // ReloadUntil is Net[7] ms, or 2000 when that is not positive, plus up to 249 ms. It
        // blocks further reloads and shots until then.
        b.ReloadUntil = now + (w.Net[7] > 0 ? w.Net[7] : 2000) + rng.Next(250);
    }
    /// <summary>
    /// Sends the swing with no hit entries and schedules damage 200 ms later on the Brain; a new
    /// swing before then replaces the pending victim.
    /// </summary>
    private void MeleeSwing(Brain b, WeaponDef w, Player t, long now) {
        Player self = b.P;
        byte type = (byte)(self.Zombie ? 1 : w.Type);
        Hashtable swing = new Hashtable();
        swing[(byte)11] = Vec(self.X, self.Y + 4f, self.Z);
        swing[(byte)12] = Dir(t.X - self.X, 0f, t.Z - self.Z);
        swing[(byte)91] = type;
        swing[(byte)8] = now;
        swing[(byte)MoneySurvive] = (byte)1;
        swing[(byte)78] = self.Zombie ? 1 : b.Slot + 1;
        swing[(byte)251] = ++b.Seq;
        swing[(byte)86] = new Hashtable[0];
        Handle(self, 97, swing, DeliveryMethod.ReliableOrdered);
        b.MeleeVictim = t;
        b.MeleeHitAt = now + 200L;
        St(self.Room).Melee++;
    }
    /// <summary>
    /// Resolves a pending swing once MeleeHitAt passes. The victim is cleared first, so each swing
    /// resolves once even when it fails on death, reach or the roll.
    /// </summary>
    private void Melee(Brain b, long now) {
        if (b.MeleeVictim == null || now < b.MeleeHitAt) return;
        Player self = b.P;
        Player victim = b.MeleeVictim;
        b.MeleeVictim = null;
        WeaponDef w = W(b, b.Slot);
        // Falls back to type 1 when W returns null for the current slot.
        byte type = (byte)(self.Zombie ? 1 : w != null ? w.Type : 1);
        float reach = self.Zombie ? 6.5f : 7f;
        if (!victim.Alive || Dist(self, victim) > reach) return;
        float adj;
        if (!roomAdj.TryGetValue(self.Room, out adj)) adj = 1f;
        if (IsBot(victim.UserId)) adj = 1f;
        // Hit probability is 0.55 + 0.4 * skill, scaled by the room adjustment for human victims.
        // Skill 0.5 with adj 1 gives 0.75.
        if (rng.NextDouble() > (0.55 + 0.4 * b.Skill) * adj) return;
        Hashtable swing = new Hashtable();
        swing[(byte)11] = Vec(self.X, self.Y + 4f, self.Z);
        swing[(byte)12] = Dir(victim.X - self.X, 0f, victim.Z - self.Z);
        swing[(byte)91] = type;
        swing[(byte)8] = now;
        swing[(byte)78] = self.Zombie ? 1 : b.Slot + 1;
        swing[(byte)251] = ++b.Seq;
        swing[(byte)86] = new Hashtable[] { new Hashtable { { (byte)94, victim.Actor }, { (byte)68, (byte)9 } } };
        Handle(self, 97, swing, DeliveryMethod.ReliableOrdered);
    }
    /// <summary>
    /// Leads the target by its bot velocity times flight time, scaled from 50% to 100% by skill,
    /// plus random spread of ±(1.2 - skill) * 2. Non-bot targets get no lead.
    /// </summary>
    private void FireRocket(Brain b, WeaponDef w, Player t, long now) {
        Player self = b.P;
        float ex = self.X, ey = self.Y + 5.2f, ez = self.Z;
        float flight = Dist(self, t) / RocketSpeed(w);
        Brain tb;
        float vx = 0f, vz = 0f;
        if (brains.TryGetValue(t.Actor, out tb)) { vx = tb.VX; vz = tb.VZ; }
        float spread = (1.2f - b.Skill) * 4f;
        float tx = t.X + vx * flight * (0.5f + b.Skill * 0.5f) + (float)(rng.NextDouble() - 0.5) * spread;
        float tz = t.Z + vz * flight * (0.5f + b.Skill * 0.5f) + (float)(rng.NextDouble() - 0.5) * spread;
        float ty = t.Y + 1f;
        FireRocketAt(b, w, ex, ey, ez, tx, ty, tz, now);
    }
    /// <summary>
    /// Speed is Net[1] times AcRangeAdd when positive, otherwise 70 units per second. The length
    /// check covers Net arrays too short to hold index 1.
    /// </summary>
    private static float RocketSpeed(WeaponDef w) {
        return w != null && w.Net != null && w.Net.Length > 1 && w.Net[1] > 0 ? w.Net[1] * AcRangeAdd : 70f;
    }
    /// <summary>
    /// The impact point is where RayFree says the path stops, but no farther than the aimed point.
    /// Length is floored at 0.1 to keep the division finite. Example: 35 free units at speed 70
    /// gives impact 500 ms later.
    /// </summary>
    private void FireRocketAt(Brain b, WeaponDef w, float ex, float ey, float ez, float tx, float ty, float tz, long now) {
        Player self = b.P;
        NavMap nav = b.Nav;
        float dx = tx - ex, dy = ty - ey, dz = tz - ez;
        float len = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        if (len < 0.1f) len = 0.1f;
        float nx = dx / len, ny = dy / len, nz = dz / len;
        float free = nav.RayFree(ex, ey, ez, nx, ny, nz, len + 2f);
        float travel = Math.Min(free, len);
        b.RocketX = ex + nx * travel;
        b.RocketY = ey + ny * travel;
        b.RocketZ = ez + nz * travel;
        b.RocketAt = now + (long)(travel / RocketSpeed(w) * 1000f);
        // RocketSlot arms Rocket; a second launch before impact overwrites the pending one.
        b.RocketSlot = b.Slot;
        St(self.Room).Rockets++;
        Hashtable shot = new Hashtable();
        shot[(byte)11] = Vec(ex, ey, ez);
        shot[(byte)12] = Dir(nx, ny, nz);
        shot[(byte)91] = (byte)w.Type;
        shot[(byte)8] = now;
        shot[(byte)MoneySurvive] = (byte)1;
        shot[(byte)78] = b.Slot + 1;
        shot[(byte)251] = ++b.Seq;
        shot[(byte)86] = new Hashtable[0];
        shot[(byte)9] = b.RocketAt;
        shot[(byte)14] = Vec(b.RocketX, b.RocketY, b.RocketZ);
        Handle(self, 97, shot, DeliveryMethod.ReliableOrdered);
    }
    /// <summary>
    /// Detonates the pending rocket once RocketAt passes, disarming it first. Each living member
    /// within 30 units (900 squared) of the impact, measured 3.5 above their feet, is hit.
    /// Teammates in a team room without friendly fire are skipped, as are players the blast cannot
    /// see. The firing bot is included whenever it is in radius.
    /// </summary>
    private void Rocket(Brain b, long now) {
        if (b.RocketSlot < 0 || now < b.RocketAt) return;
        Player self = b.P;
        int slot = b.RocketSlot;
        b.RocketSlot = -1;
        WeaponDef w = W(b, slot);
        if (w == null) return;
        List<Hashtable> hits = new List<Hashtable>();
        foreach (Player m in Members(self.Room)) {
            if (!m.Alive) continue;
            float dx = m.X - b.RocketX, dy = m.Y + 3.5f - b.RocketY, dz = m.Z - b.RocketZ;
            if (dx * dx + dy * dy + dz * dz > 900f) continue;
            if (m != self && self.Room.Team && !self.Room.FriendlyFire && m.Team == self.Team) continue;
            if (m != self && !b.Nav.Los(b.RocketX, b.RocketY + 0.5f, b.RocketZ, m.X, m.Y + 3.5f, m.Z)) continue;
            hits.Add(new Hashtable { { (byte)94, m.Actor }, { (byte)68, (byte)1 } });
        }
        Hashtable blast = new Hashtable();
        blast[(byte)11] = Vec(b.RocketX, b.RocketY, b.RocketZ);
        blast[(byte)12] = Dir(0f, -1f, 0f);
        blast[(byte)91] = (byte)w.Type;
        blast[(byte)8] = now;
        blast[(byte)78] = slot + 1;
        blast[(byte)251] = ++b.Seq;
        blast[(byte)86] = hits.ToArray();
        Handle(self, 97, blast, DeliveryMethod.ReliableOrdered);
    }
    /// <summary>
    /// Returns true when any of slots 0 to 6 holds a type 7 or 8 weapon whose Ammo is above 0.
    /// </summary>
    private bool HasBoost(Brain b) {
        for (int i = 0; i < 7; i++) {
            WeaponDef w = W(b, i);
            if (w != null && (w.Type == 7 || w.Type == 8) && Ammo(b, i) > 0) return true;
        }
        return false;
    }
    /// <summary>
    /// Checks two legs: straight up from 5 above the bot to 6 above the target's feet, then across
    /// to 3 above the target. With G, the vertical free distance must reach the top within 0.05;
    /// otherwise strict LOS is used for both legs.
    /// </summary>
    private bool ClimbClear(Brain b, Player t) {
        NavMap nav = b.Nav;
        Player self = b.P;
        if (nav == null) return false;
        float top = t.Y + 6f;
        if (nav.G != null)
            return nav.G.Free(self.X, self.Y + 5f, self.Z, self.X, top, self.Z, false) >= top - self.Y - 5f - 0.05f
                && nav.G.Clear(self.X, top, self.Z, t.X, t.Y + 3f, t.Z);
        return nav.LosStrict(self.X, self.Y + 5f, self.Z, self.X, top, self.Z) && nav.LosStrict(self.X, top, self.Z, t.X, t.Y + 3f, t.Z);
    }
    private void ClimbJump(Brain b, Player t, float dy, long now) {
        // Vertical speed is sqrt(120 * h), with h = dy + 0.8 capped at 8. Example: dy 3 gives
        // about 21.4.
        b.VY = (float)Math.Sqrt(120f * Math.Min(8f, dy + 0.8f));
        b.InAir = true;
        b.TakeoffY = FeetY(b);
        b.DropPlanned = float.NaN;
        b.NextJump = now + 900L;
        b.ClimbX = t.X;
        b.ClimbZ = t.Z;
        // ClimbX/Z and ClimbUntil keep the target's spot for 2.5 s after takeoff, and the next
        // jump is blocked for 900 ms.
        b.ClimbUntil = now + 2500L;
        Anim(b, 9);
    }
    /// <summary>
    /// Chooses the last loaded type 7 slot but stops at the first loaded type 8, so a rocket wins
    /// when present. Zombies and bots already airborne get false.
    /// </summary>
    private bool PowerJump(Brain b, float height, long now) {
        Player self = b.P;
        if (self.Zombie || b.InAir) return false;
        int slot = -1;
        for (int i = 0; i < 7; i++) {
            WeaponDef w = W(b, i);
            if (w != null && (w.Type == 7 || w.Type == 8) && self.Loaded[i] > 0) {
                slot = i;
                if (w.Type == 8) break;
            }
        }
        if (slot < 0) return false;
        if (slot != b.Slot) SwitchTo(b, slot, now);
        WeaponDef boost = W(b, slot);
        float ex = self.X, ey = self.Y + 5.2f, ez = self.Z;
        // A rocket is aimed just beside the bot's own feet, so its later blast includes the bot.
        // Type 7 instead fires straight down with no hit entries.
        if (boost.Type == 8) FireRocketAt(b, boost, ex, ey, ez, self.X + 0.3f, self.Y + 0.2f, self.Z + 0.3f, now);
        else {
            Hashtable shot = new Hashtable();
            shot[(byte)11] = Vec(ex, ey, ez);
            shot[(byte)12] = Dir(0f, -1f, 0f);
            shot[(byte)91] = (byte)7;
            shot[(byte)8] = now;
            shot[(byte)78] = slot + 1;
            shot[(byte)251] = ++b.Seq;
            shot[(byte)86] = new Hashtable[0];
            Handle(self, 97, shot, DeliveryMethod.ReliableOrdered);
        }
        // h = height + 1, capped at 9. Example: height 4 gives sqrt(600), about 24.5, and the next
        // jump waits 1200 ms.
        b.VY = (float)Math.Sqrt(120f * Math.Min(9f, height + 1f));
        b.InAir = true;
        b.TakeoffY = FeetY(b);
        b.DropPlanned = float.NaN;
        b.NextJump = now + 1200L;
        Anim(b, 9);
        return true;
    }

    private string apiBase = "http://127.0.0.1:18090";
    private readonly Dictionary<int, long> muted = new Dictionary<int, long>();
    private Dictionary<string, int> mapWeight = new Dictionary<string, int>();
    private string mapFeatured = "";
    private int showcaseOrderHour = -1;
    private List<string> showcaseOrder = new List<string>();
    private readonly List<string> modCmds = new List<string>();
    private readonly Dictionary<NetPeer, float> refusedAt = new Dictionary<NetPeer, float>();
    private readonly List<MapData> maps = new List<MapData>();
    private float[][] flagStands = new float[3][];
    private List<float[]> pointStands = new List<float[]>();
    private readonly List<SetDef> sets = new List<SetDef>();
    private readonly Dictionary<int, SetDef> itemBonus = new Dictionary<int, SetDef>();
    private readonly bool[] bracketMade = new bool[4];
    private readonly Dictionary<int, WeaponDef> catalog = new Dictionary<int, WeaponDef>();
    private readonly List<Room> rooms = new List<Room>();
    private string playerStateDir = "";
    private string itemsFile = "";
    private int port = 18555;
    private string mapName = "Arena_3lvl";
    private readonly Dictionary<NetPeer, Player> byPeer = new Dictionary<NetPeer, Player>();
    private readonly Dictionary<int, Player> byActor = new Dictionary<int, Player>();
    private List<SpawnPoint> spawns = new List<SpawnPoint>();
    /// <summary>
    /// All random rolls in this file draw from this single System.Random instance, which is not
    /// thread-safe.
    /// </summary>
    private readonly System.Random rng = new System.Random();
    private int nextActor = 1;
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private string statusFile = "";
    private readonly Dictionary<int, WeaponDef> upgraded = new Dictionary<int, WeaponDef>();
    private readonly Dictionary<int, string[]> wearCatalog = new Dictionary<int, string[]>();
    private readonly HashSet<Player> zmHeld = new HashSet<Player>();
    private readonly Dictionary<Player, float[]> zmProbe = new Dictionary<Player, float[]>();
    private int zmMin = -1;
    private readonly List<string[]> progressEvents = new List<string[]>();
    private readonly Dictionary<string, NavMap> navs = new Dictionary<string, NavMap>();
    private readonly List<float> geoNear = new List<float>();
    private string hitNoLosWhy = "";
    private readonly List<Gear> gearWeapons = new List<Gear>();
    private readonly List<KeyValuePair<string, int[]>> gearWear = new List<KeyValuePair<string, int[]>>();
    private readonly List<int> gearTaunts = new List<int>();
    private int botsMax = 40;
    private int botsShowcase = 3;
    private int botsRoomSize = 0;
    private float botsSkill = 1f;
    private bool botsCurve = true;
    private readonly Dictionary<Room, int> roomHumans = new Dictionary<Room, int>();
    /// <summary>
    /// Bot brains keyed by actor number. TargetSpeed and FireRocket use membership here to tell
    /// bots from other players.
    /// </summary>
    private readonly Dictionary<int, Brain> brains = new Dictionary<int, Brain>();
    private readonly List<int> freeBotIds = new List<int>();
    private double botsCpuLimit = 0.6;
    private readonly Dictionary<Room, long> nextBotJoin = new Dictionary<Room, long>();
    /// <summary>
    /// Per-room hit multiplier. A room missing here counts as 1, and Combat and Melee apply it only
    /// to human targets.
    /// </summary>
    private readonly Dictionary<Room, float> roomAdj = new Dictionary<Room, float>();
    private readonly Dictionary<Room, long> roomChatAt = new Dictionary<Room, long>();
    private readonly List<Noise> noises = new List<Noise>();
    private readonly Dictionary<int, string> pendingSay = new Dictionary<int, string>();
    private readonly Dictionary<Room, BotStats> botStats = new Dictionary<Room, BotStats>();
    private readonly List<object[]> memTrack = new List<object[]>();
    private int zmIdx = -1;
    private long zmFirst = -1L;
    private readonly HashSet<int> zmReached = new HashSet<int>();
    private readonly Dictionary<Brain, long> zmPosAt = new Dictionary<Brain, long>();
    private readonly Dictionary<string, float> mapBottom = new Dictionary<string, float>();
    private readonly Dictionary<string, Dictionary<SpawnPoint, bool>> spawnOk = new Dictionary<string, Dictionary<SpawnPoint, bool>>();
}
