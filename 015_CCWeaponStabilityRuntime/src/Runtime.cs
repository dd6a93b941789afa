/*
 * Guards outgoing shot and reload requests and writes a periodic state log for the local player.
 * Runtime is the static entry point: its Allow and BeforeWeaponChange calls create one hidden,
 * persistent WeaponObserver on first use and forward to it, while ObserveSendShot only bumps
 * static counters that the observer later reads. The observer resolves game types and members by
 * name through reflection once, then uses them in two places. Update builds a one-line state
 * string every 0.1 s and logs it when it changes or every 5 s, and the guards capture a
 * WeaponSnapshot and return false only in the blocking cases. Every missing member, unready lookup
 * or exception falls back to allowing the request.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace CCWeaponStabilityRuntime {
    public static class Runtime {
        /// <summary>
        /// Set before the host object is created, so later Ensure calls return at once; it is never
        /// reset, so if the host is destroyed, Unity's null comparison makes observer == null true
        /// and every guard allows.
        /// </summary>
        private static bool installed;
        private static WeaponObserver observer;
        /// <summary>
        /// Counted by ObserveSendShot and read by CaptureState as the basic/vector pair in the
        /// sendshot field.
        /// </summary>
        private static int basicSendShotCalls;
        private static int vectorSendShotCalls;
        /// <summary>
        /// Stays -1 until the first ObserveSendShot call, which CaptureState reports as
        /// sendshot_age=-1.000.
        /// </summary>
        private static float lastSendShotAt = -1f;

        /// <summary>
        /// Returns true when there is no observer, so the reload goes through; otherwise the
        /// observer decides. Ensure runs first, so the first call of any entry point creates the
        /// observer.
        /// </summary>
        public static bool AllowSendReload(object weaponType) {
            Ensure();
            return observer == null || observer.AllowSendReload(weaponType);
        }

        /// <summary>
        /// Same pattern as AllowSendReload: allow when there is no observer, otherwise defer to its
        /// checks.
        /// </summary>
        public static bool AllowSendShot(object shotData) {
            Ensure();
            return observer == null || observer.AllowSendShot(shotData);
        }

        /// <summary>
        /// The shotController argument is not used; only the slot and the time are passed on, for
        /// the last_change field in state and guard lines.
        /// </summary>
        public static void BeforeWeaponChange(object shotController, int slot) {
            Ensure();
            if (observer != null) {
                observer.BeforeWeaponChange(slot);
            }
        }

        internal static int BasicSendShotCalls {
            get { return basicSendShotCalls; }
        }

        internal static int VectorSendShotCalls {
            get { return vectorSendShotCalls; }
        }

        internal static float LastSendShotAt {
            get { return lastSendShotAt; }
        }

        /// <summary>
        /// Does not call Ensure, so counts build up even before an observer exists. A
        /// parameterCount of 0 or 1 counts as basic and 2 or more as vector, so 3 bumps
        /// vectorSendShotCalls. The time comes from the same realtimeSinceStartup clock that
        /// CaptureState subtracts from for sendshot_age.
        /// </summary>
        public static void ObserveSendShot(int parameterCount) {
            if (parameterCount <= 1) {
                basicSendShotCalls++;
            } else {
                vectorSendShotCalls++;
            }
            lastSendShotAt = Time.realtimeSinceStartup;
        }

        /// <summary>
        /// DontDestroyOnLoad keeps the host across scene loads, and HideAndDontSave keeps it out of
        /// the hierarchy and out of saved scenes. AddComponent runs Awake at once on the new active
        /// object, so the log path is set before any guard call reaches the observer.
        /// </summary>
        public static void Ensure() {
            if (installed) {
                return;
            }
            installed = true;
            GameObject host = new GameObject("CCWeaponObserver");
            UnityEngine.Object.DontDestroyOnLoad(host);
            host.hideFlags = HideFlags.HideAndDontSave;
            observer = host.AddComponent<WeaponObserver>();
        }
    }

    internal sealed class WeaponObserver : MonoBehaviour {
        /// <summary>
        /// ProbeInterval is the minimum gap in seconds between state probes in Update.
        /// HeartbeatInterval is the longest gap before an unchanged state is written again.
        /// </summary>
        private const float ProbeInterval = 0.10f;
        private const float HeartbeatInterval = 5.0f;
        private const long MaxLogBytes = 8388608;

        /// <summary>
        /// All are resolved by EnsureReflection and stay null while a type lookup fails. Invoke and
        /// GetField turn a null member into a null result rather than an exception.
        /// </summary>
        private MethodInfo shotInstanceGetter;
        private MethodInfo currentWeaponGetter;
        private MethodInfo playerManagerInstanceGetter;
        private MethodInfo networkManagerInstanceGetter;
        private MethodInfo isDeadGetter;
        private FieldInfo localPlayerField;
        private FieldInfo shotBeforeField;
        private FieldInfo shotAfterField;
        private FieldInfo shotGuardField;
        private FieldInfo battleConnectionField;
        private FieldInfo networkConnectionField;
        private FieldInfo protocolPeerField;
        private FieldInfo litePeerField;
        private FieldInfo channelsField;
        private FieldInfo orderedBaseField;
        private FieldInfo orderedNextField;
        private FieldInfo sequencedLocalField;
        private FieldInfo sequencedPendingField;
        private PropertyInfo packetsInQueueProperty;
        private MethodInfo packetLossGetter;
        private MethodInfo weaponModeGetter;
        private MethodInfo weaponIndexGetter;
        private MethodInfo weaponTypeGetter;
        private MethodInfo loadedAmmoGetter;
        private MethodInfo ammoReserveGetter;
        private MethodInfo weaponTransformGetter;
        private MethodInfo systemNameGetter;
        private MethodInfo shotWeaponTypeGetter;
        private MethodInfo shotLaunchModeGetter;
        /// <summary>
        /// True only after every member has resolved; until then EnsureReflection repeats the whole
        /// search on every call.
        /// </summary>
        private bool reflected;
        /// <summary>
        /// Limits the incomplete-reflection message to one line per observer, even though the
        /// lookup is retried.
        /// </summary>
        private bool reflectionFailureLogged;
        /// <summary>
        /// Counted even when LogGuard suppresses the line, and reported in each state line as
        /// block=reloads/shots.
        /// </summary>
        private int blockedReloads;
        private int blockedShots;
        /// <summary>
        /// -1 means no weapon change has been seen yet, logged as last_change=-1@-1.000.
        /// </summary>
        private int lastChangeSlot = -1;
        private float lastWeaponChangeAt = -1.0f;
        private float lastProbeAt;
        private float lastHeartbeatAt;
        private float lastGuardLogAt = -1.0f;
        /// <summary>
        /// The last state string written; it only changes when Update writes a line.
        /// </summary>
        private string lastState = "";
        private string logPath;

        /// <summary>
        /// Prepares the log through BoundedLog before the first write, then records a load marker
        /// line.
        /// </summary>
        private void Awake() {
            logPath = Path.Combine(Application.dataPath, "cc_weapon_stability.log");
            RotateLogIfNeeded();
            Log("observer loaded version=8 mutations=guard-stale-local-weapon+late-projectile-impact input=fire+aim gate=cfc+cfd sendshot=entry ro6=queue rs11=seq+pending+queue");
        }

        internal void BeforeWeaponChange(int slot) {
            lastChangeSlot = slot;
            lastWeaponChangeAt = Time.realtimeSinceStartup;
        }

        /// <summary>
        /// Blocks a reload when the player reads as dead, when there is no current weapon, or when
        /// both types are known and differ. For example, requested 3 with current type 5 is
        /// blocked, while requested 3 with current -1 passes. Returns true when reflection is not
        /// ready or anything throws, so a failing guard never holds back a reload.
        /// </summary>
        internal bool AllowSendReload(object weaponType) {
            try {
                WeaponSnapshot snapshot;
                if (!TryCaptureWeaponSnapshot(out snapshot)) {
                    return true;
                }
                int requestedType = ToInt(weaponType, -1);
                // Dead is also true when the player manager, the local player or the IsDead result
                // is missing, because ToBool falls back to true; a missing local player therefore
                // blocks as dead.
                if (snapshot.Dead) {
                    return BlockReload("dead", requestedType, snapshot);
                }
                if (!snapshot.HasWeapon) {
                    return BlockReload("weapon-null", requestedType, snapshot);
                }
                if (requestedType >= 0 && snapshot.Type >= 0 && requestedType != snapshot.Type) {
                    return BlockReload("type-mismatch", requestedType, snapshot);
                }
            } catch (Exception ex) {
                LogGuardError("reload", ex);
            }
            return true;
        }

        /// <summary>
        /// Checks run in a fixed order and the first match decides: late-impact exemption,
        /// launch-mode filter, then dead, no weapon, type mismatch and hidden weapon. Before
        /// reflection is ready the getters are null, so launchMode and shotType are -1. Neither
        /// early test then blocks, ShotRequiresCurrentWeapon(-1) is false, and the shot is allowed
        /// without a snapshot.
        /// </summary>
        internal bool AllowSendShot(object shotData) {
            try {
                int launchMode = InvokeInt(shotLaunchModeGetter, shotData, -1);
                int shotType = InvokeInt(shotWeaponTypeGetter, shotData, -1);
                // Runs before any snapshot, so these shots pass even when the player is dead or
                // unarmed. Type 9 with mode 0 passes here, while type 9 with mode 1 goes on to the
                // checks.
                if (IsLateProjectileImpact(shotType, launchMode)) {
                    return true;
                }
                // Only modes 0, 1, 5 and 6 are checked against the current weapon; any other mode,
                // including -1 from a failed read, is allowed.
                if (!ShotRequiresCurrentWeapon(launchMode)) {
                    return true;
                }
                WeaponSnapshot snapshot;
                if (!TryCaptureWeaponSnapshot(out snapshot)) {
                    return true;
                }
                if (snapshot.Dead) {
                    return BlockShot("dead", shotType, launchMode, snapshot);
                }
                if (!snapshot.HasWeapon) {
                    return BlockShot("weapon-null", shotType, launchMode, snapshot);
                }
                if (shotType >= 0 && snapshot.Type >= 0 && shotType != snapshot.Type) {
                    return BlockShot("type-mismatch", shotType, launchMode, snapshot);
                }
                // Checked last, so hidden-current is only reported when the player is alive and
                // armed and the types agree or one is unknown.
                if (!snapshot.Visible) {
                    return BlockShot("hidden-current", shotType, launchMode, snapshot);
                }
            } catch (Exception ex) {
                LogGuardError("shot", ex);
            }
            return true;
        }

        /// <summary>
        /// Throttles probes to one per ProbeInterval. lastProbeAt moves before the work, so a probe
        /// that throws is not retried until the next interval.
        /// </summary>
        private void Update() {
            float now = Time.realtimeSinceStartup;
            if (now - lastProbeAt < ProbeInterval) {
                return;
            }
            lastProbeAt = now;
            try {
                // Keeps returning until the game assembly and all members are found; each early
                // return still uses up the interval.
                if (!EnsureReflection()) {
                    return;
                }
                string state = CaptureState();
                // Writes a line when BoundedLog.StateChanged reports a change or HeartbeatInterval
                // has passed. lastState and lastHeartbeatAt only move when a line is written, so
                // an unchanged state gives one heartbeat about every 5 s.
                if (BoundedLog.StateChanged(state, lastState) || now - lastHeartbeatAt >= HeartbeatInterval) {
                    // The label is heartbeat when BoundedLog.StateSame treats both strings as
                    // equal, and state otherwise.
                    string prefix = BoundedLog.StateSame(state, lastState) ? "heartbeat" : "state";
                    Log(prefix + " " + state);
                    lastState = state;
                    lastHeartbeatAt = now;
                }
            } catch (Exception ex) {
                // Logs the full exception text, stack trace included, so the failing step can be
                // found in the log.
                Log("observer update failed error=" + ex.ToString());
            }
        }

        /// <summary>
        /// Finds the loaded assembly named Assembly-CSharp, then looks up types and members by
        /// exact name. Returns false without keeping anything when the assembly or any type is
        /// missing. reflected is set only when every member resolves, so partial success is redone
        /// in full on the next call.
        /// </summary>
        private bool EnsureReflection() {
            if (reflected) {
                return true;
            }
            Assembly assembly = null;
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++) {
                if (assemblies[i].GetName().Name == "Assembly-CSharp") {
                    assembly = assemblies[i];
                    break;
                }
            }
            if (assembly == null) {
                return false;
            }

            Type shotType = assembly.GetType("ShotController");
            Type weaponType = assembly.GetType("WeaponController");
            Type playerManagerType = assembly.GetType("PlayerManager");
            Type networkManagerType = assembly.GetType("NetworkManager");
            Type combatPlayerType = assembly.GetType("CombatPlayer");
            Type weaponStateType = assembly.GetType("cn");
            Type shotData = assembly.GetType("lb");
            Type liteConnection = assembly.GetType("js");
            Type protocolPeerType = assembly.GetType("dw");
            Type liteNetPeer = assembly.GetType("jf");
            Type channelsType = assembly.GetType("hh");
            Type orderedChannelType = assembly.GetType("hm");
            Type sequencedChannelType = assembly.GetType("hn");
            Type liteNetChannel = assembly.GetType("LiteNetLib.BaseChannel");
            // Any missing type stops the work before the member lookup, and the failure is written
            // once through LogReflectionFailure.
            if (shotType == null || weaponType == null || playerManagerType == null || networkManagerType == null || combatPlayerType == null || weaponStateType == null || shotData == null || liteConnection == null || protocolPeerType == null || liteNetPeer == null || channelsType == null || orderedChannelType == null || sequencedChannelType == null || liteNetChannel == null) {
                LogReflectionFailure("type lookup");
                return false;
            }

            // FindMethod only matches parameterless overloads, which is how the getters and
            // CalcMode are later invoked.
            shotInstanceGetter = FindMethod(shotType, "get_Instance", true);
            currentWeaponGetter = FindMethod(weaponType, "get_CurrentWeapon", false);
            playerManagerInstanceGetter = FindMethod(playerManagerType, "get_Instance", true);
            networkManagerInstanceGetter = FindMethod(networkManagerType, "get_Instance", true);
            // Fields are looked up with explicit binding flags. A field that exists only with
            // another visibility, or as static, is not found and leaves its entry null.
            localPlayerField = playerManagerType.GetField("LocalPlayer", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            shotBeforeField = networkManagerType.GetField("cfc", BindingFlags.NonPublic | BindingFlags.Instance);
            shotAfterField = networkManagerType.GetField("cfd", BindingFlags.NonPublic | BindingFlags.Instance);
            shotGuardField = shotType.GetField("cty", BindingFlags.NonPublic | BindingFlags.Instance);
            battleConnectionField = networkManagerType.GetField("bac", BindingFlags.NonPublic | BindingFlags.Instance);
            networkConnectionField = liteConnection.GetField("cjn", BindingFlags.NonPublic | BindingFlags.Instance);
            protocolPeerField = protocolPeerType.GetField("zz", BindingFlags.Instance | BindingFlags.Public);
            litePeerField = liteNetPeer.GetField("cbi", BindingFlags.NonPublic | BindingFlags.Instance);
            channelsField = channelsType.GetField("btz", BindingFlags.NonPublic | BindingFlags.Instance);
            orderedBaseField = orderedChannelType.GetField("bwb", BindingFlags.NonPublic | BindingFlags.Instance);
            orderedNextField = orderedChannelType.GetField("bvz", BindingFlags.NonPublic | BindingFlags.Instance);
            sequencedLocalField = sequencedChannelType.GetField("bwj", BindingFlags.NonPublic | BindingFlags.Instance);
            sequencedPendingField = sequencedChannelType.GetField("bwl", BindingFlags.NonPublic | BindingFlags.Instance);
            packetsInQueueProperty = liteNetChannel.GetProperty("PacketsInQueue", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            packetLossGetter = FindMethod(networkManagerType, "GetPacketLoss", false);
            isDeadGetter = FindMethod(combatPlayerType, "get_IsDead", false);
            weaponModeGetter = FindMethod(weaponStateType, "CalcMode", false);
            weaponIndexGetter = FindMethod(weaponStateType, "get_Index", false);
            weaponTypeGetter = FindMethod(weaponStateType, "get_Type", false);
            loadedAmmoGetter = FindMethod(weaponStateType, "get_LoadedAmmo", false);
            ammoReserveGetter = FindMethod(weaponStateType, "get_AmmoReserve", false);
            weaponTransformGetter = FindMethod(weaponStateType, "get_Transform", false);
            systemNameGetter = FindMethod(weaponStateType, "get_SystemName", false);
            shotWeaponTypeGetter = FindMethod(shotData, "get_WeaponType", false);
            shotLaunchModeGetter = FindMethod(shotData, "get_LaunchMode", false);
            // A single null here leaves reflected false even though the non-null members stay
            // assigned.
            reflected = shotInstanceGetter != null && currentWeaponGetter != null
                && playerManagerInstanceGetter != null && localPlayerField != null
                && isDeadGetter != null && networkManagerInstanceGetter != null
                && shotBeforeField != null && shotAfterField != null && shotGuardField != null
                && battleConnectionField != null && networkConnectionField != null
                && protocolPeerField != null && litePeerField != null && channelsField != null
                && orderedBaseField != null && orderedNextField != null
                && sequencedLocalField != null && sequencedPendingField != null
                && packetsInQueueProperty != null && packetLossGetter != null
                && weaponModeGetter != null && weaponIndexGetter != null && weaponTypeGetter != null
                && loadedAmmoGetter != null && ammoReserveGetter != null
                && weaponTransformGetter != null && systemNameGetter != null
                && shotWeaponTypeGetter != null && shotLaunchModeGetter != null;
            if (reflected) {
                Log("observer reflection ready");
            } else {
                LogReflectionFailure("member lookup");
            }
            return reflected;
        }

        /// <summary>
        /// Builds the state line from fresh reads on every probe. Each read goes through the
        /// null-tolerant helpers, so missing objects appear as fallbacks such as dead=1,
        /// guard=-1.000, loss=-1 or index=-1 instead of throwing.
        /// </summary>
        private string CaptureState() {
            object localPlayerManager = Invoke(playerManagerInstanceGetter, null);
            object localPlayer = GetField(localPlayerField, localPlayerManager);
            bool dead = ToBool(Invoke(isDeadGetter, localPlayer), true);
            object networkManager = Invoke(networkManagerInstanceGetter, null);
            bool shotBefore = ToBool(GetField(shotBeforeField, networkManager), false);
            bool shotAfter = ToBool(GetField(shotAfterField, networkManager), false);
            bool fire = Input.GetMouseButton(0);
            bool aim = Input.GetMouseButton(1);
            object shotController = Invoke(shotInstanceGetter, null);
            float shotGuard = ToFloat(GetField(shotGuardField, shotController), -1.0f);
            int packetLoss = ToInt(Invoke(packetLossGetter, networkManager), -1);
            string transport = CaptureShotTransport(networkManager);
            string sequence = CaptureSequencedShotTransport(networkManager);
            // sendshot_age is the time in seconds since the last ObserveSendShot call, or -1.000
            // if there was none. A call at 12.0 s read at 12.25 s gives 0.250.
            string sendCounts = Runtime.BasicSendShotCalls + "/" + Runtime.VectorSendShotCalls;
            float sendAge = Runtime.LastSendShotAt < 0.0f ? -1.0f
                : Time.realtimeSinceStartup - Runtime.LastSendShotAt;
            // shot_enabled and shot_active are 0 when the controller is missing or is not a
            // MonoBehaviour.
            MonoBehaviour shotMonoBehaviour = shotController as MonoBehaviour;
            bool shotEnabled = shotMonoBehaviour != null && shotMonoBehaviour.enabled;
            bool shotActive = shotMonoBehaviour != null && shotMonoBehaviour.gameObject.activeInHierarchy;
            object weapon = Invoke(currentWeaponGetter, shotController);
            // Without a current weapon the line stops after the shared fields and ends with
            // weapon=null instead of the weapon fields.
            if (weapon == null) {
                return "dead=" + Bool(dead) + " fire=" + Bool(fire) + " aim=" + Bool(aim)
                    + " gate=" + Bool(shotBefore) + "/" + Bool(shotAfter)
                    + " sendshot=" + sendCounts + " sendshot_age=" + Float(sendAge)
                    + " block=" + blockedReloads + "/" + blockedShots
                    + " last_change=" + lastChangeSlot + "@" + Float(lastWeaponChangeAt < 0
                        ? -1.0f : Time.realtimeSinceStartup - lastWeaponChangeAt)
                    + " ro6=" + transport + " rs11=" + sequence + " loss=" + packetLoss
                    + " guard=" + Float(shotGuard)
                    + " shot_enabled=" + Bool(shotEnabled) + " shot_active=" + Bool(shotActive)
                    + " weapon=null";
            }
            object mode = Invoke(weaponModeGetter, weapon);
            int index = ToInt(Invoke(weaponIndexGetter, weapon), -1);
            int type = ToInt(Invoke(weaponTypeGetter, weapon), -1);
            int loaded = ToInt(Invoke(loadedAmmoGetter, weapon), -1);
            int reserve = ToInt(Invoke(ammoReserveGetter, weapon), -1);
            // Convert.ToString turns a null name into an empty string. FindChild then returns
            // null, and HasVisibleRenderer searches from the weapon root.
            string systemName = Convert.ToString(Invoke(systemNameGetter, weapon));
            Transform root = Invoke(weaponTransformGetter, weapon) as Transform;
            string rootName = root == null ? "null" : root.name;
            bool rootActive = root != null && root.gameObject.activeInHierarchy;
            bool visible = HasVisibleRenderer(root, systemName);
            return "dead=" + Bool(dead) + " fire=" + Bool(fire) + " aim=" + Bool(aim)
                + " gate=" + Bool(shotBefore) + "/" + Bool(shotAfter)
                + " sendshot=" + sendCounts + " sendshot_age=" + Float(sendAge)
                + " block=" + blockedReloads + "/" + blockedShots
                + " last_change=" + lastChangeSlot + "@" + Float(lastWeaponChangeAt < 0
                    ? -1.0f : Time.realtimeSinceStartup - lastWeaponChangeAt)
                + " ro6=" + transport + " rs11=" + sequence + " loss=" + packetLoss
                + " guard=" + Float(shotGuard) + " shot_enabled=" + Bool(shotEnabled)
                + " shot_active=" + Bool(shotActive)
                + " index=" + index + " type=" + type
                + " mode=" + (mode == null ? "null" : mode.ToString())
                + " ammo=" + loaded + "/" + reserve + " root=" + rootName
                + " root_active=" + Bool(rootActive) + " visible=" + Bool(visible)
                + " system=" + systemName;
        }

        /// <summary>
        /// Follows the field chain from the network manager down to the peer's channel array and
        /// reports channel slot 6 as base/next/missing/queued. A short array or an empty slot gives
        /// none. Any exception in the chain, including an unexpected field type, gives error, so
        /// the rest of the state line is still built.
        /// </summary>
        private string CaptureShotTransport(object networkManager) {
            try {
                object liteConnection = GetField(battleConnectionField, networkManager);
                object protocolPeer = GetField(networkConnectionField, liteConnection);
                object netPeer = GetField(protocolPeerField, protocolPeer);
                object litePeer = GetField(litePeerField, netPeer);
                Array channels = GetField(channelsField, litePeer) as Array;
                if (channels == null || channels.Length <= 6) {
                    return "none";
                }
                object channel = channels.GetValue(6);
                if (channel == null) {
                    return "none";
                }
                int localSequence = ToInt(GetField(orderedBaseField, channel), -1);
                int remoteSequence = ToInt(GetField(orderedNextField, channel), -1);
                // Distance from base to next in a wrapping space of 32768 values. Base 32760 and
                // next 5 give (5 - 32760 + 32768) % 32768 = 13. Equal values give 0, and -1 marks
                // a failed read.
                int missing = localSequence < 0 || remoteSequence < 0
                    ? -1 : (remoteSequence - localSequence + 32768) % 32768;
                int queued = ToInt(packetsInQueueProperty.GetValue(channel, null), -1);
                return localSequence + "/" + remoteSequence + "/" + missing + "/" + queued;
            } catch {
                return "error";
            }
        }

        /// <summary>
        /// Uses the same field chain as CaptureShotTransport but reports channel slot 11 as
        /// local/pending/queued, with the same none and error results.
        /// </summary>
        private string CaptureSequencedShotTransport(object networkManager) {
            try {
                object liteConnection = GetField(battleConnectionField, networkManager);
                object protocolPeer = GetField(networkConnectionField, liteConnection);
                object netPeer = GetField(protocolPeerField, protocolPeer);
                object litePeer = GetField(litePeerField, netPeer);
                Array channels = GetField(channelsField, litePeer) as Array;
                if (channels == null || channels.Length <= 11) {
                    return "none";
                }
                object channel = channels.GetValue(11);
                if (channel == null) {
                    return "none";
                }
                int localSequence = ToInt(GetField(sequencedLocalField, channel), -1);
                // pending is a presence flag: 1 when the field holds any object, 0 when it is
                // null.
                int pending = GetField(sequencedPendingField, channel) == null ? 0 : 1;
                int queued = ToInt(packetsInQueueProperty.GetValue(channel, null), -1);
                return localSequence + "/" + pending + "/" + queued;
            } catch {
                return "error";
            }
        }

        /// <summary>
        /// Reads the same sources as CaptureState, at the moment of the guard call rather than from
        /// the last probe. Returns false only when reflection is not ready. With HasWeapon false,
        /// Type and Index are -1, Mode is "null" and Visible is false, while Loaded and Reserve
        /// stay 0 and both names stay null.
        /// </summary>
        private bool TryCaptureWeaponSnapshot(out WeaponSnapshot snapshot) {
            snapshot = new WeaponSnapshot();
            if (!EnsureReflection()) {
                return false;
            }
            object localPlayerManager = Invoke(playerManagerInstanceGetter, null);
            object localPlayer = GetField(localPlayerField, localPlayerManager);
            snapshot.Dead = ToBool(Invoke(isDeadGetter, localPlayer), true);
            object shotController = Invoke(shotInstanceGetter, null);
            object weapon = Invoke(currentWeaponGetter, shotController);
            snapshot.HasWeapon = weapon != null;
            if (!snapshot.HasWeapon) {
                snapshot.Type = -1;
                snapshot.Index = -1;
                snapshot.Mode = "null";
                snapshot.Visible = false;
                return true;
            }
            snapshot.Index = InvokeInt(weaponIndexGetter, weapon, -1);
            snapshot.Type = InvokeInt(weaponTypeGetter, weapon, -1);
            object mode = Invoke(weaponModeGetter, weapon);
            snapshot.Mode = mode == null ? "null" : mode.ToString();
            snapshot.Loaded = InvokeInt(loadedAmmoGetter, weapon, -1);
            snapshot.Reserve = InvokeInt(ammoReserveGetter, weapon, -1);
            snapshot.SystemName = Convert.ToString(Invoke(systemNameGetter, weapon));
            Transform root = Invoke(weaponTransformGetter, weapon) as Transform;
            snapshot.RootName = root == null ? "null" : root.name;
            snapshot.Visible = HasVisibleRenderer(root, snapshot.SystemName);
            return true;
        }

        /// <summary>
        /// Launch modes whose shots are checked against the current weapon; any other value skips
        /// those checks.
        /// </summary>
        private static bool ShotRequiresCurrentWeapon(int launchMode) {
            return launchMode == 0 || launchMode == 1
                || launchMode == 5 || launchMode == 6;
        }

        /// <summary>
        /// Shot types 8, 9 and 15 are exempt from all checks unless the launch mode is 1.
        /// </summary>
        private static bool IsLateProjectileImpact(int shotType, int launchMode) {
            return (shotType == 8 || shotType == 9 || shotType == 15)
                && launchMode != 1;
        }

        /// <summary>
        /// Always returns false so callers can return it directly; the counter moves even when the
        /// log line is throttled.
        /// </summary>
        private bool BlockReload(string reason, int requestedType, WeaponSnapshot snapshot) {
            blockedReloads++;
            LogGuard("block reload reason=" + reason + " requested=" + requestedType, snapshot);
            return false;
        }

        private bool BlockShot(string reason, int shotType, int launchMode, WeaponSnapshot snapshot) {
            blockedShots++;
            LogGuard("block shot reason=" + reason + " shot_type=" + shotType + " mode=" + launchMode, snapshot);
            return false;
        }

        /// <summary>
        /// Writes at most one guard line per 50 ms; blocks inside that window are counted but not
        /// logged. The timestamp is shared with LogGuardError, so a line of either kind delays the
        /// other.
        /// </summary>
        private void LogGuard(string prefix, WeaponSnapshot snapshot) {
            float now = Time.realtimeSinceStartup;
            if (now - lastGuardLogAt < 0.05f) {
                return;
            }
            lastGuardLogAt = now;
            Log(prefix + " current_type=" + snapshot.Type
                + " index=" + snapshot.Index
                + " current_mode=" + snapshot.Mode
                + " ammo=" + snapshot.Loaded + "/" + snapshot.Reserve
                + " visible=" + Bool(snapshot.Visible)
                + " dead=" + Bool(snapshot.Dead)
                + " root=" + snapshot.RootName
                + " system=" + snapshot.SystemName
                + " last_change=" + lastChangeSlot
                + "@" + Float(lastWeaponChangeAt < 0 ? -1.0f : now - lastWeaponChangeAt));
        }

        /// <summary>
        /// Logs only the exception message, at most once per 250 ms, measured from the last guard
        /// line of either kind.
        /// </summary>
        private void LogGuardError(string kind, Exception ex) {
            float now = Time.realtimeSinceStartup;
            if (now - lastGuardLogAt < 0.25f) {
                return;
            }
            lastGuardLogAt = now;
            Log("guard " + kind + " failed error=" + ex.Message);
        }

        /// <summary>
        /// A weapon is visible only when its root is active and an enabled renderer on an active
        /// object sits under the child named systemName, or under the root when no such child
        /// exists. GetComponentsInChildren(true) also returns renderers on inactive objects, and
        /// the loop then rejects them.
        /// </summary>
        private static bool HasVisibleRenderer(Transform root, string systemName) {
            if (root == null || !root.gameObject.activeInHierarchy) {
                return false;
            }
            Transform systemRoot = FindChild(root, systemName);
            Renderer[] renderers = (systemRoot == null ? root : systemRoot)
                .GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++) {
                if (renderers[i] != null && renderers[i].enabled
                        && renderers[i].gameObject.activeInHierarchy) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Depth-first, pre-order search that returns the first transform with exactly this name,
        /// the root itself included; a null or empty name finds nothing.
        /// </summary>
        private static Transform FindChild(Transform root, string name) {
            if (root == null || string.IsNullOrEmpty(name)) {
                return null;
            }
            if (root.name == name) {
                return root;
            }
            for (int i = 0; i < root.childCount; i++) {
                Transform found = FindChild(root.GetChild(i), name);
                if (found != null) {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Passing Type.EmptyTypes limits the match to overloads without parameters, so overloads
        /// with parameters never make the lookup ambiguous.
        /// </summary>
        private static MethodInfo FindMethod(Type type, string name, bool isStatic) {
            BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic
                | (isStatic ? BindingFlags.Static : BindingFlags.Instance);
            return type.GetMethod(name, flags, null, Type.EmptyTypes, null);
        }

        /// <summary>
        /// A null method, or an instance method without a target, gives null instead of throwing.
        /// Exceptions raised inside the invoked method still reach the caller's try block.
        /// </summary>
        private static object Invoke(MethodInfo method, object target) {
            if (method == null || (!method.IsStatic && target == null)) {
                return null;
            }
            return method.Invoke(target, null);
        }

        private static int InvokeInt(MethodInfo method, object target, int fallback) {
            return ToInt(Invoke(method, target), fallback);
        }

        /// <summary>
        /// A null field or null target gives null, which lets each step of a field chain pass a
        /// missing object on without checks.
        /// </summary>
        private static object GetField(FieldInfo field, object target) {
            return field == null || target == null ? null : field.GetValue(target);
        }

        /// <summary>
        /// Null or unconvertible values give the fallback. Convert.ToInt32 also throws for values
        /// outside the int range, so a long above int.MaxValue gives the fallback too.
        /// </summary>
        private static int ToInt(object value, int fallback) {
            try {
                return value == null ? fallback : Convert.ToInt32(value);
            } catch {
                return fallback;
            }
        }

        private static float ToFloat(object value, float fallback) {
            try {
                return value == null ? fallback : Convert.ToSingle(value);
            } catch {
                return fallback;
            }
        }

        /// <summary>
        /// Uses three decimals in the invariant culture, so 1.5f is written as 1.500 whatever the
        /// system locale.
        /// </summary>
        private static string Float(float value) {
            return value.ToString("0.000", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Convert.ToBoolean maps 0 to false and any other number to true; strings other than True
        /// or False throw and give the fallback.
        /// </summary>
        private static bool ToBool(object value, bool fallback) {
            try {
                return value == null ? fallback : Convert.ToBoolean(value);
            } catch {
                return fallback;
            }
        }

        /// <summary>
        /// Flags appear as 1 or 0 in every log line.
        /// </summary>
        private static int Bool(bool value) {
            return value ? 1 : 0;
        }

        /// <summary>
        /// Only the first failure reason is ever written, because the flag is never cleared.
        /// </summary>
        private void LogReflectionFailure(string reason) {
            if (!reflectionFailureLogged) {
                reflectionFailureLogged = true;
                Log("observer reflection incomplete reason=" + reason);
            }
        }

        private void RotateLogIfNeeded() {
            BoundedLog.Prepare(logPath);
        }

        private void Log(string message) {
            BoundedLog.Write(logPath, message);
        }

        /// <summary>
        /// Value type filled by TryCaptureWeaponSnapshot and passed by copy into the block and log
        /// helpers, so later changes by the game do not alter a logged block.
        /// </summary>
        private struct WeaponSnapshot {
            public bool Dead;
            public bool HasWeapon;
            public bool Visible;
            public int Index;
            public int Type;
            public int Loaded;
            public int Reserve;
            public string Mode;
            public string SystemName;
            public string RootName;
        }
    }
}
