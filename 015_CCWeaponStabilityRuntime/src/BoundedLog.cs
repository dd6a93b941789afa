/*
 * Queues timestamped lines per target path under one lock, and a single background thread writes
 * them out every half second, appending each run of same-path lines to its file. Appending moves a
 * file to a ".previous" copy when the next line would push it past the size cap. Prepare cuts an
 * existing file and its previous copy down to their last bytes under the same file lock the writer
 * uses, so trimming and appending never overlap. StateChanged compares space-separated state lines
 * token by token, ignoring the value of sendshot_age and the part of last_change after '@'. Every
 * public entry point swallows exceptions, so logging failures never reach callers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace CCWeaponStabilityRuntime
{
    internal static class BoundedLog
    {
        /// <summary>
        /// Cap of 2,097,152 bytes, used both when trimming old files and when deciding to rotate.
        /// </summary>
        private const int Limit = 2 * 1024 * 1024;
        /// <summary>
        /// Once this many lines are waiting, further lines are discarded and only counted in
        /// dropped.
        /// </summary>
        private const int MaxPending = 4096;
        private const int FlushIntervalMs = 500;
        /// <summary>
        /// Gate guards Pending, dropped and writer; FileGate orders all disk access between Prepare
        /// and the flushing code.
        /// </summary>
        private static readonly object Gate = new object();
        private static readonly object FileGate = new object();
        private static readonly List<KeyValuePair<string, string>> Pending = new List<KeyValuePair<string, string>>();
        private static int dropped;
        private static Thread writer;

        /// <summary>
        /// Keeps only the final Limit bytes of an oversized file by copying them to its start and
        /// cutting the length.
        /// </summary>
        private static void TrimLegacy(string path)
        {
            if (!File.Exists(path))
            {
                return;
            }
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
            {
                if (stream.Length <= Limit)
                {
                    return;
                }
                byte[] data = new byte[Limit];
                // Example: a 3,000,000-byte file is read from offset 902,848, leaving exactly
                // Limit bytes in the buffer.
                stream.Position = stream.Length - Limit;
                int read = 0;
                while (read < data.Length)
                {
                    int step = stream.Read(data, read, data.Length - read);
                    if (step <= 0)
                    {
                        break;
                    }
                    read += step;
                }
                // Start from a whole line when one is available.
                int first = 0;
                while (first < read && data[first] != (byte)'\n')
                {
                    first++;
                }
                // Stepping past the newline makes the kept text begin with the next full line.
                if (first < read)
                {
                    first++;
                }
                // Overwriting from the start is possible because the tail is already held in
                // memory; SetLength then drops the leftover old bytes.
                stream.Position = 0;
                stream.Write(data, first, read - first);
                stream.SetLength(read - first);
            }
        }

        public static void Prepare(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path))
                {
                    return;
                }
                lock (FileGate)
                {
                    TrimLegacy(path + ".previous");
                    TrimLegacy(path);
                }
            }
            catch { }
        }

        public static void Write(string path, string message)
        {
            try
            {
                if (string.IsNullOrEmpty(path))
                {
                    return;
                }
                if (message == null)
                {
                    message = "";
                }
                // Messages longer than 16,384 characters are cut there and marked so the reader
                // knows text is missing.
                if (message.Length > 16384)
                {
                    message = message.Substring(0, 16384) + " [truncated]";
                }
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine;
                lock (Gate)
                {
                    // The discarded line leaves no trace except the counter, which the next flush
                    // reports as a single notice.
                    if (Pending.Count >= MaxPending)
                    {
                        dropped++;
                        return;
                    }
                    Pending.Add(new KeyValuePair<string, string>(path, line));
                    // The writer thread is created once, on the first queued line, and marked
                    // background so it cannot keep the process alive.
                    if (writer == null)
                    {
                        writer = new Thread(Run);
                        writer.IsBackground = true;
                        writer.Name = "cc_weapon_stability.log";
                        writer.Start();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Sleeps, then flushes, forever; the catch keeps the loop running after any failure.
        /// </summary>
        private static void Run()
        {
            while (true)
            {
                try
                {
                    Thread.Sleep(FlushIntervalMs);
                    FlushNow();
                }
                catch { }
            }
        }

        /// <summary>
        /// Swaps out the queue under Gate and does the disk work outside it, so Write never waits
        /// on file I/O; callers may also invoke it directly for an immediate flush.
        /// </summary>
        public static void FlushNow()
        {
            List<KeyValuePair<string, string>> batch;
            int lost;
            lock (Gate)
            {
                if (Pending.Count == 0 && dropped == 0)
                {
                    return;
                }
                batch = new List<KeyValuePair<string, string>>(Pending);
                Pending.Clear();
                lost = dropped;
                dropped = 0;
            }
            // The drop notice is written ahead of the batch, to the path of its first line.
            if (lost > 0 && batch.Count > 0)
            {
                batch.Insert(0, new KeyValuePair<string, string>(
                    batch[0].Key,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + lost + " lines dropped: the writer fell behind]" + Environment.NewLine));
            }
            lock (FileGate)
            {
                int first;
                int collect;
                // Groups consecutive entries with the same path, so paths A, A, B, A give three
                // Append calls; a failure in one group does not stop the others.
                for (first = 0; first < batch.Count; first = collect)
                {
                    string path = batch[first].Key;
                    collect = first;
                    while (collect < batch.Count && batch[collect].Key == path)
                    {
                        collect++;
                    }
                    try
                    {
                        Append(path, batch, first, collect);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Tracks the file size in memory from its starting length plus bytes written, opening the
        /// stream only when a line is actually written.
        /// </summary>
        private static void Append(string path, List<KeyValuePair<string, string>> batch, int from, int to)
        {
            long size = File.Exists(path) ? new FileInfo(path).Length : 0L;
            FileStream stream = null;
            try
            {
                for (int i = from; i < to; i++)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(batch[i].Value);
                    // Example: a file at 2,097,000 bytes and a 200-byte line gives 2,097,200,
                    // above Limit, so the file is rotated before that line is written.
                    if (size + bytes.Length > Limit)
                    {
                        // The open stream must be closed before the file can be moved.
                        if (stream != null)
                        {
                            stream.Dispose();
                            stream = null;
                        }
                        if (File.Exists(path + ".previous"))
                        {
                            File.Delete(path + ".previous");
                        }
                        if (File.Exists(path))
                        {
                            File.Move(path, path + ".previous");
                        }
                        size = 0L;
                    }
                    if (stream == null)
                    {
                        stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read);
                    }
                    stream.Write(bytes, 0, bytes.Length);
                    size += bytes.Length;
                }
            }
            finally
            {
                if (stream != null)
                {
                    stream.Dispose();
                }
            }
        }

        /// <summary>
        /// Walks both strings one space-separated token at a time, comparing only a prefix of each
        /// token: the whole token normally, nothing for sendshot_age, and the text before '@' for
        /// last_change.
        /// </summary>
        public static bool StateChanged(string a, string b)
        {
            // Also covers both being null, which counts as unchanged.
            if (object.ReferenceEquals(a, b))
            {
                return false;
            }
            if (a == null || b == null)
            {
                return true;
            }
            int i = 0;
            int j = 0;
            while (true)
            {
                int ei = a.IndexOf(' ', i);
                if (ei < 0)
                {
                    ei = a.Length;
                }
                int ej = b.IndexOf(' ', j);
                if (ej < 0)
                {
                    ej = b.Length;
                }
                int si = ei;
                int sj = ej;
                // Example: "a=1 sendshot_age=5" against "a=1 sendshot_age=9" reports no change.
                if (StartsAt(a, i, ei, "sendshot_age=") && StartsAt(b, j, ej, "sendshot_age="))
                {
                    si = i;
                    sj = j;
                }
                else if (StartsAt(a, i, ei, "last_change=") && StartsAt(b, j, ej, "last_change="))
                {
                    // "last_change=fire@12" against "last_change=fire@40" compares only
                    // "last_change=fire", so they match; without an '@' in both, the full token is
                    // compared.
                    int ti = a.IndexOf('@', i, ei - i);
                    int tj = b.IndexOf('@', j, ej - j);
                    if (ti >= 0 && tj >= 0)
                    {
                        si = ti;
                        sj = tj;
                    }
                }
                // Prefixes of different length can never match, so the length check precedes the
                // ordinal compare.
                if (si - i != sj - j || string.CompareOrdinal(a, i, b, j, si - i) != 0)
                {
                    return true;
                }
                // If only one line has run out of tokens, the token counts differ and the state
                // has changed.
                bool aEnd = ei >= a.Length;
                bool bEnd = ej >= b.Length;
                if (aEnd || bEnd)
                {
                    return aEnd != bEnd;
                }
                i = ei + 1;
                j = ej + 1;
            }
        }

        public static bool StateSame(string a, string b)
        {
            return !StateChanged(a, b);
        }

        /// <summary>
        /// Bounded by the token end so a prefix cannot match across a following space.
        /// </summary>
        private static bool StartsAt(string s, int from, int to, string word)
        {
            return to - from >= word.Length && string.CompareOrdinal(s, from, word, 0, word.Length) == 0;
        }
    }
}
