/*
 * Checks whether hits and blasts reported for a shooter fit the map's geometry and the shooter's
 * recent aim history, loads and caches each map's navigation data, and prepares server-side bots.
 * It covers bot configuration, the gear list, nicknames and the persona files bots load from.
 * Every geometry check gets its NavMap through NavOf, which loads a map once and caches the result
 * by map name, a null result included. HitSeen sets the static Geo.Strict flag before its
 * LosStrict calls and clears it on every return after that point. InitBots fills freeBotIds from
 * the command line, and WritePersona loads the gear list on first use through LoadGear.
 */
using System.Collections.Generic;
using System;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Threading;
using System.Text;
using UnityEngine;

public partial class LocalRoomServer : MonoBehaviour
{
    bool HitSeen(Player s, Player v)
    {
        // A line through the room's real world, tried in order: first from each shot height to
        // the victim's body centre, head, feet and both shoulders; then, for a human shooter with
        // a recent aim, the same from a point nudged along its aim; then, for a human shooter and
        // a bot victim, to the places the bot stood during the last 400 ms (the client drew it
        // where an earlier snapshot put it, not where it is now).
        GeoCtx(s.Room);
        // A missing room, or a victim closer than 4 units, counts as seen without tracing any
        // line.
        if (s.Room == null || Dist(s, v) < 4f) return true;
        NavMap nav = null;
        // If the nav data cannot be loaded, the hit is not blocked.
        try { nav = NavOf(s.Room); } catch { }
        if (nav == null) return true;
        float sx = s.X, sz = s.Z;
        // sideways offset towards the victim's left or right shoulder
        float ddx = v.Z - s.Z, ddz = s.X - v.X;
        float dl = (float)Math.Sqrt(ddx * ddx + ddz * ddz);
        // When the victim is almost straight above or below the shooter, the offset is left
        // unscaled and near zero, so both shoulder points fall on the centre line.
        if (dl > 0.01f) { ddx = ddx / dl * 0.7f; ddz = ddz / dl * 0.7f; }
        float[] shx0 = new float[] { 5.2f, 6.2f, 3.8f };   // shot heights above the shooter's feet
        // points on the victim: body centre, head, feet and both shoulders
        float[][] body = new float[][] { new float[] { 0f, 3.6f, 0f }, new float[] { 0f, 5.6f, 0f },
            new float[] { 0f, 1.2f, 0f }, new float[] { ddx, 4.2f, ddz }, new float[] { -ddx, 4.2f, -ddz }};
        // Strict tracing is on only for bot shooters, and every return from here on switches it
        // back off.
        Geo.Strict = IsBot(s.UserId);
        foreach (float shy in shx0)
            foreach (float[] k in body)
                if (nav.LosStrict(sx, s.Y + shy, sz, v.X + k[0], v.Y + k[1], v.Z + k[2]))
                { Geo.Strict = false; return true; }
        // The aim counts as recent while it is younger than SpawnProtection milliseconds.
        if (!IsBot(s.UserId) && s.AimAt > 0 && Now() - s.AimAt < SpawnProtection)
        {
            double yr = s.AimYawDeg * Math.PI / 180.0;
            // The nudged origin lies AcRangeMul units along the aim yaw in the horizontal plane:
            // yaw 0 moves along +Z and yaw 90 moves along +X.
            float sx0 = (float)Math.Sin(yr) * AcRangeMul, sz0 = (float)Math.Cos(yr) * AcRangeMul;
            foreach (float shy in shx0)
                foreach (float[] k in body)
                    if (nav.LosStrict(sx + sx0, s.Y + shy, sz + sz0, v.X + k[0], v.Y + k[1], v.Z + k[2]))
                    { Geo.Strict = false; return true; }
        }
        Brain vb;
        if (!IsBot(s.UserId) && brains.TryGetValue(v.Actor, out vb))
        {
            long nowH = Now();
            // The bot keeps eight recent positions. A zero timestamp marks an empty slot, and only
            // entries at most 400 ms old are tried.
            for (int hh = 0; hh < 8; hh++)
            {
                if (vb.HT[hh] == 0 || nowH - vb.HT[hh] > 400) continue;
                foreach (float shy in shx0)
                    foreach (float[] k in body)
                        if (nav.LosStrict(sx, s.Y + shy, sz, vb.HX[hh] + k[0], vb.HY[hh] + k[1], vb.HZ[hh] + k[2]))
                        { Geo.Strict = false; hitLateLos++;
                          // The first EnhFire such hits are logged, and after that only every
                          // 100th, to keep the log short.
                          if (hitLateLos <= EnhFire || hitLateLos % 100 == 0) BotLog("hit by the bot's recent place: " + s.Name + " -> " + v.Actor + ", " + (nowH - vb.HT[hh]) + " ms ago (" + hitLateLos + " so far)"); return true; }
            }
        }
        Geo.Strict = false;
        // hitNoLosWhy keeps the reason for the caller. It names the 3D geometry when nav.G is
        // loaded, and the nav grid otherwise.
        hitNoLosWhy = (nav.G != null ? "3D geometry" : "nav grid") + " blocks every line: shooter "
            + P3(s.X, s.Y, s.Z) + " target " + P3(v.X, v.Y, v.Z);
        return false;
    }

