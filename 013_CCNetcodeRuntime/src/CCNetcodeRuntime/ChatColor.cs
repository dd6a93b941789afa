/*
 * Holds the data the chat colours its lines from: the room moderators named in packets, the name
 * spans of join notices, the masked-to-sent text pairs and the coloured nickname heads. OnPacket
 * and Joined write the moderators and the join spans under the shared Gate lock, and Chat.cs reads
 * them while drawing. Line builds a prefix-and-nickname head in the team's colour, or in rainbow
 * for moderators, caches it per name, prefix and team, and marks heads without a team colour for
 * the rim that Label draws through Rimmed. Rainbow colours each letter by a hue that moves thirty
 * steps a second.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace CCNetcodeRuntime
{
    // Records of past battle chat lines and the colouring of nicknames.
    public static partial class Chat
    {
        // Nicknames of room moderators, recorded from the "moderator" packet.
        private static readonly HashSet<string> Moderators = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Bumped on every change to the set; HeadVersion and Restamp watch it to drop cached text.
        /// </summary>
        private static int _moderatorsVersion;

        // The join notice's figure: where the name starts, how long it is, and the
        // player's number.
        private struct Join
        {
            /// <summary>
            /// Start and Length locate the name in the notice; Stamp is the realtime when it was
            /// recorded, used to expire it after JoinLife.
            /// </summary>
            public int Start, Length, AuthId;
            public float Stamp;
            // The player's moderator status when the notice was built.
            public bool Moderator;
        }

        /// <summary>
        /// Keyed by the notice's full text, compared ordinally.
        /// </summary>
        private static readonly Dictionary<string, Join> Joins = new Dictionary<string, Join>(StringComparer.Ordinal);

        // One line of the record and the display text built from it.
        private sealed class Entry
        {
            /// <summary>
            /// Nick and Text as read from the game; Shown is the text actually drawn.
            /// </summary>
            public string Nick, Text, Shown;
            public byte Type;
            public short Team;
            public int JoinStart, JoinLength, JoinAuth;
            public bool JoinModerator;
            public string Head, Bold, Lit;
            // The stamp Shown, Head and Bold were built under; Lit's stamp and colour step.
            public int Stamp = -1, LitStamp = -1, LitStep = -1;
        }

        // The game's masked lines with the text as sent, keyed by the masked string's
        // identity; bounded to the newest SentCap lines.
        private static class SentLines
        {
            /// <summary>
            /// One masked string with its text as sent and the identity hash it is stored under.
            /// </summary>
            private sealed class Line
            {
                public int Id;
                public string Masked, Sent;
            }

            /// <summary>
            /// Keyed by identity hash, so different strings can share an id; every lookup also
            /// checks the stored string by reference.
            /// </summary>
            private static readonly Dictionary<int, Line> ById = new Dictionary<int, Line>();
            /// <summary>
            /// Insertion order, used for eviction; it may still hold lines ById no longer maps.
            /// </summary>
            private static readonly Queue<Line> Order = new Queue<Line>();

            internal static int Count { get { return ById.Count; } }

            /// <summary>
            /// The same masked string object already stored keeps its first text. At SentCap the
            /// oldest lines are dequeued, and each is removed from ById only while that id still
            /// maps to it, so a newer line that took its id survives.
            /// </summary>
            internal static void Remember(string masked, string sent)
            {
                int id = RuntimeHelpers.GetHashCode(masked);
                Line known;
                if (ById.TryGetValue(id, out known) && ReferenceEquals(known.Masked, masked)) return;
                while (Order.Count >= SentCap)
                {
                    Line old = Order.Dequeue();
                    Line current;
                    if (ById.TryGetValue(old.Id, out current) && ReferenceEquals(current, old)) ById.Remove(old.Id);
                }
                Line line = new Line();
                line.Id = id;
                line.Masked = masked;
                line.Sent = sent;
                ById[id] = line;
                Order.Enqueue(line);
            }

            /// <summary>
            /// Null when the string object was never stored, even if an equal string was.
            /// </summary>
            internal static string Find(string text)
            {
                Line known;
                if (ById.Count > 0 && ById.TryGetValue(RuntimeHelpers.GetHashCode(text), out known) && ReferenceEquals(known.Masked, text))
                    return known.Sent;
                return null;
            }

            internal static void Clear()
            {
                ById.Clear();
                Order.Clear();
            }
        }

        /// <summary>
        /// Key 85 carries the nickname and key 86 whether it is now a moderator; a missing or
        /// non-bool value counts as removal. Adding to a full set of 64 clears it first.
        /// </summary>
        public static void OnPacket(Hashtable packet)
        {
            try
            {
                if (packet == null || !packet.ContainsKey((byte)85)) return;
                object key = packet[(byte)85];
                if (key == null) return;
                string nick = key.ToString();
                bool on = packet.ContainsKey((byte)86) && packet[(byte)86] is bool && (bool)packet[(byte)86];
                lock (Gate)
                {
                    if (!on)
                    {
                        if (Moderators.Remove(nick)) _moderatorsVersion++;
                        return;
                    }
                    if (Moderators.Contains(nick)) return;
                    if (Moderators.Count >= ModeratorCap) Moderators.Clear();
                    Moderators.Add(nick);
                    _moderatorsVersion++;
                }
            }
            catch (Exception) { }
        }

        // The game's join notice with its name's span remembered, keyed by the line the
        // game will show. Expired entries go first when the table is full, and a table
        // still full is cleared whole.
        public static string Joined(string format, object nick, int authId)
        {
            // The notice is formatted before the try, so it is returned even when recording fails.
            // The format may first be replaced by TeamNotice.Rewrite for a positive player number.
            string rewritten = authId > 0 ? TeamNotice.Rewrite(authId) : null;
            if (rewritten != null) format = rewritten;
            string line = string.Format(format, nick);
            try
            {
                string name = nick as string;
                if (authId <= 0 || string.IsNullOrEmpty(name) || string.IsNullOrEmpty(line) || format == null) return line;
                int at = format.IndexOf("{0}", StringComparison.Ordinal);
                // The span is trusted only when the line is exactly the format with "{0}" replaced
                // by the name: "{0} joined" (10 characters) with "Bob" must give 10 - 3 + 3 = 10
                // characters.
                if (at < 0 || line.Length != format.Length - 3 + name.Length) return line;
                if (string.CompareOrdinal(line, at, name, 0, name.Length) != 0) return line;
                float now =  Time.realtimeSinceStartup;
                bool staff = Perm.IsRoomModerator(authId);
                lock (Gate)
                {
                    // When full, notices older than JoinLife seconds go first; if none have
                    // expired, the table is cleared.
                    if (Joins.Count >= JoinCap)
                    {
                        List<string> stale = new List<string>();
                        foreach (KeyValuePair<string, Join> remembered in Joins) if ( now - remembered.Value.Stamp > JoinLife) stale.Add(remembered.Key);
                        for (int i = 0; i < stale.Count; i++) Joins.Remove(stale[i]);
                        if (Joins.Count >= JoinCap) Joins.Clear();
                    }
                    Joins[line] = new Join { Start = at, Length = name.Length, AuthId = authId, Stamp = now, Moderator = staff };
                }
            }
            catch (Exception) { }
            return line;
        }

        /// <summary>
        /// Most moderator names kept before the set is cleared whole.
        /// </summary>
        private const int ModeratorCap = 64;

        /// <summary>
        /// Most join notices kept.
        /// </summary>
        private const int JoinCap = 64;

        /// <summary>
        /// Seconds after which a join notice may be dropped to make room.
        /// </summary>
        private const float JoinLife = 20f;

        // A line's prefix and nickname in the team's colour; moderators' names get the
        // rainbow. Results are remembered per name, prefix and team.
        public static string Line(string format, object prefix, object nick, short team)
        {
            // Clears the rim flag so only the head returned last can carry it.
            _rimFor = null;
            // With nickname colours off the plain format is returned and no rim is flagged.
            if (nick == null || !Config.ChatNickColors) return string.Format(format, TeamPrefix(prefix), nick);
            string name = nick.ToString();
            bool rainbow;
            lock (Gate) rainbow = Config.ChatRainbow && name.Length > 0 && Moderators.Contains(name);
            int version = HeadVersion();
            // A rainbow name changes with every colour step.
            int step = rainbow ? RainbowNow() : -1;
            // A non-string prefix keys as null and is then compared with Equals against the one
            // cached.
            HeadKey key = new HeadKey(name, prefix as string, team);
            Head row;
            if (!Heads.TryGetValue(key, out row) || row.Version != version || row.Step != step ||
                !string.Equals(row.Format, format) || (key.Prefix == null && !Equals(row.Prefix, prefix)))
            {
                // A missing entry gets a new row; a stale one is rebuilt in place. 128 entries
                // clear the table first.
                if (row == null)
                {
                    if (Heads.Count >= HeadCap) Heads.Clear();
                    row = new Head();
                    Heads[key] = row;
                }
                row.Version = version;
                row.Step = step;
                row.Format = format;
                row.Prefix = prefix;
                string text = string.Format(format, TeamPrefix(prefix), rainbow ? Rainbow(name) : name);
                // Team 1 takes the red setting, team 2 the blue one, and any other team the third
                // setting.
                string colour = team == 1 ? Config.ChatNickRed : team == 2 ? Config.ChatNickBlue : Config.ChatNickDm;
                row.Plain = text;
                row.Result = string.IsNullOrEmpty(text)
                    ? text
                    : !Config.ChatBold ? "<color=#" + colour + ">" + text + "</color>" : "<color=#" + colour + "><b>" + text + "</b></color>";
                // Only a head with no team colour and no rainbow is rimmed.
                row.Rim = !string.IsNullOrEmpty(text) && team != 1 && team != 2 && !rainbow;
            }
            // _rimFor is the returned string object itself, which Label compares by reference.
            if (row.Rim) { _rimFor = row.Result; _rimPlain = row.Plain; }
            return row.Result;
        }

        /// <summary>
        /// One cached head with the inputs it was built under.
        /// </summary>
        private sealed class Head
        {
            internal string Format;
            internal string Result;
            /// <summary>
            /// The head without colour tags, used for the rim.
            /// </summary>
            internal string Plain;
            internal object Prefix;
            internal int Version;
            internal int Step;
            internal bool Rim;
        }

        /// <summary>
        /// Cache key: nickname, string prefix and team.
        /// </summary>
        private struct HeadKey : IEquatable<HeadKey>
        {
            internal readonly string Name;
            internal readonly string Prefix;
            internal readonly short Team;

            internal HeadKey(string name, string prefix, short team)
            {
                Name = name;
                Prefix = prefix;
                Team = team;
            }

            public bool Equals(HeadKey other)
            {
                return Team == other.Team && string.Equals(Name, other.Name) && string.Equals(Prefix, other.Prefix);
            }

            public override bool Equals(object other)
            {
                return other is HeadKey && Equals((HeadKey)other);
            }

            public override int GetHashCode()
            {
                // Combines the three parts by multiplying by 31, with null strings counting as 0.
                return ((Name != null ? Name.GetHashCode() : 0) * 31 + (Prefix != null ? Prefix.GetHashCode() : 0)) * 31 + Team;
            }
        }

        /// <summary>
        /// Cleared whole when it reaches HeadCap or when HeadVersion moves.
        /// </summary>
        private static readonly Dictionary<HeadKey, Head> Heads = new Dictionary<HeadKey, Head>();

        private const int HeadCap = 128;

        /// <summary>
        /// The version Line compares each row against.
        /// </summary>
        private static int _headVersion;
        private static int _headFlags = -1;
        private static int _headModerators = -1;
        /// <summary>
        /// Colour settings compared by reference in HeadVersion.
        /// </summary>
        private static string _headRed, _headBlue, _headDm;

        // The remembered lines are dropped whenever a colour setting or a moderator changes.
        private static int HeadVersion()
        {
            // Bumps the version and empties the cache when rainbow, bold, the moderator version or
            // any colour string changes.
            int flags = (Config.ChatRainbow ? 1 : 0) | (Config.ChatBold ? 2 : 0);
            int moderators = _moderatorsVersion;
            if (flags != _headFlags || moderators != _headModerators ||
                !ReferenceEquals(_headRed, Config.ChatNickRed) || !ReferenceEquals(_headBlue, Config.ChatNickBlue) || !ReferenceEquals(_headDm, Config.ChatNickDm))
            {
                _headFlags = flags;
                _headModerators = moderators;
                _headRed = Config.ChatNickRed;
                _headBlue = Config.ChatNickBlue;
                _headDm = Config.ChatNickDm;
                _headVersion++;
                Heads.Clear();
            }
            return _headVersion;
        }

        // The last line Line built that wants a rim, and its text without colour.
        private static string _rimFor;
        /// <summary>
        /// Set together with _rimFor; cleared by Rimmed.
        /// </summary>
        private static string _rimPlain;

        // The rim of a line: a translucent-black copy one pixel out in each direction
        // under it, drawn on Repaint only.
        private const int RimCap = 64;

        /// <summary>
        /// Colour for the rim copies, used as written.
        /// </summary>
        private const string RimColour = "000000C8";

        private static readonly GUIContent RimContent = new GUIContent();

        /// <summary>
        /// Rim text per plain head, cleared at RimCap entries or when the bold setting changes.
        /// </summary>
        private static readonly Dictionary<string, string> RimText = new Dictionary<string, string>(StringComparer.Ordinal);

        // The bold setting the remembered rims were built under.
        private static bool _rimBold;

        /// <summary>
        /// The rect is reserved on every event so layout matches Repaint. On Repaint four rim
        /// copies are drawn one pixel left, right, up and down, and the coloured head is drawn over
        /// them. The rim uses the head's plain text, bolded when the bold setting is on.
        /// </summary>
        private static void Rimmed(string text, GUIStyle style, GUILayoutOption[] options)
        {
            string source = _rimPlain ?? text;
            _rimFor = null;
            _rimPlain = null;
            RimContent.text = text;
            Rect spot = GUILayoutUtility.GetRect(RimContent, style, options);
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            try
            {
                string rimmed;
                if (_rimBold != Config.ChatBold)
                {
                    _rimBold = Config.ChatBold;
                    RimText.Clear();
                }
                if (!RimText.TryGetValue(source, out rimmed))
                {
                    if (RimText.Count >= RimCap) RimText.Clear();
                    rimmed = "<color=#" + RimColour + ">" + (Config.ChatBold ? "<b>" + source + "</b>" : source) + "</color>";
                    RimText[source] = rimmed;
                }
                RimContent.text = rimmed;
                GUI.Label(new Rect(spot.x - 1f, spot.y, spot.width, spot.height), RimContent, style);
                GUI.Label(new Rect(spot.x + 1f, spot.y, spot.width, spot.height), RimContent, style);
                GUI.Label(new Rect(spot.x, spot.y - 1f, spot.width, spot.height), RimContent, style);
                GUI.Label(new Rect(spot.x, spot.y + 1f, spot.width, spot.height), RimContent, style);
            }
            catch (Exception) { }
            RimContent.text = text;
            GUI.Label(spot, RimContent, style);
        }

        // The own team's number the caption was built for.
        private static int _captionTeamNo = -1;

        // The rainbow's colour step, thirty a second.
        private static int RainbowNow()
        {
            // Realtime in steps of a thirtieth of a second: 2.5 seconds gives step 75.
            return (int)(Time.realtimeSinceStartup / RainbowStep);
        }

        /// <summary>
        /// Length of one colour step in seconds.
        /// </summary>
        private const float RainbowStep = 1f / 30f;

        // One step's rainbow names remembered, dropped together when the step moves on.
        private const int RainbowCap = 64;

        /// <summary>
        /// Step the cached rainbow names belong to.
        /// </summary>
        private static int _rainbowStep = -1;

        private static readonly Dictionary<string, string> Rainbows = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Each letter gets its own hue. Whitespace, angle brackets and surrogates are copied
        /// uncoloured, so markup characters are not wrapped and surrogate pairs stay whole.
        /// </summary>
        private static string Rainbow(string name)
        {
            int step = RainbowNow();
            if (step != _rainbowStep)
            {
                _rainbowStep = step;
                Rainbows.Clear();
            }
            string lit;
            if (Rainbows.TryGetValue(name, out lit)) return lit;
            // The start hue moves 0.35 per second and each letter adds 0.08: at step 30 the start
            // is 0.35, and the third letter gets 0.51.
            float start = step * RainbowStep * 0.35f;
            Builder.Length = 0;
            for (int i = 0; i < name.Length; i++)
            {
                char letter = name[i];
                if (char.IsWhiteSpace(letter) || letter == '<' || letter == '>' || char.IsSurrogate(letter))
                {
                    Builder.Append(letter);
                    continue;
                }
                float hue = start + i * 0.08f;
                hue -= Mathf.Floor(hue);
                Color32 colour = Color.HSVToRGB(hue, 0.85f, 1f);
                Builder.Append("<color=#").Append(colour.r.ToString("X2")).Append(colour.g.ToString("X2")).Append(colour.b.ToString("X2"))
                    .Append('>').Append(letter).Append("</color>");
            }
            lit = Builder.ToString();
            // Past 64 names in one step, results are returned but not cached.
            if (Rainbows.Count < RainbowCap) Rainbows[name] = lit;
            return lit;
        }
    }
}
