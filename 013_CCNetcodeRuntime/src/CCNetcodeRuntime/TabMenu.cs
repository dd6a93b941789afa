/*
 * Runs a right-click context panel for one roster row, drawn with IMGUI by a hidden, persistent
 * host whose OnGUI calls Draw and whose Update calls Tick, switching itself off when Tick reports
 * the menu closed. Open records the target id, nick and anchor rect, binds the voice hooks by
 * reflection once, and works out the comrade state; the roster then calls Seen and Follow each
 * frame to keep the menu alive and anchored, and asks Held, Covers, VoiceTakes and ClosedByPress
 * to settle who owns mouse input. Tick closes the menu on cursor loss, a stale anchor, an outside
 * click and similar cases, and Close only clears flags. Voice and comrade entries use methods
 * looked up once and cached in static fields, so a failed lookup leaves just the copy entry for
 * the rest of the session.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace CCNetcodeRuntime
{
    // Right-click roster menu: a small panel beside the clicked row. The comrade entry
    // needs the game's io client, the voice entries need CCVoice's runtime assembly.
    public static class TabMenu
    {
        // Comrade action state, read on demand from the player list (io).
        private enum Comrade
        {
            /// <summary>
            /// Not shown at all: non-positive ids, the bot range, the own id, or no bound request
            /// path; once Hidden at Open it stays so while the menu is open.
            /// </summary>
            Hidden,
            /// <summary>
            /// Offer to send a request, drawn as a button.
            /// </summary>
            Send,
            /// <summary>
            /// A request is pending on the friend list, or was sent from here less than
            /// ResendSeconds ago.
            /// </summary>
            Sent,
            Friend,
            /// <summary>
            /// The other player has asked; drawn as an accept button.
            /// </summary>
            Incoming,
            /// <summary>
            /// Not connected or no friend list; drawn dimmed as unavailable.
            /// </summary>
            Offline
        }

        /// <summary>
        /// Panel width, shared by Place and by DrawBody's window-local layout.
        /// </summary>
        private const float Width = 220f;
        private const float CaptionHeight = 24f;
        private const float ItemHeight = 24f;
        /// <summary>
        /// Vertical band the slider thumb is centred in, below the volume label.
        /// </summary>
        private const float SliderRow = 30f;
        /// <summary>
        /// Width of the right-aligned uid column in the caption, kept clear of the nick label.
        /// </summary>
        private const float UidWidth = 78f;
        /// <summary>
        /// If Seen is not called for longer than this in real time, Tick closes the menu.
        /// </summary>
        private const float StaleSeconds = 0.3f;
        /// <summary>
        /// Horizontal space between the row and the panel; the 4 px screen margin in Place is
        /// separate.
        /// </summary>
        private const float Gap = 6f;
        private const int FontSize = 14;
        /// <summary>
        /// Fixed id so GUI.Window and GUI.BringWindowToFront refer to the same window.
        /// </summary>
        private const int WindowId = 0x4343544D;
        // The protected AI mech, never a real player.
        private const int BotUid = 900000000;
        // A comrade request path is unreachable, wait a beat before asking again.
        private const float ResendSeconds = 10f;
        /// <summary>
        /// Master flag; every query returns the closed answer when it is false.
        /// </summary>
        private static bool _open;
        /// <summary>
        /// Voice entries are drawn only when the mute hook bound and the target is not the local
        /// player.
        /// </summary>
        private static bool _voice;
        private static string _nick = "";
        private static readonly GUI.WindowFunction Body = DrawBody;
        /// <summary>
        /// PressedOutside ignores presses on this frame and the next, so the click that opened the
        /// menu does not also close it.
        /// </summary>
        private static int _openedFrame = -1;
        /// <summary>
        /// Starts far in the past so ClosedByPress is false before any menu was closed by a press.
        /// </summary>
        private static int _pressedFrame = -1000;
        /// <summary>
        /// A Tab release closes the menu only if Tab was held when it opened.
        /// </summary>
        private static bool _tabAtOpen;
        /// <summary>
        /// Keeps Fault to one warning per session.
        /// </summary>
        private static bool _drawLogged;

        private static int _authId;
        /// <summary>
        /// Id of the row whose menu an outside click just closed, read by ClosedByPress.
        /// </summary>
        private static int _pressedAuth;
        /// <summary>
        /// Anchor row in GUI coordinates, y growing downward.
        /// </summary>
        private static Rect _row;
        /// <summary>
        /// Last placed panel rect; zero-sized until the first Draw and after Close, so it contains
        /// no point then.
        /// </summary>
        private static Rect _rect;
        /// <summary>
        /// Real time of the last Seen for this id, checked against StaleSeconds.
        /// </summary>
        private static float _seen;
        /// <summary>
        /// Created once and reused by later opens.
        /// </summary>
        private static TabMenuHost _host;
        /// <summary>
        /// Styles are built on the first Draw and never rebuilt.
        /// </summary>
        private static bool _styled;
        private static GUIStyle _box;
        private static GUIStyle _item;
        private static GUIStyle _text;
        private static GUIStyle _right;
        private static GUIStyle _caption;
        private static GUIStyle _slider;
        private static GUIStyle _thumb;
        /// <summary>
        /// Fallback one-pixel fill, used only when the skin has no box background.
        /// </summary>
        private static Texture2D _flatFill;

        // CCVoice.TabControls, cached on first open, null when not loaded.
        private static bool _voiceBound;
        private static MethodInfo _toggle;
        private static MethodInfo _muted;
        private static MethodInfo _getVolume;
        private static MethodInfo _setVolume;
        private static MethodInfo _isLocal;
        /// <summary>
        /// Bound even when the controls type is missing, so VoiceTakes works on its own.
        /// </summary>
        private static MethodInfo _cursorActive;
        /// <summary>
        /// Taken at Open and refreshed on Layout events while it is not Hidden.
        /// </summary>
        private static Comrade _comrade;
        // Comrade request path, io plus the friend-list maps, null when not reachable.
        private static bool _socialBound;
        /// <summary>
        /// A null here turns the comrade row off; ComradeState also nulls it after a runtime fault.
        /// </summary>
        private static MethodInfo _send;
        private static MethodInfo _confirm;
        private static MethodInfo _isFriend;
        private static MethodInfo _connected;
        private static MethodInfo _social;
        private static MethodInfo _friendList;
        private static MethodInfo _notConfirm;
        private static MethodInfo _incoming;
        // Player id to last send, climbs back to the bare offer if the request is lost.
        private static readonly Dictionary<int, float> Requested = new Dictionary<int, float>();

        // The row's screen rect is the anchor. False if the menu could not be set up.
        internal static bool Open(int authId, string nick, Rect row)
        {
            // Any failure while setting up leaves the menu closed and logs the message.
            try
            {
                // Runs first because _voice below depends on whether the mute hook bound.
                BindVoice();
                _authId = authId;
                _nick = nick ?? "";
                _row = row;
                // Clears the old panel rect so a stale area cannot catch clicks before the first
                // Draw places the new one.
                _rect = default(Rect);
                _tabAtOpen = Input.GetKey(KeyCode.Tab);
                // Counts as a fresh sighting, so Tick does not drop the menu before the roster's
                // first Seen call.
                _seen = Time.realtimeSinceStartup;
                _openedFrame = Time.frameCount;
                // IsLocal answers false when its hook is missing or throws, so the voice entries
                // stay offered then.
                _voice = _toggle != null && !IsLocal(authId);
                // May bind the comrade path on its first call.
                _comrade = ComradeState(authId);

                // One hidden object, kept across scene loads, hosts every later menu.
                if (_host == null)
                {
                    var go = new GameObject("CCNetcode tab menu");
                    go.hideFlags = HideFlags.HideAndDontSave;
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    _host = go.AddComponent<TabMenuHost>();
                }
                // The host switches itself off once the menu closes.
                _host.enabled = true;
                // Set last, so an exception anywhere above leaves the menu reported as not opened.
                _open = true;
            }
            catch (Exception ex)
            {
                _open = false;
                Debug.LogWarning("[CCNetcode] tab menu: " + ex.Message);
            }
            return _open;
        }

        internal static bool IsOpenFor(int authId)
        {
            return _open && _authId == authId;
        }

        // The roster's own hover check drops off once the cursor leaves the row over to the
        // menu, re-armed here or the menu switched off every time it is crossed to click.
        internal static void Seen(int authId)
        {
            // Only the open menu's own row can keep it alive.
            if (_open && authId == _authId)
            {
                _seen = Time.realtimeSinceStartup;
            }
        }

        // The row can scroll while the menu is open, stay beside it unless the menu is held.
        internal static void Follow(int authId, Rect row)
        {
            // While the mouse is down or over the panel the anchor is frozen, so the panel does
            // not move under a click or drag.
            if (_open && authId == _authId && !Held())
            {
                _row = row;
            }
        }

        // A drag off a slider must not be cut short when the menu closes under it.
        internal static bool Held()
        {
            if (!_open)
            {
                return false;
            }
            // An active GUI control or any held mouse button counts as holding the menu.
            if (GUIUtility.hotControl != 0 || Input.GetMouseButton(0) || Input.GetMouseButton(1) || Input.GetMouseButton(2))
            {
                return true;
            }
            var mouse = Input.mousePosition;
            // Input.mousePosition has its origin bottom-left, GUI rects top-left; on a 1080-pixel
            // screen a mouse y of 1000 becomes GUI y 80.
            return _rect.Contains(new Vector2(mouse.x, Screen.height - mouse.y));
        }

        // Whether a screen point falls on the open menu, the roster leaves it alone there.
        internal static bool Covers(Vector2 screenPoint)
        {
            // The point must already be in GUI coordinates; a closed menu covers nothing.
            return _open && _rect.Contains(screenPoint);
        }

        // Whether CCVoice's cursor mode has the mouse, so its state machine takes the
        // right-click releases instead of a menu with nothing under a visible cursor.
        internal static bool VoiceTakes(int authId)
        {
            BindVoice();
            if (_cursorActive == null)
            {
                return false;
            }
            try
            {
                // Never claims the local player's row; a missing type or a throwing hook also
                // yields false.
                return (bool)_cursorActive.Invoke(null, null) && !IsLocal(authId);
            }
            catch (Exception)
            {
                return false;
            }
        }

        internal static void Close()
        {
            // Only flags change here; the host switches itself off when the next Tick returns
            // false.
            _open = false;
            _rect = default(Rect);
        }

        // The row must not reopen under the cursor that just picked.
        internal static bool ClosedByPress(int authId)
        {
            // True on the closing frame and the next: closed at frame 500, a check at 501 gives 1
            // ≤ 1, at 502 it gives false.
            return authId == _pressedAuth && Time.frameCount - _pressedFrame <= 1;
        }

        internal static bool Tick()
        {
            if (!_open)
            {
                return false;
            }
            // Closes when Tab, held at open, is released, when the cursor is locked or hidden, or
            // when the row has not been seen for over 0.3 seconds.
            if ((_tabAtOpen && !Input.GetKey(KeyCode.Tab)) || Screen.lockCursor || !Cursor.visible || Time.realtimeSinceStartup - _seen > StaleSeconds)
            {
                Close();
            }
            else if (Resume.Active || Outdated.Holding || Ban.Active)
            {
                Close();
            }
            else if (PressedOutside())
            {
                // Recorded so the same row's click handling, through ClosedByPress, does not
                // reopen the menu at once.
                _pressedAuth = _authId;
                _pressedFrame = Time.frameCount;
                Close();
            }
            // The host disables itself when this is false.
            return _open;
        }

        // A click on the menu is handled inside it, anything outside drops it and keeps going.
        private static bool PressedOutside()
        {
            // Opened at frame 100, presses on frames 100 and 101 are ignored.
            if (Time.frameCount - _openedFrame <= 1)
            {
                return false;
            }
            // Only the down edge of a button counts, not a button still held.
            if (!Input.GetMouseButtonDown(0) && !Input.GetMouseButtonDown(1) && !Input.GetMouseButtonDown(2))
            {
                return false;
            }
            var mouse = Input.mousePosition;
            return !_rect.Contains(new Vector2(mouse.x, Screen.height - mouse.y));
        }

        internal static void Draw()
        {
            var e = Event.current;
            if (!_open || e == null)
            {
                return;
            }
            try
            {
                // Styles need GUI.skin, which is only usable inside OnGUI, so they are built here
                // on first use.
                Style();
                // Placed again on every event so the panel tracks the anchor Follow updates.
                var rect = Place(Width, Height());
                _rect = rect;
                // Escape is matched by key code or by character 27, closes the menu and is
                // consumed so nothing under it also handles it.
                if (e.type == EventType.KeyDown && (e.keyCode == KeyCode.Escape || e.character == (char)27))
                {
                    Close();
                    Chat.SwallowEscape();
                    e.Use();
                    return;
                }
                // GUIStyle.none gives the window no chrome; DrawBody draws the frame itself.
                GUI.Window(WindowId, rect, Body, GUIContent.none, GUIStyle.none);
                GUI.BringWindowToFront(WindowId);
            }
            catch (Exception ex)
            {
                Fault(ex);
            }
        }

        private static float Height()
        {
            // With the fallback padding of 10 top and bottom and both optional blocks shown: 20 +
            // 24 + 24 + 24 + 78 = 170; the 78 matches the voice block's mute row 24, volume label
            // 24 and slider band 30.
            return _box.padding.vertical
                + CaptionHeight
                + ItemHeight
                + (_comrade != Comrade.Hidden ? ItemHeight : 0f)
                + (_voice ? UidWidth : 0f);
        }

        private static void DrawBody(int id)
        {
            // The window callback runs inside GUI.Window, with coordinates relative to the panel.
            var e = Event.current;
            // A holding window can draw once after Close, reading the cleared anchor.
            if (!_open || e == null || _box == null)
            {
                return;
            }
            // Restores the caller's GUI colors however the content unwinds.
            var color = GUI.color;
            // Saved here and restored in finally, so the white tint below never leaks to the
            // caller.
            var content = GUI.contentColor;
            var back = GUI.backgroundColor;
            try
            {
                GUI.color = Color.white;
                GUI.contentColor = Color.white;
                GUI.backgroundColor = Color.white;
                // Refreshed only on Layout so Layout and Repaint see the same rows and the control
                // ids line up.
                if (e.type == EventType.Layout && _comrade != Comrade.Hidden)
                {
                    _comrade = ComradeState(_authId);
                }
                // Window-local frame, so it starts at the origin rather than at the placed rect.
                var all = new Rect(0f, 0f, Width, Height());
                bool russian = Chat.Russian();
                Frame(all);
                float x = all.x + _box.padding.left;
                float width = all.width - _box.padding.horizontal;
                float y = all.y + _box.padding.top;
                float side = _item.padding.left;

                // The nick is clipped to the width left after both side paddings and the uid
                // column.
                GUI.Label(new Rect(x + side, y, width - side * 2f - UidWidth, CaptionHeight), _nick, _caption);
                GUI.Label(new Rect(x + width - side - UidWidth, y, UidWidth, CaptionHeight),
                    _authId.ToString(CultureInfo.InvariantCulture), _right);
                y += CaptionHeight;
                // Thin divider under the caption.
                Rule(x + side, y, width - side * 2f);

                // Copying closes the menu, so the later blocks check _open again.
                if (GUI.Button(new Rect(x, y, width, ItemHeight), russian ? "Скопировать UID" : "Copy UID", _item))
                {
                    Tab.CopyUid(_authId);
                    Close();
                }
                y += ItemHeight;

                if (_open && _comrade != Comrade.Hidden)
                {
                    // Only the comrade row is drawn here; its clicks are handled inside
                    // DrawComrade.
                    DrawComrade(new Rect(x, y, width, ItemHeight), side, russian);
                    y += ItemHeight;
                }

                if (_open && _voice)
                {
                    // A throwing hook reads as not muted, so the label then offers mute.
                    bool muted = MutedNow();
                    var mute = muted ? (russian ? "Включить голос" : "Unmute voice") : (russian ? "Заглушить голос" : "Mute voice");
                    if (GUI.Button(new Rect(x, y, width, ItemHeight), mute, _item))
                    {
                        // The menu stays open; the label flips on the next frame when the muted
                        // state is read again.
                        _toggle.Invoke(null, new object[] { _authId, _nick });
                    }
                    y += ItemHeight;

                    // The stored volume is clamped to 0..1 for display and slider; 0.734 shows as
                    // 73%.
                    var level = Mathf.Clamp01((float)_getVolume.Invoke(null, new object[] { _authId, _nick }));
                    GUI.Label(new Rect(x + side, y, width - side * 2f, ItemHeight), russian ? "Громкость" : "Volume", _text);
                    GUI.Label(new Rect(x + side, y, width - side * 2f, ItemHeight),
                        Mathf.RoundToInt(level * 100f).ToString(CultureInfo.InvariantCulture) + "%", _right);
                    y += ItemHeight;
                    // The thumb height comes from the slider style, or 16; with 16 it is centred
                    // (30 − 16) / 2 = 7 pixels into the band.
                    var thumb = _slider.fixedHeight > 0f ? _slider.fixedHeight : 16f;
                    var next = GUI.HorizontalSlider(
                        new Rect(x + side, y + Mathf.Round((SliderRow - thumb) * 0.5f), width - side * 2f, thumb),
                        level, 0f, 1f, _slider, _thumb);
                    // Writes back only on a real change, so redraws with an unchanged value never
                    // call SetVolume.
                    if (Mathf.Abs(next - level) > 0.0005f)
                    {
                        _setVolume.Invoke(null, new object[] { _authId, _nick, next });
                    }
                }

                // Mouse events over the panel are consumed so controls underneath do not react to
                // them.
                if (all.Contains(e.mousePosition)
                    && (e.type == EventType.MouseDown || e.type == EventType.MouseUp
                        || e.type == EventType.MouseDrag || e.type == EventType.ScrollWheel))
                {
                    e.Use();
                }
            }
            catch (Exception ex)
            {
                Fault(ex);
            }
            finally
            {
                // Restores the tint even if an entry threw.
                GUI.color = color;
                GUI.contentColor = content;
                GUI.backgroundColor = back;
            }
        }

        // The top band is drawn from the box texture's bottom edge, flipped, so the frame
        // closes at the top as well.
        private static void Frame(Rect rect)
        {
            var cap = _box.normal.background;
            var border = _box.border;
            // The height of the box texture's bottom border is reused as the height of the top
            // band.
            float cut = border.bottom;
            // Falls back to a plain box when there is no texture or the border does not fit the
            // texture or the rect.
            if (cap == null || cut <= 0f || cut >= cap.height || border.horizontal >= cap.width
                || rect.height < cut + border.vertical || rect.width < border.horizontal)
            {
                GUI.Box(rect, GUIContent.none, _box);
                return;
            }
            // The box starts below the band, so the flipped strip drawn above supplies the top
            // edge.
            GUI.Box(new Rect(rect.x, rect.y + cut, rect.width, rect.height - cut), GUIContent.none, _box);
            // Texture drawing only has an effect on Repaint.
            if (Event.current.type != EventType.Repaint)
            {
                return;
            }
            float width = cap.width;
            // UVs start at frac with height −frac, sampling the bottom strip upside down; a cut of
            // 8 on a 64-pixel texture gives v from 0.125 down to 0.
            float frac = cut / cap.height;
            // Left corner, stretched middle and right corner are drawn separately so the corners
            // keep their size.
            GUI.DrawTextureWithTexCoords(new Rect(rect.x, rect.y, border.left, cut), cap,
                new Rect(0f, frac, border.left / width, -frac));
            GUI.DrawTextureWithTexCoords(new Rect(rect.x + border.left, rect.y, rect.width - border.horizontal, cut), cap,
                new Rect(border.left / width, frac, (width - border.horizontal) / width, -frac));
            GUI.DrawTextureWithTexCoords(new Rect(rect.xMax - border.right, rect.y, border.right, cut), cap,
                new Rect((width - border.right) / width, frac, border.right / width, -frac));
        }

        // Whatever a GUI frame throws closes the menu, only the first one is logged.
        private static void Fault(Exception ex)
        {
            // Closes first, so a throwing frame is not repeated on every event.
            Close();
            if (_drawLogged)
            {
                return;
            }
            _drawLogged = true;
            Debug.LogWarning("[CCNetcode] tab menu: " + ex.Message);
        }

        // Beside the clicked row, flipping to its left if the right side cannot fit.
        private static Rect Place(float width, float height)
        {
            // First choice is to the right of the row.
            float x = _row.xMax + Gap;
            // Doesn't fit in a 4 px margin: on a 1920-pixel screen with row.xMax 1800, 1806 + 220
            // > 1916, so the panel moves to row.x − 226.
            if (x + width > Screen.width - 4f)
            {
                x = _row.x - width - Gap;
            }
            // If the left side is also off screen the panel is pinned to the right edge.
            if (x < 4f)
            {
                x = Screen.width - width - 4f;
            }
            // The caption centered on the row, not the inset slab taller than it.
            float y = _row.y + (_row.height - ItemHeight) * 0.5f - _box.padding.top;
            // Max keeps the upper bound at least 4 when the screen is narrower or shorter than the
            // panel.
            x = Mathf.Clamp(x, 4f, Mathf.Max(4f, Screen.width - width - 4f));
            y = Mathf.Clamp(y, 4f, Mathf.Max(4f, Screen.height - height - 4f));
            // Whole pixels keep the textures and text crisp.
            return new Rect(Mathf.Round(x), Mathf.Round(y), width, height);
        }

        private static void Rule(float x, float y, float width)
        {
            // Only drawn on Repaint; other events have nothing to do here.
            if (Event.current.type != EventType.Repaint)
            {
                return;
            }
            var previous = GUI.color;
            // A faint warm tint at alpha 0.2 over the white texture.
            GUI.color = new Color(0.72f, 0.65f, 0.54f, 0.20f);
            GUI.DrawTexture(new Rect(x, y, width, 1f), Texture2D.whiteTexture);
            GUI.color = previous;
        }

        // A hook fault counts as another player.
        private static bool IsLocal(int authId)
        {
            if (_isLocal == null)
            {
                return false;
            }
            try
            {
                return (bool)_isLocal.Invoke(null, new object[] { authId });
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool MutedNow()
        {
            try
            {
                // A throwing hook reads as not muted.
                return (bool)_muted.Invoke(null, new object[] { _authId, _nick });
            }
            catch (Exception)
            {
                return false;
            }
        }

        // The comrade row, a request for a player not yet on the list, the state otherwise.
        private static void DrawComrade(Rect row, float pad, bool russian)
        {
            // Only these two states are clickable; the rest are drawn as dimmed text.
            if (_comrade == Comrade.Send || _comrade == Comrade.Incoming)
            {
                bool send = _comrade == Comrade.Send;
                var label = send
                    ? (russian ? "Добавить в товарищи" : "Add as comrade")
                    : (russian ? "Принять в товарищи" : "Accept as comrade");
                if (!GUI.Button(row, label, _item))
                {
                    return;
                }
                int uid = _authId;
                (send ? _send : _confirm).Invoke(null, new object[] { uid });
                if (send)
                {
                    // Only sends are stamped, so ComradeState shows Sent for ResendSeconds even
                    // before the list reflects the request.
                    Requested[uid] = Time.realtimeSinceStartup;
                }
                Debug.Log("[CCNetcode] tab menu: comrade " + (send ? "request sent to " : "request accepted from ") + uid);
                Tab.Flash(uid, send
                    ? (russian ? "Заявка отправлена" : "Request sent")
                    : (russian ? "Заявка принята" : "Request accepted"));
                // Closing after the action means the next open reads the state fresh.
                Close();
                return;
            }

            // Hidden never gets here because DrawBody skips the row; Offline falls to the
            // unavailable text.
            var state = _comrade == Comrade.Sent
                ? (russian ? "Заявка отправлена" : "Request sent")
                : _comrade == Comrade.Friend
                    ? (russian ? "Уже в товарищах" : "Already comrades")
                    : (russian ? "Товарищи недоступны" : "Comrades unavailable");
            var previous = GUI.color;
            // Dimmed to 55% of the current alpha to mark the row as not clickable.
            GUI.color = new Color(previous.r, previous.g, previous.b, previous.a * 0.55f);
            GUI.Label(new Rect(row.x + pad, row.y, row.width - pad * 2f, row.height), state, _text);
            GUI.color = previous;
        }

        // Friend first, then the pending and incoming lists.
        // A send has no answer the client could hear, so a filed request waits for the list
        // to confirm instead of sitting as a second one.
        private static Comrade ComradeState(int uid)
        {
            // Non-positive ids, ids at or above BotUid and the player's own id get no comrade row.
            if (uid <= 0 || uid >= BotUid || Tab.IsOwn(uid))
            {
                return Comrade.Hidden;
            }
            BindSocial();
            // A null _send means the bind failed or an earlier call here threw.
            if (_send == null)
            {
                return Comrade.Hidden;
            }
            bool online;
            try
            {
                // A throwing connection check counts as offline.
                online = (bool)_connected.Invoke(null, null);
            }
            catch (Exception)
            {
                online = false;
            }
            if (!online)
            {
                return Comrade.Offline;
            }
            try
            {
                // Order matters: a friend wins over a pending or incoming entry, and the local
                // stamp is only checked when the list shows neither.
                if ((bool)_isFriend.Invoke(null, new object[] { uid }))
                {
                    return Comrade.Friend;
                }
                // The friend list is read from the instance the static getter returns.
                var list = _friendList.Invoke(_social.Invoke(null, null), null);
                if (list == null)
                {
                    return Comrade.Offline;
                }
                if (Lists(_notConfirm, list, uid))
                {
                    return Comrade.Sent;
                }
                if (Lists(_incoming, list, uid))
                {
                    return Comrade.Incoming;
                }
                float stamp;
                // Sent at t = 100: at t = 105 this gives Sent; at t = 110 the gap is 10, not under
                // 10, so the offer returns.
                return Requested.TryGetValue(uid, out stamp)
                    && Time.realtimeSinceStartup - stamp < ResendSeconds
                    ? Comrade.Sent : Comrade.Send;
            }
            catch (Exception ex)
            {
                // A fault here turns comrades off for the session, since BindSocial will not bind
                // again.
                _send = null;
                Debug.LogWarning("[CCNetcode] tab menu: comrades off (" + ex.GetType().Name + ": " + ex.Message + ")");
                return Comrade.Hidden;
            }
        }

        private static bool Lists(MethodInfo map, object list, int uid)
        {
            // A map that comes back null counts as not listing the id.
            var dict = map.Invoke(list, null) as IDictionary;
            return dict != null && dict.Contains(uid);
        }

        // io is the game's network client.
        private static void BindSocial()
        {
            if (_socialBound)
            {
                return;
            }
            // Marked before the lookup so one failed attempt is final.
            _socialBound = true;
            string why = null;
            try
            {
                var io = Game.Find("io");
                var one = new[] { typeof(int) };
                // Both static and instance flags, since the friend-list getter and its maps are
                // instance members.
                var flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
                if (io == null)
                {
                    why = "io not found";
                }
                else
                {
                    _send = io.GetMethod("SendFriendRequest", flags, null, one, null);
                    _confirm = io.GetMethod("FriendConfirm", flags, null, one, null);
                    _isFriend = io.GetMethod("IsFriend", flags, null, one, null);
                    _connected = io.GetMethod("get_Connected", flags, null, Type.EmptyTypes, null);
                    _social = io.GetMethod("get_Instance", flags, null, Type.EmptyTypes, null);
                    _friendList = io.GetMethod("get_FriendList", flags, null, Type.EmptyTypes, null);
                    // The maps are looked up on the friend list getter's return type.
                    var list = _friendList != null ? _friendList.ReturnType : null;
                    _notConfirm = list != null
                        ? list.GetMethod("get_NotConfirm", flags, null, Type.EmptyTypes, null) : null;
                    _incoming = list != null
                        ? list.GetMethod("get_Request", flags, null, Type.EmptyTypes, null) : null;
                    // Checks the shapes used later: static bool methods, a static getter returning
                    // the io type, instance list getters, and maps that are IDictionary.
                    if (!Static(_send, typeof(bool)) || !Static(_confirm, typeof(bool)) || !Static(_isFriend, typeof(bool)) || !Static(_connected, typeof(bool))
                        || !Static(_social, io) || _friendList == null || _friendList.IsStatic || _notConfirm == null || _notConfirm.IsStatic
                        || !typeof(IDictionary).IsAssignableFrom(_notConfirm.ReturnType)
                        || _incoming == null || _incoming.IsStatic || !typeof(IDictionary).IsAssignableFrom(_incoming.ReturnType))
                    {
                        why = "io.SendFriendRequest/FriendConfirm/IsFriend/get_Connected/get_FriendList or the list's NotConfirm/Request not found";
                    }
                }
            }
            catch (Exception ex)
            {
                why = ex.GetType().Name + ": " + ex.Message;
            }
            if (why == null)
            {
                return;
            }
            // Only _send is cleared, which is the field ComradeState checks.
            _send = null;
            Debug.LogWarning("[CCNetcode] tab menu: comrades off (" + why + ")");
        }

        private static bool Static(MethodInfo method, Type returns)
        {
            // Null, instance methods and a wrong return type all fail the check.
            return method != null && method.IsStatic && method.ReturnType == returns;
        }

        // Every failure turns the voice entries off, the copy entry stays.
        private static void BindVoice()
        {
            if (_voiceBound)
            {
                return;
            }
            // Marked before the lookup so one failed attempt is final.
            _voiceBound = true;
            string why = null;
            try
            {
                var flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
                // Both types are looked up in the voice runtime assembly through Game.Loaded.
                var type = VoiceType("CCVoice.TabControls");
                var cursor = VoiceType("CCVoice.TabCursorController");
                _cursorActive = cursor != null ? cursor.GetMethod("get_Active",
                    flags, null, Type.EmptyTypes, null) : null;
                if (type == null)
                {
                    why = "CCVoice.TabControls not loaded";
                }
                else
                    {
                        var signature = new[] { typeof(int), typeof(string) };
                        _isLocal = type.GetMethod("IsLocalPlayer",
                            flags, null, new[] { typeof(int) }, null);
                        _toggle = type.GetMethod("TogglePlayerMute", flags, null, signature, null);
                        // A second method name is tried when the first is absent.
                        _muted = type.GetMethod("IsPlayerMuted", flags, null, signature, null)
                            ?? type.GetMethod("IsVoiceMuted", flags, null, signature, null);
                        _getVolume = type.GetMethod("GetVolume", flags, null, signature, null);
                        _setVolume = type.GetMethod("SetVolume", flags, null,
                            new[] { typeof(int), typeof(string), typeof(float) }, null);
                        // All five hooks are required together, or none of the voice entries are
                        // shown.
                        if (_toggle == null || _muted == null || _getVolume == null || _setVolume == null || _isLocal == null)
                        {
                            why = "TabControls methods not found";
                        }
                    }
                }
            catch (Exception ex)
            {
                why = ex.GetType().Name + ": " + ex.Message;
            }
            if (why == null)
            {
                return;
            }
            // Only _toggle is cleared, which is what _voice checks; _cursorActive is left alone.
            _toggle = null;
            Debug.LogWarning("[CCNetcode] tab menu: voice controls off (" + why + "), copy only");
        }

        internal static Type VoiceType(string name)
        {
            return Game.Loaded(name, "CCVoice.Runtime");
        }

        // The stock menu's button and slider textures, a plain look is the fallback.
        private static void Style()
        {
            if (_styled)
            {
                return;
            }
            // Marked first, so a missing skin is not looked up again.
            _styled = true;
            var ui = Plaque.Skin("GUI/Skins/DropDownList");
            var main = Plaque.Skin("GUI/Skins/Main");
            var captions = Plaque.Skin("GUI/Skins/BattleText");

            // The skin box is used only if it has a background; otherwise a flat dark fill with
            // 10-pixel vertical padding stands in.
            if (ui != null && ui.box != null && ui.box.normal.background != null)
            {
                _box = new GUIStyle(ui.box);
            }
            else
            {
                _flatFill = new Texture2D(1, 1);
                _flatFill.SetPixel(0, 0, new Color(0.09f, 0.08f, 0.07f, 0.96f));
                _flatFill.Apply();
                _flatFill.hideFlags = HideFlags.HideAndDontSave;
                _box = new GUIStyle();
                _box.normal.background = _flatFill;
                _box.padding = new RectOffset(1, 1, 10, 10);
            }

            // Menu entries copy the skin's button style, or the default label style when it is
            // missing.
            _item = new GUIStyle(ui != null && ui.button != null ? ui.button : GUI.skin.label);
            _item.fontSize = FontSize;
            _item.alignment = TextAnchor.MiddleLeft;
            _item.wordWrap = false;
            _item.richText = false;
            _item.clipping = TextClipping.Clip;
            _item.margin = new RectOffset(0, 0, 0, 0);
            // The fallback label gets its own inset and warm text colour.
            if (ui == null || ui.button == null)
            {
                _item.padding = new RectOffset(13, 0, 3, 3);
                _item.normal.textColor = new Color(0.72f, 0.65f, 0.54f, 1f);
            }

            // Plain text copies the entry style with no padding.
            _text = new GUIStyle(_item);
            _text.padding = new RectOffset(0, 0, 0, 0);
            // Plain text keeps its color on hover and press.
            _text.hover = _text.normal;
            _text.active = _text.normal;
            _right = new GUIStyle(_text);
            _right.alignment = TextAnchor.MiddleRight;

            // The caption copies a named style from the caption skin, or the plain text style.
            var caption = captions != null ? captions.FindStyle("txt1Value") : null;
            _caption = new GUIStyle(caption ?? _text);
            _caption.fontSize = FontSize;
            _caption.alignment = TextAnchor.MiddleLeft;
            _caption.wordWrap = false;
            _caption.clipping = TextClipping.Clip;
            _caption.padding = new RectOffset(0, 0, 0, 0);
            // The uid column takes the caption's colour so it matches the nick.
            _right.normal.textColor = _caption.normal.textColor;
            _right.hover.textColor = _caption.normal.textColor;

            // Slider and thumb come from the main skin only when they have textures, else from the
            // default skin.
            _slider = new GUIStyle(main != null && main.horizontalSlider != null && main.horizontalSlider.normal.background != null
                ? main.horizontalSlider : GUI.skin.horizontalSlider);
            _thumb = new GUIStyle(main != null && main.horizontalSliderThumb != null && main.horizontalSliderThumb.normal.background != null
                ? main.horizontalSliderThumb : GUI.skin.horizontalSliderThumb);
            _slider.margin = new RectOffset(0, 0, 0, 0);

            // Warns once when any of the three skins was missing.
            if (ui == null || main == null || captions == null)
            {
                Debug.LogWarning("[CCNetcode] tab menu: a game skin was not found, plain look for part of the menu");
            }
        }
    }

    /// <summary>
    /// Carries the static menu into Unity's callbacks: Draw on GUI events, Tick on every frame.
    /// </summary>
    public sealed class TabMenuHost : MonoBehaviour
    {
        private void OnGUI()
        {
            TabMenu.Draw();
        }

        private void Update()
        {
            // Disabling stops both Update and OnGUI until Open enables the host again.
            if (!TabMenu.Tick())
            {
                enabled = false;
            }
        }
    }
}
