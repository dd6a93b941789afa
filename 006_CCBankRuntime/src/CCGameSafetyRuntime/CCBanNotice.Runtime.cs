/*
 * Coordinates guarded UI and purchase flows in a Unity game through reflection. It deduplicates
 * notifications and in-flight item requests by string keys kept under one lock. It finishes
 * ability purchases by reading fields from a JSON reply. It stops pointer input from reaching
 * legacy IMGUI content behind an open modal. Keys come from public getters found by reflection, so
 * a begin call and its matching end or completion must see the same getter values to hit the same
 * key. Popup opening is a small phase machine: RequestPopupVisibility arms it, PumpPopupVisibility
 * captures the screen on the next Repaint and reports readiness on the following Layout, and an
 * overlay object draws the captured texture while it is visible.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.IO;
using UnityEngine;

namespace CCGameSafetyRuntime
{
    public static class UiSafety
    {
        /// <summary>
        /// Thirty seconds in ticks (30 × 10,000,000 = 300,000,000); a pending operation younger
        /// than this blocks a repeat start.
        /// </summary>
        private const long PendingOperationTicks = TimeSpan.TicksPerSecond * 30;
        private static Type _optionPopupType;
        private static MethodInfo _optionPopupShow;
        private static bool _legacyModalResolved;
        /// <summary>
        /// Single lock for the three collections below.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Maps each registered notification object to its key, so release removes the exact key
        /// even if the object's getters later return different values.
        /// </summary>
        private static readonly Dictionary<object, string> NotificationKeys = new Dictionary<object, string>();
        /// <summary>
        /// Keys currently shown; two distinct objects with equal content collide here.
        /// </summary>
        private static readonly HashSet<string> ActiveNotificationKeys = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Item key to the UTC tick at which its operation began.
        /// </summary>
        private static readonly Dictionary<string, long> PendingOperations = new Dictionary<string, long>(StringComparer.Ordinal);
        private static Texture2D _popupBackground;
        private static UiSnapshotOverlay _popupOverlay;
        /// <summary>
        /// 0 idle, 1 waiting for a Repaint to capture, 2 captured and waiting for a Layout to
        /// report visible.
        /// </summary>
        private static int _popupOpenPhase;
        private static bool _popupSnapshotVisible;
        private static bool _popupSnapshotDrawLogged;

        /// <summary>
        /// Returns true when the caller may show the notification. A null one is allowed without
        /// tracking, while the same object, or another with an equal key, is refused until
        /// ReleaseNotification runs.
        /// </summary>
        public static bool TryRegisterNotification(object notification)
        {
            if (notification == null) return true;
            // The key is computed outside the lock because it calls getters through reflection.
            string key = NotificationKey(notification);
            lock (Gate)
            {
                if (NotificationKeys.ContainsKey(notification)) return false;
                if (ActiveNotificationKeys.Contains(key)) return false;
                NotificationKeys[notification] = key;
                ActiveNotificationKeys.Add(key);
                return true;
            }
        }

        public static void ReleaseNotification(object notification)
        {
            if (notification == null) return;
            string key;
            lock (Gate)
            {
                // Objects that were never registered, or were already released, return here
                // without touching the key set.
                if (!NotificationKeys.TryGetValue(notification, out key)) return;
                NotificationKeys.Remove(notification);
                ActiveNotificationKeys.Remove(key);
            }
        }

        /// <summary>
        /// Returns false while the same item key has an operation younger than 30 seconds. For
        /// example, a start at t followed by a retry at t+10s is refused, but a retry at t+31s is
        /// accepted and restamped. If the clock went backwards so now is before startedAt, the
        /// entry counts as stale and is replaced.
        /// </summary>
        public static bool TryBeginOperation(object item)
        {
            if (item == null) return true;
            string key = ItemKey(item);
            long now = DateTime.UtcNow.Ticks;
            lock (Gate)
            {
                long startedAt;
                if (PendingOperations.TryGetValue(key, out startedAt) && now >= startedAt && now - startedAt < PendingOperationTicks)
                    return false;
                PendingOperations[key] = now;
                return true;
            }
        }

        /// <summary>
        /// Clears the pending entry for the item in the request's Tag; requests without a Tag are
        /// ignored.
        /// </summary>
        public static void EndOperationFromRequest(object request)
        {
            object item = InvokeGetter(request, "get_Tag");
            if (item == null) return;
            string key = ItemKey(item);
            lock (Gate)
            {
                PendingOperations.Remove(key);
            }
        }

        /// <summary>
        /// Consumes the pending entry for the request's Tag item and applies any "vcur" balance to
        /// game money. Returns true only if an entry was pending and "result" is true.
        /// </summary>
        public static bool CompleteAbilityRequest(object response, object request)
        {
            string text = response == null ? "" : response.ToString();
            object item = InvokeGetter(request, "get_Tag");
            // Removed before parsing, so every reply clears the block, including a failed one.
            bool operationHeld = ConsumePendingOperation(item);
            int balance;
            bool hasBalance = TryJsonInteger(text, "vcur", out balance);
            bool success = JsonBoolean(text, "result");
            // The balance is applied even when the reply reports failure or no operation was
            // pending.
            if (hasBalance) SetGameMoney(balance);
            if (!operationHeld || !success) return false;
            return true;
        }

        /// <summary>
        /// Appends the item's Level as an l parameter joined with &amp;, so url "x?a=1" with Level
        /// 3 gives "x?a=1&amp;l=3". A missing or non-numeric level returns the url unchanged, with
        /// null turned into "".
        /// </summary>
        public static string BuildAbilityPurchaseUrl(string url, object item)
        {
            object level = InvokeGetter(item, "get_Level");
            if (level == null) return url ?? "";
            try
            {
                return (url ?? "") + "&l=" + Convert.ToInt32(level).ToString();
            }
            catch { return url ?? ""; }
        }

        /// <summary>
        /// Reads the static Show property of OptionPopup, which is resolved once; any lookup or
        /// invoke failure counts as closed.
        /// </summary>
        public static bool LegacyModalIsOpen()
        {
            ResolveLegacyModal();
            if (_optionPopupShow == null) return false;
            try
            {
                object value = _optionPopupShow.Invoke(null, null);
                return value is bool && (bool)value;
            }
            catch { return false; }
        }

        public static void BeginLegacyModal()
        {
            // A very negative depth puts later IMGUI drawing in front of other GUI layers.
            GUI.depth = -2000000;
        }

        /// <summary>
        /// Returns a token for EndLegacyBackgroundInputScope, and the two calls must be paired so
        /// the original event type comes back. While a modal is open, pointer and scroll events are
        /// rewritten to Repaint, so background controls still draw but do not react.
        /// </summary>
        public static object BeginLegacyBackgroundInputScope(bool modalOpen)
        {
            LegacyBackgroundScope scope = new LegacyBackgroundScope();
            Event current = Event.current;
            scope.CurrentEvent = current;
            if (modalOpen && current != null && ShouldBlockLegacyBackgroundEvent(modalOpen, current.type))
            {
                scope.PreviousEventType = current.type;
                current.type = LegacyBackgroundEventType(modalOpen, current.type);
                scope.EventTypeOverridden = true;
            }
            return scope;
        }

        /// <summary>
        /// Restores the saved event type only if Begin changed it; a token of any other type is
        /// ignored.
        /// </summary>
        public static void EndLegacyBackgroundInputScope(object token)
        {
            LegacyBackgroundScope scope = token as LegacyBackgroundScope;
            if (scope == null) return;
            if (scope.EventTypeOverridden && scope.CurrentEvent != null)
                scope.CurrentEvent.type = scope.PreviousEventType;
        }

        /// <summary>
        /// Blocks MouseDown, MouseUp, MouseMove, MouseDrag and ScrollWheel while a modal is open;
        /// keyboard, Layout and Repaint events pass through.
        /// </summary>
        public static bool ShouldBlockLegacyBackgroundEvent(bool modalOpen, EventType eventType)
        {
            if (!modalOpen) return false;
            switch (eventType)
            {
                case EventType.MouseDown:
                case EventType.MouseUp:
                case EventType.MouseMove:
                case EventType.MouseDrag:
                    return true;
                default:
                    return eventType == EventType.ScrollWheel;
            }
        }

        public static EventType LegacyBackgroundEventType(bool modalOpen, EventType eventType)
        {
            return ShouldBlockLegacyBackgroundEvent(modalOpen, eventType) ? EventType.Repaint : eventType;
        }

        public static bool PassiveRect(Rect position, GUIContent content, GUIStyle style)
        {
            return false;
        }

        /// <summary>
        /// Opening arms a capture for the next Repaint (phase 1); closing resets to 0 and hides the
        /// snapshot.
        /// </summary>
        public static void CapturePopupBackground(bool opening)
        {
            _popupOpenPhase = opening ? 1 : 0;
            if (!opening)
            {
                _popupSnapshotVisible = false;
            }
        }

        /// <summary>
        /// Always returns false, because visibility is reported later by PumpPopupVisibility once a
        /// capture succeeds.
        /// </summary>
        public static bool RequestPopupVisibility(bool opening)
        {
            CapturePopupBackground(opening);
            return false;
        }

        /// <summary>
        /// Only hiding is handled here; showing happens through the capture path.
        /// </summary>
        public static void PopupVisibilityCommitted(bool visible)
        {
            if (!visible)
            {
                _popupSnapshotVisible = false;
            }
        }

        /// <summary>
        /// Meant to be called for each OnGUI event. In phase 1, a Repaint captures and moves to 2,
        /// or to 0 on failure, and returns false. In phase 2, the next Layout resets to 0 and
        /// returns true once, telling the caller to show the popup.
        /// </summary>
        public static bool PumpPopupVisibility()
        {
            Event evt = Event.current;
            if (_popupOpenPhase == 1 && evt != null && evt.type == EventType.Repaint)
            {
                _popupOpenPhase = CapturePopupBackgroundOnRepaint() ? 2 : 0;
                return false;
            }
            if (_popupOpenPhase == 2 && evt != null && evt.type == EventType.Layout)
            {
                _popupOpenPhase = 0;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Copies the full screen into a new RGB24 texture, swaps it in as the popup background and
        /// destroys the previous one. On any failure the new texture is destroyed and false is
        /// returned.
        /// </summary>
        private static bool CapturePopupBackgroundOnRepaint()
        {
            Texture2D shot = null;
            try
            {
                int width = Screen.width;
                int height = Screen.height;
                if (width <= 0 || height <= 0) return false;
                shot = new Texture2D(width, height, TextureFormat.RGB24, false);
                shot.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
                shot.Apply();
                // Also writes a PNG copy under the data folder; a failure there is only logged and
                // does not stop the capture.
                try
                {
                    string debugPath = Path.Combine(Application.dataPath, "cc_ui_snapshot_debug.png");
                    File.WriteAllBytes(debugPath, shot.EncodeToPNG());
                    Debug.Log("[UiSnapshot] debug image " + debugPath);
                }
                catch (Exception exception)
                {
                    Debug.LogWarning("[UiSnapshot] debug image failed: " + exception.GetType().FullName + ": " + exception.Message);
                }
                Texture2D previous = _popupBackground;
                _popupBackground = shot;
                // Cleared so the outer catch cannot destroy the texture now held in
                // _popupBackground.
                shot = null;
                EnsurePopupSnapshotOverlay();
                _popupSnapshotVisible = true;
                // The old texture is destroyed only after the new one is in place.
                if (previous != null) UnityEngine.Object.Destroy(previous);
                Debug.Log("[UiSnapshot] captured " + width + "x" + height);
                return true;
            }
            catch (Exception exception)
            {
                if (shot != null) UnityEngine.Object.Destroy(shot);
                Debug.LogWarning("[UiSnapshot] capture failed: " + exception.GetType().FullName + ": " + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Creates one overlay object that survives scene loads; later calls reuse it.
        /// </summary>
        private static void EnsurePopupSnapshotOverlay()
        {
            if (_popupOverlay != null) return;
            GameObject owner = new GameObject("CCUiSnapshotOverlay");
            UnityEngine.Object.DontDestroyOnLoad(owner);
            _popupOverlay = owner.AddComponent<UiSnapshotOverlay>();
            Debug.Log("[UiSnapshot] overlay created");
        }

        /// <summary>
        /// Draws the captured texture over the whole screen and logs only the first draw.
        /// </summary>
        public static void DrawPopupSnapshotOverlay()
        {
            if (!_popupSnapshotVisible || _popupBackground == null) return;
            GL.PushMatrix();
            try
            {
                // Passing height as bottom and 0 as top gives pixel coordinates with y growing
                // downward, matching the Rect below.
                GL.LoadPixelMatrix(0f, Screen.width, Screen.height, 0f);
                Graphics.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), _popupBackground);
                if (!_popupSnapshotDrawLogged)
                {
                    _popupSnapshotDrawLogged = true;
                    Debug.Log("[UiSnapshot] camera overlay drawing");
                }
            }
            finally { GL.PopMatrix(); }
        }

        /// <summary>
        /// Draws a GUI.Window at front depth and restores the caller's depth afterward, even if
        /// drawing throws. A null title or style becomes "" or GUIStyle.none.
        /// </summary>
        public static Rect SnapshotWindow(int id, Rect position, GUI.WindowFunction draw, string title, GUIStyle style)
        {
            int oldDepth = GUI.depth;
            GUI.depth = -2000000;
            try { return GUI.Window(id, position, draw, title ?? "", style ?? GUIStyle.none); }
            finally { GUI.depth = oldDepth; }
        }

        /// <summary>
        /// Draws the content inside a fixed GUILayout area instead of a window; the returned rect
        /// is always the input position.
        /// </summary>
        public static Rect StableWindow(int id, Rect position, GUI.WindowFunction draw, string title, GUIStyle style)
        {
            GUILayout.BeginArea(position, title ?? "", style ?? GUIStyle.none);
            try { if (draw != null) draw(id); }
            finally { GUILayout.EndArea(); }
            return position;
        }

        /// <summary>
        /// Runs once only; the flag is set before the lookup, so a failed lookup is not retried.
        /// </summary>
        private static void ResolveLegacyModal()
        {
            if (_legacyModalResolved) return;
            _legacyModalResolved = true;
            try
            {
                _optionPopupType = Type.GetType("OptionPopup, Assembly-CSharp", false);
                if (_optionPopupType != null)
                    _optionPopupShow = _optionPopupType.GetMethod("get_Show", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy);
            }
            catch { _optionPopupType = null; _optionPopupShow = null; }
        }

        /// <summary>
        /// Builds "notification|type|itemkey" when an item is found, otherwise
        /// "notification|type|title|message|button". The type comes from get_NType or evg as an
        /// integer, falling back to the CLR type name; the item comes from get_Item or evk.
        /// </summary>
        private static string NotificationKey(object notification)
        {
            object type = InvokeGetter(notification, "get_NType");
            if (type == null) type = InvokeGetter(notification, "evg");
            object item = InvokeGetter(notification, "get_Item");
            if (item == null) item = InvokeGetter(notification, "evk");
            string typeKey = type == null ? notification.GetType().FullName : Convert.ToInt32(type).ToString();
            if (item != null) return "notification|" + typeKey + "|" + ItemKey(item);

            string title = GetterText(notification, "get_Title");
            string message = GetterText(notification, "get_Message");
            string button = GetterText(notification, "get_ButtonText");
            return "notification|" + typeKey + "|" + title + "|" + message + "|" + button;
        }

        /// <summary>
        /// Joins the type name, AbilityID, Level and ItemID (or ID) with "|", so type T with
        /// AbilityID 5, Level 2 and no id gives "T|5|2|". When all three values are empty, the
        /// identity hash is appended, so such a key matches only the same instance.
        /// </summary>
        private static string ItemKey(object item)
        {
            string type = item.GetType().FullName ?? item.GetType().Name;
            string aid = GetterText(item, "get_AbilityID");
            string level = GetterText(item, "get_Level");
            string id = GetterText(item, "get_ItemID");
            if (id.Length == 0) id = GetterText(item, "get_ID");
            string key = type + "|" + aid + "|" + level + "|" + id;
            return aid.Length == 0 && level.Length == 0 && id.Length == 0 ? key + "|" + RuntimeHelpers.GetHashCode(item) : key;
        }

        /// <summary>
        /// Returns true only if an entry existed for the item, and removes it; a null item gives
        /// false.
        /// </summary>
        private static bool ConsumePendingOperation(object item)
        {
            if (item == null) return false;
            string key = ItemKey(item);
            lock (Gate)
            {
                return PendingOperations.Remove(key);
            }
        }

        private static bool TryItemCost(object item, out int cost)
        {
            cost = 0;
            object costValue = InvokeGetter(item, "get_Cost");
            object cashValue = InvokeGetter(costValue, "get_TimePVCost");
            if (cashValue == null) return false;
            try { cost = Convert.ToInt32(cashValue); return cost >= 0; }
            catch { return false; }
        }

        /// <summary>
        /// A string search rather than a JSON parser. It finds the first "name" in any case, the
        /// next colon, skips spaces and an optional quote, then reads an optional minus and digits.
        /// {"vcur": "120"} gives 120 and "vcur":-5 gives -5, while a non-numeric value returns
        /// false. The first match wins, including one inside nested data.
        /// </summary>
        private static bool TryJsonInteger(string json, string name, out int value)
        {
            value = 0;
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(name)) return false;
            string marker = "\"" + name + "\"";
            int position = json.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (position < 0) return false;
            position = json.IndexOf(':', position + marker.Length);
            if (position < 0) return false;
            position++;
            while (position < json.Length && char.IsWhiteSpace(json[position])) position++;
            bool quoted = position < json.Length && json[position] == '"';
            if (quoted) position++;
            int start = position;
            if (position < json.Length && json[position] == '-') position++;
            while (position < json.Length && char.IsDigit(json[position])) position++;
            return position > start && int.TryParse(json.Substring(start, position - start), out value);
        }

        /// <summary>
        /// Uses the same search and returns true only if the value starts with the letters true in
        /// any case. A quoted "true" yields false, because the quote is not skipped here.
        /// </summary>
        private static bool JsonBoolean(string json, string name)
        {
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(name)) return false;
            string marker = "\"" + name + "\"";
            int position = json.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (position < 0) return false;
            position = json.IndexOf(':', position + marker.Length);
            if (position < 0) return false;
            position++;
            while (position < json.Length && char.IsWhiteSpace(json[position])) position++;
            return position + 4 <= json.Length && string.Equals(json.Substring(position, 4), "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Searches loaded assemblies for a type named ie with a public static Money setter and
        /// calls it with the balance clamped at 0, so -5 sets 0. It stops at the first match, and
        /// any exception is swallowed.
        /// </summary>
        private static void SetGameMoney(int balance)
        {
            try
            {
                Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                for (int i = 0; i < assemblies.Length; i++)
                {
                    Type dataInfo = assemblies[i].GetType("ie", false);
                    if (dataInfo == null) continue;
                    MethodInfo setMoney = dataInfo.GetMethod("set_" + "Money", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy);
                    if (setMoney == null) continue;
                    setMoney.Invoke(null, new object[] { Math.Max(balance, 0) });
                    return;
                }
            }
            catch { }
        }

        /// <summary>
        /// Null values and failed getters both become "".
        /// </summary>
        private static string GetterText(object target, string name)
        {
            object value = InvokeGetter(target, name);
            return value == null ? "" : value.ToString();
        }

        /// <summary>
        /// Calls a public parameterless instance method by name, such as a property getter like
        /// get_Tag. Returns null for a null target, a missing method or any exception.
        /// </summary>
        private static object InvokeGetter(object target, string name)
        {
            if (target == null) return null;
            try
            {
                MethodInfo getter = target.GetType().GetMethod(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.FlattenHierarchy);
                return getter == null ? null : getter.Invoke(target, null);
            }
            catch { return null; }
        }

        /// <summary>
        /// State carried between the begin and end scope calls: the event being changed, its
        /// original type, and whether it was changed.
        /// </summary>
        private sealed class LegacyBackgroundScope
        {
            public Event CurrentEvent;
            public EventType PreviousEventType;
            public bool EventTypeOverridden;
        }
    }
}
