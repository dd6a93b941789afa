/*
 * Applies game event payloads to live game objects, reached through reflection, and draws a
 * distance overlay. Correct.OnEvent moves the local soldier to a position sent with an event.
 * CursorGuard.Tick unlocks a locked cursor when neither the loading popup nor the battle HUD is
 * present. Death.Place hands kill payloads to other handlers, then moves the victim's soldier to
 * the sent point. DistanceMarks.OnEvent stores marks that Draw renders during Unity GUI repaints.
 * Each class binds its reflection handles once, keeps them in static fields, and treats a failed
 * bind as "feature off".
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace CCNetcodeRuntime
{
    public static class Correct
    {
        /// <summary>
        /// Events with any other code are ignored by OnEvent.
        /// </summary>
        const int EventCode = 195;
        /// <summary>
        /// Distance in world units under which a correction is skipped. For example, 0.3 off leaves
        /// the soldier alone, while 2.0 off moves it.
        /// </summary>
        const float Ignore = 0.5f;

        /// <summary>
        /// Set on the first Soldier call, so the lookup is tried only once. After a failed bind,
        /// every later call returns null without retrying.
        /// </summary>
        static bool _bound;
        static MethodInfo _playerManager, _soldierController;
        static FieldInfo _localPlayer;

        public static void OnEvent(int code, Hashtable data)
        {
            // A missing data table or a disabled config flag drops the event before any reflection
            // runs.
            if (code != EventCode || !Config.ServerCorrection || data == null)
            {
                return;
            }
            try
            {
                Vector3 truth = new Vector3(Number(data, 1), Number(data, 2), Number(data, 3));
                // Number returns NaN for an absent key, so this check also rejects payloads that
                // lack any of keys 1 to 3.
                if (float.IsNaN(truth.x) || float.IsNaN(truth.y) || float.IsNaN(truth.z)
                    || float.IsInfinity(truth.x) || float.IsInfinity(truth.y) || float.IsInfinity(truth.z))
                {
                    return;
                }
                Component soldier = Soldier();
                if (soldier == null)
                {
                    return;
                }
                Transform transform = soldier.transform;
                // Straight-line distance between the local position and the sent one, compared
                // against Ignore and shown in the log.
                float miss = (transform.position - truth).magnitude;
                if (miss < Ignore)
                {
                    return;
                }
                transform.position = truth;
                Debug.Log("[CCNetcode] server correction " + miss.ToString("F1")
                    + " -> " + truth.x.ToString("F1") + " " + truth.y.ToString("F1")
                    + " " + truth.z.ToString("F1"));
            }
            catch (Exception ex)
            {
                // Non-numeric payload values make Convert.ToSingle throw, and reflection failures
                // land here too. Both are logged rather than propagated.
                Debug.LogWarning("[CCNetcode] server correction: " + ex.Message);
            }
        }

        /// <summary>
        /// Resolves the local soldier as a Component through the PlayerManager type's static
        /// Instance getter, its LocalPlayer field and that field type's SoldierController getter.
        /// Returns null whenever any link is missing.
        /// </summary>
        static Component Soldier()
        {
            if (!_bound)
            {
                _bound = true;
                Type manager = Game.Find("PlayerManager");
                _playerManager = manager == null ? null
                    : manager.GetMethod("get_Instance", BindingFlags.Public | BindingFlags.Static);
                _localPlayer = manager == null ? null
                    : manager.GetField("LocalPlayer");
                _soldierController = _localPlayer == null ? null
                    : _localPlayer.FieldType.GetMethod("get_SoldierController", Type.EmptyTypes);
                if (_playerManager == null || _soldierController == null)
                {
                    // Logged once, because _bound stops this block from running again.
                    Debug.LogWarning("[CCNetcode] server correction: local player not bound, corrections ignored");
                }
            }
            if (_playerManager == null || _soldierController == null)
            {
                return null;
            }
            object instance = _playerManager.Invoke(null, null);
            object local = instance == null ? null : _localPlayer.GetValue(instance);
            // A destroyed UnityEngine.Object still exists as a C# reference but compares equal to
            // null through Unity's overloaded operator. The cast makes the check use that
            // operator.
            if (local == null || (local is UnityEngine.Object && (UnityEngine.Object)local == null))
            {
                return null;
            }
            return _soldierController.Invoke(local, null) as Component;
        }

        /// <summary>
        /// Boxed byte and boxed int are different Hashtable keys, so the byte form is tried first,
        /// then the int form. A value found under neither becomes NaN.
        /// </summary>
        static float Number(Hashtable data, int key)
        {
            object value = data.ContainsKey((byte)key) ? data[(byte)key]
                : data.ContainsKey(key) ? data[key] : null;
            return value == null ? float.NaN : Convert.ToSingle(value);
        }
    }

    /// <summary>
    /// Watches for a locked cursor with no battle screen and unlocks it.
    /// </summary>
    public static class CursorGuard
    {
        static bool _bound;
        static MethodInfo _hudInstance, _loadingShown;
        /// <summary>
        /// Count of unlocks since start, shown in the warning and in Report.
        /// </summary>
        static int _freed;

        /// <summary>
        /// Does nothing unless the config flag is on and the cursor is currently locked.
        /// </summary>
        public static void Tick()
        {
            if (!Config.CursorGuard || !Screen.lockCursor)
            {
                return;
            }
            try
            {
                Bind();
                // While the loading popup reports shown, the lock is left alone. A missing popup
                // type skips this check.
                if (_loadingShown != null && Convert.ToBoolean(_loadingShown.Invoke(null, null)))
                {
                    return;
                }
                UnityEngine.Object hud = _hudInstance == null ? null
                    : _hudInstance.Invoke(null, null) as UnityEngine.Object;
                // A live HUD means a battle is on screen, so the lock stays. A missing HUD type or
                // getter counts as no HUD, and the cursor gets unlocked.
                if (hud != null)
                {
                    return;
                }
                Screen.lockCursor = false;
                _freed++;
                Debug.LogWarning("[CCNetcode] cursor was locked with no battle on screen, given back (" + _freed + ")");
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Resolves both static getters, public or not, taking no parameters. Like the other
        /// binders it runs at most once per process.
        /// </summary>
        static void Bind()
        {
            if (_bound)
            {
                return;
            }
            _bound = true;
            Type hud = Game.Find("GameHUD");
            _hudInstance = hud == null ? null : hud.GetMethod("get_Instance",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, Type.EmptyTypes, null);
            Type popup = Game.Find("LoadingMapPopup");
            _loadingShown = popup == null ? null : popup.GetMethod("get_Show",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, Type.EmptyTypes, null);
        }

        /// <summary>
        /// Calls Bind itself so the report works even before Tick has run.
        /// </summary>
        public static string Report()
        {
            Bind();
            return "cursor: guard=" + (Config.CursorGuard ? "on" : "off")
                + " locked=" + (Screen.lockCursor ? "yes" : "no")
                + " visible=" + (Cursor.visible ? "yes" : "no")
                + " hud=" + (_hudInstance == null || _hudInstance.Invoke(null, null) as UnityEngine.Object == null ? "none" : "alive")
                + " freed=" + _freed;
        }
    }

    /// <summary>
    /// Relays kill events and, when enabled, moves a remote victim to the sent death point.
    /// </summary>
    public static class Death
    {
        const byte VictimKey = 94;
        const byte PositionKey = 56;
        const byte YawKey = 57;
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        /// <summary>
        /// Largest distance, in world units, the victim may be moved. Compared squared, so a jump
        /// over 10 units (a squared distance above 100) is refused.
        /// </summary>
        const float MaxStep = 10f;

        static bool _bound;
        static bool _ready;
        /// <summary>
        /// Limits the exception warning to one per Reset cycle.
        /// </summary>
        static bool _logged;
        static FieldInfo _players, _localPlayer, _playerId;
        static MethodInfo _managerInstance;

        /// <summary>
        /// Clears the bind cache, so the next Place binds again against whatever manager type it
        /// receives.
        /// </summary>
        internal static void Reset()
        {
            _bound = false;
            _ready = false;
            _logged = false;
        }

        public static void Place(object manager, int actor, Hashtable payload)
        {
            // These three handlers get every payload, before and regardless of the corpse checks
            // below.
            Announcer.OnKill(manager, payload);
            Blood.OnKill(manager, actor, payload);
            KillFx.OnKill(payload);
            if (!Config.CorpseStart || manager == null || payload == null)
            {
                return;
            }
            try
            {
                // Bind caches against the first manager type seen, so later calls reuse those
                // fields.
                if (!Bind(manager.GetType()) || !payload.ContainsKey(VictimKey) || !payload.ContainsKey(PositionKey))
                {
                    return;
                }
                Hashtable point = payload[PositionKey] as Hashtable;
                if (point == null)
                {
                    return;
                }
                int victim = Convert.ToInt32(payload[VictimKey]);
                object local = _localPlayer.GetValue(manager);
                // The local player's own death is left alone. If playerID was not found, this
                // check is skipped and only the Players lookup decides.
                if (local != null && _playerId != null && Convert.ToInt32(_playerId.GetValue(local)) == victim)
                {
                    return;
                }
                IDictionary players = _players.GetValue(manager) as IDictionary;
                // The lookup uses a boxed int key, so a dictionary keyed by another type yields no
                // soldier and the method returns.
                object player = players != null && players.Contains(victim) ? players[victim] : null;
                Component soldier = player as Component;
                if (soldier == null)
                {
                    return;
                }
                Vector3 target = new Vector3(Number(point, 1), Number(point, 2), Number(point, 3));
                // Rejects missing or non-finite coordinates and targets more than MaxStep away
                // from the soldier's current position.
                if (!Finite(target) || (target - soldier.transform.position).sqrMagnitude > MaxStep * MaxStep)
                {
                    return;
                }
                soldier.transform.position = target;
                if (payload.ContainsKey(YawKey))
                {
                    // Only the local Y rotation is replaced. X and Z keep their current values.
                    float yaw = Convert.ToSingle(payload[YawKey]);
                    if (!float.IsNaN(yaw) && !float.IsInfinity(yaw))
                    {
                        Vector3 euler = soldier.transform.localEulerAngles;
                        euler.y = yaw;
                        soldier.transform.localEulerAngles = euler;
                    }
                }
            }
            catch (Exception ex)
            {
                if (!_logged)
                {
                    _logged = true;
                    Debug.LogWarning("[CCNetcode] corpse start left local: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Unlike the other classes' lookups, this one checks only the byte key. An absent key
        /// gives NaN, which Finite then rejects.
        /// </summary>
        static float Number(Hashtable point, byte key)
        {
            object value = point.ContainsKey(key) ? point[key] : null;
            return value == null ? float.NaN : Convert.ToSingle(value);
        }

        static bool Finite(Vector3 v)
        {
            return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z)
                && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
        }

        static bool Bind(Type manager)
        {
            if (_bound)
            {
                return _ready;
            }
            _bound = true;
            try
            {
                _players = manager.GetField("Players", Any);
                _localPlayer = manager.GetField("LocalPlayer", Any);
                _managerInstance = manager.GetMethod("get_Instance", Any);
                if (_localPlayer != null)
                {
                    _playerId = _localPlayer.FieldType.GetField("playerID", Any);
                }
                // playerID is optional; Players and LocalPlayer are both required.
                _ready = _players != null && _localPlayer != null;
                if (!_ready)
                {
                    Debug.LogWarning("[CCNetcode] corpse start off: player list not found");
                }
            }
            catch (Exception ex)
            {
                _ready = false;
                Debug.LogWarning("[CCNetcode] corpse start bind: " + ex.Message);
            }
            return _ready;
        }
    }

    public static class DistanceMarks
    {
        const int EventCode = 196;
        /// <summary>
        /// Flat array, five floats per mark: x, y, z, distance and band index. Mark 0 is the start
        /// point.
        /// </summary>
        static readonly List<float> Marks = new List<float>();
        static readonly Color[] BandColour = {
            new Color(0.30f, 1f, 0.45f, 0.95f), new Color(1f, 0.85f, 0.20f, 0.95f), new Color(1f, 0.40f, 0.30f, 0.95f)
        };
        static readonly string[] BandName = { "ближняя", "средняя", "дальняя" };
        const float Life = 1.5f;
        const float PoleHeight = 8f;
        const int RingSegments = 72;

        static bool _on;
        static float _close, _medium;
        /// <summary>
        /// Starting values mean "no live distance" and "received long ago", so nothing draws until
        /// an event arrives.
        /// </summary>
        static float _live = -1f, _received = -10f;
        static int _limit;
        static float _square;
        static GUIStyle _caption;

        public static void OnEvent(int code, Hashtable data)
        {
            if (code != EventCode)
            {
                return;
            }
            try
            {
                // Each event replaces the whole mark list rather than adding to it.
                Marks.Clear();
                object bounds = Value(data, 2);
                if (bounds == null)
                {
                    // An event without key 2 turns the overlay off.
                    Reset();
                    return;
                }
                _close = Convert.ToSingle(bounds);
                // Convert.ToSingle(null) returns 0, so absent keys 3, 5 and 6 give 0. That skips
                // the medium ring, the limit note and the square units and ticks.
                _medium = Convert.ToSingle(Value(data, 3));
                object live = Value(data, 4);
                _live = live == null ? -1f : Convert.ToSingle(live);
                _limit = (int)Convert.ToSingle(Value(data, 5));
                _square = Convert.ToSingle(Value(data, 6));
                ICollection values = Value(data, 1) as ICollection;
                if (values != null)
                {
                    foreach (object value in values)
                    {
                        Marks.Add(Convert.ToSingle(value));
                    }
                }
                _on = true;
                // Draw shows the overlay only for Life seconds after this timestamp, so it fades
                // out unless events keep coming.
                _received = Time.realtimeSinceStartup;
            }
            catch (Exception ex)
            {
                Reset();
                Debug.LogWarning("[CCNetcode] distance marks: " + ex.Message);
            }
        }

        public static void Reset()
        {
            Marks.Clear();
            _on = false;
            _live = -1f;
            _received = -10f;
        }

        public static void Draw()
        {
            // Draws only in the Repaint pass, so nothing is painted twice in one GUI frame.
            if (!_on || Event.current == null || Event.current.type != EventType.Repaint)
            {
                return;
            }
            if (Time.realtimeSinceStartup - _received > Life)
            {
                return;
            }
            Camera camera = HitboxView.WorldCamera();
            if (camera == null)
            {
                return;
            }
            Color saved = GUI.color;
            // GUI colour and matrix are saved here and restored after the try block, even when
            // drawing throws.
            Matrix4x4 matrix = GUI.matrix;
            try
            {
                HitboxView.EnsurePixel();
                if (_caption == null)
                {
                    _caption = new GUIStyle(GUI.skin.label);
                    _caption.alignment = TextAnchor.MiddleCenter;
                    _caption.fontStyle = FontStyle.Bold;
                    _caption.fontSize = 14;
                    _caption.wordWrap = false;
                }
                // Leftover floats that do not fill a complete group of five are ignored.
                int count = Marks.Count / 5;
                if (count > 0)
                {
                    Vector3 begin = new Vector3(Marks[0], Marks[1], Marks[2]);
                    Ring(camera, begin, _close, BandColour[0], BandName[0] + " до " + Measure(_close));
                    Ring(camera, begin, _medium, BandColour[1], BandName[1] + " до " + Measure(_medium));
                    GUI.color = new Color(1f, 1f, 1f, 0.55f);
                    Vector3 stand = camera.transform.position;
                    // The ruler runs from the start to the camera's position dropped to the
                    // start's height, so it stays level with the start point.
                    Ruler(camera, begin, new Vector3(stand.x, begin.y, stand.z));
                }
                for (int i = 0; i < count; i++)
                {
                    // Band values outside 0 to 2 are clamped before indexing the colour and name
                    // arrays.
                    int band = Mathf.Clamp((int)Marks[i * 5 + 4], 0, 2);
                    Color colour = i == 0 ? Color.white : BandColour[band];
                    Vector3 foot = new Vector3(Marks[i * 5], Marks[i * 5 + 1], Marks[i * 5 + 2]);
                    Vector3 top = foot + new Vector3(0f, PoleHeight, 0f);
                    GUI.color = colour;
                    Segment(camera, foot, top);
                    if (i > 0)
                    {
                        Ruler(camera, new Vector3(Marks[0], Marks[1], Marks[2]), foot);
                    }
                    string text = i == 0 ? "НАЧАЛО" : i + " · " + Measure(Marks[i * 5 + 3]) + " · " + BandName[band];
                    Caption(camera, top, text, colour);
                }
                GUI.matrix = matrix;
                // Three cases: no marks, no live distance (negative), or a live distance with its
                // band. For example, live 12 with close 10 and medium 30 picks band 1.
                string banner = count == 0 ? "Дистанции: выстрели, чтобы поставить начало"
                    : _live < 0f ? "Дистанции: до начала —"
                    : "До начала: " + Measure(_live) + " · " + BandName[_live <= _close ? 0 : _live <= _medium ? 1 : 2];
                // The limit note appears only when a positive limit has been reached.
                if (_limit > 0 && count >= _limit)
                {
                    banner = banner + " · меток " + count + "/" + _limit + ", команда дважды — начать заново";
                }
                Text(new Rect(Screen.width * 0.5f - 300f, Screen.height * 0.16f, 600f, 24f), banner, Color.white);
            }
            catch (Exception) { }
            GUI.matrix = matrix;
            GUI.color = saved;
        }

        static string Number(float value)
        {
            // Invariant culture keeps a dot as the decimal separator whatever the system locale.
            return value.ToString("F1", global::System.Globalization.CultureInfo.InvariantCulture);
        }

        // The ruler painted on the ground: a tick every battle square, with a
        // longer tick every fifth.
        static void Ruler(Camera camera, Vector3 from, Vector3 to)
        {
            Vector3 lift = new Vector3(0f, 0.15f, 0f);
            Segment(camera, from + lift, to + lift);
            Vector3 flat = to - from;
            flat.y = 0f;
            float length = flat.magnitude;
            // No ticks if the square size is unset, the line is shorter than one square, or it
            // would need more than 400 ticks.
            if (_square <= 0f || length < _square || length / _square > 400f)
            {
                return;
            }
            flat /= length;
            Vector3 across = new Vector3(-flat.z, 0f, flat.x);
            // The 3D direction divided by the horizontal length, so each step advances exactly one
            // square horizontally even on a slope. With length 23 and square 5, ticks fall at 5,
            // 10, 15 and 20.
            Vector3 along = (to - from) / length;
            for (int step = 1; step * _square <= length + 0.01f; step++)
            {
                Vector3 mark = from + along * (step * _square) + lift;
                float reach = step % 5 == 0 ? 1.6f : 0.7f;
                Segment(camera, mark - across * reach, mark + across * reach);
            }
        }

        static string Measure(float value)
        {
            // With square 5, a value of 12.5 prints as 12.5 followed by 2.5 in parentheses, the
            // same distance counted in squares.
            return _square > 0f ? Number(value) + " (" + Number(value / _square) + " кв)" : Number(value);
        }

        /// <summary>
        /// Draws a flat circle of 72 chords, 5 degrees each, at the centre's height. Its label sits
        /// on the rim at the point facing the camera.
        /// </summary>
        static void Ring(Camera camera, Vector3 centre, float radius, Color colour, string text)
        {
            if (radius <= 0f)
            {
                return;
            }
            GUI.color = colour;
            Vector3 previous = centre + new Vector3(radius, 0f, 0f);
            for (int i = 1; i <= RingSegments; i++)
            {
                float angle = i * Mathf.PI * 2f / RingSegments;
                Vector3 next = centre + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
                Segment(camera, previous, next);
                previous = next;
            }
            Vector3 away = camera.transform.position - centre;
            away.y = 0f;
            // When the camera is almost directly above the centre there is no usable direction, so
            // the label falls back to world forward.
            if (away.sqrMagnitude < 0.01f)
            {
                away = Vector3.forward;
            }
            Caption(camera, centre + away.normalized * radius + new Vector3(0f, Life, 0f), text, colour);
        }

        /// <summary>
        /// WorldToScreenPoint puts depth in z. A segment with either end at or behind 0.1 is
        /// skipped whole, and y is flipped because GUI y grows downward.
        /// </summary>
        static void Segment(Camera camera, Vector3 from, Vector3 to)
        {
            Vector3 p = camera.WorldToScreenPoint(from);
            Vector3 q = camera.WorldToScreenPoint(to);
            if (p.z <= 0.1f || q.z <= 0.1f)
            {
                return;
            }
            HitboxView.Line(new Vector3(p.x, Screen.height - p.y, 0f), new Vector3(q.x, Screen.height - q.y, 0f));
        }

        /// <summary>
        /// Centres a 300-wide label just above the projected point. Points behind the camera are
        /// skipped.
        /// </summary>
        static void Caption(Camera camera, Vector3 world, string text, Color colour)
        {
            Vector3 p = camera.WorldToScreenPoint(world);
            if (p.z <= 0.1f)
            {
                return;
            }
            Text(new Rect(p.x - 150f, Screen.height - p.y - 24f, 300f, 22f), text, colour);
        }

        /// <summary>
        /// Paints a near-black copy one pixel down and right as a shadow, then the text itself. It
        /// relies on _caption having been created in Draw.
        /// </summary>
        static void Text(Rect rect, string text, Color colour)
        {
            GUI.color = new Color(0f, 0f, 0f, 0.9f);
            GUI.Label(new Rect(rect.x + 1f, rect.y + 1f, rect.width, rect.height), text, _caption);
            GUI.color = colour;
            GUI.Label(rect, text, _caption);
        }

        /// <summary>
        /// Same byte-then-int key lookup as Correct.Number, but returns the raw value, or null when
        /// data is null.
        /// </summary>
        static object Value(Hashtable data, int key)
        {
            if (data == null)
            {
                return null;
            }
            if (data.ContainsKey((byte)key))
            {
                return data[(byte)key];
            }
            return data.ContainsKey(key) ? data[key] : null;
        }
    }
}
