/*
 * Decides, one frame at a time, which repair step a dead local player's respawn needs, based on
 * the death flag, a numeric player state, the clock and a blocked flag. ObserveRequest records
 * each outgoing spawn request and opens a pending window. Tick then compares the time since death
 * and since the last request against the constants below and returns a RespawnFlowAction for the
 * caller to carry out. Death, pending and retry state persist between Tick calls and are cleared
 * when the player is no longer dead, or by Reset. All times are seconds on whatever clock the
 * caller passes, so ObserveRequest and Tick must be fed from the same clock.
 */
namespace CCRespawnLifecycleRuntime
{
    public sealed class RespawnFlow
    {
        public const int MaxAttempts = 3;
        public const float RetryIntervalSeconds = 1.5f;
        public const float PendingTimeoutSeconds = 6f;
        public const float DeathFlowKickSeconds = 0.25f;
        public const float ReadyGraceSeconds = 0.35f;

        private bool deathObserved;
        private float deathObservedAt;
        /// <summary>
        /// Starts far in the past so the first StartDeathFlow kick is not held back by the
        /// one-second spacing in Tick.
        /// </summary>
        private float lastDeathFlowKickAt = -999f;
        private bool pending;
        private float pendingSince;
        private float lastAttemptAt;
        private int attempts;
        /// <summary>
        /// -1 means no team; the controller's RetryRequest skips sending while this is negative.
        /// </summary>
        private int team = -1;
        /// <summary>
        /// Increases once per observed death and is never reset, so callers can tell successive
        /// deaths apart in logs.
        /// </summary>
        private int generation;

        public bool Pending { get { return pending; } }
        public int Attempts { get { return attempts; } }
        public int Team { get { return team; } }
        public int Generation { get { return generation; } }

        public float DeathAge(float now)
        {
            return deathObserved ? (now - deathObservedAt) : 0f;
        }

        public static bool TeamSelectionBlocked(int gameMode, int team, bool showSelectTeam)
        {
            return showSelectTeam || TeamSelectionRequired(gameMode, team, false);
        }

        /// <summary>
        /// Only modes 2, 4 and 8 require a team; guests never do, and any team of zero or more
        /// counts as chosen.
        /// </summary>
        public static bool TeamSelectionRequired(int gameMode, int team, bool guest)
        {
            bool teamMode = gameMode == 2 || gameMode == 4 || gameMode == 8;
            return !guest && teamMode && team < 0;
        }

        /// <summary>
        /// The first request after a clear opens the pending window and restarts the count, so
        /// attempts includes that first request: after three observed requests, Tick stops offering
        /// retries.
        /// </summary>
        public void ObserveRequest(float now, int requestedTeam)
        {
            if (!pending)
            {
                pending = true;
                pendingSince = now;
                attempts = 0;
            }
            attempts++;
            lastAttemptAt = now;
            team = requestedTeam;
        }

        /// <summary>
        /// Tick never changes attempts or lastAttemptAt; they advance only through ObserveRequest.
        /// </summary>
        public RespawnFlowAction Tick(bool dead, int playerState, float now, float respawnDelay, bool blocked)
        {
            if (!dead)
            {
                Reset();
                return RespawnFlowAction.None;
            }

            // Records the death time only on the first dead tick, so every age below is measured
            // from that moment until Reset.
            if (!deathObserved)
            {
                deathObserved = true;
                deathObservedAt = now;
                generation++;
            }

            if (blocked)
            {
                return RespawnFlowAction.None;
            }

            float age = now - deathObservedAt;
            // Example: a respawnDelay of 3 gives 3.35 seconds; a delay of 0 or 45 falls back to 6
            // and gives 6.35.
            float delay = NormalizeDelay(respawnDelay) + ReadyGraceSeconds;

            // A player still in the alive state a quarter second after death is kicked into the
            // death flow, at most once per second.
            if (playerState == CombatPlayer.MainAlive && age >= DeathFlowKickSeconds
                && now - lastDeathFlowKickAt >= 1f)
            {
                lastDeathFlowKickAt = now;
                return RespawnFlowAction.StartDeathFlow;
            }

            if (playerState == CombatPlayer.MainDead && age >= delay)
            {
                return RespawnFlowAction.SetDeadReady;
            }

            // Once the state is DeadReady the flow only waits; a stale pending request is dropped
            // after the timeout without returning any action.
            if (playerState == CombatPlayer.DeadReady)
            {
                if (pending && now - pendingSince >= PendingTimeoutSeconds)
                {
                    ClearPending();
                }
                return RespawnFlowAction.None;
            }

            // Any other state value yields no action.
            if (playerState != CombatPlayer.Idle)
            {
                return RespawnFlowAction.None;
            }

            if (!pending)
            {
                return age >= delay
                    ? RespawnFlowAction.SetDeadReady
                    : RespawnFlowAction.None;
            }

            // Example: a request at 10.0 with one attempt, ticked at 11.5, returns RetryRequest;
            // with pendingSince 10.0 and three attempts, a tick at 16.0 clears pending and returns
            // ReopenManualRespawn.
            if (attempts < MaxAttempts && now - lastAttemptAt >= RetryIntervalSeconds)
            {
                return RespawnFlowAction.RetryRequest;
            }

            if (attempts >= MaxAttempts && now - pendingSince >= PendingTimeoutSeconds)
            {
                ClearPending();
                return RespawnFlowAction.ReopenManualRespawn;
            }

            return RespawnFlowAction.None;
        }

        public void Reset()
        {
            deathObserved = false;
            deathObservedAt = 0f;
            lastDeathFlowKickAt = -999f;
            ClearPending();
        }

        private void ClearPending()
        {
            pending = false;
            pendingSince = 0f;
            lastAttemptAt = 0f;
            attempts = 0;
            team = -1;
        }

        private static float NormalizeDelay(float value)
        {
            // Accepts only delays strictly between 0 and 30 seconds; anything else becomes 6.
            return value > 0f && value < 30f ? value : 6f;
        }
    }

    internal static class CombatPlayer
    {
        public const int Idle = 0;
        public const int MainDead = 1;
        public const int DeadReady = 2;
        public const int SpawnRequested = 3;
        public const int RequestTimedOut = 4;
        public const int MainAlive = 5;
        public const int RequestProcessing = 6;
        public const int Locked = 7;
    }

    public enum RespawnFlowAction
    {
        None,
        StartDeathFlow,
        SetDeadReady,
        RetryRequest,
        ReopenManualRespawn
    }
}
