using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace CCNetcodeRuntime
{
    // The runtime's switches. Each has the default below; ccnetcode.cfg beside
    // the game's data folder may set any of them, one "name = value" a line,
    // the name in lower case with underscores (buffer_max_ms = 300), '#' starts
    // a comment. shot_radius and hitbox_server are moderator keys: they hold
    // only while the server says this player moderates the room.
    public static class Config
    {
        public const string FileName = "ccnetcode.cfg";

        public static bool AnimQueue = true, AudioMuteLoad = true, ChatBold = true, ChatBoldNotice = true, ChatCursor = true,
            ChatFixedField = true, ChatHistory = true, ChatNickColors = true, ChatRainbow = true, ClientSummary = true,
            ClockCorrection = true, ComradesPresence = true, CorpseStart = true, CursorGuard = true, EscapeClosesChat = true,
            Extrapolation, FrameParts, GatlingStop = true, MeleeCone = true, MeleeConeBody = true, MenuStopsInput = true,
            ReloadAnimationFollowsRate = true, ReloadSoundCut = true, Resume = true, ServerCorrection = true, SmoothCatchUp = true,
            SniperRecover = true, TabDamage = true, TabDeadCheck = true, TabListHeightSet, TabScroll = true, TeamPassThrough = true,
            Verbose, VoiceLevelling = true, WarmUpBodies = true, WarmUpJoin = true;

        public static int AxisAccelPercent = 100, BufferMinMs = 60, BufferMaxMs = 400, GroundAccelPercent = 100,
            GroundBrakePercent = 100, HitboxServer, LedgeKeepSpeed = 70, LedgeMinNormalY, LedgeUnstick = 1, LoadoutGateMs = 4000,
            MoveIntervalMs, OppositeKeys = 1, PoseDump, SendPhase = 1, SendPitch = 1, ShotRadius = -1, StrafeSpeedPercent = 100,
            StrafeSustain = 100, TargetFps, FrameRef = 60;

        public static float TabListHeight = 300f;

        // Nick colours as rich-text hex; "theme" is classic or halloween, empty while unknown.
        public static string ChatNickRed = "e66a5c", ChatNickBlue = "5ca8e6", ChatNickDm = "dbdbdb", Theme = "";

        private static int _shotRadius = -1, _hitboxServer;
        private static bool _moderator;

        public static void Load()
        {
            string path = Path.Combine(Path.GetDirectoryName(Application.dataPath), FileName);
            ShotRadius = -1;
            HitboxServer = 0;
            try
            {
                if (File.Exists(path))
                    foreach (string line in File.ReadAllLines(path))
                    {
                        string s = line.Split('#')[0];
                        int e = s.IndexOf('=');
                        if (e > 0) Set(s.Substring(0, e).Trim(), s.Substring(e + 1).Trim());
                    }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[CCNetcode] config: " + path + " not read, defaults stand (" + ex.Message + ")");
            }
            _shotRadius = ShotRadius;
            _hitboxServer = HitboxServer;
            ModeratorKeysAllowed(_moderator);
            if (TargetFps > 0) Application.targetFrameRate = TargetFps;
        }

        public static void ModeratorKeysAllowed(bool allowed)
        {
            _moderator = allowed;
            ShotRadius = allowed ? _shotRadius : -1;
            HitboxServer = allowed ? _hitboxServer : 0;
        }

        private static void Set(string key, string value)
        {
            foreach (FieldInfo f in typeof(Config).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                if (f.IsLiteral || Snake(f.Name) != key.ToLowerInvariant()) continue;
                try
                {
                    f.SetValue(null, f.FieldType == typeof(bool) ? (object)(value == "1" || value.ToLowerInvariant() == "true" || value.ToLowerInvariant() == "on")
                        : f.FieldType == typeof(string) ? value : Convert.ChangeType(value, f.FieldType, CultureInfo.InvariantCulture));
                }
                catch (Exception) { Debug.LogWarning("[CCNetcode] config: " + key + " = " + value + " not understood, kept " + f.GetValue(null)); }
                return;
            }
            Debug.LogWarning("[CCNetcode] config: unknown setting " + key);
        }

        private static string Snake(string name)
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                if (i > 0 && char.IsUpper(name[i])) sb.Append('_');
                sb.Append(char.ToLowerInvariant(name[i]));
            }
            return sb.ToString();
        }
    }
}
