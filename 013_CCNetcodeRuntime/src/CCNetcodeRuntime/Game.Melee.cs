using System;
using System.Collections;
using System.Reflection;
using UnityEngine;

namespace CCNetcodeRuntime
{
    public static class Melee
    {
        private const BindingFlags AnyStatic = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        private static bool _bound;
        private static MethodInfo _straight;
        private static MethodInfo _lineClear;
        private static MethodInfo _segment;
        private static MethodInfo _managerInstance;
        private static FieldInfo _localPlayer;
        private static ConstructorInfo _shotCtor;
        private static bool _logged;

        // Forgets the bound game members so the next swing binds them again.
        public static void Reset()
        {
            _bound = false;
            _straight = null;
            _lineClear = null;
            _segment = null;
            _managerInstance = null;
            _localPlayer = null;
            _shotCtor = null;
            _logged = false;
            MeleeCone.Reset();
        }

        private static void Bind()
        {
            if (_bound) return;
            _bound = true;
            try
            {
                var gun = Game.Find("lc");
                if (gun != null)
                {
                    _straight = gun.GetMethod("StraightShot", AnyStatic, null,
                        new Type[] { typeof(Ray), typeof(Transform), typeof(int), typeof(int), typeof(bool) }, null);
                    _lineClear = gun.GetMethod("CheckStraightShot", AnyStatic, null,
                        new Type[] { typeof(Vector3), typeof(Vector3), typeof(Vector3).MakeByRefType() }, null);
                }
                var shot = Game.Find("lb");
                if (shot != null)
                    _shotCtor = shot.GetConstructor(new Type[] { typeof(Vector3), typeof(Vector3), typeof(byte) });
                var player = Game.Find("CombatPlayer");
                if (gun != null && shot != null && player != null)
                    _segment = gun.GetMethod("SegmentShot", AnyStatic, null, new Type[] { player, shot }, null);
                var manager = Game.Find("PlayerManager");
                if (manager != null)
                {
                    _managerInstance = manager.GetMethod("get_Instance", AnyStatic);
                    _localPlayer = manager.GetField("LocalPlayer", AnyInstance);
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[CCNetcode] melee bind: " + e.Message);
            }
        }

        // Stock's StraightShot first. With the cone on, a stock shot whose
        // targets do not survive the segment check is dropped, and a swing
        // stock found nothing for is tried once more at the end of the
        // reach, provided no wall lies in between and it reaches a target.
        public static object Swing(Ray ray, Transform camera, int type, int distance, bool e)
        {
            Ragdoll.OnSwing(ray, type, distance);
            object shot = null;
            try
            {
                Bind();
                if (_straight != null)
                    shot = _straight.Invoke(null, new object[] { ray, camera, type, distance, e });
                if (shot != null)
                    return Config.MeleeCone && distance > 0 && TouchedOnly(shot) ? null : shot;
                if (_shotCtor == null || !Config.MeleeCone || distance <= 0)
                    return shot;
                var at = ray.origin + ray.direction * distance;
                if (!LineOpen(ray.origin, at)) return null;
                shot = _shotCtor.Invoke(new object[] { at, -ray.direction, (byte) type });
                if (!Reaches(shot)) return null;
            }
            catch (Exception err)
            {
                if (!_logged)
                {
                    _logged = true;
                    Debug.LogWarning("[CCNetcode] melee swing: " + err.Message);
                }
                return null;
            }
            return shot;
        }

        // Whether a shot with targets loses all of them when its targets are
        // cleared and the segment check is run over it again.
        private static bool TouchedOnly(object shot)
        {
            if (_segment == null || Game.ShotTargets == null) return false;
            var local = Local();
            if (local == null) return false;
            var hit = Game.ShotTargets.Invoke(shot, null) as IList;
            if (hit == null || hit.Count == 0) return false;
            hit.Clear();
            return !Reaches(shot);
        }

        private static object Local()
        {
            if (_managerInstance == null || _localPlayer == null) return null;
            var manager = _managerInstance.Invoke(null, null);
            var player = manager != null ? _localPlayer.GetValue(manager) : null;
            return player != null && (!(player is UnityEngine.Object) || (UnityEngine.Object) player != null)
                ? player : null;
        }

        // Whether a shot from the local player reaches a target: the game's
        // SegmentShot run over it, then the cone's own follow-up.
        private static bool Reaches(object shot)
        {
            if (_segment == null) return false;
            var player = Local();
            if (player == null) return false;
            _segment.Invoke(null, new object[] { player, shot });
            MeleeCone.AfterCone(player, shot);
            var hit = Game.ShotTargets.Invoke(shot, null) as IList;
            return hit != null && hit.Count > 0;
        }

        // True when no wall lies between the two points, by stock's own
        // clear test.
        private static bool LineOpen(Vector3 from, Vector3 to)
        {
            if (_lineClear == null) return true;
            return (bool) _lineClear.Invoke(null, new object[] { from, to, Vector3.zero });
        }
    }
}
