/*
 * Keeps the running game's owned-item list in step with the site. Public calls and the repeated
 * Tick only raise a wish for a reload, TrySend turns a wish into a single request built with the
 * game's request type, and the Loaded and Failed handlers close that request. Loaded runs Merge,
 * which hands the answer's data.items to the game's merge method and then tidies the timer
 * registry and relinks shop offers. All state is static and shared by these paths. Bind must run
 * once before any reflected member is used, and once _off is set every entry point returns at
 * once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace CCNetcodeRuntime
{
    // Reloads the player's inventory from the site through the game's own
    // request and merge code, found by reflection, so items bought or given
    // while the game runs show up without a restart.
    //
    // One request in flight at a time: a request older than the patience may
    // be replaced, requests are spaced, a site that did not answer is asked
    // again after a minute, and a run of failed merges turns the reload off
    // for the session.
    //
    // Before a merge the owned enhancers and taunts recalculate their
    // durations. Registry entries the merge left without an owner are
    // dropped, a dropped weapon's remaining time is copied onto the owned
    // weapon's duration, and the shop's items are linked to the owned ones.
    //
    // Public so the menu's own 'info' can run this.
    public static class Inventory
    {
        /// <summary>
        /// Seconds an unanswered request blocks a new one. After that TrySend may send again even
        /// though _inFlight is still set, and the older call's answer is then ignored because
        /// _current points at the newer call.
        /// </summary>
        private const float Patience = 60f;
        /// <summary>
        /// Minimum seconds between two sends, kept in _notBefore. A wish raised inside that gap
        /// waits in _wanted until a later Tick retries it.
        /// </summary>
        private const float Spacing = 10f;
        /// <summary>
        /// Seconds that Failed adds to _notBefore before the wish it raises again can be sent.
        /// </summary>
        private const float AfterFailure = 60f;
        /// <summary>
        /// Merge failures must come in a row to turn the reload off, since a merge without an
        /// exception resets the count. For example fail, fail, success, fail leaves _failures at 1.
        /// </summary>
        private const int MaxFailures = 3;
        /// <summary>
        /// Finds members of any visibility, static or instance. Bind and the Get and Set helpers
        /// use it for most lookups.
        /// </summary>
        private const BindingFlags Any =
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        /// <summary>
        /// _bound is set at the start of Bind, so binding is tried only once even if it fails.
        /// Nothing in this class ever clears _off, so once set the reload stays off for the
        /// session.
        /// </summary>
        private static bool _bound, _off;
        /// <summary>
        /// _inFlight marks a sent request that has no answer yet, and _wanted marks a reload still
        /// to send. _menuAsks is a flag that MenuAsks leaves for the next InfoAsked to consume.
        /// </summary>
        private static bool _inFlight, _wanted, _menuAsks;
        /// <summary>
        /// Both are read from Time.realtimeSinceStartup: when the last request went out, and the
        /// earliest time the next one may go.
        /// </summary>
        private static float _sentAt, _notBefore;
        /// <summary>
        /// The request object of the latest send. Answers from any other request are ignored by
        /// reference comparison.
        /// </summary>
        private static object _current;
        /// <summary>
        /// _seen holds the owned count at the last link pass and starts at -1, so the first ready
        /// Tick always links. _sequence numbers each request URL, and the rest are counters that
        /// Command reports.
        /// </summary>
        private static int _seen = -1, _sequence, _reloads, _added, _stray,
            _linked, _failures, _timed;
        /// <summary>
        /// Readable outcome of the latest request, shown by Command.
        /// </summary>
        private static string _last = "no reload yet";
        /// <summary>
        /// Reflected methods filled by Bind. After a bind that leaves the reload on, none of them
        /// is null, because the check at the end of Bind covers each one.
        /// </summary>
        private static MethodInfo _merge, _enhancers, _taunts, _weapons, _wears,
            _url, _request, _field, _shopWeapons, _shopWears, _shopEnhancers,
            _shopTaunts, _shopUpgrades, _upgradeOf, _setUpgrade, _isBought,
            _setBought, _totalSec, _calc, _setTotalSec;
        /// <summary>
        /// _instance, _registry, _shop and _guiInit are static fields used with a null target.
        /// _items, _loading, _loaded and _serverTime are read on the inventory object, _times on
        /// the registry, and _kind, _flag and _number on nodes of a parsed answer.
        /// </summary>
        private static FieldInfo _instance, _items, _loading, _loaded, _serverTime,
            _kind, _flag, _number, _guiInit, _registry, _times, _shop;
        /// <summary>
        /// _json parses the answer text into a node tree, and _call builds a request object from a
        /// URL string.
        /// </summary>
        private static ConstructorInfo _json, _call;
        /// <summary>
        /// Events on each request object. _done and _failed are attached to them before the request
        /// is sent.
        /// </summary>
        private static EventInfo _complete, _fail;
        /// <summary>
        /// Registry values of other types are never dropped by Unregister. This is also the type
        /// whose IsBuyed flag Buy reads and sets.
        /// </summary>
        private static Type _item;
        /// <summary>
        /// Bind requires the id, Duration getter and Duration setter for weapons, enhancers and
        /// taunts, but only the id for wears.
        /// </summary>
        private static Kind _weapon, _wear, _enhancer, _taunt;
        /// <summary>
        /// Enum values of the node kind field, parsed by name in Bind. They are compared with _kind
        /// to make sure a node is a boolean, an array or a number before its value field is read.
        /// </summary>
        private static object _bool, _array, _numeric;
        /// <summary>
        /// Handlers pointing at Loaded and Failed, created once in Bind and attached to every new
        /// request.
        /// </summary>
        private static Delegate _done, _failed;

        // The id, duration getter and duration setter of one kind of owned item.
        private sealed class Kind
        {
            /// <summary>
            /// SetLeft is looked up with the duration type as its only parameter, so it stays null
            /// when that type or a setter with that exact signature is not found.
            /// </summary>
            internal MethodInfo Id, Left, SetLeft;
        }

        /// <summary>
        /// Called after a purchase. The reload is only wished when the inventory is Ready;
        /// otherwise this call does nothing and is not remembered.
        /// </summary>
        public static void Bought()
        {
            Wish();
        }

        /// <summary>
        /// Marks the next InfoAsked as coming from the menu itself, so that one call will not start
        /// a reload.
        /// </summary>
        public static void MenuAsks()
        {
            _menuAsks = true;
        }

        public static void InfoAsked()
        {
            // Reading and clearing the flag together means it covers exactly one InfoAsked. Any
            // later call without a fresh MenuAsks wishes a reload.
            bool menuAsked = _menuAsks;
            _menuAsks = false;
            if (!menuAsked)
            {
                Wish();
            }
        }

        /// <summary>
        /// Binds on first use, retries a waiting wish, and relinks the shop only when the owned
        /// count has changed since the last pass. An unchanged inventory therefore costs only a few
        /// reflective reads per call.
        /// </summary>
        internal static void Tick()
        {
            if (_off)
            {
                return;
            }
            try
            {
                if (!_bound)
                {
                    Bind();
                }
                // Bind may have just turned the reload off, and the reflected members would then
                // be incomplete.
                if (_off)
                {
                    return;
                }
                if (_wanted)
                {
                    TrySend();
                }
                object inventory = _instance.GetValue(null);
                // The owned list is only read once the inventory has finished loading, so a
                // half-loaded list is never recorded as seen.
                IList owned = inventory != null && Ready() ? _items.GetValue(inventory) as IList : null;
                // Comparing counts only catches items being added or removed. A change that keeps
                // the count the same waits for the next merge to be linked.
                if (owned == null || owned.Count == _seen)
                {
                    return;
                }
                _seen = owned.Count;
                _linked += Link(inventory);
            }
            catch (Exception ex)
            {
                // Any exception from the reflected calls turns the reload off for the session,
                // instead of failing again on every call.
                Off(ex);
            }
        }

        /// <summary>
        /// Records a wanted reload and tries to send it at once. When the inventory is not ready
        /// the wish is dropped, not kept.
        /// </summary>
        private static void Wish()
        {
            if (_off)
            {
                return;
            }
            try
            {
                if (!_bound)
                {
                    Bind();
                }
                if (_off || !Ready())
                {
                    return;
                }
                _wanted = true;
                TrySend();
            }
            catch (Exception ex)
            {
                Off(ex);
            }
        }

        /// <summary>
        /// True only when the inventory instance exists, its bmf field is false and its bmg field
        /// is true. The casts rely on Bind finding both fields; their types are not checked there.
        /// </summary>
        private static bool Ready()
        {
            object inventory = _instance.GetValue(null);
            return inventory != null && !(bool)_loading.GetValue(inventory) && (bool)_loaded.GetValue(inventory);
        }

        /// <summary>
        /// Sends at most one request per call, and clears _wanted only when it really sends, so a
        /// blocked wish stays for a later Tick.
        /// </summary>
        private static void TrySend()
        {
            float now = Time.realtimeSinceStartup;
            // With Patience 60 and Spacing 10: a request sent at t=100 that stays unanswered
            // blocks sends until t=160. If it was answered at t=103, _inFlight is clear and the
            // next send may go at t=110.
            if (!_wanted || _off || (_inFlight && now - _sentAt < Patience) || now < _notBefore || !Ready())
            {
                return;
            }
            // In battle nothing is sent and _wanted stays set, so the request goes out on a later
            // Tick once InBattle reports false.
            if (Kick.InBattle())
            {
                return;
            }
            _inFlight = true;
            _wanted = false;
            _sentAt = now;
            _notBefore = now + Spacing;
            // The counter appended as cc_inv makes every request URL distinct; for example, the
            // third send ends in &cc_inv=3.
            object call = _call.Invoke(new object[] { (string)_url.Invoke(null, null) + "&cc_inv=" + (++_sequence) });
            // _current is set before the handlers are attached and the request is made, so a
            // callback that fires during Request still matches.
            _current = call;
            _complete.AddEventHandler(call, _done);
            _fail.AddEventHandler(call, _failed);
            _request.Invoke(null, new object[] { call });
        }

        /// <summary>
        /// Attached to every request that was sent, including replaced ones, so only the request
        /// still held in _current is handled.
        /// </summary>
        private static void Loaded(object response, object request)
        {
            if (!ReferenceEquals(request, _current))
            {
                return;
            }
            _current = null;
            _inFlight = false;
            // An answer that arrives in battle is thrown away and wished again instead of merged,
            // so it is fetched anew after the battle.
            if (Kick.InBattle())
            {
                _wanted = true;
                _last = "an answer dropped in battle";
                return;
            }
            try
            {
                Merge(response);
                // Only a merge that ends without an exception resets the count. The early returns
                // inside Merge for an unusable answer count as success here.
                _failures = 0;
            }
            catch (Exception ex)
            {
                _last = "an answer that could not be merged";
                // For example, a third failure in a row sets _off, and from then on Tick, Wish and
                // TrySend return at once.
                if (++_failures >= MaxFailures)
                {
                    _off = true;
                }
                Warn(_off
                    ? "inventory reload off for this session after " + MaxFailures + " failed merges in a row"
                    : "inventory reload: an answer was not merged", ex);
            }
        }

        /// <summary>
        /// A failure of the current request raises the wish again and pushes _notBefore one minute
        /// ahead. These failures do not count toward MaxFailures.
        /// </summary>
        private static void Failed(object reason, object request)
        {
            if (!ReferenceEquals(request, _current))
            {
                return;
            }
            _current = null;
            _inFlight = false;
            _wanted = true;
            _notBefore = Time.realtimeSinceStartup + AfterFailure;
            _last = "the site did not answer";
            Debug.LogWarning("[CCNetcode] inventory reload: the site did not answer, asking again in a minute");
        }

        /// <summary>
        /// Accepts the answer only when result is a true boolean and data.items is an array. It
        /// then sets the server time from st, recalculates enhancer and taunt durations, takes a
        /// snapshot of the registry keys and calls the game's merge. The finally block tidies the
        /// registry and relinks even when that merge throws.
        /// </summary>
        private static void Merge(object response)
        {
            // Counted before any check, so answers rejected below still count as reloads.
            _reloads++;
            // Field returns null for a null node, so a null response falls through to the failed
            // result check.
            object json = response == null ? null : _json.Invoke(new object[] { response.ToString() });
            object result = Field(json, "result");
            if (result == null || !object.Equals(_kind.GetValue(result), _bool) || !(bool)_flag.GetValue(result))
            {
                _last = "the site did not give the inventory";
                return;
            }
            object items = Field(Field(json, "data"), "items");
            if (items == null || !object.Equals(_kind.GetValue(items), _array))
            {
                _last = "an answer without data.items";
                return;
            }
            object inventory = _instance.GetValue(null);
            IList owned = inventory != null ? _items.GetValue(inventory) as IList : null;
            if (owned == null)
            {
                _last = "no inventory to merge into";
                return;
            }
            object serverTime = Field(json, "st");
            if (serverTime != null && object.Equals(_kind.GetValue(serverTime), _numeric))
            {
                // Convert.ToUInt32 rounds the double to the nearest whole number, with halves
                // going to even, so 12.5 becomes 12. A negative value or one above the uint range
                // throws OverflowException, which Loaded counts as a failed merge.
                _serverTime.SetValue(inventory, Convert.ToUInt32((double)_number.GetValue(serverTime)));
            }
            // Recalculating the durations here makes sure owned enhancers and taunts hold current
            // values before the merge runs.
            Settle(_enhancers.Invoke(inventory, null) as IList);
            Settle(_taunts.Invoke(inventory, null) as IList);
            int before = owned.Count;
            // Keys that were present before the merge are never dropped by Unregister; only
            // entries added during the merge can be.
            object[] registered = Registered();
            try
            {
                _merge.Invoke(inventory, new object[] { items, false });
            }
            finally
            {
                // This is the net change, so a merge that removes as many items as it adds gives
                // zero, and no new-item message or IsInit reset happens.
                int added = owned.Count - before;
                _stray += Unregister(registered, owned);
                _linked += Link(inventory);
                // Recording the count here keeps the next Tick from linking the same inventory
                // again.
                _seen = owned.Count;
                if (added > 0)
                {
                    _guiInit.SetValue(null, false);
                    _added += added;
                    Debug.Log("[CCNetcode] inventory: " + added + " new item(s) from the site");
                }
                _last = added > 0 ? added + " new item(s)" : "nothing new";
            }
        }

        /// <summary>
        /// Calls Calc on each item's Duration. The lookup is made per item type, so items without a
        /// Duration getter or a Calc method are skipped. The loop runs over a copy of the list.
        /// </summary>
        private static void Settle(IList owned)
        {
            if (owned == null)
            {
                return;
            }
            foreach (object item in Copy(owned))
            {
                MethodInfo getDuration = item != null ? Get(item.GetType(), "get_Duration") : null;
                object duration = getDuration != null ? getDuration.Invoke(item, null) : null;
                MethodInfo calc = duration != null ? Get(duration.GetType(), "Calc") : null;
                if (calc != null)
                {
                    calc.Invoke(duration, null);
                }
            }
        }

        /// <summary>
        /// Snapshot of the registry's keys, or an empty array when there is no registry.
        /// </summary>
        private static object[] Registered()
        {
            IDictionary times = Times();
            object[] keys = new object[times != null ? times.Count : 0];
            if (times != null)
            {
                times.Keys.CopyTo(keys, 0);
            }
            return keys;
        }

        /// <summary>
        /// Drops registry entries whose value is no longer an owned item and whose key was not
        /// there before the merge. For a dropped weapon entry, the owned weapon with the same id
        /// runs Calc on its own Duration and then takes the dropped key's TotalSec, unless that
        /// weapon already holds the same object. Returns the number of entries dropped.
        /// </summary>
        private static int Unregister(object[] before, IList owned)
        {
            IDictionary times = Times();
            if (times == null)
            {
                return 0;
            }
            object[] now = Copy(owned);
            Dictionary<object, object> weapons = null;
            List<object> stray = new List<object>();
            foreach (DictionaryEntry entry in times)
            {
                // Entries are kept when their value is of another type, when the value is still
                // owned, or when the key existed before the merge.
                if (!_item.IsInstanceOfType(entry.Value) || Holds(now, entry.Value) || Holds(before, entry.Key))
                {
                    continue;
                }
                stray.Add(entry.Key);
                // Only values of the type that declares the weapon id getter have their time
                // moved; other stray items are just dropped.
                if (!_weapon.Id.DeclaringType.IsInstanceOfType(entry.Value))
                {
                    continue;
                }
                if (weapons == null)
                {
                    // Owned weapons are indexed by id once, on the first stray weapon entry, and
                    // the index is reused for the rest.
                    weapons = ById(_weapons.Invoke(_instance.GetValue(null), null) as IList, _weapon.Id);
                }
                object weapon;
                if (weapons.TryGetValue(_weapon.Id.Invoke(entry.Value, null), out weapon))
                {
                    object left = _weapon.Left.Invoke(weapon, null);
                    // The key is read with TotalSec, so it is a duration object itself. When the
                    // owned weapon already holds that same object there is nothing to copy.
                    if (left != null && !ReferenceEquals(left, entry.Key))
                    {
                        _calc.Invoke(left, null);
                        _setTotalSec.Invoke(left, new object[] { _totalSec.Invoke(entry.Key, null) });
                        _timed++;
                    }
                }
            }
            // Keys are removed only after the loop, because an IDictionary cannot be changed while
            // it is being enumerated.
            foreach (object key in stray)
            {
                times.Remove(key);
            }
            return stray.Count;
        }

        /// <summary>
        /// Attaches the shop's upgrade entry to each owned weapon that has none, passing the
        /// weapon's Duration on to the upgrade. It then marks owned shop offers through Buy and
        /// returns how many changes were made.
        /// </summary>
        private static int Link(object inventory)
        {
            object shop = _shop.GetValue(null);
            if (shop == null)
            {
                return 0;
            }
            int linked = 0;
            IList weapons = _weapons.Invoke(inventory, null) as IList;
            // Upgrades are matched with the weapon id getter, so this relies on the shop's upgrade
            // list holding weapon objects.
            Dictionary<object, object> upgrades = ById(_shopUpgrades.Invoke(shop, null) as IList, _weapon.Id);
            if (weapons != null)
            {
                foreach (object weapon in Copy(weapons))
                {
                    object upgrade;
                    // Only weapons that have no upgrade yet are linked, so a repeated pass returns
                    // zero for weapons already linked.
                    if (_upgradeOf.Invoke(weapon, null) == null
                        && upgrades.TryGetValue(_weapon.Id.Invoke(weapon, null), out upgrade))
                    {
                        object left = _weapon.Left.Invoke(weapon, null);
                        if (left != null)
                        {
                            _weapon.SetLeft.Invoke(upgrade, new object[] { left });
                        }
                        _setUpgrade.Invoke(weapon, new object[] { upgrade });
                        linked++;
                    }
                }
            }
            // Weapons and wears pass false, so owning them is enough to count as bought whatever
            // their duration. Enhancers and taunts pass true.
            linked += Buy(_shopWeapons.Invoke(shop, null) as IList, weapons, _weapon, false);
            linked += Buy(_shopWears.Invoke(shop, null) as IList, _wears.Invoke(inventory, null) as IList, _wear, false);
            linked += Buy(_shopEnhancers.Invoke(shop, null) as IList, _enhancers.Invoke(inventory, null) as IList, _enhancer, true);
            linked += Buy(_shopTaunts.Invoke(shop, null) as IList, _taunts.Invoke(inventory, null) as IList, _taunt, true);
            return linked;
        }

        /// <summary>
        /// Matches catalog offers to owned items by id. For timed kinds it copies the owned
        /// Duration onto the offer and counts the offer as bought only while time is left. It never
        /// clears a bought flag.
        /// </summary>
        private static int Buy(IList catalog, IList owned, Kind kind, bool timed)
        {
            if (catalog == null || owned == null)
            {
                return 0;
            }
            Dictionary<object, object> byId = ById(owned, kind.Id);
            int changed = 0;
            foreach (object offer in Copy(catalog))
            {
                object mine;
                if (offer == null || !byId.TryGetValue(kind.Id.Invoke(offer, null), out mine))
                {
                    continue;
                }
                bool bought = true;
                if (timed)
                {
                    object left = kind.Left.Invoke(mine, null);
                    if (left != null && !ReferenceEquals(kind.Left.Invoke(offer, null), left))
                    {
                        kind.SetLeft.Invoke(offer, new object[] { left });
                        changed++;
                    }
                    // An enhancer whose TotalSec is 0 is not marked bought, while one with 3600
                    // is. An owned item with no Duration counts as bought.
                    bought = left == null || Convert.ToInt64(_totalSec.Invoke(left, null)) > 0L;
                }
                // One offer can add up to two to the count: one for a copied duration and one for
                // a newly set bought flag.
                if (bought && !(bool)_isBought.Invoke(offer, null))
                {
                    _setBought.Invoke(offer, new object[] { true });
                    changed++;
                }
            }
            return changed;
        }

        /// <summary>
        /// The first item with a given id wins, and null items and null ids are skipped. Later
        /// duplicates are therefore ignored.
        /// </summary>
        private static Dictionary<object, object> ById(IList list, MethodInfo id)
        {
            Dictionary<object, object> byId = new Dictionary<object, object>();
            if (list == null)
            {
                return byId;
            }
            foreach (object item in Copy(list))
            {
                object key = item != null ? id.Invoke(item, null) : null;
                if (key != null && !byId.ContainsKey(key))
                {
                    byId[key] = item;
                }
            }
            return byId;
        }

        /// <summary>
        /// Loops run over this snapshot, so reflected calls that change the list do not break them.
        /// </summary>
        private static object[] Copy(IList list)
        {
            object[] copy = new object[list.Count];
            list.CopyTo(copy, 0);
            return copy;
        }

        /// <summary>
        /// Compares by identity, so an object that is equal but distinct counts as absent.
        /// </summary>
        private static bool Holds(object[] all, object one)
        {
            foreach (object item in all)
            {
                if (ReferenceEquals(item, one))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Null when the registry instance does not exist yet or its xe field is not a dictionary.
        /// </summary>
        private static IDictionary Times()
        {
            object registry = _registry.GetValue(null);
            if (registry == null)
            {
                return null;
            }
            return _times.GetValue(registry) as IDictionary;
        }

        /// <summary>
        /// A null parent gives null rather than an exception, so a chained lookup such as
        /// data.items stays safe to call when the first level is null.
        /// </summary>
        private static object Field(object json, string name)
        {
            if (json == null)
            {
                return null;
            }
            return _field.Invoke(json, new object[] { name });
        }

        /// <summary>
        /// Finds a method with no parameters by exact name and any visibility. Property getters are
        /// found by their get_ names.
        /// </summary>
        private static MethodInfo Get(Type type, string name)
        {
            if (type == null)
            {
                return null;
            }
            return type.GetMethod(name, Any, null, Type.EmptyTypes, null);
        }

        /// <summary>
        /// Finds a method taking exactly one parameter of the given type. Returns null when either
        /// type is missing.
        /// </summary>
        private static MethodInfo Set(Type type, string name, Type value)
        {
            if (type == null || value == null)
            {
                return null;
            }
            return type.GetMethod(name, Any, null, new Type[] { value }, null);
        }

        /// <summary>
        /// Members that are not found stay null; Bind decides which of them are required.
        /// </summary>
        private static Kind KindOf(Type type, string id, Type duration)
        {
            Kind kind = new Kind();
            kind.Id = Get(type, id);
            kind.Left = Get(type, "get_Duration");
            kind.SetLeft = Set(type, "set_Duration", duration);
            return kind;
        }

        /// <summary>
        /// Looks up each game type by name through Game.Find, and each member it needs, then checks
        /// them all at once. One missing or wrongly typed member turns the reload off, so nothing
        /// half-bound ever runs.
        /// </summary>
        private static void Bind()
        {
            // Set first, so an exception thrown while binding does not cause another attempt on
            // every Tick.
            _bound = true;
            const BindingFlags statics = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            Type inventoryType = Game.Find("fi");
            Type jsonType = Game.Find("fl");
            Type urlType = Game.Find("mp");
            Type ajaxType = Game.Find("Ajax");
            Type guiType = Game.Find("GUIInventory");
            Type callType = Game.Find("x");
            Type registryType = Game.Find("db");
            Type shopType = Game.Find("la");
            Type durationType = Game.Find("da");
            _item = Game.Find("bo");
            if (inventoryType != null && jsonType != null)
            {
                _instance = inventoryType.GetField("q", statics);
                _items = inventoryType.GetField("bmj", Any);
                _merge = inventoryType.GetMethod("JsonItems2Inventory", Any, null,
                    new Type[] { jsonType, typeof(bool) }, null);
                _enhancers = Get(inventoryType, "get_Enhancers");
                _taunts = Get(inventoryType, "get_Taunts");
                _weapons = Get(inventoryType, "get_Weapons");
                _wears = Get(inventoryType, "get_Wears");
                _loading = inventoryType.GetField("bmf", Any);
                _loaded = inventoryType.GetField("bmg", Any);
                _serverTime = inventoryType.GetField("pn", Any);
                _json = jsonType.GetConstructor(new Type[] { typeof(string) });
                _field = jsonType.GetMethod("GetField", Any, null, new Type[] { typeof(string) }, null);
                _kind = jsonType.GetField("p", Any);
                _flag = jsonType.GetField("bmw", Any);
                _number = jsonType.GetField("bmv", Any);
                // If _kind is not an enum, these values stay null and the check below turns the
                // reload off. A missing name makes Enum.Parse throw, and the caller's catch then
                // calls Off.
                if (_kind != null && _kind.FieldType.IsEnum)
                {
                    _bool = Enum.Parse(_kind.FieldType, "BOOL");
                    _array = Enum.Parse(_kind.FieldType, "ARRAY");
                    _numeric = Enum.Parse(_kind.FieldType, "NUMBER");
                }
            }
            _url = urlType != null ? urlType.GetMethod("get_USER_INVENTORY", statics, null, Type.EmptyTypes, null) : null;
            _guiInit = guiType != null ? guiType.GetField("IsInit", statics) : null;
            if (registryType != null)
            {
                _registry = registryType.GetField("instance", statics);
                _times = registryType.GetField("entries", Any);
            }
            if (callType != null)
            {
                _call = callType.GetConstructor(new Type[] { typeof(string) });
                _complete = callType.GetEvent("OnComplete", Any);
                _fail = callType.GetEvent("OnFail", Any);
            }
            if (ajaxType != null && callType != null)
            {
                _request = ajaxType.GetMethod("Request", BindingFlags.Static | BindingFlags.Public, null,
                    new Type[] { callType }, null);
            }
            if (_complete != null && _fail != null)
            {
                // CreateDelegate throws when Loaded or Failed does not fit the event's handler
                // type, and the caller's catch turns the reload off.
                _done = Delegate.CreateDelegate(_complete.EventHandlerType,
                    typeof(Inventory).GetMethod("Loaded", BindingFlags.Static | BindingFlags.NonPublic));
                _failed = Delegate.CreateDelegate(_fail.EventHandlerType,
                    typeof(Inventory).GetMethod("Failed", BindingFlags.Static | BindingFlags.NonPublic));
            }
            Type weaponType = Game.Find("mj");
            Type wearType = Game.Find("mo");
            Type enhancerType = Game.Find("dd");
            Type tauntType = Game.Find("lu");
            _weapon = KindOf(weaponType, "get_WeaponID", durationType);
            _wear = KindOf(wearType, "get_WearID", durationType);
            _enhancer = KindOf(enhancerType, "get_EnhancerID", durationType);
            _taunt = KindOf(tauntType, "get_TauntID", durationType);
            _upgradeOf = Get(weaponType, "get_Upgrade");
            _setUpgrade = Set(weaponType, "set_Upgrade", weaponType);
            _isBought = Get(_item, "get_IsBuyed");
            _setBought = Set(_item, "set_IsBuyed", typeof(bool));
            _totalSec = Get(durationType, "get_TotalSec");
            _calc = Get(durationType, "Calc");
            _setTotalSec = Set(durationType, "set_TotalSec", typeof(long));
            if (shopType != null)
            {
                _shop = shopType.GetField("q", statics);
                _shopWeapons = Get(shopType, "get_Weapons");
                _shopWears = Get(shopType, "get_Wears");
                _shopEnhancers = Get(shopType, "get_Enhancers");
                _shopTaunts = Get(shopType, "get_Taunts");
                _shopUpgrades = Get(shopType, "get_WeaponUpgrades");
            }
            // Wears need only their id, because Buy never handles them as timed.
            bool kinds = _weapon.Id != null && _weapon.Left != null && _weapon.SetLeft != null
                && _wear.Id != null
                && _enhancer.Id != null && _enhancer.Left != null && _enhancer.SetLeft != null
                && _taunt.Id != null && _taunt.Left != null && _taunt.SetLeft != null;
            // The field types of the item list, the server time, the number and the registry are
            // checked too, because Merge and Unregister cast or convert them directly.
            if (_instance == null || _items == null || !typeof(IList).IsAssignableFrom(_items.FieldType)
                || _merge == null || _enhancers == null || _taunts == null || _weapons == null || _wears == null
                || _loading == null || _loaded == null
                || _serverTime == null || _serverTime.FieldType != typeof(uint)
                || _json == null || _field == null || _bool == null || _flag == null
                || _number == null || _number.FieldType != typeof(double)
                || _url == null || _guiInit == null
                || _registry == null || _times == null || !typeof(IDictionary).IsAssignableFrom(_times.FieldType)
                || _item == null || _call == null || _request == null || _done == null || _failed == null
                || !kinds
                || _upgradeOf == null || _setUpgrade == null || _isBought == null || _setBought == null
                || _totalSec == null || _shop == null
                || _shopWeapons == null || _shopWears == null || _shopEnhancers == null || _shopTaunts == null
                || _shopUpgrades == null || _calc == null || _setTotalSec == null)
            {
                _off = true;
                Debug.LogWarning("[CCNetcode] inventory reload off: the game's inventory members are not where step 127 found them");
            }
        }

        /// <summary>
        /// Clears _inFlight too, so Command does not report a request in flight. A
        /// TargetInvocationException is unwrapped so that the log names the game's own exception
        /// type.
        /// </summary>
        private static void Off(Exception ex)
        {
            _off = true;
            _inFlight = false;
            Exception cause = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
            Debug.LogWarning("[CCNetcode] inventory reload off for this session, new items show after a restart as before ("
                + cause.GetType().Name + ")");
        }

        /// <summary>
        /// Only logs and does not turn anything off; Loaded does the failure counting.
        /// </summary>
        private static void Warn(string what, Exception ex)
        {
            Exception cause = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
            Debug.LogWarning("[CCNetcode] " + what + " (" + cause.GetType().Name + ": " + cause.Message + ")");
        }

        /// <summary>
        /// With "reload" as the second argument, in any letter case and with spaces trimmed, it
        /// wishes a reload first. It always logs the counters and returns false.
        /// </summary>
        public static bool Command(object[] args)
        {
            if (args != null && args.Length > 1 && args[1] != null
                && args[1].ToString().Trim().ToLowerInvariant() == "reload")
            {
                Wish();
            }
            // The status is read after a possible send, so a reload started by this call already
            // shows as in flight.
            Debug.Log("[CCNetcode] inventory: " + _reloads + " reload(s), "
                + _added + " item(s) added, "
                + _linked + " shop link(s), "
                + _stray + " stray timer(s) dropped, "
                + _timed + " rental time(s) from the site, last: "
                + _last
                + (_inFlight ? ", one in flight" : "")
                + (_wanted ? ", one waiting" : "")
                + (_off ? " (off)" : ""));
            return false;
        }
    }
}
