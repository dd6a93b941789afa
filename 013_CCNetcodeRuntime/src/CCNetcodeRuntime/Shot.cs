/*
 * Hooks into the game's firing path through reflection. Recover wraps the game's straight-shot
 * routine and can build a target-less shot at the end of the ray. Append stamps an outgoing fire
 * packet with a time and a render delay. CastBind looks up the reflection handles once, on the
 * first Recover, and caches them in static fields; any lookup that fails leaves its handle null
 * and the matching step is skipped. Both entry points catch every exception: Recover then returns
 * null, and Append returns the packet as far as it got.
 */
using System;
using System.Collections;
using UnityEngine;

namespace CCNetcodeRuntime
{
    public static class Shot
    {
        // Packet key carrying the render delay the shooter saw the target with.
        public const byte RenderDelayKey = 253;

        // Ray length used when the fire call gives no distance.
        private const float SyntheticRange = 500f;

        /// <summary>
        /// Set before binding is tried, so a failed bind is never retried.
        /// </summary>
        private static bool _castBound;

        /// <summary>
        /// Only the first recovery failure is logged.
        /// </summary>
        private static bool _castLogged;

        private static System.Reflection.MethodInfo _straight;

        private static System.Reflection.MethodInfo _lineClear;

        private static System.Reflection.ConstructorInfo _shotCtor;

        // The game's straight shot. When it gives none and recovery is on, a shot without
        // targets is built at the end of the ray, provided the line there is clear.
        public static object Recover(Ray ray, Transform camera, int type, int distance, bool e)
        {
            object shot = null;
            try
            {
                CastBind();
                if (_straight != null)
                {
                    // If the routine is missing, shot stays null and only recovery can produce
                    // one.
                    shot = _straight.Invoke(null, new object[] { ray, camera, type, distance, e });
                }

                // Recovery needs both the constructor and the SniperRecover option; otherwise the
                // game's result, null or not, is returned unchanged.
                if (shot != null || _shotCtor == null || !Config.SniperRecover)
                {
                    return shot;
                }

                // Example: distance 0 puts the tip 500 units along the ray, while distance 120
                // puts it 120 units along.
                float range = distance > 0 ? distance : SyntheticRange;
                Vector3 tip = ray.origin + ray.direction * range;
                // Without a CheckStraightShot method the line counts as open.
                if (!LineOpen(ray.origin, tip))
                {
                    return null;
                }

                // The normal passed is the reversed ray direction, pointing back toward the
                // shooter.
                shot = _shotCtor.Invoke(new object[] { tip, -ray.direction, (byte)type });
            }
            catch (Exception error)
            {
                if (!_castLogged)
                {
                    _castLogged = true;
                    Debug.LogWarning("[CCNetcode] rifle shot recovery: " + error.Message);
                }

                return null;
            }

            return shot;
        }

        /// <summary>
        /// Looks up the two static routines by exact parameter types, public or not, and then the
        /// shot constructor. Any member that is not found stays null.
        /// </summary>
        private static void CastBind()
        {
            if (_castBound)
            {
                return;
            }

            _castBound = true;
            try
            {
                Type holder = Game.Find("lc"); // holder of the straight-shot routines
                if (holder != null)
                {
                    _straight = holder.GetMethod(
                        "StraightShot",
                        System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic,
                        null,
                        new[] { typeof(Ray), typeof(Transform), typeof(int), typeof(int), typeof(bool) },
                        null);
                    _lineClear = holder.GetMethod(
                        "CheckStraightShot",
                        System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic,
                        null,
                        new[] { typeof(Vector3), typeof(Vector3), typeof(Vector3).MakeByRefType() },
                        null);
                }

                Type shotType = Game.Find("lb"); // shot type with the (point, normal, byte type) constructor
                if (shotType != null)
                {
                    _shotCtor = shotType.GetConstructor(new[] { typeof(Vector3), typeof(Vector3), typeof(byte) });
                }
            }
            catch (Exception error)
            {
                Debug.LogWarning("[CCNetcode] rifle recovery bind: " + error.Message);
            }
        }

        private static bool LineOpen(Vector3 from, Vector3 to)
        {
            if (_lineClear == null)
            {
                return true;
            }
            // Vector3.zero fills the by-ref third parameter; only the bool result is read.
            return (bool)_lineClear.Invoke(null, new object[] { from, to, Vector3.zero });
        }

        /// <summary>
        /// Writes a time stamp under key 8 and the render delay under RenderDelayKey into the same
        /// table it returns. Ammo.Fired sees the packet before the game readiness check.
        /// </summary>
        public static Hashtable Append(Hashtable packet, object shot)
        {
            try
            {
                if (packet == null)
                {
                    return packet;
                }

                Ammo.Fired(packet);

                Game.Bind();
                if (!Game.Ready)
                {
                    return packet;
                }

                // A positive stamp already in key 8 is kept; a missing, zero or negative value is
                // replaced.
                object existing = packet.ContainsKey((byte)8) ? packet[(byte)8] : null;
                long stamp = existing == null ? 0L : Convert.ToInt64(existing);
                if (stamp <= 0L)
                {
                    // The shot's own stamp, else the network clock.
                    long shotStamp = shot != null ? (long)Game.ShotTimeStamp.Invoke(shot, null) : 0L;
                    if (shotStamp <= 0L)
                    {
                        shotStamp = Game.NetworkTime();
                    }

                    // No stamp is written when both sources give zero or less.
                    if (shotStamp > 0L)
                    {
                        packet[(byte)8] = shotStamp;
                    }
                }

                // Starts from the global interpolation delay. It is replaced by the delay of the
                // first player or player-item target whose actor has a known delay, and later
                // targets are not checked.
                long render = Interp.GlobalDelayMs;
                if (shot != null)
                {
                    IList targets = Game.ShotTargets.Invoke(shot, null) as IList;
                    if (targets != null)
                    {
                        for (int i = 0; i < targets.Count; i++)
                        {
                            object record = targets[i];
                            if (record == null)
                            {
                                continue;
                            }

                            object kind = Game.TargetKind.GetValue(record);
                            if (!(kind.Equals(Game.TargetKindPlayer) || kind.Equals(Game.TargetKindPlayerItem)))
                            {
                                continue;
                            }

                            long delay;
                            if (Interp.TryDelayForActor((int)Game.TargetActor.GetValue(record), out delay))
                            {
                                render = delay;
                                break;
                            }
                        }
                    }
                }

                // Written as an int, including when the global delay is used.
                packet[RenderDelayKey] = (int)render;
                return packet;
            }
            catch (Exception)
            {
                return packet;
            }
        }
    }
}
