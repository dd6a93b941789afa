/*
 * Runs the server-side bots. It decides how many bots each room should hold, creates and removes
 * them, drives their per-tick thinking, reacts to their hurts, knocks and deaths, and picks their
 * weapons. TickBots is the entry point: it calls TickPopulation, which every 1.5 s compares
 * BotTarget with BotsIn for each room and either calls AddBot or marks the oldest bot Leaving. The
 * actual RemoveBot happens later in TickBots, once LeaveAt has passed. Bots are ordinary Player
 * objects in byActor whose requests go through Handle, with a Brain per actor in brains; per-room
 * counters in botStats are filled via St and written out and reset by BotReport.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

public partial class LocalRoomServer
{
    #region Боты: витрина, население, вход и выход

    /// <summary>
    /// Chooses the public rooms that bots fill even with no humans present. Rooms are ordered with
    /// the featured map first, then by ShowcaseMapOrder, then the rest unless their map is off and
    /// nobody is online. From that order at most one room each is taken for Mode 1, Mode 2, zombie
    /// and flag games, until the size cap is reached.
    /// </summary>
    private List<Room> Showcase()
    {
        var list = new List<Room>();
        var got1 = false;
        var got2 = false;
        var gotZm = false;
        var gotFlag = false;
        // The flag-game kind is cp when the argument forces it, or in auto mode on odd local
        // hours; otherwise ctf is preferred.
        var cp = RecoveryBootstrap.Argument("-local-bots-other", "auto") == "cp"
            || (RecoveryBootstrap.Argument("-local-bots-other", "auto") == "auto" && DateTime.Now.Hour % 2 == 1);
        var featured = RecoveryBootstrap.Argument("-local-bots-showcase-map", "");
        var ordered = new List<Room>();
        foreach (var r in rooms)
        {
            if (featured != "" && r.Map == featured) ordered.Add(r);
        }
        if (featured == "" && (mapWeight.Count > 0 || mapFeatured != ""))
        {
            foreach (var map in ShowcaseMapOrder())
            {
                foreach (var r in rooms)
                {
                    if (r.Map == map && !ordered.Contains(r)) ordered.Add(r);
                }
            }
        }
        foreach (var r in rooms) if (!ordered.Contains(r) && (featured != "" || !MapOff(r.Map) || Online(r) != 0)) ordered.Add(r);
        // Set if any eligible room of the preferred flag kind exists. Only then is the flag pick
        // restricted to that kind, so the other kind is still used when the preferred one is
        // absent.
        var levelSpreadAvailable = false;
        foreach (var r in rooms)
        {
            if (r.Permanent && r.Bracket == 3 && r.Password == "" &&
                ((cp ? r.Cp : r.Ctf) && NavOf(r) != null)) levelSpreadAvailable = true;
        }
        foreach (var r in ordered)
        {
            // Only permanent, bracket 3, passwordless rooms with a navmesh qualify; skipped rooms
            // never reach the cap check below.
            if (!r.Permanent || r.Bracket != 3 || r.Password != "" || NavOf(r) == null) continue;
            if (r.Mode == 1 && !got1) { got1 = true; list.Add(r); }
            else if (r.Mode == 2 && !got2) { got2 = true; list.Add(r); }
            else if (r.Zm && !gotZm) { gotZm = true; list.Add(r); }
            else if ((r.Ctf || r.Cp) && !gotFlag && (!levelSpreadAvailable || (cp ? r.Cp : r.Ctf))) { gotFlag = true; list.Add(r); }
            // The off-peak cap drops one room but not below two: botsShowcase 4 gives 3, 2 gives
            // 2, and 1 gives 1. Under overload at most one room is kept.
            var shCeil = DayCurve() < 0.5f
                ? Math.Max(Math.Min(2, botsShowcase), botsShowcase - 1)
                : botsShowcase;
            if (list.Count >= (Overloaded() ? Math.Min(1, botsShowcase) : shCeil)) break;
        }
        return list;
    }

    /// <summary>
    /// Returns an hour-of-day activity factor from DayKnots, interpolated linearly between whole
    /// hours of UTC+3, or 1 when the curve is off. At 14:30 it is the midpoint of DayKnots[14] and
    /// DayKnots[15]; at 23:xx it blends toward DayKnots[0], so DayKnots needs 24 entries.
    /// </summary>
    private float DayCurve()
    {
        if (!botsCurve) return 1f;
        var ist = DateTime.UtcNow.AddHours(3);
        var h = ist.Hour + ist.Minute / 60f;
        var i = (int)h % 24;
        var j = (i + 1) % 24;
        return DayKnots[i] + (DayKnots[j] - DayKnots[i]) * (h - (int)h);
    }

    /// <summary>
    /// Returns how many bots a room should hold. Rooms without a navmesh, with a password or
    /// flagged NoBots get none. Rooms with humans are filled toward roomSize, empty showcase rooms
    /// get a small day-scaled crowd, and other empty rooms get none.
    /// </summary>
    private int BotTarget(Room r, List<Room> showcase)
    {
        if (!botsEnabled || NavOf(r) == null || r.Password != "" || r.NoBots) return 0;
        var humans = Humans(r);
        // One seat is kept free. It is computed before qaHumans is added, so the extra count
        // lowers the bot target but not the cap.
        var free = Math.Max(0, r.MaxUsers - humans - 1);
        if (humans > 0) humans += qaHumans;
        var roomSize = botsRoomSize > 0 ? botsRoomSize : r.Zm ? ExpRevenge : r.Mode == 1 ? 8 : ExpRevenge;
        // A slow sine per room, offset by name length so rooms drift apart, with a period of about
        // 57 minutes and a range of -1..1.
        var wave = (float)Math.Sin((Now() / 60000.0 + r.Name.Length * 7) / 9.0);
        if (humans > 0)
        {
            // Example: roomSize 8, 3 humans and wave 0.6 give 8-3+round(1.2)=6, then capped by
            // free seats. A lone human gets at least 2 bots if seats allow.
            var floor = humans == 1 ? 2 : 0;
            return Math.Min(free, Math.Max(floor, roomSize - humans + (int)Math.Round(wave * 2)));
        }
        if (showcase.Contains(r))
        {
            // Example: roomSize 8, wave 0 and DayCurve 1 give round(4.8)=5. The result is never
            // below 3 unless fewer seats are free.
            return Math.Min(free, Math.Max(3, (int)Math.Round((roomSize * 0.6f + wave * 2.5f) * DayCurve())));
        }
        return 0;
    }

    /// <summary>
    /// Balances bot counts once per 1.5 s. Per room, at most one bot joins or one is marked to
    /// leave per pass, paced by nextBotJoin.
    /// </summary>
    private void TickPopulation()
    {
        var now = Now();
        if (now < nextPopulation) return;
        nextPopulation = now + 1500;
        if (!botsEnabled) return;
        MeasureCpu(now);

        // roomHumans is rebuilt here and read by TickBots to set each bot's think interval.
        roomHumans.Clear();
        foreach (var r in rooms) roomHumans[r] = Humans(r);
        var showcase = Showcase();
        // alive is a running count, so several rooms adding bots in one pass still respect
        // botsMax.
        var alive = brains.Count;
        // The loop runs over a copy of rooms, so changes to the list made while adding bots don't
        // disturb the enumeration.
        foreach (var r in rooms.ToArray())
        {
            var target = BotTarget(r, showcase);
            var bots = BotsIn(r);
            long t;
            // A room without an entry gets 0, so it may act immediately.
            nextBotJoin.TryGetValue(r, out t);
            if (bots < target && alive < botsMax && freeBotIds.Count > 0 && now >= t && !Overloaded())
            {
                AddBot(r);
                alive++;
                var humans = Humans(r);
                // The first bot in a room with humans joins fast (0.3–1.2 s), later ones slower
                // (2.5–8.5 s), and bots in empty rooms slowest (6–26 s).
                nextBotJoin[r] = now + (humans > 0
                    ? bots + 1 < 2 ? 300 + rng.Next(900) : 2500 + rng.Next(6000)
                    : 6000 + rng.Next(20000));
            }
            else if (bots > target && now >= t)
            {
                // The longest-present bot is chosen. It is only marked here; RemoveBot runs in
                // TickBots after LeaveAt, once the bot is dead or has no target.
                Brain t3 = null;
                foreach (var q in brains.Values)
                {
                    if (q.R == r && !q.Leaving && (t3 == null || q.JoinedAt < t3.JoinedAt)) t3 = q;
                }
                if (t3 != null)
                {
                    t3.Leaving = true;
                    t3.LeaveAt = now + 1000 + rng.Next(8000);
                }
                nextBotJoin[r] = now + ZombieRegenDelay + rng.Next(8000);
            }
        }
        foreach (var r in rooms)
        {
            // Bots more than 5 levels above the strongest human are sent away; rooms without a
            // known human level are skipped.
            var hi = MaxHumanLevel(r);
            if (hi <= 0) continue;
            foreach (var b in brains.Values)
            {
                if (b.R == r && !b.Leaving && b.Level > hi + 2 + 3)
                {
                    b.Leaving = true;
                    b.LeaveAt = now + SpawnProtection + rng.Next(10000);
                }
            }
        }
        // Bots whose session length, set in AddBot, has run out start leaving within 6 s.
        foreach (var b in brains.Values)
        {
            if (!b.Leaving && now >= b.LeaveAt)
            {
                b.Leaving = true;
                b.LeaveAt = now + rng.Next(6000);
            }
        }
    }

    /// <summary>
    /// Creates one bot in room r and joins it through Handle. Callers must make sure freeBotIds is
    /// not empty. Ids are taken from the end and RemoveBot returns them to the front, so the least
    /// recently used id comes out next.
    /// </summary>
    private void AddBot(Room r)
    {
        var userId = freeBotIds[freeBotIds.Count - 1];
        freeBotIds.RemoveAt(freeBotIds.Count - 1);
        // Multiplication binds tighter than ^, so the seed is TickCount xor (userId*7919).
        var rnd = new Random(Environment.TickCount ^ userId * 7919);
        var lo = Math.Max(1, (int)r.LvlMin);
        // The level range follows the room limits, capped at ExpWin. With humans present, the top
        // is limited to two above the highest human.
        var hi = Math.Max(lo, Math.Min(r.LvlMax, ExpWin));
        var hDist = MaxHumanLevel(r);
        if (hDist > 0)
        {
            hi = Math.Max(1, Math.Min(hi, hDist + 2));
            lo = Math.Min(lo, hi);
        }
        var sq = rnd.NextDouble();
        // Squaring the roll skews levels low: lo 1, hi 21 and a roll of 0.5 give
        // 1+round(20*0.25)=6.
        var level = lo + (int)Math.Round((hi - lo) * sq * sq);
        var name = BotNick(rnd);
        WritePersona(userId, name, level, rnd);

        var p = new Player { Peer = null, Actor = nextActor++, UserId = userId, Name = "[бот] " + name };
        byActor[p.Actor] = p;

        var b = new Brain { P = p, R = r, Nav = NavOf(r), Seed = rnd.Next(), Level = level };
        double s = 0;
        // The mean of four rolls clusters near 0.5, and each level above 20 adds 0.004, so s 0.5
        // at level 30 gives 0.54.
        for (var i = 0; i < 4; i++) s += rnd.NextDouble();
        s /= 4;
        b.Skill = (float)Math.Max(0.12, Math.Min(0.93, s + (level - 20) * 0.004));
        var humansInRoom = 0;
        double lvSum = 0;
        foreach (var o in byActor.Values)
        {
            if (o.Room != r || IsBot(o.UserId)) continue;
            humansInRoom++;
            lvSum += Math.Max(1, o.KnownLevel);
        }
        if (humansInRoom > 0)
        {
            // With humans in the room, skill is pulled 55% toward a level-based target; an average
            // human level of 20 gives 0.24+0.22=0.46. Levels below 1 count as 1.
            var target = Math.Max(0.22f, Math.Min(0.72f, 0.24f + (float)(lvSum / humansInRoom) * 0.011f));
            b.Skill = 0.45f * b.Skill + 0.55f * target;
        }
        b.Skill = Math.Max(0.1f, Math.Min(0.95f, b.Skill * botsSkill));
        var styleRoll = rnd.Next(100);
        // Roll weights: rusher 24%, careful 24%, sniper 15%, camper 12%, support 25%.
        b.Style = styleRoll < 24 ? "rusher" : styleRoll < 48 ? "careful" : styleRoll < 63 ? "sniper" : styleRoll < 75 ? "camper" : "support";
        switch (b.Style)
        {
            case "rusher": b.Aggro = (float)(0.75 + rnd.NextDouble() * 0.25); b.Calm = (float)(rnd.NextDouble() * 0.4); break;
            case "careful": b.Aggro = (float)(0.25 + rnd.NextDouble() * 0.3); b.Calm = (float)(0.6 + rnd.NextDouble() * 0.4); break;
            case "sniper": b.Aggro = (float)(0.3 + rnd.NextDouble() * 0.3); b.Calm = (float)(0.5 + rnd.NextDouble() * 0.4); break;
            case "camper": b.Aggro = (float)(0.2 + rnd.NextDouble() * 0.25); b.Calm = (float)(0.5 + rnd.NextDouble() * 0.4); break;
            default: b.Aggro = (float)(0.4 + rnd.NextDouble() * 0.3); b.Calm = (float)(0.3 + rnd.NextDouble() * 0.5); break;
        }
        b.JoinedAt = Now();
        // The session lasts 6 to 40 minutes; TickPopulation starts the leave once it has passed.
        b.LeaveAt = Now() + (6 + rnd.Next(35)) * 60000L;
        brains[p.Actor] = b;

        var a = new Hashtable { { "name", r.Name } };
        Handle(p, 124, a, DeliveryMethod.ReliableOrdered);
        // If the join did not place the player in r, the bot is undone at once and its id is
        // returned.
        if (p.Room != r) { RemoveBot(b, "join refused"); return; }
        p.Ready = true;
        Handle(p, 84, new Hashtable(), DeliveryMethod.ReliableOrdered);
        // The first spawn comes 2.5–7.5 s after joining.
        b.SpawnAt = Now() + 2500 + rnd.Next(5000);
        BotLog("joined: " + name + " (" + userId + ", lvl " + level + ", skill " + b.Skill.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + ", " + b.Style + ") joined " + r.Name);
        if (rnd.Next(100) < 25) Say(b, Hello[rnd.Next(Hello.Length)], 4000 + rnd.Next(6000));
    }

    /// <summary>
    /// Tears a bot down. The brain is removed first, and progress is flushed with any error ignored
    /// so removal always finishes. Then the player is dropped, room members are sent the actor
    /// number, and the user id goes back to the front of freeBotIds unless it is already there.
    /// </summary>
    private void RemoveBot(Brain b, string why)
    {
        var p = b.P;
        var r = p.Room;
        brains.Remove(p.Actor);
        try
        {
            FlushProgress(p);
        }
        catch
        {
        }
        byActor.Remove(p.Actor);
        if (r != null)
        {
            foreach (var q in Members(r)) Send(q, 106, new Hashtable(), p.Actor, DeliveryMethod.ReliableOrdered, 0);
        }
        if (!freeBotIds.Contains(p.UserId)) freeBotIds.Insert(0, p.UserId);
        BotLog("left: " + p.Name + " " + (r != null ? r.Name : "") + " (" + why + ")");
    }

    /// <summary>
    /// Queues a chat line for TickBots to send after delayMs. A shared per-room cooldown of 25–55 s
    /// drops lines that arrive too soon, and a newer line for the same bot replaces an unsent one.
    /// </summary>
    private void Say(Brain b, string text, int delayMs)
    {
        long t;
        roomChatAt.TryGetValue(b.R, out t);
        var now = Now();
        if (now < t) return;
        roomChatAt[b.R] = now + 25000 + rng.Next(30000);
        b.NextSay = now + delayMs;
        pendingSay[b.P.Actor] = text;
    }

    #endregion
    #region Боты: статистика и отчёт

    /// <summary>
    /// Formats hit/shot pairs for indices below MoneySurvive that have shots, such as
    /// "t0:3/10,t2:1/4", or "-" when there are none.
    /// </summary>
    private static string VsPeople(BotStats s)
    {
        var b = new StringBuilder();
        for (var p = 0; p < MoneySurvive; p++)
        {
            if (s.PShots[p] <= 0) continue;
            b.Append(b.Length > 0 ? "," : "").Append("t").Append(p).Append(":").Append(s.PHits[p]).Append("/").Append(s.PShots[p]);
        }
        return b.Length > 0 ? b.ToString() : "-";
    }

    /// <summary>
    /// Gets or lazily creates the stats for a room. For a null room it returns a fresh object that
    /// is not stored, so those counts are discarded.
    /// </summary>
    private BotStats St(Room r)
    {
        if (r == null) return new BotStats();
        BotStats s;
        if (!botStats.TryGetValue(r, out s))
        {
            s = new BotStats();
            botStats[r] = s;
        }
        return s;
    }

    // Проверка памяти: раз в 20 с бот без цели получает ранение от живого человека-противника,
    // после чего до 120 с отслеживается, держит ли он стрелявшего.
    private void TestHurtTick(long now)
    {
        if (!TestHurt) return;
        // Entries are walked backward so RemoveAt doesn't skip any; each holds the brain, the
        // shooter and the start time.
        for (var i = memTrack.Count - 1; i >= 0; i--)
        {
            var m = memTrack[i];
            var b = (Brain)m[0];
            var shooter = (Player)m[1];
            var since = (long)m[2];
            if (!b.Lost && b.Target == shooter && m[3] == null) m[3] = (now - since) / 1000;
            string end = null;
            if (b.P.Alive && shooter.Alive)
            {
                if (b.Target != null) end = b.Target == shooter ? null : "took another target " + b.Target.Name + " at " + (int)Dist(b.P, b.Target) + " m" + (b.HurtBy == b.Target ? " (it shot the bot)" : "");
                else end = "gave up";
            }
            else end = !b.P.Alive ? "the bot died" : "the shooter died";
            // An entry stays while the bot still targets the shooter and less than 120 s have
            // passed.
            if (end == null && now - since < 120000) continue;
            BotLog("memory kept: " + b.P.Name + " chased " + shooter.Name + " " + (now - since) / 1000 + " s, saw him " + (m[3] != null ? "at " + m[3] + " s" : "never") + ", end: " + (end ?? "still after 120 s"));
            memTrack.RemoveAt(i);
        }
        if (now < nextTestHurt) return;
        nextTestHurt = now + 20000;
        // Each round, only the first bot that has no target and a living human opponent is hurt;
        // the return stops after that one test.
        foreach (var b in new List<Brain>(brains.Values))
        {
            var p = b.P;
            if (p.Room == null || !p.Alive || b.Target != null) continue;
            Player shooter = null;
            foreach (var h in Members(p.Room))
            {
                if (!h.Alive || IsBot(h.UserId) || (p.Room.Team && h.Team == p.Team)) continue;
                shooter = h;
                break;
            }
            if (shooter == null) continue;
            BotHurt(p, shooter);
            memTrack.Add(new object[] { b, shooter, now });
            BotLog("memory test: " + p.Name + " hurt by " + shooter.Name + " from " + Dist(p, shooter).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " m");
            return;
        }
    }

    /// <summary>
    /// Runs the memory test on every call. Every Intermission ms it logs one line per room that has
    /// bots or recorded time, then resets that room's counters, so each report covers one interval.
    /// </summary>
    private void BotReport(long now)
    {
        TestHurtTick(now);
        if (now < nextBotReport) return;
        nextBotReport = now + Intermission;
        // Keys are copied because entries are replaced inside the loop.
        foreach (var r in new List<Room>(botStats.Keys))
        {
            var s = botStats[r];
            var bots = BotsIn(r);
            if (bots == 0 && s.Time <= 0) continue;
            var nav = NavOf(r);
            if (nav != null)
            {
                foreach (var q in Members(r))
                {
                    if (!q.Alive || IsBot(q.UserId)) continue;
                    // Each living human's height above the navmesh floor is logged for comparison
                    // with the bots' foot height; NaN means no floor was found below.
                    var fy = nav.FloorBelow(q.X, q.Z, q.Y + 1, 0);
                    if (!float.IsNaN(fy)) BotLog("human " + q.Name + " feet over floor " + (q.Y - fy).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " (bots " + nav.FeetOff.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + ")");
                }
            }
            BotLog(r.Name + ": bots " + bots + " humans " + Humans(r)
                + (r.Zm ? " zombies " + Zombies(r) + " phase " + r.ZPhase : "")
                + " speed " + (s.Time > 0 ? s.Dist / s.Time : 0f).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
                + " moving " + (s.Time > 0 ? 100f * s.Moving / s.Time : 0f).ToString("0", System.Globalization.CultureInfo.InvariantCulture)
                + "% paths " + s.Paths + " nopath " + s.NoPath + " partial " + s.Partial + " stuck " + s.Stuck
                + " snaps " + s.Snaps + " blocked " + s.Walls + " shots " + s.Shots + " nolos " + s.NoLos + " falls " + s.Falls + " hits " + s.Hits + " kills " + s.Kills + " deaths " + s.Deaths
                + " jumps " + s.Jumps + " rockets " + s.Rockets + " knocks " + s.Knocks + " knockstops " + s.KnockStops + " undershots " + s.UnderShots
                + " capped " + s.CapShots + " vspeople " + VsPeople(s) + " closerifle " + s.CloseRifle + "/" + s.RifleShots
                + " react " + (s.ReactN > 0 ? s.ReactSum / s.ReactN : 0) + "ms/" + s.ReactN
                + " giveup " + (s.GiveUpN > 0 ? s.GiveUpSum / s.GiveUpN : 0) + "ms/" + s.GiveUpN + " min " + s.GiveUpMin
                + " melee " + s.Melee + " taunts " + s.Taunts + " says " + s.Says
                + " fire still/side/run " + s.ShotStill + "/" + s.ShotSide + "/" + s.ShotRun
                + " charges " + s.Charges + " lowhp " + s.LowHp + " cover " + s.LowCover + " peeks " + s.Peeks + " advances " + s.Advances + " reloads " + s.Reloads + " in sight " + s.ReloadInSight + " guard " + s.Guard + " jerks " + s.Jerks
                + " dmg without 3D sight " + s.DmgNoSight + " climbs " + s.Climbs + " tactical " + s.TacUsed + " wallstops " + s.WallStops
                + " inplace " + s.InPlace.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " wallstand " + s.WallStand
                + " | utility hold " + s.Holds + " flank " + s.Flanks + " suppress " + s.Suppress + " relocate " + s.Relocs + " fallback " + s.Fallbacks + " finish " + s.Finishes);
            botStats[r] = new BotStats();
        }
    }

    #endregion
    #region Боты: такт

    /// <summary>
    /// Per-frame bot driver. Existing bots keep being ticked after bots are disabled, until none
    /// remain.
    /// </summary>
    private void TickBots()
    {
        if (!botsEnabled && brains.Count == 0) return;
        TickPopulation();
        var now = Now();
        BotReport(now);
        foreach (var b in new List<Brain>(brains.Values))
        {
            try
            {
                // Brains whose player has vanished from byActor are dropped without the RemoveBot
                // cleanup.
                if (!byActor.ContainsKey(b.P.Actor))
                {
                    brains.Remove(b.P.Actor);
                    continue;
                }
                // A leaving bot is kept while it is alive and holding a target.
                if (b.Leaving && now >= b.LeaveAt && (!b.P.Alive || b.Target == null))
                {
                    RemoveBot(b, "session over");
                    continue;
                }
                if (now >= b.NextSay && pendingSay.TryGetValue(b.P.Actor, out var text))
                {
                    pendingSay.Remove(b.P.Actor);
                    St(b.R).Says++;
                    var cc = new Hashtable();
                    cc[(byte)77] = text;
                    Handle(b.P, 155, cc, DeliveryMethod.ReliableOrdered);
                }
                if (now < b.NextThink) continue;
                // The geometry context is rebuilt only when the room or the time changes, so
                // consecutive bots of one room in the same tick share it.
                if (b.P.Room != geoCtxRoom || now != geoCtxAt)
                {
                    GeoCtx(b.P.Room);
                    geoCtxRoom = b.P.Room;
                    geoCtxAt = now;
                }
                // dt is the time since the previous think, taken as NextThink minus 50 and capped
                // at 0.1 s: NextThink 1000 and now 1030 give 0.08. Non-positive values fall back
                // to 0.05.
                var dt = Math.Min(0.1f, (now - (b.NextThink - 50)) / 1000f);
                if (dt <= 0) dt = 0.05f;
                roomHumans.TryGetValue(b.R, out var hh);
                // Bots in rooms with humans use the EnhPoison interval; the rest think every 100
                // ms.
                b.NextThink = now + (hh > 0 ? EnhPoison : 100);
                Think(b, dt, now);
            }
            catch (Exception e)
            {
                BotLog("error " + b.P.Name + ": " + e);
                b.NextThink = now + 1000;
            }
        }
        // Noises are appended in time order, so the first one shows whether any have aged past
        // ZombieRegenDelay before the whole list is scanned.
        if (noises.Count > 0 && noises[0].At < now - ZombieRegenDelay) noises.RemoveAll(delegate(Noise n2) { return n2.At < now - ZombieRegenDelay; });
    }

    private void NoteNoise(Player p)
    {
        if (!botsEnabled || p.Room == null) return;
        noises.Add(new Noise { X = p.X, Y = p.Y, Z = p.Z, Actor = p.Actor, At = Now() });
        // Once past SlowMs entries, the oldest 100 are dropped at once.
        if (noises.Count > SlowMs) noises.RemoveRange(0, 100);
    }

    #endregion
    #region Боты: ранение и отброс

    /// <summary>
    /// Turns damage to a bot into a reaction; non-bot victims and self-damage are ignored.
    /// </summary>
    private void BotHurt(Player victim, Player shooter)
    {
        Brain b;
        if (!brains.TryGetValue(victim.Actor, out b)) return;
        if (shooter == victim) return;
        // A shot from more than 18 m does not pull him off the opponent who hurt him within the
        // last 30 s and whom he is still fighting.
        if (b.HurtBy != null && b.HurtBy != shooter && b.Target == b.HurtBy && b.HurtBy.Alive
            && b.HurtBy.Room == victim.Room && Now() - b.HurtAt < FlagReturnMs && Dist(victim, shooter) > 18f) return;
        b.HurtBy = shooter;
        b.HurtAt = Now();
        // Switches target if there is none, or to a different shooter when the current target is
        // Lost, or with a 1-in-3 chance when the shooter is nearer. The new target is delayed by
        // half a reaction time and starts Lost, with the shooter's current position remembered.
        if (b.Target == null || (b.Target != shooter && (b.Lost || (rng.Next(3) == 0 && Dist(victim, shooter) < Dist(victim, b.Target)))))
        {
            b.Target = shooter;
            b.TargetSince = Now() + Reaction(b) / 2;
            b.LX = shooter.X;
            b.LY = shooter.Y;
            b.LZ = shooter.Z;
            b.LastSeen = Now();
            b.Lost = true;
        }
    }

    // Knock from a hit: a horizontal push away from the shooter, clamped to KnockMax.
    private void BotKnock(Player victim, Player shooter, int weaponType)
    {
        Brain b;
        if (!brains.TryGetValue(victim.Actor, out b)) return;
        // Weapon types 8 and 9 cause no knock, and knocks are limited to one per 150 ms.
        if (shooter == victim || weaponType == 8 || weaponType == 9) return;
        var now = Now();
        if (now < b.KnockAt) return;
        b.KnockAt = now + 150;
        var dx = victim.X - shooter.X;
        var dy = victim.Y - shooter.Y;
        var dz = victim.Z - shooter.Z;
        // The distance includes height, so a shooter far above or below gives a weaker horizontal
        // push. Below 0.1 m there is no usable direction and nothing is applied.
        var dist = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        if (dist < 0.1f) return;
        // The factors multiply: airborne (0.2) and ZClass 2 (0.35) together give 0.07 of
        // KnockForce.
        var f = KnockForce * (b.InAir ? 0.2f : 1f) * (victim.ZClass == 2 ? 0.35f : 1f);
        b.KX += dx / dist * f;
        b.KZ += dz / dist * f;
        var h = (float)Math.Sqrt(b.KX * b.KX + b.KZ * b.KZ);
        // Scaling keeps the direction: KX 3, KZ 4 (length 5) with KnockMax 2.5 become 1.5, 2.
        if (h > KnockMax)
        {
            b.KX *= KnockMax / h;
            b.KZ *= KnockMax / h;
        }
        St(b.R).Knocks++;
    }

    #endregion
    #region Боты: смерть и убийство

    /// <summary>
    /// Resets a dead bot's AI and schedules its respawn 6.4–9 s later, credits a bot that made the
    /// kill, and nudges a per-room factor in roomAdj.
    /// </summary>
    private void BotKilled(Player victim, Player killer)
    {
        Brain b;
        if (brains.TryGetValue(victim.Actor, out b))
        {
            St(b.R).Deaths++;
            b.Target = null;
            b.Path.Clear();
            b.HasGoal = false;
            b.InAir = false;
            b.VY = 0;
            b.SpawnAt = Now() + 6000 + 400 + rng.Next(2600);
            if (killer != victim && rng.Next(100) < 12) Say(b, DeathLines[rng.Next(DeathLines.Length)], 1500 + rng.Next(3000));
        }
        Brain k;
        if (killer != victim && brains.TryGetValue(killer.Actor, out k))
        {
            St(k.R).Kills++;
            k.LastKillAt = Now();
            if (k.Target == victim)
            {
                k.Target = null;
            }
            if (rng.Next(100) < 9) Say(k, KillLines[rng.Next(KillLines.Length)], 800 + rng.Next(2500));
            if (rng.Next(100) < 22) k.NextTaunt = Now() + 600 + rng.Next(1500);
        }
        var r = victim.Room;
        if (r == null) return;
        // roomAdj starts at 1, drops 0.035 when a server bot kills a human and rises 0.02 when a
        // human kills one, clamped to 0.55..1.25; ten human deaths from 1 give 0.65.
        var humanLost = !IsBot(victim.UserId) && IsServerBot(killer);
        var botLost = !IsBot(killer.UserId) && IsServerBot(victim);
        if (humanLost || botLost)
        {
            float cur;
            if (!roomAdj.TryGetValue(r, out cur)) cur = 1f;
            cur += humanLost ? -0.035f : 0.02f;
            roomAdj[r] = Math.Max(0.55f, Math.Min(1.25f, cur));
        }
    }


    #endregion
    #region Боты: оружие — оценка и смена

    /// <summary>
    /// Reaction time in ms: 250, plus up to 150 for low skill, plus 0–49 jitter. Skill 0.5 gives
    /// 325–374.
    /// </summary>
    private int Reaction(Brain b)
    {
        return (int)(250f + (1f - b.Skill) * 150f + rng.Next(50));
    }

    /// <summary>
    /// Null when the player has no weapons or the slot is outside 0..6.
    /// </summary>
    private WeaponDef W(Brain b, int slot)
    {
        var p = b.P;
        return p.Weapons != null && slot >= 0 && slot < 7 ? p.Weapons[slot] : null;
    }

    /// <summary>
    /// Only these weapon types are considered by the slot choice.
    /// </summary>
    private static bool Usable(WeaponDef w)
    {
        return w != null && (w.Type == 1 || w.Type == 2 || w.Type == 3 || w.Type == 4
            || w.Type == 7 || w.Type == 8 || w.Type == 10);
    }

    private int Ammo(Brain b, int s)
    {
        return b.P.Loaded[s] + b.P.Reserve[s];
    }

    // Оценка оружия в слоте по дистанции, без учёта патронов.
    private float SlotScore(Brain b, int s, float d)
    {
        var w = W(b, s);
        if (!Usable(w)) return 0;
        // The same distance table is written out again in ChooseSlot.
        switch (w.Type)
        {
            case 1:
            case 2:
                return d < 5f ? 3f : d < 9f ? 0.6f : 0.05f;
            case 3:
                return d < 35f ? 1f : 0.6f;
            case 4:
                return d < 12f ? 1f : d < 70f ? 1.6f : 1f;
            case 7:
                return d < 14f ? BodyGap : d < 25f ? 1.2f : 0.2f;
            case 8:
                return d > 18f && d < 70f ? AcRangeMul * b.Aggro : d < 12f ? 0.05f : 0.6f;
            case 10:
                return d > AcMaxSpeed ? 2.2f : d > 25f ? 1.1f : 0.25f;
            default:
                return 0.3f;
        }
    }

    /// <summary>
    /// Picks the best slot for distance d, or -1 if none is usable. Melee needs no ammo. Other
    /// weapons need ammo, and also a loaded magazine while ReloadCover is set.
    /// </summary>
    private int ChooseSlot(Brain b, float d)
    {
        var best = -1;
        var bestScore = -1f;
        for (var s = 0; s < 7; s++)
        {
            var w = W(b, s);
            if (!Usable(w)) continue;
            var melee = w.Type == 1 || w.Type == 2;
            if (!melee && Ammo(b, s) <= 0) continue;
            if (!melee && b.ReloadCover && b.P.Loaded[s] <= 0) continue;
            float v;
            switch (w.Type)
            {
                case 1:
                case 2:
                    v = d < 5f ? 3f : d < 9f ? 0.6f : 0.05f;
                    break;
                case 3:
                    v = d < 35f ? 1f : 0.6f;
                    break;
                case 4:
                    v = d < 12f ? 1f : d < 70f ? 1.6f : 1f;
                    break;
                case 7:
                    v = d < 14f ? BodyGap : d < 25f ? 1.2f : 0.2f;
                    break;
                case 8:
                    v = d > 18f && d < 70f ? AcRangeMul * b.Aggro : d < 12f ? 0.05f : 0.6f;
                    break;
                case 10:
                    v = d > AcMaxSpeed ? 2.2f : d > 25f ? 1.1f : 0.25f;
                    break;
                default:
                    v = 0.3f;
                    break;
            }
            // Bit s of Seed scales the score by 0.9 or 1.1.
            v *= 0.9f + 0.2f * (b.Seed >> s & 1); // each prefers something his own way
            // The current slot gets a bonus so small differences don't cause switching. Example:
            // type 4 at 30 m scores 1.6, 1.76 with the bit set, and 2.2 as the current slot. Ties
            // keep the lower slot because the comparison is strict.
            if (s == b.Slot) v *= 1.25f;
            if (v > bestScore)
            {
                bestScore = v;
                best = s;
            }
        }
        return best;
    }

    /// <summary>
    /// Sets ReadyAt 450–699 ms ahead and sends the slot as a 1-based number, with the weapon type
    /// and a new sequence number.
    /// </summary>
    private void SwitchTo(Brain b, int slot, long now)
    {
        if (slot < 0 || slot == b.Slot) return;
        var w = W(b, slot);
        if (w == null) return;
        b.Slot = slot;
        b.ReadyAt = now + 450 + rng.Next(250);
        var c = new Hashtable();
        c[(byte)78] = slot + 1;
        c[(byte)89] = (byte)w.Type;
        c[(byte)250] = (byte)1;
        c[(byte)251] = ++b.Seq;
        Handle(b.P, 98, c, DeliveryMethod.ReliableOrdered);
    }

    /// <summary>
    /// Sends an animation key only when it changes, unreliably, stamped with the current time.
    /// </summary>
    private void Anim(Brain b, byte key)
    {
        if (key == b.Key) return;
        b.Key = key;
        var a = new Hashtable();
        a[(byte)58] = Now();
        a[(byte)59] = key;
        Handle(b.P, 77, a, DeliveryMethod.Unreliable);
    }

    #endregion
}
