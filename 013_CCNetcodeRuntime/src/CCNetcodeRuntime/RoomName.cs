// Room names: the client-side unicode cleanup (spaces normalized, invisible and format characters dropped, runs of three or more identical characters dropped, trimmed, capped), a sendable name that is never empty, and the last name pass remembered.
using System;
using System.Text;

namespace CCNetcodeRuntime
{
    public static class RoomName
    {
        internal const int NameLimit = 37;

        private static readonly Random Numbers = new Random();
        private static object _room;
        private static string _typed;
        private static string _name;
        private static string _shown;
        private static bool _filter;

        public static bool Same(object room, string typed, string name, string shown, bool filter)
        {
            return typed != null && ReferenceEquals(room, _room) && filter == _filter && string.Equals(typed, _typed) && string.Equals(name, _name) && string.Equals(shown, _shown);
        }

        public static void Ran(object room, string typed, string name, string shown, bool filter)
        {
            _room = room;
            _typed = typed;
            _name = name;
            _shown = shown;
            _filter = filter;
        }

        // A name the cleanup empties falls back to the player's name plus a number, then to "Room" plus a number.
        public static string Sendable(string name, string player)
        {
            string relay = Clean(name);
            for (int i = 0; relay.Length == 0 && i < 8; i++) relay = Clean(string.Concat(player ?? string.Empty, Numbers.Next(1, 1000)));
            if (relay.Length <= 0) return Clean(string.Concat("Room", Numbers.Next(1, 1000)));
            return relay;
        }
        internal static string Clean(string raw)
        {
            string text = raw ?? string.Empty;
            if (text.Length > NameLimit) text = text.Substring(0, char.IsHighSurrogate(text[NameLimit - 1]) ? NameLimit - 1 : NameLimit);
            StringBuilder clean = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                {
                    if (!AstralFormat(char.ConvertToUtf32(c, text[i + 1]))) clean.Append(c).Append(text[i + 1]);
                    i++;
                }
                else if (Space(c)) clean.Append(' ');
                else if (!Hidden(c)) clean.Append(c);
            }
            return WithoutRuns(clean.ToString()).Trim(' ');
        }

        private static bool Space(char c)
        {
            return c >= '\t' && c <= '\r' || c == ' ' || c == '\u0085'
                || c == '\u00A0' || c == '\u1680'
                || c >= '\u2000' && c <= '\u200A'
                || c == '\u2028' || c == '\u2029'
                || c == '\u202F' || c == '\u205F' || c == '\u3000';
        }

        private static bool Hidden(char c)
        {
            return c <= 31 || c >= 127 && c <= 159 || c == 173
                || c >= '\u0600' && c <= '\u0605'
                || c == '\u061C' || c == '\u06DD' || c == '\u070F'
                || c == '\u0890' || c == '\u0891' || c == '\u08E2' || c == '\u180E'
                || c >= '\u200B' && c <= '\u200F'
                || c >= '\u202A' && c <= '\u202E'
                || c >= '\u2060' && c <= '\u2064' || c >= '\u2066' && c <= '\u206F'
                || c == '\uFEFF' || c >= '\uFFF9' && c <= '\uFFFB'
                || char.IsSurrogate(c); // a lone surrogate is not a scalar value
        }

        private static bool AstralFormat(int point)
        {
      return point == 0x110BD || point == 0x110CD // number signs
          || point >= 0x13430 && point <= 0x1343F // format controls
          || point >= 0x1BCA0 && point <= 0x1BCA3 // shorthand format
          || point >= 0x1D173 && point <= 0x1D17A // musical format
          || point == 0xE0001 || point >= 0xE0020 && point <= 0xE007F;
        }

        // Dropping a run of three or more can join a new run; repeat until stable (monotone, terminates).
        private static string WithoutRuns(string name)
        {
            while (true)
            {
                StringBuilder clean = null;
                for (int i = 0; i < name.Length;)
                {
                    int stop = i + 1;
                    while (stop < name.Length && name[stop] == name[i]) stop++;
                    if (stop - i < 3) { if (clean != null) clean.Append(name, i, stop - i); }
                    else if (clean == null) clean = new StringBuilder(name, 0, i, name.Length);
                    i = stop;
                }
                if (clean == null) return name;
                name = clean.ToString();
            }
        }
    }
}