    /// <summary>
    /// Turns a pitch fraction and a yaw in degrees into a unit vector. p01 0.5 gives pitch 0, so dy
    /// = 0; p01 1 gives (0, -1, 0); yaw 0 with level pitch gives (0, 0, 1).
    /// </summary>
    static void AimDir(float p01, float yawDeg, out float dx, out float dy, out float dz)
    {
        double yaw = yawDeg * Math.PI / 180.0;
        double pitch = (p01 - 0.5) * Math.PI;
        dx = (float)(Math.Sin(yaw) * Math.Cos(pitch));
        dy = (float)-Math.Sin(pitch);   // 0.5 = level, 1 = straight down (floor hits, bounces)
        dz = (float)(Math.Cos(yaw) * Math.Cos(pitch));
    }

    bool AimOk(Player s, Player v, int weaponType, out string why)
    {
        // does the shooter's recent (still believed) aim ray actually reach the victim, for
        // players only (they send the aim; bots either are game-true or do not damage).
        why = "";
        // The check passes when there is no aim, the pitch is negative, or the last aim is older
        // than SpawnProtection ms.
        if (s.AimAt == 0 || s.AimP01 < 0 || Now() - s.AimAt > SpawnProtection) return true;
        // Weapon type 7 gets a wider cone, growing 0.22 per unit of distance instead of 0.12.
        float thr = weaponType == 7 ? 0.22f : 0.12f;
        NavMap nav = null;
        try { nav = NavOf(s.Room); } catch { }
        GeoCtx(s.Room);
        float best = float.MaxValue;
        bool blocked = false;
        // the shot may leave from any of the three shot heights
        float[] shEyes = new float[] { 5.2f, 6.2f, 3.8f };
        long now = Now();
        // every aim of the last 400 ms gets a chance, so one ray stopped by a wall does not
        // decide the shot while a later ray clears it
        for (int k = 0; k < Math.Min(s.AimHN, 48); k++)
        {
            if (now - s.AimHT[k] > 400) continue;
            foreach (float shy in shEyes)
            {
                AimDir(s.AimHP[k], s.AimHY[k], out float dx, out float dy, out float dz);
                // The ray starts at the position recorded with that aim, raised by the shot
                // height.
                float ox = s.AimHX[k], oy = s.AimHH[k] + shy, oz = s.AimHZ[k];
                // Five sample heights up the victim's body, from near the feet to the head.
                foreach (float ty in new float[] { 0.6f, 1.8f, 3.0f, 4.2f, 5.4f })
                {
                    float vx = v.X - ox, vy = v.Y + ty - oy, vz = v.Z - oz;
                    // The direction is a unit vector, so along is the distance down the ray to the
                    // point nearest the target. Targets behind the origin are skipped.
                    float along = vx * dx + vy * dy + vz * dz;
                    if (along < 0) continue;
                    // off is the perpendicular distance from the target sample to the ray.
                    float ex = vx - along * dx, ey = vy - along * dy, ez = vz - along * dz;
                    float off = (float)Math.Sqrt(ex * ex + ey * ey + ez * ez);
                    // The tolerance widens with range. For example, at along 20 with thr 0.12 it
                    // is 1.3 + 2.4 = 3.7.
                    float allow = 1.3f + along * thr;
                    if (off <= allow)
                    {
                        // The trace runs only up to the point on the ray nearest the target.
                        // Without 3D geometry, any ray inside the tolerance passes.
                        if (nav == null || nav.G == null || nav.LosStrict(ox, oy, oz, ox + dx * along, oy + dy * along, oz + dz * along)) return true;
                        // blocked records that some ray was close enough but stopped, which picks
                        // the message below.
                        blocked = true;
                    }
                    else best = Math.Min(best, off - allow);
                }
            }
        }
        // best is the smallest amount by which a sample missed its tolerance, shown as "?" when no
        // sample lay in front of a ray. The pitch and yaw in the message are the latest aim, not
        // the historic one.
        why = blocked ? "the floor or a wall stops the aim ray before the body"
            : "aim ray misses the body by " + (best == float.MaxValue ? "?" : best.ToString("0.0", CultureInfo.InvariantCulture))
              + " (pitch " + ((s.AimP01 - 0.5f) * 180f).ToString("0", CultureInfo.InvariantCulture)
              + " down, yaw " + s.AimYawDeg.ToString("0", CultureInfo.InvariantCulture) + ")";
        return false;
    }

