/*
 * Handles server notices for kicks, vote exclusions and refusals. Notice records the window when
 * the player is in battle or was kicked, writes a fixed title into refusal windows, and frees the
 * cursor. Or receives the renderer's current window and, when that is null, returns
 * Resume.Suppress while other modules hold the screen, or else the recorded notice for up to 15
 * seconds. Tick, run repeatedly, ends the modal state once the notice leaves NotificationWindow's
 * static ArrayList queue. If Or had returned the notice, Tick then calls GameHUD's ExitToMenu
 * once. Reflection lookups are cached across Reset.
 */
using System;
using System.Collections;
using System.Reflection;
using UnityEngine;

namespace CCNetcodeRuntime
{
    // Sits between the notice component and its renderer.
    public static class Kick
    {
        /// <summary>
        /// The two kick codes are handled even outside battle. Outside battle, Refused only gets
        /// its title changed.
        /// </summary>
        private const int KickedByModerator = -16;
        private const int ExcludedByVote = -19;
        private const int Refused = -21;

        /// <summary>
        /// How long after Notice the Or method keeps returning the recorded notice.
        /// </summary>
        private const float SuppressSeconds = 15f;

        /// <summary>
        /// Written into the window's title field for refusal and kick codes.
        /// </summary>
        private const string NoticeTitle = "Сообщение сервера";

        private static float _noticeAt = -1f;
        private static object _notice;
        private static bool _suppressed;
        /// <summary>
        /// Set once the exit has run or failed, so ExitToMenu is attempted at most once per
        /// recorded notice.
        /// </summary>
        private static bool _left;
        /// <summary>
        /// Reported by Modal(). It stays true from Notice until Tick no longer finds the notice in
        /// the queue.
        /// </summary>
        private static bool _modal;
        private static bool _titleBound;
        private static FieldInfo _windowTitle;
        private static FieldInfo _queue;
        private static bool _queueSearched;
        private static MethodInfo _complete;
        private static MethodInfo _hudInstance;

        /// <summary>
        /// Clears per-notice state only, and keeps the cached reflection members.
        /// </summary>
        public static void Reset()
        {
            _notice = null;
            _noticeAt = -1f;
            _suppressed = false;
            _left = false;
            _modal = false;
        }

        public static bool Modal()
        {
            return _modal;
        }

        public static void Notice(object window, int returnCode)
        {
            try
            {
                // For example, -16 is handled even in menus. -21 outside battle is only retitled.
                // Any other code outside battle is ignored, and any code in battle is recorded.
                bool kick = returnCode == KickedByModerator || returnCode == ExcludedByVote;
                bool refusal = kick || returnCode == Refused;
                if (!kick && !InBattle())
                {
                    if (refusal)
                    {
                        Title(window);
                    }
                    return;
                }

                // Tick can tell when the notice closes only through the queue field, so without it
                // nothing is recorded.
                if (Queue() == null)
                {
                    return;
                }

                _notice = window;
                _noticeAt = Time.realtimeSinceStartup;
                _suppressed = false;
                _left = false;
                if (refusal)
                {
                    Title(window);
                }

                // Shows and unlocks the cursor so the notice can be clicked.
                _modal = true;
                Cursor.visible = true;
                Screen.lockCursor = false;
            }
            catch (Exception ex)
            {
                // Dropping the notice makes Or and Tick ignore it.
                _notice = null;
                Debug.LogWarning("[CCNetcode] kick notice: " + ex.Message);
            }
        }

        /// <summary>
        /// A non-null current window always wins, then the other modules' holds, then the recorded
        /// notice. For example, with Notice at t=100, a call at t=114 returns the notice and a call
        /// at t=116 returns null. Returning the notice arms the exit in Tick.
        /// </summary>
        public static object Or(object current)
        {
            if (current != null)
            {
                return current;
            }

            if (Resume.Active || Outdated.Holding || Ban.HoldsExit)
            {
                return Resume.Suppress;
            }

            if (_notice == null || _noticeAt < 0f)
            {
                return null;
            }

            if (Time.realtimeSinceStartup - _noticeAt > SuppressSeconds)
            {
                return null;
            }

            _suppressed = true;
            return _notice;
        }

