/*
 * Gates clan enhancer purchases through reflection into the game's types. Bind resolves the needed
 * getters once and caches them in static fields, and every public entry returns true, handing the
 * decision back, when that binding failed. Allow checks a press against the cheapest offered term;
 * when it fits, it remembers the item and a funds figure that the next Funds call for that same
 * item hands back once, in place of the player's own money. Confirm rechecks a click against the
 * selected term, and Button hides the buy button each frame unless the shown clan is the player's
 * own and the player founded it.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace CCNetcodeRuntime
{
    // Lets only the founder of the player's own clan buy clan enhancers, and only when the clan
    // treasury covers the price; refusals raise the game's own notices.
    public static class ClanBuy
    {
        /// <summary>
        /// DeclaredOnly keeps static lookups to members declared on the searched type itself, so
        /// inherited statics of the same name are not picked up.
        /// </summary>
        private const BindingFlags Stat = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly;
        private const BindingFlags Inst = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// The two refusal texts for a non-founder; Refuse picks one by whether the game's
        /// localized text contains Cyrillic.
        /// </summary>
        private const string LeaderOnlyRu = "Клановые усилители покупает только глава клана.";
        private const string LeaderOnlyEn = "Only the clan leader can buy clan boosters.";

        /// <summary>
        /// Verdicts from Decide. Only Fits lets a press or click through unchanged, and Unknown is
        /// passed through as well by Answer.
        /// </summary>
        private const int Unknown = 0;
        private const int NotFounder = 1;
        private const int Short = 2;
        private const int Fits = 3;
        private const int Bought = 4;

        /// <summary>
        /// Binding state: _bound marks that Bind has run, _ready says whether the core getters
        /// resolved, and the other two flags say whether the optional notices and term getters did.
        /// </summary>
        private static bool _bound;
        private static bool _ready;
        private static bool _noticesReady;
        private static bool _termsReady;
        private static MethodInfo _selectedClan;
        private static MethodInfo _ownClan;
        private static MethodInfo _userId;
        private static MethodInfo _clanId;
        private static MethodInfo _founderId;
        private static MethodInfo _treasury;
        private static MethodInfo _shopCost;
        private static MethodInfo _price;
        private static MethodInfo _bought;
        private static MethodInfo _stockNotice;
        private static MethodInfo _addNotice;
        private static MethodInfo _text;
        private static ConstructorInfo _notice;
        private static object _treasuryShort;
        private static object _buyOther;
        private static object _error;
        private static MethodInfo[] _offered;
        private static MethodInfo[] _costs;
        /// <summary>
        /// Per-frame cache for Drawn; _drawnSaid remembers the last logged visibility (-1 before
        /// any) so the log fires only when it changes.
        /// </summary>
        private static int _drawnFrame = -1;
        private static int _drawnSaid = -1;

        /// <summary>
        /// Handoff from Allow to Funds: the approved item and the funds figure to report for it,
        /// cleared after one use or by the next Allow.
        /// </summary>
        private static object _approved;
        private static int _approvedFunds;
        private static bool _drawn;
        private static bool _drawFailed;

        /// <summary>
        /// Returns true when the press may go on, or false when a notice is raised and logged
        /// instead.
        /// </summary>
        public static bool Allow(object item)
        {
            // Cleared first so an approval from an earlier press never carries over to a press
            // that is refused or fails to bind.
            _approved = null;
            if (item == null || !Bind())
            {
                return true;
            }
            uint price, selected;
            int treasury;
            int verdict = Decide(item, true, out price, out selected, out treasury);
            if (verdict != Fits)
            {
                return Answer(verdict, "press", price, treasury);
            }
            _approved = item;
            // The larger of treasury and selected price, capped at int.MaxValue. With treasury
            // 200, cheapest 150 and selected 300, the figure is 300, so a later check against the
            // selected price still passes.
            _approvedFunds = (int)Math.Min(int.MaxValue, Math.Max((long)treasury, (long)selected));
            Debug.Log("[CCNetcode] clan buy: press, cheapest term " + price + " within the clan treasury " + treasury + ", the stock confirmation follows");
            return true;
        }

        /// <summary>
        /// Returns own unless item is the very object Allow just approved, compared by reference
        /// and not by equality.
        /// </summary>
        public static int Funds(int own, object item)
        {
            if (item == null || !object.ReferenceEquals(item, _approved))
            {
                return own;
            }
            // One-shot: the approval is consumed, so a second call for the same item gets its own
            // value back.
            _approved = null;
            return _approvedFunds;
        }

        /// <summary>
        /// Same gate as Allow, but against the selected term and with no Funds handoff.
        /// </summary>
        public static bool Confirm(object item)
        {
            if (item == null || !Bind())
            {
                return true;
            }
            uint price, selected;
            int treasury;
            int verdict = Decide(item, false, out price, out selected, out treasury);
            if (verdict != Fits)
            {
                return Answer(verdict, "click", price, treasury);
            }
            Debug.Log("[CCNetcode] clan buy: click, term " + price + " within the clan treasury " + treasury + ", handed to the stock purchase");
            return true;
        }

        /// <summary>
        /// The &amp;&amp; short-circuits, so when Drawn is false GUI.Button is never called, and
        /// the button is neither drawn nor clickable that frame.
        /// </summary>
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            return Drawn() && GUI.Button(position, content, style);
        }

        /// <summary>
        /// Runs the founder check at most once per frame; later calls in the same frame reuse the
        /// cached result.
        /// </summary>
        private static bool Drawn()
        {
            int frame = Time.frameCount;
            if (frame == _drawnFrame)
            {
                return _drawn;
            }
            _drawnFrame = frame;
            // Preset to true so that a failed bind or a thrown check leaves the button visible for
            // the rest of the frame.
            _drawn = true;
            if (!Bind())
            {
                return true;
            }
            try
            {
                _drawn = FoundersClan() != null;
            }
            catch (Exception ex)
            {
                // The warning is logged only on the first failure, but the button is shown on
                // every failing frame.
                if (!_drawFailed)
                {
                    Debug.LogWarning("[CCNetcode] clan buy: the buy button check failed, the stock button is drawn: " + Inner(ex));
                }
                _drawFailed = true;
                return true;
            }
            var said = _drawn ? 1 : 0;
            if (said != _drawnSaid)
            {
                _drawnSaid = said;
                Debug.Log(_drawn
                    ? "[CCNetcode] clan buy: the buy buttons are drawn, the founder of this clan"
                    : "[CCNetcode] clan buy: the buy buttons are hidden, not the founder of this clan");
            }
            return _drawn;
        }

        /// <summary>
        /// Returns the selected clan only when it is the player's own clan by ClanID and its
        /// FounderID equals the player's UserID; otherwise null, including when either clan is
        /// null.
        /// </summary>
        private static object FoundersClan()
        {
            var selected = _selectedClan.Invoke(null, null);
            var own = _ownClan.Invoke(null, null);
            if (selected == null || own == null ||
                (int)_clanId.Invoke(selected, null) != (int)_clanId.Invoke(own, null) ||
                (int)_founderId.Invoke(selected, null) != (int)_userId.Invoke(null, null))
            {
                return null;
            }
            return selected;
        }

        // Fail open: a missing shape hands the decision back to the game's own checks, so a reader
        // that failed is never a refusal of this mod's own.
        private static int Decide(object item, bool cheapest, out uint price, out uint selected, out int treasury)
        {
            price = 0;
            selected = 0;
            treasury = 0;
            try
            {
                var founders = FoundersClan();
                if (founders == null)
                {
                    return NotFounder;
                }
                // Order matters: the founder check comes first, then an already bought item is
                // refused before any price is read.
                if ((bool)_bought.Invoke(item, null))
                {
                    return Bought;
                }
                // The unboxing casts need the exact types, which Getter guarantees by matching
                // each return type at bind time.
                treasury = (int)_treasury.Invoke(founders, null);
                var cost = _shopCost.Invoke(item, null);
                selected = (uint)_price.Invoke(cost, null);
                price = cheapest ? Cheapest(cost, selected) : selected;
                // The uint and int are both widened to long for the comparison, so a negative
                // treasury makes every price Short, and a price of 0 fits any treasury of 0 or
                // more.
                return price <= treasury ? Fits : Short;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[CCNetcode] clan buy: " + Inner(ex) + "; the stock check runs");
                return Unknown;
            }
        }

        // The cheapest term on offer; if the first term is not offered, the selected price is kept.
        private static uint Cheapest(object cost, uint selected)
        {
            // Without the term getters this returns 0, so the press check reduces to the founder
            // and bought checks.
            if (!_termsReady)
            {
                return 0;
            }
            if (!(bool)_offered[0].Invoke(cost, null))
            {
                return selected;
            }
            // The four terms are checked in the order bound by BindTerms; because the first is
            // offered, best ends at or below its cost and never stays at uint.MaxValue.
            uint best = uint.MaxValue;
            for (int i = 0; i < _offered.Length; i++)
            {
                if ((bool)_offered[i].Invoke(cost, null))
                {
                    uint term = (uint)_costs[i].Invoke(cost, null);
                    if (term < best)
                    {
                        best = term;
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// Unknown returns true to hand over to the game's checks; every other verdict returns
        /// false. Bought is logged but raises no notice.
        /// </summary>
        private static bool Answer(int verdict, string when, uint price, int treasury)
        {
            if (verdict == 0)
            {
                return true;
            }
            if (verdict == 1)
            {
                Refuse(true);
                Debug.Log("[CCNetcode] clan buy: " + when + ", not the founder of this clan, refused before the request");
            }
            else if (verdict == Bought)
            {
                Debug.Log("[CCNetcode] clan buy: " + when + ", the enhancer is already bought, refused before the request");
            }
            else
            {
                Refuse(false);
                Debug.Log("[CCNetcode] clan buy: " + when + ", price " + price + " over the clan treasury " + treasury + ", refused before the request");
            }
            return false;
        }

        /// <summary>
        /// Does nothing if the notices did not bind, so a refusal then stays silent but is still a
        /// refusal.
        /// </summary>
        private static void Refuse(bool notFounder)
        {
            if (!_noticesReady)
            {
                return;
            }
            try
            {
                if (notFounder)
                {
                    // The localized text for this key is used as the notice title, and its script
                    // picks the Russian or English body text.
                    var ownerText = (string)_text.Invoke(null, new object[] { "Cannot purchase" });
                    var cyrillic = Cyrillic(ownerText);
                    var notice = _notice.Invoke(new[] { _error, ownerText, cyrillic ? LeaderOnlyRu : LeaderOnlyEn });
                    _addNotice.Invoke(null, new[] { notice });
                }
                else
                {
                    // A treasury shortfall reuses the game's stock notice with its treasury and
                    // buy-other reasons.
                    _stockNotice.Invoke(null, new[] { _treasuryShort, _buyOther });
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[CCNetcode] clan buy: the refusal notice failed: " + Inner(ex));
            }
        }

        // The notices binding soft fails alone: without them the gate still refuses, silently.
        private static bool Bind()
        {
            // Binds only once: _bound is set before the attempt, so a failure is permanent and
            // later calls return false at once.
            if (_bound)
            {
                return _ready;
            }
            _bound = true;
            try
            {
                var shop = Game.Find("cf");
                var account = Game.Find("ie");
                var clans = Game.Find("bw");
                var shopItem = Game.Find("bo");
                if (shop == null || account == null || clans == null || shopItem == null)
                {
                    throw new InvalidOperationException("types");
                }
                _selectedClan = Getter(shop, "get_SelectedClan", Stat, clans);
                _ownClan = Getter(account, "get_Clan", Stat, clans);
                _userId = Getter(account, "get_UserID", Stat, typeof(int));
                _clanId = Getter(clans, "get_ClanID", Inst, typeof(int));
                _founderId = Getter(clans, "get_FounderID", Inst, typeof(int));
                _treasury = Getter(clans, "get_Money", Inst, typeof(int));
                _bought = Getter(shopItem, "get_IsBuyed", Inst, typeof(bool));
                _shopCost = shopItem.GetMethod("get_Shop_Cost", Inst, null, Type.EmptyTypes, null);
                // _price is read from the return type of the cost getter, so it stays null when
                // that getter is missing, and _ready then fails.
                _price = _shopCost == null ? null : Getter(_shopCost.ReturnType, "get_SelectedVCost", Inst, typeof(uint));
                _ready = _selectedClan != null && _ownClan != null && _userId != null && _clanId != null && _founderId != null && _treasury != null && _bought != null && _price != null;
                if (!_ready)
                {
                    throw new InvalidOperationException("members");
                }
            }
            catch (Exception ex)
            {
                _ready = false;
                Debug.LogWarning("[CCNetcode] clan buy off, the clan hall checks the player's own money: " + ex.Message);
                return false;
            }
            // Bound only after the core succeeded, which also ensures _shopCost is non-null here;
            // failure of either optional part only disables notices or cheapest-term pricing.
            _noticesReady = BindNotices();
            _termsReady = BindTerms(_shopCost.ReturnType);
            if (!_noticesReady)
            {
                Debug.LogWarning("[CCNetcode] clan buy: the refusal notices did not bind, refusals are silent");
            }
            if (!_termsReady)
            {
                Debug.LogWarning("[CCNetcode] clan buy: the term list did not bind, the press checks the founder alone");
            }
            return true;
        }

        private static bool BindNotices()
        {
            try
            {
                const string costTypeName = "dj";
                const string noticeName = "NotificationWindow";
                const string languageName = "LanguageManager";
                const BindingFlags nested = BindingFlags.Public | BindingFlags.NonPublic;
                const BindingFlags publicStatic = BindingFlags.Public | BindingFlags.Static;
                var cost = Game.Find(costTypeName);
                var account = Game.Find("dk");
                var notification = Game.Find("iy");
                var window = Game.Find(noticeName);
                var language = Game.Find(languageName);
                if (cost == null || account == null || notification == null || window == null || language == null)
                {
                    return false;
                }
                // The two reason enums and the notice kind enum are nested types; each must exist
                // and be an enum before its values are parsed.
                var failure = cost.GetNestedType("a", nested);
                var refusal = cost.GetNestedType("b", nested);
                var kind = notification.GetNestedType("a", nested);
                if (failure == null || refusal == null || kind == null || !failure.IsEnum || !refusal.IsEnum || !kind.IsEnum)
                {
                    return false;
                }
                _stockNotice = account.GetMethod("AddNotification", publicStatic, null, new[] { failure, refusal }, null);
                _addNotice = window.GetMethod("Add", publicStatic, null, new[] { notification }, null);
                _text = language.GetMethod("GetText", publicStatic, null, new[] { typeof(string) }, null);
                _notice = notification.GetConstructor(Inst, null, new[] { kind, typeof(string), typeof(string) }, null);
                // Enum.Parse throws when a value name is absent, which the catch turns into a
                // false result.
                _treasuryShort = Enum.Parse(failure, "MISSING_MONEY_TREASURY");
                _buyOther = Enum.Parse(refusal, "BUY_OTHER");
                _error = Enum.Parse(kind, "ERROR");
                return _stockNotice != null && _addNotice != null && _text != null && _text.ReturnType == typeof(string) && _notice != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool BindTerms(Type cost)
        {
            try
            {
                // The suffixes name the four term getter pairs, an isTime flag and a TimeVCost
                // price each; one missing pair fails the whole list.
                string[] names = { "1", "7", "30", "P" };
                _offered = new MethodInfo[names.Length];
                _costs = new MethodInfo[names.Length];
                for (int i = 0; i < names.Length; i++)
                {
                    _offered[i] = Getter(cost, "get_isTime" + names[i], Inst, typeof(bool));
                    _costs[i] = Getter(cost, "get_Time" + names[i] + "VCost", Inst, typeof(uint));
                    if (_offered[i] == null || _costs[i] == null)
                    {
                        return false;
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Finds a parameterless method by exact name and accepts it only when its return type is
        /// exactly result, otherwise null.
        /// </summary>
        private static MethodInfo Getter(Type owner, string name, BindingFlags flags, Type result)
        {
            var method = owner == null ? null : owner.GetMethod(name, flags, null, Type.EmptyTypes, null);
            return method == null || method.ReturnType != result ? null : method;
        }

        private static bool Cyrillic(string word)
        {
            if (word == null)
            {
                return false;
            }
            for (int i = 0; i < word.Length; i++)
            {
                // The range U+0400 to U+04FF is the Unicode Cyrillic block; one such character is
                // enough.
                if (word[i] >= '\u0400' && word[i] <= '\u04FF')
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Unwraps the TargetInvocationException layers added by MethodInfo.Invoke, so logs show
        /// the game's own exception message.
        /// </summary>
        private static string Inner(Exception ex)
        {
            while (ex is TargetInvocationException && ex.InnerException != null)
            {
                ex = ex.InnerException;
            }
            return ex.Message;
        }
    }
}
