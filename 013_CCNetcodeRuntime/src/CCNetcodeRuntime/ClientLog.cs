using System.Collections.Generic;
using UnityEngine;

namespace CCNetcodeRuntime
{
    // Counts what the client logs, for the summary: errors, exceptions (those
    // thrown out of the scoreboard apart), this runtime's own caught failures
    // (its "[CCNetcode] ..." warnings) and notes. A note is a line said before
    // anything is set up (Early); the notes are kept for the summary's text.
    public static class ClientLog
    {
        public static bool Installed;
        public static int Errors, Exceptions, Caught, ScoreMisses, Notes;

        private static readonly List<string> Kept = new List<string>();

        public static void Install()
        {
            if (Installed) return;
            Installed = true;
            Application.logMessageReceived += Count;
        }

        public static void Early(string line)
        {
            Debug.LogWarning(line);
            Notes++;
            if (Kept.Count < 32) Kept.Add(line);
        }

        public static string NoteText(int maxChars)
        {
            string text = string.Join("\n", Kept.ToArray());
            return text.Length > maxChars ? text.Substring(0, maxChars) : text;
        }

        private static void Count(string condition, string stackTrace, LogType type)
        {
            if (type == LogType.Error || type == LogType.Assert) Errors++;
            else if (type == LogType.Exception)
            {
                Exceptions++;
                if (stackTrace != null && stackTrace.Contains("Score")) ScoreMisses++;
            }
            else if (type == LogType.Warning && condition != null && condition.StartsWith("[CCNetcode]")) Caught++;
        }
    }
}