        /// <summary>
        /// The title field is found once per process: exactly one string instance field must hold a
        /// non-empty value of at most 40 characters that differs from get_Message. The result is
        /// cached even when no field qualifies, so later windows are not searched again.
        /// </summary>
        private static void Title(object window)
        {
            string title = NoticeTitle;
            if (window == null || String.IsNullOrEmpty(title))
            {
                return;
            }
            try
            {
                if (!_titleBound)
                {
                    _titleBound = true;
                    FieldInfo[] pubFields = window.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    MethodInfo pubGetter = window.GetType().GetMethod("get_Message", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                    string message = (pubGetter != null) ? pubGetter.Invoke(window, null) as string : null;
                    FieldInfo found = null;
                    for (int index = 0; index < pubFields.Length; index++)
                    {
                        if (pubFields[index].FieldType != typeof(string))
                        {
                            continue;
                        }
                        string value = pubFields[index].GetValue(window) as string;
                        if (String.IsNullOrEmpty(value) || value.Length > 40 || value == message)
                        {
                            continue;
                        }
                        // The first match is kept. A second match resets found to null and ends
                        // the search, because the choice would then be ambiguous.
                        found = (found == null) ? pubFields[index] : null;
                        if (found == null)
                        {
                            break;
                        }
                    }
                    _windowTitle = found;
                }
                if (_windowTitle != null)
                {
                    _windowTitle.SetValue(window, title);
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[CCNetcode] notice title left stock: " + ex.Message);
            }
        }

        public static void Tick()
        {
            if (_modal && _notice != null)
            {
                try
                {
                    // The notice counts as open while the queue holds it by reference. An
                    // unreadable queue counts as closed.
                    ICollection queueNow = (Queue() == null) ? null : Queue().GetValue(null) as ICollection;
                    bool queued = false;
                    if (queueNow != null)
                    {
                        foreach (object entry in queueNow)
                        {
                            if (ReferenceEquals(entry, _notice))
                            {
                                queued = true;
                                break;
                            }
                        }
                    }
                    if (!queued)
                    {
                        _modal = false;
                        Chat.Restore();
                    }
                }
                catch
                {
                    // A failure ends the modal state without calling Chat.Restore.
                    _modal = false;
                }
            }

            // The exit is armed only after Or actually returned the notice and it has not been
            // handled yet.
            if (!_suppressed || _left || _notice == null)
            {
                return;
            }

            ICollection queue;
            try
            {
                queue = (Queue() == null) ? null : Queue().GetValue(null) as ICollection;
                if (queue == null)
                {
                    // If the queue cannot be read, nothing is decided and the next Tick tries
                    // again.
                    return;
                }
                foreach (object item in queue)
                {
                    if (ReferenceEquals(item, _notice))
                    {
                        return;
                    }
                }

                // Both flags are set before the exit call, so a throwing exit is not repeated, and
                // the catch below sets _left as well.
                _left = true;
                _notice = null;
                ExitToMenu();
            }
            catch (Exception ex)
            {
                _left = true;
                Debug.LogWarning("[CCNetcode] kick exit: " + ex.Message);
            }
        }

        /// <summary>
        /// This overload also closes connection-lost notices.
        /// </summary>
        public static void ClearNotices()
        {
            ClearNotices(true);
        }

        /// <summary>Closes the notices that explain a lost connection or a closed game.</summary>
        public static bool ClearNotices(bool connectionLost)
        {
            try
            {
                FieldInfo field = Queue();
                IList queue = (field == null) ? null : field.GetValue(null) as IList;
                if (queue == null)
                {
                    return false;
                }
                if (queue.Count == 0)
                {
                    return true;
                }
                // Complete is looked up as a public static method with one parameter and cached.
                // It is searched again on later calls while it has not been found.
                if (_complete == null)
                {
                    Type windowType = Game.Find("NotificationWindow");
                    MethodInfo[] methods = (windowType == null) ? new MethodInfo[0] : windowType.GetMethods(BindingFlags.Static | BindingFlags.Public);
                    for (int index = 0; index < methods.Length; index++)
                    {
                        if (methods[index].Name == "Complete" && methods[index].GetParameters().Length == 1)
                        {
                            _complete = methods[index];
                            break;
                        }
                    }
                    if (_complete == null)
                    {
                        return false;
                    }
                }

                // Iterating a snapshot keeps the loop valid if Complete changes the ArrayList
                // while it runs.
                object[] pending = new object[queue.Count];
                queue.CopyTo(pending, 0);
                for (int index = 0; index < pending.Length; index++)
                {
                    if (pending[index] == null)
                    {
                        continue;
                    }
                    MethodInfo getter = pending[index].GetType().GetMethod("get_NType", BindingFlags.Public | BindingFlags.Instance);
                    // NType is compared by its string form. Without the getter the value is empty
                    // and matches neither case.
                    string ntype = (getter == null) ? "" : Convert.ToString(getter.Invoke(pending[index], null));
                    if (ntype == "ERROR" || (connectionLost && ntype == "CONNECTION_LOST"))
                    {
                        _complete.Invoke(null, new object[] { pending[index] });
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[CCNetcode] notices left in place: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// If the getter is not found, _hudInstance stays null and the lookup repeats on the next
        /// call.
        /// </summary>
        private static UnityEngine.Object Hud()
        {
            if (_hudInstance == null)
            {
                Type hudType = Game.Find("GameHUD");
                _hudInstance = (hudType == null) ? null : hudType.GetMethod("get_Instance", BindingFlags.Static | BindingFlags.Public);
            }
            // Because the result is typed as UnityEngine.Object, Unity's null comparison treats a
            // destroyed HUD as null, so InBattle is then false.
            return (_hudInstance == null) ? null : _hudInstance.Invoke(null, null) as UnityEngine.Object;
        }

        internal static bool InBattle()
        {
            return Hud() != null;
        }

        /// <summary>
        /// Does nothing when there is no HUD or it has no public ExitToMenu method.
        /// </summary>
        internal static void ExitToMenu()
        {
            UnityEngine.Object hud = Hud();
            if (hud == null)
            {
                return;
            }
            MethodInfo exit = hud.GetType().GetMethod(
                "ExitToMenu",
                BindingFlags.Instance | BindingFlags.Public);
            if (exit != null)
            {
                exit.Invoke(hud, null);
            }
        }

        // NotificationWindow's awaiting queue is its only static ArrayList, so
        // the field is found by type rather than by an obfuscated name.
        private static FieldInfo Queue()
        {
            if (_queueSearched)
            {
                return _queue;
            }
            // The flag is set before the search, so a failed or ambiguous first search leaves the
            // queue null for the whole process.
            _queueSearched = true;
            try
            {
                Type windowType = Game.Find("NotificationWindow");
                if (windowType == null)
                {
                    return null;
                }
                FieldInfo[] fields = windowType.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                foreach (FieldInfo field in fields)
                {
                    if (field.FieldType == typeof(ArrayList))
                    {
                        if (_queue != null)
                        {
                            // More than one field of this type would make the choice a guess.
                            _queue = null;
                            return null;
                        }
                        _queue = field;
                    }
                }
            }
            catch (Exception ex)
            {
                _queue = null;
                Debug.LogWarning("[CCNetcode] kick queue: " + ex.Message);
            }
            return _queue;
        }
    }
}
