/*
 * Turns shot messages into damage. ApplyShot checks each reported hit against room, team, spawn
 * protection, range, line of sight, aim and blast-point rules, then runs the damage through
 * ability, set, clan, enhancer and zombie modifiers. It splits the damage between Energy and
 * Health, sends the results, and starts kills, infections, slows or damage over time. TickDots
 * later drains that damage over time from the Dot fields ApplyShot wrote. ReadAbilities and
 * ReadEnhancers fill the Abil array and Enh set from the saved state file, and the damage formulas
 * read them. The remaining methods check shot rate, reach and movement, and report breaches
 * through Violation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

public partial class LocalRoomServer : MonoBehaviour, INetEventListener
{
    /// <summary>
    /// The hit list comes from key 86, the reported weapon type from 91 and the one-based slot from
    /// 78. Each hit is then handled on its own, so a rejected hit never stops the ones after it,
    /// except that a refused blast point drops the whole shot.
    /// </summary>
    void ApplyShot(Player shooter, Hashtable data)
    {
        Room r = shooter.Room;
        if (r == null || r.Paused || !shooter.Alive) return;
        // This is stamped before any hit is checked, even when the hit list is missing, and it
        // ends the shooter's own spawn protection through the FiredAt < SpawnedAt test below.
        shooter.FiredAt = Now();
        Hashtable[] hits = Val(data, 86) as Hashtable[];
        if (hits == null) return;
        byte et = Convert.ToByte(Val(data, 91) ?? (object)(byte)0);
        // A missing slot key gives -1, so wd stays null.
        int slot = Convert.ToInt32(Val(data, 78) ?? (object)0) - 1;
        WeaponDef wd = shooter.Zombie || shooter.Weapons == null || slot < 0 || slot >= 7 ? null : shooter.Weapons[slot];
        // When the reported type differs from the slot's weapon, damage comes from
        // LocalDamage(et), and the range, crit and damage-over-time steps that test wd.Type == et
        // are skipped.
        bool matches = wd != null && wd.Type == et;
        int dmg = matches ? wd.Damage : LocalDamage(et);
        const float blastRing = 30f;
        bool blastTyped = et == 8 || et == 9 || et == 15;
        float blastX = 0f, blastY = 0f, blastZ = 0f;
        // A blast type without a readable point under key 11 is handled as a direct hit: no
        // falloff, no self-damage, and the line-of-sight test applies.
        bool hasBlast = blastTyped && ReadVec(Val(data, 11), out blastX, out blastY, out blastZ);
        // Bot shooters skip this check, and a refused point returns before any hit is looked at.
        if (hasBlast && !IsBot(shooter.UserId) && !BlastPointOk(shooter, et, blastX, blastY, blastZ, out string aimWhy))
        {
            hitNoAim++;
            Log("blast rejected: the blast point is not where the shooter aimed, actor " + shooter.Actor + " (" + shooter.Name
                + ") weapon " + et + " blast " + P3(blastX, blastY, blastZ) + " shooter " + P3(shooter.X, shooter.Y, shooter.Z)
                + ", " + aimWhy + " (" + hitNoAim + " so far)");
            return;
        }
        foreach (Hashtable h in hits)
        {
            object target = Val(h, 94);
            object descObj = Val(h, 68);
            // Only the low three bits of the descriptor decide whether the hit counts; a missing
            // descriptor counts as 1. Bits 16 and 32 are read later as the hit zone.
            int desc = descObj == null ? 1 : Convert.ToInt32(descObj) & 7;
            if (target == null || desc != 1) continue;
            if (!byActor.TryGetValue(Convert.ToInt32(target), out Player v)) { HitDrop(shooter, null, "no such target " + target, descObj); continue; }
            if (v.Room != r) { HitDrop(shooter, v, "target in another room", descObj); continue; }
            if (!v.Alive) { HitDrop(shooter, v, "target already dead", descObj); continue; }
            bool self = v == shooter;
            // A shooter can only hit itself with a blast.
            if (self && !hasBlast) continue;
            // Teammates are skipped silently, with no HitDrop log.
            if (!self && r.Team && !r.FriendlyFire && v.Team == shooter.Team) continue;
            // Protection covers human targets only, for SpawnProtection ms after spawning.
            if (!IsBot(v.UserId) && Now() - v.SpawnedAt < SpawnProtection && v.FiredAt < v.SpawnedAt)
            {
                // Protection ends as soon as the target fires after spawning.
                HitDrop(shooter, v, "spawn protection (" + (Now() - v.SpawnedAt) + " ms after spawn)", descObj);
                continue;
            }

            // Blast damage falls off with the distance from the blast point.
            float blastScale = 1f;
            if (hasBlast)
            {
                // The target point is raised 3.5 above the body position. Example: at 15 units
                // from the point the scale is 1 - 15/30 = 0.5, and 0.5^1.5 ≈ 0.35. At 30 units or
                // more the hit is dropped.
                float ddx = v.X - blastX, ddy = (v.Y + 3.5f) - blastY, ddz = v.Z - blastZ;
                blastScale = 1f - (float)Math.Sqrt(ddx * ddx + ddy * ddy + ddz * ddz) / blastRing;
                if (blastScale <= 0f) continue;
                blastScale = (float)Math.Pow(blastScale, 1.5);
            }

            if (self)
            {
                // A blast hurts its own shooter for a fraction of the damage and leaves at least 1 hp.
                int harm = (int)System.Math.Round(DamageAt(wd, dmg, et, 0f, shooter) * blastScale);
                if (v.Enh.Contains(5)) harm /= 2;
                harm = System.Math.Max(1, harm * (100 - AbilityGuard[v.Abil[4]]) / 100);
                harm = System.Math.Max(1, (int)System.Math.Round(harm * 0.3f));
                int shield = System.Math.Min(v.Energy, harm / 2);
                int lost = System.Math.Min(harm - shield, System.Math.Max(0, v.Health - 1));
                // With Health at 1 and no Energy nothing is absorbed, so no message is sent.
                if (shield + lost <= 0) continue;
                v.Energy -= shield;
                v.Health -= lost;
                v.LastHurtAt = Now();

                Hashtable hverb = new Hashtable();
                hverb[(byte)94] = v.Actor;
                hverb[(byte)92] = (short)lost;
                hverb[(byte)93] = (short)shield;
                hverb[(byte)52] = (byte)2;
                SendMany(Members(r), v, 74, hverb, shooter.Actor, DeliveryMethod.ReliableOrdered, 0);

                Hashtable hes = new Hashtable();
                hes[(byte)100] = Math.Max(v.Health, 0);
                hes[(byte)99] = v.Energy;
                Send(v, 85, hes, v.Actor, DeliveryMethod.ReliableOrdered, 0);

                Log("self blast actor " + v.Actor + " weapon " + et + " dmg " + harm + " (x" + blastScale.ToString("0.00", CultureInfo.InvariantCulture) + ") hp " + v.Health);
                if (v.Health <= 0)
                {
                    v.DotUntil = 0;
                    Kill(v, v, et, wd != null ? wd.Id : 0);
                }
                continue;
            }

            // RangeOk runs before AcEnforce is read, so a breach is always recorded through
            // Violation, but the hit is dropped only when enforcement is on.
            if (wd != null && wd.Type == et && !shooter.Zombie && !RangeOk(shooter, v, wd) && AcEnforce) continue;
            if (shooter != v && IsBot(shooter.UserId) && BotShooterUnder(shooter)) { HitDrop(shooter, v, "bot shooter under the floor", descObj); continue; }
            bool geo = GeoOn(r);
            // Line of sight is tested for bot targets, and for everyone when the room has geometry.
            if ((IsBot(v.UserId) || geo) && !hasBlast && et != 1 && et != 2 && !HitSeen(shooter, v))
            {
                // Types 1 and 2 and real blasts skip the line-of-sight test.
                hitNoLos++;
                Log("hit rejected: no line of sight, actor " + shooter.Actor + " (" + shooter.Name
                    + ") -> " + v.Actor + (IsBot(v.UserId) ? " (bot)" : " (" + v.Name + ")")
                    + " weapon " + et + " dist " + Dist(shooter, v).ToString("0.0", CultureInfo.InvariantCulture)
                    + ", " + hitNoLosWhy + " (" + hitNoLos + " so far)");
                continue;
            }
            // Aim is not checked for blasts, bot shooters, or types 1 and 2.
            if (!hasBlast && !IsBot(shooter.UserId) && et != 1 && et != 2 && !AimOk(shooter, v, et, out string why))
            {
                // Only weapon 7 hits are refused for bad aim; the others are only logged.
                if (et == 7)
                {
                    hitNoAim++;
                    Log("hit rejected: shot not towards the target, actor " + shooter.Actor + " (" + shooter.Name
                        + ") -> " + v.Actor + (IsBot(v.UserId) ? " (bot)" : " (" + v.Name + ")")
                        + " weapon 7 dist " + Dist(shooter, v).ToString("0.0", CultureInfo.InvariantCulture)
                        + ", " + why + " (" + hitNoAim + " so far)");
                    continue;
                }
                aimMiss++;
                // Logs every miss up to 200, then only every 50th.
                if (aimMiss <= 200 || aimMiss % 50 == 0)
                    Log("aim check (not enforced): actor " + shooter.Actor + " (" + shooter.Name
                        + ") -> " + v.Actor + " weapon " + et
                        + " dist " + Dist(shooter, v).ToString("0.0", CultureInfo.InvariantCulture)
                        + ", " + why + " (" + aimMiss + " so far)");
            }
            else if (!hasBlast && !IsBot(shooter.UserId) && et != 1 && et != 2) aimPass++;
            // A blast is cut off by walls only where the room has geometry.
            if (hasBlast && geo && !BlastSeen(r, blastX, blastY, blastZ, v))
            {
                hitNoLos++;
                Log("blast rejected: a wall between the blast and actor " + v.Actor + " (" + v.Name + "), weapon " + et
                    + " blast " + P3(blastX, blastY, blastZ) + " body " + P3(v.X, v.Y, v.Z) + " (" + hitNoLos + " so far)");
                continue;
            }

            // A missing descriptor gives zone 0, so no zone multiplier applies.
            int descZone = descObj == null ? 0 : Convert.ToInt32(descObj) & 48;
            int dealt = DamageAt(wd, dmg, et, Dist(shooter, v), shooter);
            bool notBlast = et != 8 && et != 9 && et != 15;
            if (hasBlast) dealt = Math.Max(1, (int)Math.Round(dealt * blastScale));
            // The crit chance in percent is the shooter's crit ability plus the weapon's Crit, and
            // the weapon part counts only when the type matches. A crit multiplies by 1.5, or 1.6
            // with enhancer 157. Example: 40 becomes 60, or 64.
            if (rng.Next(100) < AbilityCrit[shooter.Abil[6]] + (wd != null && wd.Type == et ? wd.Crit : 0)) dealt = dealt * (shooter.Enh.Contains(157) ? 160 : 150) / 100;
            // Zone 32 doubles the damage and adds the head ability percentage; zone 16 multiplies
            // it by 1.5. Blast types get neither. Example: 40 with head ability 10 gives
            // 40*2*110/100 = 88.
            if (notBlast && descZone == 32) dealt = dealt * 2 * (100 + AbilityHead[shooter.Abil[11]]) / 100;
            else if (notBlast && descZone == 16) dealt = dealt * 3 / 2;
            // Each set entry adds e[2] flat damage when e[0] is the weapon type and e[1] is the
            // distance zone or negative. The zones are under 15 units, under 40 units, and
            // farther.
            if (shooter.Set != null)
            {
                float d = Dist(shooter, v);
                int zone = d < 15f ? 0 : d < 40f ? 1 : 2;
                foreach (int[] e in shooter.Set.Dmg) if (e[0] == et && (e[1] < 0 || e[1] == zone)) dealt += e[2];
            }
            // The target's set protection for this weapon type is capped at 80%.
            if (v.Set != null && v.Set.Prot.TryGetValue(et, out int pct)) dealt = dealt * (100 - Math.Min(80, pct)) / 100;
            // Clan damage bonus, by distance zone.
            {
                float d = Dist(shooter, v);
                dealt += ClanDamage(shooter, et, d < 15f ? 0 : d < 40f ? 1 : 2);
            }
            // Enhancers 159 and 158 add 5% to zone 16 and zone 32 hits, after the set and clan
            // bonuses.
            if (notBlast && descZone == 16 && shooter.Enh.Contains(159)) dealt = dealt * 105 / 100;
            if (notBlast && descZone == 32 && shooter.Enh.Contains(158)) dealt = dealt * 105 / 100;
            // The target's guard ability applies last for every hit, and at least 1 damage always
            // remains.
            dealt = Math.Max(1, dealt * (100 - AbilityGuard[v.Abil[4]]) / 100);
            if (r.Zm)
            {
                // Zombie claws deal a fixed amount by class; shots at zombies scale with purge and toughness.
                if (shooter.Zombie && Dist(shooter, v) > 9f)
                {
                    // Claws reach at most 9 units.
                    Log("claw out of reach " + shooter.Actor + " -> " + v.Actor + " " + Dist(shooter, v).ToString("0.0", CultureInfo.InvariantCulture));
                    continue;
                }
                // A claw throws away everything computed above and deals the class amount (class
                // capped at 2), scaled by the claw and anti-zombie abilities.
                if (shooter.Zombie) dealt = ZombieClaw[Math.Min(2, (int)shooter.ZClass)] * (100 + AbilityClaw[shooter.Abil[12]]) / 100 * (100 - AbilityAntiZombie[v.Abil[16]]) / 100;
                else if (v.Zombie) dealt = dealt * (100 + AbilityPurge[shooter.Abil[15]]) / 100 * (100 - AbilityTough[v.Abil[14]]) / 100;
                dealt = Math.Max(1, dealt);
            }
            // This is the damage the target could actually take, capped by its remaining Health
            // plus Energy, and only this amount is paid through PayDamage. Example: 50 against
            // Health 20 and Energy 10 pays 30.
            int dead = Math.Min(dealt, Math.Max(0, v.Health) + v.Energy);
            // Energy absorbs at most half the hit. Example: 50 against Energy 10 takes 10 Energy
            // and 40 Health; against Energy 40 it takes 25 and 25.
            int prot = Math.Min(v.Energy, dealt / 2);
            v.Energy -= prot;
            int dmgHp = dealt - prot;
            BotHurt(v, shooter);
            if (r.Zm && v.Zombie && !shooter.Zombie && dealt > 0) BotKnock(v, shooter, et);
            v.Health -= dmgHp;
            v.LastHurtAt = Now();
            PayDamage(shooter, dead);

            // Unlike PayDamage, the shooter's Damage total counts the full uncapped amount.
            shooter.Damage += dealt;
            shooter.RHits++;
            v.HitBy[shooter.Actor] = Now();
            v.LastZone = notBlast ? descZone : 0;
            shooter.Hits++;
            shooter.DHits++;
            if (wd != null) shooter.W(wd.Id)[2] += 1;

            Hashtable h2 = new Hashtable();
            h2[(byte)94] = v.Actor;
            h2[(byte)92] = (short)dmgHp;
            h2[(byte)93] = (short)prot;
            // The weapon's Effect goes out when it is positive, even if the reported type differs;
            // otherwise 2 is sent.
            h2[(byte)52] = (byte)(wd != null && wd.Effect > 0 ? wd.Effect : 2);
            SendMany(Members(r), v, 74, h2, shooter.Actor, DeliveryMethod.ReliableOrdered, 0);

            // Frost weapons slow a surviving target: 41% for 3 s, 20% with the enhancer, 3.8 s for upgraded weapons.
            if (wd != null && wd.Id % 1000 == 44 && v.Health > 0)
            {
                Hashtable hslow = new Hashtable();
                hslow[(byte)94] = v.Actor;
                hslow[(byte)92] = (short)0;
                hslow[(byte)93] = (short)0;
                hslow[(byte)52] = (byte)7;
                hslow[(byte)70] = v.Enh.Contains(36) ? 20 : 41;
                hslow[(byte)71] = wd.Id >= 1000 ? 3800 : 3000;
                hslow[(byte)72] = 7;
                // Only the target receives the slow, while the hit message went to the room.
                Send(v, 74, hslow, shooter.Actor, DeliveryMethod.ReliableOrdered, 0);
                Log("slow -> actor " + v.Actor + " " + hslow[(byte)70] + "% " + hslow[(byte)71] + " ms");
            }
            // Removing the target first means one hold produces one ZmPush, which receives the
            // original shot data and this hit.
            if (zmHeld.Contains(v))
            {
                zmHeld.Remove(v);
                ZmPush(v, shooter, data, h, dmgHp, prot);
            }

            // The target gets its own Health and Energy after every accepted hit.
            Hashtable hpv = new Hashtable();
            hpv[(byte)100] = Math.Max(v.Health, 0);
            hpv[(byte)99] = v.Energy;
            Send(v, 85, hpv, v.Actor, DeliveryMethod.ReliableOrdered, 0);

            Log("hit " + shooter.Actor + " -> " + v.Actor + " weapon " + et + " dmg " + dealt + " zone " + descZone
                + " desc " + Convert.ToString(descObj) + " armor " + v.Energy + " hp " + v.Health);
            if (v.Health <= 0)
            {
                v.DotUntil = 0; // the hit that pops a body does not also burn it afterwards
                // In the zombie room a zombie's killing hit on a human infects instead.
                if (r.Zm && shooter.Zombie && !v.Zombie) Infect(v, shooter);
                else Kill(shooter, v, et, wd != null ? wd.Id : 0);
            }
            else if (wd != null && wd.Effect > 0 && wd.Type == et && DotWeapons.Contains(wd.Id % 1000))
            {
                // Damage over time: three seconds, one tick a second, a fifth of the hit (at least 2) per tick.
                v.DotUntil = Now() + 3000;
                v.DotNext = Now() + 1000;
                // A new hit replaces any running damage over time. Example: 30 dealt gives 6 per
                // tick; 8 dealt gives the floor of 2.
                v.DotDps = Math.Max(2, dealt / 5);
                v.DotType = wd.Effect;
                v.DotFrom = shooter;
                v.DotWeapon = et;
            }
        }
    }

    /// <summary>
    /// Runs one tick for each player whose damage over time is due. It walks a copy of the actor
    /// map, so the loop does not depend on that map staying unchanged during the pass.
    /// </summary>
    void TickDots()
    {
        long now = Now();
        foreach (Player v in new List<Player>(byActor.Values))
        {
            if (!v.Alive) continue;
            if (v.DotUntil == 0 || now < v.DotNext) continue;
            // An expired timer, a missing room or a paused room ends the effect rather than
            // pausing it.
            if (now > v.DotUntil || v.Room == null || v.Room.Paused)
            {
                v.DotUntil = 0;
                continue;
            }
            v.DotNext = now + 1000;
            // The matching defence enhancer halves the tick.
            int dot = v.DotType == 1 ? EnhFire : v.DotType == 2 ? EnhBleed : v.DotType == 3 ? EnhPoison : v.DotType == 4 ? EnhElectro : v.DotType == 6 ? 35 : EnhFrost;
            // With that enhancer the tick is halved but is never less than 1.
            int dps = v.Enh.Contains(dot) ? System.Math.Max(1, v.DotDps / 2) : v.DotDps;
            // Ticks go straight to Health; Energy absorbs nothing.
            v.Health -= dps;
            // Self-inflicted ticks are not credited to anyone.
            if (v.DotFrom != null && v.DotFrom != v) v.DotFrom.Damage += dps;
            Hashtable h = new Hashtable();
            h[(byte)94] = v.Actor;
            h[(byte)92] = (short)dps;
            h[(byte)93] = (short)0;
            h[(byte)52] = (byte)v.DotType;
            // If the source is no longer in the actor map, the victim is named as the source and
            // as the killer.
            Player dotKiller = v.DotFrom != null && byActor.ContainsKey(v.DotFrom.Actor) ? v.DotFrom : v;
            // Everyone but the victim gets the hit message; the victim gets the Health and Energy
            // update below.
            foreach (Player m in Members(v.Room)) if (m != v) Send(m, 74, h, dotKiller.Actor, DeliveryMethod.ReliableOrdered, 0);
            Hashtable hpv = new Hashtable();
            hpv[(byte)100] = Math.Max(v.Health, 0);
            hpv[(byte)99] = v.Energy;
            Send(v, 85, hpv, v.Actor, DeliveryMethod.ReliableOrdered, 0);
            Log("dot actor " + v.Actor + " type " + v.DotType + " dmg " + dps + " hp " + v.Health);
            if (v.Health <= 0)
            {
                v.DotUntil = 0;
                Kill(dotKiller, v, v.DotWeapon, 0);
            }
        }
    }

    /// <summary>
    /// Reserve ammo: the weapon's reserve plus a share of it (beyond the clip) by the player's ammo ability.
    /// </summary>
    static int MaxReserve(WeaponDef w, Player p)
    {
        // Example: reserve Net[3] 90, clip Net[0] 30 and ammo ability 20 give 90 + 60*20/100 =
        // 102. A null player gets no bonus.
        int ability = p == null ? 0 : AbilityAmmo[p.Abil[7]];
        return w.Net[3] + (w.Net[3] - w.Net[0]) * ability / 100;
    }

    /// <summary>
    /// Reads the flat "abil" object (ability key to level, 0..5) from the player's saved state file.
    /// </summary>
    void ReadAbilities(Player p)
    {
        // The reset keeps levels from a previous load when the file is missing or unreadable.
        for (int i = 0; i < p.Abil.Length; i++) p.Abil[i] = 0;
        try
        {
            string path = Path.Combine(playerStateDir, p.UserId.ToString(CultureInfo.InvariantCulture) + ".json");
            // An empty state directory turns loading off.
            if (playerStateDir == "" || !File.Exists(path)) return;
            string j = File.ReadAllText(path);
            int at = j.IndexOf("\"abil\"", StringComparison.Ordinal);
            if (at < 0) return;
            // Only the text between the first brace after "abil" and the next closing brace is
            // read, so the object must be flat.
            int open = j.IndexOf('{', at);
            int close = j.IndexOf('}', open);
            foreach (string pair in j.Substring(open + 1, close - open - 1).Split(','))
            {
                string[] kv = pair.Replace("\"", "").Split(':');
                int key;
                int lvl;
                // Key 0 and keys past the array are ignored, and levels are clamped. Example: "3":
                // 7 stores 5.
                if (kv.Length == 2 && int.TryParse(kv[0].Trim(), out key) && int.TryParse(kv[1].Trim(), out lvl)
                    && key > 0 && key < p.Abil.Length) p.Abil[key] = Math.Max(0, Math.Min(5, lvl));
            }
        }
        catch (Exception ex) { Log("abilities read " + p.UserId + ": " + ex.Message); }
    }

    /// <summary>Ids with a live (or permanent) entry in the "enhUntil" map of the player's saved state file.</summary>
    void ReadEnhancers(Player p)
    {
        p.Enh.Clear();
        try
        {
            string path = Path.Combine(playerStateDir, p.UserId.ToString(CultureInfo.InvariantCulture) + ".json");
            if (playerStateDir == "" || !File.Exists(path)) return;
            string j = File.ReadAllText(path);
            int at = j.IndexOf("\"enhUntil\"", StringComparison.Ordinal);
            if (at < 0) return;
            int open = j.IndexOf('{', at);
            int close = j.IndexOf('}', open);
            // Expiry times are compared in Unix seconds.
            long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
            foreach (string pair in j.Substring(open + 1, close - open - 1).Split(','))
            {
                string[] kv = pair.Replace("\"", "").Split(':');
                int key;
                long until;
                // An expiry of 0 means the enhancer never expires. The check happens only when the
                // file is read, so an enhancer that expires later stays active until the next
                // read.
                if (kv.Length == 2 && int.TryParse(kv[0].Trim(), out key) && long.TryParse(kv[1].Trim(), out until)
                    && (until == 0 || until > now)) p.Enh.Add(key);
            }
        }
        catch (Exception ex) { Log("enhancers read " + p.UserId + ": " + ex.Message); }
    }

    /// <summary>The bomber deals a flat 60 to every enemy within 6 units; Energy absorbs first.</summary>
    void Kamikaze(Player bomber)
    {
        Room r = bomber.Room;
        if (r == null) return;
        foreach (Player v in new List<Player>(Members(r)))
        {
            if (v == bomber || !v.Alive) continue;
            if (r.Team && v.Team == bomber.Team) continue;
            // The distance is the full 3D distance.
            if (Dist(bomber, v) > 6f) continue;
            int dmg = 60;
            // Energy absorbs up to 30 of the flat 60.
            int prot = Math.Min(v.Energy, dmg / 2);
            v.Energy -= prot;
            v.Health -= dmg - prot;
            // The bomber is credited the full 60 even when the target had less Health left.
            bomber.Damage += dmg;
            Hashtable h = new Hashtable();
            h[(byte)94] = v.Actor;
            h[(byte)92] = (short)(dmg - prot);
            h[(byte)93] = (short)prot;
            h[(byte)52] = (byte)1;
            foreach (Player m in Members(r)) if (m != v) Send(m, 74, h, bomber.Actor, DeliveryMethod.ReliableOrdered, 0);
            Hashtable hp2 = new Hashtable();
            hp2[(byte)100] = Math.Max(v.Health, 0);
            hp2[(byte)99] = v.Energy;
            Send(v, 85, hp2, v.Actor, DeliveryMethod.ReliableOrdered, 0);
            Log("kamikaze " + bomber.Actor + " -> " + v.Actor + " hp " + v.Health);
            // The kill is reported as weapon type 9 with weapon id 0.
            if (v.Health <= 0) Kill(bomber, v, 9, 0);
        }
    }

    // Reads x/y/z from keys 1-3 of a hashtable.
    static bool ReadVec(object o, out float x, out float y, out float z)
    {
        // The outputs are zeroed first, so a false result leaves 0, 0, 0.
        x = y = z = 0f;
        Hashtable h = o as Hashtable;
        if (h == null) return false;
        object vx = Val(h, 1);
        object vy = Val(h, 2);
        object vz = Val(h, 3);
        if (vx == null || vy == null || vz == null) return false;
        try
        {
            x = Convert.ToSingle(vx);
            y = Convert.ToSingle(vy);
            z = Convert.ToSingle(vz);
            return true;
        }
        catch { return false; }
    }
    void ApplyAbilities(Player p, Hashtable profile)
    {
        // Players with a UserId of 0 or less keep whatever Abil and Enh they already hold.
        if (p.UserId > 0) { ReadAbilities(p); ReadEnhancers(p); }
        // A worn set adds to max health and run speed.
        p.Set = p.UserId > 0 ? WornSet(p) : null;
        int hp = p.Set != null ? p.Set.Hp : 0;
        int speed = p.Set != null ? p.Set.Speed : 0;
        // Example: health ability 20 and a set bonus of 10 give 120*110/100 = 132; enhancer 13
        // raises it to 138.
        p.MaxHealth = (100 + AbilityHealth[p.Abil[2]]) * (100 + hp) / 100;
        if (p.Enh.Contains(13)) p.MaxHealth = p.MaxHealth * 105 / 100;
        profile[(byte)100] = p.MaxHealth;
        // The base speed is 160. Example: speed ability 10 plus a set bonus of 5 gives 160*115/100
        // = 184.
        profile[(byte)95] = 160 * (100 + AbilitySpeed[p.Abil[3]] + speed) / 100;
        // Active enhancers go out under key 108, one empty table per enhancer id.
        Dictionary<byte, Hashtable> eff = new Dictionary<byte, Hashtable>();
        // Ids outside 1..255 are left out because the key is a byte.
        foreach (int e in p.Enh) if (e > 0 && e < 256) eff[(byte)e] = new Hashtable();
        if (eff.Count > 0) profile[(byte)108] = eff;
    }
    static float Dist(Player a, Player b)
    {
        // A full 3D distance, while CheckMove measures only x and z.
        float dx = a.X - b.X, dy = a.Y - b.Y, dz = a.Z - b.Z;
        return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    // --- Movement checks (anticheat) ------------------------------------------
    // Read once from the command line: "enforce" turns enforcement on, anything else only logs.
    bool AcEnforce { get {
        // The argument is read once and cached; without it the mode is "log".
        if (!acRead) { acRead = true; acEnforce = RecoveryBootstrap.Argument("-local-anticheat", "log") == "enforce"; }
        return acEnforce;
    } }

    /// <summary>
    /// A bucket of up to 3 tokens, refilled with one token per Net[6]*AcRateSlack ms; the first
    /// shot finds it full. Example: with 120 ms per token, three rapid shots pass and a fourth
    /// within 120 ms fails.
    /// </summary>
    bool ShotRateOk(Player p, WeaponDef w)
    {
        if (w == null || w.Net == null || w.Net[6] <= 0) return true;
        long now = Now();
        double slack = w.Net[6] * AcRateSlack;
        // The time stamp moves forward even on a refusal, and a refusal spends no token.
        p.AcTok = p.AcTokAt == 0 ? 3.0 : Math.Min(3.0, p.AcTok + (now - p.AcTokAt) / slack);
        p.AcTokAt = now;
        if (p.AcTok >= 1)
        {
            p.AcTok -= 1;
            return true;
        }
        Violation(p, "rate", w.SName + " shot interval " + w.Net[6] + " ms");
        return false;
    }

    // Per-slot token bucket for slow weapons: shots arriving well ahead of the weapon's interval deal no damage.
    bool SlowRateOk(Player p, WeaponDef w, int slot)
    {
        // Only weapons with an interval of at least SlowMs and valid slots 0..6 are limited. Each
        // slot keeps its own bucket of up to 4 tokens.
        if (w == null || w.Net == null || w.Net[6] < SlowMs || slot < 0 || slot >= 7) return true;
        long now = Now();
        double slack = w.Net[6] * SlowSlack;
        double tok = p.SlowAt[slot] == 0 ? 4.0 : Math.Min(4.0, p.SlowTok[slot] + (now - p.SlowAt[slot]) / slack);
        // The first shot on a slot reports -1 ms.
        long dt = p.SlowAt[slot] == 0 ? -1 : now - p.SlowAt[slot];
        p.SlowAt[slot] = now;
        if (tok >= 1)
        {
            p.SlowTok[slot] = tok - 1;
            return true;
        }
        // A refused shot keeps its partial token, so the next shot resumes the refill from there.
        p.SlowTok[slot] = tok;
        p.SlowDrops++;
        // At most one log line per Intermission per player.
        if (now - p.SlowLogAt > Intermission)
        {
            p.SlowLogAt = now;
            Log("rate drop " + p.Name + " (" + p.UserId + ") " + w.SName + ": shot " + dt + " ms after the last, interval "
                + w.Net[6] + " ms - no damage (drops " + p.SlowDrops + ")");
        }
        // The log line is throttled, but every refusal is still reported to Violation.
        Violation(p, "rate-drop", w.SName + " shot " + dt + " ms after the last (interval " + w.Net[6] + " ms), no damage");
        return false;
    }

    bool RangeOk(Player shooter, Player v, WeaponDef w)
    {
        // Only type 1 weapons with a positive reach Net[4] are limited, to reach*AcRangeMul +
        // AcRangeAdd.
        if (w.Net == null || w.Net[4] <= 0 || w.Type != 1) return true;
        float d = Dist(shooter, v);
        float max = w.Net[4] * AcRangeMul + AcRangeAdd;
        if (d <= max) return true;
        Violation(shooter, "range", w.SName + " hit at " + d.ToString("0", CultureInfo.InvariantCulture) + " (reach " + w.Net[4] + ")");
        return false;
    }

    /// <summary>
    /// The new x and z are compared with the stored position, so this must run before p.X and p.Z
    /// are overwritten.
    /// </summary>
    void CheckMove(Player p, float nx, float nz)
    {
        long now = Now();
        // Dead players, the spawn-protection window, the first sample and gaps over 3 s all
        // restart the measured span without any check.
        if (!p.Alive || now - p.SpawnedAt < SpawnProtection || p.AcMoveAt == 0 || now - p.AcMoveAt > 3000)
        {
            // fresh span: spawns and long gaps restart the measurement
            p.AcMoveAt = now;
            p.AcDist = 0;
            p.AcTime = 0;
            return;
        }
        long dt = now - p.AcMoveAt;
        p.AcMoveAt = now;
        float dx = nx - p.X, dz = nz - p.Z;
        float d = (float)Math.Sqrt(dx * dx + dz * dz);
        // A single step longer than AcTeleport in under a second is reported at once.
        if (d > AcTeleport && dt < 1000) Violation(p, "teleport", d.ToString("0", CultureInfo.InvariantCulture) + " units in " + dt + " ms");
        p.AcDist += d;
        p.AcTime += dt;
        // The average speed is judged once the span reaches SpawnProtection ms, and then the span
        // restarts. Example: 60 units in 2000 ms is 30 units/s.
        if (p.AcTime >= SpawnProtection)
        {
            float avg = p.AcDist / (p.AcTime / 1000f);
            if (avg > AcMaxSpeed) Violation(p, "speed", avg.ToString("0.0", CultureInfo.InvariantCulture) + " units/s over " + p.AcTime + " ms");
            p.AcDist = 0;
            p.AcTime = 0;
        }
    }
}
