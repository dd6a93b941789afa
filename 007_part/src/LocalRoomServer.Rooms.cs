/*
 * Runs the rooms side of a LiteNetLib game server inside a Unity component. It builds permanent
 * rooms per map from mode bitmasks, loads the weapon catalog, spawn points and pickup kits from
 * text files, and handles item pickups, respawns, round ends and per-player results. Update drives
 * everything each frame: it polls the network, whose receive callback unwraps an envelope and
 * passes it to Handle, then ticks each room and writes a status file. The rooms list and the
 * byPeer and byActor dictionaries are shared by all of these paths; a player belongs to a room
 * only through its Room field.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using LiteNetLib;

public partial class LocalRoomServer : MonoBehaviour, INetEventListener
{
    /// <summary>
    /// Returns five display names whose index matches the mode bit AddMapRooms uses: 0 for 1, 1 for
    /// 2, 2 for 4, 3 for 8, 4 for 64. Sniper_night has its own fixed set. Any other map gets a base
    /// name from the switch plus a per-mode suffix. An unlisted map falls back to its own name with
    /// underscores turned to spaces, so "Big_Yard" becomes "Big Yard".
    /// </summary>
    private static string[] MapRoomNames(string map)
    {
        if (map == "Sniper_night")
            return new[] { "Ночная охота", "Снайперская ночь", "Знамя в темноте", "Три высоты", "Ночное заражение" };
        string m;
        switch (map)
        {
            case "Angar": m = "Ангар"; break;
            case "ArenaRing": m = "Форпост"; break;
            case "Arena_well": m = "Перестройполис"; break;
            case "Bit_map": m = "Комиссариат"; break;
            case "Cache": m = "Промзона"; break;
            case "Dedust_map": m = "Контра Сити"; break;
            case "Faccility": m = "Предприятие"; break;
            case "Inferno": m = "Урбан"; break;
            case "LegoTurnament": m = "Рубеж"; break;
            case "ShipConteyner": m = "Монетный двор"; break;
            case "Sniper": m = "Враг у ворот"; break;
            case "TF3_Arena_map": m = "Складчина"; break;
            case "7000": m = "Хоздвор"; break;
            case "Zombi": m = "Зона-Z"; break;
            case "Zombi_2": m = "Индастриал"; break;
            case "Halloween": m = "Хэллоуин"; break;
            default: m = map.Replace('_', ' '); break;
        }
        return new[] { m + ": мясорубка", m + ": стенка на стенку", m + ": знамя", m + ": высоты", m + ": заражение" };
    }

    /// <summary>
    /// Returns a bitmask of the modes a map offers. For example, TF3_Arena_map gives 1+2+8 = 11,
    /// which creates rooms for slots 0, 1 and 3. Maps not listed get 3, meaning modes 1 and 2 only.
    /// </summary>
    private static int MapModes(string map)
    {
        switch (map)
        {
            case "Arena_3lvl": return 1 + 2 + 4 + 8;
            case "TF3_Arena_map": return 1 + 2 + 8;
            case "Sniper":
            case "Sniper_night": return 2 + 8;
            case "LegoTurnament": return 2 + 4;
            case "Zombi":
            case "Zombi_2": return 1 + 64;
            case "Halloween": return 1 + 2 + 64;
            default: return 1 + 2;
        }
    }

    /// <summary>
    /// Adds one permanent room for each bit set in the map's mask. Mode 2 doubles the frag limit,
    /// so 20 becomes 40. Mode 4 uses a fixed limit of 3 and mode 8 uses 100, matching
    /// ObjectiveLimit. Mode 64 gets a frag limit of 0.
    /// </summary>
    private void AddMapRooms(MapData m, string[] names, short timeLimit, short fragLimit)
    {
        int mask = MapModes(m.Name);
        if ((mask & 1) != 0) AddRoom(names[0], 1, timeLimit, fragLimit, true, m);
        if ((mask & 2) != 0) AddRoom(names[1], 2, timeLimit, (short)(fragLimit * 2), true, m);
        if ((mask & 4) != 0)
        {
            // A mode-4 room is created only when both Flags[1] and Flags[2] exist; otherwise the
            // only result is a log line.
            if (m.Flags[1] != null && m.Flags[2] != null) AddRoom(names[2], 4, timeLimit, 3, true, m);
            else Log("map " + m.Name + ": CTF without flag stands");
        }
        if ((mask & 8) != 0)
        {
            if (m.Points.Count > 0) AddRoom(names[3], 8, timeLimit, 100, true, m);
            else Log("map " + m.Name + ": CP without points");
        }
        if ((mask & 64) != 0) AddRoom(names[4], 64, timeLimit, 0, true, m);
    }

    /// <summary>
    /// Places the room on maps[0], so at least one map must be loaded before this overload is
    /// called.
    /// </summary>
    private Room AddRoom(string name, byte mode, short timeLimit, short fragLimit, bool permanent)
    {
        return AddRoom(name, mode, timeLimit, fragLimit, permanent, maps[0]);
    }

    /// <summary>
    /// Start takes the current Now() value, which acts as the round clock. LoadItems fills the
    /// room's own item list before the room joins rooms, so each room numbers its kits from 1000
    /// independently.
    /// </summary>
    private Room AddRoom(string name, byte mode, short timeLimit, short fragLimit, bool permanent, MapData m)
    {
        Room r = new Room();
        r.Name = name;
        r.M = m;
        r.Map = m.Name;
        r.Mode = mode;
        r.TimeLimit = timeLimit;
        r.FragLimit = fragLimit;
        r.Permanent = permanent;
        r.Start = Now();
        LoadItems(r);
        rooms.Add(r);
        return r;
    }

    /// <summary>
    /// Looks for an exact room name first. Failing that, the name's position in RoomAliases maps
    /// 0..3 to modes 1, 2, 4 and 8. Any other position, including -1 when the name is absent, gives
    /// 0 and a null result. For example, the alias at index 2 returns the first permanent mode-4
    /// room in list order.
    /// </summary>
    private Room FindRoom(string name)
    {
        foreach (Room r in rooms)
            if (r.Name == name) return r;
        int slot = Array.IndexOf(RoomAliases, name);
        byte mode = slot == 0 ? (byte)1 : slot == 1 ? (byte)2 : slot == 2 ? (byte)4 : slot == 3 ? (byte)8 : (byte)0;
        if (mode > 0) foreach (Room r in rooms) if (r.Permanent && r.Mode == mode) return r;
        return null;
    }

    /// <summary>
    /// Scans every connected player on each call. It returns a new list, so sends or removals made
    /// while the caller iterates do not disturb the loop.
    /// </summary>
    private IEnumerable<Player> Members(Room r)
    {
        List<Player> l = new List<Player>();
        foreach (Player p in byActor.Values) if (p.Room == r) l.Add(p);
        return l;
    }

    /// <summary>
    /// Counts members with the same scan as Members, but without allocating a list.
    /// </summary>
    private int Online(Room r)
    {
        int n = 0;
        foreach (Player p in byActor.Values) if (p.Room == r) n++;
        return n;
    }

    /// <summary>
    /// Reads one weapon per pipe-separated line, and lines with fewer than 14 columns are skipped.
    /// A malformed number makes Parse throw out of this method, which stops the rest of the load.
    /// When a later line has the same id, it replaces the earlier entry.
    /// </summary>
    private void LoadCatalog(string file)
    {
        if (file == "" || !File.Exists(file)) { Log("no catalog"); return; }
        foreach (string line in File.ReadAllLines(file))
        {
            string[] c = line.Trim().Split('|');
            if (c.Length < 14) continue;
            WeaponDef w = new WeaponDef();
            w.Id = int.Parse(c[0], CultureInfo.InvariantCulture);
            w.SName = c[1];
            w.Type = int.Parse(c[2], CultureInfo.InvariantCulture);
            w.Slot = int.Parse(c[3], CultureInfo.InvariantCulture);
            w.Damage = int.Parse(c[4], CultureInfo.InvariantCulture);
            w.Net = new int[9];
            // Columns 5 through 13 fill Net[0..8]. Each is parsed as a double and rounded, so
            // "12.6" stores 13.
            for (int i = 0; i < 9; i++) w.Net[i] = (int)Math.Round(double.Parse(c[5 + i], CultureInfo.InvariantCulture));
            w.Angle = float.Parse(c[10], CultureInfo.InvariantCulture);
            // Trailing columns (crit and effect, reload steps, bands) are
            // absent on entries from old catalogs
            if (c.Length >= 16)
            {
                w.Crit = int.Parse(c[14], CultureInfo.InvariantCulture);
                w.Effect = int.Parse(c[15], CultureInfo.InvariantCulture);
            }
            if (c.Length >= 18)
            {
                w.ReloadFirst = int.Parse(c[16], CultureInfo.InvariantCulture);
                w.ReloadStep = int.Parse(c[17], CultureInfo.InvariantCulture);
            }
            // Bands is set only when all six columns 18..23 are present. With 18 to 23 columns,
            // Bands stays at its default.
            if (c.Length >= 24)
            {
                w.Bands = new int[6];
                for (int i = 0; i < 6; i++) w.Bands[i] = int.Parse(c[18 + i], CultureInfo.InvariantCulture);
            }
            // Ids of 1000 and above go into the upgraded table with 1000 subtracted, so 1012 is
            // stored as upgraded[12] and never reaches catalog.
            if (w.Id >= 1000)
            {
                w.Id -= 1000;
                upgraded[w.Id] = w;
                continue;
            }
            catalog[w.Id] = w;
        }
    }

    // Upgraded weapon: true when the player has it leased through an unexpired period
    private bool Upgraded(int userId, int weaponId)
    {
        // Reads the player's JSON by plain text search rather than a parser. It finds "upg", then
        // the first '{' after it and the first '}' after that, then the key "weaponId": inside
        // that span. The digits that follow are read as Unix seconds. For example, with
        // "upg":{"12":1700000000}, weapon 12 is upgraded while now is below 1700000000. Any
        // exception yields false.
        try
        {
            string file = Path.Combine(playerStateDir, userId.ToString(CultureInfo.InvariantCulture) + ".json");
            if (playerStateDir == "" || !File.Exists(file)) return false;
            string text = File.ReadAllText(file);
            int upg = text.IndexOf("\"upg\"", StringComparison.Ordinal);
            if (upg < 0) return false;
            // If no '{' follows "upg", body is -1 and the next IndexOf throws; the catch turns
            // that into false.
            int body = text.IndexOf('{', upg), bodyEnd = text.IndexOf('}', body);
            string key = "\"" + weaponId.ToString(CultureInfo.InvariantCulture) + "\":";
            int at = text.IndexOf(key, body, bodyEnd - body, StringComparison.Ordinal);
            if (at < 0) return false;
            // Only an unbroken run of digits is read, so a quoted or negative value leaves an
            // empty string that TryParse rejects.
            int begin = at + key.Length, end = begin;
            while (end < bodyEnd && char.IsDigit(text[end])) end++;
            long expires;
            if (!long.TryParse(text.Substring(begin, end - begin), out expires)) return false;
            // The comparison is strict, so an expiry equal to the current second already counts as
            // expired.
            return expires > (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
        }
        catch { return false; }
    }

    private void LoadSpawns(string file)
    {
        if (file == "" || !File.Exists(file))
        {
            Log("no spawn file");
            return;
        }
        string data = File.ReadAllText(file);
        // each point object is {name, team, x, y, z, yaw}; cut the file on '}'
        string[] parts = data.Split('}');
        // A chunk counts as a point only if it contains "name". A missing or non-numeric x, y, z
        // or yaw makes float.Parse throw and stops the load. The team and source fields become ""
        // when absent.
        for (int n = 0; n < parts.Length; n++)
        {
            string chunk = parts[n];
            if (chunk.IndexOf("\"name\"", StringComparison.Ordinal) < 0) continue;
            SpawnPoint s = new SpawnPoint();
            s.Team = JsonField(chunk, "team");
            s.Source = JsonField(chunk, "source");
            s.X = float.Parse(JsonField(chunk, "x"), CultureInfo.InvariantCulture);
            s.Y = float.Parse(JsonField(chunk, "y"), CultureInfo.InvariantCulture);
            s.Z = float.Parse(JsonField(chunk, "z"), CultureInfo.InvariantCulture);
            s.Yaw = float.Parse(JsonField(chunk, "yaw"), CultureInfo.InvariantCulture);
            spawns.Add(s);
        }
    }

    /// <summary>
    /// Finds the quoted key, skips to the ':', and takes text up to the next ',', newline or '}'.
    /// It then trims spaces and surrounding quotes. For example, "x": 1.5, gives "1.5". Only the
    /// first occurrence counts, a missing key returns "", and a string value containing a comma is
    /// cut at that comma.
    /// </summary>
    private static string JsonField(string chunk, string name)
    {
        int k = chunk.IndexOf("\"" + name + "\"", StringComparison.Ordinal);
        if (k < 0) return "";
        k = chunk.IndexOf(':', k) + 1;
        int e = k;
        while (e < chunk.Length && chunk[e] != ',' && chunk[e] != '\n' && chunk[e] != '}') e++;
        return chunk.Substring(k, e - k).Trim().Trim('"');
    }

    // item file: kit name -> amount on the map; the kits are the map's static pickups, numbered from 1000 as the clients number them
    private void LoadItems(Room r)
    {
        // Uses the room's map item file, or the shared itemsFile when the room has no map.
        string file = r.M != null ? r.M.ItemsFile : itemsFile;
        if (file == "" || !File.Exists(file)) return;
        // Turning braces into commas lets JsonField end values at the old braces and search the
        // whole file as one chunk. The closing quote in the key means "AmmoKit" does not match
        // "AmmoKitSmall".
        string data = File.ReadAllText(file).Replace("{", ",").Replace("}", ",");
        string[] names = { "AmmoKit", "AmmoKitSmall", "HealthKit", "HealthKitSmall", "ArmorKit", "ArmorKitSmall" };
        // Ids run on across kit kinds in the order of names. With AmmoKit 2 and HealthKit 1, the
        // ammo kits are 1000 and 1001 and the health kit is 1002.
        int id = 1000;
        foreach (string n in names)
        {
            int amount;
            if (!int.TryParse(JsonField(data, n), out amount)) continue;
            for (int i = 0; i < amount; i++)
            {
                Item it = new Item();
                it.Id = id++;
                // Ammo kits get type 99, health kits 101 and armor kits 100. Small kits get size 1
                // and full kits size 0.
                it.Type = (byte)(n.StartsWith("Ammo") ? 99 : (n.StartsWith("Health") ? 101 : 100));
                it.Size = (short)(n.EndsWith("Small") ? 1 : 0);
                r.Items.Add(it);
            }
        }
    }

    /// <summary>
    /// Packs an item's id, type, size and active flag under the byte keys used by the respawn
    /// event.
    /// </summary>
    private static Hashtable ItemTable(Item it)
    {
        Hashtable h = new Hashtable();
        h[(byte)75] = it.Id;
        h[(byte)73] = it.Type;
        h[(byte)72] = it.Size;
        h[(byte)76] = it.Active;
        return h;
    }

    /// <summary>
    /// Ignores the request when the player has no room, the room is paused or the player is dead. A
    /// missing item id defaults to 0. A player flagged Zombie can only take type 101.
    /// </summary>
    private void PickItem(Player p, Hashtable data)
    {
        Room r = p.Room;
        if (r == null || r.Paused || !p.Alive) return;
        int id = Convert.ToInt32(Val(data, (byte)2) ?? 0);
        Item it = r.Items.Find(delegate(Item x) { return x.Id == id; });
        if (it == null || !it.Active) return;
        if (p.Zombie && it.Type != 101) return;
        int amount;
        if (it.Type == 101)
        {
            // A small health kit restores half of MaxHealth, rounded up, capped by the missing
            // health. With MaxHealth 100 and Health 80, that is min(50, 20) = 20. At full health
            // the method returns and the kit stays active.
            amount = Math.Min(it.Size == 1 ? (p.MaxHealth + 1) / 2 : p.MaxHealth, p.MaxHealth - p.Health);
            if (amount <= 0) return;
            p.Health += amount;
        }
        else if (it.Type == 100)
        {
            // Energy is capped at 100, so at 100 energy an armor kit is not consumed.
            amount = Math.Min(it.Size == 1 ? 50 : 100, 100 - p.Energy);
            if (amount <= 0) return;
            p.Energy += amount;
        }
        else // ammo box
        {
            // An ammo box adds amount percent of Net[3] to each of slots 0..6, capped at Net[3]
            // minus Loaded. With Net[3] 90, a small box and 30 loaded, it adds 45 but the reserve
            // is capped at 60. Unlike the other kits, an ammo box is consumed even when nothing
            // changes.
            amount = it.Size == 1 ? 50 : 100;
            for (int slot = 0; slot < 7; slot++)
                if (p.Weapons != null && p.Weapons[slot] != null)
                    p.Reserve[slot] = Math.Min(p.Reserve[slot] + p.Weapons[slot].Net[3] * amount / 100,
                        Math.Max(0, p.Weapons[slot].Net[3] - p.Loaded[slot]));
        }
        it.Active = false;
        // The kit comes back 20000 Now() units later, the same units the round code treats as
        // milliseconds.
        it.RespawnAt = Now() + 20000;
        p.DPicks++;
        Hashtable ev = new Hashtable();
        ev[(byte)75] = it.Id;
        ev[(byte)73] = it.Type;
        ev[(byte)72] = it.Size;
        ev[(byte)70] = amount;                                // amount applied
        Log("pick actor " + p.Actor + " item " + it.Id + " type " + it.Type + " amount " + amount + " room " + r.Name);
        // Every member, including the picker, gets the event, tagged with the picker's actor.
        foreach (Player q in Members(r)) Send(q, 93, ev, p.Actor, DeliveryMethod.ReliableOrdered, 0);
    }

    /// <summary>
    /// With all set, every inactive item returns at once, as happens at a new round. Otherwise only
    /// items whose timer has passed return. Each returning item is broadcast separately.
    /// </summary>
    private void RespawnItems(Room r, bool all)
    {
        long now = Now();
        foreach (Item it in r.Items)
        {
            if (it.Active || (!all && now < it.RespawnAt)) continue;
            it.Active = true;
            foreach (Player q in Members(r)) Send(q, 94, ItemTable(it), -1, DeliveryMethod.ReliableOrdered, 0);
        }
    }

    // CTF rooms play to 3 captures, CP rooms to 100 points
    private static int ObjectiveLimit(Room r) { return r.Ctf ? 3 : 100; }

    /// <summary>
    /// Free-for-all rooms score by the best individual kill count. Team rooms score by the higher
    /// team total; with red 12+9 = 21 and blue 18 the score is 21. Objective rooms return
    /// int.MaxValue once either side reaches its objective limit and 0 before that, so CheckRound's
    /// frag comparison fires only on objectives.
    /// </summary>
    private int TopScore(Room r)
    {
        int best = 0, red = 0, blue = 0;
        foreach (Player p in Members(r))
        {
            best = Math.Max(best, p.Kills);
            if (p.Team == 1) red += p.Kills;
            if (p.Team == 2) blue += p.Kills;
        }
        // objective rooms are decided by points
        if (r.Ctf || r.Cp) return Math.Max(r.Obj[1], r.Obj[2]) >= ObjectiveLimit(r) ? int.MaxValue : 0;
        return r.Team ? Math.Max(red, blue) : best;
    }

    private void RoundResults(Room r)
    {
        int best = 0, red = 0, blue = 0;
        foreach (Player p in Members(r))
        {
            best = Math.Max(best, p.Kills);
            if (p.Team == 1) red += p.Kills;
            if (p.Team == 2) blue += p.Kills;
        }
        // objective rooms: winner by captures
        if (r.Ctf || r.Cp)
        {
            red = r.Obj[1];
            blue = r.Obj[2];
        }
        foreach (Player p in Members(r))
        {
            // Zm rooms reward the side stored in ZWinner. Team rooms reward the team with the
            // higher total, and a tie gives no winner. Otherwise everyone tied on the top kill
            // count wins, provided it is above zero.
            bool won = r.Zm ? p.Team == r.ZWinner :
                r.Team ? red != blue && p.Team == (red > blue ? 1 : 2) : best > 0 && p.Kills == best;
            if (won) { p.DWins++; p.DWinMode = r.Mode; Reward(p, ExpWin, 40); }
            else { p.DLosses++; Reward(p, 15, 12); }
            // A player counts as full when they joined within 15000 ms of the round start.
            bool full = p.JoinedAt <= r.Start + 15000;
            int mates = 0;
            int rank = 1;  // 1-based position in the player's group
            // Mates counts same-clan players on the same side. Rank rises for each same-side
            // player with more points, or equal points and more kills, so tied players share a
            // rank.
            foreach (Player o in Members(r))
            {
                if (o == p) continue;
                if (p.Clan > 0 && o.Clan == p.Clan && (!r.Team || o.Team == p.Team)) mates++;
                if ((!r.Team || o.Team == p.Team) && (o.Points > p.Points || (o.Points == p.Points && o.Kills > p.Kills))) rank++;
            }
            // In mode 2 each listed enhancement adds 5 percent of RoundExp. With 211 and 216 and
            // RoundExp 200, the bonus is 10 percent, so 20 exp. Clan treasury gains 5 or 10
            // percent of RoundMoney.
            if (r.Mode == 2)
            {
                int bonus = 0;
                if (p.Enh.Contains(211) && full) bonus += 5;
                if (p.Enh.Contains(212) && won) bonus += 5;
                if (p.Enh.Contains(215) && mates + 1 >= 5) bonus += 5;
                if (p.Enh.Contains(216)) bonus += 5;
                if (bonus > 0) { int extra = p.RoundExp * bonus / 100; p.DExp += extra; }
                if (p.Clan > 0 && p.Enh.Contains(214)) p.ClanTreasury += p.RoundMoney * 5 / 100;
                if (p.Clan > 0 && won && p.Enh.Contains(217)) p.ClanTreasury += p.RoundMoney * 10 / 100;
            }
            StringBuilder j = new StringBuilder();
            j.Append("{\"won\":").Append(won ? 1 : 0)
                .Append(",\"k\":").Append(p.Kills).Append(",\"hs\":").Append(p.RHeads)
                .Append(",\"hi\":").Append(p.RHits).Append(",\"as\":").Append(p.RAssists)
                .Append(",\"cl\":").Append(p.RClose).Append(",\"s4\":").Append(p.RStreak4).Append(",\"s5\":").Append(p.RStreak5)
                .Append(",\"full\":").Append(full ? 1 : 0).Append(",\"rank\":").Append(rank)
                .Append(",\"mates\":").Append(mates)
                .Append(",\"mode\":").Append(r.Mode).Append(",\"map\":\"").Append(r.Map)
                .Append("\",\"sec\":").Append((int)((Now() - Math.Max(r.Start, p.JoinedAt)) / 1000))
                .Append(",\"kc\":{");
            bool first = true;
            foreach (KeyValuePair<string, int> kv in p.RClassKills)
            {
                if (!first) j.Append(',');
                first = false;
                j.Append('"').Append(kv.Key).Append("\":").Append(kv.Value);
            }
            j.Append("},\"hc\":{");
            first = true;
            foreach (KeyValuePair<string, int> kv in p.RClassHeads)
            {
                if (!first) j.Append(',');
                first = false;
                j.Append('"').Append(kv.Key).Append("\":").Append(kv.Value);
            }
            j.Append("}}");
            p.RoundJson = j.ToString();
        }
        BroadcastScore(r);
        foreach (Player p in Members(r)) FlushProgress(p);
    }

    // every 60 s of play: seconds played and a small reward
    private void TickProgress()
    {
        foreach (Player p in byActor.Values)
        {
            if (!p.InRoom || p.Room.Paused) continue;
            // Frame time accumulates per player in active rooms. The while loop pays once for
            // every full 60 s, even when one frame covers several.
            p.SecondsCarry += Time.deltaTime;
            while (p.SecondsCarry >= 60f)
            {
                p.SecondsCarry -= 60f;
                p.DSeconds += 60;
                Reward(p, 3, 1);
            }
        }
        // Every 10 s of real time, progress is flushed for all connected players, including those
        // outside a room.
        if (Time.realtimeSinceStartup < nextFlush) return;
        nextFlush = Time.realtimeSinceStartup + 10f;
        foreach (Player p in byActor.Values) FlushProgress(p);
    }

    /// <summary>
    /// A paused room waits for NextRoundAt, then resets player round stats, restores all items and
    /// objectives, and sends the new start time. A running room ends when time or score runs out.
    /// It then pauses for Intermission, computes results and sends the results event.
    /// </summary>
    private void CheckRound(Room r)
    {
        long now = Now();
        bool any = Online(r) > 0;
        if (r.Paused)
        {
            if (now < r.NextRoundAt) return;
            r.Paused = false;
            r.Start = now;
            foreach (Player p in Members(r))
            {
                p.Kills = 0;
                p.Deaths = 0;
                p.Points = 0;
                p.Damage = 0;
                p.RoundMoney = 0;
                ResetRound(p);
                p.Zombie = false;
                p.ZOut = false;
                p.ZClass = 0;
            }
            if (r.Zm) { r.ZWinner = 0; r.ZPhase = 0; }
            Log("new round in " + r.Name);
            RespawnItems(r, true);
            ResetObjectives(r);
            // round start time
            Hashtable ev = new Hashtable();
            ev[(byte)95] = r.Start;
            foreach (Player p in Members(r)) Send(p, 91, ev, p.Actor, DeliveryMethod.ReliableOrdered, 0);
            BroadcastScore(r);
            return;
        }
        // While a room is empty its start keeps moving to now, so the time limit only counts down
        // with players present.
        if (!any) { r.Start = now; return; }
        int score = TopScore(r);
        // TimeLimit is in minutes, so 10 gives 600000 ms. A Zm round ends when a winner is set, or
        // at phase 4 once time is up.
        bool over = r.Zm ?
            r.ZWinner != 0 || (r.ZPhase == 4 && now >= r.Start + r.TimeLimit * 60000L) :
            now >= r.Start + r.TimeLimit * 60000L || score >= r.FragLimit;
        if (!over) return;
        if (r.Zm)
        {
            // When no winner was set, side 2 wins if AliveSide(r, false) reports more than zero,
            // otherwise side 1.
            if (r.ZWinner == 0) r.ZWinner = AliveSide(r, false) > 0 ? 2 : 1;
            SendZPhase(r, 1);
            if (r.ZWinner == 2)
                foreach (Player p in Members(r))
                    if (p.Alive && !p.Zombie) Reward(p, 40, MoneySurvive);
            Log("zombie match over in " + r.Name + ": " + (r.ZWinner == 2 ? "survivors" : "infected") + " win");
        }
        r.Paused = true;
        r.NextRoundAt = now + Intermission;
        Log("round over in " + r.Name + " (score " + score + "), next round in " + Intermission + " ms");
        Hashtable res = new Hashtable();
        res[(byte)95] = r.Start;
        // Results are computed before the loop marks everyone dead. The Zm survivor reward above
        // also runs while Alive still holds.
        RoundResults(r);
        foreach (Player p in Members(r))
        {
            p.Alive = false;
            Send(p, 92, res, p.Actor, DeliveryMethod.ReliableOrdered, 0);
        }
    }

    /// <summary>
    /// PollEvents runs the LiteNetLib callbacks on this Unity thread, before the ticks below run.
    /// </summary>
    private void Update()
    {
        if (net == null) return;
        net.PollEvents();
        if (refusedAt.Count > 0)
        {
            // Refused peers are disconnected 0.5 s after being recorded. They are gathered first
            // because removing entries while enumerating the dictionary would throw.
            List<NetPeer> expired = new List<NetPeer>();
            foreach (KeyValuePair<NetPeer, float> pair in refusedAt)
                if (Time.realtimeSinceStartup - pair.Value > 0.5f) expired.Add(pair.Key);
            foreach (NetPeer peer in expired)
            {
                refusedAt.Remove(peer);
                try { peer.Disconnect(); } catch { }
            }
        }
        TickProgress();
        TickDots();
        PollModeration();
        ApplyModeration();
        TickBots();
        DrainProgressEvents();
        if (master != null) master.Poll();
        // Iterating a copy lets the loop remove empty non-permanent rooms safely. Such a room is
        // removed only after its checks have run for that frame.
        foreach (Room r in rooms.ToArray())
        {
            CheckRound(r);
            TickZombie(r);
            TickVotes(r);
            TickObjectives(r);
            if (!r.Paused) RespawnItems(r, false);
            if (!r.Permanent && Online(r) == 0)
            {
                rooms.Remove(r);
                Log("room removed " + r.Name);
            }
        }
        // Every 2 s, each player in a room gets the server's Now() under key 1.
        if (Time.realtimeSinceStartup >= nextSync)
        {
            nextSync = Time.realtimeSinceStartup + 2f;
            foreach (Player p in byActor.Values)
            {
                if (!p.InRoom) continue;
                Hashtable ev = new Hashtable();
                ev[1] = Now();
                Send(p, 555, ev, -1, DeliveryMethod.ReliableOrdered, 0);
            }
        }
        if (statusFile != "" && Time.realtimeSinceStartup >= nextStatus)
        {
            nextStatus = Time.realtimeSinceStartup + 1f;
            WriteStatus();
        }
    }

    // Live snapshot for the server dashboard: single-file JSON replaced once a second
    private void WriteStatus()
    {
        try
        {
            StringBuilder j = new StringBuilder();
            // Here cpu is cpuLoad times 100, rounded, so 0.376 gives 38.
            j.Append("{\"server\":true,\"port\":").Append(port).Append(",\"time\":").Append(Now())
                .Append(",\"cpu\":").Append(Math.Round(cpuLoad * 100).ToString(CultureInfo.InvariantCulture))
                .Append(",\"botsMax\":").Append(botsMax);
            j.Append(",\"rooms\":[");
            for (int i = 0; i < rooms.Count; i++)
            {
                if (i > 0) j.Append(',');
                j.Append("{\"name\":").Append(JsonStr(rooms[i].Name)).Append(",\"map\":\"").Append(rooms[i].Map)
                    .Append("\",\"mode\":").Append(rooms[i].Mode)
                    .Append(",\"online\":").Append(Online(rooms[i]))
                    .Append(",\"paused\":").Append(rooms[i].Paused ? "true" : "false").Append('}');
            }
            j.Append("],\"players\":[");
            bool first = true;
            foreach (Player p in byActor.Values)
            {
                if (!first) j.Append(',');
                first = false;
                j.Append("{\"actor\":").Append(p.Actor).Append(",\"user\":").Append(p.UserId)
                    .Append(",\"room\":").Append(JsonStr(p.InRoom ? p.Room.Name : ""))
                    .Append(",\"alive\":").Append(p.Alive ? "true" : "false")
                    .Append(",\"team\":").Append(p.Team).Append(",\"health\":").Append(p.Health)
                    .Append(",\"kills\":").Append(p.Kills).Append(",\"deaths\":").Append(p.Deaths)
                    .Append(",\"moves\":").Append(p.Moves)
                    .Append(",\"shots\":").Append(p.Shots).Append(",\"hits\":").Append(p.Hits)
                    .Append(",\"reloads\":").Append(p.Reloads)
                    .Append(",\"x\":").Append(p.X.ToString("0.00", CultureInfo.InvariantCulture))
                    .Append(",\"y\":").Append(p.Y.ToString("0.00", CultureInfo.InvariantCulture))
                    .Append(",\"z\":").Append(p.Z.ToString("0.00", CultureInfo.InvariantCulture)).Append('}');
            }
            j.Append("]}");
            File.WriteAllText(statusFile, j.ToString());
        }
        catch (Exception e) { Log("status: " + e.Message); }
    }

    /// <summary>
    /// Unity calls this when the component is destroyed; it stops the network manager and the
    /// master connection.
    /// </summary>
    private void OnDestroy()
    {
        if (net != null) net.Stop();
        if (master != null) master.Stop();
    }

    public void OnConnectionRequest(ConnectionRequest request)
    {
        // During the closingUntil window the request is neither accepted nor rejected, only
        // logged.
        if (Time.realtimeSinceStartup < closingUntil)
        {
            // held while the server restarts
            Log("connection request " + request.RemoteEndPoint + " held: restarting");
            return;
        }
        // AcceptIfKey accepts only a matching key and returns null otherwise.
        NetPeer peer = request.AcceptIfKey(ConnectionKey);
        Log("connection request " + request.RemoteEndPoint + " accepted=" + (peer != null));
    }

    public void OnPeerConnected(NetPeer peer)
    {
        Player p = new Player();
        p.Peer = peer;
        // Actor numbers only increase, so they are not reused while the process runs. The new
        // player is in no room until Handle places them.
        p.Actor = nextActor++;
        byPeer[peer] = p;
        byActor[p.Actor] = p;
        Log("peer connected actor=" + p.Actor);
    }

    public void OnPeerDisconnected(NetPeer peer, DisconnectInfo info)
    {
        Player p;
        // Peers that never registered are ignored.
        if (!byPeer.TryGetValue(peer, out p)) return;
        Room r = p.Room;
        // Progress is flushed and the room captured before the maps are cleared. Because the
        // player is already out of byActor, Members excludes them from the departure event.
        FlushProgress(p);
        byPeer.Remove(peer);
        byActor.Remove(p.Actor);
        Log("peer disconnected actor=" + p.Actor + " reason=" + info.ToString());
        if (r != null) foreach (Player o in Members(r)) Send(o, 106, new Hashtable(), p.Actor, DeliveryMethod.ReliableOrdered, 0);
    }

    public void OnNetworkError(IPEndPoint endPoint, SocketError error)
    {
        Log("network error " + endPoint + " " + error);
    }

    public void OnNetworkReceiveUnconnected(IPEndPoint endPoint, NetPacketReader reader, UnconnectedMessageType type)
    {
        // Unconnected packets are dropped; recycling returns the reader to LiteNetLib's pool.
        reader.Recycle();
    }
    public void OnNetworkLatencyUpdate(NetPeer peer, int latency) { }

    /// <summary>
    /// The bytes are copied out before Recycle because the reader goes back to the pool. The first
    /// byte is the type passed to Protocol.Deserialize, and a valid message is a table with the
    /// code under 244 and the data under 245. Missing data becomes an empty table. Any exception is
    /// logged and the peer stays connected.
    /// </summary>
    public void OnNetworkReceive(NetPeer peer, NetPacketReader reader, byte channel, DeliveryMethod method)
    {
        byte[] raw = reader.GetRemainingBytes();
        reader.Recycle();
        Player p;
        if (!byPeer.TryGetValue(peer, out p)) return;
        try
        {
            MemoryStream m = new MemoryStream(raw);
            byte type = (byte)m.ReadByte();
            Hashtable h = Protocol.Deserialize(m, type) as Hashtable;
            if (h == null || !h.ContainsKey(244))
            {
                Log("actor " + p.Actor + " sent non-envelope type=" + type);
                return;
            }
            int code = Convert.ToInt32(h[244]);
            Hashtable data = h[245] as Hashtable ?? new Hashtable();
            Handle(p, code, data, method);
        }
        catch (Exception e) { Log("receive error actor=" + p.Actor + ": " + e); }
    }
}
