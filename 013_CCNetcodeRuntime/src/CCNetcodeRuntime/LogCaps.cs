using System;
using System.IO;
using UnityEngine;

namespace CCNetcodeRuntime
{
    // Nothing rotated these logs, so the only way a file ever got smaller was
    // deleting it.  Once a minute each one over 2 MB is moved aside.
    //
    // The previous copy is kept rather than deleted: losing the last run's log to
    // a size cap would defeat the reason those logs exist.
    public static class LogCaps
    {
        const long MaxBytes = 2 * 1024 * 1024;
        const float Period = 60f;
        // The first files live in the data folder, the rest in the game folder.
        const int DataFiles = 2;

        static readonly string[] Files = { "cc_respawn_lifecycle.log", "cc_weapon_transport.log", "ccbank_payment.log", "launcher_gate.log" };
        static readonly int[] Failures = new int[Files.Length];
        static float _next;
        static string _data;
        static string _game;

        // Counts the rotations done.
        public static int Moved;

        public static void Tick()
        {
            if (Time.realtimeSinceStartup < _next) { return; }
            _next = Time.realtimeSinceStartup + Period;
            try
            {
                if (_data == null)
                {
                    _data = Application.dataPath;
                    _game = Path.GetDirectoryName(_data);
                }
                for (int i = 0; i < Files.Length; i++)
                {
                    Exception failure;
                    Cap(Path.Combine(i < DataFiles ? _data : _game, Files[i]), out failure);
                    Failures[i] = failure == null ? 0 : Failures[i] + 1;
                    // One line after a run of failures, not one a minute forever.
                    if (Failures[i] == 3) { Debug.LogWarning("[CCNetcode] log caps: " + Files[i] + " stays over its cap (" + failure.GetType().Name + ")"); }
                }
            }
            catch (Exception) { }
        }

        public static bool Cap(string path)
        {
            Exception failure;
            return Cap(path, out failure);
        }

        // Built on File.Move, which on NTFS is a rename.
        public static bool Cap(string path, out Exception failure)
        {
            failure = null;
            try
            {
                string previous = path + ".previous";
                string moving = path + ".moving";
                // A moving file left by a failed run becomes the previous copy.
                if (File.Exists(moving)) { Replace(moving, previous); }
                FileInfo info = new FileInfo(path);
                if (!info.Exists || info.Length <= MaxBytes) { return false; }
                File.Move(path, moving);
                Replace(moving, previous);
                Moved++;
                return true;
            }
            catch (IOException ex) { failure = ex; }
            catch (UnauthorizedAccessException ex) { failure = ex; }
            return false;
        }

        static void Replace(string from, string to)
        {
            if (File.Exists(to)) { File.Delete(to); }
            File.Move(from, to);
        }
    }
}
