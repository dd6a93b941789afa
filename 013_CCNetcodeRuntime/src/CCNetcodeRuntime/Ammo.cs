/*
 * Keeps the clip count the local player sees from jumping back when the server's ammo counts trail
 * the shots already sent. Fired records the generation of each shot that costs a round, per slot,
 * in a shared AmmoBook. OnCount takes each server count payload: it records reload statuses, drops
 * reloads of players already dead, passes other payloads without a serial to RemoteReload, and
 * sends the ones with a serial to Count. Count binds the player and weapon members by reflection
 * and lets AmmoBook rewrite the payload's loaded and reserve values in place. AmmoBook keeps the
 * last serial and the unanswered shot generations for each slot and does not touch the game.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace CCNetcodeRuntime
{
    // Shots are written into a ledger when they are sent, and a count from the
    // server takes off every shot it does not cover yet, so the clip the game
    // shows does not jump back. Counts behind a newer one keep the numbers the
    // game already has.
    public static class Ammo
    {
        public const byte SerialKey = 249;
        /// <summary>
        /// The same key carries the shot generation in an outgoing fire packet and the highest
        /// generation a server count covers.
        /// </summary>
        public const byte CountedKey = 251;

        private const byte SlotKey = 78;
        private const byte ReserveKey = 80;
        private const byte LoadedKey = 81;
        private const byte ShotTypeKey = 91;
        private const byte ShotModeKey = 16;
        private const byte GenerationKey = 251;
        private const byte OperationKey = 252;
        private const byte StatusKey = 253;
        /// <summary>
        /// Each log counter stops after this many lines until Reset.
        /// </summary>
        private const int LineCap = 8;

        private static int _lines;
        /// <summary>
        /// A single ledger shared by every fire packet and every count.
        /// </summary>
        private static readonly AmmoBook Book = new AmmoBook();

        // The shooter the ledger was built up for. When the count goes to
        // another actor the ledger empties.
        private static int _actor = -1;

        // When the last reload operation arrived.
        internal static float OperationAt = -1000f;

        /// <summary>
        /// Reset empties the ledger and the log counters; the reflected members and the _off flag
        /// stay as they are.
        /// </summary>
        public static void Reset()
        {
            Book.Clear();
            _actor = -1;
            _lines = 0;
            _corpseLines = 0;
        }

        /// <summary>
        /// A packet without a generation, slot or shot type records nothing. Any conversion error
        /// is swallowed, so a malformed packet only goes unrecorded.
        /// </summary>
        internal static void Fired(Hashtable packet)
        {
            try
            {
                if (packet == null) return;
                if (!packet.ContainsKey(CountedKey) || !packet.ContainsKey(SlotKey) || !packet.ContainsKey(ShotTypeKey)) return;

                int launchMode = packet.ContainsKey(ShotModeKey) ? Convert.ToInt32(packet[ShotModeKey]) : 0;
                if (!AmmoBook.CostsRound(Convert.ToInt32(packet[ShotTypeKey]), launchMode)) return;

                // The slot in the fire packet is one-based, so it is lowered by one for the
                // ledger.
                Book.Fired(Convert.ToInt32(packet[SlotKey]) - 1, Convert.ToInt32(packet[CountedKey]));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns true when OnCorpse drops a dead player's reload, otherwise what RemoteReload.Arm
        /// returns; payloads with a serial always return false after Count.
        /// </summary>
        public static bool OnCount(object manager, int actor, Hashtable payload)
        {
            if (payload == null || manager == null) return false;

            // The operation fields are read before the serial test, so they are recorded for
            // counts and reloads alike.
            if (payload.ContainsKey(OperationKey))
            {
                OperationAt = UnityEngine.Time.realtimeSinceStartup;

                // A conversion error keeps the values read so far; loaded stays -1 when no clip
                // count came.
                int status = 0, operation = 0, loaded = -1;
                try
                {
                    if (payload.ContainsKey(StatusKey)) status = Convert.ToInt32(payload[StatusKey]);
                    operation = Convert.ToInt32(payload[OperationKey]);
                    if (payload.ContainsKey(LoadedKey)) loaded = Convert.ToInt32(payload[LoadedKey]);
                }
                catch (Exception) { }

                // Status 3 reaches both Weapon.ReloadAnswered and Reload.NoteStatus; 4 and 5 reach
                // only the first, and 1 only NoteAck.
                if (status >= 3 && status <= 5) Weapon.ReloadAnswered();

                if (status == 1) Reload.NoteAck(operation);
                else if (status == 2 || status == 3) Reload.NoteStatus(status, loaded, operation);
            }

            if (!payload.ContainsKey(SerialKey))
            {
                // A reload of a player who is already dead is not played.
                if (OnCorpse(manager, actor, payload, out UnityEngine.Object live)) return true;

                return RemoteReload.Arm(manager, actor, live, payload);
            }

            Count(manager, actor, payload);
            return false;
        }

        // True for the reload of a player who is already gone. The type and the
        // two fields are bound once; a target without them waves the packet
        // through untouched.
        private static bool OnCorpse(object manager, int actor, Hashtable payload,
            out UnityEngine.Object live)
        {
            // live is set only when the player is found alive, and goes to RemoteReload.Arm; in
            // every other case it stays null.
            live = null;

            // A packet with a clip count or an operation is waved through.
            if (payload.ContainsKey(LoadedKey) || payload.ContainsKey(OperationKey)) return false;

            try
            {
                if (!BindCorpse(manager)) return false;

                UnityEngine.Object local = _corpseLocal.GetValue(manager) as UnityEngine.Object;
                // The local player's own reload is never treated as a corpse's.
                if (local != null && Convert.ToInt32(_corpseId.GetValue(local)) == actor) return false;

                if (!(_players.GetValue(manager) is IDictionary players) || !players.Contains(actor)) return false;
                UnityEngine.Object player = players[actor] as UnityEngine.Object;
                if (player == null) return false;
                // A living player is handed back through live so the reload plays on that object.
                if (!(bool)_isDead.Invoke(player, null)) { live = player; return false; }

                // The log line is capped, but the packet is still dropped after the cap.
                if (_corpseLines < LineCap)
                {
                    _corpseLines++;
                    Debug.Log("[CCNetcode] ammo: reload of actor " + actor + " arrived after his death, not played");
                }
                return true;
            }
            catch (Exception) { return false; }
        }

        private static bool BindCorpse(object manager)
        {
            // Binding is attempted only once per session; a failure nulls _corpseLocal, which is
            // also the flag returned.
            if (!_corpseBound)
            {
                _corpseBound = true;
                Type t = manager.GetType();
                _corpseLocal = t.GetField("LocalPlayer", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                _players = t.GetField("Players", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                Type playerType = _corpseLocal?.FieldType;
                if (playerType != null)
                {
                    _corpseId = playerType.GetField("playerID", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    _isDead = playerType.GetMethod("get_IsDead", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                        null, Type.EmptyTypes, null);
                }
                // Every member is checked for presence and type before use; the player ID must be
                // an int, Players a dictionary and IsDead a bool getter.
                if (_corpseId == null || _corpseId.FieldType != typeof(int) ||
                    _players == null || !typeof(IDictionary).IsAssignableFrom(_players.FieldType) ||
                    _isDead == null || _isDead.ReturnType != typeof(bool))
                {
                    _corpseLocal = null;
                    Debug.LogWarning("[CCNetcode] ammo: dead player's reload not bound, it plays as before");
                }
            }
            return _corpseLocal != null;
        }
        private static int _corpseLines;
        private static bool _corpseBound;
        private static FieldInfo _corpseLocal, _corpseId, _players;
        private static MethodInfo _isDead;

        private static void Count(object manager, int actor, Hashtable payload)
        {
            // _off is set only by a failed Bind, and then every later count passes unchanged.
            if (_off) return;
            try
            {
                // Without slot, clip and reserve the payload passes unchanged.
                if (!payload.ContainsKey(SlotKey) || !payload.ContainsKey(LoadedKey) || !payload.ContainsKey(ReserveKey)) return;

                Bind(manager);
                if (_off) return;

                // Our own player only: a reload that is somebody else's is
                // left exactly as the server wrote it.
                object player = _localPlayer.GetValue(manager);
                // The Unity check applies only when the player is a UnityEngine.Object, and
                // catches one that was destroyed but is still referenced.
                if (player == null || (!ReferenceEquals(player as UnityEngine.Object, null) && (player as UnityEngine.Object) == null) ||
                    Convert.ToInt32(_playerId.GetValue(player)) != actor) return;

                object controller = _shotController.Invoke(player, null);
                object weapon = WeaponAt(controller, Convert.ToInt32(payload[SlotKey]));
                if (weapon == null) return;

                // A count for another actor empties the ledger, so shots recorded for one player
                // are never taken off another's clip.
                if (_actor >= 0 && _actor != actor) Book.Clear();
                _actor = actor;

                int operation = payload.ContainsKey(OperationKey) ? Convert.ToInt32(payload[OperationKey]) : -1;
                int status = payload.ContainsKey(StatusKey) ? Convert.ToInt32(payload[StatusKey]) : 0;
                // A count that Applies rejects leaves the payload and the ledger untouched,
                // including the slot's last serial.
                if (!AmmoBook.Applies(operation, status)) return;

                int slot = Convert.ToInt32(payload[SlotKey]);
                int serial = Convert.ToInt32(payload[SerialKey]);
                int counted = payload.ContainsKey(CountedKey) ? Convert.ToInt32(payload[CountedKey]) : -1;

                int serverLoaded = Convert.ToInt32(payload[LoadedKey]);
                int serverReserve = Convert.ToInt32(payload[ReserveKey]);
                // The number of shots ahead is read before Count changes the ledger, so the log
                // can show before and after.
                int ahead = Book.Ahead(slot);
                // The weapon's current clip and reserve are what a stale count falls back to.
                int emptyLoaded = Convert.ToInt32(_loaded.Invoke(weapon, null));
                int emptyReserve = Convert.ToInt32(_reserve.Invoke(weapon, null));
                int action = Book.Count(slot, serial, counted,
                    ref serverLoaded, ref serverReserve, emptyLoaded, emptyReserve);
                // Passed means the payload stays exactly as the server sent it.
                if (action == AmmoBook.Passed) return;

                int before = Convert.ToInt32(payload[LoadedKey]);
                payload[LoadedKey] = serverLoaded;
                payload[ReserveKey] = serverReserve;

                // A log line is written only for a stale count or one whose clip value changed.
                if (action == AmmoBook.Stale || serverLoaded != before)
                {
                    if (_lines < LineCap)
                    {
                        _lines++;
                        Debug.Log("[CCNetcode] ammo: " + (action == AmmoBook.Stale
                            ? "count slot " + slot + " serial " + serial + " arrived behind a newer one, kept " + serverLoaded + "/" + serverReserve
                            : "count slot " + slot + " serial " + serial + " covers shot " + counted + ", " + before + " -> " + serverLoaded + " (" + Book.Ahead(slot) + " of " + ahead + " shots ahead)"));
                    }
                }
            }
            catch (Exception e)
            {
                // An exception leaves the payload as the server sent it, unless it came after the
                // two writes, and is logged within the same cap.
                if (_lines < LineCap)
                {
                    _lines++;
                    Debug.LogWarning("[CCNetcode] ammo: count passed unchanged: " + e.Message);
                }
            }
        }

        private static void Bind(object manager)
        {
            // Bind runs once; a failure sets _off for the rest of the session.
            if (_bound) return;
            _bound = true;

            _localPlayer = manager.GetType().GetField("LocalPlayer", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            Type playerType = _localPlayer?.FieldType;
            if (playerType != null)
            {
                _playerId = playerType.GetField("playerID", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                _shotController = playerType.GetMethod("get_ShotController", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                    null, Type.EmptyTypes, null);
            }

            // The slot array is looked up along the type chain rather than
            // assumed on the controller's own type.
            Type controllerType = _shotController?.ReturnType;
            // Each level is searched with DeclaredOnly, and the loop stops at the first type in
            // the chain that declares the field.
            for (Type t = controllerType; t != null && _slots == null; t = t.BaseType)
                _slots = t.GetField("ei", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);

            // The field must be an array; its element type supplies the clip and reserve getters.
            Type slotType = _slots != null && _slots.FieldType.IsArray ? _slots.FieldType.GetElementType() : null;
            if (slotType != null)
            {
                // This GetMethod overload finds only public getters.
                _loaded = slotType.GetMethod("get_LoadedAmmo", Type.EmptyTypes);
                _reserve = slotType.GetMethod("get_AmmoReserve", Type.EmptyTypes);
            }

            if (_playerId == null || _playerId.FieldType != typeof(int) || _shotController == null ||
                _slots == null || _loaded == null || _reserve == null)
            {
                _off = true;
                Debug.LogWarning("[CCNetcode] ammo: game members not bound, counts pass as they come");
            }
        }

        private static object WeaponAt(object controller, int slot)
        {
            if (controller == null) return null;
            Array weapons = _slots.GetValue(controller) as Array;
            // A missing array or a slot outside its bounds gives null, and Count then leaves the
            // payload alone.
            return weapons == null || slot < 0 || slot >= weapons.Length ? null : weapons.GetValue(slot);
        }

        private static bool _bound, _off;
        private static FieldInfo _localPlayer, _playerId, _slots;
        private static MethodInfo _shotController, _loaded, _reserve;
    }

    // The ledger by itself.
    public sealed class AmmoBook
    {
        public const int Passed = 0;
        public const int Applied = 1;
        /// <summary>
        /// Count's results: Passed leaves the payload alone, Applied writes the adjusted server
        /// values, Stale writes the client's own values.
        /// </summary>
        public const int Stale = 2;

        // A serial this far behind the slot's last one comes from a counter
        // that restarted, which is not a straggler.
        public const int NewConnectionGap = 1024;

        private const int Slots = 32;

        // A ceiling on a stream that never answers, not a working limit.
        private const int ShotCap = 4096;

        /// <summary>
        /// A serial of zero means that slot has had no count yet; serials that count must be
        /// positive.
        /// </summary>
        private readonly int[] _serial = new int[Slots];
        private readonly List<int>[] _shots = new List<int>[Slots];

        /// <summary>
        /// Clear resets every slot and keeps the lists allocated.
        /// </summary>
        public void Clear()
        {
            for (int slot = 0; slot < Slots; slot++)
            {
                _serial[slot] = 0;
                if (_shots[slot] != null) _shots[slot].Clear();
            }
        }

        // Whether a shot of this weapon type and launch mode takes a round.
        public static bool CostsRound(int weaponType, int launchMode)
        {
            // Types 1 and 2 never cost a round, 8, 9 and 15 only in mode 1, 6 only in mode 0, and
            // every other type always does.
            if (weaponType == 1 || weaponType == 2) return false;
            if (weaponType == 8 || weaponType == 9 || weaponType == 15) return launchMode == 1;
            return weaponType != 6 || launchMode == 0;
        }

        public static bool Applies(int operation, int status)
        {
            // Counts with no positive operation, with a status outside 1 to 5, or with status 2 or
            // 3 apply. Example: operation 4 with status 1 does not apply; operation 0 with any
            // status does.
            return operation <= 0 || status < 1 || status > 5 || status == 2 || status == 3;
        }

        public void Fired(int slot, int generation)
        {
            // Out-of-range slots and negative generations are ignored.
            if (slot < 0 || slot >= Slots || generation < 0) return;

            List<int> pending = _shots[slot];
            if (pending == null) { pending = new List<int>(); _shots[slot] = pending; }

            // Generations rise per shot; a repeat is dropped.
            if (pending.Count > 0 && generation <= pending[pending.Count - 1]) return;

            if (pending.Count >= ShotCap) pending.RemoveAt(0);
            pending.Add(generation);
        }

        public int Ahead(int slot)
        {
            // Ahead is the number of shots sent on the slot that no count has covered yet.
            if (slot < 0 || slot >= Slots || _shots[slot] == null) return 0;
            return _shots[slot].Count;
        }

        // Writes the clip and reserve the client should show into loaded and
        // reserve, and returns what the caller did. currentLoaded and
        // currentReserve are what its own counters settled on.
        public int Count(int slot, int serial, int counted, ref int loaded, ref int reserve,
            int currentLoaded, int currentReserve)
        {
            // An out-of-range slot or a serial of zero or less returns Passed and leaves loaded
            // and reserve as they came.
            if (slot < 0 || slot >= Slots || serial <= 0) return Passed;

            int last = _serial[slot];
            if (last > 0 && serial <= last)
            {
                // Example: last serial 10, incoming 9; it is behind by 1, so the client's current
                // clip and reserve are kept and Stale is returned.
                if (last - serial < NewConnectionGap)
                {
                    // Missing tail, out of order arrival, or a redelivery.
                    loaded = currentLoaded;
                    reserve = currentReserve;
                    return Stale;
                }

                // This clears every slot, not only the one counted, before taking the new serial.
                Clear();
            }

            _serial[slot] = serial;

            List<int> pending = _shots[slot];
            // With no shots pending, the server's values stand as they came.
            if (pending == null || pending.Count == 0) return Applied;

            // Everything up to the generation this count covers has been
            // answered.
            if (counted >= 0)
            {
                int covered = 0;
                while (covered < pending.Count && pending[covered] <= counted) covered++;
                if (covered > 0) pending.RemoveRange(0, covered);
            }
            if (pending.Count == 0) return Applied;

            // Example: pending [3, 4, 5] with counted 4 leaves [5]; a server clip of 6 becomes 5,
            // and it never goes below zero.
            loaded = Math.Max(0, loaded - pending.Count);
            return Applied;
        }
    }
}
