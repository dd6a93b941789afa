/*
 * Hosts the respawn repair in the game at runtime. Runtime.Ensure creates a single hidden,
 * scene-persistent object carrying RespawnLifecycleController, and Runtime.ObserveSpawnRequest
 * forwards observed spawn requests to it. On each Update the controller resolves the game's HUD,
 * player manager, player and network types by reflection (once, after the first success), and
 * reads the death, guest, team, game mode and HUD state values. It forces team selection open when
 * a team is required, derives a blocked flag, and ticks RespawnFlow. It then applies the returned
 * action through reflected setters and calls, appending each step to a size-rotated log file in
 * the data folder.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace CCRespawnLifecycleRuntime
{
    public static class Runtime
    {
        private static bool installed;
        private static RespawnLifecycleController controller;

        /// <summary>
        /// Only the first call builds the object; installed is set before creation, so later calls
        /// return at once. DontDestroyOnLoad keeps the controller alive across scene loads, and
        /// HideAndDontSave keeps it out of the hierarchy and saved scenes.
        /// </summary>
        public static void Ensure()
        {
            if (installed)
            {
                return;
            }

            installed = true;
            GameObject owner = new GameObject("CCRespawnLifecycle");
            UnityEngine.Object.DontDestroyOnLoad(owner);
            owner.hideFlags = HideFlags.HideAndDontSave;
            controller = owner.AddComponent<RespawnLifecycleController>();
        }

        /// <summary>
        /// Calls Ensure first, so a request seen before any other setup still gets a controller to
        /// record it.
        /// </summary>
        public static void ObserveSpawnRequest(short team)
        {
            Ensure();
            if (controller != null)
            {
                controller.ObserveSpawnRequest(team);
            }
        }
    }

    internal sealed class RespawnLifecycleController : MonoBehaviour
    {
        /// <summary>
        /// 4 MiB; checked only once, when the controller wakes.
        /// </summary>
        private const long MaxLogBytes = 4 * 1024 * 1024;
        private readonly RespawnFlow flow = new RespawnFlow();

        private MethodInfo hudInstanceGetter;
        private MethodInfo playerManagerInstanceGetter;
        private MethodInfo networkManagerInstanceGetter;
        private MethodInfo playerStateGetter;
        private MethodInfo playerStateSetter;
        private MethodInfo showSelectTeamGetter;
        private MethodInfo showSelectTeamSetter;
        private MethodInfo showCursorMethod;
        private MethodInfo isDeadGetter;
        private MethodInfo isGuestGetter;
        private MethodInfo teamGetter;
        private MethodInfo roomSettingsGetter;
        private MethodInfo gameModeGetter;
        private FieldInfo localPlayerField;
        private FieldInfo respawnDelayField;
        private MethodInfo updateHealthMethod;
        private MethodInfo sendSpawnRequestMethod;
        private bool reflected;
        private bool reflectionFailureLogged;
        private bool teamSelectionForced;
        private int lastLoggedGeneration;
        private string logPath;

        private void Awake()
        {
            logPath = Path.Combine(Application.dataPath, "cc_respawn_lifecycle.log");
            RotateLogIfNeeded();
            Log("loaded version=4 manual=true retries=2 timeout=6s team_selection_recovery=true");
        }

        internal void ObserveSpawnRequest(short team)
        {
            // Uses realtimeSinceStartup, the same clock as Update, because RespawnFlow compares
            // these timestamps with the ones Tick receives.
            float now = Time.realtimeSinceStartup;
            flow.ObserveRequest(now, team);
            Log("request observed generation=" + flow.Generation + " attempt="
                + flow.Attempts + " team=" + team);
        }

        private void Update()
        {
            try
            {
                // Reflection is retried every frame until it succeeds; until then the controller
                // does nothing.
                if (!EnsureReflection())
                {
                    return;
                }

                object hud = InvokeGetter(hudInstanceGetter, null);
                object playerManager = InvokeGetter(playerManagerInstanceGetter, null);
                object localPlayer = GetFieldValue(localPlayerField, playerManager);
                // Without a HUD, manager or local player there is nothing to repair, so any
                // remembered death and request state is dropped rather than carried into the next
                // player.
                if (hud == null || playerManager == null || localPlayer == null)
                {
                    flow.Reset();
                    return;
                }

                bool dead = GetBool(InvokeGetter(isDeadGetter, localPlayer), false);
                bool guest = GetBool(InvokeGetter(isGuestGetter, localPlayer), false);
                // Fallbacks matter here: an unreadable team becomes -1, which counts as no team,
                // and an unreadable state becomes -1, which matches no CombatPlayer constant, so
                // Tick returns no action for it.
                int team = GetInt(InvokeGetter(teamGetter, localPlayer), -1);
                bool showSelectTeam = GetBool(InvokeGetter(showSelectTeamGetter, null), false);
                int state = GetInt(InvokeGetter(playerStateGetter, hud), -1);
                int gameMode = GetGameMode(playerManager);
                bool teamSelectionRequired = RespawnFlow.TeamSelectionRequired(gameMode, team, guest);
                // Reopens team selection when the mode needs a team but the HUD has hidden the
                // picker, and shows the cursor so the player can use it; teamSelectionForced
                // limits the log to once per episode until a team is no longer required.
                if (!showSelectTeam && teamSelectionRequired)
                {
                    SetShowSelectTeam(true);
                    showCursorMethod.Invoke(
                        showCursorMethod.IsStatic ? null : hud,
                        null
                    );
                    showSelectTeam = true;
                    if (!teamSelectionForced)
                    {
                        teamSelectionForced = true;
                        Log("team selection restored mode=" + gameMode + " team=" + team
                            + " state=" + state);
                    }
                }
                else if (!teamSelectionRequired)
                {
                    teamSelectionForced = false;
                }
                // The flow must not act while the player is a guest, is choosing a team, is in
                // mode 64, or while the HUD is already handling a request or is locked.
                bool blocked = guest
                    || RespawnFlow.TeamSelectionBlocked(gameMode, team, showSelectTeam)
                    || gameMode == 64
                    || state == CombatPlayer.SpawnRequested
                    || state == CombatPlayer.RequestTimedOut
                    || state == CombatPlayer.RequestProcessing
                    || state == CombatPlayer.Locked;

                float now = Time.realtimeSinceStartup;
                float delay = GetRespawnDelay(hud);
                // Both values are read before Tick, because Tick resets pending when the player is
                // alive; that earlier value is what shows a request was answered by a spawn.
                bool wasPending = flow.Pending;
                int generationBefore = flow.Generation;
                RespawnFlowAction action = flow.Tick(dead, state, now, delay, blocked);

                if (!dead && wasPending)
                {
                    Log("spawn acknowledged generation=" + generationBefore + " state=" + state);
                }

                // Logs each death once, since generation changes only on the first dead tick of a
                // death.
                if (dead && flow.Generation != lastLoggedGeneration)
                {
                    lastLoggedGeneration = flow.Generation;
                    Log("death observed generation=" + flow.Generation + " state=" + state
                        + " mode=" + gameMode + " delay=" + delay.ToString("F2"));
                }

                switch (action)
                {
                    case RespawnFlowAction.StartDeathFlow:
                        Log("repair UpdateHealth generation=" + flow.Generation
                            + " state=" + state);
                        // Invoked on the HUD instance, so UpdateHealth is expected to be an
                        // instance method.
                        updateHealthMethod.Invoke(hud, null);
                        break;
                    case RespawnFlowAction.SetDeadReady:
                        SetPlayerState(hud, CombatPlayer.DeadReady);
                        Log("repair DeadReady generation=" + flow.Generation
                            + " from_state=" + state);
                        break;
                    case RespawnFlowAction.RetryRequest:
                        RetryRequest();
                        break;
                    case RespawnFlowAction.ReopenManualRespawn:
                        // Writing DeadReady puts the HUD back into the state where the player can
                        // request a respawn by hand.
                        SetPlayerState(hud, CombatPlayer.DeadReady);
                        Log("request timeout; manual prompt reopened generation=" + flow.Generation);
                        break;
                }
            }
            catch (Exception ex)
            {
                Log("update failed: " + Unwrap(ex));
            }
        }

        private void RetryRequest()
        {
            // The team comes from the last observed request; -1 means none was recorded or pending
            // was cleared.
            int team = flow.Team;
            if (team < 0)
            {
                Log("retry skipped invalid team=" + team);
                return;
            }

            // A static SendSpawnRequest needs no instance; an instance method needs
            // NetworkManager.Instance, and without it the retry is skipped for this frame.
            object network = sendSpawnRequestMethod.IsStatic
                ? null
                : InvokeGetter(networkManagerInstanceGetter, null);
            if (!sendSpawnRequestMethod.IsStatic && network == null)
            {
                Log("retry skipped NetworkManager.Instance is null");
                return;
            }

            Log("request retry generation=" + flow.Generation + " next_attempt="
                + (flow.Attempts + 1) + " team=" + team);
            // The parameter is short, so the stored int is narrowed; Convert.ToInt16 throws if it
            // is out of range, and Update's catch logs that.
            sendSpawnRequestMethod.Invoke(network, new object[] { Convert.ToInt16(team) });
        }

        /// <summary>
        /// Resolves every member at once; any missing type or member throws, leaves reflected
        /// false, and is logged only on the first failure.
        /// </summary>
        private bool EnsureReflection()
        {
            if (reflected)
            {
                return true;
            }

            try
            {
                Assembly assembly = FindGameAssembly();
                Type hudType = assembly.GetType("GameHUD", true);
                Type playerManagerType = assembly.GetType("PlayerManager", true);
                Type combatPlayerType = assembly.GetType("CombatPlayer", true);
                Type networkManagerType = assembly.GetType("NetworkManager", true);

                hudInstanceGetter = FindMethod(hudType, "get_Instance", Type.EmptyTypes);
                playerManagerInstanceGetter = FindMethod(playerManagerType, "get_Instance", Type.EmptyTypes);
                networkManagerInstanceGetter = FindMethod(networkManagerType, "get_Instance", Type.EmptyTypes);
                playerStateGetter = FindMethod(hudType, "get_PlayerState", Type.EmptyTypes);
                playerStateSetter = FindSingleParameterMethod(hudType, "set_PlayerState");
                showSelectTeamGetter = FindMethod(hudType, "get_ShowSelectTeam", Type.EmptyTypes);
                showSelectTeamSetter = FindSingleParameterMethod(hudType, "set_ShowSelectTeam");
                showCursorMethod = FindMethod(hudType, "ShowCursor", Type.EmptyTypes);
                isDeadGetter = FindMethod(combatPlayerType, "get_IsDead", Type.EmptyTypes);
                isGuestGetter = FindMethod(combatPlayerType, "get_IsGuest", Type.EmptyTypes);
                teamGetter = FindMethod(combatPlayerType, "get_Team", Type.EmptyTypes);
                roomSettingsGetter = FindMethod(playerManagerType, "get_RoomSettings", Type.EmptyTypes);
                // GameMode is looked up on whatever type RoomSettings returns, so the room
                // settings type need not be known by name.
                gameModeGetter = FindMethod(roomSettingsGetter.ReturnType, "get_GameMode", Type.EmptyTypes);
                localPlayerField = FindField(playerManagerType, "LocalPlayer");
                // Optional: when this field is absent, GetRespawnDelay receives null and uses the
                // default of 6 seconds.
                respawnDelayField = FindOptionalField(hudType, "bji");
                updateHealthMethod = FindMethod(hudType, "UpdateHealth", Type.EmptyTypes);
                sendSpawnRequestMethod = FindMethod(
                    networkManagerType,
                    "SendSpawnRequest",
                    new Type[] { typeof(short) }
                );

                reflected = true;
                Log("reflection ok");
                return true;
            }
            catch (Exception ex)
            {
                if (!reflectionFailureLogged)
                {
                    reflectionFailureLogged = true;
                    Log("reflection failed: " + Unwrap(ex));
                }
                return false;
            }
        }

        private int GetGameMode(object playerManager)
        {
            object roomSettings = InvokeGetter(roomSettingsGetter, playerManager);
            return GetInt(InvokeGetter(gameModeGetter, roomSettings), -1);
        }

        /// <summary>
        /// Applies the same range rule as RespawnFlow.NormalizeDelay, so a null, unconvertible or
        /// out-of-range value becomes 6 seconds before Tick adds its grace time.
        /// </summary>
        private float GetRespawnDelay(object hud)
        {
            object value = GetFieldValue(respawnDelayField, hud);
            try
            {
                float delay = value == null ? 6f : Convert.ToSingle(value);
                return delay > 0f && delay < 30f ? delay : 6f;
            }
            catch
            {
                return 6f;
            }
        }

        /// <summary>
        /// Picks the first loaded assembly that defines GameHUD; the exception it throws when none
        /// does is caught by EnsureReflection.
        /// </summary>
        private static Assembly FindGameAssembly()
        {
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                if (!object.ReferenceEquals(assemblies[i].GetType("GameHUD"), null))
                {
                    return assemblies[i];
                }
            }
            throw new TypeLoadException("GameHUD assembly was not loaded");
        }

        private static FieldInfo FindField(Type type, string name)
        {
            FieldInfo field = type.GetField(name, BindingFlags.Public | BindingFlags.NonPublic
                | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy);
            if (field == null)
            {
                throw new MissingMemberException(type.FullName, name);
            }
            return field;
        }

        private static FieldInfo FindOptionalField(Type type, string name)
        {
            return type.GetField(name, BindingFlags.Public | BindingFlags.NonPublic
                | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy);
        }

        /// <summary>
        /// Searches public and non-public, instance and static members, including static members of
        /// base types, and matches the parameter types exactly; a miss throws so EnsureReflection
        /// fails as a whole.
        /// </summary>
        private static MethodInfo FindMethod(Type type, string name, Type[] parameters)
        {
            MethodInfo method = type.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic
                | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy,
                null, parameters, null);
            if (method == null)
            {
                throw new MissingMethodException(type.FullName, name);
            }
            return method;
        }

        /// <summary>
        /// Used for setters whose parameter type is not known ahead of time; if several
        /// one-parameter overloads share the name, the first one GetMethods lists is taken.
        /// </summary>
        private static MethodInfo FindSingleParameterMethod(Type type, string name)
        {
            MethodInfo[] methods = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic
                | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy);
            for (int i = 0; i < methods.Length; i++)
            {
                if (methods[i].Name == name && methods[i].GetParameters().Length == 1)
                {
                    return methods[i];
                }
            }
            throw new MissingMethodException(type.FullName, name);
        }

        /// <summary>
        /// Returns null instead of throwing when the getter is missing or an instance getter has no
        /// instance, so a null can flow through chains such as GetGameMode and end as a fallback
        /// value.
        /// </summary>
        private static object InvokeGetter(MethodInfo getter, object instance)
        {
            return getter != null && (getter.IsStatic || instance != null)
                ? getter.Invoke(getter.IsStatic ? null : instance, null)
                : null;
        }

        private static object GetFieldValue(FieldInfo field, object instance)
        {
            return field != null && (field.IsStatic || instance != null)
                ? field.GetValue(field.IsStatic ? null : instance)
                : null;
        }

        /// <summary>
        /// Enum.ToObject is needed because Convert.ChangeType cannot produce an enum; for example,
        /// value 2 becomes the enum member whose underlying value is 2.
        /// </summary>
        private void SetPlayerState(object hud, int value)
        {
            Type parameterType = playerStateSetter.GetParameters()[0].ParameterType;
            object converted = parameterType.IsEnum
                ? Enum.ToObject(parameterType, value)
                : Convert.ChangeType(value, parameterType);
            playerStateSetter.Invoke(playerStateSetter.IsStatic ? null : hud, new object[] { converted });
        }

        /// <summary>
        /// For an instance setter the HUD is fetched again here, because the caller does not pass
        /// it in.
        /// </summary>
        private void SetShowSelectTeam(bool value)
        {
            Type parameterType = showSelectTeamSetter.GetParameters()[0].ParameterType;
            object converted = Convert.ChangeType(value, parameterType);
            showSelectTeamSetter.Invoke(
                showSelectTeamSetter.IsStatic ? null : InvokeGetter(hudInstanceGetter, null),
                new object[] { converted }
            );
        }

        /// <summary>
        /// Any null or unconvertible value yields the fallback instead of an exception.
        /// </summary>
        private static int GetInt(object value, int fallback)
        {
            try { return value == null ? fallback : Convert.ToInt32(value); } catch { return fallback; }
        }

        private static bool GetBool(object value, bool fallback)
        {
            try { return value == null ? fallback : Convert.ToBoolean(value); } catch { return fallback; }
        }

        /// <summary>
        /// Reflected calls wrap the target's exception in TargetInvocationException, so this peels
        /// off those layers to log the real type and message.
        /// </summary>
        private static string Unwrap(Exception ex)
        {
            while (ex is TargetInvocationException && ex.InnerException != null)
            {
                ex = ex.InnerException;
            }
            return ex.GetType().Name + ": " + ex.Message;
        }

        private void RotateLogIfNeeded()
        {
            try
            {
                // Keeps one older copy: the file is copied over any existing ".1" file and then
                // deleted; errors are ignored, so rotation never stops the controller from
                // loading.
                if (File.Exists(logPath) && new FileInfo(logPath).Length > MaxLogBytes)
                {
                    File.Copy(logPath, logPath + ".1", true);
                    File.Delete(logPath);
                }
            }
            catch { }
        }

        private void Log(string message)
        {
            try
            {
                // Timestamps use local time in round-trip ("O") format; write failures are
                // swallowed so logging can never break Update.
                File.AppendAllText(logPath, DateTime.Now.ToString("O") + " " + message + Environment.NewLine);
            }
            catch { }
        }
    }
}
