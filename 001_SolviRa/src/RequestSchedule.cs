using System;

namespace SolviRa
{
    // The network cadence is independent of frame rate and calendar: first use is prompt, a duplicate
    // probe is suppressed, and only one request can mutate account state at a time.
    internal sealed class RequestSchedule
    {
        internal float Next;
        internal float Earliest;
        internal int Failures;
        internal bool InFlight;

        internal void Reset()
        {
            Next = Earliest = 0;
            Failures = 0;
            InFlight = false;
        }

        internal bool Ready(float now, bool requested, bool selected)
        {
            return !InFlight && now >= Earliest && (requested || selected && now >= Next);
        }

        internal void Start(float now)
        {
            InFlight = true;
            Earliest = now + 1;
        }

        internal void Finish(float now, bool success)
        {
            InFlight = false;
            Failures = success ? 0 : Math.Min(Failures + 1, 6);
            var wait = success ? 30f : Math.Min(30f, 1 << Math.Min(Failures - 1, 5));
            Next = now + wait;
            Earliest = Math.Max(Earliest, now + (success ? 0f : 1f));
        }
    }
}
