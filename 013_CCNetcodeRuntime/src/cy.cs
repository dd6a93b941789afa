/*
 * Runs an in-game debug console that copies every Unity log message into a capped list and draws
 * it in a draggable IMGUI window, coloured by severity. It also reads typed space-separated
 * commands and dispatches each one by comparing its first word against fixed strings. All state
 * lives in one lazily created instance. The Instance getter builds that instance and registers the
 * log callback, so capture starts the first time any static member is touched. ShowDebug, or
 * HandleEvent, must be called from OnGUI for every event. Otherwise the toggle key, command
 * history, command execution and window drawing never run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using UnityEngine;

/// <summary>
/// A plain class rather than a MonoBehaviour, so Unity never calls OnEnable or OnDisable on it. In
/// the shown code only the Instance getter calls OnEnable.
/// </summary>
public class cy {
    public readonly static Version version = new Version(1, 0);
    /// <summary>
    /// Toggles the console only together with Shift, and only on key release (see ShowDebug).
    /// </summary>
    public KeyCode toggleKey = KeyCode.BackQuote;
    /// <summary>
    /// Kept to at most 100 entries by Log. When a 101st entry arrives, the oldest 10 are dropped,
    /// leaving 91.
    /// </summary>
    List<LogEntry> logs = new List<LogEntry>();
    /// <summary>
    /// Index into logs of the entry whose stack trace is expanded. -1 means none is expanded.
    /// </summary>
    int selectedIndex = -1;
    /// <summary>
    /// Inset in pixels between the console window and each screen edge.
    /// </summary>
    const int Margin = 20;
    /// <summary>
    /// When set, each new log entry pushes the scroll position down by 100 so the view follows the
    /// newest lines.
    /// </summary>
    bool autoScroll = true;
    Vector2 scrollPosition;
    bool isShow;
    /// <summary>
    /// collapse hides an entry whose message equals the one before it. Messages carry a timestamp
    /// at second resolution, so only repeats logged within the same second collapse. copyMode
    /// replaces the labels with one selectable text area.
    /// </summary>
    bool collapse, copyMode;
    /// <summary>
    /// Bound to the window's text field, and also rewritten by the Up Arrow history lookup.
    /// </summary>
    string commandText = string.Empty;
    static cy instance = null;
    /// <summary>
    /// Filled during one ConsoleWindow pass in copy mode, then replaced.
    /// </summary>
    StringBuilder copyBuffer = new StringBuilder();
    /// <summary>
    /// Sized from the screen when the instance is created. On a 1920x1080 screen this gives
    /// Rect(20, 20, 1880, 1040). Later screen resizes do not change it; only dragging moves it.
    /// </summary>
    Rect windowRect = new Rect(Margin, Margin, Screen.width - 2 * Margin, Screen.height - 2 * Margin);

    /// <summary>
    /// Distinct commands in the order they were first entered. Up Arrow walks this list backwards.
    /// </summary>
    List<string> commandHistory = new List<string>();

    /// <summary>
    /// Use Instance instead, which also starts log capture; a bare constructed object never
    /// registers HandleLog.
    /// </summary>
    public cy() {
    }

    /// <summary>
    /// Reading or writing this creates the singleton if needed, which also starts log capture.
    /// </summary>
    public static bool IsShow {
        get {
            return Instance.isShow;
        }
        set {
            Instance.isShow = value;
        }
    }

    /// <summary>
    /// Reads and writes the same flag as IsShow.
    /// </summary>
    public static bool IsVisible {
        get {
            return Instance.isShow;
        }
        set {
            Instance.isShow = value;
        }
    }

    /// <summary>
    /// 根据用户输入判断：是否显示控制台;放在MonoBehaviour's OnGUI()里
    /// </summary>
    public static void ShowDebug( Event e ) {
        // Only KeyUp with Shift held counts. The matching KeyDown of the same press is ignored, so
        // one press flips the flag exactly once.
        if ( e.keyCode == Instance.toggleKey && e.type == EventType.KeyUp && e.shift ) {
            Instance.isShow = !Instance.isShow;
        }
        if ( Instance.isShow ) {
            if ( e.type == EventType.KeyDown && e.keyCode == KeyCode.UpArrow ) {
                // -1 when the current text is not in the history, for example when it is empty or
                // freshly typed.
                int picked = Instance.commandHistory.IndexOf(Instance.commandText);

                // Worked example with history [a, b, c]: empty text gives c, then c gives b, then
                // b gives a. At a, picked is 0, so it wraps back to c.
                if ( Instance.commandHistory.Count > 0 ) {
                    if ( picked > 0 ) {
                        Instance.commandText = Instance.commandHistory[picked - 1];
                    }
                    else {
                        Instance.commandText = Instance.commandHistory[Instance.commandHistory.Count - 1];
                    }
                }
            }
            else if ( e.type == EventType.KeyDown && e.keyCode == KeyCode.UpArrow ) {
                int picked = Instance.commandHistory.IndexOf(Instance.commandText);

                if ( Instance.commandHistory.Count > 0 ) {
                    if ( picked > 0 ) {
                        Instance.commandText = Instance.commandHistory[picked - 1];
                    }
                    else {
                        Instance.commandText = Instance.commandHistory[Instance.commandHistory.Count - 1];
                    }
                }
            }
            else if ( e.type == EventType.KeyDown && e.keyCode == KeyCode.DownArrow ) {
            }
            else if ( e.type == EventType.KeyDown && e.keyCode == KeyCode.Return ) {
                if ( Instance.commandHistory.Contains(Instance.commandText) == false ) {
                    Instance.commandHistory.Add(Instance.commandText.Clone().ToString());
                }
                Instance.ExecuteCommand(Instance.commandText.Split(' '));
                Instance.commandText = string.Empty;
            }
            else if ( e.type == EventType.Used && e.keyCode == KeyCode.Return ) {
                if ( Instance.commandHistory.Contains(Instance.commandText) == false ) {
                    Instance.commandHistory.Add(Instance.commandText.Clone().ToString());
                }
                Instance.ExecuteCommand(Instance.commandText.Split(' '));
                Instance.commandText = string.Empty;
            }
            else if ( e.type == EventType.KeyDown && e.character == '\n' && Instance.commandText.Length > 0 ) {
                if ( Instance.commandHistory.Contains(Instance.commandText) == false ) {
                    Instance.commandHistory.Add(Instance.commandText.Clone().ToString());
                }
                Instance.ExecuteCommand(Instance.commandText.Split(' '));
                Instance.commandText = string.Empty;
            }

            // Keeps the system cursor visible for every event while the console is open, so it can
            // be clicked.
            UnityEngine.Cursor.visible = true;
            // Draws the window through ConsoleWindow and stores the returned rect, which carries
            // any drag made this event.
            Instance.windowRect = GUILayout.Window(123456, Instance.windowRect, Instance.ConsoleWindow, ra.ConsoleWindowTitle);
        }
    }

    /// <summary>
    /// Same behaviour as ShowDebug, under a second name for callers.
    /// </summary>
    public static void HandleEvent( Event e ) {
        ShowDebug( e );
    }

    /// <summary>
    /// Window callback for GUILayout.Window. Lists log entries in a scroll view, handles clicks
    /// that expand a stack trace, and places the focused command field underneath.
    /// </summary>
    void ConsoleWindow( int windowId ) {
        // Focusing on every draw keeps this window in front and receiving keyboard input.
        GUI.FocusWindow(windowId);
        scrollPosition = GUILayout.BeginScrollView(scrollPosition);
        for ( int i = 0; i < logs.Count; ++i ) {
            LogEntry entry = logs[i];
            if ( collapse && i > 0 && entry.message == logs[i - 1].message ) {
                continue;
            }
            // contentColor stays set for every following control until reset after the loop, so
            // each entry sets it explicitly.
            switch ( entry.type ) {
                case LogType.Error:
                case LogType.Exception:
                    GUI.contentColor = Color.red;
                    break;
                case LogType.Warning:
                    GUI.contentColor = Color.yellow;
                    break;
                default:
                    GUI.contentColor = Color.white;
                    break;
            }
            // In copy mode each entry adds one line (message, separator, stack trace) and skips
            // its label and click handling.
            if ( copyMode ) {
                copyBuffer.AppendLine(entry.message + ra.CopyClipboardArrow + entry.stackTrace);
                continue;
            }
            GUILayout.Label(entry.message);
            // The selected entry shows its stack trace as a second label directly under the
            // message.
            if ( i == selectedIndex ) {
                GUILayout.Label(entry.stackTrace);
            }
            // GetLastRect is the most recent label, which is the stack trace when this entry is
            // expanded. A mouse-up inside it toggles the selection on or off.
            if ( Event.current.type == EventType.MouseUp
                && GUILayoutUtility.GetLastRect().Contains(Event.current.mousePosition) ) {
                if ( selectedIndex == i ) {
                    selectedIndex = -1;
                }
                else {
                    selectedIndex = i;
                }
            }
        }
        // The buffer is replaced after being shown, so OnGUI's repeated layout and repaint passes
        // do not stack copies of the log.
        if ( copyMode ) {
            GUILayout.TextArea(copyBuffer.ToString());
            copyBuffer = new StringBuilder();
        }
        GUI.contentColor = Color.white;
        GUILayout.EndScrollView();
        GUILayout.BeginHorizontal();
        // The control is named first so FocusControl can target it, which keeps typing going into
        // the command field.
        GUI.SetNextControlName(ra.CommandText);
        commandText = GUILayout.TextField(commandText);
        GUI.FocusControl(ra.CommandText);
        GUILayout.EndHorizontal();
        // Only the top 20 pixels act as a drag handle. The 10000 width covers any window width.
        GUI.DragWindow(new Rect(0, 0, 10000, 20));
    }

    /// <summary>
    /// Prefixes the message with local time from ToLongTimeString plus a separator, then appends
    /// the entry. It trims from the front once more than 100 entries are held. The scroll bump
    /// overshoots, relying on the scroll view to clamp it to the bottom.
    /// </summary>
    public void Log( string condition, string stackTrace, LogType type ) {
        LogEntry entry = new LogEntry(DateTime.Now.ToLongTimeString() + ra.logContentArrow + condition, stackTrace, type);
        logs.Add(entry);
        if ( autoScroll ) {
            scrollPosition.y += 100;
        }
        if ( logs.Count > 100 ) {
            logs.RemoveRange(0, 10);
        }
    }

    /// <summary>
    /// Same formatting, scrolling and trimming as Log.
    /// </summary>
    public void AppendLog( string condition, string stackTrace, LogType type ) {
        LogEntry entry = new LogEntry(DateTime.Now.ToLongTimeString() + ra.logContentArrow + condition, stackTrace, type);
        logs.Add(entry);
        if ( autoScroll ) {
            scrollPosition.y += 100;
        }
        if ( logs.Count > 100 ) {
            logs.RemoveRange(0, 10);
        }
    }

    /// <summary>
    /// Receives the string[] from Split. Because string[] converts to object[], that array itself
    /// becomes args. The Allow check runs first and can silently reject a command. After that the
    /// first word is matched top to bottom, the first match wins, and each branch checks its own
    /// argument count.
    /// </summary>
    private void ExecuteCommand( params object[] args ) {
        if ( !CCNetcodeRuntime.Cmd.Allow( args ) ) {
            return;
        }
        if ( args.Length < 1 ) {
            UnityEngine.Debug.Log( ra.InputYourCommand );
        }
        else {
            // Runs only with exactly two arguments after the command word.
            if ( args[0].ToString() == "login" && args.Length == 3 ) {
                bg.Login( args[1].ToString(), args[2].ToString() );
            }
            else if ( args[0].ToString() == ra.STR_VER ) {
                UnityEngine.Debug.Log( ra.STR_VERTEXT );
            }
            else if ( args[0].ToString() == ra.DeathFreeCam ) {
                // Reports instead of toggling when no DeathFreeCamera instance exists.
                if ( DeathFreeCamera.get_Instance() != null ) {
                    DeathFreeCamera.get_Instance().ToggleFromConsole();
                }
                else {
                    UnityEngine.Debug.Log( ra.LogNotAvailable );
                }
            }
            else if ( args[0].ToString() == ra.CheatMessage ) {
                GameHUD.Instance.CheatMessage();
            }
            else if ( args[0].ToString() == "connect" ) {
                // Needs an address token. A null result from the lookup ends the command with a
                // format message. Nothing connects unless MainNetworkController.Instance exists.
                if ( args.Length < 2 ) {
                    UnityEngine.Debug.Log( ra.NonSpecifyIP );
                    return;
                }
                string tgt = args[1].ToString();
                ku msi = kx.EnsureServerInListFromAddress( tgt );
                if ( msi == null ) {
                    UnityEngine.Debug.Log( ra.NotIPFormat );
                    return;
                }
                if ( MainNetworkController.Instance == null ) {
                    UnityEngine.Debug.LogWarning( ra.NetworkUnsable );
                    return;
                }
                kx.Connect( msi );
                // Reports the host and the first entry of Ports of the resolved server.
                UnityEngine.Debug.Log( string.Format( ra.ConnectInfo, msi.Host, msi.Ports[0] ) );
            }
            else if ( args[0].ToString() == ra.LangTag ) {
                if ( args.Length < 2 ) {
                    UnityEngine.Debug.Log( ra.LangTip );
                    return;
                }
                LanguageManager.ChangeLang( args[1].ToString(), true );
            }
            else if ( args[0].ToString() == ra.debugEnableFps && args.Length > 1 ) {
                // Convert.ToBoolean on a string accepts only "true" or "false", ignoring case.
                // Values such as "1" throw a FormatException.
                cq.DebugEnableFps = Convert.ToBoolean( args[1] );
            }
            else if ( args[0].ToString() == ra.debugEnableRecordManager && args.Length > 1 ) {
            }
            else if ( args[0].ToString() == ra.debugLoadManager && args.Length > 1 ) {
                cq.DebugLoadManager = Convert.ToBoolean( args[1] );
            }
            else if ( args[0].ToString() == ra.debugBadWorld ) {
                if ( args.Length < 2 ) {
                    UnityEngine.Debug.Log( ra.CurrWorldStatus + jb.EnableBadWorldFilter );
                    return;
                }
                // Only the two listed values enable the filter. Any other second word disables it.
                if ( args[1].ToString() == ra.DebugOn || args[1].ToString() == ra.Debug1 ) {
                    jb.EnableBadWorldFilter = true;
                }
                else {
                    jb.EnableBadWorldFilter = false;
                }
                UnityEngine.Debug.Log( ra.NewWorldStatus + jb.EnableBadWorldFilter );

            }
            else if ( args[0].ToString() == ra.cclose || args[0].ToString() == ra.close ) {
                // Hides the console. The Shift toggle key shows it again.
                isShow = false;
            }
            else if ( args[0].ToString() == ra.Cleanup ) {
                Clear();
            }
            else if ( args[0].ToString() == ra.SysMouse ) {
                UnityEngine.Debug.Log( ra.CursorVisibleTitle + UnityEngine.Cursor.visible );
                // Logs the cursor's visibility and lock state.
                UnityEngine.Debug.Log( ra.LockCursorTitle + Screen.lockCursor );
            }
            else if ( args[0].ToString() == ra.PlayerNum ) {
                UnityEngine.Debug.Log( ra.PlayerNumber + kx.TotalPlayers );
            }
            else if ( args[0].ToString() == ra.Quit ) {
            }
            else if ( args[0].ToString() == ra.InputField ) {
                if ( args.Length > 1 ) {
                } else {
                    fs.boc = !fs.boc;
                }
            }
            else if ( args[0].ToString() == ra.gscr ) {
                UnityEngine.Debug.Log( string.Format( ra.ServerStatus, iv.cdz ? ra.IsServerYes : ra.IsServerNo ) );
            }
            else if ( args[0].ToString() == ra.crs ) {
                UnityEngine.Debug.Log( string.Format( ra.ConnectStatus, iv.ceh.ToString() ) );
            }
            else if ( args[0].ToString() == ra.SType ) {
                UnityEngine.Debug.Log( string.Format( ra.ServerType, cq.SType ) );
            }
            else if ( args[0].ToString() == "fspeed" ) {
                // These speed and jump reports read values from the local player's CharacterMotor
                // and only log them.
                UnityEngine.Debug.Log( string.Format( ra.fspeed, PlayerManager.Instance.LocalPlayer.CharacterMotor.movement.maxForwardSpeed ) );
            }
            else if ( args[0].ToString() == "bspeed" ) {
                UnityEngine.Debug.Log( string.Format( ra.bspeed, PlayerManager.Instance.LocalPlayer.CharacterMotor.reportMaxSpeedInDirection ) );
            }
            else if ( args[0].ToString() == "sspeed" ) {
                UnityEngine.Debug.Log( string.Format( ra.sspeed, PlayerManager.Instance.LocalPlayer.CharacterMotor.reportMaxSidewaySpeed ) );
            }
            else if ( args[0].ToString() == "alldirspeed" ) {
                UnityEngine.Debug.Log( string.Format( ra.alldirspeed, PlayerManager.Instance.LocalPlayer.CharacterMotor.reportDesiredLocalDirection ) );
            }
            else if ( args[0].ToString() == "explosionforce" ) {
                UnityEngine.Debug.Log( string.Format( ra.explosionforce, PlayerManager.Instance.LocalPlayer.CharacterMotor.reportExplosionForce ) );
            }
            else if ( args[0].ToString() == "jumpdir" ) {
                UnityEngine.Debug.Log( string.Format( ra.jumpdir, PlayerManager.Instance.LocalPlayer.CharacterMotor.jumping.jumpDir ) );
            }
            else if ( args[0].ToString() == "jumppower" ) {
                UnityEngine.Debug.Log( string.Format( ra.jumppower, PlayerManager.Instance.LocalPlayer.CharacterMotor.jumping.baseHeight, PlayerManager.Instance.LocalPlayer.CharacterMotor.jumping.extraHeight ) );
            }
            else if ( args[0].ToString() == ra.RecentCommand ) {
                UnityEngine.Debug.Log( string.Format( "Command: {0}", iv.ceb ) );
            }
            else if ( args[0].ToString() == "server" ) {
                // The cast succeeds because args is the string[] produced by Split. The same
                // follow-up line as the RecentCommand branch is logged afterwards.
                CCNetcodeRuntime.Cmd.Srun( (string[])args );
                UnityEngine.Debug.Log( string.Format( "Command: {0}", iv.ceb ) );
            }
            else if ( args[0].ToString() == ra.gmserver ) {
                // The whole token array, including the command word, is passed on.
                MasterServerMonitor.Instance.ProcessCommand( args );
            }
            else if ( args[0].ToString() == ra.glserver ) {
                GameLogicServerMonitor.Instance.ProcessCommand( args );
            }
            else if ( args[0].ToString() == ra.commuservers ) {
                // With no subcommand, prints the usage lines and stops.
                if ( args.Length <= 1 ) {
                    UnityEngine.Debug.Log( ra.PrintOption );
                    UnityEngine.Debug.Log( ra.PrintMaster );
                    UnityEngine.Debug.Log( ra.PrintGameserver );
                    return;
                }
                // The subcommand checks are separate ifs, not an else chain. Each one compares
                // args[1] on its own.
                if ( args[1].ToString() == ra.Pm ) {
                    UnityEngine.Debug.Log( string.Format( ra.MasterList, kt.GMList.Count ) );
                    foreach ( ku msi in kt.GMList ) {
                        UnityEngine.Debug.Log( string.Format( ra.IpStatus, msi.Host, msi.Ports[0] ) );
                    }
                }
                if ( args[1].ToString() == ra.Pg ) {
                    UnityEngine.Debug.Log( string.Format( ra.GLMonitorText, fa.GameLogicServer.Host, fa.GameLogicServer.Ports[0], fa.GameLogicServer.IsConnected ) );
                }
                if ( args[1].ToString() == ra.Preconnect && args.Length > 2 ) {
                    // Convert.ToInt32 throws on a non-numeric third token.
                    fa.ManualReconnectGameLogicServer( Convert.ToInt32( args[2] ) );
                }
            }
            else if ( args[0].ToString() == ra.strsl ) {
                UnityEngine.Debug.Log( ra.RoomPlayerNumber + GUIRoomList.TotalPlayers );
            }
            else if ( args[0].ToString() == ra.CurrSpeed ) {
                UnityEngine.Debug.Log( ra.stextRunSpeedTitle + PlayerManager.Instance.LocalPlayer.SoldierController.runSpeed );
            }
            else if ( args[0].ToString() == ra.GameHud ) {
                if ( args.Length < 2 ) {
                    UnityEngine.Debug.LogError( ra.NotArg );
                    return;
                }
                // The number is cast to byte in an unchecked context, so values wrap: 300 becomes
                // 44.
                GameHUD.Instance.Message( (er)((byte)Convert.ToInt32( args[1] )) );
            }
            else if ( args[0].ToString().StartsWith( ra.localPlayerSynch ) ) {
            }
            else if ( args[0].ToString().StartsWith( ra.qualityTag ) ) {
                if ( args[0].ToString() == ra.pixelLightCount && args.Length > 1 ) {
                    QualitySettings.pixelLightCount = Convert.ToInt32( args[1].ToString() );
                    UnityEngine.Debug.LogWarning( ra.pixelLightCountTitle + QualitySettings.pixelLightCount );
                }
                else if ( args[0].ToString() == ra.shadowProjection && args.Length > 1 ) {
                    // An unrecognised projection value leaves the setting unchanged but still logs
                    // the current value.
                    if ( args[1].ToString() == ra.CloseCameraParam && args.Length > 1 ) {
                        QualitySettings.shadowProjection = ShadowProjection.CloseFit;
                    }
                    else if ( args[1].ToString() == ra.StableFitParam && args.Length > 1 ) {
                        QualitySettings.shadowProjection = ShadowProjection.StableFit;
                    }
                    UnityEngine.Debug.LogWarning( ra.shadowProjectionTitle + QualitySettings.shadowProjection );
                }
                else if ( args[0].ToString() == ra.shadowCascades && args.Length > 1 ) {
                    QualitySettings.shadowCascades = Convert.ToInt32( args[1].ToString() );
                    UnityEngine.Debug.LogWarning( ra.shadowCascadesTitle + QualitySettings.shadowCascades );
                }
                else if ( args[0].ToString() == ra.shadowDistance && args.Length > 1 ) {
                    QualitySettings.shadowDistance = Convert.ToInt32( args[1].ToString() );
                    UnityEngine.Debug.LogWarning( ra.shadowDistanceTitle + QualitySettings.shadowDistance );
                }
                else if ( args[0].ToString() == ra.masterTextureLimit && args.Length > 1 ) {
                    QualitySettings.masterTextureLimit = Convert.ToInt32( args[1].ToString() );
                    UnityEngine.Debug.LogWarning( ra.masterTextureLimitTitle + QualitySettings.masterTextureLimit );
                }
                else if ( args[0].ToString() == ra.anisotropicFiltering && args.Length > 1 ) {
                    if ( args[1].ToString() == ra.Disable && args.Length > 1 ) {
                        QualitySettings.anisotropicFiltering = AnisotropicFiltering.Disable;
                    }
                    else if ( args[1].ToString() == ra.Enable && args.Length > 1 ) {
                        QualitySettings.anisotropicFiltering = AnisotropicFiltering.Enable;
                    }
                    else if ( args[1].ToString() == ra.ForceEnable && args.Length > 1 ) {
                        QualitySettings.anisotropicFiltering = AnisotropicFiltering.ForceEnable;
                    }
                    UnityEngine.Debug.LogWarning( ra.anisotropicFilteringTitle + QualitySettings.anisotropicFiltering );
                }
                else if ( args[0].ToString() == ra.lodBias && args.Length > 1 ) {
                    // Convert.ToSingle parses with the current culture's decimal separator.
                    QualitySettings.lodBias = Convert.ToSingle( args[1].ToString() );
                    UnityEngine.Debug.LogWarning( ra.lodBiasTitle + QualitySettings.lodBias );
                }
                else if ( args[0].ToString() == ra.maximumLODLevel && args.Length > 1 ) {
                    QualitySettings.maximumLODLevel = Convert.ToInt32( args[1].ToString() );
                    UnityEngine.Debug.LogWarning( ra.maximumLODLevelTitle + QualitySettings.maximumLODLevel );
                }
                else if ( args[0].ToString() == ra.particleRaycastBudget && args.Length > 1 ) {
                    QualitySettings.particleRaycastBudget = Convert.ToInt32( args[1].ToString() );
                    UnityEngine.Debug.LogWarning( ra.particleRaycastBudgetTitle + QualitySettings.particleRaycastBudget );
                }
                else if ( args[0].ToString() == ra.softVegetation && args.Length > 1 ) {
                    QualitySettings.softVegetation = Convert.ToBoolean( args[1].ToString() );
                    UnityEngine.Debug.LogWarning( ra.softVegetationTitle + QualitySettings.softVegetation );
                }
                else if ( args[0].ToString() == ra.maxQueuedFrames && args.Length > 1 ) {
                    QualitySettings.maxQueuedFrames = Convert.ToInt32( args[1].ToString() );
                    UnityEngine.Debug.LogWarning( ra.maxQueuedFramesTitle + QualitySettings.maxQueuedFrames );
                }
                else if ( args[0].ToString() == ra.vSyncCount && args.Length > 1 ) {
                    QualitySettings.vSyncCount = Convert.ToInt32( args[1].ToString() );
                    UnityEngine.Debug.LogWarning( ra.vSyncCountTitle + QualitySettings.vSyncCount );
                }
                else if ( args[0].ToString() == ra.antiAliasing && args.Length > 1 ) {
                    QualitySettings.antiAliasing = Convert.ToInt32( args[1].ToString() );
                    UnityEngine.Debug.LogWarning( ra.antiAliasingTitle + QualitySettings.antiAliasing );
                }
                else if ( args[0].ToString() == ra.blendWeights && args.Length > 1 ) {
                    // An unrecognised bone count leaves blendWeights unchanged, and the current
                    // value is still logged.
                    if ( args[1].ToString() == ra.BlendWeights1 && args.Length > 1 ) {
                        QualitySettings.blendWeights = BlendWeights.OneBone;
                    }
                    else if ( args[1].ToString() == ra.BlendWeights2 && args.Length > 1 ) {
                        QualitySettings.blendWeights = BlendWeights.TwoBones;
                    }
                    else if ( args[1].ToString() == ra.BlendWeights4 && args.Length > 1 ) {
                        QualitySettings.blendWeights = BlendWeights.FourBones;
                    }
                    UnityEngine.Debug.LogWarning( ra.blendWeightsTitle + QualitySettings.blendWeights );
                }
                else if ( args[0].ToString() == ra.@try ) {
                    UnityEngine.Debug.LogWarning( ra.steSet );
                    UnityEngine.Debug.LogWarning( ra.stePixelLightCount );
                    UnityEngine.Debug.LogWarning( ra.steShadowProjection );
                    UnityEngine.Debug.LogWarning( ra.steShadowCascades );
                    UnityEngine.Debug.LogWarning( ra.steShadowDistance );
                    UnityEngine.Debug.LogWarning( ra.steMasterTextureLimit );
                    UnityEngine.Debug.LogWarning( ra.steAnisotropicFiltering );
                    UnityEngine.Debug.LogWarning( ra.steLodBias );
                    UnityEngine.Debug.LogWarning( ra.steMaximumLODLevel );
                    UnityEngine.Debug.LogWarning( ra.steParticleRaycastBudget );
                    UnityEngine.Debug.LogWarning( ra.steSoftVegetation );
                    UnityEngine.Debug.LogWarning( ra.steMaxQueuedFrames );
                    UnityEngine.Debug.LogWarning( ra.steVSyncCount );
                    UnityEngine.Debug.LogWarning( ra.steAntiAliasing );
                    UnityEngine.Debug.LogWarning( ra.steBlendWeights );
                }
                else {
                    // Any other quality-prefixed word reports every current setting. This includes
                    // the desired and active colour spaces, which have no setter branch above.
                    UnityEngine.Debug.LogWarning( ra.nowSet );
                    UnityEngine.Debug.LogWarning( ra.pixelLightCountTitle + QualitySettings.pixelLightCount );
                    UnityEngine.Debug.LogWarning( ra.shadowProjectionTitle + QualitySettings.shadowProjection );
                    UnityEngine.Debug.LogWarning( ra.shadowCascadesTitle + QualitySettings.shadowCascades );
                    UnityEngine.Debug.LogWarning( ra.shadowDistanceTitle + QualitySettings.shadowDistance );
                    UnityEngine.Debug.LogWarning( ra.masterTextureLimitTitle + QualitySettings.masterTextureLimit );
                    UnityEngine.Debug.LogWarning( ra.anisotropicFilteringTitle + QualitySettings.anisotropicFiltering );
                    UnityEngine.Debug.LogWarning( ra.lodBiasTitle + QualitySettings.lodBias );
                    UnityEngine.Debug.LogWarning( ra.maximumLODLevelTitle + QualitySettings.maximumLODLevel );
                    UnityEngine.Debug.LogWarning( ra.particleRaycastBudgetTitle + QualitySettings.particleRaycastBudget );
                    UnityEngine.Debug.LogWarning( ra.softVegetationTitle + QualitySettings.softVegetation );
                    UnityEngine.Debug.LogWarning( ra.maxQueuedFramesTitle + QualitySettings.maxQueuedFrames );
                    UnityEngine.Debug.LogWarning( ra.vSyncCountTitle + QualitySettings.vSyncCount );
                    UnityEngine.Debug.LogWarning( ra.antiAliasingTitle + QualitySettings.antiAliasing );
                    UnityEngine.Debug.LogWarning( ra.desiredColorSpace + QualitySettings.desiredColorSpace );
                    UnityEngine.Debug.LogWarning( ra.activeColorSpace + QualitySettings.activeColorSpace );
                    UnityEngine.Debug.LogWarning( ra.blendWeightsTitle + QualitySettings.blendWeights );
                }
            }
            else {
                // Reached when no branch above matched the first word.
                UnityEngine.Debug.Log( ra.notFindCmd );
            }
        }
    }

    /// <summary>
    /// Hooks HandleLog into Unity's log output. It is called from the Instance getter when the
    /// singleton is created.
    /// </summary>
    void OnEnable() {
        Application.RegisterLogCallback( HandleLog );
    }

    /// <summary>
    /// Creates the singleton on first use and starts log capture in the same step.
    /// </summary>
    public static cy Instance {
        get {
            if ( instance == null ) {
                instance = new cy();
                instance.OnEnable();
            }
            return instance;
        }
    }

    /// <summary>
    /// Another name for Instance.
    /// </summary>
    public static cy Current {
        get {
            return Instance;
        }
    }


    /// <summary>
    /// Passing null to RegisterLogCallback stops capture.
    /// </summary>
    private void OnDisable() {
        Application.RegisterLogCallback( null );
    }
    /// <summary>
    /// Empties the whole list. Clear does the same.
    /// </summary>
    public void ClearLogs() {
        logs.RemoveRange( 0, logs.Count );
    }

    /// <summary>
    /// Matches the log callback signature and forwards to Log.
    /// </summary>
    private void HandleLog( string condition, string stackTrace, LogType type ) {
        this.Log( condition, stackTrace, type );
    }

    public void Clear() {
        logs.RemoveRange( 0, logs.Count );
    }
    /// <summary>
    /// Immutable record of one captured message. message already includes the timestamp prefix
    /// added by Log.
    /// </summary>
    private struct LogEntry {
        public readonly string message;
        public readonly string stackTrace;
        public readonly LogType type;
        public LogEntry( string message, string stackTrace, LogType type ) {
            this.message = message;
            this.stackTrace = stackTrace;
            this.type = type;
        }
    }
}
