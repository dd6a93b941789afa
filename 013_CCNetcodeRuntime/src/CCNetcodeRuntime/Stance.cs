using System;
using System.Collections.Generic;
using UnityEngine;

namespace CCNetcodeRuntime
{
    /// <summary>
    /// Checks remote players' key and in-air state against where the body is actually seen. A movement
    /// key held while the body has not moved for a while is cleared. The in-air bit held while the body
    /// stays level is also cleared. The figure is then drawn standing on the ground.
    /// </summary>
    public static class Stance
    {
        private const float MovingSpeed = 0.5f;
        private const float StillSeconds = 0.3f;
        private const float ResumeSeconds = 0.1f;
        private const float WindowSeconds = 0.02f;
        private const float ClockSlack = 0.001f;
        private const float CeilingSeconds = 1.0f;
        private const float CeilingMargin = 0.1f;
        private const float RespawnDistance = 2.0f;
        private const float ForgetSeconds = 30f;
        private const int KeyStill = 0;
        private const int KeyLastMoving = 8;
        private const int StateInAir = 4;
        private const int MaxNotes = 20;

        private static readonly Dictionary<int, Body> Bodies = new Dictionary<int, Body>();
        private static readonly List<int> Gone = new List<int>();
        private static bool _off;
        private static int _episodes;
        private static int _notes;
        private static string _last = "none";

        /// <summary>
        /// The key byte a remote player is stored with. A key from 1 to 8 becomes 0 once the body has
        /// been still for StillSeconds.
        /// </summary>
        /// <param name="player">The Player component the call sits on.</param>
        /// <param name="key">The key byte received.</param>
        /// <returns>The key to store with, the same one or 0.</returns>
        public static byte RemoteKey(object player, byte key)
        {
            if (key == KeyStill || key > KeyLastMoving || _off)
                return key;
            try
            {
                Body body = Observe(player);
                if (body == null || body.SeenAt - body.MovedAt < StillSeconds)
                    return key;
                body.AppliedAt = body.SeenAt;
                if (!body.KeyNoted)
                {
                    body.KeyNoted = true;
                    Note(player, "still for " + (int)((body.SeenAt - body.MovedAt) * 1000f) + " ms with key " + key + ", drawn standing");
                }
                return KeyStill;
            }
            catch (Exception)
            {
                return key;
            }
        }

        /// <summary>
        /// The state byte a remote player is stored with. The in-air bit is cleared once the body has
        /// stayed level for StillSeconds. It is kept if a takeoff less than a second ago has risen above
        /// its start.
        /// </summary>
        public static byte RemoteState(object player, byte state)
        {
            if ((state & StateInAir) == 0 || _off)
                return state;
            try
            {
                Body body = Observe(player);
                if (body == null)
                    return state;
                int frame = Time.frameCount;
                if (body.AirFrame < frame - 1)
                {
                    body.TakeoffAt = body.SeenAt;
                    body.TakeoffY = body.Last.y;
                    body.AirNoted = false;
                    if (body.StartFrame != frame)
                        body.LevelAt = body.SeenAt;
                }
                body.AirFrame = frame;
                if (body.SeenAt - body.LevelAt < StillSeconds)
                    return state;
                if (body.SeenAt - body.TakeoffAt < CeilingSeconds && body.Last.y > body.TakeoffY + CeilingMargin)
                    return state;
                body.AppliedAt = body.SeenAt;
                if (!body.AirNoted)
                {
                    body.AirNoted = true;
                    Note(player, "level for " + (int)((body.SeenAt - body.LevelAt) * 1000f) + " ms with the in-air bit, drawn on the ground");
                }
                return (byte)(state & ~StateInAir);
            }
            catch (Exception)
            {
                return state;
            }
        }

