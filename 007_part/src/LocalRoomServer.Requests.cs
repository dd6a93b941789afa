/*
 * Routes each request code from a connected player to its handling and answers with coded
 * Hashtables sent through Send, Relay or SendRaw. Handle is the single entry point: it drops
 * everything but the handshake codes until code 280 has given the player a user id, then covers
 * room listing, joining, readiness, movement, shots, chat, teams and leaving. SendRoomList and
 * JoinRoom both use the player's power (PowerOf) and bracket (BracketOf) to decide which rooms are
 * shown and which joins are refused. The Read* helpers and Wear locate a key by plain string
 * search in the profile file <playerStateDir>/<userId>.json, not with a JSON parser, and return a
 * fallback when the directory is empty, the file or key is missing, or reading fails.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

public partial class LocalRoomServer
{
    /// <summary>
    /// Handles one request from player p: code picks the case, data holds its fields (looked up
    /// through Val), and method is the delivery method reused by the cases that relay the packet
    /// unchanged.
    /// </summary>
    private void Handle(LocalRoomServer.Player p, int code, Hashtable data, DeliveryMethod method)
    {
        // Codes 99, 281 and 97 are never written to the log; every other request is logged with
        // its described payload when a log is open.
        if (log != null && code != 99 && code != 281 && code != 97)
            Log("<- actor " + p.Actor + " code " + code + " " + Describe(data));
        // until the session is confirmed only the handshake codes are accepted
        if (p.UserId <= 0 && code != 280 && code != 83 && code != 88 && code != 281 && code != 282) return;
        // Each case ends with return, so a request is handled by exactly one branch; codes not
        // listed fall to default and are only logged.
        switch (code)
        {
            case 280:
            {
                // Field 1 of the handshake is the session id; it and the peer address (left empty
                // if reading it throws) are passed to Whois together with apiBase.
                p.Ccid = Convert.ToString(Val(data, 1));
                string address = "";
                try { address = p.Peer.Address.ToString(); }
                catch { }
                string name;
                int userId = Whois(apiBase, p.Ccid, address, out name);
                // A non-positive user id means the session was not confirmed: the player gets code
                // 82 with error -21 and a restart message, the refusal time is stored per peer in
                // refusedAt, and p.UserId stays unset, so later non-handshake requests are still
                // dropped.
                if (userId <= 0)
                {
                    Log("refused actor " + p.Actor + ": no valid session");
                    Hashtable t = new Hashtable();
                    t[(byte)1] = (short)-21;
                    t[(byte)2] = "Сессия устарела: перезапустите игру и войдите снова.";
                    Send(p, 82, t, p.Actor, DeliveryMethod.ReliableOrdered, 0);
                    refusedAt[p.Peer] = Time.realtimeSinceStartup;
                    return;
                }
                p.UserId = userId;
                // Whois may return an empty name, in which case the "name" value from the profile
                // file is used (ReadName falls back to "LocalPlayer <id>").
                p.Name = name != "" ? name : ReadName(p.UserId);
                Send(p, 197, ServerConfig(p), p.Actor, DeliveryMethod.ReliableOrdered, 0);
                SendRoomList(p);
                return;
            }
            // These handshake and keep-alive codes are accepted and deliberately ignored.
            case 281:
            case 282:
            case 88:
            case 207:
                return;
            case 86:
                SendRoomList(p);
                return;
            case 83:
            {
                // Counts players currently in any room and replies with that count plus one under
                // key 75, echoing the optional tag from key 501 so the client can match the answer
                // to its request.
                int inRooms = 0;
                foreach (LocalRoomServer.Player q in byActor.Values)
                    if (q.InRoom) inRooms++;
                Hashtable t = new Hashtable();
                object tag = Val(data, 501);
                if (tag != null) t[501] = Convert.ToInt32(tag);
                t[75] = inRooms + 1;
                Send(p, 83, t, -1, DeliveryMethod.ReliableOrdered, 0);
                return;
            }
            case 124:
                JoinRoom(p, data);
                return;
            case 84:
            {
                // Ready is only meaningful inside a room; SendGameState then brings the player up
                // to date.
                if (!p.InRoom) return;
                p.Ready = true;
                SendGameState(p);
                // In a zombie room at phase 3, a player who becomes ready while dead, not knocked
                // out (ZOut) and not paused is spawned right away as a human on team 2 and sent
                // code 73 with value 3 under key 51.
                if (p.Room.Zm && p.Room.ZPhase == 3 && !p.Alive && !p.ZOut && !p.Room.Paused)
                {
                    p.Zombie = false;
                    SpawnPlayer(p, 2);
                    Log("zombie late ready actor " + p.Actor + " spawned before the boss in " + p.Room.Name);
                    Hashtable z = new Hashtable();
                    z[(byte)51] = (byte)3;
                    Send(p, 73, z, p.Actor, DeliveryMethod.ReliableOrdered, 0);
                }
                // The power notice goes once per player (PowerShown), never to bots; when the
                // bracket is below 3, the message names the level cap BracketMax[br].
                if (!p.PowerShown && p.UserId > 0 && !IsBot(p.UserId))
                {
                    p.PowerShown = true;
                    int power = PowerOf(p);
                    int br = BracketOf(power);
                    SystemChat(p, "Подбор", "Твоя боевая сила: " + power + " (уровень, снаряжение, зал). "
                        + (br < 3 ? "Битвы «до " + BracketMax[br] + " ур.» — для твоей силы: игроков сильнее туда не пускают." : "Ты играешь в битвах для всех уровней."));
                }
                // A player becoming ready during a running kick vote against someone else receives
                // the vote state; field 12 is 30000 minus the time left before vote.Ends, floored
                // at 0, e.g. with 10000 ms left it is 20000.
                LocalRoomServer.KickVote vote = p.Room.Vote;
                if (vote != null && vote.Target != p.UserId)
                {
                    Hashtable vt = VoteTable(vote);
                    vt[(byte)9] = vote.Reason;
                    vt[(byte)10] = vote.By;
                    vt[(byte)11] = vote.Whom;
                    vt[(byte)12] = (int)Math.Max(0L, 30000L - (vote.Ends - Now()));
                    Send(p, 70, vt, -1, DeliveryMethod.ReliableOrdered, 0);
                }
                return;
            }
            case 100:
            {
                // Spawn requests are ignored outside a room or while paused. In zombie rooms a
                // living or knocked-out player cannot respawn, and at phase 4 a respawn is forced
                // to zombie class 0; field 239 gives the requested team, defaulting to 0.
                if (p.InRoom && !p.Room.Paused)
                {
                    if (p.Room.Zm)
                    {
                        if (p.Alive || p.ZOut) return;
                        if (p.Room.ZPhase == 4) { p.Zombie = true; p.ZClass = 0; }
                    }
                    SpawnPlayer(p, ToShort(Val(data, 239), 0));
                }
                return;
            }
            case 99:
            {
                // Moves counts every movement packet, including ones without usable coordinates,
                // and drives the rate statistics below.
                p.Moves++;
                object x = Val(data, 1), y = Val(data, 2), z = Val(data, 3), yaw = Val(data, 7);
                // Position is updated only when x, y and z all arrived as floats; CheckMove gets
                // the new x and z before the stored position is replaced, so it can compare
                // against the previous one.
                if (x is float && y is float && z is float)
                {
                    CheckMove(p, (float)x, (float)z);
                    p.X = (float)x;
                    p.Y = (float)y;
                    p.Z = (float)z;
                }
                if (yaw is float) p.Yaw = (float)yaw;
                if (zmProbe.Count > 0) ZmProbe(p);
                object pitch = Val(data, 4), aimYaw = Val(data, 5);
                // Aim samples go into 48-entry ring buffers: AimHN is the running count and slot =
                // count % 48, so sample 49 overwrites slot 0; each slot keeps pitch, yaw, time and
                // the position at that moment.
                if (pitch is float && aimYaw is float)
                {
                    p.AimP01 = (float)pitch;
                    p.AimYawDeg = (float)aimYaw;
                    p.AimAt = Now();
                    int slot = p.AimHN++ % 48;
                    p.AimHP[slot] = p.AimP01;
                    p.AimHY[slot] = p.AimYawDeg;
                    p.AimHT[slot] = p.AimAt;
                    p.AimHX[slot] = p.X;
                    p.AimHH[slot] = p.Y;
                    p.AimHZ[slot] = p.Z;
                }
                long now = Now();
                // MoveT0 is taken at the first packet; the longest gap between packets is tracked
                // only after packet 20. At packet 301 the average is (now - MoveT0) / 300, the 300
                // intervals since the first packet.
                if (p.Moves == 1) p.MoveT0 = now;
                else if (p.Moves > 20 && now - p.MoveLast > p.MoveMaxGap) p.MoveMaxGap = now - p.MoveLast;
                p.MoveLast = now;
                if (p.Peer != null && p.Moves == 301)
                    Log("move rate " + p.Name + ": " + (now - p.MoveT0) / 300L + " ms per move packet on average, longest gap " + p.MoveMaxGap + " ms (300 packets)");
                if (p.Peer != null && p.Moves == 20)
                    Log("move sample " + p.Name + ": 4=" + Val(data, 4) + " 5=" + Val(data, 5) + " 6=" + Val(data, 6) + " 7=" + yaw
                        + " pos " + x + "," + y + "," + z);
                // Movement is always relayed unreliably on channel 1, whatever delivery the client
                // used.
                Relay(p, code, data, DeliveryMethod.Unreliable, 1);
                return;
            }
            case 96:
                // Field 78 holds a 1-based weapon slot, so Reload gets the 0-based index; a
                // missing field gives -1.
                Reload(p, Convert.ToInt32(Val(data, 78) ?? 0) - 1);
                Relay(p, code, data, method, 1);
                return;
            case 97:
            {
                NoteNoise(p);
                int hitCount = Convert.ToInt32(Val(data, 16) ?? 0);
                int kind = Convert.ToInt32(Val(data, 91) ?? 0);
                Hashtable[] hits = Val(data, 86) as Hashtable[];
                // A report with a hit count but no hit tables, for kinds 5, 6, 11 or 12, is only
                // relayed reliably: no shot counting, ammo check or damage.
                if (hitCount > 0 && (kind == 6 || kind == 5 || kind == 11 || kind == 12) && (hits == null || hits.Length == 0))
                {
                    Relay(p, code, data, DeliveryMethod.ReliableOrdered, 1);
                    return;
                }
                ZmHold(p, data);
                // With no hits, kinds 1, 2, 8, 9 and 15 are relayed and applied without counting a
                // shot or touching ammo; only kinds 1 and 2 are echoed as melee.
                if (hitCount == 0 && (kind == 1 || kind == 2 || kind == 8 || kind == 9 || kind == 15))
                {
                    RelayShot(p, code, data);
                    if (kind == 1 || kind == 2) MeleeEcho(p, code, data);
                    ApplyShot(p, data);
                    ZmFlush(p, code, data);
                    return;
                }
                // From here the report counts as a fired shot: per-player totals rise, and index 1
                // of the weapon's W counters rises when slot 0..6 holds a weapon.
                p.Shots++;
                p.DShots++;
                int slot = Convert.ToInt32(Val(data, 78) ?? 0) - 1;
                if (p.Weapons != null && slot >= 0 && slot < 7 && p.Weapons[slot] != null) p.W(p.Weapons[slot].Id)[1]++;
                LocalRoomServer.WeaponDef w = p.Weapons != null && slot >= 0 && slot < 7 ? p.Weapons[slot] : null;
                // Firing a weapon whose Net[0] is positive with Loaded at zero or below is
                // recorded as an ammo violation; zombies and dead players are exempt.
                if (w != null && !p.Zombie && p.Alive && w.Net != null && w.Net[0] > 0 && p.Loaded[slot] <= 0)
                    Violation(p, "ammo", w.SName + " fired with an empty clip");
                if (slot >= 0 && slot < 7 && p.Loaded[slot] > 0) p.Loaded[slot]--;
                // Zombies and dead players skip both rate checks. Damage is applied only when the
                // slow-rate check passes and either the shot-rate check passes or AcEnforce is
                // off, but the shot is relayed and ZmFlush runs either way.
                bool rateOk = p.Zombie || !p.Alive || ShotRateOk(p, w);
                bool slowOk = p.Zombie || !p.Alive || SlowRateOk(p, w, slot);
                RelayShot(p, code, data);
                // Besides kinds 1 and 2, a shot that has just left its clip at exactly zero is
                // also echoed as melee.
                if (kind == 1 || kind == 2) MeleeEcho(p, code, data);
                else if (slot >= 0 && slot < 7 && p.Loaded[slot] == 0) MeleeEcho(p, code, data);
                if ((rateOk || !AcEnforce) && slowOk) ApplyShot(p, data);
                ZmFlush(p, code, data);
                return;
            }
            case 77:
            {
                object fall = Val(data, 200);
                if (fall is float) FallDamage(p, (float)fall);
                Relay(p, code, data, method, 1);
                return;
            }
            case 87:
            case 98:
            case 200:
                Relay(p, code, data, method, 1);
                return;
            case 70:
                KickRequest(p, data);
                return;
            case 155:
            {
                // Chat text comes from field 77; blank messages are dropped and longer ones are
                // cut to 200 characters before sending.
                if (!p.InRoom) return;
                string text = Convert.ToString(Val(data, 77) ?? "");
                if (text.Trim().Length == 0) return;
                if (text.Length > 200) text = text.Substring(0, 200);
                if (Muted(p))
                {
                    Hashtable m = new Hashtable();
                    // The mute end is milliseconds since the Unix epoch; it is turned into a UTC
                    // time and shifted by three hours to match the MSK label in the reply.
                    long until = muted[p.UserId];
                    DateTime msk = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(until).AddHours(3);
                    m[(byte)77] = "Чат отключён модератором до " + msk.ToString("HH:mm dd.MM", CultureInfo.InvariantCulture) + " МСК";
                    m[(byte)85] = "Модератор";
                    m[(byte)80] = (byte)253;
                    m[(byte)84] = (short)0;
                    Send(p, 155, m, -1, DeliveryMethod.ReliableOrdered, 0);
                    Log("chat muted actor " + p.Actor);
                    return;
                }
                // Channel 249 is kept only in team rooms for a player on team 1 or higher;
                // otherwise the message goes out on channel 253 to the whole room.
                bool teamOnly = Convert.ToInt32(Val(data, 80) ?? 0) == 249 && p.Room.Team && p.Team >= 1;
                Hashtable c = new Hashtable();
                c[(byte)77] = text;
                c[(byte)85] = p.Name;
                c[(byte)80] = (byte)(teamOnly ? 249 : 253);
                c[(byte)84] = p.Team;
                foreach (LocalRoomServer.Player q in Members(p.Room))
                    if (!teamOnly || q.Team == p.Team) Send(q, 155, c, p.Actor, DeliveryMethod.ReliableOrdered, 0);
                Log("chat actor " + p.Actor + (teamOnly ? " team: " : ": ") + text);
                return;
            }
            case 93:
                PickItem(p, data);
                return;
            case 106:
            {
                // Progress is flushed while p.Room still points at the room being left; then the
                // player is detached and marked dead, and every member returned by Members for
                // that room gets an empty code 106 carrying the leaver's actor.
                LocalRoomServer.Room left = p.Room;
                if (left == null) return;
                FlushProgress(p);
                p.Room = null;
                p.Alive = false;
                foreach (LocalRoomServer.Player o in Members(left)) Send(o, 106, new Hashtable(), p.Actor, DeliveryMethod.ReliableOrdered, 0);
                Log("actor " + p.Actor + " left room " + left.Name);
                return;
            }
            case 156:
            {
                object wanted = Val(data, 239);
                if (wanted != null && p.InRoom)
                {
                    // In zombie rooms the requested team is ignored: zombies go to team 1 and
                    // humans to team 2; elsewhere field 239 is taken as is, defaulting to 0. Every
                    // other member gets the new team as code 66.
                    p.Team = p.Room.Zm ? (short)(p.Zombie ? 1 : 2) : ToShort(wanted, 0);
                    Hashtable t = new Hashtable();
                    t[(byte)239] = p.Team;
                    foreach (LocalRoomServer.Player q in Members(p.Room))
                        if (q != p) Send(q, 66, t, p.Actor, DeliveryMethod.ReliableOrdered, 0);
                    Log("actor " + p.Actor + " team " + p.Team);
                }
                return;
            }
            default:
                Log("unhandled code " + code);
                return;
        }
    }

    /// <summary>
    /// Builds the string-keyed settings table sent as code 125 on join; the password key is present
    /// only when the room has a password.
    /// </summary>
    private Hashtable RoomSettings(LocalRoomServer.Room r)
    {
        Hashtable t = new Hashtable();
        t["time_limit"] = r.TimeLimit;
        t["frag_limit"] = r.FragLimit;
        t["friendly_fire"] = r.FriendlyFire;
        t["lvl_min"] = r.LvlMin;
        t["lvl_max"] = r.LvlMax;
        t["game_mode"] = r.Mode;
        t["map"] = r.Map;
        t["max_users"] = r.MaxUsers;
        t["name"] = r.Name;
        if (r.Password != "") t["password"] = r.Password;
        return t;
    }

    // Average strength of the players in a room; an empty permanent room scores its level range midpoint.
    private int RoomScore(LocalRoomServer.Room r)
    {
        // A member's strength is PowerLvl if positive, else KnownLevel if positive, else the
        // profile level for real users, else 1; e.g. members with PowerLvl 12 and KnownLevel 8
        // give (12 + 8) / 2 = 10.
        int n = 0, sum = 0;
        foreach (LocalRoomServer.Player q in Members(r))
        {
            n++;
            sum += q.PowerLvl > 0 ? q.PowerLvl : (q.KnownLevel > 0 ? q.KnownLevel : (q.UserId > 0 ? LevelOf(q.UserId) : 1));
        }
        // An empty permanent room 1..20 scores (1 + 20) / 2 = 10; an empty non-permanent room
        // scores -1.
        if (n == 0) return r.Permanent ? (r.LvlMin + r.LvlMax) / 2 : -1;
        return sum / n;
    }

    /// <summary>
    /// Sends code 86 with one entry per visible room, keyed by room name; bots are always treated
    /// as bracket 3.
    /// </summary>
    private void SendRoomList(LocalRoomServer.Player p)
    {
        Hashtable t = new Hashtable();
        bool bot = IsBot(p.UserId);
        int power = PowerOf(p);
        int br = bot ? 3 : BracketOf(power);
        EnsureBracket(br);
        foreach (LocalRoomServer.Room r in rooms)
        {
            // Bots see bracket 3 rooms plus any occupied room. Players see only rooms whose LvlMax
            // is at least their power, and permanent rooms only of their own bracket unless
            // someone is inside; a player of power 3 or less also needs LvlMax within
            // BracketMax[0].
            bool show = bot ? (r.Bracket == 3 || Online(r) > 0)
                // power <= 3 is brand-new: only rooms of the lowest bracket are shown
                : (r.LvlMax >= power && (power > 3 || r.LvlMax <= BracketMax[0])
                   && (!r.Permanent || r.Bracket == br || Online(r) > 0));
            // Empty permanent rooms on maps for which MapOff is true are hidden even when they
            // would otherwise match.
            if (show && r.Permanent && Online(r) == 0 && MapOff(r.Map)) show = false;
            // Each entry is eleven invariant-culture strings: map, level range, mode, time and
            // frag limits, online count, capacity, friendly fire and password flags as
            // "True"/"False", then the score.
            if (!show) continue;
            // the score rides last
            t[r.Name] = new string[] { r.Map, r.LvlMin.ToString(CultureInfo.InvariantCulture),
                r.LvlMax.ToString(CultureInfo.InvariantCulture), r.Mode.ToString(CultureInfo.InvariantCulture),
                r.TimeLimit.ToString(CultureInfo.InvariantCulture), r.FragLimit.ToString(CultureInfo.InvariantCulture),
                Online(r).ToString(CultureInfo.InvariantCulture), r.MaxUsers.ToString(CultureInfo.InvariantCulture),
                r.FriendlyFire ? "True" : "False", r.Password != "" ? "True" : "False",
                RoomScore(r).ToString(CultureInfo.InvariantCulture) };
        }
        Send(p, 86, t, -1, DeliveryMethod.ReliableOrdered, 0);
    }

    /// <summary>
    /// Joins the room named in data; when no room has that name and data carries game_mode, a new
    /// room is created from the lobby settings first.
    /// </summary>
    private void JoinRoom(LocalRoomServer.Player p, Hashtable data)
    {
        string want = data["name"] == null ? "" : data["name"].ToString();
        LocalRoomServer.Room room = FindRoom(want);
        if (room == null && data.ContainsKey("game_mode"))
        {
            // the lobby dialog creates a room: honour its settings as far as the map allows
            string mapWanted = data["map"] == null ? "" : data["map"].ToString();
            // An unknown map name falls back to the first loaded map.
            MapData mc = maps.Find(delegate (MapData m) { return m.Name == mapWanted; }) ?? maps[0];
            byte gm = Convert.ToByte(data["game_mode"]);
            // MapModes returns a bit mask; if the requested mode bit is not in it, mode 1 is used
            // when the map allows it, else 2; e.g. mask 2 with request 1 gives mode 2.
            if ((MapModes(mc.Name) & gm) == 0) gm = (MapModes(mc.Name) & 1) != 0 ? (byte)1 : (byte)2;
            room = AddRoom(want, gm, ToShort(data["time_limit"], 10), ToShort(data["frag_limit"], 50), false, mc);
            room.FriendlyFire = data["friendly_fire"] is bool && (bool)data["friendly_fire"];
            room.MaxUsers = ToShort(data["max_users"], 16);
            if (data["password"] != null) room.Password = data["password"].ToString();
            room.LvlMin = (short)Math.Max(1, Math.Min(100, (int)ToShort(data["lvl_min"], 1)));
            // LvlMax is raised to at least the creator's power and clamped between LvlMin and 100;
            // e.g. lvl_max 10 with power 15 gives 15, so the creator passes the power check below.
            room.LvlMax = (short)Math.Max(room.LvlMin, Math.Min(100, Math.Max((int)ToShort(data["lvl_max"], 100), IsBot(p.UserId) ? 1 : PowerOf(p))));
            // Rooms created by a player with a name starting with "#" or containing "без ботов"
            // are marked NoBots and opened to levels 1..100.
            if (!IsBot(p.UserId) && (room.Name.StartsWith("#") || room.Name.ToLowerInvariant().Contains("без ботов")))
            { room.NoBots = true; room.LvlMin = 1; room.LvlMax = 100; }
            Log("room created " + room.Name + " mode " + room.Mode + " map " + room.Map + " levels " + room.LvlMin + ".." + room.LvlMax
                + (room.NoBots ? " (test room, no bots)" : ""));
        }
        // A player naming a room that no longer exists is refused with code 82, error -21; a bot
        // in the same case is put into the first room instead.
        if (room == null && !IsBot(p.UserId))
        {
            Hashtable t = new Hashtable();
            t[(byte)1] = (short)-21;
            t[(byte)2] = "Эта битва уже закончилась. Выбери другую в списке битв или нажми «В бой» ещё раз.";
            Send(p, 82, t, -1, DeliveryMethod.ReliableOrdered, 0);
            Log("join refused: unknown room '" + want + "' (" + p.Name + ")");
            return;
        }
        if (room == null)
        {
            room = rooms[0];
            Log("join for unknown room '" + want + "', using " + room.Name);
        }
        // Refusals run in order power cap, newcomer rule, password, kick ban, each sending code 82
        // and returning before any player state is touched; bots skip both power checks.
        if (!IsBot(p.UserId) && p.UserId > 0 && room.LvlMax < PowerOf(p))
        {
            Hashtable t = new Hashtable();
            t[(byte)1] = (short)-21;
            t[(byte)2] = "Эта битва для игроков до " + room.LvlMax + " уровня, а твоя боевая сила — " + p.PowerLvl
                + " (уровень, снаряжение и зал). Выбери битву своей силы: там соперники равные.";
            Send(p, 82, t, -1, DeliveryMethod.ReliableOrdered, 0);
            Log("join refused: power " + p.PowerLvl + " > room max " + room.LvlMax + " (" + room.Name + ")");
            return;
        }
        // brand-new players stay in the lowest bracket
        if (!IsBot(p.UserId) && p.UserId > 0 && PowerOf(p) <= 3 && room.LvlMax > BracketMax[0])
        {
            Hashtable t = new Hashtable();
            t[(byte)1] = (short)-21;
            t[(byte)2] = "Первые бои — в битвах для новичков («до " + BracketMax[0] + " ур.»): там соперники твоей силы. Эта битва откроется с " + 4 + "-й боевой силы.";
            Send(p, 82, t, -1, DeliveryMethod.ReliableOrdered, 0);
            Log("join refused: newbie power " + p.PowerLvl + " into " + room.Name + " (max " + room.LvlMax + ")");
            return;
        }
        // A room with a password needs the same string in data["password"]; rooms without one
        // ignore the field.
        if (room.Password != "" && (data["password"] == null || data["password"].ToString() != room.Password))
        {
            Hashtable t = new Hashtable();
            t[(byte)1] = (short)-21;
            t[(byte)2] = "Неверный пароль для этой битвы.";
            Send(p, 82, t, -1, DeliveryMethod.ReliableOrdered, 0);
            Log("wrong password for " + room.Name);
            return;
        }
        long banUntil;
        // Excluded maps user ids to a ban end time; while that time is in the future the join is
        // refused with error -19.
        if (room.Excluded.TryGetValue(p.UserId, out banUntil) && banUntil > Now())
        {
            Hashtable bounce = new Hashtable();
            bounce[(byte)1] = (short)-19;
            Send(p, 82, bounce, -1, DeliveryMethod.ReliableOrdered, 0);
            Log("kicked player " + p.UserId + " refused");
            return;
        }
        // All per-room state is reset before the loadout is built, so nothing carries over from an
        // earlier room.
        p.Room = room;
        p.Ready = false;
        p.Team = -1;
        p.Alive = false;
        p.Zombie = false;
        p.ZOut = false;
        p.ZClass = 0;
        p.Health = 100;
        p.Energy = 100;
        p.Kills = 0; p.Deaths = 0; p.Points = 0; p.Damage = 0; p.JoinedAt = Now();
        ResetRound(p);
        // The loadout is logged as "id:name" per slot, with "-" for an empty slot.
        p.Weapons = Loadout(p);
        { string ws = ""; foreach (LocalRoomServer.WeaponDef w in p.Weapons) ws += (w == null ? "-" : w.Id + ":" + w.SName) + " "; Log("actor " + p.Actor + " loadout " + ws); }
        Log("actor " + p.Actor + " (" + p.Name + ") joined room " + room.Name);
        Send(p, 125, RoomSettings(room), -1, DeliveryMethod.ReliableOrdered, 0);
        // Players already ready in the room get this player's state.
        foreach (LocalRoomServer.Player q in Members(room))
        {
            // Only members already ready are sent this player's state, with field 222 set to 0,
            // nested as {99: {actor: state}} and sent raw rather than as a coded event.
            if (q == p || !q.Ready) continue;
            Hashtable st = PlayerState(p);
            st[(byte)222] = (short)0;
            Hashtable up = new Hashtable(); up[p.Actor] = st;
            Hashtable fan = new Hashtable(); fan[99] = up;
            SendRaw(q, fan, DeliveryMethod.ReliableOrdered, 0);
        }
    }

    /// <summary>
    /// Returns seven equipment ids from the first [...] after the "equip" key; missing file or key
    /// yields all zeros.
    /// </summary>
    private int[] ReadEquip(int userId)
    {
        int[] e = new int[7];
        try
        {
            string f = Path.Combine(playerStateDir, userId.ToString(CultureInfo.InvariantCulture) + ".json");
            if (playerStateDir == "" || !File.Exists(f)) return e;
            string json = File.ReadAllText(f);
            int at = json.IndexOf("\"equip\"", StringComparison.Ordinal);
            if (at < 0) return e;
            int l = json.IndexOf('[', at), r = json.IndexOf(']', l);
            string[] v = json.Substring(l + 1, r - l - 1).Split(',');
            // Values are parsed in order; a non-integer value throws, is logged, and the array is
            // returned with the slots parsed before it and zeros after.
            for (int i = 0; i < e.Length && i < v.Length; i++) e[i] = int.Parse(v[i].Trim(), CultureInfo.InvariantCulture);
        }
        catch (Exception ex) { Log("equip read " + userId + ": " + ex.Message); }
        return e;
    }

    // One flat integer straight out of the save profile (fallback when absent).
    private int ReadInt(int userId, string key, int fallback)
    {
        try
        {
            string path = Path.Combine(playerStateDir, userId.ToString(CultureInfo.InvariantCulture) + ".json");
            if (playerStateDir == "" || !File.Exists(path)) return fallback;
            string json = File.ReadAllText(path);
            int at = json.IndexOf("\"" + key + "\":", StringComparison.Ordinal);
            if (at < 0) return fallback;
            // p points just past the quoted key and colon (key length plus three characters); any
            // space before the number leaves an empty string, which fails to parse and gives the
            // fallback.
            int p = at + key.Length + 3, q = p;
            while (q < json.Length && (char.IsDigit(json[q]) || json[q] == '-')) q++;
            int v; return int.TryParse(json.Substring(p, q - p), out v) ? v : fallback;
        }
        catch { return fallback; }
    }

    // Level n needs 50 * n * (n + 1) experience, capped at 100.
    private int LevelOf(int userId)
    {
        long exp = ReadInt(userId, "exp", 0);
        // The level rises while exp reaches 50 * (lvl + 1) * lvl: 100 for level 2, 300 for level
        // 3; e.g. exp 250 stops at level 2, and the loop never passes 100.
        int lvl = 1;
        while (lvl < 100 && exp >= 50L * (lvl + 1) * lvl) lvl++;
        return lvl;
    }

    // Up to three taunt ids from the profile's "taun" list, by slot.
    private Dictionary<int, int> ReadTaunts(int userId)
    {
        // Keys are slot indexes 0 to 2; a slot whose value is not a positive integer is left out
        // rather than stored as zero.
        Dictionary<int, int> taunts = new Dictionary<int, int>();
        try
        {
            if (userId <= 0) return taunts;
            string f = Path.Combine(playerStateDir, userId.ToString(CultureInfo.InvariantCulture) + ".json");
            if (playerStateDir == "" || !File.Exists(f)) return taunts;
            string json = File.ReadAllText(f);
            // The key and opening bracket must appear exactly as "taun":[ with no spaces,
            // otherwise the result is empty.
            int at = json.IndexOf("\"taun\":[", StringComparison.Ordinal);
            if (at < 0) return taunts;
            int l = json.IndexOf('[', at), r = json.IndexOf(']', l);
            string[] v = json.Substring(l + 1, r - l - 1).Split(',');
            for (int i = 0; i < 3 && i < v.Length; i++)
            {
                int id;
                if (int.TryParse(v[i].Trim(), out id) && id > 0) taunts[i] = id;
            }
        }
        catch (Exception ex) { Log("taunts read " + userId + ": " + ex.Message); }
        return taunts;
    }

    private string ReadName(int userId)
    {
        return ReadString(userId, "name", "LocalPlayer " + userId);
    }

    // A string value from the save profile, read with a plain character scan (\" and \uXXXX escapes).
    private string ReadString(int userId, string key, string fallback)
    {
        try
        {
            string path = Path.Combine(playerStateDir, userId.ToString(CultureInfo.InvariantCulture) + ".json");
            if (playerStateDir == "" || !File.Exists(path)) return fallback;
            string json = File.ReadAllText(path, Encoding.UTF8);
            string head = "\"" + key + "\":\"";
            int at = json.IndexOf(head, StringComparison.Ordinal);
            if (at < 0) return fallback;
            StringBuilder sb = new StringBuilder();
            for (int i = at + head.Length; i < json.Length; i++)
            {
                char ch = json[i];
                if (ch == '"') break;
                if (ch == '\\' && i + 1 < json.Length)
                {
                    i++;
                    ch = json[i];
                    if (ch == 'u' && i + 4 < json.Length)
                    {
                        ch = (char)Convert.ToInt32(json.Substring(i + 1, 4), 16);
                        i += 4;
                    }
                }
                sb.Append(ch);
            }
            return sb.Length > 0 ? sb.ToString() : fallback;
        }
        catch (Exception ex)
        {
            Log(key + " read " + userId + ": " + ex.Message);
            return fallback;
        }
    }

    // One id|value|value entry per line.
    private void LoadWear(string file)
    {
        if (file == "" || !File.Exists(file)) return;
        foreach (string ln in File.ReadAllLines(file))
        {
            string[] f = ln.Trim().Split('|');
            if (f.Length < 3) continue;
            wearCatalog[int.Parse(f[0], CultureInfo.InvariantCulture)] = new string[] { f[1], f[2] };
        }
    }

    // The profile's "view" entries, looked up in the wear catalogue.
    private Dictionary<int, Hashtable> Wear(LocalRoomServer.Player p)
    {
        Dictionary<int, Hashtable> w = new Dictionary<int, Hashtable>();
        try
        {
            string f = Path.Combine(playerStateDir, p.UserId.ToString(CultureInfo.InvariantCulture) + ".json");
            if (playerStateDir == "" || !File.Exists(f)) return w;
            string json = File.ReadAllText(f);
            int at = json.IndexOf("\"view\"", StringComparison.Ordinal);
            if (at < 0) return w;
            int l = json.IndexOf('{', at), r = json.IndexOf('}', l);
            int n = 0;
            foreach (string kv in json.Substring(l + 1, r - l - 1).Split(','))
            {
                string[] t = kv.Split(':');
                if (t.Length != 2) continue;
                int id;
                string[] item;
                // Pairs that don't split into exactly two parts, have a zero or non-integer id, or
                // whose id is missing from wearCatalog are skipped.
                if (!int.TryParse(t[1].Trim(), out id) || id == 0 || !wearCatalog.TryGetValue(id, out item)) continue;
                Hashtable cell = new Hashtable();
                // Each cell stores the catalogue's first field as an int under key 98 and its
                // second field under key 99; cells are numbered 0, 1, 2 in the order found, not by
                // the profile's own keys.
                cell[(byte)98] = int.Parse(item[0], CultureInfo.InvariantCulture);
                cell[(byte)99] = item[1];
                w[n++] = cell;
            }
        }
        catch (Exception e) { Log("wear read " + p.UserId + ": " + e.Message); }
        return w;
    }
}