    bool BlastPointOk(Player s, int weaponType, float bx, float by, float bz, out string why)
    {
        // the blast centre must lie along one of the shooter's own aims of the last 3 s
        why = "";
        // With no aim history at all, the blast point is accepted.
        if (s.AimHN == 0) return true;
        long nowB = Now();
        float best = float.MaxValue, bestAng = 999;
        int have = 0;
        float[] shEyes = new float[] { 5.2f, 6.2f, 3.8f };
        for (int k = 0; k < Math.Min(s.AimHN, 48); k++)
        {
            // Only aims from the last 3000 ms are counted, and have tracks how many there were.
            if (nowB - s.AimHT[k] > 3000) continue;
            have++;
            AimDir(s.AimHP[k], s.AimHY[k], out float dx, out float dy, out float dz);
            foreach (float shy in shEyes)
            {
            float vx = bx - s.AimHX[k], vy = by - (s.AimHH[k] + shy), vz = bz - s.AimHZ[k];
            float along = vx * dx + vy * dy + vz * dz;
            // Centres up to 2 units behind the ray origin are still measured against the ray.
            if (along >= -2f)
            {
                float ex = vx - along * dx, ey = vy - along * dy, ez = vz - along * dz;
                float off = (float)Math.Sqrt(ex * ex + ey * ey + ez * ez);
                // The tolerance is 3 units plus 0.12 per unit along the ray; at along 50 that is
                // 9.
                if (off <= 3f + Math.Max(along, 0) * 0.12f) return true;
                best = Math.Min(best, off);
            }
            // a centre within 6 m horizontally, or within 20 degrees of the aim direction,
            // passes as well
            float fl = (float)Math.Sqrt(vx * vx + vz * vz);
            // Returning here whenever fl is under 6 also keeps the division below from ever seeing
            // a zero length.
            if (fl < 6) return true;
            double yr = s.AimHY[k] * Math.PI / 180.0;
            // This is the cosine between the horizontal offset and the yaw direction (sin yaw, cos
            // yaw). It is clamped to [-1, 1] so Acos never gets an out-of-range value from
            // rounding.
            double cs = (vx * Math.Sin(yr) + vz * Math.Cos(yr)) / fl;
            float ang = (float)(Math.Acos(Math.Max(-1, Math.Min(1, cs))) * 180.0 / Math.PI);
            if (ang <= 20) return true;
            bestAng = Math.Min(bestAng, ang);
            }
        }
        // If every recorded aim is older than 3 s, there is nothing to judge against, so the blast
        // passes.
        if (have == 0) return true;
        why = "off the aim ray by " + (best == float.MaxValue ? "?" : best.ToString("0.0", CultureInfo.InvariantCulture))
            + " and " + bestAng.ToString("0", CultureInfo.InvariantCulture) + " deg off the aim direction ("
            + have + " aims of 3 s)";
        return false;
    }

