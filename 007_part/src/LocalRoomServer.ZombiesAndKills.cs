/*
 * Handles combat outcomes and side traffic for rooms. This covers damage rolls, fall damage,
 * anti-cheat reports, the zombie round state machine, kills with their rewards and streak notices,
 * and progress notices from the web API. Kill and Infect update both players' counters, pay
 * rewards and end with BroadcastScore. TickZombie moves a room's ZPhase between waiting (0 or 2),
 * countdown (3) and infection (4). HandleProgressAnswer only queues parsed entries into the locked
 * progressEvents list, and DrainProgressEvents later empties it into chat lines, level feeds and
 * achievement events. Outgoing events go through Send, SendMany or SendRaw, which wrap the payload
 * in an envelope keyed 244, 245 and 777 before serializing it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using UnityEngine;

// Room server logic: anti-cheat reports, damage, zombie rounds, kills and
// rewards, progress notices and the event wire helpers.
public partial class LocalRoomServer : MonoBehaviour, INetEventListener {

    /// <summary>
    /// Counts every call per kind in AcCount, including calls whose report is suppressed, so each
    /// report carries the running total. Players with UserId 0 or below and bots are never counted.
    /// A kind with no AcSent entry reads as 0 there. The JSON is built by hand, and backslashes
    /// become slashes and double quotes become apostrophes in detail and room name so those values
    /// cannot end the string early. The POST runs on the thread pool, and any failure is swallowed.
    /// </summary>
    void Violation(Player p, string kind, string detail) {
        if (p.UserId <= 0 || IsBot(p.UserId)) return;
        int n; p.AcCount.TryGetValue(kind, out n); p.AcCount[kind] = ++n;
        long now = Now();
        long last; p.AcSent.TryGetValue(kind, out last);
        if (now - last < 60000) return; // report each kind at most once a minute
        p.AcSent[kind] = now;
        Room room = p.Room;
        string body = "{\"user\":" + p.UserId + ",\"kind\":\"" + kind + "\",\"count\":" + n
            + ",\"detail\":\"" + detail.Replace("\\", "/").Replace("\"", "'")
            + "\",\"room\":\"" + (room != null ? room.Name.Replace("\\", "/").Replace("\"", "'") : "")
            + "\",\"map\":\"" + (room != null ? room.Map : "")
            + "\",\"enforce\":" + (AcEnforce ? "true" : "false") + "}";
        Debug.LogWarning("[anticheat] " + body);
        string url = apiBase + "/local/anticheat";
        ThreadPool.QueueUserWorkItem(delegate { try { WebPost(url, body); } catch { } });
    }

    /// <summary>
    /// Rolls damage from three distance bands: under 15 uses Bands[0..1], under 40 uses
    /// Bands[2..3], and anything farther uses Bands[4..5]. Each end is raised by shooter Abil[8]
    /// and Abil[9]. The fallback is used when the weapon or its bands are missing or the type does
    /// not match. Example: dist 20 with bands 10 and 14 and no bonus gives 10 + Next(5), so 10 to
    /// 14. If hi is below lo, Next(1) returns 0, the result is lo, and it is never under 1.
    /// </summary>
    int DamageAt(WeaponDef w, int fallback, byte type, float dist, Player shooter) {
        if (w == null || w.Bands == null || w.Type != type) return fallback;
        int band = dist < 15 ? 0 : (dist < 40 ? 1 : 2);
        int lo = w.Bands[band * 2] + shooter.Abil[8];
        int hi = w.Bands[band * 2 + 1] + shooter.Abil[9];
        return Math.Max(1, lo + rng.Next(Math.Max(1, hi - lo + 1)));
    }

    // Falls above 23.5 units cost 6 HP per unit; heights above 500 are ignored.
    void FallDamage(Player p, float height) {
        Room room = p.Room;
        if (room == null || room.Paused || !p.Alive) return;
        if (height <= 23.5f || height > 500f) return;
        int dmg = (int)Math.Round((height - 23.5f) * 6f);
        // Enhancement 3 halves with integer division: a height of 30 gives (30 - 23.5) * 6 = 39,
        // which becomes 19.
        if (p.Enh.Contains(3)) dmg /= 2;
        // A drop just over the threshold can round to 1 and halve to 0, which returns without any
        // message.
        if (!(dmg > 0)) return;
        p.Health -= dmg;
        Hashtable h = new Hashtable();
        // Health goes out clamped to 0 even though the stored value can be negative.
        h[(byte)100] = Math.Max(p.Health, 0);
        h[(byte)99] = p.Energy;
        Send(p, 85, h, p.Actor, DeliveryMethod.ReliableOrdered, 0);
        Log("fall actor " + p.Actor + " height " + height + " dmg " + dmg + " hp " + p.Health);
        // Passing the player as its own killer takes Kill's suicide path.
        if (p.Health <= 0) Kill(p, p, 0, 0);
    }

    // Ready players needed to start an epidemic round: 3 by default,
    // -local-zm-min overrides it within 2..16.
    int ZombieMinPlayers {
        get {
            // A zmMin below 0 means the argument has not been read yet, so it is parsed once and
            // cached. Example: 1 becomes 2, 20 becomes 16, and a non-number gives 3.
            if (zmMin < 0) {
                int v;
                zmMin = int.TryParse(RecoveryBootstrap.Argument("-local-zm-min", "3"), out v)
                    ? Math.Max(2, Math.Min(16, v)) : 3;
            }
            return zmMin;
        }
    }

    /// <summary>
    /// The class is capped at 2 for the table lookup, and Abil[13] indexes the extra hit points
    /// added on top.
    /// </summary>
    int ZombieHealth(Player p) { return ZombieHp[Math.Min(2, (int)p.ZClass)] + AbilityZombieHp[p.Abil[13]]; }

    int AliveSide(Room r, bool zombies) {
        int n = 0;
        // Sides are told apart by the Zombie flag, not by Team.
        foreach (Player m in Members(r)) if (m.Alive && m.Zombie == zombies) n++;
        return n;
    }

    void SendZPhase(Room r, byte phase) {
        // The countdown phase holds for twenty seconds before the pick.
        r.ZPhase = phase;
        // TickZombie compares now against ZPhaseAt, and only phase 3 puts it in the future.
        r.ZPhaseAt = Now() + (phase == 3 ? 20000L : 0L);
        Hashtable h = new Hashtable();
        h[(byte)51] = phase;
        foreach (Player m in Members(r)) Send(m, 73, h, m.Actor, DeliveryMethod.ReliableOrdered, 0);
        Log("zombie phase " + phase + " in " + r.Name);
    }

    // A null infector marks an initial pick.
    void ZombieUpdate(Room r, Player p, Player infector) {
        Hashtable h = new Hashtable();
        // Every member gets this with p as sender, and key 97 is left out for an initial pick.
        h[(byte)239] = p.Team;
        h[(byte)100] = p.Health;
        h[(byte)99] = p.Energy;
        h[(byte)ExpRevenge] = p.ZClass;
        if (infector != null) h[(byte)97] = infector.Actor;
        foreach (Player m in Members(r)) Send(m, 73, h, p.Actor, DeliveryMethod.ReliableOrdered, 0);
    }

    void MakeZombie(Player p, byte cls, Player infector) {
        Room r = p.Room;
        // Team, health, energy, damage over time and streak are all set before ZombieUpdate, so
        // the broadcast already carries the new values.
        p.Zombie = true;
        p.ZClass = cls;
        p.Team = 1;
        p.Health = ZombieHealth(p);
        p.Energy = 0;
        p.DotUntil = 0;
        p.Streak = 0;
        ZombieUpdate(r, p, infector);
        Log("zombie actor " + p.Actor + " class " + cls
            + (infector != null ? " infected by " + infector.Actor : " (boss)") + " room " + r.Name);
    }

    // Melee infection.
    void Infect(Player v, Player z) {
        Room r = v.Room;
        // The zombie is credited as for a kill, but the victim is never killed. The victim stays
        // alive as a class 0 zombie, and the reward matches the base kill pay of 15 and 6.
        z.Kills++; z.Points++; z.DKills++;
        v.Deaths++; v.DDeaths++;
        v.HitBy.Clear(); // the infection covers every earlier attacker
        z.DZmInfects++;
        Reward(z, 15, 6);
        MakeZombie(v, 0, z);
        BroadcastScore(r);
        if (AliveSide(r, false) == 0) r.ZWinner = 1; // zombies take the round
    }

    void TickZombie(Room r) {
        if (!r.Zm || r.Paused) return;
        long now = Now();
        int ready = 0;
        // Ready members are counted every tick, and both the waiting phases and the countdown
        // check this count against ZombieMinPlayers.
        foreach (Player m in Members(r)) if (m.Ready) ready++;

        // Phase 2 is only sent when not already set, so a room short of players does not get the
        // notice on every tick.
        if (r.ZPhase == 0 || r.ZPhase == 2) {
            r.Start = now;
            if (ready >= ZombieMinPlayers) {
                SendZPhase(r, 3);
                // Entering the countdown respawns every dead ready player with ZOut and the zombie
                // flag cleared, so they become candidates for the pick.
                foreach (Player m in Members(r))
                    if (m.Ready && !m.Alive) {
                        m.ZOut = false;
                        m.Zombie = false;
                        SpawnPlayer(m, 2);
                    }
            } else if (r.ZPhase != 2) SendZPhase(r, 2);
        } else if (r.ZPhase == 3) {
            r.Start = now; // Start keeps moving until the pick
            if (ready < ZombieMinPlayers) { SendZPhase(r, 2); return; } // countdown only runs while enough players are ready
            if (now < r.ZPhaseAt) return;
            List<Player> cand = new List<Player>();
            foreach (Player m in Members(r)) if (m.Alive && !m.Zombie) cand.Add(m);
            if (cand.Count < 2) { SendZPhase(r, 2); return; } // never the whole room
            SendZPhase(r, 4);
            // The loop picks one zombie per eight candidates, at least one, and always leaves one
            // human. For example, 9 candidates give 1 pick and 17 give 2.
            int count = Math.Max(1, cand.Count / 8);
            for (int i = 0; i < count && cand.Count > 1; i++) {
                int pick = rng.Next(cand.Count);
                // A configured first zombie is preferred for the first pick.
                if (i == 0 && ZmFirst != null) for (int q = 0; q < cand.Count; q++) if (cand[q].Name == ZmFirst) { pick = q; break; }
                // Initial picks are class 2 with no infector, which ZombieUpdate and the log treat
                // as the initial pick.
                MakeZombie(cand[pick], 2, null);
                cand.RemoveAt(pick);
            }
            BroadcastScore(r);
        } else { // INFECTION
            if (r.ZPhase == 4 && now >= r.NextRegen) {
                // Zombies of class 1 and up regain 2% of their maximum
                // health per second once ZombieRegenDelay has passed
                // since they were last hurt.
                r.NextRegen = now + 1000;
                foreach (Player z in Members(r)) {
                    if (!z.Alive || !z.Zombie || z.ZClass < 1) continue;
                    if (now - z.LastHurtAt < ZombieRegenDelay) continue;
                    int max = ZombieHealth(z);
                    if (z.Health >= max) continue;
                    // Example: a max of 200 gives 4 per tick, while a max of 40 gives 40 / 50 = 0,
                    // which is raised to 1.
                    z.Health = Math.Min(max, z.Health + Math.Max(1, max / 50));
                    Hashtable h = new Hashtable();
                    h[(byte)100] = z.Health;
                    h[(byte)99] = z.Energy;
                    Send(z, 85, h, z.Actor, DeliveryMethod.ReliableOrdered, 0);
                }
            }
            // ZWinner is set once per round. No living humans is checked first, before no living
            // zombies.
            if (r.ZPhase == 4 && r.ZWinner == 0) {
                int humans = AliveSide(r, false), zombies = AliveSide(r, true);
                if (humans == 0) r.ZWinner = 1; // zombies take the round
                else if (zombies == 0) r.ZWinner = 2; // humans win
            }
        }
    }

    void Kill(Player killer, Player victim, byte weaponType, int killerWeapon) {
        Room r = victim.Room;
        // In a zombie room the victim is marked ZOut.
        if (r != null && r.Zm) victim.ZOut = true;
        // Suicide is detected by reference, so FallDamage passing the same player twice counts as
        // one.
        bool suicide = (object)killer == (object)victim;
        victim.Alive = false;
        victim.Health = 0;
        victim.Deaths++;
        victim.DDeaths++;
        victim.Streak = 0;
        // The hit list is copied before clearing so assists can still be paid below.
        Dictionary<int, long> assistants = new Dictionary<int, long>(victim.HitBy);
        victim.HitBy.Clear();

        Hashtable h = new Hashtable();
        h[(byte)94] = victim.Actor;
        h[(byte)91] = weaponType;
        Hashtable pos = new Hashtable();
        pos[(byte)1] = victim.X;
        pos[(byte)2] = victim.Y;
        pos[(byte)3] = victim.Z;
        h[(byte)56] = pos;
        h[(byte)57] = victim.Yaw;
        // Zone, killer health and killer energy are zeroed for a suicide. The victim's LastZone is
        // read here and reset only at the end.
        h[(byte)68] = (byte)(suicide ? 0 : victim.LastZone);
        h[(byte)92] = suicide ? 0 : Math.Max(0, killer.Health);
        h[(byte)93] = suicide ? 0 : Math.Max(0, killer.Energy);
        if (!suicide) {
            killer.Kills++;
            killer.Points++;
            killer.DKills++;
            killer.Streak++;
            if (killer.Streak > killer.DStreakBest) killer.DStreakBest = killer.Streak;
            if (killer.Streak == 4) killer.RStreak4++;
            if (killer.Streak == 5) killer.RStreak5++;
            if (Dist(killer, victim) < 5f) killer.RClose++;
            string wc = ClassOf(weaponType);
            if (wc != "") {
                int wn; killer.RClassKills.TryGetValue(wc, out wn);
                killer.RClassKills[wc] = wn + 1;
                if (victim.LastZone == EnhPoison) {
                    killer.RClassHeads.TryGetValue(wc, out wn);
                    killer.RClassHeads[wc] = wn + 1;
                }
            }
            if (victim.LastZone == EnhPoison) killer.RHeads++;
            foreach (KeyValuePair<int, long> a in assistants) {
                // An assist is paid only to another player whose recorded hit time is within
                // Intermission of now and who is still found in this room. The killer's own entry
                // is skipped.
                if ((a.Key == killer.Actor) || (Now() - a.Value) > Intermission) continue;
                Player asst;
                if (!byActor.TryGetValue(a.Key, out asst) || !ReferenceEquals(asst.Room, r)) continue;
                asst.RAssists++;
                Reward(asst, asst.Enh.Contains(152) ? 10 : 5, 1);
            }
            // Base pay is 15 money and 6 experience. A zombie victim in a zombie room adds 15 and
            // 4, and a LastZone of EnhPoison adds 5 and 1.
            int killMon = 15, killExp = 6;
            if (r != null && r.Zm && victim.Zombie) { killMon += 15; killExp += 4; }
            // Zombie kill statistics for human killers.
            if (r != null && r.Zm && victim.Zombie && !killer.Zombie) {
                killer.DZmKills++;
                if (victim.LastZone == EnhPoison) killer.DZmHeads++;
                if (victim.ZClass == 2) killer.DZmCarriers++;
            }
            // Headshot bonus.
            if (victim.LastZone == EnhPoison) {
                killer.DHeads++;
                killMon += 5; killExp++;
            }
            ReadWeek();
            // The weapon of the week pays 25 % more.
            if (killerWeapon > 0 && killerWeapon == weekWeapon) killMon = killMon * 5 / 4;
            // Enhancement 156: +5 for a kill on a member of another clan.
            if (killer.Enh.Contains(156) && victim.Clan > 0 && victim.Clan != killer.Clan)
                killMon += 5;
            // Enhancement 213: +5 % for a headshot in mode 2.
            if (killer.Enh.Contains(213) && r.Mode == 2 && victim.LastZone == EnhPoison)
                killMon = killMon * 105 / 100;
            // The multipliers apply in order with integer math. Example: 35 with the weekly weapon
            // gives 35 * 5 / 4 = 43, then enhancement 213 gives 43 * 105 / 100 = 45.
            Reward(killer, killMon, killExp);
            if (killer.UserId > 0 && victim.UserId > 0) {
                // Pairs are recorded only when both user ids are positive.
                killer.DKilledUids.Add(victim.UserId);
                victim.DKilledBy.Add(killer.UserId);
            }
            // Per-weapon kill counters.
            if (killerWeapon > 0) {
                // Slot 0 counts every kill with the weapon, slot 3 kills with LastZone EnhPoison,
                // and slot 4 kills with LastZone MoneySurvive.
                int[] wd = killer.W(killerWeapon);
                wd[0]++;
                if (victim.LastZone == EnhPoison) wd[3]++;
                else if (victim.LastZone == MoneySurvive) wd[4]++;
            }

            Hashtable vel = new Hashtable();
            // This is an unnormalized horizontal direction from killer to victim with a fixed
            // small vertical part.
            vel[(byte)1] = victim.X - killer.X;
            vel[(byte)2] = 0.3f;
            vel[(byte)3] = victim.Z - killer.Z;
            h[(byte)54] = vel;

            // Revenge: the victim had killed this killer four or more times;
            // domination: the killer's fourth kill on this victim. The
            // victim's count on the killer is reset either way.
            int killedBy;
            // Example: with three earlier kills on this victim the count becomes 4 and domination
            // fires. If the victim holds 4 or more on the killer, revenge takes precedence
            // instead. Domination fires only on the exact fourth kill.
            killer.KillsOn.TryGetValue(victim.Actor, out killedBy);
            killedBy++;
            killer.KillsOn[victim.Actor] = killedBy;
            int revenge;
            victim.KillsOn.TryGetValue(killer.Actor, out revenge);
            if (revenge >= 4) {
                h[(byte)EnhElectro] = (byte)36; // revenge
                Reward(killer, ExpRevenge, 2);
                BattleFeed(r, 3, killer.UserId, victim.UserId);
            } else if (killedBy == 4) {
                h[(byte)EnhElectro] = (byte)35; // domination
                killer.DDoms++;
                BattleFeed(r, 2, killer.UserId, victim.UserId);
            }
            victim.KillsOn[killer.Actor] = 0;
        } else {
            // A suicide costs one point, never going below zero, and pays nothing.
            victim.Points = Math.Max(0, victim.Points - 1);
        }
        // LastZone is reset after the message and counters have used it, so it cannot carry into
        // the next death.
        victim.LastZone = 0;
        // Every member gets the kill event with the killer as sender before Kamikaze and BotKilled
        // run.
        foreach (Player p in Members(r)) Send(p, 95, h, killer.Actor, DeliveryMethod.ReliableOrdered, 0);
        if (victim.Enh.Contains(1)) Kamikaze(victim);
        Log("kill " + killer.Actor + " -> " + victim.Actor + " room " + r.Name
            + (suicide ? " (suicide)" : "")
            + (!suicide && IsBot(killer.UserId) && !IsBot(victim.UserId) && victim.UserId > 0
                ? " [botkill] dist " + Dist(killer, victim).ToString("0", CultureInfo.InvariantCulture)
                    + " botlvl " + LevelOf(killer.UserId) + " lvl " + Math.Max(1, victim.KnownLevel)
                    + " lived " + (Now() - victim.SpawnedAt) / 1000
                : ""));
        BotKilled(victim, killer);
        BroadcastScore(r);
    }

    void BattleFeed(Room r, int type, int a, int b) {
        // Types 1/2/3: {A} leveled up / dominated {B} / took revenge on {B}.
        if (r == null) return;
        Hashtable h = new Hashtable();
        // Keys here are plain ints, not bytes. Send receives actor -1, and code 156 is one of the
        // codes that then get 0 under key 777.
        h[1] = type;
        h[2] = a;
        h[3] = b;
        foreach (Player m in Members(r)) Send(m, 156, h, -1, DeliveryMethod.ReliableOrdered, 0);
    }

    /// <summary>
    /// Parses a web API reply by plain string searches and only queues string arrays tagged level,
    /// msg, all or ach. Any exception, such as a done array with no closing bracket, is logged and
    /// drops the rest of the reply, while entries already queued stay.
    /// </summary>
    void HandleProgressAnswer(int userId, string body) {
        try {
            int lvl = 0;
            int li = body.IndexOf("\"level\":", StringComparison.Ordinal);
            if (li >= 0) {
                // 8 is the length of the level key with its colon, so lp points at the first
                // digit. With no digits the empty substring fails to parse and lvl stays 0.
                int lp = li + 8, lendd = lp;
                while (lendd < body.Length && char.IsDigit(body[lendd])) lendd++;
                int.TryParse(body.Substring(lp, lendd - lp), out lvl);
            }
            lock (progressEvents) progressEvents.Add(new string[] { "level", userId.ToString(CultureInfo.InvariantCulture), lvl.ToString(CultureInfo.InvariantCulture) });

            // Personal notices, drained by the main thread.
            int qp = body.IndexOf("\"qmsg\":[", StringComparison.Ordinal);
            if (qp >= 0) {
                int qe = body.IndexOf(']', qp);
                // The offset 8 skips the key and its opening bracket. Inner text longer than 2
                // characters has its outer quotes cut and is split on quote-comma-quote, so
                // ["a","b"] yields a and b.
                string qq = qe > qp ? body.Substring(qp + 8, qe - qp - 8).Trim() : "";
                if (qq.Length > 2) {
                    string[] qm = qq.Substring(1, qq.Length - 2).Split(new string[] { "\",\"" }, StringSplitOptions.RemoveEmptyEntries);
                    for (int q = 0; q < qm.Length; q++)
                        lock (progressEvents) progressEvents.Add(new string[] { "msg", userId.ToString(CultureInfo.InvariantCulture), qm[q] });
                }
            }
            // Broadcasts to everyone in a room.
            int bp = body.IndexOf("\"bmsg\":[", StringComparison.Ordinal);
            if (bp >= 0) {
                int be = body.IndexOf(']', bp);
                string bq = be > bp ? body.Substring(bp + 8, be - bp - 8).Trim() : "";
                if (bq.Length > 2) {
                    string[] bm = bq.Substring(1, bq.Length - 2).Split(new string[] { "\",\"" }, StringSplitOptions.RemoveEmptyEntries);
                    for (int q = 0; q < bm.Length; q++)
                        lock (progressEvents) progressEvents.Add(new string[] { "all", "0", bm[q] });
                }
            }

            // achievements ({"i":..,"v":..,"r":..} per entry)
            int dp = body.IndexOf("\"done\":[", StringComparison.Ordinal);
            if (dp < 0) return;
            int de = body.IndexOf(']', dp);
            // Splitting on closing braces gives one piece per entry, and pieces whose i field
            // comes back empty are skipped.
            string[] items = body.Substring(dp + 8, de - dp - 8).Split('}');
            for (int k = 0; k < items.Length; k++) {
                string it = items[k];
                string code = JsonField(it, "i"), val = JsonField(it, "v"), rew = JsonField(it, "r");
                if (code == "") continue;
                lock (progressEvents) progressEvents.Add(new string[] { "ach", userId.ToString(CultureInfo.InvariantCulture), code, val, rew });
            }
        } catch (Exception e) {
            Debug.LogWarning("[LocalRoomServer] progress answer: " + e.Message);
        }
    }

    void DrainProgressEvents() {
        List<string[]> q;
        // The queue is copied and cleared under the lock and handled outside it, so adding entries
        // is not held up by the sends.
        lock (progressEvents) {
            if (progressEvents.Count == 0) return;
            q = new List<string[]>(progressEvents);
            progressEvents.Clear();
        }
        foreach (string[] e in q) {
            if (e[0] == "all") {
                string from, text;
                // A label before a bar names the sender; otherwise the fixed fallback label is
                // used. Broadcasts reach every player in any room, not just one room.
                SplitLabel(e[2], "Город", out from, out text);
                foreach (Player pl in byActor.Values)
                    if (pl.InRoom && pl.Peer != null) SystemChat(pl, from, text); // system message
                Log("broadcast: " + e[2]);
            } else {
                int uid = int.Parse(e[1], CultureInfo.InvariantCulture);
                Player tgt = null;
                // The first player found with that user id who is in a room is the target.
                foreach (Player pl in byActor.Values) if (pl.UserId == uid && pl.InRoom) { tgt = pl; break; }
                if (tgt == null) continue; // only players in a room receive it
                if (e[0] == "level") {
                    int lvl = int.Parse(e[2], CultureInfo.InvariantCulture);
                    // A level-up feed goes out only when a level was already known and the new one
                    // is higher. The first answer just records the level, and 0 never overwrites
                    // it.
                    if (tgt.KnownLevel > 0 && lvl > tgt.KnownLevel) {
                        BattleFeed(tgt.Room, 1, uid, lvl);
                        Log("level up " + uid + " -> " + lvl);
                    }
                    if (lvl > 0) tgt.KnownLevel = lvl;
                } else if (e[0] == "msg") {
                    string from, text;
                    SplitLabel(e[2], "Задания", out from, out text);
                    SystemChat(tgt, from, text);
                    Log("note " + uid + ": " + e[2]);
                } else {
                    // Any other tag is an achievement. Key 0 holds the code as a long, 1 the
                    // value, 3 the reward and 4 the user id, while 2 stays 0. A non-numeric value
                    // or reward becomes 0 through ToInt.
                    Hashtable h = new Hashtable();
                    h[0] = long.Parse(e[2], CultureInfo.InvariantCulture);
                    h[1] = ToInt(e[3]);
                    h[2] = 0;
                    h[3] = ToInt(e[4]);
                    h[4] = uid;
                    foreach (Player m in Members(tgt.Room)) Send(m, 76, h, tgt.Actor, DeliveryMethod.ReliableOrdered, 0);
                    Log("achievement " + uid + " " + e[2]);
                }
            }
        }
    }

    /// <summary>
    /// Returns 0 for null or non-numeric text.
    /// </summary>
    static int ToInt(string s) { int v; return int.TryParse(s, out v) ? v : 0; }

    static void SplitLabel(string line, string fallback, out string from, out string text) {
        int bar = line.IndexOf('|');
        // The bar must sit at index 1 to 20, so "Ops|hi" gives from Ops and text hi. A leading
        // bar, or one past index 20, keeps the whole line with the fallback label.
        if (bar > 0 && bar <= 20) { from = line.Substring(0, bar); text = line.Substring(bar + 1); }
        else { from = fallback; text = line; }
    }

    void BroadcastScore(Room r) {
        // Same table to every member; only the round money under 89 differs.
        Hashtable board = ScoreTable(r);
        foreach (Player m in Members(r)) {
            // Clone is shallow, so each member gets its own top-level table for key 89 while
            // nested values are shared.
            Hashtable h = (Hashtable)board.Clone();
            h[(byte)89] = m.RoundMoney;
            Send(m, 90, h, m.Actor, DeliveryMethod.ReliableOrdered, 0);
        }
    }

    // Echoes an event back to its own sender on channel 1.
    void MeleeEcho(Player p, int code, Hashtable data) {
        if (p.Peer == null || !p.InRoom) return;
        Send(p, code, data, p.Actor, DeliveryMethod.ReliableOrdered, 1);
    }

    // ---- wire helpers ----

    void Send(Player p, int code, Hashtable data, int actor, DeliveryMethod options, byte channel) {
        // A player in a room but not ready only receives the codes listed here, and all others are
        // dropped before serializing.
        if (p.InRoom && !p.Ready && code != 125 && code != 84 && code != 555
            && code != 82 && code != 83 && code != 86 && code != 96 && code != 70) return; // pregame lockdown
        Hashtable env = new Hashtable();
        env[244] = code;
        env[245] = data;
        if (actor >= 0) env[777] = actor;
        else if (code == 89 || code == 88 || code == 94 || code == 70 || code == 156) env[777] = 0;
        if (log != null && code != 99 && code != 555 && code != 97 && code != 74
            && code != 85) {
            Log("-> actor " + p.Actor + " code " + code + (actor >= 0 ? " from " + actor : ""));
        }
        SendRaw(p, env, options, channel);
    }

    // One serialize for the whole fan-out recipient list, so N recipients
    // cost one encode instead of N identical ones.
    void SendMany(IEnumerable<Player> to, Player except, int code, Hashtable data, int actor, DeliveryMethod options, byte channel) {
        Hashtable env = new Hashtable();
        env[244] = code;
        env[245] = data;
        if (actor >= 0) env[777] = actor;
        byte[] bytes = null;
        foreach (Player p in to) {
            // Encoding waits for the first eligible recipient, so an all-skipped list serializes
            // nothing. Unlike Send there is no code allowlist, so every unready in-room peer is
            // skipped, and key 777 is never filled for a negative actor.
            if (p == except || (p.InRoom && !p.Ready)) continue; // loading/pre-start peers miss the publish
            if (bytes == null) {
                MemoryStream ms = new MemoryStream();
                Protocol.Serialize(ms, env, true);
                bytes = ms.ToArray();
            }
            if (p.Peer == null) continue;
            p.Peer.Send(bytes, channel, options);
        }
    }

    void SendRaw(Player p, Hashtable env, DeliveryMethod options, byte channel) {
        MemoryStream ms = new MemoryStream();
        Protocol.Serialize(ms, env, true);
        if (p.Peer == null) return; // peer already detached
        p.Peer.Send(ms.ToArray(), channel, options);
    }

    /// <summary>
    /// Hashtable keys compare by boxed type, so (byte)5 and 5 are different keys. This scans and
    /// compares numerically instead. String keys are skipped and keys that fail conversion are
    /// ignored. The first match is returned, or null for a null table or no match.
    /// </summary>
    static object Val(Hashtable h, int key) {
        if (h == null) return null;
        foreach (DictionaryEntry e in h) {
            if (e.Key is string) continue;
            try { if (Convert.ToInt32(e.Key) == key) return e.Value; } catch { }
        }
        return null;
    }

    static short ToShort(object o, short fallback) {
        if (o == null) return fallback;
        // Out-of-range values such as 40000 make Convert throw, and the fallback is returned.
        try { return Convert.ToInt16(o); } catch { return fallback; }
    }

    /// <summary>
    /// Builds a one-line debug dump with each key and value tagged by runtime type. Nested tables
    /// show only their count, and arrays show their type and length.
    /// </summary>
    static string Describe(Hashtable h) {
        if (h == null) return "null";
        System.Text.StringBuilder sb = new System.Text.StringBuilder("{");
        foreach (DictionaryEntry kv in h) {
            sb.Append(kv.Key).Append('(').Append(kv.Key.GetType().Name).Append(")=");
            object v = kv.Value;
            if (v is Hashtable) sb.Append("{").Append(((Hashtable)v).Count).Append("}");
            else if (v is Array) sb.Append(v.GetType().Name).Append("[").Append(((Array)v).Length).Append("]");
            else sb.Append(v).Append('(').Append(v == null ? "null" : v.GetType().Name).Append(')');
            sb.Append(' ');
        }
        return sb.Append('}').ToString();
    }

    // Positions (x, y, z, team) of the room's living members for the
    // geometry checks.
    void GeoCtx(Room r) {
        // geoNear is reused and handed to Geo.Near on every call, so it holds the last room passed
        // in, and a null room leaves it empty. Each living member adds four values, with team 0
        // when the room's Team flag is off and negative teams clamped to 0.
        geoNear.Clear();
        Geo.Near = geoNear;
        if (r == null) return;
        foreach (Player pl in Members(r))
            if (pl.Alive) { geoNear.Add(pl.X); geoNear.Add(pl.Y); geoNear.Add(pl.Z); geoNear.Add(r.Team ? Math.Max(0, (int)pl.Team) : 0); }
    }
}