        /// <summary>
        /// The tracked body of a player component, updated once per frame. Every WindowSeconds its
        /// position is compared with the last mark to tell movement and vertical change.
        /// </summary>
        private static Body Observe(object player)
        {
            Component component = player as Component;
            if (component == null)
                return null;
            int id = component.GetInstanceID();
            Body body;
            if (!Bodies.TryGetValue(id, out body))
            {
                body = new Body();
                Bodies[id] = body;
            }
            int frame = Time.frameCount;
            if (body.Frame == frame)
                return body; // already read this frame
            bool carried = body.Frame == frame - 1;
            body.Frame = frame;
            float now = Time.realtimeSinceStartup;
            Vector3 position = component.transform.position;
            if (!carried)
            {
                // a body back after a jump of more than RespawnDistance counts as still already
                bool returned = body.SeenAt > 0f && (position - body.Last).sqrMagnitude > RespawnDistance * RespawnDistance;
                body.MovedAt = returned ? now - 0.6f : now;
                body.LevelAt = body.MovedAt;
                body.StartFrame = frame;
                body.StreakFrom = -1f;
                body.KeyNoted = false;
                body.AirNoted = false;
                body.Mark = position;
                body.MarkAt = now;
            }
            else if (now - body.MarkAt >= WindowSeconds)
            {
                Vector3 step = position - body.Mark;
                float limit = 0.5f * (now - body.MarkAt);
                if (step.sqrMagnitude < limit * limit)
                {
                    body.StreakFrom = -1f;
                }
                else
                {
                    if (body.StreakFrom < 0f)
                        body.StreakFrom = now;
                    // movement counts while the body moved recently, or once a streak has lasted 0.099 s
                    if (now - body.MovedAt < StillSeconds || now - body.StreakFrom >= 0.099f)
                    {
                        body.MovedAt = now;
                        body.KeyNoted = false;
                    }
                }
                if (step.y >= limit || step.y <= -limit)
                {
                    body.LevelAt = now;
                    body.AirNoted = false;
                }
                body.Mark = position;
                body.MarkAt = now;
            }
            body.Last = position;
            body.SeenAt = now;
            return body;
        }

        private static void Note(object player, string what)
        {
            _episodes++;
            int id = -1;
            try
            {
                Game.Bind();
                if (Game.PlayerId != null)
                    id = (int)Game.PlayerId.GetValue(player);
            }
            catch (Exception)
            {
            }
            _last = "actor " + id + " " + what + ", at " + (int)Time.realtimeSinceStartup + " s";
            if (_notes >= MaxNotes)
                return;
            _notes++;
            Debug.Log("[CCNetcode] stance: actor " + id + " " + what + (_notes == MaxNotes ? "; last such line this session, console \"stance\" counts on" : ""));
        }

        /// <summary>The console command: reports, or switches the rule on or off for the session.</summary>
        internal static bool Command(object[] args)
        {
            if (args.Length > 1 && args[1] != null)
            {
                string first = args[1].ToString().Trim().ToLowerInvariant();
                if (first == "on" || first == "1")
                    _off = false;
                else if (first == "off" || first == "0")
                    _off = true;
                else
                {
                    Debug.Log("[CCNetcode] stance: \"stance\" reports, \"stance on\" / \"stance off\" switch the rule for this session.");
                    return false;
                }
            }
            Debug.Log(Report());
            return false;
        }

        internal static string Report()
        {
            float now = Time.realtimeSinceStartup;
            int held = 0;
            foreach (Body one in Bodies.Values)
                if (now - one.AppliedAt < 0.5f)
                    held++;
            return "[CCNetcode] stance " + (_off ? "off" : "on") + ": " + held + " body(ies) drawn standing now, "
                               + Bodies.Count + " tracked, " + _episodes + " since the start (last: " + _last + ")";
        }

        /// <summary>Drops bodies not seen for ForgetSeconds.</summary>
        public static void Prune()
        {
            if (Bodies.Count == 0)
                return;
            float cutoff = Time.realtimeSinceStartup - ForgetSeconds;
            foreach (KeyValuePair<int, Body> one in Bodies)
                if (one.Value.SeenAt < cutoff)
                    Gone.Add(one.Key);
            for (int i = 0; i < Gone.Count; i++)
                Bodies.Remove(Gone[i]);
            Gone.Clear();
        }

        private sealed class Body
        {
            public int Frame = -10;
            public int StartFrame = -10;
            public Vector3 Last;
            public Vector3 Mark;
            public float MarkAt;
            public float SeenAt = -100f;
            public float MovedAt;
            public float StreakFrom = -1f;
            public float LevelAt;
            public int AirFrame = -10;
            public float TakeoffAt;
            public float TakeoffY;
            public float AppliedAt = -100f;
            public bool KeyNoted;
            public bool AirNoted;
        }
    }
}
