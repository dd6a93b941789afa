using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace CCNetcodeRuntime
{
    // Scoreboard tab: the score column can carry each player's damage, rows keyed by authid.
    // rows: nick click opens the profile menu, own row rings, a copied UID flashes its row,
    // voice-muted players get a strip by the nick
    public static class Tab
    {
        private static readonly Dictionary<int, int> DamageByAuth = new Dictionary<int, int>();

        private const byte RowsKey = 88;                   // RoomProperties.PlayersStats
        private const byte DamageKey = 247;
        private const float SlotWidth = 25f;               // the game draws the rank mark at this offset
        private const float FlashSeconds = 1.2f;           // the copied line blinks this long
        private const float BarAlpha = 0.34f;
        private const int OursFrom = 1000;                 // arm ids from here on get animated emblems

        // the game's short numbers, allocated once per value and then reused
        private static readonly string[] Numbers = new string[10000];
        private static readonly Dictionary<string, string[]> Medals =
            new Dictionary<string, string[]>(StringComparer.Ordinal);
        private static readonly Dictionary<int, Texture2D> Emblems = new Dictionary<int, Texture2D>();
        private static readonly Dictionary<int, string> Shorts = new Dictionary<int, string>();

        // nick fits per slot: three badge widths, short and long rows
        private static readonly Dictionary<string, string>[] Fits = new Dictionary<string, string>[6];
        private static readonly Dictionary<GUIStyle, GUIStyle> Clipped = new Dictionary<GUIStyle, GUIStyle>();
        private static readonly GUIContent NickProbe = new GUIContent();
        private static int _lockedFrame;

        internal static int DrawnFrame = -1;               // the latest TAB frame that drew a nick
        private static int _copiedAuth;
        private static string _flashText = "";
        private static float _copiedUntil;
        private static GUIStyle _flash;
        private static GUIStyle _flashFrom;

        private static readonly Color BarFallback = new Color(1f, 0.52f, 0.02f, 0.34f);
        private static readonly Color RingColour = new Color(1f, 1f, 1f, 0.9f);
        private static int _ringFrame = -1;
        private static int _hoverFrame = -10;
        private static float _voiceRowTried = -1000f;
        private static float _voiceMutedTried = -1000f;
        // red strip by the nick for a voice-muted player
        private static readonly Color MuteStrip = new Color(1f, 0.18f, 0.08f, 0.75f);
        private static int _ownFrame = -1;

        private static bool _bound;
        private static bool _nickLogged;
        private static bool _copyLogged;
        private static MethodInfo _instance;                // kq PlayerManager.Instance
        private static MethodInfo _authId;                  // kq CombatPlayer.AuthID
        private static MethodInfo _rowUser;                 // kq PlayerStat.UserID
        private static MethodInfo _rowPoint;                // kq PlayerStat.Point
        private static FieldInfo _players;                  // kq PlayerManager.Players
        private static FieldInfo _local;                    // PlayerManager.LocalPlayer

        // row highlight bar from the game's skin
        private static GUIStyle _bar;
        private static GUIStyle _barShort;                  // shortened copy for low rows
        private static GUIStyle _ring;
        private static GUIStyle _ringShort;
        private static Rect _ringAt;
        private static bool _ringOff;
        private static bool _barStyled;                     // one lookup try per game run

        // the row's own rect, peeked from the layout group before the row draws
        private static bool _peekBound;                     // one binding try per game run
        private static bool _peekOff;                       // warned once, then the nick's rect is used
        private static bool _rowLit;                         // this row gets its own inset bar this frame
        private static MethodInfo _topLevel;                // GUILayoutUtility.get_topLevel
        private static MethodInfo _peekNext;                // GUILayoutGroup.PeekNext
        private static Func<Rect> _peek;
        private static int _rowAuth;
        private static int _peekFaults;
        private static Rect _row;
        private static Rect _hoverAt;                       // the row's rect last hovered, in screen space
        private static Action<int, string, Rect> _voiceRow;
        private static bool _voiceRowOff = false;

        // voice mute strip, read-only
        private static Func<int, string, bool> _voiceMuted;
        private static bool _voiceMutedOff = false;

        // local player's authid for the own-row ring (cached per frame)
        private static int _ownAuth;

        // the game's clan emblem, one texture per arm
        private static Func<int, Texture2D> _emblemOf;
        private static MethodInfo _emblemStock;
        private static bool _emblemBound;

        // animated clan emblems, provided by CCDailyQuests
        private static Func<int, Texture2D> _animated;
        private static bool _animatedBound;

        // reflection fallback when the stock emblem method does not bind as a delegate
        private static Func<int, Texture2D> _emblemByInvoke;

        private static void Bind()
        {
            if (_bound) return;
            _bound = true;
            try
            {
                Type row = Game.Find("kq");
                Type pm = Game.Find("PlayerManager");
                Type player = Game.Find("CombatPlayer");
                _instance = pm.GetMethod("get_Instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance, null, Type.EmptyTypes, null);
                _players = pm.GetField("Players", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance);
                _local = pm.GetField("LocalPlayer", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance);
                _authId = player.GetMethod("get_AuthID", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance, null, Type.EmptyTypes, null);
                _rowUser = row.GetMethod("get_UserID", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance, null, Type.EmptyTypes, null);
                _rowPoint = row.GetMethod("get_Point", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance, null, Type.EmptyTypes, null);
                if (_instance == null || _authId == null || _rowUser == null || _rowPoint == null) _players = null;
            }
            catch (Exception) { _players = null; }
            if (_players == null) Debug.LogWarning("[CCNetcode] tab bind failed, the score column stays");
        }

        // inbound: stash each player's damage for the next TAB frame to draw from
        public static void OnScorePayload(Hashtable payload)
        {
            if (!Config.TabDamage || payload == null) return;
            try
            {
                Hashtable rows = payload[RowsKey] as Hashtable;
                if (rows == null) return;
                Bind();
                if (_players == null) return;
                IDictionary bag = _players.GetValue(_instance.Invoke(null, null)) as IDictionary;
                if (bag == null) return;
                foreach (DictionaryEntry entry in rows)
                {
                    Hashtable stats = entry.Value as Hashtable;
                    if (stats == null || !stats.ContainsKey(DamageKey) || !bag.Contains(entry.Key)) continue;
                    object nid = bag[entry.Key];
                    if (nid == null) continue;
                    if (DamageByAuth.Count > 512) DamageByAuth.Clear();            // drawn only for players on the server, one round's set
                    DamageByAuth[(int)_authId.Invoke(nid, null)] = Convert.ToInt32(stats[DamageKey]);
                }
            }
            catch (Exception e) { if (Config.Verbose) Debug.LogWarning("[CCNetcode] tab: " + e.Message); }
        }

        public static string ScoreCell(int score, int authId)
        {
            int damage;
            if (Config.TabDamage && DamageByAuth.TryGetValue(authId, out damage)) return Short(damage);
            return Num(score);
        }

        // the game's own short numbers, drawn from the cache in the zero-alloc range
        public static string Num(int value)
        {
            if (value < 0 || value >= Numbers.Length) return value.ToString();
            return Numbers[value] ?? (Numbers[value] = value.ToString());
        }
        public static string Medal(string prefix, int count)
        {
            if (prefix == null || count < 0 || count > 63) return prefix + count;
            string[] table;
            if (!Medals.TryGetValue(prefix, out table))
            {
                if (Medals.Count > 8) Medals.Clear();      // one table per prefix
                Medals[prefix] = table = new string[64];
            }
            return table[count] ?? (table[count] = prefix + count);
        }

        // the emblem drawn from the game's own method, textures cached per arm
        public static Texture2D Emblem(int armId)
        {
            if (armId >= OursFrom) { Texture2D drawn = Animated(armId); if (drawn != null) return drawn; }
            Texture2D cached;
            if (Emblems.TryGetValue(armId, out cached) && cached != null) return cached;
            if (!_emblemBound)
            {
                _emblemBound = true;
                try { _emblemStock = Game.Find("by").GetMethod("GetTexture", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, new[] { typeof(int) }, null); if (_emblemStock != null && _emblemStock.ReturnType == typeof(Texture2D)) _emblemOf = (Func<int, Texture2D>)Delegate.CreateDelegate(typeof(Func<int, Texture2D>), _emblemStock); }
                catch (Exception) { _emblemOf = null; }
                if (_emblemOf == null && _emblemStock != null) _emblemOf = _emblemByInvoke ?? (_emblemByInvoke = id => _emblemStock.Invoke(null, new object[] { id }) as Texture2D);
                if (_emblemOf == null) Debug.LogWarning("[CCNetcode] tab: by.GetTexture(int) not found, rows draw without clan emblems");
            }
            if (_emblemOf == null) return null;
            Texture2D texture = _emblemOf(armId);
            if (texture != null) { if (Emblems.Count > 256) Emblems.Clear(); Emblems[armId] = texture; }   // one per arm ever seen
            return texture;
        }

        // clan emblem frames from DailyQuests' ArmAnim for arm ids from OursFrom up; null falls back to the stock emblem
        private static Texture2D Animated(int armId)
        {
            if (!_animatedBound)
            {
                _animatedBound = true;
                try { Type holder = Game.Foreign("SolviRa.ArmAnim", "CCDailyQuests.Runtime"); MethodInfo find = holder == null ? null : holder.GetMethod("Tab", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, new[] { typeof(int) }, null); if (find != null && find.ReturnType == typeof(Texture2D)) _animated = (Func<int, Texture2D>)Delegate.CreateDelegate(typeof(Func<int, Texture2D>), find, false); }
                catch (Exception) { _animated = null; }
                if (_animated == null) Debug.LogWarning("[CCNetcode] tab: CCDailyQuests.ArmAnim.Tab(int) not found, clan emblems in TAB stay still");
            }
            if (_animated == null) return null;
            try { return _animated(armId); }
            catch (Exception e) { _animated = null; Debug.LogWarning("[CCNetcode] tab: animated clan emblems off: " + e.GetType().Name + ": " + e.Message); return null; }
        }
        public static string ScoreHeader(string text)
        {
            if (!Config.TabDamage || DamageByAuth.Count == 0 || string.IsNullOrEmpty(text)) return text;
            return text[0] < 128 ? "Damage" : "Урон";   // assigned when the first payload lands
        }
        // sort the damage column by the round total
        public static int SortValue(object row)
        {
            Bind();
            try
            {
                int damage;
                if (Config.TabDamage && _players != null && DamageByAuth.TryGetValue((int)_rowUser.Invoke(row, null), out damage)) return damage;
                return (int)_rowPoint.Invoke(row, null);
            }
            catch (Exception) { return 0; }
        }

        // the nick as one clipped label with the rank badge inside its slot, then the
        // seam: record what TAB drew this frame, flash the copied row, take the row's clicks
        public static void NickLabel(string text, GUIStyle style, GUILayoutOption[] options, float width,
            bool victim, bool nemesis, int dominations, int authId)
        {
            DrawnFrame = Time.frameCount;
            GUIStyle clip = null;
            string fitted = null;
            float nickW = width;
            try
            {
                if (style != null && !string.IsNullOrEmpty(text) && width > 0f)
                {
                    int slot = victim || nemesis ? 0 : dominations > 0 ? 1 : 2;       // badge slot: victim or nemesis, dominations, none
                    nickW = width + slot * SlotWidth;
                    clip = ClipCopy(style);
                    fitted = Nick(text, clip, nickW, (width < 100f ? 0 : 3) + slot);  // separate caches for short and long rows
                }
            }
            catch (Exception e) { fitted = null; if (!_nickLogged) { _nickLogged = true; Debug.LogWarning("[CCNetcode] tab nick: " + e.Message); } }
            if (fitted == null)
            {
                GUILayout.Label(text, style, options);
            }
            else
            {
                GUILayout.Label(GUIContent.none, style, options);               // the slot, shaped by the game's own options
                if (Event.current.type == EventType.Repaint)
                {
                    Rect slot = GUILayoutUtility.GetLastRect();
                    GUI.Label(new Rect(slot.x, slot.y, nickW, slot.height), fitted, clip);   // label at the rank's width, origin unchanged
                }
            }
            RowClick(authId, text, style);                                      // one per row
        }
        public static void VoiceControls(int authId, string nick, Rect nameRect)
        {
            Action<int, string, Rect> method;
            if (_peekOff)
            {
                method = VoiceRowMethod();                                             // fallback: the normal menu path
                if (method != null) method(authId, nick, nameRect);
                return;
            }
            Event e = Event.current;
            if (e == null || e.type != EventType.Repaint || authId <= 0) return;      // one OnGUI pass per frame
            Func<int, string, bool> muted = VoiceMutedMethod();
            if (muted == null || authId == OwnAuth() || !muted(authId, nick)) return;
            Rect strip = HighlightRect(nameRect);
            Color cbefore = GUI.color;
            GUI.color = MuteStrip;
            GUI.DrawTexture(new Rect(strip.x, strip.y, 4f, strip.height), Texture2D.whiteTexture);
            GUI.color = cbefore;
        }
        // the do-not-hear flag as the game's bool, null when CCVoice is off
        private static Func<int, string, bool> VoiceMutedMethod()
        {
            if (_voiceMuted != null || _voiceMutedOff) return _voiceMuted;
            if (Time.realtimeSinceStartup - _voiceMutedTried < 1f) return null;
            _voiceMutedTried = Time.realtimeSinceStartup;
            Type tab = TabMenu.VoiceType("CCVoice.TabControls");
            if (tab == null) return null;
            try
            {
                MethodInfo m = tab.GetMethod("IsVoiceMuted", BindingFlags.Public | BindingFlags.Static, null,
                    new[] { typeof(int), typeof(string) }, null);
                if (m != null && m.ReturnType == typeof(bool))
                    _voiceMuted = Delegate.CreateDelegate(typeof(Func<int, string, bool>), m, false) as Func<int, string, bool>;
            }
            catch (Exception) { _voiceMuted = null; }
            if (_voiceMuted == null)
            {
                _voiceMutedOff = true;
                Debug.LogWarning("[CCNetcode] tab: CCVoice.TabControls.IsVoiceMuted(int, string) not found, the rows go without the mute strip");
            }
            return _voiceMuted;
        }
        private static Action<int, string, Rect> VoiceRowMethod()
        {
            if (_voiceRow != null || _voiceRowOff) return _voiceRow;
            if (Time.realtimeSinceStartup - _voiceRowTried < 1f) return null;   // CCVoice may load later, one retry a second
            _voiceRowTried = Time.realtimeSinceStartup;
            Type tab = TabMenu.VoiceType("CCVoice.TabControls");
            if (tab == null) return null;
            try
            {
                MethodInfo m = tab.GetMethod("DrawPlayerVoiceControls", BindingFlags.Public | BindingFlags.Static, null,
                    new[] { typeof(int), typeof(string), typeof(Rect) }, null);
                if (m != null && m.ReturnType == typeof(void))
                    _voiceRow = Delegate.CreateDelegate(typeof(Action<int, string, Rect>), m, false) as Action<int, string, Rect>;
            }
            catch (Exception) { _voiceRow = null; }
            if (_voiceRow == null)
            {
                _voiceRowOff = true;
                Debug.LogWarning("[CCNetcode] tab: CCVoice.TabControls.DrawPlayerVoiceControls(int, string, Rect) not found, the rows go without the voice controls");
            }
            return _voiceRow;
        }

        public static void Tick()
        {
            if (Screen.lockCursor || !Cursor.visible) _lockedFrame = Time.frameCount;    // last frame the game still owned the cursor
        }

        // no game menu open, the click passes through
        private static bool PointerFree()
        {
            return !Screen.lockCursor && Cursor.visible && Time.frameCount - _lockedFrame >= 2;
        }
        // over a row the scroll view still draws, none of its overlays may be covering it
        private static bool Hovered(Rect line, Vector2 mouse)
        {
            return line.Contains(mouse) && PointerFree() && Score.RowVisible(line.center.y) && Score.RowVisible(mouse.y)
                && !TabMenu.Covers(GUIUtility.GUIToScreenPoint(mouse));
        }
        private static bool Dragging()
        {
            return GUIUtility.hotControl != 0 && Input.GetMouseButton(0);   // drag over, hover follows
        }
        // whether the game's own buttons may take this press: not under the menu, not over a row hovered this or last frame
        public static bool GamePress(int button)
        {
            if (!Input.GetMouseButtonDown(button)) return false;
            if (button == 0 && TeamPick.WindowUp()) return false;            // the picker needs its own click
            Vector3 cursor = Input.mousePosition;
            Vector2 mouse = new Vector2(cursor.x, Screen.height - cursor.y);
            return !TabMenu.Covers(mouse) && (Time.frameCount - _hoverFrame > 1 || !_hoverAt.Contains(mouse));
        }
        // the rect of the row TAB is about to draw, so the highlight bar lands under the text
        internal static void RowStart(int authId)
        {
            RowDone();
            _rowAuth = 0;
            _rowLit = false;
            Event e = Event.current;
            if (authId <= 0 || e == null || _peekOff) return;
            bool repaint = e.type == EventType.Repaint;
            bool open = TabMenu.IsOpenFor(authId);
            if (repaint ? !open && (!PointerFree() || !Score.RowVisible(e.mousePosition.y))
                        : e.type != EventType.MouseDown || e.button != 0) return;
            try
            {
                if (!BindPeek()) return;
                _row = _peek();
                _rowAuth = authId;                                              // pairs this nick with its own row rect
                _peekFaults = 0;
                if (!repaint) return;                                           // no highlight on the click passes
                if (open)
                {
                    if (!Score.RowVisible(_row.center.y) && !TabMenu.Held()) { TabMenu.Close(); open = false; }   // scrolled off while closed, the panel stays while held
                    else TabMenu.Follow(authId, ScreenRow(_row));
                }
                bool hovered = Hovered(_row, e.mousePosition);
                if (hovered)                                                    // where this row was last drawn, for the game's own clicks
                {
                    Rect band = _row;
                    if (InView(ref band)) { _hoverAt = new Rect(GUIUtility.GUIToScreenPoint(band.position), band.size); _hoverFrame = Time.frameCount; }
                }
                _rowLit = open || hovered && !Dragging();                       // clicked, (or hovered and not dragging).
                if (_rowLit) Bar(_row);
            }
            catch (Exception ex) { if (++_peekFaults >= 3) PeekOff(ex.GetType().Name + ": " + (ex.InnerException ?? ex).Message); }
        }
        private static bool BindPeek()
        {
            if (_peekBound) return _peek != null;
            _peekBound = true;
            try
            {
                PropertyInfo p = typeof(GUILayoutUtility).GetProperty("topLevel",
                    BindingFlags.NonPublic | BindingFlags.Static);
                _topLevel = p != null ? p.GetGetMethod(true) : null;
                _peekNext = _topLevel != null
                    ? _topLevel.ReturnType.GetMethod("PeekNext",
                        BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null)
                    : null;
            }
            catch (Exception) { _peekNext = null; }
            if (_peekNext == null || _peekNext.ReturnType != typeof(Rect)) { PeekOff("GUILayoutUtility.topLevel.PeekNext not found"); return false; }
            try { _peek = EmitPeek(_topLevel, _peekNext); _peek(); }           // compile now, not on the first row
            catch (ArgumentException) { }
            catch (Exception e)
            {
                _peek = null;
                Debug.LogWarning("[CCNetcode] tab row rect by reflection: " + e.GetType().Name + ": " + e.Message);
            }
            if (_peek == null) _peek = PeekByReflection;                        // slow path: plain reflection
            return true;
        }
        private static Rect PeekByReflection()
        {
            return (Rect)_peekNext.Invoke(_topLevel.Invoke(null, null), null);
        }
        private static Func<Rect> EmitPeek(MethodInfo top, MethodInfo next)
        {
            var method = new DynamicMethod("CCNetcodePeekRow", typeof(Rect), Type.EmptyTypes, typeof(Tab).Module, true);
            ILGenerator gen = method.GetILGenerator();
            gen.Emit(OpCodes.Call, top);                                        // get_topLevel, static
            gen.Emit(OpCodes.Callvirt, next);                                   // PeekNext on the layout group
            gen.Emit(OpCodes.Ret);
            return (Func<Rect>)method.CreateDelegate(typeof(Func<Rect>));
        }
        private static void PeekOff(string why)
        {
            _peekOff = true;
            _peekNext = null;
            _peek = null;
            _rowAuth = 0;
            Debug.LogWarning("[CCNetcode] tab row rect off (" + why + "), the menu marks the nick");
        }

        // the row's screen rect, its right edge at least at the list's right edge
        private static Rect ScreenRow(Rect row)
        {
            Vector2 at = GUIUtility.GUIToScreenPoint(row.position);
            float right = Mathf.Max(at.x + row.width, Score.ListRight());
            return new Rect(at.x, at.y, right - at.x, row.height);
        }
        // highlight bar: style from the game's skin, skip if off-view
        // shortened copy for short rows; plain fill as fallback
        private static void Bar(Rect row)
        {
            if (!_barStyled)
            {
                _barStyled = true;
                GUISkin skin = Plaque.Skin("GUI/Skins/BattleBackgound");
                GUIStyle style = skin != null ? skin.FindStyle("tabLineActive") : null;
                if (style != null && style.normal.background != null) _bar = new GUIStyle(style);
                else Debug.LogWarning("[CCNetcode] tab row bar: BattleBackgound.tabLineActive not found, plain bar");
            }
            Rect at = row;
            if (_bar != null)
            {
                RectOffset m = _bar.margin;
                at = new Rect(row.x + m.left, row.y + m.top,
                    row.width - m.horizontal, row.height - m.vertical);
            }
            if (!InView(ref at)) return;
            Color colour = GUI.color;
            Color fill = GUI.backgroundColor;
            try
            {
                if (_bar == null) { GUI.color = BarFallback; GUI.DrawTexture(at, Texture2D.whiteTexture); return; }
                GUI.color = new Color(1f, 1f, 1f, BarAlpha);                    // whatever the wrapping KButton last set
                GUI.backgroundColor = Color.white;
                Fit(_bar, ref _barShort, at.height).Draw(at, false, false, false, false);
            }
            finally
            {
                GUI.color = colour;
                GUI.backgroundColor = fill;
            }
        }
        internal static void RowDone()
        {
            if (_ringFrame < 0) return;
            bool painted = _ringFrame == Time.frameCount && Event.current != null && Event.current.type == EventType.Repaint;
            _ringFrame = -1;
            if (painted) Ring(_ringAt);                                         // after the label, so the ring sits on top
        }
        private static void Ring(Rect row)
        {
            if (_ringOff || !InView(ref row)) return;
            Color colour = GUI.color;
            Color fill = GUI.backgroundColor;
            try
            {
                GUI.color = RingColour;
                GUI.backgroundColor = Color.white;
                Fit(RingStyle(), ref _ringShort, row.height).Draw(row, false, false, false, false);
            }
            catch (Exception e) { _ringOff = true; Debug.LogWarning("[CCNetcode] tab own row ring off: " + e.Message); }
            finally
            {
                GUI.color = colour;
                GUI.backgroundColor = fill;
            }
        }
        // white border ring, anti-aliased, slices fit inside or draw nothing
        private static GUIStyle RingStyle()
        {
            if (_ring != null) return _ring;
            var texture = new Texture2D(25, 25, TextureFormat.ARGB32, false);
            texture.hideFlags = HideFlags.HideAndDontSave;
            texture.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Color[625];
            for (int j = 0; j < 25; j++)
                for (int i = 0; i < 25; i++)
                {
                    float dx = i + 0.5f - 12.5f, dy = j + 0.5f - 12.5f;
                    float distance = Mathf.Sqrt(dx * dx + dy * dy);
                    // inner-edge distance 12-r, outer-edge distance r-9, whole soft pixels
                    pixels[j * 25 + i] = new Color(1f, 1f, 1f, Mathf.Clamp01(12f - distance) * Mathf.Clamp01(distance - 9f));
                }
            texture.SetPixels(pixels);
            texture.Apply(false, true);
            var style = new GUIStyle();
            style.normal.background = texture;
            style.border = new RectOffset(12, 12, 12, 12);                      // on the arc, the straight sides stay 3 px wide at any height >= 25
            _ring = style;
            return style;
        }
        private static bool InView(ref Rect rect)
        {
            float low, high;
            if (!Score.VisibleSpan(out low, out high)) return true;             // the scroll rect is not up
            float top = Mathf.Max(rect.y, low), bottom = Mathf.Min(rect.yMax, high);
            if (bottom - top < 2f) return false;                                // off-view or sliver
            rect = new Rect(rect.x, top, rect.width, bottom - top);
            return true;
        }
        // a border at or beyond the height corrupts the 9-slice: use a shortened copy
        private static GUIStyle Fit(GUIStyle style, ref GUIStyle shortened, float height)
        {
            if (height >= style.border.vertical) return style;
            if (shortened == null) shortened = new GUIStyle(style);
            int slice = Mathf.Max(1, Mathf.FloorToInt(height * 0.5f));          // border >= its whole height would shred it
            shortened.border.top = slice;
            shortened.border.bottom = slice;
            return shortened;
        }
        // left click on the nick opens or closes the profile menu;
        // the repaint pass queues the own-row ring and draws the copy flash
        private static void RowClick(int authId, string nick, GUIStyle style)
        {
            Event e = Event.current;
            if (authId <= 0 || e == null) return;
            try
            {
                TabMenu.Seen(authId);
                Rect last = GUILayoutUtility.GetLastRect();
                bool peek = _rowAuth == authId;
                _rowAuth = 0;
                if (peek && (last.center.y < _row.yMin || last.center.y > _row.yMax))
                {
                    PeekOff("the peeked rect does not hold the nick");   // catches a skinned padding the test would not show
                    peek = false;
                }
                bool lit = peek && _rowLit;
                _rowLit = false;

                if (e.type == EventType.MouseDown && (e.button == 0 || e.button == 1))
                {
                    if (TabMenu.Covers(GUIUtility.GUIToScreenPoint(e.mousePosition))) return;   // the overlay owns this screen space
                    bool vHit = TabMenu.VoiceTakes(authId) && HitRect(last, true).Contains(e.mousePosition);
                    bool opened = false;
                    Rect hit = peek ? _row : HitRect(last, false);
                    if (e.button == 0 && Hovered(hit, e.mousePosition))
                    {
                        if (TabMenu.IsOpenFor(authId) || TabMenu.ClosedByPress(authId)) { TabMenu.Close(); opened = true; }
                        else
                        {
                            Rect screen = ScreenRow(hit);
                            screen.y -= Score.Reveal(hit.yMin, hit.yMax);   // the panel opens over the row it is named for
                            opened = TabMenu.Open(authId, nick, screen);
                        }
                    }
                    if (opened || vHit) e.Use();
                    return;
                }
                if (e.type != EventType.Repaint) return;
                if (lit && IsOwn(authId))
                {
                    _ringAt = _row;                                             // the ring waits until the label is painted
                    _ringFrame = Time.frameCount;
                }
                if (_peekOff && TabMenu.IsOpenFor(authId))
                {
                    Rect band = HighlightRect(last);
                    TabMenu.Follow(authId, ScreenRow(band));
                    Glow(band, BarFallback);
                }
                if (authId != _copiedAuth) return;
                float left = _copiedUntil - Time.realtimeSinceStartup;
                if (left <= 0f) { _copiedAuth = 0; return; }
                Rect rect = HighlightRect(last);
                float alpha = Mathf.Clamp01(left / (FlashSeconds / 3f));         // full strength until the last third, then fades out
                Glow(rect, new Color(0.16f, 0.6f, 0.24f, 0.85f * alpha));
                Color was = GUI.color;
                try
                {
                    GUI.color = new Color(1f, 1f, 1f, alpha);
                    GUI.Label(new Rect(last.x, last.y, rect.xMax - last.x, last.height), _flashText, FlashStyle(style));
                }
                finally { GUI.color = was; }
            }
            catch (Exception ex) { if (!_copyLogged) { _copyLogged = true; Debug.LogWarning("[CCNetcode] tab row click: " + ex.Message); } }
        }
        // the row belongs to the local player
        internal static bool IsOwn(int authId)
        {
            return authId > 0 && OwnAuth() == authId;
        }
        // own player, cached per frame, 0 while none exists.
        private static int OwnAuth()
        {
            if (_ownFrame == Time.frameCount) return _ownAuth;                  // the bar loop asks once per own row
            _ownFrame = Time.frameCount;
            _ownAuth = 0;
            Bind();
            if (_local == null || _instance == null || _authId == null) return 0;
            object manager = _instance.Invoke(null, null);
            object local = manager != null ? _local.GetValue(manager) : null;
            UnityEngine.Object unityObject = local as UnityEngine.Object;
            if (local == null || (!ReferenceEquals(unityObject, null) && unityObject == null)) return 0;
            _ownAuth = (int)_authId.Invoke(local, null);
            return _ownAuth;
        }
        // the player's id to the clipboard, flashed on the row
        internal static void CopyUid(int authId)
        {
            GUIUtility.systemCopyBuffer = authId.ToString(CultureInfo.InvariantCulture);
            Flash(authId, "UID " + authId.ToString(CultureInfo.InvariantCulture));
        }
        internal static void Flash(int authId, string text)
        {
            _flashText = text ?? "";
            _copiedAuth = authId;
            _copiedUntil = Time.realtimeSinceStartup + FlashSeconds;
        }
        private static void Glow(Rect rect, Color colour)
        {
            Color was = GUI.color;
            GUI.color = colour;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = was;
        }
        // the band around the name, centred on it and kept on screen
        private static Rect HighlightRect(Rect name)
        {
            float height = name.height > 1f ? name.height : 18f;            // the game's collapsed row is 18
            float band = Mathf.Clamp(height, 16f, 22f);
            float width = Mathf.Clamp(name.width + 6f, 64f, 190f);
            float x = Mathf.Clamp(name.x - 3f, 0f, Screen.width - 4f);
            if (x + width > Screen.width - 4f) width = Screen.width - x - 4f;
            return new Rect(x, name.y + (height - band) * 0.5f, width, band);   // the highlight line only: the hit zone is wider and taller
        }
        // the click zone around the band; clamped to the screen when voice takes the click
        private static Rect HitRect(Rect name, bool voiceClamp)
        {
            Rect highlight = HighlightRect(name);
            float x = Mathf.Clamp(highlight.x - 4f, 0f, Screen.width - 4f);
            float width = highlight.width + (highlight.x - x) + 8f;
            if (x + width > Screen.width - 4f) width = Screen.width - x - 4f;
            float top = voiceClamp ? Mathf.Clamp(highlight.y - 1f, 0f, Screen.height - 4f) : highlight.y - 1f;
            return new Rect(x, top, width, highlight.height + 2f);
        }
        private static GUIStyle FlashStyle(GUIStyle style)
        {
            if (_flash != null && _flashFrom == style) return _flash;
            _flash = new GUIStyle(ClipCopy(style ?? GUI.skin.label));
            _flash.richText = false;                                        // the text shows tag for tag
            _flash.normal.textColor = Color.white;
            _flash.hover.textColor = Color.white;
            _flashFrom = style;
            return _flash;
        }
        // no-background, clipping copy of the style
        private static GUIStyle ClipCopy(GUIStyle style)
        {
            GUIStyle copy;
            if (Clipped.TryGetValue(style, out copy)) return copy;
            if (Clipped.Count > 32) Clipped.Clear();
            copy = new GUIStyle(style);
            copy.clipping = TextClipping.Clip;
            copy.normal.background = null;
            copy.hover.background = null;
            copy.active.background = null;
            copy.focused.background = null;
            Clipped[style] = copy;
            return copy;
        }
        // the longest cut that fits the box with "..." appended
        private static string Nick(string text, GUIStyle style, float width, int slot)
        {
            Dictionary<string, string> fits = Fits[slot] ?? (Fits[slot] = new Dictionary<string, string>());
            string drawn;
            if (fits.TryGetValue(text, out drawn)) return drawn;
            if (fits.Count > 256) fits.Clear();                 // one entry per distinct text, TAB rows rename rarely
            drawn = text;
            if (Measure(text, style) > width)
            {
                drawn = "...";
                for (int end = text.Length - 1; end > 0; end--)
                {
                    if (!CanCutAt(text, end)) continue;
                    string shorter = text.Substring(0, end).TrimEnd() + "...";
                    if (Measure(shorter, style) <= width) { drawn = shorter; break; }
                }
            }
            fits[text] = drawn;
            return drawn;
        }
        // never cut inside a surrogate pair or an open tag
        private static bool CanCutAt(string text, int n)
        {
            if (char.IsHighSurrogate(text[n - 1])) return false;
            int tag = text.LastIndexOf('<', n - 1);
            return tag < 0 || text.IndexOf('>', tag) < n;
        }
        private static float Measure(string text, GUIStyle style)
        {
            NickProbe.text = text;
            return style.CalcSize(NickProbe).x;
        }
        // built from one division and one concat, cached afterwards
        public static string Short(int value)
        {
            if (value < 10000) return Num(value);
            string cached;
            if (Shorts.TryGetValue(value, out cached)) return cached;
            if (value < 100000)
            {
                double tenths = Math.Floor(value / 100.0) / 10.0;
                cached = tenths.ToString("0.0", CultureInfo.InvariantCulture) + "k";
            }
            else if (value < 1000000) cached = (value / 1000) + "k";                    // 100k..1000k
            else cached = (Math.Floor(value / 10000.0) / 100.0).ToString("0.00", CultureInfo.InvariantCulture) + "m";
            if (Shorts.Count > 512) Shorts.Clear();
            Shorts[value] = cached;
            return cached;
        }
    }
}
