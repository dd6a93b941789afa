/*
 * Plays a shot's launcher effect locally as soon as its owner fires, then swallows one matching
 * later call for the same shot. Predict builds a key from the owner's identity hash, the weapon
 * type and the timestamp, and adds one count for it in a locked dictionary. It then invokes the
 * manager's four-parameter launcherEffect method, found by reflection. ShouldSuppressEcho rebuilds
 * the same key and uses up one count. Entries expire after five seconds, and the dictionary is
 * capped at 256 keys.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace CCProjectilePredictionRuntime {
    public static class Runtime {
        private static readonly TimeSpan EchoLifetime = TimeSpan.FromSeconds(5);
        private static readonly object Sync = new object();
        private static readonly Dictionary<string, PendingEcho> Pending = new Dictionary<string, PendingEcho>();
        private const int MaxPendingKeys = 256;

        /// <summary>
        /// This is set only around the reflective invoke. A ShouldSuppressEcho call made on this
        /// thread while the predicted effect runs returns false, so it does not use up the count
        /// that was just added.
        /// </summary>
        [ThreadStatic]
        private static bool insidePrediction;

        /// <summary>
        /// Holds the last method that was resolved, together with its declaring type. A manager of
        /// a different type causes a new lookup that overwrites both.
        /// </summary>
        private static MethodInfo launcherEffect;
        private static Type launcherEffectType;

        public static void Predict(object effectManager, object shot, object owner, object affectedPlayer) {
            if (effectManager == null || shot == null || owner == null || affectedPlayer == null) {
                return;
            }
            // Only self-affecting shots are predicted, where the owner and the affected player are
            // the same reference.
            if (!ReferenceEquals(owner, affectedPlayer)) {
                return;
            }

            string key = BuildKey(shot, owner);
            if (key == null) {
                return;
            }

            Remember(key);
            try {
                MethodInfo method = GetLauncherEffect(effectManager.GetType());
                insidePrediction = true;
                method.Invoke(effectManager, new object[] { shot, owner, affectedPlayer, true });
            } catch {
                // A failed invoke takes back one count, so a prediction that threw suppresses
                // nothing.
                ForgetOne(key);
            } finally {
                insidePrediction = false;
            }
        }

        public static bool ShouldSuppressEcho(object shot, object owner) {
            if (insidePrediction || shot == null || owner == null) {
                return false;
            }
            string key = BuildKey(shot, owner);
            // Returns true only when a pending count existed, and each true uses up exactly one
            // count.
            return key != null && ForgetOne(key);
        }

        private static MethodInfo GetLauncherEffect(Type effectManagerType) {
            if (launcherEffect != null && launcherEffectType == effectManagerType) {
                return launcherEffect;
            }

            MethodInfo[] methods = effectManagerType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            for (int i = 0; i < methods.Length; i++) {
                MethodInfo method = methods[i];
                if (method.Name != "launcherEffect") {
                    continue;
                }
                ParameterInfo[] parameters = method.GetParameters();
                // Matching is by name and parameter count only, and the first match wins. If
                // nothing matches, the exception is caught in Predict.
                if (parameters.Length != 4) {
                    continue;
                }
                launcherEffect = method;
                launcherEffectType = effectManagerType;
                return method;
            }

            throw new MissingMethodException(effectManagerType.FullName, "launcherEffect");
        }

        private static string BuildKey(object shot, object owner) {
            try {
                Type shotType = shot.GetType();
                MethodInfo getTimeStamp = shotType.GetMethod("get_TimeStamp", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                MethodInfo getWeaponType = shotType.GetMethod("get_WeaponType", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (getTimeStamp == null || getWeaponType == null) {
                    return null;
                }

                // A missing getter or a failed conversion gives null, which makes both public
                // methods do nothing. For example, owner hash 123, weapon type 4 and timestamp
                // 9000 give "123:4:9000".
                long timeStamp = Convert.ToInt64(getTimeStamp.Invoke(shot, null));
                int weaponType = Convert.ToInt32(getWeaponType.Invoke(shot, null));
                // Uses the identity hash, not any overridden GetHashCode, so the key follows the
                // owner instance.
                int ownerHash = RuntimeHelpers.GetHashCode(owner);
                return ownerHash + ":" + weaponType + ":" + timeStamp;
            } catch {
                return null;
            }
        }

        private static void Remember(string key) {
            lock (Sync) {
                DateTime now = DateTime.UtcNow;
                // Expired entries are purged before the lookup, so a stale count is never
                // extended.
                Cleanup(now);
                PendingEcho pending;
                if (Pending.TryGetValue(key, out pending)) {
                    // Repeat predictions stack. Two predictions allow two suppressions, and the
                    // expiry moves to five seconds after the latest one.
                    pending.Count++;
                    pending.ExpiresAt = now + EchoLifetime;
                    Pending[key] = pending;
                } else {
                    Pending[key] = new PendingEcho(1, now + EchoLifetime);
                }

                // Going above 256 keys drops the entry with the earliest expiry, so the count
                // never stays above the cap.
                if (Pending.Count > MaxPendingKeys) {
                    RemoveOldest();
                }
            }
        }

        private static bool ForgetOne(string key) {
            lock (Sync) {
                DateTime now = DateTime.UtcNow;
                Cleanup(now);
                PendingEcho pending;
                if (!Pending.TryGetValue(key, out pending)) {
                    return false;
                }
                // A count of 1 removes the key. Higher counts drop by one, so 2 becomes 1.
                if (pending.Count <= 1) {
                    Pending.Remove(key);
                } else {
                    pending.Count--;
                    Pending[key] = pending;
                }
                return true;
            }
        }

        private static void Cleanup(DateTime now) {
            if (Pending.Count == 0) {
                return;
            }

            // Keys are collected first because removing from a Dictionary during foreach
            // enumeration throws.
            List<string> expired = null;
            foreach (KeyValuePair<string, PendingEcho> pair in Pending) {
                // An entry whose expiry equals now counts as expired.
                if (pair.Value.ExpiresAt <= now) {
                    if (expired == null) {
                        expired = new List<string>();
                    }
                    expired.Add(pair.Key);
                }
            }
            if (expired == null) {
                return;
            }
            for (int i = 0; i < expired.Count; i++) {
                Pending.Remove(expired[i]);
            }
        }

        private static void RemoveOldest() {
            string oldestKey = null;
            DateTime oldestTime = DateTime.MaxValue;
            foreach (KeyValuePair<string, PendingEcho> pair in Pending) {
                if (pair.Value.ExpiresAt < oldestTime) {
                    oldestTime = pair.Value.ExpiresAt;
                    oldestKey = pair.Key;
                }
            }
            if (oldestKey != null) {
                Pending.Remove(oldestKey);
            }
        }

        /// <summary>
        /// This is a struct, so values read from the dictionary are copies. After a change they
        /// must be written back, as Remember and ForgetOne do.
        /// </summary>
        private struct PendingEcho {
            public int Count;
            public DateTime ExpiresAt;

            public PendingEcho(int count, DateTime expiresAt) {
                Count = count;
                ExpiresAt = expiresAt;
            }
        }
    }
}
