/*
 * Shows a short-lived speed readout from one server event, and sets the radius that shots and
 * shotgun pellets are fired with, optionally counting how the wider shots change hits. SpeedHud
 * keeps formatted strings from OnEvent and paints them in Draw during repaint only, building its
 * styles once on the first paint. Sphere fixes its radii from the first server message and hands a
 * radius out through Shot, Pellet or Claim. Take then returns and clears that pending state once,
 * and Measure or MeasureAll record the comparison into static counters that Summarize writes out.
 * All of this state lasts until Reset.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace CCNetcodeRuntime
{
    // In-battle speed readout: a server event shows "Speed, u/s" above three labelled rows
    // (now, with the weapon, the limit) for 1.5 s. A fourth row shows the slowdown, and only
    // when the server sent one.
    public static class SpeedHud
    {
        private const int EventCode = 210;
        private const float Life = 1.5f;
        private const float Margin = 12f;
        private const float TopShare = 0.4f;
        private const string Title = "Скорость, ед/с";
        private const string NowLabel = "сейчас";
        private const string WeaponLabel = "с оружием";
        private const string LimitLabel = "предел";
        private const string SlowLabel = "замедление";
        private static bool _on;
        private static string _now = "";
        private static string _weapon = "";
        private static string _limit = "";
        private static string _slow = "";
        /// <summary>
        /// Starts far in the past, so time since receipt is always more than Life until a real
        /// event arrives, and Draw paints nothing.
        /// </summary>
        private static float _received = -10f;
        private static GUIStyle _label;
        private static GUIStyle _number;
        private static float _row;
        private static float _labelWidth;
        private static float _numberWidth;

        public static void OnEvent(int code, Hashtable data)
        {
            if (code != EventCode) { return; }
            try
            {
                // Entry 1 decides everything: without it the readout is hidden rather than showing
                // stale rows, and a negative value shows as "-" instead of a number.
                object now = Value(data, 1);
                if (now == null) { Reset(); return; }
                float hp = Convert.ToSingle(now);
                _now = hp < 0f ? "-" : Number(hp);
                // Entries 2 and 3 must convert. A missing or unconvertible value throws and lands
                // in the catch, which hides the readout instead of showing a half-updated one.
                _weapon = Number(Convert.ToSingle(Value(data, 2)));
                _limit = Number(Convert.ToSingle(Value(data, 3)));
                object ta = Value(data, 4);
                // The slowdown is optional. For example, 15 becomes "-15 %", and a missing entry
                // leaves an empty string, which makes Draw skip the fourth row.
                _slow = ta == null ? "" : "-" + Convert.ToInt32(ta).ToString(CultureInfo.InvariantCulture) + " %";
                _on = true;
                // Real time is used, so the 1.5 s lifetime still runs out while game time is
                // paused or scaled.
                _received = Time.realtimeSinceStartup;
            }
            catch (Exception ex)
            {
                Reset();
                Debug.LogWarning("[CCNetcode] speed readout: " + ex.Message);
            }
        }

        /// <summary>
        /// Only hides the readout. The old strings stay and are overwritten by the next full event.
        /// </summary>
        public static void Reset()
        {
            _on = false;
            _received = -10f;
        }

        public static void Draw()
        {
            // Painting only on Repaint keeps each label from being drawn once per IMGUI event in a
            // frame.
            if (!_on || Event.current == null || Event.current.type != EventType.Repaint)
            {
                return;
            }
            if (Time.realtimeSinceStartup - _received > Life)
            {
                return;
            }
            Color was = GUI.color;
            try
            {
                if (_label == null) { Style(); }
                // The block is right-aligned with a 12 px gap and starts 40% down the screen. For
                // example, on 1920x1080 with columns of 100 and 60, x = 1920 - 12 - 160 = 1748 and
                // y = 432.
                float x = Mathf.Round(Screen.width - Margin - _labelWidth - _numberWidth);
                float y = Mathf.Round(Screen.height * TopShare);
                Shadowed(new Rect(x, y, _labelWidth + _numberWidth, _row), Title, _label);
                y += _row;
                Line(x, y, NowLabel, _now);
                y += _row;
                Line(x, y, WeaponLabel, _weapon);
                y += _row;
                Line(x, y, LimitLabel, _limit);
                if (_slow.Length > 0)
                {
                    y += _row;
                    Line(x, y, SlowLabel, _slow);
                }
            }
            finally
            {
                // Shadowed leaves GUI.color white, so the caller's colour is restored here even if
                // drawing throws.
                GUI.color = was;
            }
        }

        /// <summary>
        /// Built once and cached, because the styles and widths are only null-checked through
        /// _label. CalcSize needs a live GUI context, which Draw provides.
        /// </summary>
        private static void Style()
        {
            GUISkin skin = Plaque.Skin("GUI/Skins/BattleText");
            GUIStyle battle = skin != null ? skin.FindStyle("fragDefault") : null;
            _label = new GUIStyle(battle != null ? battle : GUI.skin.label);
            // Without the battle style, the copy of the default label is bolded and sized 14
            // instead.
            if (battle == null) // plain look, warned once because the style is kept
            {
                _label.fontStyle = FontStyle.Bold;
                _label.fontSize = 14;
                Debug.LogWarning("[CCNetcode] speed readout: the kill feed's text style was not found, plain look");
            }
            _label.richText = false;
            _label.wordWrap = false;
            _label.clipping = TextClipping.Overflow;
            _label.alignment = TextAnchor.MiddleLeft;
            _number = new GUIStyle(_label);
            _number.alignment = TextAnchor.MiddleRight;
            // The row height is at least 18. For example, a line height of 17.3 gives ceil 18 + 4
            // = 22.
            _row = Mathf.Max(18f, Mathf.Ceil(_label.lineHeight) + 4f);
            // The label column fits its longest word, so all rows start at one x. The number
            // column fits "888,8", widened to whatever the title needs beyond the labels.
            _labelWidth = 0f;
            foreach (string word in new[] { NowLabel, WeaponLabel, LimitLabel, SlowLabel })
            {
                _labelWidth = Mathf.Max(_labelWidth, _label.CalcSize(new GUIContent(word)).x);
            }
            // Margin is added here as the gap between the label and number columns.
            _labelWidth = Mathf.Ceil(_labelWidth + Margin);
            _numberWidth = Mathf.Ceil(_number.CalcSize(new GUIContent("888,8")).x + 4f);
            // For example, if the title measures 170, the labels 100 and "888,8" plus padding 50,
            // the number column grows to 70 so the title spans both columns.
            _numberWidth = Mathf.Max(_numberWidth, Mathf.Ceil(_label.CalcSize(new GUIContent(Title)).x) - _labelWidth);
        }

        private static void Line(float x, float y, string label, string number)
        {
            Shadowed(new Rect(x, y, _labelWidth, _row), label, _label);
            Shadowed(new Rect(x + _labelWidth, y, _numberWidth, _row), number, _number);
        }

        private static void Shadowed(Rect rect, string text, GUIStyle style)
        {
            // A black copy offset 1 px down and right is drawn first, then the white text over it,
            // giving a drop shadow.
            GUI.color = new Color(0f, 0f, 0f, 0.9f);
            GUI.Label(new Rect(rect.x + 1f, rect.y + 1f, rect.width, rect.height), text, style);
            GUI.color = Color.white;
            GUI.Label(rect, text, style);
        }

        private static string Number(float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value)) { value = 0f; }
            // Non-finite values show as "0,0". Other values get one decimal with a comma, so 12.34
            // becomes "12,3".
            return value.ToString("0.0", CultureInfo.InvariantCulture).Replace('.', ',');
        }

        private static object Value(Hashtable data, int key)
        {
            if (data == null) { return null; }
            // A boxed byte key and a boxed int key are different Hashtable keys, so both forms are
            // tried, the byte form first.
            if (data.ContainsKey((byte)key)) { return data[(byte)key]; }
            return data.ContainsKey(key) ? data[key] : null;
        }
    }

    // The shot radius for this battle. The server sends it (key 5 for shots, key 6 for shotgun
    // pellets, capped at 20), a moderator's shot_radius overrides both, and the weapons read it
    // where the shot is taken. Where a summary is wanted, each armed shot is also measured: what
    // the widened shot met against what a plain ray would have met, counted for the summary.
    public static class Sphere
    {
        private const byte ShotKey = 5;
        private const byte PelletKey = 6;
        private const int ShotgunType = 7;
        private const int MaxRadius = 20;

        // Two rows of four counts, bullets from 0 and shotgun pellets from 4: shots measured,
        // plain ray met an opponent, only the widened shot met one, plain ray met an opponent
        // the widened shot did not.
        private const int BulletRow = 0;
        private const int ShotgunRow = 4;
        private static bool _changeLogged;
        private static bool _ours;
        private static int _armed = -1;
        private static bool _failed;
        private static bool _bound;
        private static Type _player;
        private static MethodInfo _allyPass;
        private static MethodInfo _localPlayer;
        private static MethodInfo _teammatePass;
        /// <summary>
        /// -1 means no server message yet for this battle. OnServer treats it as the signal to take
        /// the first radius.
        /// </summary>
        private static int _shot = -1;
        private static int _pellet = -1;
        /// <summary>
        /// Indexes 0 to 3 are bullets and 4 to 7 pellets, and Summarize writes them to keys 29 to
        /// 32 and 34 to 37.
        /// </summary>
        private static readonly int[] Counts = new int[8];

        public static void Reset()
        {
            _shot = _pellet = -1;
            _changeLogged = false;
            _armed = -1;
            _ours = false;
            Array.Clear(Counts, 0, Counts.Length);
            _failed = false;
        }

        // Old server (no key 5): the radius is zero, and pellets follow the shot radius.
        public static void OnServer(Hashtable data)
        {
            int shot = Read(data, ShotKey);
            int pellet = Read(data, PelletKey);
            if (_shot < 0)
            {
                // For example, a server shot radius of 35 with no key 6 gives _shot 20 and _pellet
                // 20. With no key 5, both are 0.
                _shot = shot < 0 ? 0 : Math.Min(shot, MaxRadius);
                _pellet = pellet < 0 ? _shot : Math.Min(pellet, MaxRadius);
                Debug.Log("[CCNetcode] shot radius " + _shot + " pellets " + _pellet
                    + (shot < 0 ? " (server did not say)" : "")
                    + (Config.ShotRadius >= 0 ? "; moderator shot_radius "
                        + Config.ShotRadius + " in effect for both" : ""));
                return;
            }
            // A later change is only logged, once; the battle keeps its first radius.
            if (shot < 0 || _changeLogged) { return; }
            // Capped the same way as the first reading, so a resend of the same values is not
            // taken as a change.
            int pelletNow = pellet < 0 ? Math.Min(shot, MaxRadius) : Math.Min(pellet, MaxRadius);
            if (Math.Min(shot, MaxRadius) == _shot && pelletNow == _pellet) { return; }
            _changeLogged = true;
            Debug.Log("[CCNetcode] server shot radius is now " + shot + " pellets "
                + pelletNow + "; this battle keeps " + _shot + " / " + _pellet);
        }

        private static int Read(Hashtable data, int key)
        {
            if (data == null) { return -1; }
            object o = data.ContainsKey((byte)key) ? data[(byte)key]
                : data.ContainsKey(key) ? data[key] : null;
            // Only int, short and byte values are read. Any other type, and any negative value,
            // counts as absent.
            int v = o is int ? (int)o : o is short ? (short)o : o is byte ? (byte)o : -1;
            return v < 0 ? -1 : v;
        }

        // The shot radius in effect: the moderator's shot_radius if set, else the server's.
        public static int InEffect()
        {
            // Before any server message, _shot is -1, and this returns 0.
            if (Config.ShotRadius < 0) { return Math.Max(_shot, 0); }
            return Config.ShotRadius;
        }

        // The pellet radius in effect: the moderator's shot_radius if set, else the server's
        // pellet radius, else the shot radius.
        public static int PelletInEffect()
        {
            if (Config.ShotRadius >= 0) { return Config.ShotRadius; }
            return _pellet < 0 ? Math.Max(_shot, 0) : _pellet;
        }

        // The radius to fire a weapon's shot with. Shotguns take the pellet radius; a bullet or
        // shotgun shot with a radius is armed for measuring when a summary is wanted.
        public static float Shot(int weaponType)
        {
            bool shotgun = weaponType == ShotgunType;
            int radius = shotgun ? PelletInEffect() : InEffect();
            _ours = true;
            // Arming needs a radius above zero, a wanted summary, no earlier failure, and either a
            // shotgun or one of the types Bullet accepts. The row chosen is the start of that
            // weapon's four counts.
            _armed = radius > 0 && Config.ClientSummary && !_failed && (shotgun || Bullet(weaponType))
                ? (shotgun ? ShotgunRow : BulletRow) : -1;
            // The radius is in hundredths, so 20 fires with 0.2.
            return radius * 0.01f;
        }

        private static bool Bullet(int weaponType)
        {
            return weaponType == 3 || weaponType == 4 || weaponType == 6 || weaponType == 10;
        }

        // The radius a single shotgun pellet is fired with; pellets are not measured.
        public static float Pellet()
        {
            _ours = true;
            _armed = -1;
            return PelletInEffect() * 0.01f;
        }

        /// <summary>
        /// Marks the next cast as ours without arming it for measuring.
        /// </summary>
        internal static void Claim()
        {
            _ours = true;
            _armed = -1;
        }

        // Whether the last cast was ours, and the row it is measured in (-1 for none).
        public static bool Take(out int row)
        {
            // The flag and the row are read and cleared together, so each Shot, Pellet or Claim is
            // taken at most once. A Take with nothing pending returns false and row -1.
            bool ours = _ours;
            row = _armed;
            _ours = false;
            _armed = -1;
            return ours;
        }

        public static void Measure(int row, Ray ray, bool any, RaycastHit hit, float distance, int mask)
        {
            try
            {
                RaycastHit thin;
                // The plain ray uses the same ray, distance and mask as the widened cast, so the
                // two results differ only by the radius.
                bool met = Physics.Raycast(ray, out thin, distance, mask);
                Count(row, any ? hit.transform : null, met ? thin.transform : null);
            }
            catch (Exception ex)
            {
                // Any error, including the ones Count and Bind throw on purpose, stops all further
                // measuring through Fail.
                Fail(ex);
            }
        }

        public static void MeasureAll(int row, Ray ray, RaycastHit[] hits, float distance, int mask)
        {
            try
            {
                Bind();
                // Both lists are reduced to their nearest hit, skipping allies the shot passes
                // through, so they are compared the same way as a single-hit cast.
                Count(row, Pick(hits), Pick(Physics.RaycastAll(ray, distance, mask)));
            }
            catch (Exception ex)
            {
                Fail(ex);
            }
        }

        private static void Count(int row, Transform sphere, Transform thin)
        {
            // Counting cannot tell bodies apart here, so the exception ends measuring for the
            // battle instead of recording misleading counts.
            if (!Pellets.BodiesKnown())
            {
                throw new InvalidOperationException("body names");
            }
            // A shot where either cast hit something see-through is left out of every count, not
            // even added to the total.
            if (Pellets.SeeThrough(sphere) || Pellets.SeeThrough(thin)) { return; }
            Bind();
            bool sphereOpponent = Opponent(Pellets.BodyOwner(sphere));
            bool thinOpponent = Opponent(Pellets.BodyOwner(thin));
            // For example, if the plain ray meets an opponent and the widened shot meets a wall,
            // the total, row + 1 and row + 3 go up. If only the widened shot meets the opponent,
            // the total and row + 2 go up.
            Counts[row]++;
            if (thinOpponent)
            {
                Counts[row + 1]++;
            }
            else if (sphereOpponent)
            {
                Counts[row + 2]++;
            }
            if (thinOpponent && !sphereOpponent)
            {
                Counts[row + 3]++;
            }
        }

        // The nearest hit that an ally does not let the shot pass through.
        private static Transform Pick(RaycastHit[] hits)
        {
            if (hits == null) { return null; }
            Transform nearest = null;
            float best = float.PositiveInfinity;
            for (int i = 0; i < hits.Length; i++)
            {
                Transform t = hits[i].transform;
                // With _allyPass missing, nothing is skipped, and the nearest body blocks the
                // shot.
                if (t != null && hits[i].distance < best && !AllyPassed(t, hits[i].point))
                {
                    nearest = t;
                    best = hits[i].distance;
                }
            }
            return nearest;
        }

        private static bool Opponent(Component owner)
        {
            if (owner == null) { return false; }
            UnityEngine.Object local = _localPlayer.Invoke(null, null) as UnityEngine.Object;
            // The shooter's own body, or a missing local player, never counts as an opponent.
            // Otherwise anyone the teammate test does not pass through is one.
            if (local == null || ReferenceEquals(owner, local)) { return false; }
            return !(bool)_teammatePass.Invoke(null, new object[] { owner, local });
        }

        private static bool AllyPassed(Transform t, Vector3 point)
        {
            if (_allyPass == null) { return false; }
            // Only transforms under a CombatPlayer can be passed through. Anything else always
            // blocks.
            Component player = t.GetComponentInParent(_player);
            if (player != null)
            {
                return (bool)_allyPass.Invoke(null, new object[] { player, point });
            }
            return false;
        }

        private static void Bind()
        {
            if (!_bound)
            {
                // The lookup runs once even if it fails, so the warning below appears only once
                // per session.
                _bound = true;
                Type host = Game.Find("y");
                _player = Game.Find("CombatPlayer");
                if (host != null && _player != null)
                {
                    BindingFlags flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
                    _allyPass = host.GetMethod("ShouldPassthroughAllyBodyForLocalShooter", flags, null,
                        new[] { _player, typeof(Vector3) }, null);
                    _localPlayer = host.GetMethod("GetLocalPlayer", flags, null, Type.EmptyTypes, null);
                    _teammatePass = host.GetMethod("ShouldPassthroughTeammateOfShooter", flags, null,
                        new[] { _player, _player }, null);
                }
                if (_allyPass == null)
                {
                    Debug.LogWarning("[CCNetcode] sphere shadow: ally pick-through not found, near allies count as blockers");
                }
            }
            // Checked on every call. Without these two methods, opponents cannot be told apart, so
            // every measurement throws and ends in Fail.
            if (_localPlayer == null || _teammatePass == null)
            {
                throw new InvalidOperationException("local player or teammate test not found");
            }
        }

        private static void Fail(Exception ex)
        {
            // Later calls to Shot stop arming, and Summarize reports -1 for every count until
            // Reset.
            _failed = true;
            _armed = -1;
            Debug.LogWarning("[CCNetcode] sphere shadow off: " + ex.Message);
        }

        public static void Summarize(Hashtable data)
        {
            // Shot and pellet radius go to keys 28 and 33, each followed by its four counts.
            // Existing entries at these keys are overwritten.
            data[28] = InEffect();
            data[33] = PelletInEffect();
            for (int i = 0; i < 4; i++)
            {
                data[29 + i] = _failed ? -1 : Counts[i];
                data[34 + i] = _failed ? -1 : Counts[4 + i];
            }
        }
    }
}
