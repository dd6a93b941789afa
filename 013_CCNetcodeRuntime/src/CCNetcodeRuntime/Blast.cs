/*
 * Applies host-sent launcher settings to blast pushes and to the flight of thrown and fired
 * rounds, and leaves the game's own behaviour wherever the host sent nothing. OnServer parses a
 * Hashtable of integer columns into per-weapon Flight records in ById, per-weapon cover floors in
 * CoverById and one Rule, and Reset clears them. The push hooks read those records to replace the
 * stock radius and force and to scale a push by line of sight and team rules. The flight hooks
 * reach into the shot by reflection and return an edited copy. ArcStep stores the arc and throw
 * state in static fields that the other Arc hooks then read. A failure sets _failed or _cutFailed,
 * which sends that part back to stock until Reset.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace CCNetcodeRuntime
{
    /// <summary>
    /// The host's blast and flight for the launchers: per weapon the range, the
    /// reach, the force at the thrower and the flight speed, with arc, launch
    /// pitch and fuse columns beside them, and one rule for cover and teammates.
    /// What the host did not send, or sent unreadable, stays the game's.
    /// </summary>
    public static class Blast
    {
        /// <summary>
        /// Hashtable keys of the host's columns, each looked up as a byte or an int key by Listed.
        /// Keys 23, 24 and 25, when present, replace 19, 13 and 18 and switch those columns to a
        /// finer scale.
        /// </summary>
        private const byte TableKey = 13;
        private const byte RuleKey = 14;
        private const byte SpeedKey = 17;
        private const byte ArcKey = 18;
        private const byte FineKey = 19;
        private const byte FuseKey = 20;
        private const byte PitchFineKey = 23;
        private const byte TableFineKey = 24;
        private const byte ArcFineKey = 25;
        private const byte CoverKey = 28;
        /// <summary>
        /// Divisors for the fixed-point integers the host sends, so that 350 in tenths reads as 35
        /// and 3500 in hundredths also reads as 35.
        /// </summary>
        private const float Tenths = 10f;
        private const float Hundredths = 100f;
        private const float Thousandths = 1000f;
        private const float Millionths = 1000000f;
        /// <summary>
        /// The Flight for each weapon id, rebuilt on each OnServer call. Entries that only later
        /// columns create carry -1 in Range, Reach and Force, which means the game's value is kept
        /// and Part prints it as "game".
        /// </summary>
        private static readonly Dictionary<int, Flight> ById = new Dictionary<int, Flight>();
        /// <summary>
        /// Per-weapon cover floors from key 28, each 0..1; FloorOf prefers these to the rule's
        /// single floor.
        /// </summary>
        private static readonly Dictionary<int, float> CoverById = new Dictionary<int, float>();
        /// <summary>
        /// Clamp ranges for the speed multiplier, the arc multiplier, the host's launch pitch in
        /// degrees and the final aim pitch.
        /// </summary>
        private const float MinSpeed = 0.25f;
        private const float MaxSpeed = 8f;
        private const float MinArc = 0.02f;
        private const float MaxArc = 6f;
        private const float MinFine = -45f;
        private const float MaxFine = 60f;
        private const float MinAim = -89f;
        private const float MaxAim = 80f;
        private const int MaxBounces = 5;
        /// <summary>
        /// Bit flags of Flight.Fuse; ReadFuses masks every other bit off, so Fuse is always 0..3.
        /// </summary>
        private const int FuseByRange = 1;
        private const int AtRest = 2;
        /// <summary>
        /// The resting hold ArcFuse answers in place of the stock value when the fuse bursts at
        /// range or bounces are counted.
        /// </summary>
        private const int FuseCap = 46;
        /// <summary>
        /// The stock near distance that ArcAim passes through ArcNear; a shorter aim ray is not
        /// pitched.
        /// </summary>
        private const float PointBlank = 5f;
        /// <summary>
        /// Rule.Cover value that turns the cover cut on; the code compares against the literal 2.
        /// Deathmatch is the game-mode value under which same-team players are never treated as
        /// allies.
        /// </summary>
        private const int CoverCut = 2;
        private const int Deathmatch = 1;
        /// <summary>
        /// Offsets used by Start: the line begins Step units off a surface or off the burst, and
        /// the upward probe begins Lift above the burst. A surface counts only within SurfaceWindow
        /// of the burst, and that value is written as the literal 3f.
        /// </summary>
        private const float Lift = 0.02f;
        private const float Step = 0.35f;
        private const float SurfaceWindow = 3f;
        private const float StartReach = 1f;
        private const float Side = 0.7f;
        /// <summary>
        /// Thresholds used by Sees: a blocking hit closer than InsideUnits counts the line as
        /// starting inside cover; a point nearer than 0.8 units (NearSq is its square) is always
        /// seen; a hit in the last 3% of the line does not block.
        /// </summary>
        private const float InsideUnits = 0.1f;
        private const float NearSq = 0.64f;
        private const float OwnWall = 0.97f;
        /// <summary>
        /// Body heights for the sight points; CoverShare writes its own literals, and LaunchFrom
        /// uses Eye and Centre above the shooter's position.
        /// </summary>
        private const float Shin = 1f;
        private const float Eye = 6.27f;
        private const float CrouchedEye = 4.7f;
        private const float Centre = 3.5f;
        /// <summary>
        /// Layer mask for the cover raycasts, passed to Physics.RaycastAll as is.
        /// </summary>
        private const int CoverMask = -3845;
        /// <summary>
        /// Values returned by the shot's get_WeaponType, which TypeOf reads.
        /// </summary>
        private const int GrenadeType = 9;
        private const int BombType = 15;
        private const byte RocketType = 8;
        private const float PerUnit = 1.5f;
        private const float DistanceCap = 50f;
        /// <summary>
        /// Radius PushRadius gives a grenade or bomb whose stock radius falls outside (0, 75].
        /// </summary>
        private const float FallbackReach = 28.5f;
        /// <summary>
        /// Push scale BombScale answers when the host set no force for the weapon.
        /// </summary>
        private const float BombThird = 0.33f;
        /// <summary>
        /// Milliseconds per trajectory point: a flight cut after 2.5 points at speed 1 lands 125 ms
        /// after launch.
        /// </summary>
        private const float StepMs = 50f;
        /// <summary>
        /// Delay added to the network time for the launch of a rocket built fresh by RocketRange.
        /// </summary>
        private const long LaunchDelayMs = 200L;
        /// <summary>
        /// How far along the aim ray RocketRange puts the end point when no shot is given.
        /// </summary>
        private const float SkyReach = 1000f;
        /// <summary>
        /// Binding flags that let reflection find private and static members as well as public
        /// ones.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// One weapon's host settings. A Range, Reach or Force below zero keeps the game's value, a
        /// Speed of 1 keeps the stock timing, an Arc of 0 means no arc, Fine is the pitch in
        /// degrees, Fuse holds the flag bits and Bounces is 0..5.
        /// </summary>
        private struct Flight
        {
            public float Range;
            public float Reach;
            public float Force;
            public float Speed;
            public float Arc;
            public float Fine;
            public int Fuse;
            public int Bounces;
        }

        /// <summary>
        /// The host's push rule. Known stays false when the host sent none, and PushCut then leaves
        /// every push alone. Cover 2 cuts behind cover, Points is 4 or 8 sight points, and Floor is
        /// the share of the push that always gets through.
        /// </summary>
        private struct Rule
        {
            public bool Known;
            public bool Allies;
            public int Cover;
            public int Points;
            public float Floor;
        }

        private static Rule _rule;
        /// <summary>
        /// Set when PushCut catches a failure; it stops all cutting until Reset.
        /// </summary>
        private static bool _cutFailed;
        /// <summary>
        /// Allies looks its members up only once. If any are missing, the first call throws, and
        /// PushCut then turns the cut off.
        /// </summary>
        private static bool _sidesBound;
        /// <summary>
        /// Cached reflection members; _burst is looked up again whenever the shot's type differs
        /// from the method's declaring type.
        /// </summary>
        private static MethodInfo _burst, _team, _manager, _room, _mode, _friendlyFire;
        private static FieldInfo _crouch;
        private static Type _soldier;
        /// <summary>
        /// The last summary logged, so OnServer logs only when the parsed settings change.
        /// </summary>
        private static string _told;

        /// <summary>
        /// Returns every setting to the game's. The reflection caches and the Bind result are kept,
        /// so members are not looked up again.
        /// </summary>
        public static void Reset()
        {
            ById.Clear();
            CoverById.Clear();
            _arcScale = 1f;
            _arcReach = 0f;
            ClearThrow();
            _rule = new Rule();
            _told = null;
            _fineness = _fineArc = _table = false;
            _failed = false;
            _cutFailed = false;
        }

        /// <summary>
        /// Order matters here: the rule and cover floors come first, then the four-column table
        /// seeds ById with Speed 1, and the speed, arc, pitch and fuse columns merge into existing
        /// entries or add -1 entries for weapons the table lacks.
        /// </summary>
        public static void OnServer(Hashtable data)
        {
            try
            {
                // Cleared first so weapons from an earlier table do not linger when the new one
                // omits them.
                ById.Clear();
                // A null table throws at ReadRule's ContainsKey and ends in the catch, which
                // clears everything.
                _rule = ReadRule(data);
                ReadCovers(data);
                // A flat list in groups of four: id, range, reach, force. For example, key 24 with
                // [7, 3500, 800, 1200] gives weapon 7 a range of 35, a reach of 8 and a force of
                // 12. An unfinished last group is dropped, and ids of zero or below are skipped.
                var columns = Family(data, 24, TableKey, out _table);
                if (columns != null)
                {
                    var scale = _table ? Hundredths : Tenths;
                    var raw = new int[4];
                    var fill = 0;
                    foreach (var item in columns)
                    {
                        // A value that cannot be read as an int throws, and the catch drops the
                        // whole table.
                        raw[fill++] = Convert.ToInt32(item);
                        if (fill < 4)
                        {
                            continue;
                        }
                        fill = 0;
                        if (raw[0] > 0)
                        {
                            ById[raw[0]] = new Flight
                            {
                                Range = raw[1] / scale,
                                Reach = raw[2] / scale,
                                Force = raw[3] / scale,
                                Speed = 1f,
                            };
                        }
                    }
                }
                ReadSpeeds(data);
                ReadArcs(data);
                ReadFine(data);
                ReadFuses(data);
                // The summary is built after every column is read, so it shows the merged Flight
                // of each weapon.
                var line = Text();
                if (line == _told)
                {
                    return;
                }
                _told = line;
                Debug.Log("[CCNetcode] launchers: " + line);
            }
            catch (Exception err)
            {
                // Any failure in any column loses all the host's settings, not only the failing
                // column.
                ById.Clear();
                CoverById.Clear();
                _rule = new Rule();
                Debug.LogWarning("[CCNetcode] launchers: the server's table is unreadable, the game's push and flight stay (" + err.Message + ")");
            }
        }

        // Per weapon the flight speed, as a thousand-times integer; empty keeps
        // the game's.
        private static void ReadSpeeds(Hashtable data)
        {
            // Pairs of id and speed in thousandths: 1500 gives 1.5, 100 is held up to 0.25, and
            // zero or below gives 1.
            var columns = Listed(data, SpeedKey);
            if (columns == null)
            {
                return;
            }
            var id = 0;
            // Alternates between reading an id and reading its value; an odd id left at the end is
            // dropped.
            var high = true;
            foreach (var item in columns)
            {
                var number = Convert.ToInt32(item);
                if (high)
                {
                    id = number;
                    high = false;
                }
                else
                {
                    high = true;
                    if (id > 0)
                    {
                        Flight known;
                        if (!ById.TryGetValue(id, out known))
                        {
                            known = new Flight { Range = -1f, Reach = -1f, Force = -1f };
                        }
                        var value = number / 1000f;
                        known.Speed = value > 0f ? Mathf.Clamp(value, MinSpeed, MaxSpeed) : 1f;
                        ById[id] = known;
                    }
                }
            }
        }

        /// <summary>
        /// Pairs of id and arc multiplier, in millionths under key 25 and thousandths under key 18.
        /// For example, 1500000 under key 25 reads as 1.5. Values are held to 0.02..6, and zero or
        /// below clears the arc.
        /// </summary>
        private static void ReadArcs(Hashtable data)
        {
            var columns = Family(data, 25, ArcKey, out _fineArc);
            if (columns == null)
            {
                return;
            }
            var scale = _fineArc ? Millionths : 1000f;
            var id = 0;
            var high = true;
            foreach (var item in columns)
            {
                var number = Convert.ToInt32(item);
                if (high)
                {
                    id = number;
                    high = false;
                }
                else
                {
                    high = true;
                    if (id > 0)
                    {
                        Flight known;
                        if (!ById.TryGetValue(id, out known))
                        {
                            known = new Flight { Range = -1f, Reach = -1f, Force = -1f, Speed = 1f };
                        }
                        known.Arc = number > 0 ? Mathf.Clamp(number / scale, MinArc, MaxArc) : 0f;
                        ById[id] = known;
                    }
                }
            }
        }

        // Each launcher's launch pitch in degrees, in tenths or, under the fine
        // key, in hundredths.
        private static void ReadFine(Hashtable data)
        {
            // Pairs of id and pitch; for example, -250 under key 23 reads as -2.5 degrees. Values
            // are held to -45..+60.
            var columns = Family(data, 23, FineKey, out _fineness);
            if (columns == null)
            {
                return;
            }
            var scale = _fineness ? Hundredths : Tenths;
            var id = 0;
            var high = true;
            foreach (var item in columns)
            {
                var number = Convert.ToInt32(item);
                if (high)
                {
                    id = number;
                    high = false;
                }
                else
                {
                    high = true;
                    if (id > 0)
                    {
                        var known = Known(id);
                        known.Fine = Mathf.Clamp(number / scale, MinFine, MaxFine);
                        ById[id] = known;
                    }
                }
            }
        }

        /// <summary>
        /// Groups of three: id, fuse flags and bounce count. For example, [5, 7, 9] keeps flags 7
        /// &amp; 3 = 3 and holds the bounces to 5.
        /// </summary>
        private static void ReadFuses(Hashtable data)
        {
            var columns = Listed(data, 20);
            if (columns == null)
            {
                return;
            }
            var raw = new int[3];
            var fill = 0;
            foreach (var item in columns)
            {
                raw[fill++] = Convert.ToInt32(item);
                if (fill < 3)
                {
                    continue;
                }
                fill = 0;
                if (raw[0] > 0)
                {
                    var known = Known(raw[0]);
                    known.Fuse = raw[1] & (FuseByRange | AtRest);
                    known.Bounces = Mathf.Clamp(raw[2], 0, MaxBounces);
                    ById[raw[0]] = known;
                }
            }
        }

        // Per-weapon floors behind cover, taking the place of the rule's one floor
        private static void ReadCovers(Hashtable data)
        {
            // Cleared even when key 28 is absent, so floors from an earlier table never survive.
            // The pairs are an id and a floor in thousandths: 250 reads as 0.25, and values are
            // held to 0..1.
            CoverById.Clear();
            var columns = Listed(data, 28);
            if (columns == null)
            {
                return;
            }
            var id = 0;
            var high = true;
            foreach (var item in columns)
            {
                var number = Convert.ToInt32(item);
                if (high)
                {
                    id = number;
                    high = false;
                }
                else
                {
                    high = true;
                    if (id > 0)
                    {
                        CoverById[id] = Mathf.Clamp01(number / 1000f);
                    }
                }
            }
        }

        /// <summary>
        /// Tries the byte key first and then the int key, because a boxed byte and a boxed int with
        /// the same number are different Hashtable keys. A value that is not a collection yields
        /// null, and the column is then ignored.
        /// </summary>
        private static ICollection Listed(Hashtable data, byte key)
        {
            if (data == null)
            {
                return null;
            }
            if (data.ContainsKey(key))
            {
                return data[key] as ICollection;
            }
            return data.ContainsKey((int)key) ? data[(int)key] as ICollection : null;
        }

        // The fine key's column when the server sent it, the older key's when not.
        private static ICollection Family(Hashtable data, byte fine, byte old, out bool isFine)
        {
            // Present but unreadable under the fine key still counts as fine, so the older key is
            // then not read at all.
            isFine = data != null && (data.ContainsKey(fine) || data.ContainsKey((int)fine));
            return Listed(data, isFine ? fine : old);
        }

        /// <summary>
        /// The weapon's current Flight, or a new one that keeps the game's range, reach, force and
        /// speed.
        /// </summary>
        private static Flight Known(int id)
        {
            Flight value;
            return ById.TryGetValue(id, out value) ? value : new Flight { Range = -1f, Reach = -1f, Force = -1f, Speed = 1f };
        }

        /// <summary>
        /// Four ints: cover mode, floor in thousandths, sight points and teammate push. For
        /// example, [2, 300, 4, 0] cuts behind cover with a floor of 0.3 over 4 points and no
        /// teammate push. Fewer than four values keep the game's rule, and any points value other
        /// than 4 becomes 8.
        /// </summary>
        private static Rule ReadRule(Hashtable data)
        {
            object raw = null;
            if (data.ContainsKey(RuleKey))
            {
                raw = data[RuleKey];
            }
            else if (data.ContainsKey((int)RuleKey))
            {
                raw = data[(int)RuleKey];
            }
            var columns = raw as ICollection;
            if (columns == null || columns.Count < 4)
            {
                return new Rule();
            }
            var id = new int[4];
            var fill = 0;
            foreach (var item in columns)
            {
                if (fill < 4)
                {
                    id[fill++] = Convert.ToInt32(item);
                }
            }
            const int four = 4;
            return new Rule
            {
                Known = true,
                Cover = id[0],
                Floor = Mathf.Clamp01(id[1] / 1000f),
                Points = id[2] == four ? four : 8,
                Allies = id[3] != 0,
            };
        }

        /// <summary>
        /// Builds the summary line that OnServer and Command log; the key numbers it shows tell
        /// which key family each column came from.
        /// </summary>
        private static string Text()
        {
            var text = "push: " + (_rule.Known
                ? (_rule.Cover == 2
                    ? "cut behind cover (floor " + _rule.Floor.ToString("0.##") + ", " + _rule.Points + " points" + OwnFloors() + ")"
                    : "not cut by cover") + (_rule.Allies ? ", teammates push" : ", no teammate push")
                : "the game's") + "; ";
            if (ById.Count == 0)
            {
                return text + "none set, the game's flight";
            }
            // Ids are sorted so the same settings always give the same line, which the _told
            // comparison relies on.
            var keys = new List<int>(ById.Keys);
            keys.Sort();
            var line = text + "keys " + (_table ? "24" : "13") + "/" + (_fineArc ? "25" : "18") + "/" + (_fineness ? "23" : "19") + "; ";
            foreach (var id in keys)
            {
                var known = ById[id];
                line += id + ": range " + Part(known.Range) + ", reach " + Part(known.Reach) + ", force " + Part(known.Force)
                    + (known.Speed > 0f && known.Speed != 1f ? ", speed x" + known.Speed.ToString("0.##") : string.Empty)
                    + (known.Arc > 0f ? ", arc x" + known.Arc.ToString("0.######") + (known.Range > 0f ? string.Empty : " (no range, unused)") : string.Empty)
                    + (known.Fine != 0f ? ", launch pitch " + known.Fine.ToString("+0.##;-0.##") + " deg" : string.Empty)
                    + ((known.Fuse & FuseByRange) != 0 ? ", no fuse: bursts at its range" : string.Empty)
                    + ((known.Fuse & AtRest) != 0 ? ", bursts at rest" : string.Empty)
                    + (known.Bounces > 0 ? ", bursts on touch " + known.Bounces : string.Empty) + "; ";
            }
            return line;
        }

        private static string OwnFloors()
        {
            if (CoverById.Count == 0)
            {
                return string.Empty;
            }
            var ids = new List<int>(CoverById.Keys);
            ids.Sort();
            var text = "; own floors";
            foreach (var id in ids)
            {
                text += " " + id + " " + CoverById[id].ToString("0.###");
            }
            return text;
        }

        /// <summary>
        /// Turns the -1 sentinel into "game".
        /// </summary>
        private static string Part(float value)
        {
            return value < 0f ? "game" : value.ToString("0.##");
        }

        /// <summary>
        /// False when the table is empty, the weapon is null, or its id is not above zero or not in
        /// the table; flight is left at its default then.
        /// </summary>
        private static bool Own(object weapon, out Flight flight)
        {
            flight = new Flight();
            if (ById.Count == 0 || weapon == null)
            {
                return false;
            }
            var id = Zoom.IdOf(weapon);
            return id > 0 && ById.TryGetValue(id, out flight);
        }

        /// <summary>A throw's effective radius: the host's reach, or the stock one
        /// when the weapon has none; a grenade's or bomb's stock outside (0, 75]
        /// falls back to a fixed reach</summary>
        public static float PushRadius(float stock, object shot, object weapon)
        {
            // Only a positive host reach replaces the radius. For a grenade, a stock radius of 0
            // or 80 becomes 28.5 and 20 stays 20; other types keep the stock radius.
            Flight known;
            if (Own(weapon, out known) && known.Reach > 0f)
            {
                return known.Reach;
            }
            var model = TypeOf(shot);
            if (model == GrenadeType || model == BombType)
            {
                return 0f < stock && stock <= 75f ? stock : FallbackReach;
            }
            return stock;
        }

        /// <summary>The push at this distance: the force at the thrower falling to
        /// none at the reach; the stock force when the weapon has none</summary>
        public static float PushForce(float stock, float reach, float distance, object shot, object weapon)
        {
            // Linear falloff from the host's force, using the reach the caller passes in. A force
            // of 12 with reach 8 at distance 2 gives 12 × 6 / 8 = 9, and a reach of zero or below
            // gives no push.
            if (!Own(weapon, out var known) || known.Force < 0f)
            {
                return stock;
            }
            return reach > 0f ? known.Force * (reach - distance) / reach : 0f;
        }

        /// <summary>The bomb's push scale: whole when the host set the weapon's
        /// force, the stock third when not</summary>
        public static float BombScale(object shot, object weapon)
        {
            // A host force of 0 still counts as set and gives the whole push, because only the -1
            // sentinel falls back to 0.33.
            Flight known;
            return Own(weapon, out known) && known.Force >= 0f ? 1f : BombThird;
        }

        /// <summary>The host's cut on the pushes: nothing off a teammate's throw
        /// when the rule says teammates do not push, and the cover share of the
        /// push when the rule cuts behind cover; whatever the host did not send
        /// stays the game's push. A failure stops cutting for this battle and
        /// answers the push as it was</summary>
        public static float PushCut(float push, object shot, object shooter, object target, object weapon)
        {
            // A missing rule, an earlier failure, no push, a missing shot or target, or a self-hit
            // all return the push as is. A null shooter skips the teammate check but can still be
            // cut by cover.
            if (!_rule.Known || _cutFailed || push <= 0f || shot == null || target == null || ReferenceEquals(shooter, target))
            {
                return push;
            }
            try
            {
                if (!_rule.Allies && shooter != null && Allies(shooter, target))
                {
                    return 0f;
                }
                // For example, with a floor of 0.3, 8 points and 2 of them seen, a push of 10
                // becomes 10 × (0.3 + 0.7 × 2 / 8) = 4.75.
                return _rule.Cover == 2 ? push * CoverShare(shot, shooter as Component, target as Component, FloorOf(weapon)) : push;
            }
            catch (Exception err)
            {
                _cutFailed = true;
                Debug.LogWarning("[CCNetcode] push cut off for this battle, the game's push stays (" + err.GetType().Name + ": " + err.Message + ")");
                return push;
            }
        }

        /// <summary>
        /// The per-weapon floor when the host sent one for this weapon id, else the rule's floor;
        /// no id is looked up when no per-weapon floors exist.
        /// </summary>
        private static float FloorOf(object weapon)
        {
            float floor;
            var id = CoverById.Count > 0 ? Zoom.IdOf(weapon) : -1;
            return id > 0 && CoverById.TryGetValue(id, out floor) ? floor : _rule.Floor;
        }

        /// <summary>
        /// Members are found by type and member name through Game.Find. If any is missing, a
        /// MissingMemberException reaches PushCut, which turns the cut off for the battle.
        /// Different teams are never allies; the same team counts as allied only when room settings
        /// exist, the mode is not Deathmatch and friendly fire is off.
        /// </summary>
        private static bool Allies(object shooter, object target)
        {
            if (!_sidesBound)
            {
                _sidesBound = true;
                var player = Game.Find("CombatPlayer");
                var manager = Game.Find("PlayerManager");
                _team = player != null ? player.GetMethod("get_Team", Any) : null;
                _manager = manager != null ? manager.GetMethod("get_Instance", Any) : null;
                _room = manager != null ? manager.GetMethod("get_RoomSettings", Any) : null;
                var rules = _room != null ? _room.ReturnType : null;
                _mode = rules != null ? rules.GetMethod("get_GameMode", Any) : null;
                _friendlyFire = rules != null ? rules.GetMethod("get_FriendlyFire", Any) : null;
            }
            if (_team == null || _manager == null || _room == null || _mode == null || _friendlyFire == null)
            {
                throw new MissingMemberException("CombatPlayer.get_Team or PlayerManager's room settings");
            }
            if (Convert.ToInt32(_team.Invoke(shooter, null)) != Convert.ToInt32(_team.Invoke(target, null)))
            {
                return false;
            }
            var owner = _manager.Invoke(null, null);
            var room = owner != null ? _room.Invoke(owner, null) : null;
            return room != null && Convert.ToInt32(_mode.Invoke(room, null)) != Deathmatch && !(bool)_friendlyFire.Invoke(room, null);
        }

        /// <summary>The share of the blast still thrown: the floor when none of
        /// the body's points is seen from the burst, rising to the whole blast as
        /// they are; the whole blast when all four central points are seen or the
        /// line starts inside cover. A rocket's line starts from its launch side</summary>
        private static float CoverShare(object shot, Component shooter, Component body, float floor)
        {
            // No body to test means no cover, so the whole push passes.
            if (body == null)
            {
                return 1f;
            }
            if (_burst == null || _burst.DeclaringType != shot.GetType())
            {
                _burst = shot.GetType().GetMethod("get_Origin", Any);
            }
            if (_burst == null)
            {
                throw new MissingMemberException("lb.get_Origin");
            }
            // The burst point comes from the shot's get_Origin; a rocket's line is then traced
            // from the launch side that LaunchFrom chooses.
            var at = (Vector3)_burst.Invoke(shot, null);
            var launch = TypeOf(shot) == RocketType ? LaunchFrom(at, shot, shooter) : null;
            // Start fails only when something sits right above a burst that has no launch point,
            // and the blast then counts as unblocked.
            if (!Start(at, launch, shooter, body, out var from))
            {
                return 1f;
            }
            var pos = body.transform.position;
            var crouched = Crouched(body);
            // The four central points run from 1 unit up to the eye, at lower heights when the
            // body is crouched. Each blocked line that starts within 0.1 units of its hit adds one
            // to inside.
            var shin = crouched ? 2f : 3.5f;
            var chest = crouched ? 3.3f : 5f;
            var eye = crouched ? 4.7f : 6.27f;
            var inside = 0;
            var hits = (Sees(from, pos + Vector3.up, body, ref inside) ? 1 : 0)
                + (Sees(from, pos + Vector3.up * shin, body, ref inside) ? 1 : 0)
                + (Sees(from, pos + Vector3.up * chest, body, ref inside) ? 1 : 0)
                + (Sees(from, pos + Vector3.up * eye, body, ref inside) ? 1 : 0);
            // Checked before the side points are added, so only the central four decide the
            // whole-blast case.
            if (hits == 4 || inside == 4)
            {
                return 1f;
            }
            var total = _rule.Points;
            if (total == 8)
            {
                // The side points sit 0.7 units either way, at right angles to the level line from
                // the start to the body; when the start is straight above the body, the x axis is
                // used.
                var away = new Vector3(pos.x - from.x, 0f, pos.z - from.z);
                var side = away.sqrMagnitude > 0.000001f ? new Vector3(-away.z, 0f, away.x).normalized * Side : new Vector3(Side, 0f, 0f);
                hits += (Sees(from, pos + side + Vector3.up * shin, body, ref inside) ? 1 : 0)
                    + (Sees(from, pos - side + Vector3.up * shin, body, ref inside) ? 1 : 0)
                    + (Sees(from, pos + side + Vector3.up * chest, body, ref inside) ? 1 : 0)
                    + (Sees(from, pos - side + Vector3.up * chest, body, ref inside) ? 1 : 0);
            }
            // With 4 points and 1 seen over a floor of 0.2, the share is 0.2 + 0.8 × 1 / 4 = 0.4.
            return floor + (1f - floor) * hits / total;
        }

        /// <summary>
        /// The rocket's launch point. It starts from the shot's cte field when that is not zero.
        /// Without a shooter, that value or null is returned. With a shooter, a launch point less
        /// than 1 unit above the shooter's position is moved to 3.5 units above it. A launch point
        /// within 5 units of the burst is moved to eye height, 6.27 units above the shooter.
        /// </summary>
        private static Vector3? LaunchFrom(Vector3 burst, object shot, Component shooter)
        {
            Vector3? launch = null;
            if (Bind(shot.GetType()))
            {
                var origin = (Vector3)_origin.GetValue(shot);
                if (origin != Vector3.zero)
                {
                    launch = origin;
                }
            }
            if (shooter == null)
            {
                return launch;
            }
            var at = shooter.transform.position;
            if (launch == null || launch.Value.y - at.y < 1f)
            {
                launch = at + Vector3.up * Centre;
            }
            if ((launch.Value - burst).magnitude <= 5f)
            {
                launch = at + Vector3.up * Eye;
            }
            return launch;
        }

        // The line's first point: with a launch point, just off the surface the
        // launch line meets near the burst (on the launch side), or a step back
        // from the burst toward the launch; without one, just above the burst,
        // unless something sits right above it
        private static bool Start(Vector3 burst, Vector3? launch, Component shooter, Component body, out Vector3 start)
        {
            if (launch != null)
            {
                var at = launch.Value;
                var between = burst - at;
                var length = between.magnitude;
                if (length > 0.05f)
                {
                    var direction = between / length;
                    // The ray runs 1 unit past the burst so that a wall at the burst is found, but
                    // a surface more than 3 units from the burst is ignored.
                    if (Nearest(at, direction, length + 1f, shooter, body, out var hit) && (hit.point - burst).magnitude <= 3f)
                    {
                        // The normal is turned to face the launch point, so the start lands on the
                        // launch side of the surface.
                        var normal = Vector3.Dot(hit.normal, at - hit.point) < 0f ? -hit.normal : hit.normal;
                        if (normal.sqrMagnitude > 0.5f)
                        {
                            start = hit.point + normal * Step;
                            return true;
                        }
                    }
                    // With no usable surface, the line starts one step back from the burst toward
                    // the launch.
                    start = burst - direction * Step;
                    return true;
                }
            }
            // Also reached when the launch point lies within 0.05 units of the burst; a hit on the
            // short upward probe makes Start fail.
            start = burst + Vector3.up * Step;
            return !Nearest(burst + Vector3.up * Lift, Vector3.up, Step - Lift, shooter, body, out _);
        }

        private static bool Sees(Vector3 from, Vector3 to, Component body, ref int inside)
        {
            // Points within 0.8 units always count as seen, without a raycast.
            var between = to - from;
            if (between.sqrMagnitude < NearSq)
            {
                return true;
            }
            var length = between.magnitude;
            // Nearest gets no shooter here, so the thrower's own colliders can block a sight line
            // while the body's own colliders never do.
            if (!Nearest(from, between / length, length, null, body, out var hit) || hit.distance >= OwnWall * length)
            {
                return true;
            }
            if (hit.distance < InsideUnits)
            {
                inside++;
            }
            return false;
        }

        /// <summary>
        /// RaycastAll returns hits in no set order, so the loop keeps the closest one, skipping
        /// trigger colliders and anything under the body's or shooter's transform. For example,
        /// hits at 4, 2 and 6 give the one at 2.
        /// </summary>
        private static bool Nearest(Vector3 from, Vector3 direction, float length, Component shooter, Component body, out RaycastHit nearest)
        {
            nearest = default(RaycastHit);
            var hits = Physics.RaycastAll(from, direction, length, CoverMask, QueryTriggerInteraction.Ignore);
            var any = false;
            for (var i = 0; i < hits.Length; i++)
            {
                var hit = hits[i].collider;
                if (hit == null
                    || (body != null && hit.transform.IsChildOf(body.transform))
                    || (shooter != null && hit.transform.IsChildOf(shooter.transform)))
                {
                    continue;
                }
                if (!any || hits[i].distance < nearest.distance)
                {
                    nearest = hits[i];
                    any = true;
                }
            }
            return any;
        }

        /// <summary>
        /// Looks up the SoldierController type and its crouch field. While the type is not found,
        /// the lookup is tried again on every call. A missing type, field or component means
        /// standing heights.
        /// </summary>
        private static bool Crouched(Component body)
        {
            if (_soldier == null)
            {
                _soldier = Game.Find("SoldierController");
                _crouch = _soldier != null ? _soldier.GetField("crouch", Any) : null;
            }
            if (_soldier == null || _crouch == null)
            {
                return false;
            }
            var controller = body.GetComponentInChildren(_soldier);
            return controller != null && (bool)_crouch.GetValue(controller);
        }

        /// <summary>A thrown round's flight under the host's launcher: cut where
        /// it reaches the host's range, ended where it comes to rest when the
        /// host's fuse or bounces say so, and timed at the host's speed. Bombs
        /// only take the speed. A failure stops remaking flights for the battle</summary>
        public static object Grenade(object shot, object weapon)
        {
            // Clears the arc state that ArcStep stored, so the Arc hooks answer the stock values
            // until the next ArcStep.
            _arcScale = 1f;
            _arcReach = 0f;
            ClearThrow();
            if (shot == null || _failed || !Own(weapon, out var flight))
            {
                return shot;
            }
            var speed = flight.Speed > 0f ? flight.Speed : 1f;
            // Bombs keep their flight path and take only the speed change.
            var caps = TypeOf(shot) != BombType;
            var ranged = flight.Range > 0f && caps;
            var burst = (flight.Fuse != 0 || flight.Bounces > 0) && caps;
            // Nothing to change returns the shot itself, not a copy.
            if (!ranged && !burst && speed == 1f)
            {
                return shot;
            }
            try
            {
                if (!Bind(shot.GetType()))
                {
                    return shot;
                }
                if (!ranged && !burst)
                {
                    return Faster(shot, speed);
                }
                // A list of Vector3 points; Ended times a cut at 50 ms per point index over the
                // speed.
                var trajectory = _trajectory.GetValue(shot) as ArrayList;
                if (trajectory == null || trajectory.Count < 2)
                {
                    return shot;
                }
                var start = (Vector3)_origin.GetValue(shot);
                for (var i = 1; i < trajectory.Count; i++)
                {
                    var point = (Vector3)trajectory[i];
                    var before = (Vector3)trajectory[i - 1];
                    // Rest is two equal points followed by a third equal point or the end. For
                    // example, [A, B, C, C, C] with i = 3 keeps [A, B, C], ends at C with no
                    // facing, and lands 2 / speed steps after launch.
                    if (burst && point == before && (i + 1 >= trajectory.Count || (Vector3)trajectory[i + 1] == point))
                    {
                        return Ended(shot, new ArrayList(trajectory.GetRange(0, i)), before, Vector3.zero, (i - 1) / speed);
                    }
                    // The range is measured from the shot's cte field, not from the first
                    // trajectory point.
                    if (!ranged || (point - start).magnitude < flight.Range)
                    {
                        continue;
                    }
                    // For example, with the previous point 30 units out, the next one 40 units out
                    // on the same line and a range of 35, the factor is 0.5. The new end is the
                    // midpoint, and the flight lasts (i - 1 + 0.5) / speed steps.
                    var factor = Crossing(before - start, point - before, flight.Range);
                    var at = before + (point - before) * factor;
                    var points = new ArrayList(trajectory.GetRange(0, i));
                    points.Add(at);
                    return Ended(shot, points, at, point - before, (i - 1 + factor) / speed);
                }
                // Never rests and never reaches the range, so only the timing changes.
                return Faster(shot, speed);
            }
            catch (Exception err)
            {
                _failed = true;
                Debug.LogWarning("[CCNetcode] launcher range off for this battle, rounds fly as the game has them (" + err.GetType().Name + ": " + err.Message + ")");
                return shot;
            }
        }

        /// <summary>
        /// MemberwiseClone makes a shallow copy, so the original shot keeps its fields. The copy
        /// gets the new end, facing and trajectory, and lands round(50 × ticks) ms after its launch
        /// time.
        /// </summary>
        private static object Ended(object shot, ArrayList points, Vector3 end, Vector3 facing, float ticks)
        {
            var copy = Clone.Invoke(shot, null);
            _point.SetValue(copy, end);
            _facing.SetValue(copy, facing);
            _trajectory.SetValue(copy, points);
            var launched = (long)_launchAt.GetValue(copy);
            _landing.SetValue(copy, launched + (long)Math.Round(StepMs * ticks));
            return copy;
        }

        /// <summary>
        /// Shot fields that Bind fills, then the throw state: ArcStep writes it and ArcAim,
        /// ArcFuse, ArcReflect, ArcGravity, ArcRest and ArcNear read it.
        /// </summary>
        private static FieldInfo _point, _facing, _landing, _launchAt, _trajectory, _origin;
        private static float _arcScale = 1f;
        private static float _arcReach;
        private static float _arcFine;
        private static int _arcFuse;
        private static int _arcBounces;
        private static int _arcHits;

        /// <summary>
        /// Clears the pitch, fuse, bounce count and hit count; the callers reset the arc scale and
        /// reach beside it.
        /// </summary>
        private static void ClearThrow()
        {
            _arcFine = 0f;
            _arcFuse = 0;
            _arcBounces = 0;
            _arcHits = 0;
        }

        /// <summary>The step hook: for a weapon with a host arc and range, the
        /// stock step scaled by the arc, the scale and the reach kept for the
        /// other arc hooks; the host's throw settings (launch pitch, fuse, bounce
        /// count) kept for the launch that follows. A weapon with none, or a
        /// failure, answers the stock</summary>
        public static float ArcStep(float stock, object weapon)
        {
            _arcScale = 1f;
            _arcReach = 0f;
            ClearThrow();
            if (_failed || !Own(weapon, out var flight))
            {
                return stock;
            }
            // An arc needs a host range too; an arc without one is inert, which Text marks "no
            // range, unused".
            var launches = flight.Arc > 0f && flight.Range > 0f;
            var throws = flight.Fine != 0f || flight.Fuse != 0 || flight.Bounces > 0;
            if (!launches && !throws)
            {
                return stock;
            }
            try
            {
                // The shot members are bound from the type Game.Find returns for this name, before
                // any throw state is stored.
                var shot = Game.Find("lb");
                if (shot == null || !Bind(shot))
                {
                    return stock;
                }
                _arcFine = flight.Fine;
                _arcFuse = flight.Fuse;
                _arcBounces = flight.Bounces;
                // Pitch, fuse and bounces are kept even when there is no arc, and the step stays
                // stock then.
                if (!launches)
                {
                    return stock;
                }
                _arcScale = flight.Arc;
                // For example, a stock step of 20 with an arc of 1.5 gives 30; ArcNear then
                // answers the smaller of its stock value and 30.
                _arcReach = stock * flight.Arc;
                return _arcReach;
            }
            catch (Exception err)
            {
                _failed = true;
                _arcScale = 1f;
                _arcReach = 0f;
                ClearThrow();
                Debug.LogWarning("[CCNetcode] launcher arc off for this battle, rounds fly as the game has them (" + err.GetType().Name + ": " + err.Message + ")");
                return stock;
            }
        }

        /// <summary>The aim hook's direction pitched up by the launcher's degrees,
        /// held to the soldier's -89..+80; with no pitch, a ray shorter than the
        /// near reach, or one straight up or down, the direction stays as sent</summary>
        public static Vector3 ArcAim(Vector3 direction)
        {
            var fine = _arcFine;
            if (fine == 0f)
            {
                return direction;
            }
            var distance = direction.magnitude;
            var level = new Vector3(direction.x, 0f, direction.z);
            var reach = level.magnitude;
            if (distance < ArcNear(PointBlank) || reach < 0.0001f)
            {
                return direction;
            }
            // Adds the pitch to the ray's elevation in degrees, holds the sum to -89..+80, and
            // rebuilds the ray at its old length. For example, (10, 0, 0) with +10 degrees becomes
            // about (9.85, 1.74, 0).
            var angle = Mathf.Clamp(Mathf.Atan2(direction.y, reach) * 57.29578f + fine, MinAim, MaxAim) * 0.017453292f;
            return (level / reach * Mathf.Cos(angle) + Vector3.up * Mathf.Sin(angle)) * distance;
        }

        /// <summary>The flight's resting hold: the cap when the host's fuse bursts
        /// at range or the host counts bounces, the stock value otherwise</summary>
        public static int ArcFuse(int ticks)
        {
            // For example, a stock hold of 10 with 2 bounces answers 46.
            return (_arcFuse & FuseByRange) != 0 || _arcBounces > 0 ? FuseCap : ticks;
        }

        /// <summary>The reflection hook: once the host's bounce count is spent,
        /// the round stops at the hit</summary>
        public static Vector3 ArcReflect(Vector3 bounced)
        {
            // Counts hits from the last ClearThrow. With 3 bounces, the first two reflections pass
            // and the third returns zero, which stops the round.
            if (_arcBounces <= 0)
            {
                return bounced;
            }
            _arcHits++;
            return _arcHits < _arcBounces ? bounced : Vector3.zero;
        }

        /// <summary>The gravity hook: the stock drop scaled by the host's arc</summary>
        public static float ArcGravity(float stock)
        {
            // _arcScale is 1 whenever no host arc is set, so the stock drop passes unchanged.
            return stock * _arcScale;
        }

        /// <summary>The rest hook: the stock value scaled by the host's arc</summary>
        public static float ArcRest(float stock)
        {
            return stock * _arcScale;
        }

        /// <summary>The near range: the stock one, or the arc's reach when that is
        /// shorter</summary>
        public static float ArcNear(float stock)
        {
            return _arcReach > 0f ? Mathf.Min(stock, _arcReach) : stock;
        }

        /// <summary>The same flight at the host's speed: a copy with its landing
        /// time scaled; at 1.0 the shot itself</summary>
        private static object Faster(object shot, float speed)
        {
            // For example, a shot launched at 1000 and landing at 1600, at speed 1.5, lands at
            // 1000 + 400 = 1400 in the copy.
            if (speed == 1f)
            {
                return shot;
            }
            var copy = Clone.Invoke(shot, null);
            var depart = (long)_launchAt.GetValue(copy);
            var arrival = (long)_landing.GetValue(copy);
            _landing.SetValue(copy, depart + (long)Math.Round((arrival - depart) / speed));
            return copy;
        }

        // Where the flight line first reaches the range, as the fraction of the
        // piece between its ends, held to that piece
        private static float Crossing(Vector3 from, Vector3 step, float range)
        {
            // Solves |from + t × step| = range for t, with a = step·step, b = from·step and c =
            // from·from - range², so t = (-b + √(b² - ac)) / a. For example, a point 30 units out
            // moving 10 units along the same line with a range of 35 gives a = 100, b = 300, c =
            // -325 and t = (-300 + 350) / 100 = 0.5. A zero-length piece gives 1.
            var a = Vector3.Dot(step, step);
            if (a < 0.00000001f)
            {
                return 1f;
            }
            var b = Vector3.Dot(from, step);
            var c = Vector3.Dot(from, from) - range * range;
            var inside = b * b - a * c;
            // A negative discriminant, where the line never reaches the range, is set to zero.
            if (inside < 0f)
            {
                inside = 0f;
            }
            return Mathf.Clamp01((-b + Mathf.Sqrt(inside)) / a);
        }

        /// <summary>A rocket cut at the host's range: it bursts at the range along
        /// its line from the muzzle, landing after the range over the launcher's
        /// speed; with no shot given, a new rocket is built along the ray</summary>
        public static object RocketRange(object shot, Ray ray, Transform muzzle, object weapon)
        {
            // Only a weapon with a positive host range is changed, and any earlier failure keeps
            // rockets stock.
            if (_failed || muzzle == null || !Own(weapon, out var flight) || !(flight.Range > 0f))
            {
                return shot;
            }
            try
            {
                // With no shot, the members are bound from the type Game.Find returns for this
                // name.
                var shotType = shot != null ? shot.GetType() : Game.Find("lb");
                if (shotType == null || !Bind(shotType))
                {
                    return shot;
                }
                var at = muzzle.position;
                // The end is the shot's ctb field, or 1000 units along the ray when no shot is
                // given.
                var end = shot != null ? (Vector3)_point.GetValue(shot) : ray.origin + ray.direction * SkyReach;
                var between = end - at;
                var distance = between.magnitude;
                // A shot that already ends within the range is kept. A fresh rocket has no such
                // check, since its end is always 1000 units out.
                if (distance < 0.001f || (shot != null && distance <= flight.Range))
                {
                    return shot;
                }
                // The speed comes from invoking get_Velocity on the weapon object; zero, a
                // negative value or NaN leaves the shot unchanged.
                var speed = Convert.ToSingle(_velocity.Invoke(weapon, null));
                if (!(speed > 0f))
                {
                    return shot;
                }
                var direction = between / distance;
                var origin = at + direction * flight.Range;
                // For example, a range of 35 at speed 70 gives 100 × 35 / 70 = 50 added to the
                // launch time.
                var ticks = (long)(Hundredths * flight.Range / speed);
                if (shot != null)
                {
                    var copy = Clone.Invoke(shot, null);
                    // The copy bursts at the range along the muzzle line, facing back toward the
                    // muzzle.
                    _point.SetValue(copy, origin);
                    _facing.SetValue(copy, -direction);
                    _landing.SetValue(copy, (long)_launchAt.GetValue(copy) + ticks);
                    return copy;
                }
                // The fresh rocket is built at the range point, launched from the muzzle 200 ms
                // after the current network time, and given the muzzle as its first point.
                var fresh = _shotCtor.Invoke(new object[] { origin, -direction, RocketType });
                var launched = Game.NetworkTime() + LaunchDelayMs;
                _launch.Invoke(fresh, new object[] { at, direction, launched, launched + ticks });
                _addPoint.Invoke(fresh, new object[] { at });
                return fresh;
            }
            catch (Exception err)
            {
                _failed = true;
                Debug.LogWarning("[CCNetcode] launcher range off for this battle, rounds fly as the game has them (" + err.GetType().Name + ": " + err.Message + ")");
                return shot;
            }
        }

        /// <summary>
        /// Object.MemberwiseClone found by reflection, used for every shallow copy of a shot.
        /// </summary>
        private static readonly MethodInfo Clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        private static MethodInfo _shotType;
        /// <summary>
        /// Answers -1 for a null shot, a type without get_WeaponType, or any exception. The method
        /// is looked up again whenever the shot's type changes.
        /// </summary>
        private static int TypeOf(object shot)
        {
            if (shot == null)
            {
                return -1;
            }
            try
            {
                if (_shotType == null || _shotType.DeclaringType != shot.GetType())
                {
                    _shotType = shot.GetType().GetMethod("get_WeaponType", Any);
                }
                return _shotType != null ? Convert.ToInt32(_shotType.Invoke(shot, null)) : -1;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        private static bool _bound, _fineness, _fineArc, _table, _unbound, _failed;
        private static ConstructorInfo _shotCtor;
        private static MethodInfo _launch, _addPoint, _velocity;
        /// <summary>
        /// Binds only once, with the first type given; every later call returns that first result,
        /// and Reset does not clear it. The fields are named ctb, ctc, ctd, cfh, kj and cte. Any
        /// missing member marks everything unbound.
        /// </summary>
        private static bool Bind(Type shot)
        {
            if (_bound)
            {
                return !_unbound;
            }
            _bound = true;
            _point = shot.GetField("ctb", Any);
            _facing = shot.GetField("ctc", Any);
            _landing = shot.GetField("ctd", Any);
            _launchAt = shot.GetField("cfh", Any);
            _trajectory = shot.GetField("kj", Any);
            _origin = shot.GetField("cte", Any);
            _shotCtor = shot.GetConstructor(Any, null, new[] { typeof(Vector3), typeof(Vector3), typeof(byte) }, null);
            _launch = shot.GetMethod("Launch", Any, null, new[] { typeof(Vector3), typeof(Vector3), typeof(long), typeof(long) }, null);
            _addPoint = shot.GetMethod("addPoint", Any, null, new[] { typeof(Vector3) }, null);
            var node = Game.Find("cn");
            _velocity = node != null ? node.GetMethod("get_Velocity", Any) : null;
            if (_point == null || _facing == null || _landing == null || _launchAt == null || _trajectory == null
                || _origin == null || _shotCtor == null || _launch == null || _addPoint == null || _velocity == null || Clone == null)
            {
                _unbound = true;
                Debug.LogWarning("[CCNetcode] launcher range: the shot's members are not where step 122 found them, rounds fly as the game has them");
            }
            return !_unbound;
        }

        /// <summary>
        /// Logs the current summary, adding "(range off)" once binding or a flight change has
        /// failed; it always answers false.
        /// </summary>
        public static bool Command(object[] args)
        {
            Debug.Log("[CCNetcode] launchers: " + Text() + (_unbound || _failed ? " (range off)" : string.Empty));
            return false;
        }
    }
}
