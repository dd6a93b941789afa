/*
 * Installs one hidden, persistent host object carrying a ReloadCoordinator, and forwards reload
 * observations, packet preparation and reload responses to it; the first call of any forwarding
 * method creates the host. Server payloads are applied to a combat player by reflection. The table
 * under key 109 maps slots to weapon blocks. Those blocks first replace matching entries in the
 * player's stored block map, then patch the live weapons returned by ShotController.Weapons. Each
 * live patch builds a scratch weapon from the block through the weapon type's (int, Hashtable)
 * constructor and copies only the fields whose keys the block carries, finding backing fields by
 * reading getter IL.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace CCWeaponTransportRuntime {
    public static class Runtime {
        /// <summary>
        /// Preferred name for the stored block map. It is used only when its type is
        /// Dictionary&lt;int, Hashtable&gt;; otherwise every field is scanned.
        /// </summary>
        private const string SpawnBlocksFieldName = "rl";
        private static bool installed;
        private static ReloadCoordinator coordinator;
        /// <summary>
        /// Caches the block-map field for the player type held in spawnBlocksOwner. The owner is
        /// reset to null when no single field qualifies, so the next call searches again.
        /// </summary>
        private static FieldInfo spawnBlocksField;
        private static Type spawnBlocksOwner;
        private static bool spawnBlocksMissingLogged;
        /// <summary>
        /// Caches the constructor per weapon type, even when the lookup found none. BuildLikeSpawn
        /// then throws for that type without searching again until a different type is seen.
        /// </summary>
        private static ConstructorInfo spawnConstructor;
        private static Type spawnConstructorOwner;

        /// <summary>
        /// Calling this more than once is harmless. installed is set before the host is built, so
        /// later calls return at once and at most one host exists. DontDestroyOnLoad and
        /// HideAndDontSave keep the host across scene loads and out of the hierarchy and saved
        /// scenes.
        /// </summary>
        public static void Ensure() {
            if (installed) {
                return;
            }
            installed = true;
            GameObject host = new GameObject("CCWeaponTransport");
            UnityEngine.Object.DontDestroyOnLoad(host);
            host.hideFlags = HideFlags.HideAndDontSave;
            coordinator = host.AddComponent<ReloadCoordinator>();
        }

        /// <summary>
        /// Fixed revision numbers reported to callers; nothing in this class reads them.
        /// </summary>
        public static int GetRuntimeRevision() { return 13; }
        public static int GetComplexLauncherVisualRevision() { return 4; }
        public static int GetSimpleRocketVisualRevision() { return 1; }

        /// <summary>
        /// True only for weapon type 8 with a non-complex reload and a maximum of one. For example,
        /// (8, false, 1) is true and (8, false, 2) is false.
        /// </summary>
        public static bool IsSimpleRocketVisualCandidate(int weaponType, bool complexReload, int maximum) {
            return weaponType == 8 && !complexReload && maximum == 1;
        }

        public static void ObserveReloadIntent(object shotController, object weapon, bool manual) {
            Ensure();
            if (coordinator != null) { coordinator.ObserveReloadIntent(shotController, weapon, manual); }
        }

        /// <summary>
        /// When no coordinator exists this returns true, so the caller goes on processing.
        /// PrepareReloadPacket and ShouldProcessReloadResponse use the same default.
        /// </summary>
        public static bool ShouldProcessReloadIntent(object shotController, object weapon) {
            Ensure();
            return coordinator == null || coordinator.ShouldProcessReloadIntent(shotController, weapon);
        }

        /// <summary>
        /// Calls the coordinator's PrepareReloadPacket and discards its result, unlike the public
        /// PrepareReloadPacket below.
        /// </summary>
        public static void AttachReloadMetadata(Hashtable payload) {
            Ensure();
            if (coordinator != null) { coordinator.PrepareReloadPacket(payload); }
        }

        public static bool PrepareReloadPacket(Hashtable payload) {
            Ensure();
            return coordinator == null || coordinator.PrepareReloadPacket(payload);
        }

        public static void ObserveWeaponChange(object shotController, int slot) {
            Ensure();
            if (coordinator != null) { coordinator.ObserveWeaponChange(shotController, slot); }
        }

        public static void OnReloadResponse(int actorId, Hashtable payload) {
            Ensure();
            if (coordinator != null) { coordinator.OnReloadResponse(actorId, payload); }
        }

        public static bool ShouldProcessReloadResponse(int actorId, Hashtable payload) {
            Ensure();
            return coordinator == null || coordinator.ShouldProcessReloadResponse(actorId, payload);
        }

        /// <summary>
        /// Live balance from key 109 is applied first, whether or not key 108 is present. The 108
        /// value is then assigned to the first instance field typed Dictionary&lt;byte,
        /// Hashtable&gt; that can hold it. Nothing is written when no such field exists or the
        /// value has another type.
        /// </summary>
        public static void UpdatePersistentEnhancers(object combatPlayer, Hashtable payload) {
            if (combatPlayer == null || payload == null) { return; }
            ApplyLiveWeaponBalance(combatPlayer, payload);
            if (!payload.ContainsKey((byte)108)) { return; }
            object enhancers = payload[(byte)108];
            if (enhancers == null) { return; }
            FieldInfo[] fields = combatPlayer.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            for (int i = 0; i < fields.Length; i++) {
                Type fieldType = fields[i].FieldType;
                if (!fieldType.IsGenericType || fieldType.GetGenericTypeDefinition() != typeof(Dictionary<,>)) { continue; }
                Type[] args = fieldType.GetGenericArguments();
                if (args.Length != 2 || args[0] != typeof(byte) || args[1] != typeof(Hashtable) || !fieldType.IsInstanceOfType(enhancers)) { continue; }
                fields[i].SetValue(combatPlayer, enhancers);
                return;
            }
        }

        /// <summary>
        /// Stored blocks are updated first, so they change even when the player has no shot
        /// controller or weapons. Any exception is logged and ends the loop, and weapons already
        /// patched keep their new values.
        /// </summary>
        private static void ApplyLiveWeaponBalance(object combatPlayer, Hashtable payload) {
            if (!payload.ContainsKey((byte)109)) { return; }
            IDictionary blocks = payload[(byte)109] as IDictionary;
            if (blocks == null) { return; }
            try {
                UpdateStoredWeaponBlocks(combatPlayer, blocks);

                // Getters are found by name. A missing getter or a null result ends the method
                // without touching live weapons.
                MethodInfo getSC = FindInstanceMethod(combatPlayer.GetType(), "get_ShotController", 0);
                object sc = getSC == null ? null : getSC.Invoke(combatPlayer, null);
                if (sc == null) { return; }
                MethodInfo getW = FindInstanceMethod(sc.GetType(), "get_Weapons", 0);
                Array weapons = getW == null ? null : getW.Invoke(sc, null) as Array;
                if (weapons == null) { return; }

                int applied = 0, foreign = 0;
                for (int i = 0; i < weapons.Length; i++) {
                    object weapon = weapons.GetValue(i);
                    if (weapon == null) { continue; }
                    // Blocks are keyed by slot. A Hashtable lookup on a boxed int matches only int
                    // keys of the same value.
                    int slot = ReadWeaponSlot(weapon, i);
                    if (!blocks.Contains(slot)) { continue; }
                    Hashtable block = blocks[slot] as Hashtable;
                    if (block == null) { continue; }
                    // A block whose weapon id differs from the live weapon in that slot is counted
                    // as foreign and not applied.
                    if (!IsWeaponOfBlock(weapon, block)) { foreign++; continue; }
                    ApplyLiveWeaponBlock(weapon, block);
                    applied++;
                }
                Debug.Log("CCWeaponTransport live weapon balance applied slots=" + applied + " foreign=" + foreign);
            } catch (Exception e) {
                Debug.LogError("CCWeaponTransport live weapon balance failed: " + e);
            }
        }

        /// <summary>
        /// If the stored field's type accepts the incoming dictionary, the whole map is replaced.
        /// Otherwise each incoming block with key 80 replaces every stored entry with the same
        /// weapon id. Ids that are not yet stored are not added.
        /// </summary>
        private static void UpdateStoredWeaponBlocks(object combatPlayer, IDictionary blocks) {
            if (blocks == null) { return; }
            FieldInfo store = FindSpawnBlocksField(combatPlayer);
            if (store == null) {
                if (!spawnBlocksMissingLogged) {
                    spawnBlocksMissingLogged = true;
                    Debug.LogWarning("CCWeaponTransport: no spawn weapon blocks on the player; a respawn keeps the blocks of the join");
                }
                return;
            }
            if (store.FieldType.IsInstanceOfType(blocks)) { store.SetValue(combatPlayer, blocks); return; }
            IDictionary current = store.GetValue(combatPlayer) as IDictionary;
            if (current == null) { return; }
            foreach (DictionaryEntry entry in blocks) {
                Hashtable block = entry.Value as Hashtable;
                if (block == null || !block.ContainsKey((byte)80)) { continue; }
                // The two fallbacks differ (int.MinValue here, int.MaxValue for stored blocks), so
                // two unreadable ids never match each other.
                int weaponId = ToIntOr(block[(byte)80], int.MinValue);
                // Keys are collected first because writing to the dictionary while enumerating it
                // would invalidate the enumerator.
                ArrayList keys = new ArrayList();
                foreach (DictionaryEntry slot in current) {
                    Hashtable stored = slot.Value as Hashtable;
                    if (stored != null && stored.ContainsKey((byte)80) && ToIntOr(stored[(byte)80], int.MaxValue) == weaponId) { keys.Add(slot.Key); }
                }
                for (int i = 0; i < keys.Count; i++) { current[keys[i]] = block; }
            }
        }

        /// <summary>
        /// The named field wins when its type fits, without checking its contents. Otherwise
        /// exactly one Dictionary&lt;int, Hashtable&gt; field whose current value passes
        /// HoldsWeaponBlocks must exist. Two candidates or none return null and clear the owner, so
        /// the next call searches again, when the contents may differ.
        /// </summary>
        private static FieldInfo FindSpawnBlocksField(object combatPlayer) {
            Type type = combatPlayer.GetType();
            if (spawnBlocksOwner == type) { return spawnBlocksField; }
            spawnBlocksOwner = type;
            spawnBlocksField = null;
            FieldInfo named = type.GetField(SpawnBlocksFieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (named != null && IsBlockMap(named.FieldType)) { spawnBlocksField = named; return spawnBlocksField; }
            FieldInfo[] fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            FieldInfo match = null;
            for (int i = 0; i < fields.Length; i++) {
                if (!IsBlockMap(fields[i].FieldType)) { continue; }
                if (!HoldsWeaponBlocks(fields[i].GetValue(combatPlayer) as IDictionary)) { continue; }
                if (match != null) { spawnBlocksOwner = null; return null; }
                match = fields[i];
            }
            if (match == null) { spawnBlocksOwner = null; }
            spawnBlocksField = match;
            return match;
        }

        private static bool IsBlockMap(Type fieldType) {
            if (!fieldType.IsGenericType || fieldType.GetGenericTypeDefinition() != typeof(Dictionary<,>)) { return false; }
            Type[] args = fieldType.GetGenericArguments();
            return args.Length == 2 && args[0] == typeof(int) && args[1] == typeof(Hashtable);
        }

        /// <summary>
        /// A null or empty map never qualifies, and a single entry lacking key 80, 98 or 94 rejects
        /// the whole map.
        /// </summary>
        private static bool HoldsWeaponBlocks(IDictionary map) {
            if (map == null || map.Count == 0) { return false; }
            foreach (DictionaryEntry entry in map) {
                Hashtable block = entry.Value as Hashtable;
                if (block == null || !block.ContainsKey((byte)80) || !block.ContainsKey((byte)98) || !block.ContainsKey((byte)94)) { return false; }
            }
            return true;
        }

        /// <summary>
        /// Values Convert.ToInt32 rejects, such as non-numeric strings or numbers outside the int
        /// range, yield the fallback instead of throwing.
        /// </summary>
        private static int ToIntOr(object value, int fallback) {
            if (value == null) { return fallback; }
            try { return Convert.ToInt32(value); } catch (Exception) { return fallback; }
        }

        /// <summary>
        /// A missing key 80 or a weapon without get_WeaponID never matches.
        /// </summary>
        private static bool IsWeaponOfBlock(object weapon, Hashtable block) {
            if (!block.ContainsKey((byte)80)) { return false; }
            int id = InvokeIntGetter(weapon, "get_WeaponID", int.MinValue);
            return id != int.MinValue && id == ToIntOr(block[(byte)80], int.MaxValue);
        }

        /// <summary>
        /// GetIndex is treated as one-based: index 3 gives slot 2, and index 0 is clamped to 0.
        /// Without GetIndex, or with a null result, the array position is used.
        /// </summary>
        private static int ReadWeaponSlot(object weapon, int fallback) {
            MethodInfo getIndex = FindInstanceMethod(weapon.GetType(), "GetIndex", 0);
            if (getIndex == null) { return fallback; }
            object idx = getIndex.Invoke(weapon, null);
            return idx == null ? fallback : Math.Max(0, Convert.ToInt32(idx) - 1);
        }

        /// <summary>
        /// Builds a throwaway weapon of the live weapon's type, so the constructor's own reading of
        /// the block decides the new values. The slot comes from GetIndex; if GetIndex is missing,
        /// the default of 1 gives slot 0.
        /// </summary>
        private static object BuildLikeSpawn(object weapon, Hashtable block) {
            Type weaponType = weapon.GetType();
            if (spawnConstructorOwner != weaponType) {
                spawnConstructorOwner = weaponType;
                spawnConstructor = weaponType.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[] { typeof(int), typeof(Hashtable) }, null);
            }
            if (spawnConstructor == null) { throw new MissingMethodException(weaponType.FullName, ".ctor(int, Hashtable)"); }
            int slot = Math.Max(0, InvokeIntGetter(weapon, "GetIndex", 1) - 1);
            return spawnConstructor.Invoke(new object[] { slot, block });
        }

        /// <summary>
        /// The getter is resolved on the target type and the field it reads is copied from source.
        /// This works because BuildLikeSpawn gives source the same type as target.
        /// </summary>
        private static void CopyGetterField(object source, object target, string getterName) {
            MethodInfo getter = FindInstanceMethod(target.GetType(), getterName, 0);
            FieldInfo resolved = ResolveGetterField(getter);
            if (resolved == null) { throw new MissingFieldException(target.GetType().FullName, getterName); }
            resolved.SetValue(target, resolved.GetValue(source));
        }

        /// <summary>
        /// Only fields whose keys are present in the block are copied, so settings the block omits
        /// keep their live values.
        /// </summary>
        private static void ApplyLiveWeaponBlock(object weapon, Hashtable block) {
            object scratch = BuildLikeSpawn(weapon, block);
            if (block.ContainsKey((byte)94)) { CopyGetterField(scratch, weapon, "get_ShotTime"); }
            if (block.ContainsKey((byte)93)) {
                CopyGetterField(scratch, weapon, "get_ReloadTime");
                // For the per-round reload, the clip value is divided by 10000 with integer
                // division. Types 7, 8, 9 and 15 holding three or more rounds split it per round
                // and add 10. Example: ReloadTime 30000, type 8, maximum 3 gives 3 / 3 + 10 = 11,
                // stored as 110000; with maximum 2 it stays 3, stored as 30000.
                int clipReload = InvokeIntGetter(weapon, "get_ReloadTime", 0) / 10000;
                int wt = InvokeIntGetter(weapon, "get_Type", -1);
                int mx = InvokeIntGetter(weapon, "get_MaxLoadedAmmo", 1);
                bool complexClass = wt == 7 || wt == 8 || wt == 9 || wt == 15;
                bool staged = complexClass && mx >= 3;
                int reloadTime = staged ? clipReload / Math.Max(mx, 1) + 10 : clipReload;
                SetGetterField(weapon, "get_ReloadSingleTime", reloadTime * 10000);
            }
            if (block.ContainsKey((byte)87)) { CopyGetterField(scratch, weapon, "get_Deviation"); }
            if (block.ContainsKey((byte)95)) { CopyGetterField(scratch, weapon, "get_Angle"); }
            if (block.ContainsKey((byte)96)) { CopyGetterField(scratch, weapon, "get_Distance"); }
            if (block.ContainsKey((byte)97)) { CopyGetterField(scratch, weapon, "get_Velocity"); }
            // Key 90 is written directly to a public int field, not through the scratch weapon.
            if (block.ContainsKey((byte)90)) { SetPublicAuxiliaryField(weapon, Convert.ToInt32(block[(byte)90])); }
        }

        /// <summary>
        /// A missing method or a null result gives the fallback.
        /// </summary>
        private static int InvokeIntGetter(object target, string name, int fallback) {
            MethodInfo method = FindInstanceMethod(target.GetType(), name, 0);
            if (method == null) { return fallback; }
            object value = method.Invoke(target, null);
            return value == null ? fallback : Convert.ToInt32(value);
        }

        /// <summary>
        /// Convert.ChangeType adapts the value to the backing field's type, for example an int
        /// written into a float field.
        /// </summary>
        private static void SetGetterField(object target, string getterName, object value) {
            MethodInfo getter = FindInstanceMethod(target.GetType(), getterName, 0);
            FieldInfo resolved = ResolveGetterField(getter);
            if (resolved == null) { throw new MissingFieldException(target.GetType().FullName, getterName); }
            object converted = Convert.ChangeType(value, resolved.FieldType);
            resolved.SetValue(target, converted);
        }

        /// <summary>
        /// Scans the getter's IL bytes for the first field load whose four-byte metadata token
        /// resolves, in the getter's module, to an instance field. The loop bound leaves room for
        /// those four bytes. A getter without a body or without such a load gives null.
        /// </summary>
        private static FieldInfo ResolveGetterField(MethodInfo getter) {
            if (getter == null || getter.GetMethodBody() == null) { return null; }
            byte[] il = getter.GetMethodBody().GetILAsByteArray();
            if (il == null) { return null; }
            for (int i = 0; i + 4 < il.Length; i++) {
                // ldfld <token>
                if (il[i] != 0x7B) { continue; }
                int token = BitConverter.ToInt32(il, i + 1);
                FieldInfo field = getter.Module.ResolveField(token);
                if (field != null && !field.IsStatic) { return field; }
            }
            return null;
        }

        /// <summary>
        /// A public instance int field named tk is taken when the loop reaches it. Otherwise a lone
        /// public instance int field is used, and nothing is written when there are none.
        /// </summary>
        private static void SetPublicAuxiliaryField(object weapon, int value) {
            FieldInfo[] fields = weapon.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public);
            FieldInfo chosen = null;
            for (int i = 0; i < fields.Length; i++) {
                FieldInfo field = fields[i];
                if (field.IsStatic || field.FieldType != typeof(int)) { continue; }
                if (field.Name == "tk") { chosen = field; break; }
                if (chosen != null) { return; } // two integer fields and neither is tk: do not guess
                chosen = field;
            }
            if (chosen != null) { chosen.SetValue(weapon, value); }
        }

        /// <summary>
        /// Returns the first instance method, public or not, with that name and parameter count, in
        /// the order GetMethods lists them. Private methods of base classes are not included.
        /// </summary>
        private static MethodInfo FindInstanceMethod(Type type, string name, int parameterCount) {
            MethodInfo[] methods = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            for (int i = 0; i < methods.Length; i++) {
                if (methods[i].Name == name && methods[i].GetParameters().Length == parameterCount) { return methods[i]; }
            }
            return null;
        }
    }
}
