using System;
using System.Reflection;
using UnityEngine;

namespace CCNetcodeRuntime
{
    // The binder to the game's own classes. This runtime lives in the game's
    // assembly, so a game type is found there by its name (the hidden string
    // holder included). Types of the side modules are looked up by full name
    // in the assembly of that simple name, only once it is loaded.
    // Bind reads the members the interpolation, shot and clock hooks share;
    // Ready says they are all there.
    public static class Game
    {
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        private static bool _bound;
        private static MemberInfo _timeInstance, _networkTime, _averagePing;

        public static bool Ready;
        public static MethodInfo ShotTargets, ShotTimeStamp;
        public static FieldInfo TargetActor, TargetKind, PlayerId;
        public static object TargetKindPlayer, TargetKindPlayerItem;
        public static FieldInfo InterpPlayer, InterpBuffer, InterpCount, InterpLastPosition, InterpLastPositionStamp;
        private static FieldInfo _backTime;

        public static Type Find(string name)
        {
            return typeof(Game).Assembly.GetType(name, false);
        }

        public static Type Loaded(string fullName, string assembly)
        {
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                if (a.GetName().Name == assembly) return a.GetType(fullName, false);
            return null;
        }

        public static Type Foreign(string fullName, string assembly)
        {
            return Loaded(fullName, assembly);
        }

        public static void Bind()
        {
            if (_bound) return;
            _bound = true;
            try
            {
                Type time = Find("TimeManager"), shot = Find("lb"), row = Find("lf"), player = Find("CombatPlayer");
                Type interp = Find("NetworkTransformInterpolation");
                if (time != null)
                {
                    _timeInstance = Member(time, "Instance");
                    _networkTime = Member(time, "NetworkTime");
                    _averagePing = Member(time, "AveragePing");
                }
                if (shot != null)
                {
                    ShotTargets = shot.GetMethod("get_Targets", Any, null, Type.EmptyTypes, null);
                    ShotTimeStamp = shot.GetMethod("get_TimeStamp", Any, null, Type.EmptyTypes, null);
                }
                if (row != null)
                {
                    TargetActor = row.GetField("cus", Any);
                    TargetKind = row.GetField("cux", Any);
                }
                // The kinds as the game numbers them: 1 a player, 2 an item a player carries.
                if (TargetKind != null && TargetKind.FieldType.IsEnum)
                {
                    TargetKindPlayer = Enum.ToObject(TargetKind.FieldType, 1);
                    TargetKindPlayerItem = Enum.ToObject(TargetKind.FieldType, 2);
                }
                if (player != null) PlayerId = player.GetField("playerID", Any);
                if (interp != null)
                {
                    InterpBuffer = interp.GetField("cfm", Any);
                    InterpCount = interp.GetField("cfp", Any);
                    _backTime = interp.GetField("cfj", Any);
                    InterpLastPosition = interp.GetField("lastPosition", Any);
                    InterpLastPositionStamp = interp.GetField("lastPositionTimeStamp", Any);
                    foreach (FieldInfo f in interp.GetFields(Any))
                        if (player != null && !f.IsStatic && f.FieldType == player) { InterpPlayer = f; break; }
                }
                Ready = _timeInstance != null && _networkTime != null && _averagePing != null
                    && ShotTargets != null && ShotTimeStamp != null && TargetActor != null && TargetKindPlayer != null
                    && PlayerId != null && InterpBuffer != null && InterpCount != null && _backTime != null
                    && InterpLastPosition != null && InterpLastPositionStamp != null;
            }
            catch (Exception ex)
            {
                Ready = false;
                Debug.LogWarning("[CCNetcode] game bind: " + ex.Message);
            }
            if (!Ready) Debug.LogWarning("[CCNetcode] game bind: the clock, shot or interpolation members were not all found, those hooks stay stock");
        }

        // The game's TimeManager, or null while there is none.
        public static object TimeManager()
        {
            Bind();
            object tm = Value(_timeInstance, null);
            return tm is UnityEngine.Object && (UnityEngine.Object)tm == null ? null : tm;
        }

        // The synced network clock in ms; 0 while there is no clock.
        public static long NetworkTime()
        {
            object tm = TimeManager();
            return tm == null ? 0L : Convert.ToInt64(Value(_networkTime, tm));
        }

        public static long AveragePing()
        {
            object tm = TimeManager();
            return tm == null ? 0L : Convert.ToInt64(Value(_averagePing, tm));
        }

        private static Type _snapshot;
        private static MemberInfo _stamp, _point;

        public static long SnapshotStamp(object snapshot)
        {
            return Convert.ToInt64(Value(Snapshot(snapshot, true), snapshot));
        }

        public static Vector3 SnapshotPoint(object snapshot)
        {
            return (Vector3)Value(Snapshot(snapshot, false), snapshot);
        }

        private static MemberInfo Snapshot(object snapshot, bool stamp)
        {
            if (snapshot.GetType() != _snapshot)
            {
                _snapshot = snapshot.GetType();
                _stamp = Member(_snapshot, "TimeStamp");
                _point = Member(_snapshot, "Position");
            }
            return stamp ? _stamp : _point;
        }

        // How far behind the network clock the actor is drawn.
        public static void SetBackTime(object actor, long ms)
        {
            if (_backTime != null) _backTime.SetValue(actor, Convert.ChangeType(ms, _backTime.FieldType));
        }

        private static MemberInfo Member(Type t, string name)
        {
            return (MemberInfo)t.GetField(name, Any) ?? t.GetProperty(name, Any);
        }

        private static object Value(MemberInfo m, object o)
        {
            FieldInfo f = m as FieldInfo;
            if (f != null) return f.GetValue(o);
            PropertyInfo p = m as PropertyInfo;
            return p != null ? p.GetValue(o, null) : null;
        }
    }
}