    /// <summary>
    /// True only when the nav data loads and carries 3D geometry. Exceptions from loading count as
    /// false.
    /// </summary>
    bool GeoOn(Room r)
    {
        NavMap n = null;
        try { n = NavOf(r); } catch { }
        return n != null && n.G != null;
    }

    /// <summary>
    /// Traces from 0.5 units above the blast centre to the victim's feet, body centre and head, and
    /// any clear line counts as seen. Without 3D geometry every blast counts as seen.
    /// </summary>
    bool BlastSeen(Room r, float bx, float by, float bz, Player v)
    {
        GeoCtx(r);
        NavMap nav = NavOf(r);
        if (nav == null || nav.G == null) return true;
        float y = by + 0.5f;
        return nav.G.Clear(bx, y, bz, v.X, v.Y + 1.2f, v.Z) || nav.G.Clear(bx, y, bz, v.X, v.Y + 3.6f, v.Z)
            || nav.G.Clear(bx, y, bz, v.X, v.Y + 5.6f, v.Z);  // feet, body centre and head
    }

    /// <summary>
    /// Formats a point as x,y,z with one decimal each. The invariant culture keeps the decimal
    /// point a dot, so the commas stay unambiguous.
    /// </summary>
    static string P3(float x, float y, float z)
    {
        return x.ToString("0.0", CultureInfo.InvariantCulture) + "," + y.ToString("0.0", CultureInfo.InvariantCulture)
            + "," + z.ToString("0.0", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Loads the map's .body cache when its stamp still matches the nav and geo files. Otherwise it
    /// either reuses a host-built result or builds and saves the data on a pool thread.
    /// </summary>
    void StartBody(NavMap n, string navFile, string geoFile, string map)
    {
        if (!NavMap.BodyOn) return;
        string bf = Path.Combine(Path.GetDirectoryName(navFile), map + ".body");
        var stamp = NavMap.BodyStamp(navFile, geoFile);
        if (File.Exists(bf) && n.LoadBody(bf, stamp)) { BotLog("body " + map + ": " + n.Body.Count + " nodes with blocked steps (cache)"); return; }
        // the sweep is long: it runs on a pool thread so the bot loop is not held up
        System.Threading.ThreadPool.QueueUserWorkItem(_ =>
        {
            // Pool threads are reused, so the lowered priority is restored in finally.
            var oldPriority = Thread.CurrentThread.Priority;
            Thread.CurrentThread.Priority = System.Threading.ThreadPriority.BelowNormal;
            try
            {
                var key = NavMap.BodyKey(n, map);
                if (NavMap.HostBuilt(map, stamp, key) != null) { BotLog("body " + map + ": reused from the host"); return; }
                n.BuildBody(12f, 6f, 300f);
                n.SaveBody(bf, stamp, key);
            }
            catch (Exception e) { Log("body " + map + " failed: " + e.Message); }
            finally { Thread.CurrentThread.Priority = oldPriority; }
        });
    }

    NavMap NavOf(Room r)
    {
        // The cache key is the map name, so rooms on the same map share one NavMap.
        if (r == null || r.M == null) return null;
        NavMap n;
        if (navs.TryGetValue(r.M.Name, out n)) return n;
        // The nav directory comes from -local-nav-dir and defaults to the nav folder inside
        // -local-maps-dir, which itself defaults to "maps".
        string dir = RecoveryBootstrap.Argument("-local-nav-dir", Path.Combine(RecoveryBootstrap.Argument("-local-maps-dir", "maps"), "nav"));
        string file = Path.Combine(dir, r.M.Name + ".nav");
        try
        {
            if (File.Exists(file))
            {
                string geoFile = Path.Combine(dir, r.M.Name + ".geo");
                Geo geo = null;
                // A geo file that fails to load leaves geo null, and the map then uses the nav
                // grid alone.
                if (File.Exists(geoFile)) { try { geo = Geo.Load(geoFile); } catch (Exception e) { Log("geo " + r.M.Name + " failed: " + e.Message); } }
                string cutFile = Path.Combine(dir, r.M.Name + ".cut");
                try { n = NavMap.Load(file, geo, cutFile); }
                catch (Exception e) { Log("cut " + r.M.Name + " failed: " + e.Message); n = NavMap.Load(file, geo, null); }
                var spawnNodes = new List<int>();
                foreach (SpawnPoint s in r.M.Spawns)
                {
                    // Each spawn point is dropped onto a floor near its height. NaN means no floor
                    // was found, and that spawn is left out of MarkTraps.
                    float jf = n.Floor(s.X, s.Z, s.Y, 6f, 3f);
                    if (!float.IsNaN(jf)) spawnNodes.Add(n.NodeAt(s.X, s.Z, jf, 2f));
                }
                n.MarkTraps(spawnNodes);
                n.Bottom = MapBottom(r.M);
                int under = 0;
                // Nodes below the map bottom are only counted for the log here.
                foreach (int q in n.Nodes) if (n.NY(q) < n.Bottom) under++;
                if (under > 0) BotLog("nav " + r.M.Name + ": " + under + " floors under the map bottom " + n.Bottom.ToString("0.0", CultureInfo.InvariantCulture) + " - no path goes there");
                n.FeetOff = -0.05f;
                string tacFile = Path.Combine(dir, r.M.Name + ".tac");
                // If the .tac file fails to load, TacCells is set to null.
                if (File.Exists(tacFile)) { try { n.LoadTac(tacFile); BotLog("tac " + r.M.Name + ": " + (n.TacP.Length / 3) + " tactical points"); } catch (Exception e) { Log("tac " + r.M.Name + " failed: " + e.Message); n.TacCells = null; } }
                string geoF = Path.Combine(dir, r.M.Name + ".geo");
                if (n.G != null)
                {
                    // If starting the body build throws, G is cleared, so sight and shots fall
                    // back to the nav grid.
                    try { StartBody(n, file, geoF, r.M.Name); BotLog("geo " + r.M.Name + ": " + n.G.Boxes + " boxes, " + n.G.Tris + " triangles - sight and shots by real 3D rays"); }
                    catch (Exception e) { Log("geo " + r.M.Name + " failed: " + e.Message); n.G = null; }
                }
                BotLog("nav " + r.M.Name + ": " + n.Nodes.Count + " floors ("
                    + n.Filled + " gaps filled, " + n.Pruned + " without real ground dropped, "
                    + n.Cut + " where the body touches a wall dropped, " + n.LinkCount + " window links, "
                    + n.Added + " box tops added (" + n.Restored + " cut floors next to them back), "
                    + n.Traps + " trap, " + n.WallCount + " thin walls), "
                    + n.Areas + " areas, feet offset " + n.FeetOff.ToString("0.00", CultureInfo.InvariantCulture));
            }
            else Log("nav " + r.M.Name + ": no file " + file);
        }
        catch (Exception e) { Log("nav " + r.M.Name + " failed: " + e.Message); n = null; }
        // Failures are cached too, so a broken map is not loaded again on every call.
        navs[r.M.Name] = n;
        return n;
    }

    /// <summary>
    /// Returns the highest level among real players in the room, with an unknown or zero level
    /// counted as 1. It returns 0 when no human is present.
    /// </summary>
    int MaxHumanLevel(Room r)
    {
        int m = 0;
        foreach (Player p in byActor.Values)
            if (p.Room == r && !IsBot(p.UserId) && p.UserId > 0) m = Math.Max(m, Math.Max(1, p.KnownLevel));
        return m;
    }

    void MeasureCpu(long now)
    {
        // The process CPU time is sampled at most once per Intermission ms.
        if (now - cpuAt < Intermission) return;
        double cpu = System.Diagnostics.Process.GetCurrentProcess().TotalProcessorTime.TotalMilliseconds;
        // The load is CPU milliseconds per wall-clock millisecond, so 1.0 is about one full core.
        // The first sample only records a baseline.
        if (cpuAt > 0) cpuLoad = (cpu - cpuMs) / Math.Max(1, now - cpuAt);
        cpuAt = now;
        cpuMs = cpu;
    }

    bool Overloaded()
    {
        // The limit is inclusive: 600 ms of CPU over 1000 ms gives 0.6, which meets the default
        // limit of 0.6.
        return cpuLoad >= botsCpuLimit;
    }

    void BotLog(string s)
    {
        Log("[bots] " + s);
        // When no log is open, the message also goes to the Unity console.
        if (log == null) Debug.Log("[bots] " + s);
    }

    void InitBots()
    {
        // Bots need -local-bots, and -local-no-bots overrides it.
        botsEnabled = RecoveryBootstrap.Flag("-local-bots") && !RecoveryBootstrap.Flag("-local-no-bots");
        int tmp;
        // botsMax is clamped to 0..99, and an unparsable value keeps the current one.
        if (int.TryParse(RecoveryBootstrap.Argument("-local-bots-max", "40"), out tmp)) botsMax = Math.Max(0, Math.Min(99, tmp));
        if (int.TryParse(RecoveryBootstrap.Argument("-local-bots-showcase", "3"), out tmp)) botsShowcase = Math.Max(0, tmp);
        double cpu;
        // Only a positive value replaces the CPU limit.
        if (double.TryParse(RecoveryBootstrap.Argument("-local-bots-cpu", "0.6"), NumberStyles.Float, CultureInfo.InvariantCulture, out cpu) && cpu > 0) botsCpuLimit = cpu;
        // Bot ids cover 101..199. With botsMax 40, cap is 160, so ids 101..159 are added in
        // ascending order and then 199 down to 160.
        int cap = 101 + Math.Max(0, 99 - botsMax);
        for (int id = 101; id < cap; id++) freeBotIds.Add(id);
        for (int id = 199; id >= cap; id--) freeBotIds.Add(id);
        botsDebug = RecoveryBootstrap.Argument("-local-bots-debug", "0") == "1";
        botsUtility = RecoveryBootstrap.Argument("-local-bots-utility", "0") == "1";
        botsWallFix = RecoveryBootstrap.Argument("-local-bots-wallfix", "1") == "1";
        int.TryParse(RecoveryBootstrap.Argument("-local-bots-guardtest", "0"), out guardTestSec);
        moveLog = RecoveryBootstrap.Argument("-local-bots-movelog", "0") == "1";
        int.TryParse(RecoveryBootstrap.Argument("-local-bots-qahumans", "0"), out qaHumans);
        string zmt = RecoveryBootstrap.Argument("-local-bots-zmtest", "");
        if (zmt != "")
        {
            zmSpots = new List<float[]>();
            foreach (string one in zmt.Split(';'))
            {
                // Each entry separated by ";" must be x,y,z. Entries with any other number of
                // parts are skipped, and a bad number throws from float.Parse.
                string[] kv = one.Split(',');
                if (kv.Length == 3) zmSpots.Add(new float[] { float.Parse(kv[0], CultureInfo.InvariantCulture), float.Parse(kv[1], CultureInfo.InvariantCulture), float.Parse(kv[2], CultureInfo.InvariantCulture) });
            }
            if (zmSpots.Count == 0) zmSpots = null;
        }
        // the body test stays off unless asked for
        NavMap.BodyOn = RecoveryBootstrap.Argument("-local-bots-bodynav", "0") == "1";
        if (botsEnabled) BotLog("server bots on: max " + botsMax + ", showcase rooms " + botsShowcase);
    }

    void LoadGear()
    {
        if (gearLoaded) return;
        // The flag is set before reading, so a missing file is not looked for again.
        gearLoaded = true;
        string cat = RecoveryBootstrap.Argument("-local-catalog", "catalog/weapons-battle.txt");
        string file = Path.Combine(Path.GetDirectoryName(cat), "bot-gear.txt");
        if (!File.Exists(file)) { Log("bots: no " + file); return; }
        foreach (string line in File.ReadAllLines(file))
        {
            // The record shapes are W|id|slot|level|type, C|item|slot|level and T|taunt. Lines
            // that fail to parse are skipped.
            string[] t = line.Trim().Split('|');
            if (t.Length < 2) continue;
            try
            {
                if (t[0] == "W" && t.Length >= 5)
                {
                    Gear g = new Gear();
                    g.Id = int.Parse(t[1]); g.Slot = int.Parse(t[2]); g.Lvl = int.Parse(t[3]); g.Type = int.Parse(t[4]);
                    // A weapon is kept only if its id is in the catalog.
                    if (catalog.ContainsKey(g.Id)) gearWeapons.Add(g);
                }
                else if (t[0] == "C" && t.Length >= 4) gearWear.Add(new KeyValuePair<string, int[]>(t[2], new int[] { int.Parse(t[1]), int.Parse(t[3]) }));
                else if (t[0] == "T") gearTaunts.Add(int.Parse(t[1]));
            }
            catch { }
        }
        Log("bots: gear " + gearWeapons.Count + " weapons, " + gearWear.Count + " wear, " + gearTaunts.Count + " taunts");
    }

    string BotNick(System.Random r)
    {
        for (int tries = 0; tries < 40; tries++)
        {
            string s;
            // kind is drawn below ExpRevenge: 0-3 builds a Russian nick, 4-7 a name plus a tail, 8
            // the xX_ form, and anything higher joins two names.
            int kind = r.Next(ExpRevenge);
            if (kind < 4) s = NickRu[r.Next(NickRu.Length)] + NickTailRu[r.Next(NickTailRu.Length)];
            else if (kind < 8) s = NickA[r.Next(NickA.Length)] + NickTail[r.Next(NickTail.Length)];
            else if (kind < 9) s = "xX_" + NickA[r.Next(NickA.Length)] + "_Xx";
            else s = NickA[r.Next(NickA.Length)] + "_" + NickA[r.Next(NickA.Length)];
            s = s.Trim();
            // Names are cut to MoneySurvive characters, and anything shorter than 3 characters is
            // retried.
            if (s.Length > MoneySurvive) s = s.Substring(0, MoneySurvive).Trim();
            if (s.Length < 3) continue;
            if (r.Next(6) == 0 && kind >= 4) s = s.ToLowerInvariant();
            bool taken = false;
            // The name is compared case-insensitively with every connected player.
            foreach (Player pl in byActor.Values) if (string.Equals(pl.Name, s, StringComparison.OrdinalIgnoreCase)) taken = true;
            if (!taken) return s;
        }
        // After 40 clashes the method falls back to a prefix and a 5-digit number, which is not
        // checked for clashes.
        return "Боец " + r.Next(10000, 99999);
    }

    /// <summary>
    /// 50·n·(n−1) gives 0 experience for level 1, 100 for level 2, 300 for level 3 and 600 for
    /// level 4.
    /// </summary>
    static int ExpFor(int n) { return 50 * n * (n - 1); }

    void WritePersona(int id, string nick, int level, System.Random r)
    {
        LoadGear();
        int[] eq = new int[7];
        var owned = new List<int>();
        for (int slot = 1; slot <= 7; slot++)
        {
            var pool = new List<Gear>();
            foreach (Gear cand in gearWeapons) if (cand.Slot == slot && cand.Lvl <= level) pool.Add(cand);
            if (pool.Count == 0) continue;
            // The highest-level weapons come first, so when the draw is below 7 the pick is one of
            // the four best allowed.
            pool.Sort(delegate(Gear a, Gear b) { return b.Lvl.CompareTo(a.Lvl); });
            int pick = r.Next(ExpRevenge) < 7 ? r.Next(Math.Min(4, pool.Count)) : r.Next(pool.Count);
            Gear g = pool[pick];
            // Weapons with id 7 or lower are written as 0 in equip and never added to owned. One
            // time in three the slot is skipped as well, which also leaves 0.
            if (g.Id <= 7 && r.Next(3) == 0) continue;
            eq[slot - 1] = g.Id <= 7 ? 0 : g.Id;
            if (g.Id > 7) owned.Add(g.Id);
        }
        var view = new StringBuilder();
        var wear = new List<int>();
        foreach (string slot in new string[] { "hat", "head", "mask", "gloves", "shirt", "pants", "boots", "backpack", "other" })
        {
            int item = 0;
            // Each wear slot is filled with a chance of 25 + level percent. The view object lists
            // every slot, with 0 when empty.
            if (r.Next(100) < 25 + level)
            {
                var pool = new List<int>();
                foreach (var w in gearWear) if (w.Key == slot && w.Value[1] <= level) pool.Add(w.Value[0]);
                if (pool.Count > 0) { item = pool[r.Next(pool.Count)]; wear.Add(item); }
            }
            if (view.Length > 0) view.Append(',');
            view.Append('"').Append(slot).Append("\":").Append(item);
        }
        int[] taun = new int[3];
        var taunts = new List<int>();
        // Each of the three taunt slots is filled two times in three, while taunts lists each id
        // only once.
        for (int i = 0; i < 3 && gearTaunts.Count > 0; i++)
            if (r.Next(3) > 0)
            {
                taun[i] = gearTaunts[r.Next(gearTaunts.Count)];
                if (!taunts.Contains(taun[i])) taunts.Add(taun[i]);
            }
        // Experience is random within the level's band. At level 3 that is 300 + r.Next(300), so
        // 300..599.
        int exp = ExpFor(level) + r.Next(Math.Max(1, ExpFor(level + 1) - ExpFor(level)));
        int clanIx = r.Next(100) < 18 ? 1 + r.Next(2) : 0;
        var j = new StringBuilder();
        j.Append("{\"id\":").Append(id).Append(",\"name\":").Append(JsonStr(nick))
         .Append(",\"exp\":").Append(exp).Append(",\"money\":").Append(2000 + r.Next(40000))
         .Append(",\"owned\":[").Append(Join(owned)).Append("],\"equip\":[").Append(Join(new List<int>(eq))).Append("]")
         .Append(",\"view\":{").Append(view).Append("},\"wear\":[").Append(Join(wear)).Append("]")
         .Append(",\"taunts\":[").Append(Join(taunts)).Append("],\"taun\":[").Append(Join(new List<int>(taun))).Append("]")
         .Append(",\"enh\":[],\"enhUntil\":{},\"bot\":true");
        if (clanIx > 0)
            j.Append(",\"clan\":").Append(clanIx).Append(",\"clanTag\":\"").Append(clanIx == 1 ? "WOLF" : "RED")
             .Append("\",\"clanArm\":").Append(clanIx == 1 ? 3 : 7);
        j.Append('}');
        try
        {
            string p = Path.Combine(playerStateDir, id.ToString(CultureInfo.InvariantCulture) + ".json");
            // The file is written to .tmp and then moved into place. File.Move throws if the
            // target exists, so the old file is deleted first.
            File.WriteAllText(p + ".tmp", j.ToString(), new UTF8Encoding(false));
            if (File.Exists(p)) File.Delete(p);
            File.Move(p + ".tmp", p);
        }
        catch (Exception e) { Log("bots: persona file failed: " + e.Message); }
    }

    /// <summary>
    /// Joins the ints with commas and no brackets; an empty list gives "".
    /// </summary>
    static string Join(List<int> l)
    {
        StringBuilder s = new StringBuilder();
        for (int i = 0; i < l.Count; i++) { if (i > 0) s.Append(','); s.Append(l[i]); }
        return s.ToString();
    }

    static string JsonStr(string s)
    {
        StringBuilder b = new StringBuilder("\"");
        foreach (char c in s)
        {
            if (c == '"' || c == '\\') b.Append('\\').Append(c);
            else if (c < 32 || c > 126) b.Append("\\u").Append(((int)c).ToString("x4"));
            else b.Append(c);
        }
        return b.Append('"').ToString();
    }

    /// <summary>
    /// A server bot has no network peer and an id in the same 101..199 range InitBots hands out.
    /// </summary>
    static bool IsServerBot(Player p) { return p.Peer == null && p.UserId >= 101 && p.UserId <= 199; }
    int Humans(Room r) { int h = 0; foreach (Player p in byActor.Values) if (p.Room == r && !IsBot(p.UserId)) h++; return h; }
    int Zombies(Room r) { int z = 0; foreach (Player p in byActor.Values) if (p.Room == r && p.Zombie) z++; return z; }
    /// <summary>
    /// Brains that are leaving no longer count towards the room's bots.
    /// </summary>
    int BotsIn(Room r) { int n = 0; foreach (Brain b in brains.Values) if (b.R == r && !b.Leaving) n++; return n; }
}
