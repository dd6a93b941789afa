/*
 * Builds the byte-keyed Hashtable payloads this server sends to clients, and runs the spawn, ammo
 * and shot-relay steps that use them. On join, SendGameState assembles PlayerState for every
 * member along with the items, ScoreTable, objectives and ServerConfig. SpawnPlayer resets health
 * and ammo through Loadout and ResetAmmo, picks a spawn point, caches SpawnData in p.Spawn and
 * broadcasts it. In zombie rooms, shot handling shares the zmHeld list: ZmHold fills it, RelayShot
 * leaves those players out, and ZmFlush later sends them the held message and empties the list.
 * ZmPush sends a modified hit to one victim and records a zmProbe entry, which ZmProbe later reads
 * to log how far the victim moved along the push.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

public partial class LocalRoomServer
{
    /// <summary>
    /// Builds a seven-slot weapon array in which index i holds slot i+1. A stored id is used only
    /// if it is nonzero, is in catalog, and its def's Slot equals i+1; otherwise the catalog entry
    /// keyed by the slot number is used, so a stored 0 at index 2 falls back to catalog[3]. If
    /// neither lookup hits, the slot stays null. ReadEquip must return at least seven entries.
    /// </summary>
    private WeaponDef[] Loadout(Player p)
    {
        int[] array = ReadEquip(p.UserId);
        WeaponDef[] array2 = new WeaponDef[7];
        for (int i = 0; i < 7; i++)
        {
            if (array[i] != 0 && catalog.TryGetValue(array[i], out var value) && value.Slot == i + 1)
            {
                WeaponDef value2;
                // The upgraded def replaces the base def only when the upgraded map has this id
                // and Upgraded confirms this user owns the upgrade.
                array2[i] = (upgraded.TryGetValue(value.Id, out value2) && Upgraded(p.UserId, value.Id)) ? value2 : value;
            }
            else if (catalog.TryGetValue(i + 1, out value))
            {
                array2[i] = value;
            }
        }
        return array2;
    }

    /// <summary>
    /// Copies the def into a byte-keyed table, taking Net indexes 0 to 8 except index 5, whose key
    /// carries Angle instead. When p is null the raw def values are sent; otherwise three keys are
    /// overwritten with values adjusted for the player's abilities.
    /// </summary>
    private static Hashtable WeaponTable(WeaponDef w, Player p)
    {
        Hashtable hashtable = new Hashtable();
        hashtable[(byte)80] = w.Id;
        hashtable[(byte)99] = w.SName;
        hashtable[(byte)98] = w.Type;
        hashtable[(byte)92] = w.Net[0];
        hashtable[(byte)97] = w.Net[1];
        hashtable[(byte)90] = w.Net[2];
        hashtable[(byte)91] = w.Net[3];
        hashtable[(byte)96] = w.Net[4];
        hashtable[(byte)95] = w.Angle;
        hashtable[(byte)94] = w.Net[6];
        hashtable[(byte)93] = w.Net[7];
        hashtable[(byte)87] = w.Net[8];
        if (p != null)
        {
            // Key 94 is scaled by 100/(100+rate) and rounded. For example, Net[6]=50 with rate 25
            // gives 5000/125 = 40. A rate of zero or less, or a non-positive Net[6], leaves the
            // raw value in place.
            int num = AbilityRate[p.Abil[5]];
            if (num > 0 && w.Net[6] > 0) hashtable[(byte)94] = (int)Math.Round((double)(w.Net[6] * 100) / (double)(100 + num));
            hashtable[(byte)91] = MaxReserve(w, p);
            // A non-positive Net[8] passes through unchanged; otherwise Abil[10] is subtracted
            // with a floor of 1, so 3 minus 5 gives 1.
            hashtable[(byte)87] = ((w.Net[8] <= 0) ? w.Net[8] : Math.Max(1, w.Net[8] - p.Abil[10]));
        }
        // The reload keys are present only when ReloadFirst is positive, and key 101 also needs a
        // positive ReloadStep.
        if (w.ReloadFirst > 0)
        {
            hashtable[(byte)100] = w.ReloadFirst;
            if (w.ReloadStep > 0) hashtable[(byte)101] = w.ReloadStep;
        }
        return hashtable;
    }

    /// <summary>
    /// Starts from Enemy.EnemyStats and edits the nested table stored under key 96, which must be a
    /// Hashtable or the cast fails. Keys 4, 5, 6 and 8 are stripped so that the clan data is
    /// rebuilt from the user's own records. For registered users (UserId &gt; 0), this also
    /// refreshes p.Name, p.KnownLevel and p.Clan as side effects; guests get Clan 0 and no level
    /// key.
    /// </summary>
    private Hashtable PlayerState(Player p)
    {
        if (p.UserId > 0) p.Name = ReadName(p.UserId);
        Hashtable hashtable = Enemy.EnemyStats(p.Name, p.UserId);
        Hashtable hashtable2 = (Hashtable)hashtable[(byte)96];
        hashtable2.Remove((byte)6);
        hashtable2.Remove((byte)8);
        hashtable2.Remove((byte)5);
        hashtable2.Remove((byte)4);
        if (p.UserId > 0)
        {
            p.KnownLevel = LevelOf(p.UserId);
            hashtable2[(byte)76] = p.KnownLevel;
        }
        int num2 = (p.Clan = ((p.UserId > 0) ? ReadInt(p.UserId, "clan", 0) : 0));
        if (num2 > 0)
        {
            hashtable2[(byte)8] = num2;
            hashtable2[(byte)6] = ReadString(p.UserId, "clanTag", "");
            hashtable2[(byte)5] = ReadInt(p.UserId, "clanArm", 1);
        }
        else if (p.UserId > 0 && ReadInt(p.UserId, "team", 0) == 1)
        {
            hashtable2[(byte)6] = "\u041a\u041e\u041c\u0410\u041d\u0414\u0410";
        }
        ApplyAbilities(p, hashtable2);
        // An existing weapon array is reused, so the table reflects the loadout from the last
        // spawn rather than any later equipment change.
        if (p.Weapons == null) p.Weapons = Loadout(p);
        Dictionary<int, Hashtable> dictionary = new Dictionary<int, Hashtable>();
        // Keys are slot indexes 0 to 6. Empty slots are skipped, and the whole key is left out
        // when no slot has a weapon; wear and taunts follow the same omit-when-empty rule.
        for (int i = 0; i < 7; i++)
        {
            if (p.Weapons[i] != null) dictionary[i] = WeaponTable(p.Weapons[i], p);
        }
        if (dictionary.Count > 0) hashtable2[(byte)94] = dictionary;
        Dictionary<int, Hashtable> dictionary2 = Wear(p);
        if (dictionary2.Count > 0) hashtable2[(byte)30] = dictionary2;
        Dictionary<int, int> dictionary3 = ReadTaunts(p.UserId);
        if (dictionary3.Count > 0) hashtable2[(byte)106] = dictionary3;
        // The team goes on the outer table, not on the nested stats table.
        hashtable[(byte)239] = p.Team;
        return hashtable;
    }

    /// <summary>
    /// One scoreboard row per player; key 32 is always sent as 0.
    /// </summary>
    private Hashtable ScoreEntry(Player p)
    {
        Hashtable hashtable = new Hashtable();
        hashtable[(byte)239] = p.Team;
        hashtable[(byte)69] = p.Kills;
        hashtable[(byte)68] = p.Deaths;
        hashtable[(byte)67] = p.Points;
        hashtable[(byte)32] = 0;
        hashtable[(byte)102] = p.RoundExp;
        hashtable[(byte)247] = p.Damage;
        return hashtable;
    }

    /// <summary>
    /// Players with a negative team are left out of both the rows and the totals. Team totals are
    /// the sums of Points, so team-1 players with 10 and 5 points give 15. In CTF or control-point
    /// rooms, the totals are replaced by r.Obj[1] and r.Obj[2]. The team section is added only for
    /// team rooms.
    /// </summary>
    private Hashtable ScoreTable(Room r)
    {
        Hashtable hashtable = new Hashtable();
        int num = 0;
        int num2 = 0;
        foreach (Player item in Members(r))
        {
            if (item.Team >= 0) hashtable[item.Actor] = ScoreEntry(item);
            if (item.Team == 1) num += item.Points;
            if (item.Team == 2) num2 += item.Points;
        }
        if (r.Ctf || r.Cp)
        {
            num = r.Obj[1];
            num2 = r.Obj[2];
        }
        Hashtable hashtable2 = new Hashtable();
        hashtable2[(byte)89] = 0;
        hashtable2[(byte)88] = hashtable;
        if (r.Team)
        {
            Hashtable hashtable3 = new Hashtable();
            Hashtable hashtable4 = new Hashtable();
            hashtable4[(byte)67] = num;
            hashtable3[(byte)1] = hashtable4;
            Hashtable hashtable5 = new Hashtable();
            hashtable5[(byte)67] = num2;
            hashtable3[(byte)2] = hashtable5;
            hashtable2[(byte)87] = hashtable3;
        }
        return hashtable2;
    }

    /// <summary>
    /// Sends a joining player one snapshot (code 84) holding its own state, every other member's
    /// state keyed by actor, items, scores and objective state. Code 197 follows with the config,
    /// then one code 100 spawn message for each other member who is alive and already has a cached
    /// Spawn.
    /// </summary>
    private void SendGameState(Player p)
    {
        Room room = p.Room;
        Hashtable hashtable = PlayerState(p);
        hashtable[(byte)97] = p.Actor;
        hashtable[(byte)77] = room.Paused;
        hashtable[(byte)95] = room.Start;
        Hashtable hashtable2 = new Hashtable();
        foreach (Player member in Members(room))
        {
            if ((object)member != p)
            {
                hashtable2[member.Actor] = PlayerState(member);
            }
        }
        hashtable[(byte)99] = hashtable2;
        Hashtable hashtable3 = new Hashtable();
        foreach (Item item in room.Items)
        {
            hashtable3[item.Id] = ItemTable(item);
        }
        hashtable[(byte)80] = hashtable3;
        hashtable[(byte)88] = ScoreTable(room);
        if (room.Ctf)
        {
            // Objectives are built lazily. The null check is repeated because the flags or points
            // may still be absent afterwards, in which case the key is simply not sent. Flag
            // tables use indexes 1 and 2.
            if (room.Flags == null) ResetObjectives(room);
            if (room.Flags != null)
            {
                Hashtable hashtable5 = new Hashtable();
                for (int num2 = 1; num2 <= 2; num2++)
                {
                    hashtable5[num2] = FlagTable(room.Flags[num2]);
                }
                hashtable[(byte)79] = hashtable5;
            }
        }
        if (room.Cp)
        {
            if (room.Points == null) ResetObjectives(room);
            if (room.Points != null)
            {
                Hashtable hashtable6 = new Hashtable();
                foreach (CPoint point in room.Points)
                {
                    hashtable6[(int)point.Index] = PointTable(point);
                }
                hashtable[(byte)78] = hashtable6;
            }
        }
        if (room.Zm)
        {
            Hashtable hashtable7 = new Hashtable();
            // A ZPhase of 0 is reported as 2.
            hashtable7[(byte)51] = (room.ZPhase == 0) ? (byte)2 : room.ZPhase;
            hashtable[(byte)51] = hashtable7;
        }
        Send(p, 84, hashtable, p.Actor, DeliveryMethod.ReliableUnordered, 0);
        Send(p, 197, ServerConfig(p), p.Actor, DeliveryMethod.ReliableUnordered, 0);
        foreach (Player member2 in Members(room))
        {
            if ((object)member2 != p && member2.Alive && member2.Spawn != null)
            {
                Send(p, 100, SpawnData(member2), member2.Actor, DeliveryMethod.ReliableUnordered, 0);
            }
        }
    }

    /// <summary>
    /// Mostly fixed tables. Only key 3 (user id), key 21 and key 29 depend on the player. Key 21
    /// uses PowerOf for registered users and 1 for guests, floored at 1.
    /// </summary>
    private Hashtable ServerConfig(Player p)
    {
        Hashtable hashtable = new Hashtable();
        hashtable[(byte)1] = false;
        hashtable[(byte)3] = p.UserId;
        hashtable[(byte)7] = true;
        hashtable[(byte)8] = true;
        hashtable[(byte)10] = true;
        hashtable[(byte)9] = new int[12]
        {
            5, 1, 14, 1, 21, 2, 38, 3, 106, 1,
            109, 1
        };
        hashtable[(byte)14] = new int[4] { 1, 300, 8, 1 };
        hashtable[(byte)24] = new int[48]
        {
            6, -1, 3000, -1, 15, -1, 3000, -1, 22, -1,
            3000, -1, 43, -1, 3000, -1, 44, 18000, 500, 500,
            45, 18000, 1350, 2025, 46, 18000, 900, -1, 59, -1,
            2500, 2500, 63, -1, 2850, -1, 64, -1, 2850, -1,
            100, -1, 2850, -1, 104, -1, 2850, -1
        };
        hashtable[(byte)25] = new int[6] { 44, 1000000, 45, 1000000, 46, 1000000 };
        hashtable[(byte)23] = new int[6] { 44, 8, 45, 8, 46, 8 };
        hashtable[(byte)20] = new int[3] { 45, 0, 3 };
        hashtable[(byte)27] = 250;
        hashtable[(byte)21] = new int[2] { Math.Max(1, (p.UserId > 0) ? PowerOf(p) : 1), 10 };
        // Guests and users above level 3 get the first array. A registered user at level 2, for
        // example, gets {1,1,1,100,0,0,0,0}.
        hashtable[(byte)29] = ((p.UserId <= 0 || LevelOf(p.UserId) > 3) ? new int[8] { 1, 1, 1, 25, 20, 20, 20, 15 } : new int[8] { 1, 1, 1, 100, 0, 0, 0, 0 });
        return hashtable;
    }

    /// <summary>
    /// Position and yaw are nested under key 237. Key 10 carries ZClass only for zombies and 0
    /// otherwise. SpawnPlayer caches the result in p.Spawn, so SendGameState resends the spawn-time
    /// position, not the current one.
    /// </summary>
    private Hashtable SpawnData(Player p)
    {
        Hashtable hashtable = new Hashtable();
        hashtable[(byte)1] = p.X;
        hashtable[(byte)2] = p.Y;
        hashtable[(byte)3] = p.Z;
        hashtable[(byte)7] = p.Yaw;
        Hashtable hashtable2 = new Hashtable();
        hashtable2[(byte)237] = hashtable;
        hashtable2[(byte)239] = p.Team;
        hashtable2[(byte)100] = p.Health;
        hashtable2[(byte)99] = p.Energy;
        hashtable2[(byte)10] = (p.Zombie ? p.ZClass : ((byte)0));
        return hashtable2;
    }

    /// <summary>
    /// Resolves the team first. Zombie rooms force 1 for zombies and 2 for everyone else, ignoring
    /// the request. Team rooms replace a request outside 1 to 2 with the previous team if it is at
    /// least 1, otherwise 1; a request of 0 with p.Team 2 gives 2. Other rooms turn negative
    /// requests into 0.
    /// </summary>
    private void SpawnPlayer(Player p, short team)
    {
        Room room = p.Room;
        if (room.Zm)
        {
            team = (short)(p.Zombie ? 1 : 2);
        }
        else if (room.Team)
        {
            if (team < 1 || team > 2) team = ((p.Team >= 1) ? p.Team : ((short)1));
        }
        else if (team < 0) team = 0;
        p.Team = team;
        p.Alive = true;
        p.Health = p.MaxHealth;
        // Energy is the ability armor plus the set's armor, capped at 100. Zombies then override
        // health with ZombieHealth and energy with 0.
        p.Energy = Math.Min(100, AbilityArmor[p.Abil[1]] + ((p.Set != null) ? p.Set.Armor : 0));
        p.SpawnedAt = Now();
        p.LastZone = 0;
        if (room.Zm && p.Zombie)
        {
            p.Health = ZombieHealth(p);
            p.Energy = 0;
        }
        // The loadout is rebuilt on every spawn, so equipment changes take effect here, and
        // ResetAmmo refills against the new weapons.
        p.Weapons = Loadout(p);
        ResetAmmo(p);
        List<SpawnPoint> list = new List<SpawnPoint>();
        // Candidate points match the "-local-spawn-group" argument when one is given, otherwise
        // the team number as an invariant string. The map's spawns are used if the room's map has
        // any, otherwise the server-wide list. If nothing matches, every point becomes a
        // candidate.
        string text = RecoveryBootstrap.Argument("-local-spawn-group", ((int)team).ToString(CultureInfo.InvariantCulture));
        List<SpawnPoint> list2 = ((room.M != null && room.M.Spawns.Count > 0) ? room.M.Spawns : spawns);
        foreach (SpawnPoint current in list2)
        {
            if (current.Team == text) list.Add(current);
        }
        if (list.Count == 0) list.AddRange(list2);
        // Bots are limited to points whose Source is "map", but only when there is more than one
        // candidate and at least one such point exists.
        if (IsBot(p.UserId) && list.Count > 1)
        {
            List<SpawnPoint> list3 = list.FindAll((SpawnPoint s) => s.Source == "map");
            if (list3.Count > 0) list = list3;
        }
        // With no candidates at all, the player keeps its previous coordinates.
        if (list.Count > 0)
        {
            List<Player> foes = new List<Player>();
            foreach (Player member in Members(room))
            {
                if ((object)member != p && member.Alive && (!room.Team || member.Team != team)) foes.Add(member);
            }
            // Only with foes present, more than one candidate and no spawn-group override,
            // candidates are sorted by distance to the nearest foe, farthest first. The farthest
            // third is kept, with at least one, so 7 candidates leave 2 and 2 leave 1. One is then
            // picked at random.
            if (foes.Count > 0 && list.Count > 1 && RecoveryBootstrap.Argument("-local-spawn-group", "") == "")
            {
                list.Sort((SpawnPoint a, SpawnPoint b) => NearestFoe(b, foes).CompareTo(NearestFoe(a, foes)));
                list = list.GetRange(0, Math.Max(1, list.Count / 3));
            }
            SpawnPoint spawnPoint = list[rng.Next(list.Count)];
            p.X = spawnPoint.X;
            p.Y = spawnPoint.Y;
            p.Z = spawnPoint.Z;
            p.Yaw = spawnPoint.Yaw;
        }
        // The snapshot is cached before the broadcast, which goes to every member, including the
        // spawned player, and is followed by a score update.
        p.Spawn = SpawnData(p);
        Log("spawn actor " + p.Actor + " team " + (int)team + " room " + room.Name + " at " + p.X + "," + p.Y + "," + p.Z);
        foreach (Player member2 in Members(room))
        {
            Send(member2, 100, p.Spawn, p.Actor, DeliveryMethod.ReliableUnordered, 0);
        }
        BroadcastScore(room);
    }

    /// <summary>
    /// Returns the squared distance to the closest foe, which is enough for ordering. The result is
    /// float.MaxValue when the list is empty.
    /// </summary>
    private static float NearestFoe(SpawnPoint s, List<Player> foes)
    {
        float num = float.MaxValue;
        foreach (Player foe in foes)
        {
            float num2 = foe.X - s.X;
            float num3 = foe.Y - s.Y;
            float num4 = foe.Z - s.Z;
            float num5 = num2 * num2 + num3 * num3 + num4 * num4;
            if (num5 < num) num = num5;
        }
        return num;
    }

    /// <summary>
    /// Clip stores the magazine size Net[0], Loaded starts full, and Reserve is MaxReserve minus
    /// one magazine, floored at 0, so 120 and 30 give 90. Slots without a weapon are zeroed.
    /// </summary>
    private void ResetAmmo(Player p)
    {
        if (p.Weapons == null) p.Weapons = Loadout(p);
        for (int i = 0; i < 7; i++)
        {
            p.Clip[i] = 0;
            p.Loaded[i] = 0;
            p.Reserve[i] = 0;
            WeaponDef weaponDef = p.Weapons[i];
            if (weaponDef != null)
            {
                p.Clip[i] = weaponDef.Net[0];
                p.Loaded[i] = p.Clip[i];
                p.Reserve[i] = Math.Max(0, MaxReserve(weaponDef, p) - p.Clip[i]);
            }
        }
    }

    /// <summary>
    /// Moves the smaller of the missing rounds and the reserve into the magazine; clip 30, loaded
    /// 12 and reserve 10 give loaded 22 and reserve 0. Out-of-range slots are ignored. The counter
    /// and the code 96 reply go out even when nothing moved, so the client always receives the
    /// current counts.
    /// </summary>
    private void Reload(Player p, int slot)
    {
        if (slot >= 0 && slot < 7)
        {
            int num = Math.Min(p.Clip[slot] - p.Loaded[slot], p.Reserve[slot]);
            if (num > 0)
            {
                p.Loaded[slot] += num;
                p.Reserve[slot] -= num;
            }
            p.Reloads++;
            Hashtable hashtable = new Hashtable();
            hashtable[(byte)78] = slot;
            hashtable[(byte)81] = p.Loaded[slot];
            hashtable[(byte)80] = p.Reserve[slot];
            Send(p, 96, hashtable, p.Actor, DeliveryMethod.ReliableUnordered, 0);
        }
    }

    private void Relay(Player from, int code, Hashtable data, DeliveryMethod method, byte channel)
    {
        if (from.InRoom) SendMany(Members(from.Room), from, code, data, from.Actor, method, channel);
    }

    /// <summary>
    /// zmHeld is cleared before any early return, so holds never carry over from an earlier shot.
    /// Collection runs only for a non-zombie shooter in a zombie room, and only when key 86 is
    /// exactly a Hashtable[].
    /// </summary>
    private void ZmHold(Player p, Hashtable data)
    {
        zmHeld.Clear();
        Room room = p.Room;
        if (room == null || !room.Zm || p.Zombie || !p.InRoom) return;
        Hashtable[] array = Val(data, 86) as Hashtable[];
        if (array == null) return;
        Hashtable[] array2 = array;
        Player value = default(Player);
        foreach (Hashtable val in array2)
        {
            object obj = Val(val, (byte)94);
            object obj2 = Val(val, (byte)68);
            // A hit entry qualifies when its actor is another live zombie in the same room with a
            // peer, and its key 68 is absent or has low three bits equal to 1.
            if (obj != null && (obj2 == null || (Convert.ToInt32(obj2) & 7) == 1) && byActor.TryGetValue(Convert.ToInt32(obj), out value) && (object)value != p && (object)value.Room == room && value.Peer != null && value.Zombie && value.Alive)
            {
                zmHeld.Add(value);
            }
        }
    }

    /// <summary>
    /// Shots go reliable on channel 1. Members held by ZmHold are left out of the list, so they
    /// receive this shot only through ZmPush or ZmFlush.
    /// </summary>
    private void RelayShot(Player from, int code, Hashtable data)
    {
        if (!from.InRoom) return;
        if (zmHeld.Count == 0)
        {
            SendMany(Members(from.Room), from, code, data, from.Actor, DeliveryMethod.ReliableUnordered, 1);
            return;
        }
        List<Player> list = new List<Player>();
        foreach (Player member in Members(from.Room))
        {
            if (!zmHeld.Contains(member)) list.Add(member);
        }
        SendMany(list, from, code, data, from.Actor, DeliveryMethod.ReliableUnordered, 1);
    }

    /// <summary>
    /// Makes a shallow copy of the message and of the one hit entry that is the same object as
    /// hitT; the other entries are shared. hp and ab are written as shorts clamped to 0 to 32767
    /// unless ZmNoPush is set. The result goes only to the victim as code 97. Key 86 must hold a
    /// Hashtable[].
    /// </summary>
    private void ZmPush(Player v, Player shooter, Hashtable data, Hashtable hitT, int hp, int ab)
    {
        Hashtable hashtable = new Hashtable();
        foreach (DictionaryEntry item in data)
        {
            hashtable[item.Key] = item.Value;
        }
        Hashtable[] array = Val(data, (byte)86) as Hashtable[];
        Hashtable[] array2 = new Hashtable[array.Length];
        for (int i = 0; i < array.Length; i++)
        {
            if ((object)array[i] != hitT)
            {
                array2[i] = array[i];
                continue;
            }
            Hashtable hashtable2 = new Hashtable();
            foreach (DictionaryEntry item2 in array[i])
            {
                hashtable2[item2.Key] = item2.Value;
            }
            if (!ZmNoPush)
            {
                hashtable2[(byte)92] = (short)Math.Max(0, Math.Min(short.MaxValue, hp));
                hashtable2[(byte)93] = (short)Math.Max(0, Math.Min(short.MaxValue, ab));
            }
            array2[i] = hashtable2;
        }
        hashtable[(byte)86] = array2;
        Send(v, 97, hashtable, shooter.Actor, DeliveryMethod.ReliableUnordered, 1);
        // The horizontal unit vector from shooter to victim, the start X/Z and the time are stored
        // for ZmProbe. A pending probe older than 1500 ms is first counted as no-move and dropped.
        // A new one is recorded only beyond 0.1 units and when none is pending. The map is emptied
        // once it exceeds 200 entries.
        float num = v.X - shooter.X;
        float num2 = v.Z - shooter.Z;
        float num3 = (float)Math.Sqrt(num * num + num2 * num2);
        if (zmProbe.Count > 200) zmProbe.Clear();
        if (zmProbe.TryGetValue(v, out var value) && Now() - (long)value[4] > 1500)
        {
            zmStill++;
            zmProbe.Remove(v);
        }
        if (num3 > 0.1f && !zmProbe.ContainsKey(v)) zmProbe[v] = new float[5] { v.X, v.Z, num / num3, num2 / num3, Now() };
        zmPushes++;
        // Logging covers the first 50 pushes, then every 100th.
        if (zmPushes <= 50 || zmPushes % 100 == 0) Log("zm push -> actor " + v.Actor + " (" + v.Name + ") from " + shooter.Actor + " dmg " + hp + "+" + ab + " (" + zmPushes + " so far)");
    }

    /// <summary>
    /// Waits at least 150 ms after the push, then consumes the entry. Entries older than 1500 ms
    /// count as no-move, and dead players are dropped without counting. Otherwise the displacement
    /// is projected onto the push direction: for direction (1,0) and X moving from 10 to 10.8, the
    /// result is 0.8.
    /// </summary>
    private void ZmProbe(Player p)
    {
        if (!zmProbe.TryGetValue(p, out var value)) return;
        long num = Now() - (long)value[4];
        if (num < 150) return;
        zmProbe.Remove(p);
        if (num > 1500)
        {
            zmStill++;
            return;
        }
        if (!p.Alive) return;
        float num2 = (p.X - value[0]) * value[2] + (p.Z - value[1]) * value[3];
        zmProbes++;
        zmProbeSum += num2;
        if (zmProbes <= 80 || zmProbes % 100 == 0) Log("zm probe actor " + p.Actor + " (" + p.Name + "): moved " + num2.ToString("0.00", CultureInfo.InvariantCulture) + " along the push in " + num + " ms (avg " + (zmProbeSum / (float)zmProbes).ToString("0.00", CultureInfo.InvariantCulture) + " over " + zmProbes + ", no move " + zmStill + (ZmNoPush ? ", NO-PUSH control" : "") + ")");
    }

    /// <summary>
    /// Sends the deferred message to each held player still connected and in the shooter's room,
    /// counts each send, then empties the hold list.
    /// </summary>
    private void ZmFlush(Player from, int code, Hashtable data)
    {
        if (zmHeld.Count == 0) return;
        foreach (Player item in zmHeld)
        {
            if (item.Peer != null && item.Room == from.Room)
            {
                Send(item, code, data, from.Actor, DeliveryMethod.ReliableUnordered, 1);
                zmPlain++;
            }
        }
        zmHeld.Clear();
    }

    /// <summary>
    /// Fixed damage by weapon type byte. Types not listed, such as 5 or 11 to 14, get 10.
    /// </summary>
    private static int LocalDamage(byte weaponType)
    {
        switch (weaponType)
        {
            case 1:
            case 2:
                return 35;
            case 3:
                return 20;
            case 4:
                return 12;
            case 6:
                return 8;
            case 7:
                return 12;
            case 8:
            case 9:
            case 15:
                return 60;
            case 10:
                return 75;
            default:
                return 10;
        }
    }

    private void HitDrop(Player shooter, Player v, string why, object descriptor)
    {
        hitDrops++;
        // Masking with 48 keeps bits 4 and 5, so the zone logged is 0, 16, 32 or 48. A null
        // descriptor gives 0, and a null victim is logged as "?".
        int num = ((descriptor == null) ? 0 : (Convert.ToInt32(descriptor) & 48));
        Log("hit dropped: " + why + ", actor " + shooter.Actor + " (" + shooter.Name + ") -> " + ((v != null) ? (v.Actor + (IsBot(v.UserId) ? " (bot)" : " (" + v.Name + ")")) : "?") + " zone " + num + " (" + hitDrops + " so far)");
    }
}
