/*
 * Coordinates a client-side reload of the shot controller's current weapon, reaching all game code
 * through reflection. The hook methods share one PendingReloadIntent that binds controller,
 * weapon, index and type to an operation id written into the outgoing reload payload and matched
 * against responses. Update drives that intent each frame, dropping it on timeout, death, weapon
 * switch or full ammo, and otherwise calling the game's Reload or sending the packet, with at most
 * two sends. Markers in suspendedVisuals replay launcher reload animations interrupted by a weapon
 * switch once that weapon returns. Every decision is logged to a size-capped file.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace CCWeaponTransportRuntime
{
    /// <summary>
    /// A MonoBehaviour, so Unity calls Awake once and Update every frame, while the internal
    /// methods are the entry points for reload hooks. It holds at most one pending reload intent at
    /// a time, plus any number of suspended visual markers keyed by weapon index.
    /// </summary>
    internal sealed class ReloadCoordinator : MonoBehaviour
    {
        /// <summary>
        /// Payload keys for the operation id and its status. PrepareReloadPacket writes them as
        /// byte keys, and RemoveKey and ReadInt check the byte form first and then the int form.
        /// </summary>
        private const int OperationIdKey = 252;
        private const int OperationStatusKey = 253;

        /// <summary>
        /// Status values read from key 253. Complete, cancelled and rejected are terminal and clear
        /// the matching pending intent or suspended marker, while accepted and progress only
        /// acknowledge. ShouldProcessReloadResponse treats only the range 1 to 5 as carrying an
        /// operation identity.
        /// </summary>
        private const int StatusAccepted = 1;
        private const int StatusProgress = 2;
        private const int StatusComplete = 3;
        private const int StatusCancelled = 4;
        private const int StatusRejected = 5;

        /// <summary>
        /// Compared against the CalcMode result and the weapon Type getter. Only the two launcher
        /// types qualify for the complex launcher visual replay.
        /// </summary>
        private const int WeaponModeChanging = 0;
        private const int WeaponModeShooting = 2;
        private const int RocketLauncherWeaponType = 8;
        private const int GrenadeLauncherWeaponType = 9;

        /// <summary>
        /// Seconds of realtimeSinceStartup. Update waits 0.05 s after an intent before calling the
        /// game's Reload, and 0.15 s before sending the packet directly when CalcMode returns 3.
        /// </summary>
        private const float DeferredOriginalDelay = 0.05f;
        private const float DirectInsuranceDelay = 0.15f;
        /// <summary>
        /// The auto-launcher replay fires 0.02 s after the intent when CalcMode reports shooting,
        /// and 0.24 s otherwise. Suspended replays also use 0.24 s. Either kind is abandoned if the
        /// weapon is still not visible 0.75 s after scheduling.
        /// </summary>
        private const float AutoShootingVisualReplayDelay = 0.02f;
        private const float AutoChangingVisualReplayDelay = 0.24f;
        private const float AutoChangingVisualReplayDeadline = 0.75f;
        /// <summary>
        /// Any intent older than 20 s is dropped by Update, whether or not it was acknowledged.
        /// </summary>
        private const float IntentTimeout = 20.0f;
        /// <summary>
        /// Counts every send, including the first. With RetryDelay, the second send comes no sooner
        /// than 0.4 s after the first, and a third is never made.
        /// </summary>
        private const int MaxTransportSendAttempts = 2;
        /// <summary>
        /// Log refuses any line that would push the running total past this value. At startup,
        /// RotateLogIfNeeded moves a log larger than half of it to a .old file.
        /// </summary>
        private const long MaxLogBytes = 4194304; // 4 MiB, enough for several deployment sessions.

        /// <summary>
        /// The single in-flight reload for the current weapon, or null when nothing is being
        /// coordinated. A reload on a different weapon or controller replaces it rather than
        /// merging into it.
        /// </summary>
        private PendingReloadIntent pending;
        /// <summary>
        /// Maps a weapon index (a boxed int) to a SuspendedReloadVisual, holding at most one marker
        /// per index. RemoveSuspendedVisual deletes an entry only if the stored marker is the exact
        /// instance it was given.
        /// </summary>
        private readonly Hashtable suspendedVisuals = new Hashtable();
        /// <summary>
        /// Cached reflection handles. Most are filled by EnsureReflection from the first controller
        /// and weapon seen. The shot controller instance getter, IsDead getter, playerID field and
        /// animator reload overload are resolved lazily by the methods that use them.
        /// </summary>
        private MethodInfo currentWeaponGetter;
        private MethodInfo shotControllerInstanceGetter;
        private MethodInfo reloadMethod;
        private MethodInfo networkManagerGetter;
        private MethodInfo sendReloadMethod;
        private MethodInfo canReloadMethod;
        private MethodInfo calcModeMethod;
        private MethodInfo weaponTypeGetter;
        private MethodInfo weaponIndexGetter;
        private MethodInfo loadedAmmoGetter;
        private MethodInfo ammoReserveGetter;
        private MethodInfo maxLoadedAmmoGetter;
        private MethodInfo weaponTransformGetter;
        private MethodInfo complexReloadGetter;
        private MethodInfo systemNameGetter;
        private MethodInfo actorAnimatorReloadMethod;
        private MethodInfo localPlayerGetter;
        private MethodInfo isDeadGetter;
        private FieldInfo localPlayerIdField;
        /// <summary>
        /// Becomes true only when every handle the gate and the retry need has been found. Until
        /// then, EnsureReflection repeats the lookup on each call, and reflectionFailureLogged
        /// limits the failure message to one line.
        /// </summary>
        private bool reflectionReady;
        private bool reflectionFailureLogged;
        /// <summary>
        /// Raised only for the duration of a reflective call. invokingOriginal lets the game's own
        /// Reload pass ShouldProcessReloadIntent and makes ObserveReloadIntent ignore it.
        /// invokingPacketRetry tells PrepareReloadPacket that the packet being built belongs to the
        /// existing intent.
        /// </summary>
        private bool invokingOriginal;
        private bool invokingPacketRetry;
        /// <summary>
        /// Holds the last issued operation id. NextOperationId increments it and wraps it back to
        /// 1, so issued ids are always positive.
        /// </summary>
        private int operationCounter;
        private string logPath;
        /// <summary>
        /// Bytes written to logPath, starting from the file's size at startup. logLimitReached
        /// latches once a line would exceed MaxLogBytes, and stays set for the session.
        /// </summary>
        private long logBytes;
        private bool logLimitReached;

        private void Awake()
        {
            // Seeds the operation counter from TickCount so ids from separate sessions are
            // unlikely to restart at the same value. Math.Abs(int.MinValue) would throw, hence
            // that special case. For example, a seed of -1234 gives 1234, and the first id issued
            // is 1235.
            int seed = Environment.TickCount;
            operationCounter = seed == int.MinValue ? 1 : Math.Abs(seed);
            if (operationCounter == 0)
            {
                operationCounter = 1;
            }

            // Application.dataPath is the game's data folder. The size is read after rotation, so
            // a file just moved to .old counts as zero bytes.
            logPath = Path.Combine(Application.dataPath, "cc_weapon_transport.log");
            RotateLogIfNeeded();
            try
            {
                logBytes = File.Exists(logPath)
                    ? new FileInfo(logPath).Length
                    : 0;
            }
            catch
            {
                // If the size cannot be read, counting starts from zero, so the cap applies only
                // to lines written in this session.
                logBytes = 0;
            }
            Log("runtime loaded version=10 mode=current-weapon-bound+lifecycle-gate+control-ack-gate+retry400ms+complex-launcher-auto-visual-replay+suspended-launcher-return-replay+animation-stop-queue-replace+destroyed-object-guard+hard-log-cap");
        }

        /// <summary>
        /// Records a reload request for the weapon, with manual true for a player-initiated reload.
        /// Only the controller's current weapon is accepted, and a request for any other weapon
        /// drops a pending intent bound to that weapon. Exceptions are logged and never rethrown.
        /// </summary>
        internal void ObserveReloadIntent(object shotController, object weapon, bool manual)
        {
            // Calls made while InvokeOriginalReload is running come from the game's own reload,
            // and must not create or refresh an intent.
            if (invokingOriginal || shotController == null || weapon == null)
            {
                return;
            }

            try
            {
                // Without the reflection handles nothing can be checked, so the request is
                // ignored.
                if (!EnsureReflection(shotController, weapon))
                {
                    return;
                }

                // Death discards both the pending intent and every suspended visual marker.
                if (IsLocalPlayerDead(shotController))
                {
                    ClearReloadStateForDeath();
                    return;
                }

                // The weapon argument must be the very object the controller currently holds; a
                // different instance is rejected even if it describes the same weapon.
                object activeWeapon = Invoke(currentWeaponGetter, shotController);
                if (activeWeapon == null || !object.ReferenceEquals(activeWeapon, weapon))
                {
                    // Only a pending intent bound to this exact weapon is cleared. A pending
                    // intent on the real current weapon survives.
                    if (pending != null && object.ReferenceEquals(pending.Weapon, weapon))
                    {
                        ClearPending("intent-not-current");
                    }
                    Log("intent ignored non-current index=" +
                        InvokeInt(weaponIndexGetter, weapon, -1));
                    return;
                }

                // Keeps the previous reference so that a freshly created intent can be told apart
                // from a refreshed one.
                PendingReloadIntent before = pending;
                bool accepted = TryCreatePending(
                    shotController,
                    activeWeapon,
                    manual,
                    "intent");
                // A reload on a weapon that has a suspended marker takes that marker over. The
                // marker stops being away or scheduled, so the live operation owns the animation
                // instead of a replay.
                if (accepted && pending != null)
                {
                    CoverSuspendedVisualWithPending(pending, "manual-intent");
                }
                // The allowance is armed only when this call created a new intent. Refreshing an
                // existing intent leaves its allowance state as it was.
                if (accepted
                    && manual
                    && pending != null
                    && !object.ReferenceEquals(before, pending))
                {
                    // A one-shot allowance is addressed to the next prefix
                    // invocation by this exact manager method. If a native
                    // intent replaces the operation before that original
                    // invocation is observed, consuming the allowance
                    // would strand its HUD/action tail.
                    pending.ManualOriginalAllowance = true;
                    Log("lifecycle allowance armed reason=new-manual " +
                        pending.Describe());
                }
            }
            catch (Exception ex)
            {
                Log("intent error=" + ex);
            }
        }

        /// <summary>
        /// Gate for the game's own reload lifecycle: true lets it run and false suppresses it. It
        /// passes the native request that creates a new intent, any call raised inside
        /// InvokeOriginalReload, and one call that consumes a manual allowance. Later native
        /// repeats for the same operation are suppressed, so only one reload chain runs. Null
        /// arguments return false.
        /// </summary>
        internal bool ShouldProcessReloadIntent(object shotController, object weapon)
        {
            if (shotController == null || weapon == null)
            {
                return false;
            }

            try
            {
                // Without reflection the gate cannot judge anything, so the game proceeds as if
                // unhooked.
                if (!EnsureReflection(shotController, weapon))
                {
                    return true;
                }

                if (IsLocalPlayerDead(shotController))
                {
                    ClearReloadStateForDeath();
                    return false;
                }

                object activeWeapon = Invoke(currentWeaponGetter, shotController);
                if (activeWeapon == null || !object.ReferenceEquals(activeWeapon, weapon))
                {
                    Log("lifecycle suppressed reason=non-current index=" +
                        InvokeInt(weaponIndexGetter, weapon, -1));
                    return false;
                }

                // A call nested inside InvokeOriginalReload is the deliberate reload from Update,
                // and always passes.
                if (invokingOriginal)
                {
                    Log("lifecycle allowed reason=insurance " +
                        (pending == null ? "pending=null" : pending.Describe()));
                    return true;
                }

                PendingReloadIntent before = pending;
                // TryCreatePending either refreshes the existing intent for this weapon or
                // replaces it. False means the weapon cannot reload now: it is full, has no
                // reserve, is an excluded type, or a read failed.
                if (!TryCreatePending(shotController, activeWeapon, false, "native"))
                {
                    Log("lifecycle suppressed reason=not-reloadable");
                    return false;
                }
                CoverSuspendedVisualWithPending(pending, "native-intent");

                // A different reference means TryCreatePending built a new intent, so this native
                // request is what starts the operation.
                if (!object.ReferenceEquals(before, pending))
                {
                    Log("lifecycle allowed reason=new-native " + pending.Describe());
                    return true;
                }
                // The manual allowance is one-shot. Marking it consumed here means the next native
                // repeat for this operation is suppressed.
                if (pending.ManualOriginalAllowance)
                {
                    pending.ManualOriginalAllowance = false;
                    pending.ManualOriginalAllowanceConsumed = true;
                    Log("lifecycle allowed reason=manual-one-shot " + pending.Describe());
                    return true;
                }

                Log("lifecycle suppressed reason=existing-operation " +
                    pending.Describe());
                return false;
            }
            catch (Exception ex)
            {
                Log("lifecycle gate error=" + ex);
                // Keep gameplay flowing when Unity object state is unreadable;
                // the game still guards against a missing weapon.
                return true;
            }
        }

        /// <summary>
        /// Runs while an outgoing reload payload is being built; returning false suppresses the
        /// send. It stamps the weapon type, the one-based index and the operation id. It rebinds or
        /// creates the intent for the controller's live current weapon, enforces the two-send limit
        /// and the retry backoff, and records the send time. Any exception also suppresses the
        /// packet.
        /// </summary>
        internal bool PrepareReloadPacket(Hashtable payload)
        {
            if (payload == null)
            {
                return false;
            }

            try
            {
                // An operation id already in the payload is removed first, so a suppressed path
                // never leaves a stale id in place.
                RemoveKey(payload, OperationIdKey);

                object activeController = GetActiveShotController();
                if (activeController == null)
                {
                    ClearPending("no-active-controller");
                    Log("packet suppressed reason=no-active-controller");
                    return false;
                }

                // Falls back to a direct lookup when reflection is not yet initialised, because
                // EnsureReflection needs a weapon instance first.
                MethodInfo currentGetter = currentWeaponGetter ?? FindMethod(
                    activeController.GetType(),
                    "get_CurrentWeapon",
                    false,
                    0);
                object activeWeapon = Invoke(currentGetter, activeController);
                // EnsureReflection runs only once a weapon has been obtained; if it fails, the
                // packet is dropped together with any intent.
                if (activeWeapon == null || !EnsureReflection(activeController, activeWeapon))
                {
                    ClearPending("no-current-weapon");
                    Log("packet suppressed reason=no-current-weapon");
                    return false;
                }

                if (IsLocalPlayerDead(activeController))
                {
                    ClearReloadStateForDeath();
                    Log("packet suppressed reason=death");
                    return false;
                }

                object activeTypeObject = Invoke(weaponTypeGetter, activeWeapon);
                int activeType = ConvertToInt(activeTypeObject, -1);
                int activeIndex = InvokeInt(weaponIndexGetter, activeWeapon, -1);
                // A null type object or a negative value means a getter failed (ConvertToInt falls
                // back to -1), so nothing valid can be sent.
                if (activeTypeObject == null || activeType < 0 || activeIndex < 0)
                {
                    ClearPending("invalid-current-weapon");
                    Log("packet suppressed reason=invalid-current-weapon index=" +
                        activeIndex + " type=" + activeType);
                    return false;
                }

                // The index is sent one-based, so runtime index 0 goes out as 1. OnReloadResponse
                // therefore compares responseIndex against pending.Index + 1.
                payload[(byte)89] = activeTypeObject;                // EvoteKey.Weapon
                payload[(byte)78] =
                    activeIndex + 1;  // Runtime WeaponIndex, not list-tail WeaponSlot.
                // Deliberately do not include EvoteKey.AmmoCount: current game
                // semantics treat it as per-clip, not total reserve.

                if (pending != null &&
                    (!object.ReferenceEquals(pending.Controller, activeController) ||
                     !object.ReferenceEquals(pending.Weapon, activeWeapon) ||
                     pending.Index != activeIndex ||
                     pending.Type != activeType))
                {
                    // A pending intent bound to another controller, weapon, index or type no
                    // longer describes what is being sent. If it was already sent, its launcher
                    // visual is suspended before it is dropped. A retry was meant for that old
                    // intent, so during a retry the packet is suppressed instead of being rebound.
                    SuspendPendingVisualOnAway(activeWeapon, "packet-current-mismatch");
                    ClearPending("packet-current-mismatch");
                    if (invokingPacketRetry)
                    {
                        Log("packet suppressed reason=stale-retry index=" +
                            activeIndex + " type=" + activeType);
                        return false;
                    }
                }

                // With no surviving intent, the packet creates one itself with source "packet". If
                // the weapon is full, has no reserve or is excluded, the send is blocked.
                if (pending == null && !TryCreatePending(
                    activeController,
                    activeWeapon,
                    false,
                    "packet"))
                {
                    Log("packet suppressed reason=not-reloadable index=" +
                        activeIndex + " type=" + activeType);
                    return false;
                }

                // A direct packet means the reload is already under way. An unused manual
                // allowance is therefore spent here, and cannot later let a second native reload
                // through.
                if (pending.ManualOriginalAllowance)
                {
                    pending.ManualOriginalAllowance = false;
                    pending.ManualOriginalAllowanceConsumed = true;
                    Log("lifecycle allowance cleared reason=direct-packet " +
                        pending.Describe());
                }

                float now = Time.realtimeSinceStartup;
                // Once any matching response has arrived, further sends for this operation are
                // suppressed.
                if (pending.Acknowledged)
                {
                    Log("packet suppressed reason=already-acknowledged " + pending.Describe());
                    return false;
                }
                if (pending.SendAttempts >= MaxTransportSendAttempts)
                {
                    Log("packet suppressed reason=attempt-limit " + pending.Describe());
                    return false;
                }
                // Example: a first send at t=10.0 sets NextRetryAt to 10.4. A native packet at
                // 10.2 is then suppressed, one at 10.5 becomes attempt 2, and after that the
                // attempt limit blocks every further send.
                if (pending.SendAttempts > 0 && now < pending.NextRetryAt)
                {
                    Log("packet suppressed reason=retry-backoff " + pending.Describe());
                    return false;
                }

                // The id is assigned on the first send and kept for the retry, so both sends carry
                // the same id and responses to either one match pending.OperationId.
                if (pending.OperationId <= 0)
                {
                    pending.OperationId = NextOperationId();
                }
                // A suspended marker for this weapon adopts the id, so a terminal response for
                // this operation also clears the marker.
                BindSuspendedVisualOperation(pending);
                // Written under the byte key, which is the form ReadInt and RemoveKey check first.
                payload[(byte)OperationIdKey] = pending.OperationId;
                pending.SendAttempts++;
                pending.LastSendAt = now;
                // RetryDelay(1) is 0.4 s and any later attempt is 4 s. Because of the two-send
                // cap, the 4 s value is set only after the final send.
                pending.NextRetryAt = now + RetryDelay(pending.SendAttempts);
                Log("packet ready op=" + pending.OperationId +
                    " attempt=" + pending.SendAttempts +
                    " retry=" + Bool(invokingPacketRetry) +
                    " index=" + activeIndex + " slot=" + (activeIndex + 1) + " type=" + activeType);
                return true;
            }
            catch (Exception ex)
            {
                Log("prepare error=" + ex);
                return false;
            }
        }

        /// <summary>
        /// Reacts to a switch to the given slot. The pending intent is dropped if the controller or
        /// current weapon no longer matches it, and an already-sent launcher reload is suspended
        /// first. Each suspended marker then becomes away, covered, or scheduled for replay. The
        /// slot appears only in log reasons.
        /// </summary>
        internal void ObserveWeaponChange(object shotController, int slot)
        {
            // There is nothing to reconcile when there is neither an intent nor a suspended
            // marker.
            if (shotController == null ||
                pending == null && suspendedVisuals.Count == 0)
            {
                return;
            }

            try
            {
                if (pending != null &&
                    !object.ReferenceEquals(pending.Controller, shotController))
                {
                    ClearPending("controller-change");
                }

                if (IsLocalPlayerDead(shotController))
                {
                    ClearReloadStateForDeath();
                    return;
                }

                // Uses the same fallback lookup as PrepareReloadPacket, since a switch can happen
                // before any reflection setup.
                MethodInfo getter = currentWeaponGetter ?? FindMethod(
                    shotController.GetType(),
                    "get_CurrentWeapon",
                    false,
                    0);
                object activeWeapon = Invoke(getter, shotController);
                if (pending != null &&
                    (activeWeapon == null || !object.ReferenceEquals(activeWeapon, pending.Weapon)))
                {
                    // Suspension must come before ClearPending, because SuspendPendingVisualOnAway
                    // reads the intent that is about to be dropped.
                    SuspendPendingVisualOnAway(
                        activeWeapon,
                        "weapon-change:" + slot);
                    ClearPending("weapon-change:" + slot);
                }
                ObserveSuspendedVisualsAfterWeaponChange(
                    shotController,
                    activeWeapon,
                    slot,
                    Time.realtimeSinceStartup);
            }
            catch (Exception ex)
            {
                Log("weapon-change error=" + ex);
                // On error, the intent is dropped rather than steering a reload for an unknown
                // weapon. Suspended markers are left for UpdateSuspendedVisuals to validate.
                ClearPending("weapon-change-error");
            }
        }

        /// <summary>
        /// Applies a reload response for the given actor to the pending intent. If the local player
        /// id is known, responses from other actors are ignored. A response with a different
        /// operation id is ignored, and an id-less response can clear the intent only through
        /// observed ammo progress. A matching response acknowledges the intent, and ends it on a
        /// terminal status or on ammo progress.
        /// </summary>
        internal void OnReloadResponse(int actorId, Hashtable payload)
        {
            if (payload == null)
            {
                return;
            }

            try
            {
                // Suspended markers are checked first and independently of the pending intent, so
                // a terminal status can clear a marker whose operation is no longer pending.
                ObserveSuspendedVisualTerminal(actorId, payload);
                if (pending == null)
                {
                    return;
                }

                // When the player id cannot be read (-1), responses from every actor are accepted.
                int localActorId = GetLocalActorId(pending.Controller, -1);
                if (localActorId >= 0 && actorId != localActorId)
                {
                    return;
                }

                // Missing keys give -1 for id, index and ammo and 0 for status; status 0 is
                // handled as a status-free legacy response below.
                int operationId = ReadInt(payload, OperationIdKey, -1);
                int status = ReadInt(payload, OperationStatusKey, 0);
                int responseIndex = ReadInt(payload, 78, -1);
                int responseLoaded = ReadInt(payload, 81, -1);
                int responseReserve = ReadInt(payload, 80, -1);
                // An intent that was never sent has OperationId 0 and can never match, so only
                // id-less responses can reach it.
                bool operationMatches = pending.OperationId > 0 &&
                    operationId == pending.OperationId;
                if (operationId > 0 && !operationMatches)
                {
                    // A still-open superseded operation can receive late
                    // progress. It must not clear a newer reload or its HUD.
                    return;
                }

                if (!operationMatches)
                {
                    // Native pre-op responses are id-less compatibility data.
                    // Only clean progress from the current weapon may clear an
                    // operation bound to an older native packet; terminal
                    // statuses cannot be attributed to another operation.
                    if (status != 0 ||
                        (responseIndex >= 0 &&
                         pending.Index >= 0 &&
                         responseIndex != pending.Index + 1))
                    {
                        return;
                    }

                    // Progress is proven when the loaded count rose or the reserve fell since the
                    // intent was created. For example, with an initial 2/30, a response of 3/29
                    // clears the intent, while 2/30 leaves it pending.
                    bool observedLegacyLoadCycle = responseLoaded >= 0 &&
                        responseReserve >= 0 &&
                        (responseLoaded > pending.InitialLoaded ||
                         responseReserve < pending.InitialReserve);
                    if (observedLegacyLoadCycle)
                    {
                        Log("legacy ammo progress actor=" + actorId +
                            " index=" + responseIndex +
                            " ammo=" + responseLoaded + "/" + responseReserve +
                            " pending=" + pending.Describe());
                        ClearPending("legacy-ammo-progress");
                    }
                    return;
                }

                // Any matching response, even a rejection, stops Update from sending a retry.
                pending.Acknowledged = true;

                // Logging only when the status or ammo changes keeps repeated progress packets out
                // of the capped log. The initial -2 values ensure the first response is always
                // logged.
                if (status != 0 ||
                    responseLoaded != pending.LastResponseLoaded ||
                    responseReserve != pending.LastResponseReserve)
                {
                    Log("response actor=" + actorId +
                        " op=" + operationId +
                        " status=" + status +
                        " index=" + responseIndex +
                        " ammo=" + responseLoaded + "/" + responseReserve +
                        " pending=" + pending.Describe());
                }
                pending.LastResponseLoaded = responseLoaded;
                pending.LastResponseReserve = responseReserve;

                // Complete, cancelled and rejected each end the operation.
                if (status == StatusComplete ||
                    status == StatusCancelled ||
                    status == StatusRejected)
                {
                    ClearPending("terminal-status:" + status);
                    return;
                }

                // Status 0 with a matching id still counts as progress when ammo moved relative to
                // the initial snapshot, using the same rule as the legacy branch.
                bool observedCompletedLoadCycle = status == 0 &&
                    responseLoaded >= 0 &&
                    responseReserve >= 0 &&
                    (responseLoaded > pending.InitialLoaded ||
                     responseReserve < pending.InitialReserve);
                if (observedCompletedLoadCycle)
                {
                    ClearPending("operation-ammo-progress");
                    return;
                }

                // Accepted/progress are control-only. They must not revoke the
                // ammo gate: Unity may have completed the bolt cycle before
                // this delayed control packet arrives.
                if (status == StatusAccepted ||
                    status == StatusProgress)
                {
                    pending.Acknowledged = true;
                }
            }
            catch (Exception ex)
            {
                Log("response error=" + ex);
            }
        }

        /// <summary>
        /// Decides whether the game should apply a reload response, after OnReloadResponse has
        /// updated internal state. Responses without an id, or without a status from 1 to 5, always
        /// pass. Responses with both pass only when they report progress or completion and carry
        /// both ammo counts, so accepted, cancelled and rejected control packets stop here.
        /// </summary>
        internal bool ShouldProcessReloadResponse(int actorId, Hashtable payload)
        {
            // A null payload is passed through untouched for the game to handle.
            if (payload == null)
            {
                return true;
            }

            // The values are read before OnReloadResponse runs, and that call is made for every
            // payload, including ones that will then be gated.
            int operationId = ReadInt(payload, OperationIdKey, -1);
            int status = ReadInt(payload, OperationStatusKey, 0);
            int responseLoaded = ReadInt(payload, 81, -1);
            int responseReserve = ReadInt(payload, 80, -1);
            OnReloadResponse(actorId, payload);

            bool hasIdentity = operationId > 0 &&
                status >= StatusAccepted &&
                status <= StatusRejected;
            if (!hasIdentity)
            {
                // Pre-op native compatibility data has no operation identity.
                return true;
            }

            // Example: op 41 with status 2 and ammo 3/29 passes. Op 41 with status 1, or with
            // status 3 but no ammo keys, is logged as gated and returns false.
            bool observedLoadCycle = (status == StatusProgress ||
                    status == StatusComplete) &&
                responseLoaded >= 0 &&
                responseReserve >= 0;
            if (!observedLoadCycle)
            {
                Log("response gated actor=" + actorId +
                    " op=" + operationId +
                    " status=" + status +
                    " ammo=" + responseLoaded + "/" + responseReserve);
            }
            return observedLoadCycle;
        }

        /// <summary>
        /// Per-frame driver. Suspended visuals are advanced first in their own try, so a failure
        /// there cannot stop intent handling. The pending intent is then checked against timeout,
        /// controller, death, current weapon and ammo before the deferred original reload, the
        /// direct packet or the single retry is issued.
        /// </summary>
        private void Update()
        {
            float now = Time.realtimeSinceStartup;
            try
            {
                UpdateSuspendedVisuals(now);
            }
            catch (Exception ex)
            {
                // A failing marker pass drops every marker rather than hitting the same failure on
                // each frame.
                ClearSuspendedVisuals("update-error");
                Log("suspended visual update error=" + ex.GetType().Name +
                    ":" + ex.Message);
            }

            if (pending == null)
            {
                return;
            }

            try
            {
                // Measured from CreatedAt, not LastIntentAt, so repeated intents cannot keep an
                // operation alive past 20 s.
                if (now - pending.CreatedAt > IntentTimeout)
                {
                    ClearPending("timeout");
                    return;
                }

                object activeController = GetActiveShotController();
                // A destroyed Unity controller compares equal to null, so IsRuntimeObjectAlive
                // also catches a controller that has been torn down.
                if (!IsRuntimeObjectAlive(activeController) ||
                    !IsRuntimeObjectAlive(pending.Controller) ||
                    !object.ReferenceEquals(activeController, pending.Controller))
                {
                    ClearPending("controller-changed");
                    return;
                }

                if (IsLocalPlayerDead(pending.Controller))
                {
                    ClearReloadStateForDeath();
                    return;
                }

                // When the player has switched away, a sent launcher reload becomes a suspended
                // marker before the intent is cleared.
                object activeWeapon = Invoke(currentWeaponGetter, pending.Controller);
                if (activeWeapon == null || !object.ReferenceEquals(activeWeapon, pending.Weapon))
                {
                    SuspendPendingVisualOnAway(activeWeapon, "update-weapon-changed");
                    ClearPending("weapon-changed");
                    return;
                }

                // The auto-launcher replay is tried on every frame while the intent lives. It
                // checks ammo itself, so it runs before the ammo test below can clear the intent.
                TryRunAutoChangingVisualReplay(now, activeWeapon);

                int liveLoaded = InvokeInt(loadedAmmoGetter, pending.Weapon, -1);
                int liveReserve = InvokeInt(ammoReserveGetter, pending.Weapon, -1);
                int liveMaximum = InvokeInt(maxLoadedAmmoGetter, pending.Weapon, -1);
                // Stops when nothing is left to load: the reserve is empty, or the loaded count
                // has reached a known maximum.
                if (liveReserve <= 0 || (liveMaximum > 0 && liveLoaded >= liveMaximum))
                {
                    ClearPending("ammo-satisfied");
                    return;
                }

                // Before any send, the intent first gets a chance to go through the game's own
                // Reload once 0.05 s have passed.
                if (pending.SendAttempts == 0)
                {
                    if (now - pending.CreatedAt < DeferredOriginalDelay)
                    {
                        return;
                    }

                    // CalcMode is invoked before CanReload is asked, and invoked again below to
                    // read the mode when CanReload refuses.
                    Invoke(calcModeMethod, pending.Weapon);
                    bool canReload = InvokeBool(canReloadMethod, pending.Weapon, false);
                    // While CanReload stays true and nothing has been sent, InvokeOriginalReload
                    // is tried on every frame. The nested gate call passes because of the
                    // invokingOriginal flag.
                    if (canReload)
                    {
                        InvokeOriginalReload();
                        return;
                    }

                    int mode = ConvertToInt(Invoke(calcModeMethod, pending.Weapon), -1);
                    // When CanReload refuses, CalcMode returns 3, and at least 0.15 s have passed
                    // since the intent, the packet is sent directly through the network manager.
                    if (mode == 3 &&
                        now - pending.CreatedAt >= DirectInsuranceDelay)
                    {
                        InvokeReloadPacket();
                    }
                    return;
                }

                // After the first send, the single retry fires once the backoff has passed without
                // a matching response.
                if (!pending.Acknowledged &&
                    pending.SendAttempts < MaxTransportSendAttempts &&
                    now >= pending.NextRetryAt)
                {
                    InvokeReloadPacket();
                }
            }
            catch (Exception ex)
            {
                Log("update error=" + ex);
                // Any failure drops the intent, so a broken state is not retried on every frame.
                ClearPending("update-error");
            }
        }

        /// <summary>
        /// Calls the controller's one-argument Reload with the pending weapon while
        /// invokingOriginal is raised. The finally clears the flag even when the reflective call
        /// throws, and the exception then reaches the handler in Update.
        /// </summary>
        private void InvokeOriginalReload()
        {
            if (pending == null || reloadMethod == null)
            {
                return;
            }

            try
            {
                invokingOriginal = true;
                Log("invoke original reload " + pending.Describe());
                // The nested ShouldProcessReloadIntent call sees invokingOriginal and passes, and
                // ObserveReloadIntent returns early for the same reason.
                reloadMethod.Invoke(pending.Controller, new object[] { pending.Weapon });
            }
            finally
            {
                invokingOriginal = false;
            }
        }

        /// <summary>
        /// Re-sends through the network manager's SendReload with the weapon type. It first
        /// confirms the live controller and current weapon are still the ones the intent was made
        /// for, and that the player is alive. invokingPacketRetry is raised so that
        /// PrepareReloadPacket, if invoked during this send, treats it as belonging to the existing
        /// intent.
        /// </summary>
        private void InvokeReloadPacket()
        {
            if (pending == null ||
                sendReloadMethod == null ||
                networkManagerGetter == null ||
                weaponTypeGetter == null)
            {
                return;
            }

            try
            {
                object activeController = GetActiveShotController();
                object activeWeapon = IsRuntimeObjectAlive(activeController)
                    ? Invoke(currentWeaponGetter, activeController)
                    : null;
                if (!IsRuntimeObjectAlive(activeController) ||
                    !IsRuntimeObjectAlive(pending.Controller) ||
                    !object.ReferenceEquals(activeController, pending.Controller) ||
                    activeWeapon == null ||
                    !object.ReferenceEquals(activeWeapon, pending.Weapon) ||
                    IsLocalPlayerDead(activeController))
                {
                    ClearPending("retry-not-current");
                    return;
                }

                object networkManager = Invoke(networkManagerGetter, pending.Controller);
                object type = Invoke(weaponTypeGetter, pending.Weapon);
                // Without a network manager or a type, nothing is sent and the intent stays, so
                // Update may try again on a later frame.
                if (networkManager == null || type == null)
                {
                    return;
                }

                invokingPacketRetry = true;
                Log("invoke packet retry " + pending.Describe());
                // SendReload takes a single argument, the weapon type object read above.
                sendReloadMethod.Invoke(networkManager, new object[] { type });
            }
            finally
            {
                invokingPacketRetry = false;
            }
        }

        /// <summary>
        /// Refreshes or replaces the single pending intent for a weapon that can still take ammo;
        /// it returns false, leaving pending untouched, when it cannot. A match on controller,
        /// weapon, index and type only ORs in manual and updates LastIntentAt, keeping the id, send
        /// count and acknowledgment. Otherwise a new intent snapshots loaded and reserve for the
        /// progress tests in OnReloadResponse.
        /// </summary>
        private bool TryCreatePending(
            object controller,
            object weapon,
            bool manual,
            string source)
        {
            if (controller == null || weapon == null || !EnsureReflection(controller, weapon))
            {
                return false;
            }

            int type = InvokeInt(weaponTypeGetter, weapon, -1);
            int index = InvokeInt(weaponIndexGetter, weapon, -1);
            int loaded = InvokeInt(loadedAmmoGetter, weapon, -1);
            int reserve = InvokeInt(ammoReserveGetter, weapon, -1);
            int maximum = InvokeInt(maxLoadedAmmoGetter, weapon, -1);
            // Rejects types 1 and 2, any failed getter read (-1), an empty reserve, an unknown
            // maximum and a full magazine. For example, loaded 5 of maximum 5 returns false, while
            // loaded 2 of 5 with reserve 10 passes.
            if (type == 1 ||
                type == 2 ||
                type < 0 ||
                index < 0 ||
                reserve <= 0 ||
                loaded < 0 ||
                maximum <= 0 ||
                loaded >= maximum)
            {
                return false;
            }

            float now = Time.realtimeSinceStartup;
            if (pending != null &&
                object.ReferenceEquals(pending.Controller, controller) &&
                object.ReferenceEquals(pending.Weapon, weapon) &&
                pending.Index == index &&
                pending.Type == type)
            {
                pending.Manual = pending.Manual || manual;
                pending.LastIntentAt = now;
                return true;
            }

            // The replaced intent's launcher visual is suspended before the intent is overwritten,
            // so an interrupted, already-sent operation can be replayed when its weapon returns.
            if (pending != null)
            {
                SuspendPendingVisualOnAway(weapon, "intent-replaced:" + source);
                Log("intent replaced source=" + source +
                    " old=" + pending.Describe() +
                    " new_index=" + index +
                    " new_type=" + type);
            }

            pending = new PendingReloadIntent();
            pending.Controller = controller;
            pending.Weapon = weapon;
            pending.Manual = manual;
            pending.CreatedAt = now;
            pending.LastIntentAt = now;
            pending.InitialLoaded = loaded;
            pending.InitialReserve = reserve;
            pending.Index = index;
            pending.Type = type;
            // Only native, non-manual intents can schedule the auto-launcher replay;
            // ScheduleAutoChangingVisualReplay checks this itself.
            ScheduleAutoChangingVisualReplay(
                pending,
                source,
                now,
                loaded,
                reserve,
                maximum);
            Log("intent created source=" + source + " " + pending.Describe());
            return true;
        }

        /// <summary>
        /// Turns the pending intent into an away marker when the player leaves its weapon
        /// mid-reload. Only a sent intent with an id qualifies, and only if its weapon is a complex
        /// launcher with room and reserve left. An intent whose weapon is still current is left
        /// alone. A marker for the same controller and weapon is reused; otherwise a new one
        /// replaces whatever held that index.
        /// </summary>
        private void SuspendPendingVisualOnAway(object currentWeapon, string reason)
        {
            PendingReloadIntent active = pending;
            if (active == null ||
                active.SendAttempts <= 0 ||
                active.OperationId <= 0 ||
                (currentWeapon != null &&
                 object.ReferenceEquals(currentWeapon, active.Weapon)))
            {
                return;
            }

            int loaded;
            int reserve;
            int maximum;
            bool complexReload;
            string systemName;
            if (!TryReadComplexLauncherVisualState(
                    active.Weapon,
                    out loaded,
                    out reserve,
                    out maximum,
                    out complexReload,
                    out systemName))
            {
                return;
            }

            SuspendedReloadVisual marker = suspendedVisuals[active.Index]
                as SuspendedReloadVisual;
            if (marker == null ||
                !object.ReferenceEquals(marker.Controller, active.Controller) ||
                !object.ReferenceEquals(marker.Weapon, active.Weapon))
            {
                marker = new SuspendedReloadVisual();
                marker.Controller = active.Controller;
                marker.Weapon = active.Weapon;
                marker.Index = active.Index;
                marker.Type = active.Type;
                suspendedVisuals[active.Index] = marker;
            }

            marker.OperationId = active.OperationId;
            marker.Away = true;
            marker.ReplayScheduled = false;
            marker.ReplayFinished = false;
            marker.ReplayWaitLogged = false;
            marker.VisualComplexReload = complexReload;
            marker.VisualSystemName = systemName;
            // The number of rounds still to animate is the free space capped by the reserve. For
            // example, loaded 1, maximum 4 and reserve 2 gives min(3, 2) = 2.
            marker.VisualReloadCount = Math.Min(
                maximum - loaded,
                reserve);
            Log("suspended visual armed reason=" + reason + " " + marker.Describe());
        }

        /// <summary>
        /// A pending intent on the marker's own controller and weapon takes the marker over. The
        /// away and replay flags are reset so no replay runs while the intent is live, and the
        /// marker adopts the intent's id once it has one. A log line is written only when the
        /// marker had been away or scheduled.
        /// </summary>
        private void CoverSuspendedVisualWithPending(
            PendingReloadIntent intent,
            string reason)
        {
            if (intent == null)
            {
                return;
            }
            SuspendedReloadVisual marker = suspendedVisuals[intent.Index]
                as SuspendedReloadVisual;
            if (marker == null ||
                !object.ReferenceEquals(marker.Controller, intent.Controller) ||
                !object.ReferenceEquals(marker.Weapon, intent.Weapon))
            {
                return;
            }

            bool wasPending = marker.Away || marker.ReplayScheduled;
            marker.Away = false;
            marker.ReplayScheduled = false;
            marker.ReplayFinished = false;
            marker.ReplayWaitLogged = false;
            if (intent.OperationId > 0)
            {
                marker.OperationId = intent.OperationId;
            }
            if (wasPending)
            {
                Log("suspended visual covered reason=" + reason + " " +
                    marker.Describe());
            }
        }

        /// <summary>
        /// Called just before a packet goes out. It covers the matching marker and forces the
        /// marker's id to the one being sent, logging any change, so terminal responses for this
        /// send will clear it.
        /// </summary>
        private void BindSuspendedVisualOperation(PendingReloadIntent intent)
        {
            if (intent == null || intent.OperationId <= 0)
            {
                return;
            }
            SuspendedReloadVisual marker = suspendedVisuals[intent.Index]
                as SuspendedReloadVisual;
            if (marker == null ||
                !object.ReferenceEquals(marker.Controller, intent.Controller) ||
                !object.ReferenceEquals(marker.Weapon, intent.Weapon))
            {
                return;
            }
            int previous = marker.OperationId;
            CoverSuspendedVisualWithPending(intent, "operation-bound");
            marker.OperationId = intent.OperationId;
            if (previous != marker.OperationId)
            {
                Log("suspended visual operation rebound old=" + previous +
                    " new=" + marker.OperationId +
                    " index=" + marker.Index);
            }
        }

        /// <summary>
        /// Walks a snapshot of the markers, because RemoveSuspendedVisual changes the table during
        /// the loop. Markers of another controller are removed, and markers whose weapon is not
        /// current become away. Markers whose weapon is current are covered by a matching pending
        /// intent, or otherwise scheduled for replay.
        /// </summary>
        private void ObserveSuspendedVisualsAfterWeaponChange(
            object controller,
            object currentWeapon,
            int slot,
            float now)
        {
            if (suspendedVisuals.Count == 0)
            {
                return;
            }

            ArrayList markers = new ArrayList(suspendedVisuals.Values);
            for (int i = 0; i < markers.Count; i++)
            {
                SuspendedReloadVisual marker = markers[i] as SuspendedReloadVisual;
                if (marker == null)
                {
                    continue;
                }
                if (!object.ReferenceEquals(marker.Controller, controller))
                {
                    RemoveSuspendedVisual(marker, "controller-change");
                    continue;
                }
                if (currentWeapon == null ||
                    !object.ReferenceEquals(currentWeapon, marker.Weapon))
                {
                    // Only a marker that was present or mid-schedule is reset, so repeated
                    // switches away are logged once.
                    if (!marker.Away || marker.ReplayScheduled)
                    {
                        marker.Away = true;
                        marker.ReplayScheduled = false;
                        marker.ReplayFinished = false;
                        marker.ReplayWaitLogged = false;
                        Log("suspended visual away slot=" + slot + " " +
                            marker.Describe());
                    }
                    continue;
                }

                if (pending != null &&
                    object.ReferenceEquals(pending.Controller, controller) &&
                    object.ReferenceEquals(pending.Weapon, currentWeapon))
                {
                    CoverSuspendedVisualWithPending(pending, "native-return");
                    continue;
                }
                ScheduleSuspendedVisualReplay(marker, now, "weapon-return:" + slot);
            }
        }

        /// <summary>
        /// Moves an away marker to scheduled, re-reading the weapon so the replay count reflects
        /// the ammo at the moment of return. A weapon that no longer qualifies loses its marker. A
        /// marker that is not away, or is already scheduled, is left unchanged.
        /// </summary>
        private void ScheduleSuspendedVisualReplay(
            SuspendedReloadVisual marker,
            float now,
            string reason)
        {
            if (marker == null || !marker.Away || marker.ReplayScheduled)
            {
                return;
            }
            int loaded;
            int reserve;
            int maximum;
            bool complexReload;
            string systemName;
            if (!TryReadComplexLauncherVisualState(
                    marker.Weapon,
                    out loaded,
                    out reserve,
                    out maximum,
                    out complexReload,
                    out systemName))
            {
                RemoveSuspendedVisual(marker, "not-reloadable-on-return");
                return;
            }

            marker.Away = false;
            marker.ReplayScheduled = true;
            marker.ReplayFinished = false;
            marker.ReplayWaitLogged = false;
            // The replay waits 0.24 s, and gives up at 0.75 s if the weapon still is not visible.
            marker.ReplayAt = now + AutoChangingVisualReplayDelay;
            marker.ReplayDeadline = now + AutoChangingVisualReplayDeadline;
            marker.VisualReloadCount = Math.Min(maximum - loaded, reserve);
            marker.VisualComplexReload = complexReload;
            marker.VisualSystemName = systemName;
            Log("suspended visual replay scheduled reason=" + reason +
                " delay=" + AutoChangingVisualReplayDelay.ToString("0.000") +
                " " + marker.Describe());
        }

        /// <summary>
        /// Reads ammo, the complex flag and the system name from a live weapon. It reports true
        /// only for a type 8 or 9 launcher with complex reload, a non-empty system name, a maximum
        /// of at least 3, and both room and reserve left. A destroyed or null weapon returns false
        /// with -1 counts before any getter runs.
        /// </summary>
        private bool TryReadComplexLauncherVisualState(
            object weapon,
            out int loaded,
            out int reserve,
            out int maximum,
            out bool complexReload,
            out string systemName)
        {
            if (!IsRuntimeObjectAlive(weapon))
            {
                loaded = -1;
                reserve = -1;
                maximum = -1;
                complexReload = false;
                systemName = "";
                return false;
            }
            loaded = InvokeInt(loadedAmmoGetter, weapon, -1);
            reserve = InvokeInt(ammoReserveGetter, weapon, -1);
            maximum = InvokeInt(maxLoadedAmmoGetter, weapon, -1);
            complexReload = InvokeBool(complexReloadGetter, weapon, false);
            systemName = Convert.ToString(Invoke(systemNameGetter, weapon));
            int type = InvokeInt(weaponTypeGetter, weapon, -1);
            return weapon != null &&
                IsComplexLauncherType(type) &&
                complexReload &&
                !string.IsNullOrEmpty(systemName) &&
                loaded >= 0 &&
                maximum >= 3 &&
                loaded < maximum &&
                reserve > 0;
        }

        /// <summary>
        /// Makes the same reads as TryReadComplexLauncherVisualState, but without its liveness
        /// check, and accepts any state that IsSupportedAutoLauncherVisualState allows.
        /// </summary>
        private bool TryReadAutoLauncherVisualState(
            object weapon,
            out int loaded,
            out int reserve,
            out int maximum,
            out bool complexReload,
            out string systemName)
        {
            loaded = InvokeInt(loadedAmmoGetter, weapon, -1);
            reserve = InvokeInt(ammoReserveGetter, weapon, -1);
            maximum = InvokeInt(maxLoadedAmmoGetter, weapon, -1);
            complexReload = InvokeBool(complexReloadGetter, weapon, false);
            systemName = Convert.ToString(Invoke(systemNameGetter, weapon));
            int type = InvokeInt(weaponTypeGetter, weapon, -1);
            return weapon != null &&
                IsSupportedAutoLauncherVisualState(type, complexReload, maximum) &&
                !string.IsNullOrEmpty(systemName) &&
                loaded >= 0 &&
                loaded < maximum &&
                reserve > 0;
        }

        /// <summary>
        /// Checks every marker on each frame against the active controller and its current weapon.
        /// Losing the controller drops all markers, and death clears all reload state. A marker
        /// whose weapon stops qualifying is removed even while away. A marker whose weapon is
        /// current is covered by a live pending intent, or scheduled if a switch event was missed,
        /// and then run when due.
        /// </summary>
        private void UpdateSuspendedVisuals(float now)
        {
            if (suspendedVisuals.Count == 0)
            {
                return;
            }

            object controller = GetActiveShotController();
            if (!IsRuntimeObjectAlive(controller))
            {
                ClearSuspendedVisuals("no-active-controller");
                return;
            }
            if (IsLocalPlayerDead(controller))
            {
                ClearReloadStateForDeath();
                return;
            }

            object currentWeapon = Invoke(currentWeaponGetter, controller);
            ArrayList markers = new ArrayList(suspendedVisuals.Values);
            for (int i = 0; i < markers.Count; i++)
            {
                SuspendedReloadVisual marker = markers[i] as SuspendedReloadVisual;
                if (marker == null)
                {
                    continue;
                }
                if (!object.ReferenceEquals(marker.Controller, controller))
                {
                    RemoveSuspendedVisual(marker, "controller-changed");
                    continue;
                }
                int loaded;
                int reserve;
                int maximum;
                bool complexReload;
                string systemName;
                if (!TryReadComplexLauncherVisualState(
                        marker.Weapon,
                        out loaded,
                        out reserve,
                        out maximum,
                        out complexReload,
                        out systemName))
                {
                    RemoveSuspendedVisual(marker, "ammo-satisfied");
                    continue;
                }

                if (currentWeapon == null ||
                    !object.ReferenceEquals(currentWeapon, marker.Weapon))
                {
                    continue;
                }
                if (pending != null &&
                    object.ReferenceEquals(pending.Controller, controller) &&
                    object.ReferenceEquals(pending.Weapon, currentWeapon))
                {
                    CoverSuspendedVisualWithPending(pending, "active-pending");
                    continue;
                }
                if (marker.Away)
                {
                    // Missing a weapon-switch event must not leave a
                    // working-operation applier suppressed forever. Return is
                    // meaningful only when the current weapon is the owner.
                    ScheduleSuspendedVisualReplay(
                        marker,
                        now,
                        "observed-return");
                }

                // Can run in the same frame the marker was scheduled, but returns until ReplayAt
                // has passed.
                TryRunSuspendedVisualReplay(now, marker, currentWeapon);
            }
        }

        /// <summary>
        /// Plays the interrupted reload animation once the scheduled time arrives and the marker's
        /// weapon is current. It refreshes the count and clip choice from live ammo and waits,
        /// until the deadline, for the weapon to render. It then resolves the actor animator and
        /// its ReloadWeaponAnimation(Transform, bool, int) overload, and calls it after stopping
        /// the weapon's Animation. Each skip or error marks the replay finished, except the
        /// visibility wait and the stale-marker check.
        /// </summary>
        private void TryRunSuspendedVisualReplay(
            float now,
            SuspendedReloadVisual marker,
            object currentWeapon)
        {
            if (marker == null ||
                !marker.ReplayScheduled ||
                marker.ReplayFinished ||
                now < marker.ReplayAt ||
                currentWeapon == null ||
                !object.ReferenceEquals(currentWeapon, marker.Weapon))
            {
                return;
            }

            try
            {
                int loaded;
                int reserve;
                int maximum;
                bool complexReload;
                string systemName;
                if (!TryReadComplexLauncherVisualState(
                        marker.Weapon,
                        out loaded,
                        out reserve,
                        out maximum,
                        out complexReload,
                        out systemName))
                {
                    RemoveSuspendedVisual(marker, "ammo-satisfied-before-replay");
                    return;
                }
                marker.VisualReloadCount = Math.Min(maximum - loaded, reserve);
                marker.VisualComplexReload = complexReload;
                marker.VisualSystemName = systemName;

                // The weapon's transform is the root for both the visibility test and the
                // Animation lookup.
                Transform weaponRoot = Invoke(
                    weaponTransformGetter,
                    marker.Weapon) as Transform;
                if (!IsWeaponVisualReady(weaponRoot, marker.VisualSystemName))
                {
                    if (now < marker.ReplayDeadline)
                    {
                        if (!marker.ReplayWaitLogged)
                        {
                            marker.ReplayWaitLogged = true;
                            Log("suspended visual replay waiting reason=weapon-not-visible " +
                                marker.Describe());
                        }
                        return;
                    }
                    marker.ReplayScheduled = false;
                    marker.ReplayFinished = true;
                    Log("suspended visual replay skipped reason=weapon-not-visible-timeout " +
                        marker.Describe());
                    return;
                }
                Component actorAnimator = ResolveActorAnimator(marker.Controller);
                if (actorAnimator == null)
                {
                    marker.ReplayScheduled = false;
                    marker.ReplayFinished = true;
                    Log("suspended visual replay skipped reason=no-actor-animator " +
                        marker.Describe());
                    return;
                }
                // The cached overload is reused only if its declaring type fits this animator.
                // Otherwise it is looked up again for the animator's actual type.
                if (actorAnimatorReloadMethod == null ||
                    actorAnimatorReloadMethod.DeclaringType == null ||
                    !actorAnimatorReloadMethod.DeclaringType
                        .IsAssignableFrom(actorAnimator.GetType()))
                {
                    actorAnimatorReloadMethod = FindActorAnimatorReloadMethod(
                        actorAnimator.GetType());
                }
                if (actorAnimatorReloadMethod == null)
                {
                    marker.ReplayScheduled = false;
                    marker.ReplayFinished = true;
                    Log("suspended visual replay skipped reason=no-exact-reload-overload " +
                        marker.Describe());
                    return;
                }

                Animation weaponAnimation = FindWeaponAnimation(weaponRoot);
                if (weaponAnimation == null)
                {
                    marker.ReplayScheduled = false;
                    marker.ReplayFinished = true;
                    Log("suspended visual replay skipped reason=no-weapon-animation " +
                        marker.Describe());
                    return;
                }

                // After the reflective lookups above, rechecks that the table still holds this
                // exact marker and that its weapon is still the controller's current one.
                object currentKey = suspendedVisuals[marker.Index];
                object liveController = Invoke(currentWeaponGetter, marker.Controller);
                if (!object.ReferenceEquals(currentKey, marker) ||
                    !object.ReferenceEquals(liveController, marker.Weapon))
                {
                    // Another weapon return may already have scheduled a newer
                    // attempt. Never overwrite it from a stale observation.
                    Log("suspended visual replay skipped reason=marker-or-current-changed " +
                        marker.Describe());
                    return;
                }

                // Marked finished before the call, so neither an exception nor a later frame can
                // replay it a second time.
                marker.ReplayScheduled = false;
                marker.ReplayFinished = true;

                // Clips are queued in simple reload order. Stop queued simple
                // clips before choosing exactly one complex/replacement path so
                // no configuration can accumulate finish/reload/delayed clips.
                weaponAnimation.Stop();
                actorAnimatorReloadMethod.Invoke(
                    actorAnimator,
                    new object[]
                    {
                        weaponRoot,
                        marker.VisualComplexReload,
                        marker.VisualReloadCount
                    });
                Log("suspended visual replay invoked kind=animation-stop+actor-animator-reload count=" +
                    marker.VisualReloadCount +
                    " system=" + marker.VisualSystemName + " " + marker.Describe());
            }
            catch (Exception ex)
            {
                marker.ReplayScheduled = false;
                marker.ReplayFinished = true;
                Log("suspended visual replay error=" + ex.GetType().Name +
                    ":" + ex.Message + " " + marker.Describe());
            }
        }

        /// <summary>
        /// Removes markers whose operation id has received a complete, cancelled or rejected
        /// status. The status must come from the local actor, or from any actor when the local id
        /// cannot be read. Markers without a matching id, and non-terminal statuses, are ignored.
        /// </summary>
        private void ObserveSuspendedVisualTerminal(int actorId, Hashtable payload)
        {
            if (suspendedVisuals.Count == 0)
            {
                return;
            }
            int operationId = ReadInt(payload, OperationIdKey, -1);
            int status = ReadInt(payload, OperationStatusKey, 0);
            if (operationId <= 0 ||
                (status != StatusComplete &&
                 status != StatusCancelled &&
                 status != StatusRejected))
            {
                return;
            }

            ArrayList markers = new ArrayList(suspendedVisuals.Values);
            for (int i = 0; i < markers.Count; i++)
            {
                SuspendedReloadVisual marker = markers[i] as SuspendedReloadVisual;
                if (marker == null || marker.OperationId != operationId)
                {
                    continue;
                }
                int localActorId = GetLocalActorId(marker.Controller, -1);
                if (localActorId >= 0 && actorId != localActorId)
                {
                    continue;
                }
                RemoveSuspendedVisual(
                    marker,
                    "terminal-status:" + status);
            }
        }

        /// <summary>
        /// Removes the marker only if it is still the entry stored at its index, so a stale
        /// reference cannot delete a newer marker for the same weapon index.
        /// </summary>
        private void RemoveSuspendedVisual(
            SuspendedReloadVisual marker,
            string reason)
        {
            if (marker == null ||
                !object.ReferenceEquals(suspendedVisuals[marker.Index], marker))
            {
                return;
            }
            suspendedVisuals.Remove(marker.Index);
            Log("suspended visual cleared reason=" + reason + " " +
                marker.Describe());
        }

        /// <summary>
        /// Logs the count of dropped markers once; an empty table is left without a log line.
        /// </summary>
        private void ClearSuspendedVisuals(string reason)
        {
            if (suspendedVisuals.Count == 0)
            {
                return;
            }
            Log("suspended visuals cleared reason=" + reason +
                " count=" + suspendedVisuals.Count);
            suspendedVisuals.Clear();
        }

        /// <summary>
        /// Death ends the reload operation and every pending visual replay together.
        /// </summary>
        private void ClearReloadStateForDeath()
        {
            ClearPending("death");
            ClearSuspendedVisuals("death");
        }

        /// <summary>
        /// Arms a one-shot animation replay on a new native, non-manual intent for an empty
        /// launcher. It requires loaded 0 with CalcMode reporting changing (0) or shooting (2), a
        /// state accepted by IsSupportedAutoLauncherVisualState, a system name, and at least one
        /// loadable round. Shooting replays after 0.02 s and changing after 0.24 s, both with a
        /// 0.75 s deadline.
        /// </summary>
        private void ScheduleAutoChangingVisualReplay(
            PendingReloadIntent intent,
            string source,
            float now,
            int loaded,
            int reserve,
            int maximum)
        {
            if (intent == null ||
                source != "native" ||
                intent.Manual ||
                calcModeMethod == null ||
                complexReloadGetter == null ||
                systemNameGetter == null)
            {
                return;
            }

            int mode = ConvertToInt(Invoke(calcModeMethod, intent.Weapon), -1);
            bool complexReload = InvokeBool(complexReloadGetter, intent.Weapon, false);
            string systemName = Convert.ToString(Invoke(systemNameGetter, intent.Weapon));
            // Example: loaded 0, maximum 4 and reserve 3 give a count of 3. A reserve of 0 gives
            // 0, and nothing is scheduled.
            int reloadCount = Math.Min(maximum - loaded, reserve);
            if (!IsAutoLauncherVisualStart(mode, loaded) ||
                !IsSupportedAutoLauncherVisualState(
                    intent.Type,
                    complexReload,
                    maximum) ||
                string.IsNullOrEmpty(systemName) ||
                reloadCount <= 0)
            {
                return;
            }

            float delay = mode == WeaponModeShooting
                ? AutoShootingVisualReplayDelay
                : AutoChangingVisualReplayDelay;
            intent.VisualReplayScheduled = true;
            intent.VisualReplayAt = now + delay;
            intent.VisualReplayDeadline = now + AutoChangingVisualReplayDeadline;
            intent.VisualReloadCount = reloadCount;
            intent.VisualComplexReload = complexReload;
            intent.VisualSystemName = systemName;
            Log("visual replay scheduled reason=auto-launcher mode=" + mode +
                " delay=" + delay.ToString("0.000") +
                " complex=" + Bool(complexReload) +
                " count=" + reloadCount +
                " system=" + systemName + " " + intent.Describe());
        }

        /// <summary>
        /// True only for an empty weapon in the changing or shooting mode.
        /// </summary>
        private static bool IsAutoLauncherVisualStart(int mode, int loaded)
        {
            return loaded == 0 &&
                (mode == WeaponModeChanging ||
                 mode == WeaponModeShooting);
        }

        private static bool IsComplexLauncherType(int type)
        {
            return type == RocketLauncherWeaponType ||
                type == GrenadeLauncherWeaponType;
        }

        /// <summary>
        /// Complex launchers need complex reload and a maximum of at least 3. Any other combination
        /// is decided by Runtime.IsSimpleRocketVisualCandidate.
        /// </summary>
        private static bool IsSupportedAutoLauncherVisualState(
            int type,
            bool complexReload,
            int maximum)
        {
            return (IsComplexLauncherType(type) &&
                    complexReload &&
                    maximum >= 3) ||
                Runtime.IsSimpleRocketVisualCandidate(
                    type,
                    complexReload,
                    maximum);
        }

        /// <summary>
        /// Runs the pending intent's auto-launcher replay once it is due and its weapon is current,
        /// with the same steps as TryRunSuspendedVisualReplay. A non-complex replay also requires a
        /// clip named Reload on the weapon Animation. If pending or the current weapon changed
        /// during the lookups, it returns without marking the replay finished.
        /// </summary>
        private void TryRunAutoChangingVisualReplay(
            float now,
            object currentWeapon)
        {
            PendingReloadIntent intent = pending;
            if (intent == null ||
                !intent.VisualReplayScheduled ||
                intent.VisualReplayFinished ||
                now < intent.VisualReplayAt ||
                currentWeapon == null ||
                !object.ReferenceEquals(currentWeapon, intent.Weapon))
            {
                return;
            }

            try
            {
                int loaded;
                int reserve;
                int maximum;
                bool complexReload;
                string systemName;
                if (!TryReadAutoLauncherVisualState(
                        intent.Weapon,
                        out loaded,
                        out reserve,
                        out maximum,
                        out complexReload,
                        out systemName))
                {
                    intent.VisualReplayFinished = true;
                    Log("visual replay skipped reason=ammo-satisfied-before-replay " +
                        intent.Describe());
                    return;
                }

                // Intermediate shells may already have advanced the ammo
                // counters; resolve the remaining count and clip selection at
                // this instant.
                int reloadCount = Math.Min(maximum - loaded, reserve);
                intent.VisualReloadCount = reloadCount;
                intent.VisualComplexReload = complexReload;
                intent.VisualSystemName = systemName;

                Transform weaponRoot = Invoke(weaponTransformGetter, intent.Weapon) as Transform;
                if (!IsWeaponVisualReady(weaponRoot, intent.VisualSystemName))
                {
                    if (now < intent.VisualReplayDeadline)
                    {
                        if (!intent.VisualReplayWaitLogged)
                        {
                            intent.VisualReplayWaitLogged = true;
                            Log("visual replay waiting reason=weapon-not-visible " +
                                intent.Describe());
                        }
                        return;
                    }
                    intent.VisualReplayFinished = true;
                    Log("visual replay skipped reason=weapon-not-visible-timeout " +
                        intent.Describe());
                    return;
                }

                Component actorAnimator = ResolveActorAnimator(intent.Controller);
                if (actorAnimator == null)
                {
                    intent.VisualReplayFinished = true;
                    Log("visual replay skipped reason=no-actor-animator " +
                        intent.Describe());
                    return;
                }

                if (actorAnimatorReloadMethod == null ||
                    actorAnimatorReloadMethod.DeclaringType == null ||
                    !actorAnimatorReloadMethod.DeclaringType
                        .IsAssignableFrom(actorAnimator.GetType()))
                {
                    actorAnimatorReloadMethod = FindActorAnimatorReloadMethod(
                        actorAnimator.GetType());
                }
                if (actorAnimatorReloadMethod == null)
                {
                    intent.VisualReplayFinished = true;
                    Log("visual replay skipped reason=no-exact-reload-overload " +
                        intent.Describe());
                    return;
                }

                Animation weaponAnimation = FindWeaponAnimation(weaponRoot);
                if (weaponAnimation == null)
                {
                    intent.VisualReplayFinished = true;
                    Log("visual replay skipped reason=no-weapon-animation " +
                        intent.Describe());
                    return;
                }
                if (!intent.VisualComplexReload &&
                    weaponAnimation["Reload"] == null)
                {
                    intent.VisualReplayFinished = true;
                    Log("visual replay skipped reason=no-simple-reload-clip " +
                        intent.Describe());
                    return;
                }

                // After the reflective calls, pending may have been replaced or the weapon
                // switched. In either case this replay is abandoned without being marked finished.
                if (!object.ReferenceEquals(pending, intent) ||
                    !object.ReferenceEquals(
                        Invoke(currentWeaponGetter, intent.Controller),
                        intent.Weapon))
                {
                    Log("visual replay skipped reason=pending-or-current-changed " +
                        intent.Describe());
                    return;
                }

                intent.VisualReplayFinished = true;

                // Replace model-only queued clips before replaying so that no
                // delayed update can queue another action on top of them.
                weaponAnimation.Stop();
                actorAnimatorReloadMethod.Invoke(
                    actorAnimator,
                    new object[]
                    {
                        weaponRoot,
                        intent.VisualComplexReload,
                        intent.VisualReloadCount
                    });
                Log("visual replay invoked kind=animation-stop+actor-animator-reload count=" +
                    intent.VisualReloadCount +
                    " complex=" + Bool(intent.VisualComplexReload) +
                    " system=" + intent.VisualSystemName + " " + intent.Describe());
            }
            catch (Exception ex)
            {
                intent.VisualReplayFinished = true;
                Log("visual replay error=" + ex.GetType().Name + ":" + ex.Message +
                    " " + intent.Describe());
            }
        }

        /// <summary>
        /// Walks the type and its base types for a method named ReloadWeaponAnimation taking
        /// exactly Transform, bool and int, so an overload of any other shape is never called with
        /// these arguments. Returns null when none matches.
        /// </summary>
        private static MethodInfo FindActorAnimatorReloadMethod(Type type)
        {
            const BindingFlags Flags = BindingFlags.Instance |
                BindingFlags.Public |
                BindingFlags.NonPublic |
                BindingFlags.DeclaredOnly;
            for (Type current = type; current != null; current = current.BaseType)
            {
                MethodInfo[] methods = current.GetMethods(Flags);
                for (int i = 0; i < methods.Length; i++)
                {
                    if (methods[i].Name != "ReloadWeaponAnimation")
                    {
                        continue;
                    }
                    ParameterInfo[] parameters = methods[i].GetParameters();
                    if (parameters.Length != 3 ||
                        parameters[0].ParameterType != typeof(Transform) ||
                        parameters[1].ParameterType != typeof(bool) ||
                        parameters[2].ParameterType != typeof(int))
                    {
                        continue;
                    }
                    return methods[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Looks up the ActorAnimator type in Assembly-CSharp, then takes the component from the
        /// controller's own GameObject first and from the local player second. Returns null when
        /// the type or the component is absent.
        /// </summary>
        private Component ResolveActorAnimator(object controller)
        {
            Assembly gameAssembly = FindGameAssembly();
            Type actorAnimatorType = gameAssembly == null
                ? null
                : gameAssembly.GetType("ActorAnimator");
            if (actorAnimatorType == null)
            {
                return null;
            }

            Component controllerComponent = controller as Component;
            Component component = controllerComponent == null
                ? null
                : controllerComponent.GetComponent(actorAnimatorType);
            if (component != null)
            {
                return component;
            }

            Component localPlayer = GetLocalPlayer(controller) as Component;
            return localPlayer == null ? null : localPlayer.GetComponent(actorAnimatorType);
        }

        /// <summary>
        /// Prefers an Animation found through GetComponentInChildren, and falls back to the root's
        /// own Animation when that search returns none.
        /// </summary>
        private static Animation FindWeaponAnimation(Transform root)
        {
            if (root == null)
            {
                return null;
            }
            Animation animation = root.GetComponentInChildren<Animation>();
            return animation ?? root.GetComponent<Animation>();
        }

        /// <summary>
        /// A weapon counts as visible when its root is active and an enabled renderer on an active
        /// object exists under the child named after the system name. When no such child exists,
        /// the whole root is searched. The search includes inactive children and then filters them
        /// out.
        /// </summary>
        private static bool IsWeaponVisualReady(Transform root, string systemName)
        {
            if (root == null || !root.gameObject.activeInHierarchy)
            {
                return false;
            }

            Transform weaponModel = FindChild(root, systemName);
            Transform searchRoot = weaponModel == null ? root : weaponModel;
            Renderer[] renderers = searchRoot.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer != null &&
                    renderer.enabled &&
                    renderer.gameObject.activeInHierarchy)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Depth-first, pre-order search by exact name, starting with the root itself; returns the
        /// first match.
        /// </summary>
        private static Transform FindChild(Transform root, string name)
        {
            if (root == null || string.IsNullOrEmpty(name))
            {
                return null;
            }
            if (root.name == name)
            {
                return root;
            }
            for (int i = 0; i < root.childCount; i++)
            {
                Transform child = FindChild(root.GetChild(i), name);
                if (child != null)
                {
                    return child;
                }
            }
            return null;
        }

        /// <summary>
        /// Resolves and caches the static Instance getter of ShotController from Assembly-CSharp.
        /// Invoke returns null for a null getter, so a missing type yields no controller, and the
        /// lookup is repeated on each call while it keeps failing.
        /// </summary>
        private object GetActiveShotController()
        {
            if (shotControllerInstanceGetter == null)
            {
                Assembly gameAssembly = FindGameAssembly();
                Type shotControllerType = gameAssembly == null
                    ? null
                    : gameAssembly.GetType("ShotController");
                shotControllerInstanceGetter = shotControllerType == null
                    ? null
                    : FindMethod(shotControllerType, "get_Instance", true, 0);
            }
            // A static getter is invoked with a null target.
            return Invoke(shotControllerInstanceGetter, null);
        }

        /// <summary>
        /// Returns the controller's local player, or null when either the controller or the player
        /// has been destroyed. The first live player also fills the cached IsDead getter and
        /// playerID field, so IsLocalPlayerDead and GetLocalActorId depend on this call.
        /// </summary>
        private object GetLocalPlayer(object controller)
        {
            if (!IsRuntimeObjectAlive(controller))
            {
                return null;
            }
            if (localPlayerGetter == null)
            {
                localPlayerGetter = FindMethod(
                    controller.GetType(),
                    "get_LocalPlayer",
                    false,
                    0);
            }
            object player = Invoke(localPlayerGetter, controller);
            if (!IsRuntimeObjectAlive(player))
            {
                return null;
            }
            if (player != null)
            {
                Type playerType = player.GetType();
                if (isDeadGetter == null)
                {
                    isDeadGetter = FindMethod(playerType, "get_IsDead", false, 0);
                }
                if (localPlayerIdField == null)
                {
                    localPlayerIdField = FindField(playerType, "playerID");
                }
            }
            return player;
        }

        /// <summary>
        /// A player or IsDead value that cannot be read counts as alive.
        /// </summary>
        private bool IsLocalPlayerDead(object controller)
        {
            object player = GetLocalPlayer(controller);
            return player != null && InvokeBool(isDeadGetter, player, false);
        }

        /// <summary>
        /// Reads playerID from the local player. Returns the fallback when the player, the field or
        /// the conversion is unavailable.
        /// </summary>
        private int GetLocalActorId(object controller, int fallback)
        {
            object player = GetLocalPlayer(controller);
            if (player == null || localPlayerIdField == null)
            {
                return fallback;
            }
            try
            {
                return ConvertToInt(localPlayerIdField.GetValue(player), fallback);
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Resolves the game methods once from the runtime types of the first controller and
        /// weapon; later calls with other objects reuse these handles. The local player, transform,
        /// complex-reload and system-name getters are optional, and may stay null while reflection
        /// still counts as ready.
        /// </summary>
        private bool EnsureReflection(object controller, object weapon)
        {
            if (reflectionReady)
            {
                return true;
            }

            Type controllerType = controller.GetType();
            Type weaponType = weapon.GetType();
            currentWeaponGetter = FindMethod(controllerType, "get_CurrentWeapon", false, 0);
            localPlayerGetter = FindMethod(controllerType, "get_LocalPlayer", false, 0);
            reloadMethod = FindMethod(controllerType, "Reload", false, 1);
            networkManagerGetter = FindMethod(controllerType, "get_NetworkManager", false, 0);
            canReloadMethod = FindMethod(weaponType, "CanReload", false, 0);
            calcModeMethod = FindMethod(weaponType, "CalcMode", false, 0);
            weaponTypeGetter = FindMethod(weaponType, "get_Type", false, 0);
            weaponIndexGetter = FindMethod(weaponType, "get_Index", false, 0);
            loadedAmmoGetter = FindMethod(weaponType, "get_LoadedAmmo", false, 0);
            ammoReserveGetter = FindMethod(weaponType, "get_AmmoReserve", false, 0);
            maxLoadedAmmoGetter = FindMethod(weaponType, "get_MaxLoadedAmmo", false, 0);
            weaponTransformGetter = FindMethod(weaponType, "get_Transform", false, 0);
            complexReloadGetter = FindMethod(weaponType, "get_ComplexReload", false, 0);
            systemNameGetter = FindMethod(weaponType, "get_SystemName", false, 0);

            // The NetworkManager getter is called here to find SendReload on the runtime type of
            // the object it returns. If it returns null, reflection stays incomplete and the
            // lookup is retried on a later call.
            object networkManager = Invoke(networkManagerGetter, controller);
            if (networkManager != null)
            {
                sendReloadMethod = FindMethod(networkManager.GetType(), "SendReload", false, 1);
            }

            reflectionReady =
                currentWeaponGetter != null &&
                reloadMethod != null &&
                networkManagerGetter != null &&
                sendReloadMethod != null &&
                canReloadMethod != null &&
                calcModeMethod != null &&
                weaponTypeGetter != null &&
                weaponIndexGetter != null &&
                loadedAmmoGetter != null &&
                ammoReserveGetter != null &&
                maxLoadedAmmoGetter != null;

            if (reflectionReady)
            {
                Log("reflection ready controller=" + controllerType.FullName + " weapon=" + weaponType.FullName);
            }
            else if (!reflectionFailureLogged)
            {
                reflectionFailureLogged = true;
                Log("reflection incomplete current=" + Bool(currentWeaponGetter != null) +
                    " reload=" + Bool(reloadMethod != null) +
                    " network=" + Bool(networkManagerGetter != null) +
                    " send=" + Bool(sendReloadMethod != null) +
                    " can=" + Bool(canReloadMethod != null) +
                    " mode=" + Bool(calcModeMethod != null));
            }

            return reflectionReady;
        }

        /// <summary>
        /// Pre-increments and wraps to 1 when the value turns non-positive, so ids are always
        /// positive. For example, incrementing int.MaxValue overflows to int.MinValue, and the
        /// result becomes 1.
        /// </summary>
        private int NextOperationId()
        {
            operationCounter++;
            if (operationCounter <= 0)
            {
                operationCounter = 1;
            }
            return operationCounter;
        }

        private static float RetryDelay(int attempt)
        {
            return attempt <= 1
                ? 0.4f
                : 4.0f;
        }

        /// <summary>
        /// Logs only when an intent existed, and always leaves pending null.
        /// </summary>
        private void ClearPending(string reason)
        {
            if (pending != null)
            {
                Log("intent cleared reason=" + reason + " " + pending.Describe());
            }
            pending = null;
        }

        /// <summary>
        /// Payload keys may be stored as byte or as int. A boxed byte and a boxed int are distinct
        /// Hashtable keys, so both forms are removed.
        /// </summary>
        private static void RemoveKey(Hashtable payload, int key)
        {
            if (payload.Contains((byte)key))
            {
                payload.Remove((byte)key);
            }
            if (payload.Contains(key))
            {
                payload.Remove(key);
            }
        }

        /// <summary>
        /// The byte key wins when both forms are present. A missing or unconvertible value gives
        /// the fallback.
        /// </summary>
        private static int ReadInt(Hashtable payload, int key, int fallback)
        {
            object value = null;
            if (payload.Contains((byte)key))
            {
                value = payload[(byte)key];
            }
            else if (payload.Contains(key))
            {
                value = payload[key];
            }
            return ConvertToInt(value, fallback);
        }

        /// <summary>
        /// Convert.ToInt32 accepts any IConvertible, including bytes and enum values. Failures such
        /// as overflow or non-numeric strings return the fallback.
        /// </summary>
        private static int ConvertToInt(object value, int fallback)
        {
            if (value == null)
            {
                return fallback;
            }
            try
            {
                return Convert.ToInt32(value);
            }
            catch
            {
                return fallback;
            }
        }

        private static int InvokeInt(MethodInfo method, object target, int fallback)
        {
            object value = Invoke(method, target);
            return ConvertToInt(value, fallback);
        }

        private static bool InvokeBool(MethodInfo method, object target, bool fallback)
        {
            object value = Invoke(method, target);
            if (value == null)
            {
                return fallback;
            }
            try
            {
                return Convert.ToBoolean(value);
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// A null method yields null. An exception thrown by the invoked method arrives wrapped in
        /// TargetInvocationException at the caller's try.
        /// </summary>
        private static object Invoke(MethodInfo method, object target)
        {
            return method == null ? null : method.Invoke(target, null);
        }

        /// <summary>
        /// Unity's overloaded equality makes a destroyed UnityEngine.Object compare equal to null
        /// after the cast. A plain CLR object is alive whenever it is non-null.
        /// </summary>
        private static bool IsRuntimeObjectAlive(object value)
        {
            if (value == null)
            {
                return false;
            }

            UnityEngine.Object unityObject = value as UnityEngine.Object;
            return !(value is UnityEngine.Object) || unityObject != null;
        }

        /// <summary>
        /// Returns the first method with this name and parameter count, searching the type's
        /// declared members and then each base type, so a derived declaration wins. Parameter types
        /// are not compared.
        /// </summary>
        private static MethodInfo FindMethod(
            Type type,
            string name,
            bool isStatic,
            int parameterCount)
        {
            BindingFlags flags = BindingFlags.Public |
                BindingFlags.NonPublic |
                BindingFlags.DeclaredOnly |
                (isStatic ? BindingFlags.Static : BindingFlags.Instance);
            for (Type current = type; current != null; current = current.BaseType)
            {
                MethodInfo[] methods = current.GetMethods(flags);
                for (int i = 0; i < methods.Length; i++)
                {
                    if (methods[i].Name == name &&
                        methods[i].GetParameters().Length == parameterCount)
                    {
                        return methods[i];
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Finds an instance field by name on the type or its nearest declaring base, regardless of
        /// visibility; returns null when none is found.
        /// </summary>
        private static FieldInfo FindField(Type type, string name)
        {
            for (Type current = type; current != null; current = current.BaseType)
            {
                FieldInfo field = current.GetField(
                    name,
                    BindingFlags.Public |
                    BindingFlags.NonPublic |
                    BindingFlags.Instance |
                    BindingFlags.DeclaredOnly);
                if (field != null)
                {
                    return field;
                }
            }
            return null;
        }

        /// <summary>
        /// Finds Assembly-CSharp among the loaded assemblies by simple name; returns null when it
        /// is not loaded.
        /// </summary>
        private static Assembly FindGameAssembly()
        {
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                if (assemblies[i].GetName().Name == "Assembly-CSharp")
                {
                    return assemblies[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Runs once at startup. It deletes a .old backup larger than the cap, and moves a log
        /// larger than half the cap to .old, replacing any older backup.
        /// </summary>
        private void RotateLogIfNeeded()
        {
            try
            {
                string backup = logPath + ".old";
                if (File.Exists(backup) &&
                    new FileInfo(backup).Length > MaxLogBytes)
                {
                    File.Delete(backup);
                }
                if (File.Exists(logPath) &&
                    new FileInfo(logPath).Length > MaxLogBytes / 2)
                {
                    if (File.Exists(backup))
                    {
                        File.Delete(backup);
                    }
                    // File.Move fails when the target already exists, which is why the backup is
                    // deleted just above.
                    File.Move(logPath, backup);
                }
            }
            catch
            {
                // Logging must never affect gameplay.
            }
        }

        /// <summary>
        /// Appends one line with an ISO 8601 round-trip timestamp, counting its UTF-8 bytes. The
        /// first line that would cross the cap disables logging for the rest of the session, even
        /// if shorter lines would still fit.
        /// </summary>
        private void Log(string message)
        {
            if (logLimitReached || string.IsNullOrEmpty(logPath))
            {
                return;
            }

            try
            {
                string line = DateTime.Now.ToString("O") + " " +
                    message + Environment.NewLine;
                int bytes = System.Text.Encoding.UTF8.GetByteCount(line);
                if (logBytes + bytes > MaxLogBytes)
                {
                    // Remain silent once the cap is reached so a noisy
                    // client cannot fill the disk.
                    logLimitReached = true;
                    return;
                }

                File.AppendAllText(logPath, line);
                logBytes += bytes;
            }
            catch
            {
                // Logging must never affect gameplay.
            }
        }

        /// <summary>
        /// Writes booleans as 1 or 0 to keep log fields compact.
        /// </summary>
        private static string Bool(bool value)
        {
            return value ? "1" : "0";
        }

        /// <summary>
        /// State of the one coordinated reload: the controller and weapon it is bound to, the ammo
        /// snapshot at creation, send and retry bookkeeping, acknowledgment, the manual allowance
        /// and the optional auto-launcher replay.
        /// </summary>
        private sealed class PendingReloadIntent
        {
            public object Controller;
            public object Weapon;
            public int Index = -1;
            public int Type = -1;
            public bool Manual;
            public float CreatedAt;
            public float LastIntentAt;
            public float LastSendAt;
            public float NextRetryAt;
            public int SendAttempts;
            public int OperationId;
            public int InitialLoaded = -1;
            public int InitialReserve = -1;
            /// <summary>
            /// -2 differs from the -1 that ReadInt returns for missing ammo, so the first response
            /// always counts as a change.
            /// </summary>
            public int LastResponseLoaded = -2;
            public int LastResponseReserve = -2;
            public bool Acknowledged;
            public bool ManualOriginalAllowance;
            public bool ManualOriginalAllowanceConsumed;
            public bool VisualReplayScheduled;
            public bool VisualReplayFinished;
            public bool VisualReplayWaitLogged;
            public float VisualReplayAt;
            public float VisualReplayDeadline;
            public int VisualReloadCount;
            public bool VisualComplexReload;
            public string VisualSystemName;

            public string Describe()
            {
                return "op=" + OperationId +
                    " index=" + Index +
                    " type=" + Type +
                    " initial=" + InitialLoaded + "/" + InitialReserve +
                    " manual=" + Bool(Manual) +
                    " sent=" + SendAttempts +
                    " ack=" + Bool(Acknowledged) +
                    " allowance=" + Bool(ManualOriginalAllowance) +
                    "/" + Bool(ManualOriginalAllowanceConsumed) +
                    " visual=" + Bool(VisualReplayScheduled) +
                    "/" + Bool(VisualReplayFinished);
            }
        }

        /// <summary>
        /// Marker for a sent launcher reload that was interrupted by a weapon switch, stored in
        /// suspendedVisuals under Index. Away means the weapon is not held, and ReplayScheduled and
        /// ReplayFinished track the single replay after the weapon returns.
        /// </summary>
        private sealed class SuspendedReloadVisual
        {
            public object Controller;
            public object Weapon;
            public int Index = -1;
            public int Type = -1;
            public int OperationId;
            public bool Away;
            public bool ReplayScheduled;
            public bool ReplayFinished;
            public bool ReplayWaitLogged;
            public float ReplayAt;
            public float ReplayDeadline;
            public int VisualReloadCount;
            public bool VisualComplexReload;
            public string VisualSystemName;

            public string Describe()
            {
                return "op=" + OperationId +
                    " index=" + Index +
                    " type=" + Type +
                    " away=" + Bool(Away) +
                    " replay=" + Bool(ReplayScheduled) +
                    "/" + Bool(ReplayFinished) +
                    " count=" + VisualReloadCount +
                    " system=" + VisualSystemName;
            }
        }
    }
}
