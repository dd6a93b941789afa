/*
 * Routes the clan menu's Enhancers tab, treasury and money caption through static methods of the
 * quests module's shop type, found by reflection and bound into delegates on the first call that
 * binds. Each public method answers with the stock's value or false when binding failed or its
 * delegate is null, and callers then draw the stock part. A delegate that throws anything but
 * ExitGUIException is nulled for the session, a warning is logged and the GUI pass is ended, so
 * later frames show the stock part. Label records the language from the stock caption, and
 * MoneyText uses it for its suffix.
 */
using System;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace CCNetcodeRuntime
{
    // The Enhancers tab and treasury drawn by the quests module's shop. Every call
    // failing only restores the stock's tab, and leaves a message behind.
    public static class ClanShop
    {
        /// <summary>
        /// _bound makes binding run at most once, even when it throws; _ready is true only when all
        /// five required delegates bound.
        /// </summary>
        static bool _bound, _ready;
        static Func<string, string> _label;
        static Func<bool> _body;
        static Func<float, float> _height;
        static Action _fund, _deposit;

        // The optional treasury calls of the quests module's shop. Each call
        // failing keeps the stock's treasury.
        static Func<float, float> _treasuryHeight;
        /// <summary>
        /// Optional: TreasuryListHeight and TreasuryBar work only as a pair, TreasuryRows alone;
        /// the public treasury calls still need _ready through Bind.
        /// </summary>
        static Func<bool> _treasuryBar, _treasuryRows;

        static bool Bind()
        {
            if (_bound) return _ready;
            // Set before the try, so a failed bind is neither retried nor logged again on every
            // frame.
            _bound = true;
            try
            {
                var type = Game.Foreign("SolviRa.Shop", "CCDailyQuests.Runtime");
                // A null type leaves _ready false, so every call answers with the stock.
                if (type == null)
                {
                    UnityEngine.Debug.LogWarning(
                        "[CCNetcode] clan shop off: the quests module has no CCDailyQuests.Shop; the stock Enhancers tab and treasury are shown");
                    return false;
                }
                // Each lookup names the parameter types, and Make also demands the exact return
                // type, so a member with another signature binds as null instead of failing on
                // use.
                _label = Make(typeof(Func<string, string>),
                    type.GetMethod("Label", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                        null, new[] { typeof(string) }, null), typeof(string)) as Func<string, string>;
                _body = Make(typeof(Func<bool>),
                    type.GetMethod("Body", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                        null, Type.EmptyTypes, null), typeof(bool)) as Func<bool>;
                _height = Make(typeof(Func<float, float>),
                    type.GetMethod("ListHeight", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                        null, new[] { typeof(float) }, null), typeof(float)) as Func<float, float>;
                _fund = Make(typeof(Action),
                    type.GetMethod("Fund", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                        null, Type.EmptyTypes, null), typeof(void)) as Action;
                _deposit = Make(typeof(Action),
                    type.GetMethod("Deposit", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                        null, Type.EmptyTypes, null), typeof(void)) as Action;
                _ready = _label != null && _body != null && _height != null && _fund != null && _deposit != null;
                if (!_ready)
                    UnityEngine.Debug.LogWarning(
                        "[CCNetcode] clan shop off: CCDailyQuests.Shop lacks Label, Body, ListHeight, Fund or Deposit; the stock Enhancers tab and treasury are shown");
                // the optional treasury calls: a build of CCDailyQuests that
                // predates them keeps the stock's bar
                _treasuryHeight = Make(typeof(Func<float, float>),
                    type.GetMethod("TreasuryListHeight", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                        null, new[] { typeof(float) }, null), typeof(float)) as Func<float, float>;
                _treasuryBar = Make(typeof(Func<bool>),
                    type.GetMethod("TreasuryBar", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                        null, Type.EmptyTypes, null), typeof(bool)) as Func<bool>;
                // Either one missing turns both off; this is checked only when the core shop
                // bound, since otherwise Bind returns false and they are never called.
                if (_ready && (_treasuryHeight == null || _treasuryBar == null))
                {
                    _treasuryHeight = null; _treasuryBar = null;
                    UnityEngine.Debug.LogWarning(
                        "[CCNetcode] clan shop treasury cards off: CCDailyQuests.Shop lacks TreasuryListHeight or TreasuryBar; the stock treasury bar is shown");
                }
                _treasuryRows = Make(typeof(Func<bool>),
                    type.GetMethod("TreasuryRows", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                        null, Type.EmptyTypes, null), typeof(bool)) as Func<bool>;
                if (_ready && _treasuryRows == null)
                    UnityEngine.Debug.LogWarning(
                        "[CCNetcode] clan shop treasury history off: CCDailyQuests.Shop lacks TreasuryRows; the stock rows are shown");
            }
            catch (Exception e)
            {
                // Any throw turns the whole shop off; delegates assigned before it stay, but every
                // call is gated by _ready.
                _ready = false;
                UnityEngine.Debug.LogWarning(
                    "[CCNetcode] clan shop off: " + e.GetType().Name + " " + e.Message +
                    "; the stock Enhancers tab and treasury are shown");
            }
            return _ready;
        }

        static Delegate Make(Type kind, MethodInfo method, Type returns)
        {
            // With throwOnBindFailure false, CreateDelegate returns null instead of throwing when
            // the parameters don't fit the delegate type.
            return method != null && method.ReturnType == returns
                ? Delegate.CreateDelegate(kind, method, false) : null;
        }

        static void Off(string part, Exception e)
        {
            // ExitGUI passes through: clicking a shop row ends its repaint this way.
            // A reflection wrapper is unwrapped for the message.
            if (e is UnityEngine.ExitGUIException) throw e;
            while (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
            UnityEngine.Debug.LogWarning(
                "[CCNetcode] clan shop " + part + " off: " + e.GetType().Name + " " + e.Message +
                "; the stock one is shown");
            // ExitGUI throws ExitGUIException, abandoning the rest of this OnGUI pass so a
            // half-drawn shop isn't laid out; the next pass sees the nulled delegate and draws the
            // stock.
            UnityEngine.GUIUtility.ExitGUI();
        }

        // The caption is the stock's text, which tells the language: Cyrillic
        // letters mean the stock's.
        public static string Label(string stock)
        {
            // Set before binding, so the language is kept even with the shop off; until Label
            // first runs, _english is false and MoneyText uses the Cyrillic suffix.
            _english = !Cyrillic(stock);
            if (!Bind() || _label == null) return stock;
            // Each catch nulls its delegate except on ExitGUIException, which a click inside the
            // module's drawing raises and which must not turn the part off; a null caption keeps
            // the stock's.
            try { return _label(stock) ?? stock; }
            catch (Exception e) { if (!(e is UnityEngine.ExitGUIException)) _label = null; Off("caption", e); return stock; }
        }

        public static bool Section()
        {
            if (!Bind() || _body == null) return false;
            try { return _body(); }
            catch (Exception e) { if (!(e is UnityEngine.ExitGUIException)) _body = null; Off("body", e); return false; }
        }

        public static float Height(float stock)
        {
            // Unlike the others this doesn't bind: until another call has bound, _ready is false
            // and the stock height comes back.
            if (!_ready || _height == null) return stock;
            try { return _height(stock); }
            catch (Exception e) { if (!(e is UnityEngine.ExitGUIException)) _height = null; Off("list height", e); return stock; }
        }

        // The player's funding row of the treasury, drawn by the quests module.
        public static void Fund()
        {
            if (!Bind() || _fund == null) return;
            try { _fund(); }
            catch (Exception e) { if (!(e is UnityEngine.ExitGUIException)) _fund = null; Off("fund", e); }
        }

        public static float TreasuryListHeight(float stock)
        {
            // Needs both treasury delegates, and a failure of either nulls both, keeping the list
            // height and the bar in step.
            if (!Bind() || _treasuryHeight == null || _treasuryBar == null) return stock;
            try { return _treasuryHeight(stock); }
            catch (Exception e) { if (!(e is UnityEngine.ExitGUIException)) { _treasuryHeight = null; _treasuryBar = null; } Off("treasury list", e); return stock; }
        }

        public static bool TreasuryBar()
        {
            if (!Bind() || _treasuryHeight == null || _treasuryBar == null) return false;
            try { return _treasuryBar(); }
            catch (Exception e) { if (!(e is UnityEngine.ExitGUIException)) { _treasuryHeight = null; _treasuryBar = null; } Off("treasury cards", e); return false; }
        }

        public static bool TreasuryRows()
        {
            if (!Bind() || _treasuryRows == null) return false;
            try { return _treasuryRows(); }
            catch (Exception e) { if (!(e is UnityEngine.ExitGUIException)) _treasuryRows = null; Off("treasury history", e); return false; }
        }

        static bool Cyrillic(string text)
        {
            if (text == null) return false;
            for (int i = 0; i < text.Length; i++)
                if (text[i] >= 0x0400 && text[i] <= 0x04FF) return true;
            return false;
        }

        // The money text, digits grouped with spaces. The formatted string is kept,
        // keyed by the number and the language.
        static int _moneyValue;
        static string _moneyText;
        static bool _english, _moneyEnglish;

        public static string MoneyText(string stock)
        {
            int value;
            // Only a plain integer with an optional leading sign is reformatted; text with spaces,
            // separators or decimals, or beyond the int range, comes back unchanged.
            if (!Bind() || !int.TryParse(stock, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value))
                return stock;
            // Only the last value and language are kept, so the string is rebuilt only when either
            // changes.
            if (_moneyText == null || value != _moneyValue || _english != _moneyEnglish)
            {
                _moneyValue = value; _moneyEnglish = _english;
                // Example: 1234567 formats invariantly as 1,234,567 and becomes 1 234 567 KB in
                // English; -5000 becomes -5 000.
                _moneyText = value.ToString("N0", CultureInfo.InvariantCulture).Replace(',', ' ') +
                    (_english ? " KB" : " КБ");
            }
            return _moneyText;
        }

        // The treasury deposit, drawn by CCDailyQuests.Shop.
        public static void Deposit()
        {
            if (!Bind() || _deposit == null) return;
            try { _deposit(); }
            catch (Exception e) { if (!(e is UnityEngine.ExitGUIException)) _deposit = null; Off("deposit", e); }
        }
    }
}
