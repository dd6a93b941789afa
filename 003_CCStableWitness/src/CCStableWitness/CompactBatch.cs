/*
 * Packs hit-check rows into a little-endian binary batch: a header with mode, row count, observed
 * times and blend alpha, then the actor, spawn and one or two pose endpoints for each row. Each
 * endpoint is re-evaluated with Canonical.Evaluate and must reproduce its stored root. Every time
 * is written as a signed offset from observed. Any rule violation returns null, never a partial
 * batch.
 */
using System;
using System.IO;
using UnityEngine;
using CCStableTest;

namespace CCStableWitness
{
    public static class CompactBatch
    {
        public sealed class Row { public int Actor; public long LocalSpawn; public Canonical.Frame Current, Previous; }

        /// <summary>
        /// Times must lie within ±65535 of observed; with observed 50000, a value of 49880 writes
        /// -120.
        /// </summary>
        static int Offset(long value, long observed)
        {
            long delta = value - observed;
            if (delta < -65535L || delta > 65535L) throw new ArgumentException("clock offset");
            return (int)delta;
        }

        /// <summary>
        /// Writes 13 bytes: the render offset, the kind byte and both sample offsets; sample roots
        /// are not sent.
        /// </summary>
        static void Endpoint(BinaryWriter writer, Canonical.Frame frame, long observed)
        {
            if (frame == null || !frame.Provable || frame.Kind > 2 || frame.A == null || frame.B == null) throw new ArgumentException("frame");
            if (Vector3.Distance(Canonical.Evaluate(frame.Kind, frame.RenderAt, frame.A, frame.B), frame.Root) > 0.0005f)
                throw new ArgumentException("root parity");
            writer.Write(Offset(frame.RenderAt, observed));
            writer.Write(frame.Kind);
            writer.Write(Offset(frame.A.At, observed));
            writer.Write(Offset(frame.B.At, observed));
        }

        public static byte[] Encode(System.Collections.Generic.IList<Row> rows, long observed, long previousObserved, float alpha, bool swept)
        {
            if (!Canonical.Enabled || rows == null || rows.Count < 1 || rows.Count > 32 || observed <= 0 || Single.IsNaN(alpha) || Single.IsInfinity(alpha)) return null;
            // Swept batches need 0 < previousObserved < observed, a gap of at most 150 and alpha
            // in [0,1]; single batches need previousObserved equal to observed and alpha exactly
            // 1.
            if (swept ? previousObserved <= 0 || previousObserved >= observed || observed - previousObserved > 150 || alpha < 0f || alpha > 1f : previousObserved != observed || alpha != 1f) return null;
            try
            {
                // The 28-byte header is magic, mode, count, a zero ushort, both observed times and
                // alpha.
                using (MemoryStream stream = new MemoryStream()) using (BinaryWriter writer = new BinaryWriter(stream))
                {
                    writer.Write(0x34425743u); // "CWB4"
                    writer.Write((byte)(swept ? 1 : 0));
                    writer.Write((byte)rows.Count);
                    writer.Write((ushort)0);
                    writer.Write(observed);
                    writer.Write(previousObserved);
                    writer.Write(alpha);
                    System.Collections.Generic.HashSet<int> actors = new System.Collections.Generic.HashSet<int>();
                    foreach (Row row in rows)
                    {
                        // Actors must be positive and unique, and each Frame must carry the row's
                        // spawn; swept rows also need Previous.
                        if (row == null || row.Actor <= 0 || row.LocalSpawn <= 0 || !actors.Add(row.Actor) ||
                            row.Current == null || row.Current.Spawn != row.LocalSpawn ||
                            (swept && (row.Previous == null || row.Previous.Spawn != row.LocalSpawn))) return null;
                        writer.Write(row.Actor);
                        writer.Write(row.LocalSpawn);
                        Endpoint(writer, row.Current, observed);
                        if (swept) Endpoint(writer, row.Previous, observed);
                    }
                    return stream.ToArray();
                }
            }
            catch { return null; }
        }
    }
}
