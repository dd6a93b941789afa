/*
 * Tracks time-based expiry with tick deadlines shared through ExpiryState plus a private warning
 * time, each armed lazily relative to when it is first checked. GetExpiryLevel returns 0 while
 * nothing has passed and arms unset deadlines; once the warning, quit or final deadline has passed
 * it reports 1, 2 or 3. CheckQuit quits the player at level 2, DrawNotice draws a full-screen
 * IMGUI notice from level 1, and Tick quits or throws once its own deadlines pass. CheckQuit and
 * DrawNotice do nothing in the editor; Tick has no such check.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace Res.Runtime
{
    /// <summary>
    /// 版本过期检查
    /// </summary>
    internal class VersionGuard
    {
        internal const int NoticeCode = 5;
        /// <summary>
        /// Set at class-load time, so the first Tick after loading goes straight to arming.
        /// </summary>
        private static long nextCheckTicks = System.DateTime.Now.Ticks;//下次检查时间
        private static long warningTicks = 0;//警告时间

        private static GUIStyle panel = null;
        private static GUIStyle tipsStyle = null;

        internal static bool IsExpired()
        {
            if (GetExpiryLevel() > 0)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// 0 未过期
        /// </summary>
        /// <returns></returns>
        internal static int GetExpiryLevel()
        {
            // Checks run from most to least severe, so the highest passed level wins; a zero
            // deadline means unset and never counts as passed.
            if (Res.Runtime.ExpiryState.FinalTicks != 0 && Res.Runtime.ExpiryState.FinalTicks < System.DateTime.Now.Ticks)
            {
                return 3;
            }
            if (Res.Runtime.ExpiryState.QuitTicks != 0 && Res.Runtime.ExpiryState.QuitTicks < System.DateTime.Now.Ticks)
            {
                return 2;
            }
            if (warningTicks != 0 && warningTicks < System.DateTime.Now.Ticks)
            {
                return 1;
            }

            // Reached only while no deadline has passed. Unset deadlines are armed from now: for a
            // first call at time T, warning at T+5, quit at T+6 and final at T+7 minutes, so the
            // level climbs one step per minute after T+5. Values already set, for example by Tick,
            // are kept.
            nextCheckTicks = System.DateTime.Now.AddMinutes(1).Ticks;

            if (warningTicks == 0)
            {
                warningTicks = System.DateTime.Now.AddMinutes(5).Ticks;
            }
            if (Res.Runtime.ExpiryState.QuitTicks == 0)
            {
                Res.Runtime.ExpiryState.QuitTicks = System.DateTime.Now.AddMinutes(6).Ticks;
            }
            if (Res.Runtime.ExpiryState.FinalTicks == 0)
            {
                Res.Runtime.ExpiryState.FinalTicks = System.DateTime.Now.AddMinutes(7).Ticks;
            }
            return 0;
        }
        // 退出游戏
        internal static void CheckQuit()
        {
            if (Application.isEditor)
                return;
            if (GetExpiryLevel() == 2)
            {
                Application.Quit();
                return;
            }
            GetExpiryLevel();
        }
        // 显示过期提示
        internal static void DrawNotice()
        {
            if (Application.isEditor)
                return;
            // GUILayout calls are only valid inside OnGUI, so this must be called from there.
            if (GetExpiryLevel() >= 1)
            {
                UIBoard();
            }
        }

        // show error board
        private static void UIBoard()
        {
            // The styles and the 1x1 black background texture are built once and reused on every
            // draw.
            if (panel == null)
            {
                panel = new GUIStyle();

                Texture2D background = new Texture2D(1, 1);
                background.SetPixel(0, 0, new Color(0, 0, 0));
                background.Apply();
                panel.normal.background = background;

                tipsStyle = new GUIStyle();
                tipsStyle.normal.textColor = new Color(1, 1, 1);
                tipsStyle.fontSize = 60;
            }

            // The vertical group is sized to the whole screen so the black panel covers it; the
            // empty labels only add spacing around the 扸.唒 message.
            GUILayout.BeginVertical(panel, GUILayout.Width(Screen.width), GUILayout.Height(Screen.height));
            GUILayout.Label("", tipsStyle);
            GUILayout.Label("", tipsStyle);
            GUILayout.Label(扸.唒, tipsStyle);
            GUILayout.Label("", tipsStyle);
            GUILayout.Label("", tipsStyle);
            GUILayout.EndVertical();
        }

        // 定时检查
        internal static void Tick()
        {
            // Unlike GetExpiryLevel, Tick acts directly: it quits once the warning time passes and
            // throws once the quit time passes.
            if (warningTicks != 0 && warningTicks < System.DateTime.Now.Ticks)
            {
                Application.Quit();
            }

            if (Res.Runtime.ExpiryState.QuitTicks != 0 && Res.Runtime.ExpiryState.QuitTicks < System.DateTime.Now.Ticks)
            {
                throw new Exception();
            }

            // The rest runs at most once per minute; it arms warning at now+10 and quit at now+15
            // minutes only when unset, so whichever of Tick and GetExpiryLevel runs first sets the
            // deadlines.
            if (nextCheckTicks > System.DateTime.Now.Ticks)
            {
                return;
            }

            nextCheckTicks = System.DateTime.Now.AddMinutes(1).Ticks;

            if (warningTicks == 0)
            {
                warningTicks = System.DateTime.Now.AddMinutes(10).Ticks;
            }
            if (Res.Runtime.ExpiryState.QuitTicks == 0)
            {
                Res.Runtime.ExpiryState.QuitTicks = System.DateTime.Now.AddMinutes(15).Ticks;
            }
        }
    }

}
