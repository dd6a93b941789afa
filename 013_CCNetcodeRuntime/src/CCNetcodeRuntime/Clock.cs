using System;
using System.Diagnostics;

namespace CCNetcodeRuntime
{
    // The server clock as the game's time sync sees it. Every sync passes
    // Adjust: the first of a battle is taken as it is; a later one that moves
    // the offset by more than JumpMs is a jump. With clock correction on, a lone
    // jump is refused (the clock keeps running on the old offset) and only a
    // second sync that agrees with it is taken.
    public static class Clock
    {
        private const long JumpMs = 250;

        public static int Jumps, Rejects;
        public static long LastStepMs;
        public static bool Settled;

        private static readonly Stopwatch Local = Stopwatch.StartNew();
        private static long _offset, _refused;
        private static bool _hasRefused;

        public static void OnBattleScene()
        {
            Settled = false;
            _hasRefused = false;
        }

        public static long ServerNowMs()
        {
            return Settled ? Local.ElapsedMilliseconds + _offset : 0L;
        }

        public static long Adjust(long serverTime)
        {
            long now = Local.ElapsedMilliseconds, offset = serverTime - now;
            if (!Settled)
            {
                _offset = offset;
                Settled = true;
                LastStepMs = 0;
                return serverTime;
            }
            long step = offset - _offset;
            if (Math.Abs(step) > JumpMs)
            {
                bool confirmed = _hasRefused && Math.Abs(offset - _refused) <= JumpMs;
                if (Config.ClockCorrection && !confirmed)
                {
                    Rejects++;
                    _refused = offset;
                    _hasRefused = true;
                    return now + _offset;
                }
                Jumps++;
            }
            _hasRefused = false;
            LastStepMs = step;
            _offset = offset;
            return serverTime;
        }
    }
}
