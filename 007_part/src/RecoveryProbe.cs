/*
 * RecoveryProbe drives the game client from command-line switches read through RecoveryBootstrap,
 * then reports on it. Each frame Update notices scene changes and runs Automate inside a try
 * block. Once a second it writes a JSON snapshot built by State to the -local-state path. In the
 * menu, Automate performs one kind of action at a time: buying, renaming, the screenshot tour,
 * opening a tab or the bank, or connecting and then joining or creating a room. Once a local
 * player exists it handles team selection and respawn, then either BotTick or one of the
 * single-purpose routines. Every delay is a Time.realtimeSinceStartup deadline stored in a field,
 * and AutoShoot and BotTick share the cached reflection handles weaponField, doShot and doLaunch
 * and the weaponSelected flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

public class RecoveryProbe : MonoBehaviour
{
    /// <summary>
    /// Earliest time the state file may be written again; Update moves it one second ahead each
    /// time it passes.
    /// </summary>
    private float next;
    /// <summary>
    /// Last scene name seen. It is null before the first frame, so the first scene always counts as
    /// a change, and the bot menu reset in Update is skipped for it.
    /// </summary>
    private string previous;
    /// <summary>
    /// Gates the server connect so it is issued only once. The bot clears it again when the room
    /// list stays empty for 12 seconds.
    /// </summary>
    private bool connectRequested;
    /// <summary>
    /// Gates room join or creation. Update clears it for a bot that comes back to MainMenu, so the
    /// bot joins again.
    /// </summary>
    private bool joinRequested;
    /// <summary>
    /// Throttle for team and spawn requests: team selection pushes it 2 s ahead and a spawn request
    /// 3 s ahead.
    /// </summary>
    private float spawnAt;
    /// <summary>
    /// Accumulated seconds of auto-walk; it drives the heading of the circular walk.
    /// </summary>
    private float walkPhase;
    private bool autoJoin;
    private bool autoSpawn;
    private bool autoWalk;
    private bool autoShoot;
    private int serverPort;
    private bool buyDone;
    /// <summary>
    /// Position in the comma-separated -local-auto-buy list; it advances even when an id is not
    /// found in the shop.
    /// </summary>
    private int buyIndex;
    private float buyAt;
    private bool tabOpened;
    private bool bankOpened;
    private bool tourDone;
    /// <summary>
    /// Tour step about to run; the switch in Tour reads it before incrementing.
    /// </summary>
    private int tourStep;
    /// <summary>
    /// Next tour deadline. Zero means the tour has not started, and the first Tour call only arms
    /// it.
    /// </summary>
    private float tourAt;
    private float battleShotAt;
    /// <summary>
    /// Quit deadline set by the tour's last step when -local-tour-quit is given; zero means no quit
    /// is pending.
    /// </summary>
    private float quitAt;
    /// <summary>
    /// Count of in-battle screenshots; Automate stops at six.
    /// </summary>
    private int battleShots;
    /// <summary>
    /// Binding flags for public and non-public instance members, used when BotTick searches for
    /// LaunchTaunt.
    /// </summary>
    private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

    /// <summary>
    /// The directory comes from -local-screenshot-tour, and a failure to create it is swallowed.
    /// Application.CaptureScreenshot writes the file at the end of the frame, so the logged path
    /// may not exist yet when the line is printed.
    /// </summary>
    private void Shot(string name)
    {
        string dir = RecoveryBootstrap.Argument("-local-screenshot-tour", "");
        try { Directory.CreateDirectory(dir); } catch {}
        string path = Path.Combine(dir, name + ".png");
        Application.CaptureScreenshot(path);
        Debug.Log("[ContraRecovery] screenshot " + path);
    }

    /// <summary>
    /// Runs a fixed sequence one step per deadline: most even steps change the menu selection and
    /// the odd steps capture the result. This leaves four seconds between a change and its
    /// screenshot. Example: the first call at t=20 only arms t=26; at 26 it captures 1-menu-home,
    /// at 30 it selects the weapon shop, and at 34 it captures 2-shop-weapon.
    /// </summary>
    private void Tour()
    {
        // The first call only waits 6 s, so the menu can finish loading before the first capture.
        if (tourAt == 0f) { tourAt = Time.realtimeSinceStartup + 6f; return; }
        if (Time.realtimeSinceStartup < tourAt) return;
        tourAt = Time.realtimeSinceStartup + 4f;
        // tourStep++ is a post-increment, so the case label matches the step being run and the
        // next call moves on to the following one.
        switch (tourStep++)
        {
            case 0: Shot("1-menu-home"); break;
            case 1: ip.MainMenuSelect = ip.a.Сervice; ip.ShopMenuSelect = ip.c.Оружие; break;
            case 2: Shot("2-shop-weapon"); break;
            case 3: ip.MainMenuSelect = ip.a.Hq; ip.HeadquaterMenuSelect = ip.b.Weapon; break;
            case 4: Shot("3-hq-weapon"); break;
            case 5: ip.MainMenuSelect = ip.a.Stats; break;
            case 6: Shot("5-statistic"); break;
            case 7: ip.MainMenuSelect = ip.a.Warn; break;
            case 8: Shot("6-contracts"); break;
            case 9: ip.MainMenuSelect = ip.a.Clan; break;
            case 10: Shot("7-clan"); break;
            case 11: ip.MainMenuSelect = ip.a.Rating; break;
            case 12: Shot("8-comrads"); break;
            case 13: ip.MainMenuSelect = ip.a.Сervice; ip.ShopMenuSelect = ip.c.Одежда; break;
            case 14: Shot("10-shop-appearance"); break;
            case 15: ip.ShopMenuSelect = ip.c.Танты; break;
            case 16: Shot("11-shop-taunts"); break;
            case 17: ip.ShopMenuSelect = ip.c.Усилители; break;
            case 18: Shot("12-shop-enhancers"); break;
            case 19: ip.MainMenuSelect = ip.a.Hq; ip.HeadquaterMenuSelect = ip.b.AlShooter; break;
            case 20: Shot("13-hq-practice-hall"); break;
            case 21: ip.HeadquaterMenuSelect = ip.b.AlSoldier; break;
            case 22: Shot("14-hq-workshop"); break;
            case 23: ip.HeadquaterMenuSelect = ip.b.SkinSoldier; break;
            case 24: Shot("15-hq-appearance"); break;
            case 25: ip.HeadquaterMenuSelect = ip.b.TabTaunts; break;
            case 26: Shot("16-hq-taunts"); break;
            case 27: ip.MainMenuSelect = ip.a.Stats; ip.StatisticsMenuSelect = ip.h.Achievements; break;
            case 28: Shot("17-achievements"); break;
            case 29: ip.StatisticsMenuSelect = ip.h.Rating; break;
            case 30: Shot("18-rating"); break;
            case 31: ip.StatisticsMenuSelect = ip.h.StatisticsWeapon; break;
            case 32: Shot("19-stat-weapons"); break;
            // The room list is refreshed here, and the deadline is stretched to 8 s so the answer
            // can arrive before the 4-fight-rooms capture.
            case 33: ip.MainMenuSelect = ip.a.Rooms; kx.Refresh(MainNetworkController.Instance, false); tourAt = Time.realtimeSinceStartup + 8f; break;
            case 34: Shot("4-fight-rooms"); break;
            // The arena sub-view 0 gets 5 s instead of 4 before its capture.
            case 35: ip.MainMenuSelect = ip.a.Soldat; ArenaScreen.Sub(0); tourAt = Time.realtimeSinceStartup + 5f; break;
            case 36: Shot("20-arena-tour"); break;
            case 37: ArenaScreen.Sub(1); break;
            case 38: Shot("21-arena-turf"); break;
            case 39: ArenaScreen.Sub(2); break;
            case 40: Shot("22-arena-league"); break;
            case 41: ip.MainMenuSelect = ip.a.Clan; ip.ClanMenuSelect = ip.e.MenuClanJoin; break;
            case 42: Shot("23-clan-list"); break;
            case 43: ip.MainMenuSelect = ip.a.Home; break;
            // With -local-tour-quit the tour ends here: tourDone stops Automate from calling Tour,
            // and quitAt schedules Application.Quit 3 s later. Without the flag, step 45 runs on
            // the next deadline.
            case 44: Shot("24-home-again");
                if (RecoveryBootstrap.Flag("-local-tour-quit"))
                {
                    tourDone = true;
                    tourAt = Time.realtimeSinceStartup + 3f;
                    quitAt = tourAt;
                }
                break;
            // The last step calls kx.ConnectQuick with the scene's MainMenu, which may be null,
            // and then ends the tour, so no later step is ever reached.
            case 45:
                MainMenu menu = UnityEngine.Object.FindObjectOfType<MainMenu>();
                Debug.Log("[ContraRecovery] tour: press В БОЙ (kx.ConnectQuick) menu=" + (menu != null));
                kx.ConnectQuick(menu, string.Empty, (ii.a)0);
                tourDone = true;
                break;
        }
    }

    /// <summary>
    /// Buys at most one weapon per call and waits 2 s between purchases. Example: "-local-auto-buy
    /// 12,40" buys id 12 at t, id 40 at t+2, and sets buyDone at t+4. Automate calls it only in
    /// MainMenu with a non-empty argument, and only until buyDone is set.
    /// </summary>
    private void AutoBuy()
    {
        if (Time.realtimeSinceStartup < buyAt) return;
        string[] ids = RecoveryBootstrap.Argument("-local-auto-buy", "").Split(',');
        // Reaching the end of the list is the only way buyDone gets set, so the purchases finish
        // before Automate moves on to any other menu action.
        if (buyIndex >= ids.Length) { buyDone = true; Debug.Log("[ContraRecovery] auto: buy finished"); return; }
        // Returns without consuming an id while the shop list is still missing or empty, so no id
        // is skipped before the shop has loaded.
        if (la.Instance == null || la.Instance.Weapons == null || la.Instance.Weapons.Count == 0) return;
        // A token that is not a number is skipped, and buyIndex moves past it.
        int id;
        if (!int.TryParse(ids[buyIndex].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out id)) { buyIndex++; return; }
        buyIndex++;
        buyAt = Time.realtimeSinceStartup + 2f;
        mj found = null;
        foreach (mj w in la.Instance.Weapons) if (w.WeaponID == id) { found = w; break; }
        // An id missing from the shop is logged and skipped; buyIndex has already moved past it.
        if (found == null) { Debug.LogError("[ContraRecovery] auto: weapon " + id + " not in shop (" + la.Instance.Weapons.Count + " items)"); return; }
        Debug.Log("[ContraRecovery] auto: BuyWeapon " + id + " " + found.SystemName + " slot " + found.WeaponSlot + " price " + found.Shop_Cost.TimePVCost + " money " + ie.Money);
        la.Instance.BuyWeapon(found);
    }

    /// <summary>
    /// Reads the automation switches once per component. -local-bot turns on auto-join and
    /// auto-spawn as well.
    /// </summary>
    private void Start()
    {
        autoJoin = RecoveryBootstrap.Flag("-local-auto-join");
        autoSpawn = RecoveryBootstrap.Flag("-local-auto-spawn");
        autoWalk = RecoveryBootstrap.Flag("-local-auto-walk");
        autoShoot = RecoveryBootstrap.Flag("-local-auto-shoot");
        bot = RecoveryBootstrap.Flag("-local-bot");
        if (bot)
        {
            autoJoin = true;
            autoSpawn = true;
        }
        // Bot skill is clamped to 0..1 and defaults to 0.5. Skill() later adds botAdj and clamps
        // the sum again.
        botSkill = Mathf.Clamp01(float.Parse(RecoveryBootstrap.Argument("-local-bot-skill", "0.5"), CultureInfo.InvariantCulture));
        // The seed mixes the tick count with the hash of -local-player, so bots started in the
        // same tick still draw different random numbers.
        botRng = new System.Random(System.Environment.TickCount ^ RecoveryBootstrap.Argument("-local-player", "0").GetHashCode());
        // The greeting becomes due 20 to 50 seconds after start; BotTick sends it at most once.
        botGreetAt = Time.realtimeSinceStartup + 20f + (float)botRng.NextDouble() * 30f;
        // Automate only connects to the ServerList entry whose first port equals this value, which
        // defaults to 18555.
        serverPort = int.Parse(RecoveryBootstrap.Argument("-local-server-port", "18555"), CultureInfo.InvariantCulture);
        string fps = RecoveryBootstrap.Argument("-local-fps", "");
        if (fps != "") Application.targetFrameRate = int.Parse(fps, CultureInfo.InvariantCulture);
        // runInBackground keeps the client updating while its window has no focus.
        Application.runInBackground = true;
    }

    /// <summary>
    /// Sentinel values that cannot match a real health or HUD state, so the first real values are
    /// always logged.
    /// </summary>
    private int lastHealth = -999;
    private GameHUD.a lastHud = (GameHUD.a)(-1);

    /// <summary>
    /// Publishes focus in RecoveryBootstrap.focused and frees the cursor as soon as the window
    /// loses focus.
    /// </summary>
    private void OnApplicationFocus(bool f)
    {
        RecoveryBootstrap.focused = f;
        if (!f)
        {
            Screen.lockCursor = false;
            Cursor.visible = true;
        }
    }

    /// <summary>
    /// Runs after every component's Update, so the cursor unlock and the audio mute win over game
    /// code that sets them again in the same frame.
    /// </summary>
    private void LateUpdate()
    {
        // мышь должна жить у того, у кого окно перед глазами
        if (!RecoveryBootstrap.focused && Screen.lockCursor)
        {
            Screen.lockCursor = false;
            Cursor.visible = true;
        }
        if (headless)
        {
            // In batchmode the volume is forced to zero and audio paused on every frame, not only
            // once.
            if (AudioListener.volume != 0f) AudioListener.volume = 0f;
            if (!AudioListener.pause) AudioListener.pause = true;
        }
    }

    /// <summary>
    /// Time the menu was first reached in the newbie run; -1 means not yet.
    /// </summary>
    private float nbMenu = -1f;
    /// <summary>
    /// Time the first battle scene was seen after the menu; -1 means not yet.
    /// </summary>
    private float nbBattle = -1f;
    private string nbScene = "";

    /// <summary>
    /// Order per frame: scene-change handling, then Automate, lobby and debug helpers, each guarded
    /// by its own try, and finally the throttled state write. An exception in one helper therefore
    /// does not stop the others.
    /// </summary>
    private void Update()
    {
        string scene = SceneManager.GetActiveScene().name;
        if (scene != previous)
        {
            Debug.Log("[ContraRecovery] scene=" + scene);
            if (!headless && scene == "MainMenu") GameTheme.Apply();
            // A bot that comes back to MainMenu from anything other than the first load gets
            // joinRequested cleared and menuSince restarted. This starts the 12-second
            // empty-room-list watchdog in Automate.
            if (bot && scene == "MainMenu" && previous != null && previous != "FirstLoading")
            {
                joinRequested = false;
                menuSince = Time.realtimeSinceStartup;
            }
            previous = scene;
        }
        try { Automate(scene); } catch (Exception exc) { Debug.LogError("[ContraRecovery] automation: " + exc); }
        if (!headless)
        {
            try { LobbyKeeper.Tick(scene); LobbyKeeper.Film(); } catch (Exception exc) { Debug.Log("[lobby] " + exc.Message); }
        }
        if (RecoveryBootstrap.Flag("-local-debug-rockets")) { try { DebugRockets(); } catch (Exception ex) { Debug.Log("[ContraRecovery] rockets: " + ex.Message); } }
        // Measure retries each frame until it finds the player's CharacterController, then sets
        // measured and never runs again.
        if (RecoveryBootstrap.Flag("-local-measure") && !measured) { try { Measure(); } catch (Exception se) { Debug.Log("[ContraRecovery] measure: " + se.Message); } }
        // Everything below runs at most once per second.
        if (Time.realtimeSinceStartup < next) return;
        next = Time.realtimeSinceStartup + 1f;
        try
        {
            string path = RecoveryBootstrap.Argument("-local-state", "");
            // The JSON is written whole each second, so the file always holds the latest snapshot.
            if (path != "") File.WriteAllText(path, State(scene));
        }
        catch (Exception exc)
        {
            Debug.LogError("[ContraRecovery] probe: " + exc.Message);
        }
    }

    private bool measured = false;
    /// <summary>
    /// Logs one line of character geometry: controller size, step and slope. It adds the public
    /// float, bool and int fields of SoldierController and CharacterMotor, and the float and bool
    /// fields one level inside their other public fields. It also records how far the Bip01 Head
    /// bone sits above the player root.
    /// </summary>
    private void Measure()
    {
        PlayerManager pm = PlayerManager.Instance;
        if (pm == null) return;
        CombatPlayer me = null;
        try { me = pm.LocalPlayer; } catch { }
        // The cast to object tests for a plain null reference, and the second test uses Unity's
        // overloaded equality, which is also true for a destroyed object.
        if ((object)me == null || me == null) return;
        CharacterController cc = me.GetComponentInChildren<CharacterController>();
        if (cc == null) cc = me.GetComponentInParent<CharacterController>();
        if (cc == null) return;
        measured = true;
        System.Text.StringBuilder sb = new System.Text.StringBuilder("[ContraRecovery] measure:");
        sb.Append(" cc.height=").Append(cc.height).Append(" radius=").Append(cc.radius).Append(" center=").Append(cc.center)
          .Append(" step=").Append(cc.stepOffset).Append(" slope=").Append(cc.slopeLimit)
          .Append(" pos=").Append(me.transform.position).Append(" ccpos=").Append(cc.transform.position);
        // публичные поля SoldierController и CharacterMotor
        foreach (MonoBehaviour mb in cc.gameObject.GetComponents<MonoBehaviour>())
        {
            if (mb == null) continue;
            string tn = mb.GetType().Name;
            if (tn != "SoldierController" && tn != "CharacterMotor") continue;
            // Only public instance fields are read; fields that hold Unity objects are skipped
            // instead of expanded.
            foreach (System.Reflection.FieldInfo fi in mb.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                try
                {
                    object v = fi.GetValue(mb);
                    if (v == null) continue;
                    if (v is float || v is bool || v is int) sb.Append(" ").Append(tn).Append(".").Append(fi.Name).Append("=").Append(v);
                    else if (v is UnityEngine.Object) continue;
                    else
                    {
                        foreach (System.Reflection.FieldInfo sf in v.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                        {
                            object sv = sf.GetValue(v);
                            if (sv is float || sv is bool) sb.Append(" ").Append(tn).Append(".").Append(fi.Name).Append(".").Append(sf.Name).Append("=").Append(sv);
                        }
                    }
                }
                catch { }
            }
        }
        // голова: где глаза относительно центра тела
        Transform head = null;
        Transform root = me.transform;
        // The last Transform named Bip01 Head wins, inactive children included.
        foreach (Transform t in me.GetComponentsInChildren<Transform>(true))
            if (t.name == "Bip01 Head") head = t;
        if (head != null) sb.Append(" headY=").Append(head.position.y - root.position.y);
        Debug.Log(sb.ToString());
    }

    private int nbStep = 0;

    /// <summary>
    /// A timed first-run check driven by -local-newbie. It takes a menu screenshot 5 s after the
    /// menu appears and starts a quick battle at 9 s. It then takes battle screenshots 4, 15 and 30
    /// s after the battle scene appears and quits. Example: menu at 12.0 s, so n1 after 17 and the
    /// button press after 21; battle scene at 40, so shots after 44, 55 and 70, then quit.
    /// </summary>
    private void Newbie(string scene)
    {
        string dir = RecoveryBootstrap.Argument("-local-newbie", "");
        if (dir == "") return;
        // The directory is created only while the run has not started.
        if (nbStep == 0 && nbMenu < 0f)
        {
            try { Directory.CreateDirectory(dir); } catch {}
        }
        float time = Time.realtimeSinceStartup;
        if (scene == "MainMenu" && nbMenu < 0f)
        {
            nbMenu = time;
            Debug.Log("[newbie] menu at " + time.ToString("F1") + " s");
        }
        // Any scene other than MainMenu, FirstLoading or empty counts as the battle, but only once
        // the menu has been seen.
        if (scene != "MainMenu" && scene != "FirstLoading" && scene != "" && nbMenu > 0f && nbBattle < 0f)
        {
            nbBattle = time;
            nbScene = scene;
            Debug.Log("[newbie] battle " + scene + " at " + time.ToString("F1") + " s (" + (time - nbMenu).ToString("F1") + " s after the menu)");
        }
        Action<string> shot = n => { Application.CaptureScreenshot(Path.Combine(dir, n + ".png")); Debug.Log("[newbie] shot " + n); };
        if (nbStep == 0 && nbMenu > 0f && time - nbMenu > 5f)
        {
            nbStep = 1;
            shot("n1-menu");
        }
        if (nbStep == 1 && time - nbMenu > 9f)
        {
            nbStep = 2;
            MainMenu menu = UnityEngine.Object.FindObjectOfType<MainMenu>();
            Debug.Log("[newbie] press В БОЙ");
            kx.ConnectQuick(menu, string.Empty, (ii.a)0);
        }
        if (nbStep == 2 && nbBattle > 0f && time - nbBattle > 4f)
        {
            nbStep = 3;
            shot("n2-battle-start");
        }
        if (nbStep == 3 && time - nbBattle > 15f)
        {
            nbStep = 4;
            shot("n3-battle-15s");
        }
        if (nbStep == 4 && time - nbBattle > 30f)
        {
            nbStep = 5;
            shot("n4-battle-30s");
            Debug.Log("[newbie] done");
            Application.Quit();
        }
        // If no battle scene appears 70 s after the menu, which is about 61 s after the press, the
        // stuck shot is taken and the client quits. Step 9 matches none of the other checks, so
        // the run ends there.
        if (nbStep == 2 && nbBattle < 0f && time - nbMenu > 70f)
        {
            nbStep = 9;
            shot("n9-stuck");
            Debug.Log("[newbie] no battle 60 s after pressing В БОЙ");
            Application.Quit();
        }
    }

    /// <summary>
    /// Newbie always runs. A pending auto-buy in the menu then takes the whole call; otherwise
    /// rename, the tour quit, the other menu actions and joining are tried. The in-battle part
    /// returns early until a local player and the HUD exist.
    /// </summary>
    private void Automate(string scene)
    {
        Newbie(scene);
        if (scene == "MainMenu" && !buyDone && RecoveryBootstrap.Argument("-local-auto-buy", "") != "")
        {
            AutoBuy();
        }
        else
        {
            // The rename is sent once, no earlier than 10 s after startup, with the new name
            // placed in the URL twice.
            if (scene == "MainMenu" && !renameDone && RecoveryBootstrap.Argument("-local-auto-rename", "") != "" && Time.realtimeSinceStartup > 10f)
            {
                renameDone = true;
                string newName = RecoveryBootstrap.Argument("-local-auto-rename", "");
                Debug.Log("[ContraRecovery] auto: rename to " + newName);
                Ajax.Request(new x(mp.CHANGE_NAME_URL + "&v=" + newName + "&ve=" + newName));
            }
        // quitAt is set only by the tour's last step; it is cleared before quitting so the quit is
        // requested once.
        if (quitAt > 0f && Time.realtimeSinceStartup > quitAt)
            {
                quitAt = 0f;
                Debug.Log("[ContraRecovery] tour: done, quit");
                Application.Quit();
            }
            else
            {
            // While the tour runs it returns early, so nothing below it, joining included, happens
            // until the tour ends.
            if (scene == "MainMenu" && !tourDone && RecoveryBootstrap.Argument("-local-screenshot-tour", "") != "") { Tour(); return; }
            if (scene == "MainMenu" && !tabOpened && RecoveryBootstrap.Argument("-local-open-tab", "") != "" && Time.realtimeSinceStartup > 8f)
            {
                tabOpened = true;
                // The argument must be an exact member name of ip.a; Enum.Parse throws for any
                // other text, and Update's catch logs it.
                var tab = (ip.a)Enum.Parse(typeof(ip.a), RecoveryBootstrap.Argument("-local-open-tab", ""));
                Debug.Log("[ContraRecovery] auto: open tab " + tab);
                ip.MainMenuSelect = tab;
            }
            // автопроверка оффербанка: открыть показ в живом меню (OpenBank/OpenOffers*)
            if (scene == "MainMenu" && !bankOpened && RecoveryBootstrap.Argument("-local-open-bank", "") != "" && Time.realtimeSinceStartup > 15f)
            {
                bankOpened = true;
                string mode = RecoveryBootstrap.Argument("-local-open-bank", "bank");
                Type bt = null; foreach (var asmb in AppDomain.CurrentDomain.GetAssemblies()) { bt = asmb.GetType("CCBankRuntime.BankOverlay", false); if (bt != null) break; }
                Debug.Log("[ContraRecovery] auto: open bank " + mode + " overlay=" + (bt != null));
                if (bt != null)
                {
                    if (mode == "bank") bt.GetMethod("OpenBank").Invoke(null, null);
                    else if (mode == "actions") bt.GetMethod("OpenOffers").Invoke(null, null);
                    else if (mode.StartsWith("package:")) bt.GetMethod("OpenPackage").Invoke(null, new object[] { int.Parse(mode.Substring(8), CultureInfo.InvariantCulture) });
                    else bt.GetMethod("OpenOffersFromAction").Invoke(null, new object[] { mode });
                }
            }
            // In battle, during a tour run, up to six screenshots are taken 8 s apart once a
            // PlayerManager exists.
            if (scene != "MainMenu" && RecoveryBootstrap.Argument("-local-screenshot-tour", "") != "" && Time.realtimeSinceStartup > battleShotAt && battleShots < 6 && PlayerManager.Instance != null)
            {
                battleShotAt = Time.realtimeSinceStartup + 8f;
                Shot("battle" + (battleShots++));
            }
            if (autoJoin && scene == "MainMenu" && MainNetworkController.Instance != null)
            {
                if (!connectRequested)
                {
                    // Connects to the first server whose first port equals serverPort; if none
                    // matches, it tries again on the next frame.
                    foreach (ku server in kt.ServerList)
                    {
                        if (server.Ports != null && server.Ports.Length > 0 && server.Ports[0] == serverPort)
                        {
                            Debug.Log("[ContraRecovery] auto: kx.Connect " + server.Host + ":" + serverPort);
                            connectRequested = true;
                            connectAt = Time.realtimeSinceStartup;
                            kx.Connect(server);
                            break;
                        }
                    }
                }
                else if (!joinRequested && RecoveryBootstrap.Argument("-local-auto-create", "") != "" && MainNetworkController.Instance.RoomList.Count > 0 && Time.realtimeSinceStartup - connectAt > 8f)
                {
                    string[] create = RecoveryBootstrap.Argument("-local-auto-create", "").Split('|');
                    ig cm = ih.Instance[create[0]];
                    if (cm != null)
                    {
                        joinRequested = true;
                        // Example: "-local-auto-create xyz|2" creates a room named "QA xyz 2" with
                        // mode 2, a 10-minute limit value and 8 players.
                        @is room = new @is("QA " + create[0], ie.Level, 0);
                        room.Map = cm;
                        jb.ConnectingMap = cm;
                        room.Name = "QA " + create[0] + (create.Length > 1 ? " " + create[1] : "");
                        if (create.Length > 1) room.GameMode = (ii.a)byte.Parse(create[1], CultureInfo.InvariantCulture);
                        room.TimeLimit = 10;
                        room.MaxPlayers = 8;
                        Debug.Log("[ContraRecovery] auto: CreateRoom map " + create[0] + " mode " + (create.Length > 1 ? create[1] : room.GameMode.ToString()));
                        MainNetworkController.Instance.CreateRoom(room);
                    }
                }
                else if (!joinRequested && RecoveryBootstrap.Argument("-local-auto-create", "") == "" && !RecoveryBootstrap.Flag("-local-auto-menu"))
                {
                // Joining is skipped entirely when -local-auto-menu is set.
                Dictionary<string, jz> rooms = MainNetworkController.Instance.RoomList;
                // If a bot sees no rooms for 12 s after coming back to the menu, connectRequested
                // is cleared, so the next frame connects again; menuSince restarts the 12-second
                // wait.
                if (bot && rooms.Count == 0 && menuSince > 0f && Time.realtimeSinceStartup - menuSince > 12f)
                {
                    connectRequested = false;
                    menuSince = Time.realtimeSinceStartup;
                    Debug.Log("[ContraRecovery] bot: no room list in the menu, reconnecting");
                }
                // A room chosen by BotFollow overrides -local-auto-room, which defaults to "Local
                // Arena".
                string target = botWant != "" ? botWant : RecoveryBootstrap.Argument("-local-auto-room", "Local Arena");
                // Only these five names map to a MapMode value; any other name gives 0, which
                // disables the fallback below.
                int mode = target == "Local Arena" ? 1 : target == "Local Arena TDM" ? 2 : target == "Local Arena CTF" ? 4 : target == "Local Arena CP" ? 8 : target == "Local Arena ZM" ? 64 : 0;
                // Example: the target is "Local Arena TDM" and no room has that key, but a room
                // with MapMode 2 exists, so its key becomes the target.
                if (!rooms.ContainsKey(target) && mode > 0)
                {
                    // комнаты с таким именем нет: заходим в комнату именно этого режима
                    foreach (KeyValuePair<string, jz> kv in rooms)
                        if ((int)kv.Value.MapMode == mode) { target = kv.Key; break; }
                }
                // If the target key exists, every other room is skipped and the target is joined.
                // Otherwise the first room the dictionary enumerates is joined, and .NET does not
                // define that order.
                foreach (KeyValuePair<string, jz> kv in rooms)
                {
                        if (kv.Key != target && rooms.ContainsKey(target)) continue;
                        Debug.Log("[ContraRecovery] auto: JoinRoom " + kv.Key + " " + kv.Value.MapSystemName);
                        joinRequested = true;
                        MainNetworkController.Instance.JoinRoom(kv.Key, kv.Value.MapSystemName, false);
                        break;
                }
                }
            }
            PlayerManager pm = PlayerManager.Instance;
            // Everything from here on needs a PlayerManager, a local player and the HUD; until
            // they exist the call ends here.
            if (pm == null || pm.LocalPlayer == null || GameHUD.Instance == null) return;
            CombatPlayer me = pm.LocalPlayer;
            if (RecoveryBootstrap.Argument("-local-debug-slow", "") != "")
            {
                // Logs only changes in the slow effect's active state.
                bool act = CCNetcodeRuntime.Slow.Active;
                if (act != slowSeen) { slowSeen = act; Debug.Log("[ContraRecovery] slow active=" + act + " factor=" + CCNetcodeRuntime.Slow.Factor); }
            }
            // With -local-debug-slow 1, one hand-built impact table is passed to Slow.OnImpact
            // once, while the player is alive.
            if (slowProbe == 0 && RecoveryBootstrap.Argument("-local-debug-slow", "") == "1" && !me.IsDead && me.Health > 0)
            {
                slowProbe = 1;
                Hashtable imp = new Hashtable();
                imp[(byte)94] = me.playerID;
                imp[(byte)70] = 41; imp[(byte)71] = 4800; imp[(byte)72] = 7;
                imp[(byte)92] = (short)0; imp[(byte)93] = (short)0; imp[(byte)52] = (byte)7;
                CCNetcodeRuntime.Slow.OnImpact(imp);
                Debug.Log("[ContraRecovery] slow probe: active=" + CCNetcodeRuntime.Slow.Active + " id=" + me.playerID);
            }
            if (me.Health != lastHealth) { Debug.Log("[ContraRecovery] health=" + me.Health + " dead=" + me.IsDead + " state=" + GameHUD.Instance.PlayerState); lastHealth = me.Health; }
            GameHUD.a hs = GameHUD.Instance.PlayerState;
            if (hs != lastHud) { Debug.Log("[ContraRecovery] hud=" + hs); lastHud = hs; }
            // In team modes, meaning any GameMode at or after TeamDeathMatch in enum order, a
            // player without a team picks one. The default comes from playerID parity: even gives
            // 2 and odd gives 1, so id 7 joins team 1. The local copies are set before the request
            // is sent, and spawnAt spaces retries 2 s apart.
            if (autoSpawn && me.Team < 0 && pm.RoomSettings != null && (int)pm.RoomSettings.GameMode >= (int)ii.a.TeamDeathMatch && Time.realtimeSinceStartup > spawnAt)
            {
                short team = (short)int.Parse(RecoveryBootstrap.Argument("-local-auto-team", me.playerID % 2 == 0 ? "2" : "1"), CultureInfo.InvariantCulture);
                spawnAt = Time.realtimeSinceStartup + 2f;
                Debug.Log("[ContraRecovery] auto: team select " + team);
                jb.Team = team;
                me.Team = team;
                GameHUD.ShowSelectTeam = false;
                GameHUD.Instance.PlayerState = GameHUD.a.Waiting;
                NetworkManager.Instance.SendTeamSelection(team);
            }
            // After death or time-up, the state moves to Joining and a spawn is asked for, at most
            // every 3 s. With a known team the team's spawn request is sent; otherwise InitSpawn
            // is called.
            if (autoSpawn && (hs == GameHUD.a.DeathCam || hs == GameHUD.a.TimeUp) && Time.realtimeSinceStartup > spawnAt)
            {
                spawnAt = Time.realtimeSinceStartup + 3f;
                Debug.Log("[ContraRecovery] auto: spawn request team=" + me.Team);
                GameHUD.Instance.PlayerState = GameHUD.a.Joining;
                if (me.Team >= 0) NetworkManager.Instance.SendSpawnRequest(me.Team);
                else NetworkManager.Instance.InitSpawn();
            }
            // A bot hands the rest of the frame to BotTick, so none of the single-purpose routines
            // below run for it.
            if (bot)
            {
                BotTick(pm, me, hs);
                return;
            }
            // AutoPickup returns true only while it is heading for an ammo kit, and then that
            // frame skips everything below.
            if (RecoveryBootstrap.Flag("-local-auto-pickup") && !me.IsDead && hs == GameHUD.a.Spawn && AutoPickup(me)) return;
            // The flag, point and item routines are mutually exclusive, in that order, and each
            // one ends the frame. Shooting, taunting and walking after them can all run in the
            // same frame.
            if (RecoveryBootstrap.Flag("-local-auto-flag") && !me.IsDead && hs == GameHUD.a.Spawn)
            {
                AutoFlag(me);
                return;
            }
            if (RecoveryBootstrap.Flag("-local-auto-point") && !me.IsDead && hs == GameHUD.a.Spawn)
            {
                AutoPoint(pm, me);
                return;
            }
            if (RecoveryBootstrap.Flag("-local-auto-items") && !me.IsDead && hs == GameHUD.a.Spawn)
            {
                AutoItems(me);
                return;
            }
            if (autoShoot) AutoShoot(pm, me);
            // A taunt is sent at most every 12 s. The key comes from -local-auto-taunt, and
            // LaunchTaunt(int, int) is searched up the ShotController type chain because it may be
            // non-public or inherited.
            if (RecoveryBootstrap.Argument("-local-auto-taunt", "") != "" && !me.IsDead && hs == GameHUD.a.Spawn && Time.realtimeSinceStartup > nextTaunt)
            {
                nextTaunt = Time.realtimeSinceStartup + 12f;
                int key = int.Parse(RecoveryBootstrap.Argument("-local-auto-taunt", "0"), CultureInfo.InvariantCulture);
                int tid = me.GetTauntID(key);
                ShotController sc = me.ShotController;
                var lt = (sc as object); MethodInfo mlt = null; Type tq = lt.GetType();
                while (tq != null && mlt == null) { mlt = tq.GetMethod("LaunchTaunt", BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance, null, new[]{typeof(int),typeof(int)}, null); tq = tq.BaseType; }
                Debug.Log("[ContraRecovery] auto: taunt key " + key + " id " + tid + " method " + (mlt != null));
                if (mlt != null) mlt.Invoke(sc, new object[] { key, tid });
            }
            // The heading turns at 0.5 rad per second, so one full circle of walking takes about
            // 12.6 s (2π / 0.5). Gravity is added to the move so the controller stays on the
            // ground.
            if (autoWalk && !me.IsDead && GameHUD.Instance.PlayerState == GameHUD.a.Spawn)
            {
                // ходьба напрямую CharacterController — без входа в ввод игры и без мыши
                CharacterController cc = me.GetComponent<CharacterController>();
                if (cc != null)
                {
                    walkPhase += Time.deltaTime;
                    Vector3 dir = new Vector3(Mathf.Cos(walkPhase * 0.5f), 0f, Mathf.Sin(walkPhase * 0.5f));
                    cc.Move((dir * 3f + Physics.gravity) * Time.deltaTime);
                }
            }
            }
        }
    }

    /// <summary>
    /// Best horizontal distance to the point so far. After a placement it is set to 0, so only the
    /// stuck branch can fire again.
    /// </summary>
    private float pointBest = 1e6f;
    private float pointLog = 0f;
    private float pointStuckSince = 0f;

    /// <summary>
    /// Walks to the control point given by the 1-based -local-auto-point-index, taken from the
    /// Transform array in PlayerManager's field byn. If the distance has not shrunk by more than 1
    /// unit for 3 s and the player is still over 2 units away, it teleports onto the point.
    /// Example: the player starts 30 away, gets down to 20 and stays there for 3 s, and is then
    /// placed 1.5 units above the point.
    /// </summary>
    private void AutoPoint(PlayerManager pm, CombatPlayer me)
    {
        FieldInfo pf = null;
        Type td = pm.GetType();
        while (td != null && pf == null) { pf = td.GetField("byn", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance); td = td.BaseType; }
        Transform[] points = pf != null ? pf.GetValue(pm) as Transform[] : null;
        if (points == null) return;
        // The index is 1-based, so the default of 1 reads element 0; an index out of range is
        // logged at most every 5 s.
        int n = int.Parse(RecoveryBootstrap.Argument("-local-auto-point-index", "1"), CultureInfo.InvariantCulture) - 1;
        if (n < 0 || n >= points.Length || points[n] == null)
        {
            if (Time.realtimeSinceStartup > pointLog) { pointLog = Time.realtimeSinceStartup + 5f; Debug.Log("[ContraRecovery] auto-point: no point " + (n + 1)); }
            return;
        }
        Vector3 to = points[n].position;
        Vector3 dir = to - me.transform.position;
        dir.y = 0f;
        CharacterController cc = me.GetComponent<CharacterController>();
        if (cc == null) return;
        if (dir.magnitude > 1f)
        {
            cc.Move((dir.normalized * 8f + Physics.gravity) * Time.deltaTime);
        }
        if (pointBest - dir.magnitude > 1f) { pointBest = dir.magnitude; pointStuckSince = Time.realtimeSinceStartup; }
        else if (Time.realtimeSinceStartup - pointStuckSince > 3f && dir.magnitude > 2f)
        {
            // The controller is disabled around the teleport because an enabled
            // CharacterController can overwrite a directly set position.
            cc.enabled = false;
            me.transform.position = to + Vector3.up * 1.5f;
            cc.enabled = true;
            pointStuckSince = Time.realtimeSinceStartup;
            pointBest = 0f;
            Debug.Log("[ContraRecovery] auto-point: placed on point " + (n + 1));
        }
        if (Time.realtimeSinceStartup > pointLog)
        {
            pointLog = Time.realtimeSinceStartup + 3f;
            Debug.Log("[ContraRecovery] auto-point: team " + me.Team + " point " + (n + 1) + " dist " + dir.magnitude.ToString("0.0") + " pos " + me.transform.position);
        }
    }

    private float flagLog = 0f;
    private float flagStuckSince = 0f;
    private Vector3 flagLastPos = new Vector3(1e6f, 0f, 0f);
    private bool flagProbed = false;
    private string flagStateSeen = "";
    private bool flagWasCarrying = false;
    private FieldInfo flagsField;

    /// <summary>
    /// Runs the capture-the-flag loop for the local player: walk to the enemy flag, and once
    /// carrying it walk back to its own flag point. The home point is the FlagPoint whose team
    /// equals the player's team, and away is the last other one found. flagLastPos.x holds the best
    /// distance reached; if it has not improved by 1 unit for 3 s, the player is placed 1 unit
    /// short of the target.
    /// </summary>
    private void AutoFlag(CombatPlayer me)
    {
        FlagPoint home = null, away = null;
        foreach (FlagPoint fp in UnityEngine.Object.FindObjectsOfType<FlagPoint>())
            if (fp.team == me.Team) home = fp; else away = fp;
        if (home == null || away == null || away.flagObject == null) return;
        bool carrying = away.bearerID == me.playerID;
        Vector3 to = carrying ? home.transform.position : away.flagObject.transform.position;
        Vector3 dir = to - me.transform.position;
        dir.y = 0f;
        CharacterController cc = me.GetComponent<CharacterController>();
        if (cc == null) return;
        // The score's flag states and both bearer ids are logged only when they change.
        string state = "flags " + PlayerManager.GameScore.Teams[0].FlagState + "/" + PlayerManager.GameScore.Teams[1].FlagState + " bearers " + home.bearerID + "/" + away.bearerID;
        if (state != flagStateSeen) { flagStateSeen = state; Debug.Log("[ContraRecovery] auto-flag: client " + state + " at " + Time.realtimeSinceStartup.ToString("0.0")); }
        // With -local-auto-flag-probe, a single hand-built packet is passed to
        // PlayerManager.UpdateFlag once the player has stood on the enemy flag for 6 s without
        // carrying it. Any exception is logged.
        if (RecoveryBootstrap.Flag("-local-auto-flag-probe") && !carrying && dir.magnitude <= 1f && !flagProbed
            && Time.realtimeSinceStartup - flagStuckSince > 6f)
        {
            flagProbed = true;
            Hashtable flag = new Hashtable();
            flag[(byte)64] = (short)away.team;
            Hashtable pos = new Hashtable();
            pos[(byte)1] = to.x; pos[(byte)2] = to.y; pos[(byte)3] = to.z; pos[(byte)7] = 0f;
            flag[(byte)65] = pos;
            flag[(byte)62] = 1;
            flag[(byte)63] = me.playerID;
            Hashtable packet = new Hashtable();
            packet[(byte)85] = (short)0;
            packet[(byte)84] = flag;
            try { PlayerManager.Instance.UpdateFlag(packet); Debug.Log("[ContraRecovery] auto-flag probe: UpdateFlag ok, bearer now " + away.bearerID); }
            catch (Exception pe) { Debug.Log("[ContraRecovery] auto-flag probe: UpdateFlag threw " + pe); }
        }
        if (dir.magnitude > 0.5f)
        {
            cc.Move((dir.normalized * 8f + Physics.gravity) * Time.deltaTime);
        }
        if (flagLastPos.x - dir.magnitude > 1f) { flagLastPos.x = dir.magnitude; flagStuckSince = Time.realtimeSinceStartup; }
        // Picking up or dropping the flag resets the progress baseline to the new target's
        // distance, so the switch is not treated as being stuck.
        if (carrying != flagWasCarrying)
        {
            flagWasCarrying = carrying;
            flagLastPos.x = dir.magnitude;
            flagStuckSince = Time.realtimeSinceStartup;
        }
        else if (Time.realtimeSinceStartup - flagStuckSince > 3f && dir.magnitude > 1f)
        {
            cc.enabled = false;
            me.transform.position = to + Vector3.up * 1.5f - dir.normalized * 1.0f;
            cc.enabled = true;
            flagStuckSince = Time.realtimeSinceStartup;
            // After a placement the best distance is set to 1, so later progress must bring the
            // player to within 0 units to count as an improvement.
            flagLastPos.x = 1f;
            Debug.Log("[ContraRecovery] auto-flag: placed near " + (carrying ? "own base" : "enemy flag"));
        }
        if (Time.realtimeSinceStartup > flagLog)
        {
            flagLog = Time.realtimeSinceStartup + 2f;
            string fps = "";
            foreach (FlagPoint fp in UnityEngine.Object.FindObjectsOfType<FlagPoint>())
                fps += " [fp team " + fp.team + " bearer " + fp.bearerID + " flag " + (fp.flagObject != null ? fp.flagObject.name + "@" + fp.flagObject.transform.position + " parent " + (fp.flagObject.transform.parent != null ? fp.flagObject.transform.parent.name : "-") : "null") + "]";
            Debug.Log("[ContraRecovery] auto-flag: me " + me.playerID + fps);
            Debug.Log("[ContraRecovery] auto-flag: team " + me.Team + " carrying=" + carrying
                + " dist " + dir.magnitude.ToString("0.0")
                + " pos " + me.transform.position + " target " + to);
        }
    }

    private float fireLog = 0f;
    private int slotIndex = 0;
    private bool weaponSelected = false;
    private FieldInfo weaponField;
    private MethodInfo doShot;
    private MethodInfo doLaunch;
    private float nextReload = 0f;
    private float nextSlotAt = 0f;

    private float coldSince = 0f;
    private float coldBest = 1e6f;
    private float gunPlacedAt = -100f;
    private float connectAt = 0f;
    private CombatPlayer coldTarget;

    /// <summary>
    /// Drives a non-bot auto-shooter in order: cache reflection, choose the slot, pick the nearest
    /// enemy, turn the camera, then move in or out if needed, reload, and fire only when the view
    /// is within 1.5° of the aim. Several branches return early, so moving, reloading and firing
    /// never happen in the same frame.
    /// </summary>
    private void AutoShoot(PlayerManager pm, CombatPlayer me)
    {
        ShotController sc = me.ShotController;
        if (sc == null) return;
        // The ko field and the DoShot method are searched up the ShotController type chain once
        // and cached; without either one the routine only aims.
        if (weaponField == null) { Type t = sc.GetType(); while (t != null && weaponField == null) { weaponField = t.GetField("ko", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance); t = t.BaseType; } }
        if (doShot == null) { Type t = sc.GetType(); while (t != null && doShot == null) { doShot = t.GetMethod("DoShot", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null); t = t.BaseType; } }
        bool canFight = !me.IsDead && GameHUD.Instance.PlayerState == GameHUD.a.Spawn;
        // When the player cannot fight, weaponSelected is cleared so the slot is chosen again
        // after respawn, and a ShotController disabled for a launcher is re-enabled.
        if (!canFight)
        {
            weaponSelected = false;
            sc.enabled = true;
            return;
        }
        // -local-auto-slots, a comma list, takes priority over -local-auto-slot, which defaults to
        // "2". With more than one slot the next one is chosen every -local-auto-slot-seconds, 15
        // by default.
        string[] slots = RecoveryBootstrap.Argument("-local-auto-slots", RecoveryBootstrap.Argument("-local-auto-slot", "2")).Split(',');
        if (slots.Length > 1 && Time.realtimeSinceStartup > nextSlotAt && weaponSelected)
        {
            slotIndex = (slotIndex + 1) % slots.Length;
            weaponSelected = false;
        }
        // Choosing a weapon takes the whole call; targeting starts on the next frame.
        if (!weaponSelected)
        {
            sc.enabled = true;
            weaponSelected = true;
            nextSlotAt = Time.realtimeSinceStartup + float.Parse(RecoveryBootstrap.Argument("-local-auto-slot-seconds", "15"), CultureInfo.InvariantCulture);
            int slot = int.Parse(slots[slotIndex % slots.Length].Trim(), CultureInfo.InvariantCulture);
            sc.SetWeapon(slot);
            cn cw = sc.CurrentWeapon;
            Debug.Log("[ContraRecovery] auto: SetWeapon slot " + slot + " -> " + (cw == null ? "null" : cw.Type + " " + cw.SystemName + " id " + cw.WeaponID));
            return;
        }
        CombatPlayer target = null;
        float best = float.MaxValue;
        // The nearest living player other than the local one is chosen by squared distance;
        // teammates are skipped only in team modes.
        foreach (KeyValuePair<int, CombatPlayer> kv in pm.Players)
        {
            CombatPlayer p = kv.Value;
            if (p == me || p.IsDead) continue;
            if (pm.RoomSettings != null && (int)pm.RoomSettings.GameMode >= (int)ii.a.TeamDeathMatch && p.Team == me.Team) continue;
            float d = (p.transform.position - me.transform.position).sqrMagnitude;
            if (d < best) { best = d; target = p; }
        }
        if (target == null) return;
        Vector3 eye = Camera.main != null ? Camera.main.transform.position : me.transform.position + Vector3.up * 1.6f;
        // The aim point is the target's root plus -local-auto-aim-height, 0.9 by default, measured
        // from the camera or from 1.6 above the player.
        Vector3 aim = target.transform.position + Vector3.up * float.Parse(RecoveryBootstrap.Argument("-local-auto-aim-height", "0.9"), CultureInfo.InvariantCulture) - eye;
        float yaw = Mathf.Atan2(aim.x, aim.z) * Mathf.Rad2Deg;
        // Pitch is negated because ResetRotation here expects up as a negative value. Example: aim
        // (0, 1, 10) gives yaw 0 and pitch about -5.7°.
        float pitch = -Mathf.Atan2(aim.y, new Vector2(aim.x, aim.z).magnitude) * Mathf.Rad2Deg;
        if (me.SoldierCamera != null) me.SoldierCamera.ResetRotation(yaw, pitch);
        if (weaponField == null || doShot == null) return;
        cn weapon = weaponField.GetValue(sc) as cn;
        if (weapon == null || weapon.IsWeaponBlocked()) return;
        bool melee = weapon.Type == mm.Кулаки || weapon.Type == mm.Melee;
        if (melee)
        {
            Vector3 away3 = target.transform.position - me.transform.position;
            away3.y = 0f;
            // With a melee weapon the player walks in at 6 units per second until within 1.8. With
            // no 1-unit progress for 4 s, or after a change of target, it is placed 1.5 units in
            // front of the target.
            if (away3.magnitude > 1.8f)
            {
                CharacterController cc3 = me.GetComponent<CharacterController>();
                if (cc3 != null)
                {
                    cc3.Move((away3.normalized * 6f + Physics.gravity) * Time.deltaTime);
                    if (coldBest - away3.magnitude > 1f || target != coldTarget) { coldBest = away3.magnitude; coldSince = Time.realtimeSinceStartup; coldTarget = target; }
                    else if (Time.realtimeSinceStartup - coldSince > 4f)
                    {
                        cc3.enabled = false;
                        me.transform.position = target.transform.position - away3.normalized * 1.5f + Vector3.up * 0.5f;
                        cc3.enabled = true;
                        coldSince = Time.realtimeSinceStartup;
                        coldBest = 1.5f;
                        Debug.Log("[ContraRecovery] auto: melee placed next to target " + target.playerID);
                    }
                }
            }
        }
        if (!melee)
        {
            Vector3 away = target.transform.position - me.transform.position;
            away.y = 0f;
            // линия огня закрыта чем-то, кроме цели и себя
            RaycastHit hit;
            // The line of sight is checked only after a 6-second grace since the last placement. A
            // hit counts as a wall unless it belongs to the target's or the player's own
            // hierarchy.
            bool hardwall = Time.realtimeSinceStartup - gunPlacedAt > 6f
                && Physics.Linecast(eye, target.transform.position + Vector3.up * 1.2f, out hit)
                && !hit.transform.IsChildOf(target.transform) && !hit.transform.IsChildOf(me.transform);
            // The player moves only when its playerID is lower than the target's, so of two
            // auto-shooters facing each other only one closes in. It moves when over 25 units
            // away, or over 3 when blocked. A placement lands 2.5 units short when blocked and 8
            // units short otherwise.
            if ((away.magnitude > 25f || hardwall && away.magnitude > 3f) && me.playerID < target.playerID)
            {
                CharacterController cc4 = me.GetComponent<CharacterController>();
                if (cc4 != null)
                {
                    cc4.Move((away.normalized * 6f + Physics.gravity) * Time.deltaTime);
                    if (coldBest - away.magnitude > 1f || target != coldTarget) { coldBest = away.magnitude; coldSince = Time.realtimeSinceStartup; coldTarget = target; }
                    else if (Time.realtimeSinceStartup - coldSince > 4f)
                    {
                        cc4.enabled = false;
                        me.transform.position = target.transform.position - away.normalized * (hardwall ? 2.5f : 8f) + Vector3.up * 0.5f;
                        cc4.enabled = true;
                        coldSince = Time.realtimeSinceStartup;
                        coldBest = 8f;
                        gunPlacedAt = Time.realtimeSinceStartup;
                        Debug.Log("[ContraRecovery] auto: placed near target " + target.playerID + (hardwall ? " (no line of sight)" : ""));
                    }
                }
                // A blocked shot is not fired; the routine waits for the next frame.
                if (hardwall) return;
            }
        }
        if (!melee)
        {
            // слишком близко для ствола: отступаем
            Vector3 back = me.transform.position - target.transform.position;
            back.y = 0f;
            // Closer than 4 units a gun user backs away instead of firing. When both stand on the
            // same spot it backs along its own reverse forward vector.
            if (back.magnitude < 4f)
            {
                CharacterController cc5 = me.GetComponent<CharacterController>();
                if (cc5 != null) cc5.Move(((back.magnitude < 0.05f ? me.transform.forward * -1f : back.normalized) * 6f + Physics.gravity) * Time.deltaTime);
                return;
            }
        }
        // With an empty magazine, Reload(cn) is invoked through reflection at most every 3 s, and
        // nothing is fired meanwhile.
        if (weapon.LoadedAmmo <= 0 && !melee)
        {
            if (Time.realtimeSinceStartup > nextReload)
            {
                nextReload = Time.realtimeSinceStartup + 3f;
                Debug.Log("[ContraRecovery] auto: reload");
                Type t = sc.GetType();
                while (t != null)
                {
                    MethodInfo rl = t.GetMethod("Reload", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(cn) }, null);
                    if (rl != null) { rl.Invoke(sc, new object[] { weapon }); break; }
                    t = t.BaseType;
                }
            }
            return;
        }
        mm wpn = weapon.Type;
        // These four weapon types fire through Launch and DoLaunch. The ShotController stays
        // disabled while one is held; weapon selection and the not-fighting branch set it back to
        // enabled.
        bool launch = wpn == mm.Скат || wpn == mm.Соболий || wpn == mm.М72 || wpn == mm.FlameBow;
        sc.enabled = !launch;
        if (launch) weapon.CalcMode();
        if (Time.realtimeSinceStartup > fireLog && Camera.main != null)
        {
            fireLog = Time.realtimeSinceStartup + 1f;
            Vector3 to = target.transform.position - me.transform.position;
            Debug.Log("[ContraRecovery] auto: " + wpn + " ammo=" + weapon.LoadedAmmo + " target=" + target.playerID + " dist=" + to.magnitude.ToString("0.0")
                + " cam=" + Camera.main.name
                + " aimErr=" + Vector3.Angle(Camera.main.transform.forward, aim).ToString("0.0"));

            // Logs every collider within 30 units along the screen-centre ray, plus the results of
            // two lc.StraightShot calls: one with the weapon's distance and one with the rifle
            // type and a distance of 0.
            if (RecoveryBootstrap.Flag("-local-auto-debug-ray"))
            {
                Ray probe = Camera.main.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
                foreach (RaycastHit h in Physics.RaycastAll(probe, 30f))
                    Debug.Log("[ContraRecovery] ray hit " + h.collider.name + " layer=" + h.collider.gameObject.layer + " d=" + h.distance.ToString("0.00") + " root=" + h.collider.transform.root.name);
                object sr = lc.StraightShot(probe, Camera.main.transform, (int)weapon.Type, (int)weapon.Distance, false);
                Debug.Log("[ContraRecovery] StraightShot dist=" + weapon.Distance + " -> " + (sr == null ? "null" : "targets=" + ((lb)sr).Targets.Count));
                object sr2 = lc.StraightShot(probe, Camera.main.transform, (int)mm.Rifle, 0, false);
                Debug.Log("[ContraRecovery] StraightShot as handgun -> " + (sr2 == null ? "null" : "targets=" + ((lb)sr2).Targets.Count) + " zoom=" + me.ShotController.Zoom);
            }
        }
        // Fires only when the camera is within 1.5° of the aim, when there is no main camera, or
        // when the weapon is melee. DoLaunch is looked up only the first time a launcher fires.
        if (Camera.main == null || Vector3.Angle(Camera.main.transform.forward, aim) < 1.5f || melee)
        {
            if (launch && weapon.Launch())
            {
                if (doLaunch == null) { Type t = sc.GetType(); while (t != null && doLaunch == null) { doLaunch = t.GetMethod("DoLaunch", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null); t = t.BaseType; } }
                if (doLaunch != null) doLaunch.Invoke(sc, null);
            }
            else if (weapon.Fire())
                doShot.Invoke(sc, null);
        }
    }

    private float itemsNext = 0f;
    private float itemsLog = 0f;
    private float pickLog = 0f;
    private float nextTaunt = 0f;
    private int slowProbe = 0;
    private bool slowSeen = false;

    /// <summary>
    /// Teleports the player onto the nearest active AmmoKit more than 1 unit away, at most every 2
    /// s. The squared-distance test d &gt; 1 leaves out the kit the player is already standing on.
    /// The log counts active pickups of every kind against all pickups.
    /// </summary>
    private void AutoItems(CombatPlayer me)
    {
        int items = 0, all = 0;
        ProximityPickup best = null;
        float bestDist = float.MaxValue;
        // -local-auto-items: ищутся ТОЛЬКО активные
        foreach (ProximityPickup pp in UnityEngine.Object.FindObjectsOfType<ProximityPickup>())
        {
            all++;
            if (!pp.gameObject.activeInHierarchy) continue;
            items++;
            if (!pp.name.StartsWith("AmmoKit")) continue;
            float d = (pp.transform.position - me.transform.position).sqrMagnitude;
            if (d > 1f && d < bestDist) { bestDist = d; best = pp; }
        }
        if (Time.realtimeSinceStartup > itemsLog) { itemsLog = Time.realtimeSinceStartup + 5f; Debug.Log("[ContraRecovery] auto-items: active " + items + " of " + all); }
        if (best == null || Time.realtimeSinceStartup < itemsNext) return;
        itemsNext = Time.realtimeSinceStartup + 2f;
        CharacterController cc = me.GetComponent<CharacterController>();
        if (cc == null) return;
        cc.enabled = false;
        me.transform.position = best.transform.position + Vector3.up * 0.3f;
        cc.enabled = true;
        // The short gravity push settles the player onto the kit: with default gravity it moves
        // about 0.49 units down.
        cc.Move(Physics.gravity * 0.05f);
    }

    /// <summary>
    /// Acts only when the current weapon is not fists and both loaded and reserve ammo are zero. It
    /// then walks to the nearest active AmmoKit within 40 units, comparing squared distance with
    /// 1600. It returns true even when within 0.5 units and standing still, so shooting stays off
    /// until the kit is used.
    /// </summary>
    private bool AutoPickup(CombatPlayer me)
    {
        ShotController sc = me.ShotController;
        if (sc == null) return false;
        cn cur = sc.CurrentWeapon;
        bool dry = cur != null && cur.Type != mm.Кулаки && cur.LoadedAmmo + cur.AmmoReserve == 0;
        if (!dry) return false;
        ProximityPickup best = null;
        float bestDist = float.MaxValue;
        foreach (ProximityPickup pp in UnityEngine.Object.FindObjectsOfType<ProximityPickup>())
        {
            if (!pp.gameObject.activeInHierarchy || !pp.name.StartsWith("AmmoKit")) continue;
            float d = (pp.transform.position - me.transform.position).sqrMagnitude;
            if (d < bestDist) { bestDist = d; best = pp; }
        }
        if (best == null || bestDist > 40f * 40f) return false;
        CharacterController cc = me.GetComponent<CharacterController>();
        if (cc == null) return false;
        Vector3 dir = best.transform.position - me.transform.position;
        dir.y = 0f;
        if (Time.realtimeSinceStartup > pickLog)
        {
            pickLog = Time.realtimeSinceStartup + 3f;
            Debug.Log("[ContraRecovery] auto: walking to pickup " + best.name + " dist " + Mathf.Sqrt(bestDist).ToString("0.0"));
        }
        if (dir.magnitude > 0.5f)
        {
            if (me.SoldierCamera != null) me.SoldierCamera.ResetRotation(Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg, 0f);
            cc.Move((dir.normalized * 6f + Physics.gravity) * Time.deltaTime);
        }
        return true;
    }

    /// <summary>
    /// Gives the bot a mode goal and reports whether true was returned through the result. In
    /// capture-the-flag the priorities are: carrying the enemy flag, go home; own flag carried,
    /// chase that carrier; enemy flag free, go to it; enemy flag held by someone, follow them. In
    /// ControlPoint the goal is a spot around ControlPoint1 under finish4.
    /// </summary>
    private bool Objective(PlayerManager pm, CombatPlayer me, out Vector3 goal, out bool carrier)
    {
        goal = Vector3.zero;
        carrier = false;
        if (pm.RoomSettings == null) return false;
        int mode = (int)pm.RoomSettings.GameMode;
        int team = me.Team;
        if (mode == (int)ii.a.CaptureTheFlag && team >= 1)
        {
            // The FlagPoint array is read from PlayerManager's field bym and cached in flagsField;
            // fewer than two entries, or a null entry, gives no goal.
            if (flagsField == null) flagsField = typeof(PlayerManager).GetField("bym", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            FlagPoint[] fps = flagsField == null ? null : flagsField.GetValue(pm) as FlagPoint[];
            if (fps == null || fps.Length < 2 || fps[0] == null || fps[1] == null) return false;
            // Team 1 uses fps[0] as its own flag and fps[1] as the enemy's; team 2 uses the
            // reverse.
            FlagPoint mine = fps[team - 1];
            FlagPoint other = fps[team == 1 ? 1 : 0];
            if (other.bearerID == me.playerID) { carrier = true; goal = mine.transform.position; return true; }
            if (mine.bearerID >= 0 && pm.Players.ContainsKey(mine.bearerID)) { goal = pm.Players[mine.bearerID].transform.position; return true; }
            if (other.bearerID < 0 && other.flagObject != null) { goal = other.flagObject.transform.position; return true; }
            if (other.bearerID >= 0 && pm.Players.ContainsKey(other.bearerID)) { goal = pm.Players[other.bearerID].transform.position; return true; }
            return false;
        }
        if (mode == (int)ii.a.ControlPoint)
        {
            Transform stub = ((MonoBehaviour)pm).transform.Find("finish4");
            Transform sp = stub == null ? null : stub.Find("ControlPoint1");
            if (sp == null) return false;
            // Each player gets its own spot on a 3-unit circle, using playerID as an angle in
            // radians. Example: id 2 gives an offset of about (2.73, 0, -1.25).
            goal = sp.position + new Vector3(Mathf.Sin(me.playerID) * 3f, 0f, Mathf.Cos(me.playerID) * 3f);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Stage reached per rocket instance id: 1 once seen and 2 once drawn. Entries remain after the
    /// rocket is gone.
    /// </summary>
    private readonly Dictionary<int, int> rocketSeen = new Dictionary<int, int>();

    /// <summary>
    /// Logs each RocketTracer at most twice, once when created and once when any of its renderers
    /// is enabled. The log shows its launchTime and it field values relative to TimeManager's
    /// network time. Both fields are searched up the type chain, and the first value found is kept.
    /// </summary>
    private void DebugRockets()
    {
        long now = TimeManager.Instance == null ? 0L : TimeManager.Instance.NetworkTime;
        foreach (RocketTracer r in UnityEngine.Object.FindObjectsOfType<RocketTracer>())
        {
            int id = r.GetInstanceID();
            int seen;
            rocketSeen.TryGetValue(id, out seen);
            bool drawn = false;
            foreach (Renderer rn in r.GetComponentsInChildren<Renderer>()) if (rn.enabled) drawn = true;
            int stage = drawn ? 2 : 1;
            if (seen >= stage) continue;
            rocketSeen[id] = stage;
            long launchTime = 0L, land = 0L;
            Type t = r.GetType();
            while (t != null)
            {
                FieldInfo f1 = t.GetField("launchTime", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (f1 != null && launchTime == 0L) launchTime = Convert.ToInt64(f1.GetValue(r));
                FieldInfo f2 = t.GetField("it", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (f2 != null && land == 0L) land = Convert.ToInt64(f2.GetValue(r));
                t = t.BaseType;
            }
            Debug.Log("[ContraRecovery] rocket " + id + " " + (drawn ? "DRAWN" : "created") + " launch=" + (launchTime - now) + "ms land=" + (land - now) + "ms pos=" + r.transform.position + " enabled=" + r.enabled);
        }
    }

    /// <summary>
    /// True when the process was started with -batchmode; LateUpdate and Update use it to mute
    /// audio and to skip the theme and lobby work.
    /// </summary>
    private static readonly bool headless = Array.IndexOf(System.Environment.GetCommandLineArgs(), "-batchmode") >= 0;
    /// <summary>
    /// 255 means no animation key has been sent yet; BotTick uses it to avoid sending a reset key
    /// before the first move.
    /// </summary>
    private byte botKey = 255;
    private System.Random botRng;
    private float botSkill;
    /// <summary>
    /// Adds 0.04 to the bot's skill on each death and takes away 0.06 when its target with AuthID 1
    /// to 99 dies, within -0.35..0.25. Example: skill 0.5 after three deaths gives Skill() 0.62.
    /// </summary>
    private float botAdj = 0f;
    private float botNextSay = 0f;
    private float botGreetAt = -1f;
    private bool botWasDead = false;
    private bool botGreeted = false;
    private static readonly string[] HelloLines = new[] { "всем прив", "ку", "здарова", "го", "привет всем", "хай" };
    private static readonly string[] KillLines = new[] { "изи", "лол", "+1", "ахах", "попал)", "сорян", "gg", "ну ты чего" };
    private static readonly string[] DeathLines = new[] { "ну ты читер", "лагает", "повезло", "ок", "блин", "ну и ну", "норм стреляешь", "ахах ладно" };
    private bool bot;
    private bool renameDone = false;
    private int botSlot;
    private bool bannersLocal = false;
    private float menuSince;

    private float Skill()
    {
        // The final skill is always within 0.1..0.9, whatever botSkill and botAdj hold.
        return Mathf.Clamp(botSkill + botAdj, 0.1f, 0.9f);
    }

    /// <summary>
    /// One shared 25-second cooldown covers greeting, kill and death lines, so at most one line is
    /// sent in any 25 seconds. Send errors are only logged.
    /// </summary>
    private void Say(string[] lines)
    {
        if (Time.realtimeSinceStartup < botNextSay) return;
        botNextSay = Time.realtimeSinceStartup + 25f;
        try { bk.NewMessage(lines[botRng.Next(lines.Length)]); }
        catch (Exception e) { Debug.Log("[ContraRecovery] bot chat: " + e.Message); }
    }

    private void LocalBanners()
    {
        FieldInfo f = typeof(LanguageManager).GetField("bod", BindingFlags.NonPublic | BindingFlags.Static);
        if (f == null) { bannersLocal = true; return; }
        System.Collections.Hashtable b = f.GetValue(null) as System.Collections.Hashtable;
        if (b == null) return;
        string api = RecoveryBootstrap.Argument("-local-api", "http://127.0.0.1:18090");
        foreach (string k in new[] { "inviteBanner", "inviteBannerSmall", "offerBanner" })
            if (b.ContainsKey(k) && Convert.ToString(b[k]).IndexOf("127.0.0.1", StringComparison.Ordinal) < 0) b[k] = api + "/api/game/banner?k=" + k;
    }

    private CombatPlayer botTarget;
    private float botSeenAt = 0f;
    private float botNoiseAt = 0f;
    private float botStuckAt = 0f;
    private Vector3 botNoise = Vector3.zero;
    private Vector3 botGoal = Vector3.zero;
    private Vector3 botLastPos = Vector3.zero;
    private bool botHasGoal;
    private float botGoalAt = 0f;
    private float botLifeSlotAt = 0f;
    private float R() { return (float)botRng.NextDouble(); }

    /// <summary>
    /// The ray runs from 1.6 above the bot's root to 1.2 above the other player's root. Triggers,
    /// anything under either player's root and layer 10 are ignored. Any other collider on the way
    /// makes the player count as not visible, whatever order RaycastAll returns the hits in.
    /// </summary>
    private bool Visible(CombatPlayer me, CombatPlayer o)
    {
        Vector3 from = me.transform.position + Vector3.up * 1.6f;
        Vector3 to = o.transform.position + Vector3.up * 1.2f;
        RaycastHit[] hits = Physics.RaycastAll(from, (to - from).normalized, (to - from).magnitude);
        foreach (RaycastHit h in hits)
        {
            if (h.collider.isTrigger) continue;
            Transform t = h.collider.transform.root;
            if (t == me.transform.root || t == o.transform.root) continue;
            if (h.collider.gameObject.layer == 10) continue;
            return false;
        }
        return true;
    }

    private void BotWalk(CombatPlayer me, Vector3 goal, float speed)
    {
        CharacterController cc = me.GetComponent<CharacterController>();
        if (cc == null) return;
        Vector3 d = goal - me.transform.position;
        d.y = 0f;
        // Within 0.6 units horizontally the goal counts as reached: botHasGoal is cleared and key
        // 0 is sent; while moving, key 2 is sent.
        if (d.magnitude < 0.6f) { botHasGoal = false; BotAnimKey(0); return; }
        cc.Move((d.normalized * speed + Physics.gravity) * Time.deltaTime);
        BotAnimKey(2);
    }

    private float botKeyAt = 0f;
    /// <summary>
    /// The same key is sent again at most every 2 s, but a different key is sent at once. Send
    /// failures are ignored.
    /// </summary>
    private void BotAnimKey(byte k)
    {
        if (k == botKey && Time.realtimeSinceStartup < botKeyAt) return;
        botKey = k;
        botKeyAt = Time.realtimeSinceStartup + 2f;
        try { if (NetworkManager.Instance != null) NetworkManager.Instance.SendAnimationKey(k); } catch (Exception) { }
    }

    // бот спрашивает у локального API, в какой комнате игроки, и переходит туда
    private volatile string botAnswer = null;
    private bool botAsking = false;
    /// <summary>
    /// The first room query is not made before 30 s after startup; later ones follow every 15 s.
    /// </summary>
    private float botAskAt = 30f;
    private string botWant = "";

    /// <summary>
    /// Asks the local API which room the players are in. A non-empty answer different from the
    /// current room is stored in botWant, and the bot exits to the menu. Update then clears
    /// joinRequested, and Automate joins botWant. Example: the answer "Local Arena CTF" while in
    /// "Local Arena" makes the bot leave and join that room.
    /// </summary>
    private void BotFollow(PlayerManager pm)
    {
        if (botAnswer != null)
        {
            string a = botAnswer;
            botAnswer = null;
            string now = pm.RoomSettings != null ? pm.RoomSettings.Name : "";
            if (a != "" && a != now)
            {
                botWant = a;
                Debug.Log("[ContraRecovery] bot: players are in '" + a + "', leaving '" + now + "'");
                GameHUD.Instance.ExitToMenu();
                return;
            }
        }
        if (botAsking || Time.realtimeSinceStartup < botAskAt) return;
        botAskAt = Time.realtimeSinceStartup + 15f;
        botAsking = true;
        string url = RecoveryBootstrap.Argument("-local-api", "http://127.0.0.1:18090") + "/local/bot-room?id=" + RecoveryBootstrap.Argument("-local-player", "0");
        // The request runs on the thread pool so the frame is not blocked. botAsking is cleared
        // whether the download succeeds or throws, so the next query can go out 15 s later.
        System.Threading.ThreadPool.QueueUserWorkItem(_ =>
        {
            try { using (var wc = new System.Net.WebClient()) { wc.Encoding = System.Text.Encoding.UTF8; botAnswer = wc.DownloadString(url).Trim(); } }
            catch (Exception) { }
            botAsking = false;
        });
    }

    /// <summary>
    /// Runs one bot frame in priority order: follow check, death and greeting chat, weapon choice,
    /// stuck check, healing or ammo, reaction to a kill, then fighting a visible enemy. Failing
    /// that it heads for the mode objective, or wanders. Weapon choice, pickup walking and the
    /// objective or wander branches each end the frame.
    /// </summary>
    private void BotTick(PlayerManager pm, CombatPlayer me, GameHUD.a hs)
    {
        if (RecoveryBootstrap.Argument("-local-bot-follow", "1") == "1") BotFollow(pm);
        ShotController sc = me.ShotController;
        bool alive = !me.IsDead && hs == GameHUD.a.Spawn;
        if (me.IsDead && !botWasDead)
        {
            botWasDead = true;
            botAdj = Mathf.Clamp(botAdj + 0.04f, -0.35f, 0.25f);
            if (R() < 0.12f) Say(DeathLines);
        }
        if (!me.IsDead) botWasDead = false;
        if (!botGreeted && alive && Time.realtimeSinceStartup > botGreetAt)
        {
            botGreeted = true;
            if (R() < 0.35f) Say(HelloLines);
        }
        // While dead or not in the Spawn state the bot forgets its target, re-enables the
        // ShotController, marks the weapon for re-selection and sends key 0 once if it was moving.
        if (sc == null || !alive)
        {
            if (sc != null) sc.enabled = true;
            botTarget = null;
            weaponSelected = false;
            if (botKey != 0 && botKey != 255) BotAnimKey(0);
            return;
        }
        if (weaponField == null) { Type t = sc.GetType(); while (t != null && weaponField == null) { weaponField = t.GetField("ko", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance); t = t.BaseType; } }
        if (doShot == null) { Type t = sc.GetType(); while (t != null && doShot == null) { doShot = t.GetMethod("DoShot", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null); t = t.BaseType; } }
        if (doLaunch == null) { Type t = sc.GetType(); while (t != null && doLaunch == null) { doLaunch = t.GetMethod("DoLaunch", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null); t = t.BaseType; } }
        // A slot is drawn at random from -local-bot-slots after each spawn and every 40 s. With
        // the default "2,3,3,5,7", slot 3 comes up with probability 2/5.
        if (!weaponSelected || Time.realtimeSinceStartup > botLifeSlotAt)
        {
            string[] ss = RecoveryBootstrap.Argument("-local-bot-slots", "2,3,3,5,7").Split(',');
            botSlot = int.Parse(ss[botRng.Next(ss.Length)].Trim(), CultureInfo.InvariantCulture);
            sc.enabled = true;
            sc.SetWeapon(botSlot);
            weaponSelected = true;
            botLifeSlotAt = Time.realtimeSinceStartup + 40f;
            return;
        }

        cn weapon = weaponField == null ? null : weaponField.GetValue(sc) as cn;

        // Every 1.2 s, moving less than 0.4 units drops the current wander goal, so a bot pressed
        // against a wall picks another one.
        if (Time.realtimeSinceStartup > botStuckAt)
        {
            if ((me.transform.position - botLastPos).magnitude < 0.4f) botHasGoal = false; // уперся в стену: другой путь
            botLastPos = me.transform.position;
            botStuckAt = Time.realtimeSinceStartup + 1.2f;
        }

        // мало здоровья или нет патронов: идём к ближайшей аптечке или коробке
        bool needHp = me.Health < 45;
        // Only ranged weapons count as out of ammo, and only when loaded plus reserve is zero.
        bool needAmmo = weapon != null && weapon.Type != mm.Кулаки && weapon.Type != mm.Melee && weapon.LoadedAmmo + weapon.AmmoReserve == 0;
        if (needHp || needAmmo)
        {
            ProximityPickup pickup = null;
            float pd = 40f * 40f;
            foreach (ProximityPickup pp in UnityEngine.Object.FindObjectsOfType<ProximityPickup>())
            {
                if (!pp.gameObject.activeInHierarchy) continue;
                if (!(needAmmo && pp.name.StartsWith("AmmoKit")) && !(needHp && pp.name.StartsWith("HealthKit"))) continue;
                float d = (pp.transform.position - me.transform.position).sqrMagnitude;
                if (d < pd) { pd = d; pickup = pp; }
            }
            // Health below 45 sends the bot to the nearest active HealthKit within 40 units only
            // while it has no target. Running out of ammo sends it to an AmmoKit even during a
            // fight.
            if (pickup != null && (botTarget == null || needAmmo))
            {
                Vector3 pd2 = pickup.transform.position - me.transform.position;
                if (me.SoldierCamera != null) me.SoldierCamera.ResetRotation(Mathf.Atan2(pd2.x, pd2.z) * Mathf.Rad2Deg, 0f);
                BotWalk(me, pickup.transform.position, 6f);
                return;
            }
        }

        // Reacts once per target death: the skill adjustment, a 10% chance of a chat line, and a
        // 40% chance of a random taunt key 0..2 if the 20-second taunt cooldown allows it.
        if (botTarget != null && botTarget.IsDead)
        {
            if (botTarget.AuthID > 0 && botTarget.AuthID < 100) botAdj = Mathf.Clamp(botAdj - 0.06f, -0.35f, 0.25f);
            if (R() < 0.1f) Say(KillLines);
            if (Time.realtimeSinceStartup > nextTaunt && R() < 0.4f)
            {
                nextTaunt = Time.realtimeSinceStartup + 20f;
                int key = botRng.Next(3);
                MethodInfo mlt = null;
                Type tq = sc.GetType();
                while (tq != null && mlt == null) { mlt = tq.GetMethod("LaunchTaunt", Any, null, new[] { typeof(int), typeof(int) }, null); tq = tq.BaseType; }
                if (mlt != null)
                {
                    Debug.Log("[ContraRecovery] bot: taunt " + me.GetTauntID(key));
                    mlt.Invoke(sc, new object[] { key, me.GetTauntID(key) });
                }
            }
            botTarget = null;
        }

        // враг: ближайший живой чужой, куда есть линия огня
        CombatPlayer best = null;
        // Targets are living enemies within 70 units (70² compared with squared distance) that
        // Visible reports in sight. Teammates are skipped only in team modes.
        float bestSq = 70f * 70f;
        bool teams = pm.RoomSettings != null && (int)pm.RoomSettings.GameMode >= (int)ii.a.TeamDeathMatch;
        foreach (KeyValuePair<int, CombatPlayer> kv in pm.Players)
        {
            CombatPlayer p = kv.Value;
            if (p == null || p == me || p.IsDead) continue;
            if (teams && p.Team == me.Team) continue;
            float d = (p.transform.position - me.transform.position).sqrMagnitude;
            if (d < bestSq && Visible(me, p)) { bestSq = d; best = p; }
        }
        // botSeenAt restarts whenever the chosen target changes, which restarts the reaction delay
        // and raises the aim error below.
        if (best != botTarget) { botTarget = best; botSeenAt = Time.realtimeSinceStartup; }

        Vector3 goal2;
        bool iCarry;
        bool inCtf = Objective(pm, me, out goal2, out iCarry);
        // с флагом в руках дальних врагов не преследуем
        if (iCarry && best != null && (best.transform.position - me.transform.position).magnitude > 12f) best = null;
        // нет врага: идём к цели режима
        if (best == null && inCtf)
        {
            sc.enabled = true;
            Vector3 dir = goal2 - me.transform.position;
            if (me.SoldierCamera != null) me.SoldierCamera.ResetRotation(Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg, 0f);
            // In the last 0.1 s before the next stuck check, a bot that has moved less than 0.4
            // units side-steps 3 units per second left or right before walking on.
            if (Time.realtimeSinceStartup > botStuckAt - 0.1f && (me.transform.position - botLastPos).magnitude < 0.4f)
            {
                me.GetComponent<CharacterController>().Move((Vector3.Cross(Vector3.up, dir.normalized) * (R() < 0.5f ? 3f : -3f) + Physics.gravity) * Time.deltaTime);
            }
            BotWalk(me, goal2, 6f);
            return;
        }
        if (best == null)
        {
            // никого не видно: идём к живому противнику, случайному пикапу или в случайную точку рядом
            sc.enabled = true;
            // A new wander goal lasts 6 to 12 s. It is the first living enemy in enumeration order
            // with 60% chance, otherwise a random pickup, otherwise a random point within ±10
            // units.
            if (!botHasGoal || Time.realtimeSinceStartup > botGoalAt)
            {
                ProximityPickup[] pickups = UnityEngine.Object.FindObjectsOfType<ProximityPickup>();
                CombatPlayer hint = null;
                foreach (KeyValuePair<int, CombatPlayer> kv in pm.Players) if (kv.Value != me && !kv.Value.IsDead && (!teams || kv.Value.Team != me.Team)) { hint = kv.Value; break; }
                if (hint != null && R() < 0.6f) botGoal = hint.transform.position;
                else if (pickups.Length > 0) botGoal = pickups[botRng.Next(pickups.Length)].transform.position;
                else botGoal = me.transform.position + new Vector3(R() * 20f - 10f, 0f, R() * 20f - 10f);
                botHasGoal = true;
                botGoalAt = Time.realtimeSinceStartup + 6f + R() * 6f;
            }
            Vector3 dual = botGoal - me.transform.position;
            if (me.SoldierCamera != null) me.SoldierCamera.ResetRotation(Mathf.Atan2(dual.x, dual.z) * Mathf.Rad2Deg, 0f);
            BotWalk(me, botGoal, 6f);
            return;
        }
        if (weapon == null || weapon.IsWeaponBlocked()) return;
        Vector3 to = best.transform.position - me.transform.position;
        float dist = to.magnitude;
        bool melee = weapon.Type == mm.Кулаки || weapon.Type == mm.Melee;
        // кружит вокруг цели на дистанции оружия; навык задаёт разброс прицела и реакцию
        Vector3 strafe = Vector3.Cross(Vector3.up, to.normalized) * (Mathf.Sin(Time.realtimeSinceStartup * 1.3f + botSlot) > 0f ? 1f : -1f);
        // Preferred distance: 1.6 for melee, 8 for Hammer, 35 for Laser and 18 for the rest.
        // Beyond it the bot closes in, under 60% of it the bot backs off, and in between it only
        // strafes.
        float want = melee ? 1.6f : (weapon.Type == mm.Hammer ? 8f : weapon.Type == mm.Laser ? 35f : 18f);
        Vector3 move = strafe * 0.6f + (dist > want ? to.normalized : dist < want * 0.6f ? -to.normalized : Vector3.zero);
        BotWalk(me, me.transform.position + move * 3f, melee ? 6.5f : 4f);
        float tracked = Time.realtimeSinceStartup - botSeenAt;
        if (Time.realtimeSinceStartup > botNoiseAt)
        {
            // Aim error shrinks with skill, with tracking time, and at short range. Example: skill
            // 0.5 after 0.5 s at 30 units gives 0.575 × 1.4 × 2.0 ≈ 1.61, the largest offset on
            // each axis. The offset is drawn again every 0.25 to 0.45 s.
            float err = Mathf.Lerp(0.9f, 0.25f, Skill()) * Mathf.Clamp(1.6f - tracked * 0.4f, 0.6f, 1.6f) * Mathf.Clamp(dist / 15f, 0.6f, 2.2f);
            botNoise = new Vector3(R() * 2f - 1f, R() * 2f - 1f, R() * 2f - 1f) * err;
            botNoiseAt = Time.realtimeSinceStartup + 0.25f + R() * 0.2f;
        }
        Vector3 eye = Camera.main != null ? Camera.main.transform.position : me.transform.position + Vector3.up * 1.6f;
        // Each frame the bot aims 1.6 above the root instead of 1.0 with a chance of 0.15 × skill,
        // which is 7.5% at skill 0.5.
        Vector3 aim = best.transform.position + Vector3.up * (R() < 0.15f * Skill() ? 1.6f : 1f) + botNoise - eye;
        if (me.SoldierCamera != null) me.SoldierCamera.ResetRotation(Mathf.Atan2(aim.x, aim.z) * Mathf.Rad2Deg, -Mathf.Atan2(aim.y, new Vector2(aim.x, aim.z).magnitude) * Mathf.Rad2Deg);
        // Firing waits until the target has been tracked for lerp(0.9, 0.35, skill) seconds, 0.625
        // s at skill 0.5, and each frame has a 10% chance of needing 0.4 s more.
        float reaction = Mathf.Lerp(0.9f, 0.35f, Skill()) + (R() < 0.1f ? 0.4f : 0f);
        if (tracked < reaction) return;
        if (weapon.LoadedAmmo <= 0 && !melee)
        {
            if (Time.realtimeSinceStartup > nextReload)
            {
                nextReload = Time.realtimeSinceStartup + 3f;
                Type t = sc.GetType();
                while (t != null) { MethodInfo rl = t.GetMethod("Reload", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(cn) }, null); if (rl != null) { rl.Invoke(sc, new object[] { weapon }); break; } t = t.BaseType; }
            }
            return;
        }
        if (melee && dist > 2.2f) return;
        // A gun fires only within its Distance × 1.2 + 5 units, so 65 for a distance of 50; melee
        // fires only within 2.2.
        if (!melee && dist > weapon.Distance * 1.2f + 5f) return;
        bool launch = weapon.Type == mm.Скат || weapon.Type == mm.Соболий || weapon.Type == mm.М72 || weapon.Type == mm.FlameBow;
        sc.enabled = !launch;
        if (launch) weapon.CalcMode();
        if (launch && weapon.Launch()) { if (doLaunch != null) doLaunch.Invoke(sc, null); }
        else if (weapon.Fire() && doShot != null) doShot.Invoke(sc, null);
    }

    /// <summary>
    /// The invariant culture keeps a dot as the decimal separator, so the JSON stays valid whatever
    /// the system locale.
    /// </summary>
    private static string F(float v)
    {
        return v.ToString("0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Builds the state JSON by hand: the scene, time and connection first, then the room count and
    /// rooms whose names start with "Ангар", then shop and loadout data, then the local player and
    /// every player. Double quotes in those room names become apostrophes, and each name is
    /// followed by a semicolon.
    /// </summary>
    private string State(string scene)
    {
        StringBuilder sb = new StringBuilder();
        sb.Append("{\"scene\":\"").Append(scene).Append("\",\"time\":").Append(Time.realtimeSinceStartup.ToString("0.0", CultureInfo.InvariantCulture));
        PlayerManager pm = PlayerManager.Instance;
        sb.Append(",\"playerManager\":").Append(pm != null ? "true" : "false");
        sb.Append(",\"connected\":").Append(js.Connection != null && js.Connection.Connected ? "true" : "false");
        if (MainNetworkController.Instance != null)
        {
            sb.Append(",\"rooms\":").Append(MainNetworkController.Instance.RoomList.Count);
            sb.Append(",\"angar\":\"");
            try
            {
                // The room names are iterated from a copied key list. A failure while reading them
                // leaves the names gathered so far, and the closing quote is still appended.
                foreach (string room in new List<string>(MainNetworkController.Instance.RoomList.Keys))
                    if (room.StartsWith("Ангар")) sb.Append(room.Replace("\"", "'")).Append(';');
            }
            catch { }
            sb.Append('"');
        }
        // If any shop or loadout read throws, menuError records the exception type, and the values
        // already appended stay in the output.
        try
        {
            if (la.Instance != null && la.Instance.Weapons != null) sb.Append(",\"shopWeapons\":").Append(la.Instance.Weapons.Count);
            if (fi.Instance != null && fi.Instance.Weapons != null) sb.Append(",\"inventoryWeapons\":").Append(fi.Instance.Weapons.Count);
            if (ie.bzs != null)
            {
                ml loadout = ie.bzs;
                sb.Append(",\"equipped\":[").Append(loadout.WeaponID1).Append(',').Append(loadout.WeaponID2).Append(',').Append(loadout.WeaponID3).Append(',').Append(loadout.WeaponID4).Append(',').Append(loadout.WeaponID5).Append(',').Append(loadout.WeaponID6).Append(',').Append(loadout.WeaponID7).Append(']');
                mj first = loadout.Weapon1;
                sb.Append(",\"slot1\":\"").Append(first == null ? "null" : first.SystemName).Append('"');
            }
            sb.Append(",\"money\":").Append(ie.Money);
        }
        catch (Exception exc)
        {
            sb.Append(",\"menuError\":\"").Append(exc.GetType().Name).Append('"');
        }
        if (pm != null && pm.LocalPlayer != null)
        {
            CombatPlayer me = pm.LocalPlayer;
            Vector3 pos = me.transform.position;
            sb.Append(",\"actor\":").Append(me.playerID).Append(",\"team\":").Append(me.Team).Append(",\"health\":").Append(me.Health).Append(",\"dead\":").Append(me.IsDead ? "true" : "false");
            if (GameHUD.Instance != null) sb.Append(",\"hud\":\"").Append(GameHUD.Instance.PlayerState).Append('"');
            sb.Append(",\"pos\":[").Append(F(pos.x)).Append(',').Append(F(pos.y)).Append(',').Append(F(pos.z)).Append(']');
            sb.Append(",\"players\":[");
            bool firstPlayer = true;
            // Every player entry is listed, the local one and dead ones included, with its
            // dictionary key as the actor id.
            foreach (KeyValuePair<int, CombatPlayer> kv in pm.Players)
            {
                if (!firstPlayer) sb.Append(',');
                firstPlayer = false;
                Vector3 p = kv.Value.transform.position;
                sb.Append("{\"actor\":").Append(kv.Key).Append(",\"dead\":").Append(kv.Value.IsDead ? "true" : "false").Append(",\"health\":").Append(kv.Value.Health).Append(",\"pos\":[").Append(F(p.x)).Append(',').Append(F(p.y)).Append(',').Append(F(p.z)).Append("]}");
            }
            sb.Append(']');
        }
        sb.Append('}');
        return sb.ToString();
    }

}
