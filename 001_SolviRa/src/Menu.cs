/*
 * Draws a quests tab inside the host game's main menu by reflecting into the game's assembly, and
 * keeps the client-side state for three daily tasks, a weekly streak and an optional event. Each
 * frame DrawTab comes first: it binds the host's skins, methods and styles once through
 * Initialize, raises Refresh when the menu reappears after a gap, and draws the tab button.
 * DrawPanel then draws either the daily content or the Clan view, but only while this tab's view
 * is selected. User actions go through Queue, which stores a single Pending request and raises
 * Refresh; the caller reads it through CaptureRequest and reports back through Receive or
 * FailResponse. All of this state is static and shared with the Clan view and with whatever code
 * drives requests.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace SolviRa
{
/// <summary>Main-menu quests tab. Block order: weekly strip, optional event
/// row, three tasks, footer status and action button.</summary>
public static class Menu
{
    /// <summary>
    /// Value written into the host's main-menu selection to mark this tab; Selected compares
    /// against it and Select writes it.
    /// </summary>
    internal const int View = 100;

    /// <summary>
    /// Also used as the horizontal inset for card text (width - IconSize) and as the 24 px floor
    /// for title height.
    /// </summary>
    private const float IconSize = 24f;
    /// <summary>
    /// Icon width plus a 6 px gap; it also sets the height of the tab button and of the card
    /// buttons.
    /// </summary>
    private const float IconRoom = 30f;
    /// <summary>
    /// Extra vertical space that every block below the weekly strip gets when data carries an
    /// event.
    /// </summary>
    private const float EventRowHeight = 102f;

    private static Assembly game;
    private static MethodInfo getView, setView, getSession;
    private static Type skins;
    private static Driver driver;
    /// <summary>
    /// Becomes true only after every binding in Initialize has succeeded; logged keeps the failure
    /// log down to a single message.
    /// </summary>
    private static bool ready;
    private static bool logged;
    private static GUIStyle inactive, active, panel, label, title, small, number, accent, coin;
    private static GUIStyle subnav, subtab, heading, headingShadow, headingBack;
    private static GUIStyle separator, cardBack, action, primary, cardText, cardSmall, cardNumber, emptyText;
    private static MethodInfo textShadow;
    private static readonly Styles clanStyles = new Styles();
    private static Texture badge;
    private static GUIStyle subtabOff;
    /// <summary>
    /// Last validated server state; null before the first accepted response and after Reset.
    /// </summary>
    private static State data;
    /// <summary>
    /// Starts far in the past, so the first DrawTab sees a gap over 0.5 s (forcing a fetch) and
    /// InMenu reads false.
    /// </summary>
    private static float lastDraw = -100f;
    private static string error = "";
    /// <summary>
    /// Marks error as coming from a failed state poll, so a later successful poll may clear it
    /// without hiding an action error.
    /// </summary>
    private static bool pollError;
    /// <summary>
    /// Set when the Pending mutation failed with a code that keeps it pending; RetryVisible depends
    /// on it.
    /// </summary>
    private static bool actionFailed;
    /// <summary>
    /// Slot whose reroll is waiting for confirmation, or -1 for none.
    /// </summary>
    private static int confirm = -1;
    private static Vector2 scroll;
    /// <summary>
    /// Measured content width, reused on the next frame because the scroll content height must be
    /// known before its rect is laid out.
    /// </summary>
    private static float contentWidth = 728f;

    /// <summary>
    /// Only one mutation may be in flight, and none can start until a state has been accepted.
    /// </summary>
    internal static bool ActionsEnabled { get { return data != null && Pending == null; } }
    internal static bool ControlsEnabled { get { return !Busy && ActionsEnabled; } }
    /// <summary>
    /// Raised here and consumed by the code that sends requests; several paths set it to ask for a
    /// fetch.
    /// </summary>
    internal static bool Refresh = true;
    internal static bool Busy;
    /// <summary>
    /// The one mutation in flight; Accept, Reset, or Fail with a final code clears it.
    /// </summary>
    internal static Request Pending;
    // Editor/tool preview: never sends or applies account money.
    internal static bool Preview;

    /// <summary>A failed mutation stays visible until refresh can prove the outcome.</summary>
    internal static bool RetryVisible { get { return Pending != null && actionFailed; } }
    /// <summary>
    /// A refresh is allowed when nothing is pending, or when the pending mutation failed, so that a
    /// retry can resolve its outcome.
    /// </summary>
    internal static bool RefreshEnabled { get { return Pending == null || RetryVisible; } }
    internal static bool FooterEnabled { get { return !Busy && RefreshEnabled; } }

    /// <summary>
    /// Ignored while busy or while a mutation is still awaiting its first answer.
    /// </summary>
    internal static void RequestRefresh()
    {
        if (!Busy && RefreshEnabled)
            Refresh = true;
    }

    /// <summary>
    /// Same priority as ClickFooter: retry first, then older unclaimed rewards, then a plain
    /// refresh.
    /// </summary>
    internal static string FooterCaption
    {
        get
        {
            if (RetryVisible) return "Повторить запрос";
            if (data != null && data.pending_claims > 0) return "Прошлые награды";
            return "Обновить";
        }
    }

    /// <summary>
    /// Anchored 192 px from the right edge; extra shifts it down by the card growth plus the event
    /// row.
    /// </summary>
    internal static Rect FooterRect(float width, float extra) { return new Rect(width - 192f, 347f + extra, 180f, 26f); }
    /// <summary>
    /// Progress is clamped to the goal, so progress 9 against goal 7 reads "7 / 7"; data must be
    /// non-null.
    /// </summary>
    internal static string WeeklyCaption { get { return "Боевой зачёт  ·  " + Math.Min(data.weekly_progress, data.weekly_goal) + " / " + data.weekly_goal + " дней"; } }

    /// <summary>
    /// The now argument is unused; the line shows the current error or, if there is none, the
    /// reroll hint.
    /// </summary>
    internal static string StatusAt(float now) { return error.Length > 0 ? error : "Замена меняет задание и сбрасывает его прогресс."; }

    /// <summary>
    /// The retry branch queues nothing new: the failed request stays in Pending, so CaptureRequest
    /// returns it again with the same request_id.
    /// </summary>
    internal static void ClickFooter()
    {
        if (RetryVisible) RequestRefresh();
        else if (data != null && data.pending_claims > 0) Queue("claim_pending", null);
        else RequestRefresh();
    }

    private static string Field(string binding)
    {
        // binding has the form "type|field"; reads a static string field. A missing type throws,
        // which Initialize catches.
        string[] parts = binding.Split('|');
        return (string)game.GetType(parts[0], true).GetField(parts[1], BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(null);
    }

    private static GUISkin Skin(string name)
    {
        // Calls the static getter "get_" + name on the host's skin type.
        return (GUISkin)skins.GetMethod("get_" + name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Invoke(null, null);
    }

    private static GUIStyle TextStyle(string nativeName)
    {
        // Copies the native style so that the edits below leave the host skin untouched.
        GUIStyle style = (GUIStyle)new GUIStyle(Skin("Text").GetStyle(nativeName));
        // Text must use a dynamic font; throwing here aborts Initialize, and ready stays false.
        if (style.font == null || !style.font.dynamic)
            throw new InvalidOperationException("Native text font unavailable");
        // Strips fixed size, padding and offsets so that the explicit Rects in this file set the
        // layout alone.
        style.fixedWidth = style.fixedHeight = 0;
        style.padding = new RectOffset();
        style.margin = new RectOffset();
        style.contentOffset = Vector2.zero;
        style.overflow = new RectOffset();
        style.wordWrap = true;
        style.alignment = TextAnchor.UpperLeft;
        style.clipping = TextClipping.Clip;
        style.richText = false;
        return style;
    }

    private static GUIStyle ActionStyle(string name)
    {
        // Copy of a host button style: single line, centered, with 6 px side padding.
        GUIStyle style = (GUIStyle)new GUIStyle(Skin("Button").GetStyle(name));
        style.fixedWidth = style.fixedHeight = 0;
        style.margin = new RectOffset();
        style.overflow = new RectOffset();
        style.padding = new RectOffset(6, 6, 0, 0);
        style.contentOffset = Vector2.zero;
        style.alignment = TextAnchor.MiddleCenter;
        style.wordWrap = false;
        style.clipping = TextClipping.Clip;
        return style;
    }

    private static bool Initialize()
    {
        // Idempotent: after a failure ready stays false and the next frame tries every binding
        // again.
        if (ready) return true;
        try
        {
            game = Assembly.Load("Assembly-CSharp");
            skins = game.GetType("ep", true);
            Type menu = game.GetType("ip", true);
            getView = menu.GetMethod("get_MainMenuSelect", BindingFlags.Static | BindingFlags.Public);
            setView = menu.GetMethod("set_MainMenuSelect", BindingFlags.Static | BindingFlags.Public);
            getSession = game.GetType("ie", true).GetMethod("get_ccid", BindingFlags.Static | BindingFlags.Public);
            // Style names are read from host string fields rather than written here.
            inactive = new GUIStyle(Skin("Button").GetStyle(Field("扸|嫜")));
            active = new GUIStyle(Skin("Button").GetStyle(Field("扸|嫟")));
            panel = new GUIStyle(Skin("Backgound").GetStyle(Field("扸|嶣")));
            string textBinding = Field("扸|嶡");
            // Both progress-bar styles share a text prefix joined to two different suffixes.
            ThinProgress.Initialize(Skin("ProgressBar").GetStyle(textBinding + Field("扸|帬")), Skin("ProgressBar").GetStyle(textBinding + Field("扸|師")));
            label = TextStyle("friendName");
            small = TextStyle("friendRoom");
            title = TextStyle("partActiveSmall");
            number = TextStyle("room");
            accent = TextStyle("normal01");
            subnav = Skin("Backgound").GetStyle("menuRow03");
            subtab = Skin("Button").GetStyle("menuRow03active");
            heading = Skin("Text").GetStyle("partActive");
            headingShadow = Skin("Text").GetStyle("partActiveShadow");
            headingBack = Skin("Backgound").GetStyle("partActive");
            separator = Skin("Separators").GetStyle(Field("扸|峿"));
            cardBack = Skin("Backgound").GetStyle(Field("扸|塍"));
            action = ActionStyle("btn01");
            // Same base as action; only its text color is taken from the native normal04 style.
            primary = ActionStyle("btn01");
            primary.normal.textColor = Skin("Text").GetStyle("normal04").normal.textColor;
            cardText = TextStyle("normal06");
            cardSmall = TextStyle("normal03");
            cardNumber = TextStyle("normal04");
            emptyText = new GUIStyle(label);
            emptyText.alignment = TextAnchor.MiddleCenter;
            // accent, number and cardNumber are vertically centered within their rects; the other
            // text styles stay top-left.
            accent.alignment = number.alignment = cardNumber.alignment = TextAnchor.MiddleLeft;
            // Bound by exact signature (Rect, string, GUIStyle, GUIStyle) so that an overload
            // cannot be picked by mistake.
            textShadow = game.GetType("eq", true).GetMethod("TextShadow", BindingFlags.Static | BindingFlags.Public, null,
                new[] { typeof(Rect), typeof(string), typeof(GUIStyle), typeof(GUIStyle) }, null);
            coin = new GUIStyle(Skin("Ico").GetStyle(Field("扸|妰")));
            badge = Resources.Load(Field("扸|嫤")) as Texture;
            // Falls back to the active style when the host has no inactive button style of that
            // name.
            subtabOff = Skin("Button").FindStyle("menuRow03") ?? subtab;
            // One shared style bundle handed to Clan for its own drawing.
            clanStyles.empty = emptyText; clanStyles.action = action; clanStyles.primary = primary;
            clanStyles.number = number; clanStyles.small = small; clanStyles.accent = accent;
            clanStyles.card = cardBack; clanStyles.cardText = cardText; clanStyles.cardSmall = cardSmall; clanStyles.cardNumber = cardNumber;
            // Set last: a half-bound callback must not draw through stale fields.
            ready = true;
            // A single persistent host object, never created in Preview; DontDestroyOnLoad keeps
            // it across scene loads.
            if (!Preview && driver == null)
            {
                GameObject host = new GameObject("LorsaVia daily quests");
                UnityEngine.Object.DontDestroyOnLoad(host);
                driver = host.AddComponent<Driver>();
            }
            return true;
        }
        catch (Exception)
        {
            // Logged once per session; later failures stay silent.
            if (!logged) { logged = true; Debug.LogError("[DailyQuests] Native UI binding unavailable."); }
            return false;
        }
    }

    internal static bool UiReady { get { return ready; } }
    internal static Styles ClanStyles { get { return clanStyles; } }
    /// <summary>
    /// Null until binding finishes or when the coin style has no background.
    /// </summary>
    internal static Texture Coin { get { return ready && coin != null ? coin.normal.background : null; } }
    internal static GUIStyle Native(string skin, string key) { return Skin(skin).GetStyle(key); }

    /// <summary>
    /// Switching to the clan subtab resets scroll only on an actual switch; a clan refresh and view
    /// selection happen every time.
    /// </summary>
    internal static void OpenClanTasks()
    {
        if (!ready) return;
        if (!Clan.Shown) { Clan.Shown = true; scroll = Vector2.zero; }
        Clan.Refresh = true;
        Select();
    }

    internal static string Credential()
    {
        // Returns an empty string when unbound or when the getter throws.
        try { return getSession == null ? "" : Convert.ToString(getSession.Invoke(null, null)); }
        catch { return ""; }
    }

    /// <summary>
    /// Realtime clock, so a paused timeScale does not make the menu look closed.
    /// </summary>
    internal static bool InMenu { get { return Time.realtimeSinceStartup - lastDraw < 0.5f; } }

    internal static bool Selected
    {
        get
        {
            // Any reflection failure reads as not selected.
            try { return getView != null && Convert.ToInt32(getView.Invoke(null, null)) == View; }
            catch { return false; }
        }
    }

    private static void Select()
    {
        // The setter takes an enum, so View goes through Enum.ToObject; a plain int would make
        // Invoke throw.
        setView.Invoke(null, new object[] { Enum.ToObject(setView.GetParameters()[0].ParameterType, View) });
        Refresh = true;
        confirm = -1;
    }

    private static int CompletedToday()
    {
        if (data != null)
            return data.completed;
        return 0;
    }

    /// <summary>
    /// Invariant grouping with spaces instead of commas: 12345 gives "12 345".
    /// </summary>
    private static string Amount(int value) { return value.ToString("N0", CultureInfo.InvariantCulture).Replace(",", " "); }

    /// <summary>
    /// Takes the tallest title and description across all tasks so the three cards stay aligned,
    /// with floors of 24 and 45 px.
    /// </summary>
    private static void CardTextHeights(float width, out float titleHeight, out float descriptionHeight)
    {
        titleHeight = IconSize;
        descriptionHeight = 45f;
        if (data == null || data.tasks == null) return;
        // Approximates a card's text width: at width 728, (728 - 48) / 3 - 24 ≈ 202.7, never below
        // 100.
        float completedWidth = Mathf.Max(100f, (width - 48f) / 3f - IconSize);
        foreach (TaskData task in data.tasks)
        {
            titleHeight = Mathf.Max(titleHeight, Mathf.Ceil(accent.CalcHeight(new GUIContent(task.title), completedWidth)));
            descriptionHeight = Mathf.Max(descriptionHeight, Mathf.Ceil(cardText.CalcHeight(new GUIContent(task.description), completedWidth)));
        }
    }

    public static void DrawTab()
    {
        if (!Initialize()) return;
        // If the patched main menu was left for battle, a new first draw must
        // fetch even when a prior identity has the same quest day.
        if (Time.realtimeSinceStartup - lastDraw > 0.5f) Refresh = true;
        // Written after the gap check so that gaps are measured between consecutive tab draws.
        lastDraw = Time.realtimeSinceStartup;
        // Any reward waiting — this week included — lights the tab: it is what
        // makes opening the tab the natural way to collect.
        bool claimable = (data != null) && (data.pending_claims > 0
            || (data.weekly_progress >= data.weekly_goal && !data.weekly_claimed));
        // A finished but unclaimed task also lights the badge.
        if (data != null && data.tasks != null) foreach (TaskData task in data.tasks) claimable |= task.done && !task.claimed;
        claimable |= data != null && data.@event != null && data.@event.claimable;
        GUIContent caption = new GUIContent("Задания", claimable ? badge : null);
        // The badge texture rides on the button content only while something is claimable.
        if (GUILayout.Button(caption, Selected ? active : inactive, GUILayout.Height(IconRoom))) Select();
    }

    /// <summary>
    /// Depends on Initialize having run from DrawTab; draws nothing until then.
    /// </summary>
    public static void DrawPanel()
    {
        if (!ready || !Selected) return;
        // Full width centers the sub-bar (the panel below is centered too).
        GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, GUILayout.Width(Screen.width));
        GUILayout.FlexibleSpace();
        GUILayout.BeginHorizontal(GUIContent.none, subnav, GUILayout.Height(41));
        // Each subtab acts only when it is not already shown, and on a switch it resets scroll and
        // asks for that view's data.
        if (GUILayout.Button("Ежедневные", Clan.Shown ? subtabOff : subtab, GUILayout.Height(31)) && Clan.Shown)
        { Clan.Shown = false; Refresh = true; scroll = Vector2.zero; }
        if (GUILayout.Button("Клановые", Clan.Shown ? subtab : subtabOff, GUILayout.Height(31)) && !Clan.Shown)
        { Clan.Shown = true; Clan.Refresh = true; scroll = Vector2.zero; }
        GUILayout.EndHorizontal();
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        GUILayout.Space(5);
        GUILayout.BeginHorizontal();
        GUILayout.FlexibleSpace();
        GUILayout.BeginVertical(panel, GUILayout.Width(755), GUILayout.Height(454));
        GUILayout.BeginHorizontal();
        GUILayout.BeginHorizontal(headingBack);
        GUILayout.Label("Задания", heading);
        textShadow.Invoke(null, new object[] { GUILayoutUtility.GetLastRect(), "Задания", heading, headingShadow });
        GUILayout.EndHorizontal();
        GUILayout.FlexibleSpace();
        // Same measurements as the native clan panel's placeholder.
        GUILayoutUtility.GetRect(225, 53, GUILayout.Width(225), GUILayout.Height(53));
        GUILayout.Space(14);
        GUILayout.EndHorizontal();
        GUILayout.Label(GUIContent.none, separator, GUILayout.Height(1));
        GUILayout.Space(3);
        GUILayout.BeginHorizontal();
        GUILayout.Space(2);
        // Vertical scrollbar always shown, so the content width stays stable.
        scroll = GUILayout.BeginScrollView(scroll, false, true, GUILayout.Height(378));
        float titleHeight, descriptionHeight;
        CardTextHeights(contentWidth, out titleHeight, out descriptionHeight);
        // Base 374 px grows by whatever title and description exceed their floors, plus item lines
        // and the event row; with 24/45 px text, no items and no event it stays 374.
        float height = 374 + (titleHeight - IconSize) + (descriptionHeight - 45f) + ItemRow(contentWidth) + EventRow();
        // Clan view supplies its own height and ignores the daily measurements.
        if (Clan.Shown) height = Clan.ContentHeight(contentWidth, clanStyles);
        Rect contentRect = GUILayoutUtility.GetRect(0, height, GUILayout.ExpandWidth(true), GUILayout.Height(height));
        // Layout passes can report a tiny width; only widths over 100 px are kept.
        if (contentRect.width > 100) contentWidth = contentRect.width;
        // The enabled flag is restored in finally so that disabled buttons inside cannot leave the
        // rest of the menu disabled.
        bool oldTextEnabled = UnityEngine.GUI.enabled;
        UnityEngine.GUI.BeginGroup(contentRect);
        try
        {
            if (Clan.Shown) Clan.Draw(contentRect.width, oldTextEnabled, clanStyles);
            else DrawContent(contentRect.width, height, oldTextEnabled);
        }
        finally { UnityEngine.GUI.enabled = oldTextEnabled; UnityEngine.GUI.EndGroup(); }
        GUILayout.EndScrollView();
        GUILayout.Space(5);
        GUILayout.EndHorizontal();
        GUILayout.EndVertical();
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
    }

    private static void DrawContent(float panelWidth, float panelHeight, bool oldEnabled)
    {
        // Empty state: busy text first, then any error, then a fetching hint, plus a retry button
        // gated like the footer.
        if (data == null)
        {
            UnityEngine.GUI.Label(new Rect(IconSize, 130, panelWidth - 48, 60), Busy ? "Загружаем задания…" : (error.Length > 0 ? error : "Получаем список заданий…"), emptyText);
            UnityEngine.GUI.enabled = oldEnabled && FooterEnabled;
            if (UnityEngine.GUI.Button(new Rect(panelWidth / 2 - 95, 206, 190, 32), "Повторить", action)) RequestRefresh();
            return;
        }
        UnityEngine.GUI.Label(new Rect(12, 6, 350, 22), WeeklyCaption, number);
        UnityEngine.GUI.Label(new Rect(12, 30, panelWidth - 236, 20), "Выполни все 3 задания дня, чтобы продвинуться к награде.", small);
        Bar(new Rect(12, 56, panelWidth - 224, 12), data.weekly_progress, data.weekly_goal);
        UnityEngine.GUI.Label(new Rect(panelWidth - 194, 6, 182, 22), "Бонус: " + Amount(data.weekly_kb) + " КБ", number);
        UnityEngine.GUI.Label(new Rect(panelWidth - 194, 28, 182, 18), "+ " + Amount(data.weekly_xp) + " опыта", small);
        // Enabled only once the weekly goal is met and unclaimed; the click also rechecks
        // ActionsEnabled in case the state changed this frame.
        UnityEngine.GUI.enabled = oldEnabled && ControlsEnabled && !data.weekly_claimed && data.weekly_progress >= data.weekly_goal;
        if (UnityEngine.GUI.Button(new Rect(panelWidth - 194, 49, 182, 26), data.weekly_claimed ? "Награда получена" : "Получить бонус", data.weekly_progress >= data.weekly_goal ? primary : action) && ActionsEnabled) Queue("claim_week", null);
        UnityEngine.GUI.enabled = oldEnabled;
        UnityEngine.GUI.Label(new Rect(12, 81, panelWidth - IconSize, 20), "Выполнено сегодня: " + CompletedToday() + " / 3", small);
        // A non-zero event row pushes the cards and footer down by 102 px.
        float eventRow = EventRow();
        if (eventRow > 0) DrawEvent(data.@event, panelWidth, oldEnabled);
        const float blockStart = 104f;
        float gap = 12f;
        // Three cards and two 12 px gaps fit in panelWidth - 24; at 728 each card is (728 - 24 -
        // 24) / 3 ≈ 226.7 px.
        float cardWidth = (panelWidth - IconSize - 2f * gap) / 3f;
        float titleHeight;
        float descriptionHeight;
        CardTextHeights(panelWidth, out titleHeight, out descriptionHeight);
        float itemRow = ItemRow(panelWidth);
        // Total extra card height, applied to card height, status line and footer alike.
        float creaseHeight = titleHeight - IconSize + descriptionHeight - 45f + itemRow;
        // Indexes 0–2 directly; Validate guarantees exactly three non-null tasks.
        for (int index = 0; index < 3; index++)
            DrawCard(new Rect(12 + index * (cardWidth + gap), blockStart + eventRow, cardWidth, 238f + creaseHeight), data.tasks[index], oldEnabled,
                titleHeight, descriptionHeight, itemRow);
        UnityEngine.GUI.Label(new Rect(12, 350f + creaseHeight + eventRow, panelWidth - 216, IconSize), StatusAt(Time.realtimeSinceStartup), small);
        UnityEngine.GUI.enabled = oldEnabled && FooterEnabled;
        // The primary style marks older claimable rewards, but not while the button offers a
        // retry.
        if (UnityEngine.GUI.Button(FooterRect(panelWidth, creaseHeight + eventRow), FooterCaption, data.pending_claims > 0 && !RetryVisible ? primary : action))
            ClickFooter();
    }

    private static float EventRow()
    {
        if (data == null || data.@event == null) return 0;
        return EventRowHeight;
    }

    /// <summary>
    /// Cache slots: 0 caption, 1 item line, 2 description; the key includes the width, so Cut
    /// reruns only when text or room changes.
    /// </summary>
    private static string[] eventTextKey = new string[3];
    private static string[] eventText = new string[3];

    internal static string EventCaption(EventData ev, float room)
    {
        // Empty title falls back to a generic label; only the title is shortened, the day counter
        // never is.
        string head = ev.title.Length > 0 ? ev.title : "Событие";
        string days = "  ·  " + Math.Min(ev.progress, ev.goal) + " / " + ev.goal + " дней";
        string key = head + "\n" + days + "\n" + room;
        if (eventTextKey[0] != key) { eventTextKey[0] = key; eventText[0] = Cut(number, "", head, days, room); }
        return eventText[0];
    }
    /// <summary>
    /// item_days 0 means permanent, a positive value adds a day count, and a negative value adds no
    /// suffix.
    /// </summary>
    internal static string EventItem(EventData ev, float room)
    {
        string suffix = ev.item_days == 0 ? " (навсегда)"
            : ev.item_days > 0 ? " (на " + ev.item_days + " дн.)" : "";
        string key = ev.item_name + "\n" + suffix + "\n" + room;
        if (eventTextKey[1] != key) { eventTextKey[1] = key; eventText[1] = Cut(small, "+ ", ev.item_name, suffix, room); }
        return eventText[1];
    }
    internal static string EventStatus(EventData ev, string day)
    {
        // A null day becomes empty, which turns off both date checks below.
        day = day ?? "";
        if (ev.claimed) return ev.paid_elsewhere ? "Награда получена на другом сервере" : "Награда получена";
        if (ev.claimable) return "Награду можно забрать до " + ShortDate(ev.claim_until);
        if (ev.done) return "Срок получения награды вышел";
        // Both sides must be 10-character yyyy-mm-dd strings; ordinal comparison then orders them
        // by date.
        bool notStarted = day.Length == 10 && ev.start.Length == 10 && string.CompareOrdinal(day, ev.start) < 0;
        bool finished = day.Length == 10 && ev.end.Length == 10 && string.CompareOrdinal(day, ev.end) > 0;
        if (notStarted) return "Начнётся " + ShortDate(ev.start);
        if (finished) return "Событие завершено";
        string progress = ev.end.Length > 0 ? "до " + ShortDate(ev.end) : "";
        // With a penalty of 2 days and an end date set, the status reads "−2  ·  до dd.mm";
        // without an end date only the penalty part shows.
        return ev.penalty && ev.penalty_days > 0
            ? "Пропуск дня: −" + ev.penalty_days + (progress.Length > 0 ? "  ·  " + progress : "") : progress;
    }
    internal static string EventDescription(EventData ev, float room)
    {
        string key = ev.description + "\n" + room;
        if (eventTextKey[2] != key) { eventTextKey[2] = key; eventText[2] = Cut(small, "", ev.description, "", room); }
        return eventText[2];
    }
    /// <summary>
    /// Drops one character from cut at a time until the whole line fits or one character is left;
    /// lead and tail are never cut, so the result can still overflow.
    /// </summary>
    private static string Cut(GUIStyle style, string lead, string cut, string tail, float room)
    {
        string range = lead + cut + tail;
        // One-line row: a closing ellipsis on the name only, so the lead and
        // tail stay intact.
        while (cut.Length > 1 && style.CalcSize(new GUIContent(range)).x > room)
        {
            // TrimEnd keeps a space from sitting just before the ellipsis: with "Big Sword" too
            // wide, the text becomes "Big…" rather than "Big …" once it is cut back to "Big ".
            range = lead + cut.Substring(0, cut.Length - 1).TrimEnd() + "…" + tail;
            cut = cut.Substring(0, cut.Length - 1);
        }
        return range;
    }

    /// <summary>2024-07-14 → 14.07; anything unexpected passes through.</summary>
    private static string ShortDate(string iso)
    {
        // Anything that is not exactly 10 characters with dashes at positions 4 and 7 is returned
        // unchanged.
        return iso.Length != 10 || iso[4] != '-' || iso[7] != '-'
            ? iso : iso.Substring(8, 2) + "." + iso.Substring(5, 2);
    }

    private static float ItemLine(string text, string itemRef, float textWidth)
    {
        // An empty reward takes no vertical space.
        if (string.IsNullOrEmpty(text)) return 0;
        bool artwork = RewardIcon.Get(itemRef) != null;
        float natural = Mathf.Max(18f, Mathf.Ceil(cardSmall.CalcHeight(
            new GUIContent("+ " + text), artwork ? textWidth - IconRoom : textWidth)));
        return (artwork ? Mathf.Max(natural, IconSize) : natural) + 2f;
    }

    /// <summary>
    /// Tallest pair of reward lines over all tasks, so every card's button sits at the same y.
    /// </summary>
    private static float ItemRow(float width)
    {
        if (data == null || data.tasks == null) return 0;
        float completedWidth = Mathf.Max(100f, (width - 48f) / 3f - IconSize);
        float height = 0;
        foreach (TaskData task in data.tasks)
            height = Mathf.Max(height,
                ItemLine(task.reward_item, task.reward_item_ref, completedWidth) +
                ItemLine(task.bonus_item, task.bonus_item_ref, completedWidth));
        return height;
    }

    private static void Bar(Rect r, int value, int goal) { ThinProgress.Draw(r, value, goal); }

    /// <summary>
    /// Fixed offsets inside the card, all shifted down by textCrease; the button comes after the
    /// item lines.
    /// </summary>
    private static void DrawCard(Rect r, TaskData task, bool oldEnabled, float titleHeight, float descriptionHeight, float itemRow)
    {
        UnityEngine.GUI.BeginGroup(r);
        try
        {
            UnityEngine.GUI.Box(new Rect(0, 0, r.width, r.height), GUIContent.none, cardBack);
            float textCrease = titleHeight - IconSize + descriptionHeight - 45f;
            UnityEngine.GUI.Label(new Rect(12, 10, r.width - IconSize, titleHeight), task.title, accent);
            UnityEngine.GUI.Label(new Rect(12, 19 + titleHeight, r.width - IconSize, descriptionHeight), task.description, cardText);
            UnityEngine.GUI.Label(new Rect(12, 94 + textCrease, r.width - IconSize, 18), task.progress + " / " + task.goal + (task.done ? "  ·  Выполнено" : ""), cardNumber);
            Bar(new Rect(12, 116 + textCrease, r.width - IconSize, 12), task.progress, task.goal);
            UnityEngine.GUI.Label(new Rect(12, 140 + textCrease, 24, 24), GUIContent.none, coin);
            UnityEngine.GUI.Label(new Rect(42, 140 + textCrease, r.width - 54, 24), Amount(task.reward_kb) + " КБ", cardNumber);
            // While this slot's reroll awaits confirmation, the prompt replaces the XP line.
            UnityEngine.GUI.Label(new Rect(12, 171 + textCrease, r.width - IconSize, 18),
                confirm == task.slot && !task.done ? "Заменить это задание?" : "+ " + Amount(task.reward_xp) + " опыта", cardSmall);
            // The bonus line starts where the reward line ended, or at the same y when there is no
            // reward item.
            float rewardY = DrawItem(r.width, 191 + textCrease, task.reward_item, task.reward_item_ref);
            DrawItem(r.width, rewardY, task.bonus_item, task.bonus_item_ref);
            float buttonY = 196 + textCrease + itemRow;
            // Finished or claimed tasks show only a claim button, which is disabled once claimed;
            // reroll is never offered for them.
            if (task.done || task.claimed)
            {
                UnityEngine.GUI.enabled = oldEnabled && ControlsEnabled && !task.claimed;
                if (UnityEngine.GUI.Button(new Rect(12, buttonY, r.width - IconSize, IconRoom), task.claimed ? "Награда получена" : "Получить награду", task.claimed ? action : primary) && ActionsEnabled) Queue("claim", task);
                return;
            }
            UnityEngine.GUI.enabled = oldEnabled && ControlsEnabled && !task.done;
            if (confirm == task.slot)
            {
                // Two half-width buttons: Yes queues the reroll at the displayed cost, and Cancel
                // just clears confirm.
                if (UnityEngine.GUI.Button(new Rect(12, buttonY, (r.width - IconRoom) / 2, IconRoom), "Да, " + data.reroll_cost + " КБ", primary) && ActionsEnabled) Queue("reroll", task);
                // Cancel ignores the done check; it only needs controls enabled.
                UnityEngine.GUI.enabled = oldEnabled && ControlsEnabled;
                if (UnityEngine.GUI.Button(new Rect(18 + (r.width - IconRoom) / 2, buttonY, (r.width - IconRoom) / 2, IconRoom), "Отмена", action) && ActionsEnabled) confirm = -1;
                return;
            }
            // The first click only arms the confirmation; nothing is sent yet.
            if (UnityEngine.GUI.Button(new Rect(12, buttonY, r.width - IconSize, IconRoom), "Заменить · " + data.reroll_cost + " КБ", action) && ActionsEnabled) confirm = task.slot;
        }
        finally { UnityEngine.GUI.enabled = oldEnabled; UnityEngine.GUI.EndGroup(); }
    }

    private static float DrawItem(float cardWidth, float y, string text, string itemRef)
    {
        if (string.IsNullOrEmpty(text)) return y;
        // Width here matches ItemLine's measurement, which subtracts IconRoom again when the icon
        // exists.
        float lineHeight = ItemLine(text, itemRef, cardWidth - IconSize);
        Texture icon = RewardIcon.Get(itemRef);
        if (icon == null)
            UnityEngine.GUI.Label(new Rect(12, y, cardWidth - IconSize, lineHeight - 2), "+ " + text, cardSmall);
        else
        {
            GUIContent label = new GUIContent("+ " + text);
            float textHeight = Mathf.Ceil(cardSmall.CalcHeight(label, cardWidth - IconSize - IconRoom));
            // Text shorter than the icon is centered against it: 18 px text gives an offset of 3.
            float labelY = Mathf.Max(0f, (IconSize - textHeight) / 2f);
            UnityEngine.GUI.DrawTexture(new Rect(12, y, IconSize, IconSize), icon, ScaleMode.ScaleToFit);
            UnityEngine.GUI.Label(new Rect(42, y + labelY, cardWidth - IconSize - IconRoom,
                lineHeight - 2 - labelY), label, cardSmall);
        }
        return y + lineHeight;
    }

    private static void DrawEvent(EventData ev, float width, bool oldEnabled)
    {
        // An event item line adds a row in the side column and pushes the button from y 151 to y
        // 174.
        bool framed = ev.item_name.Length > 0;
        // Labels are drawn only on Repaint; the button below runs on every event so clicks still
        // register.
        if (Event.current.type == EventType.Repaint)
        {
            // In the Halloween look a pumpkin marks the caption.
            Texture2D mark = null; bool halloween;
            // The pumpkin appears only when the host look check succeeds and reports Halloween,
            // and it shifts the caption 24 px right.
            if (GameLook.Word(out halloween) && halloween) mark = HalloweenArt.Get("pumpkin");
            float textLeft = mark != null ? 36f : 12f;
            if (mark != null) UnityEngine.GUI.DrawTexture(new Rect(12, 107, 20, 20), mark, ScaleMode.ScaleToFit, true);
            UnityEngine.GUI.Label(new Rect(textLeft, 108, width - 224 - textLeft, 22), EventCaption(ev, width - 224 - textLeft), number);
            UnityEngine.GUI.Label(new Rect(12, 132, width - 236, 20), EventDescription(ev, width - 236), small);
            Bar(new Rect(12, 158, width - 224, 12), ev.progress, ev.goal);
            UnityEngine.GUI.Label(new Rect(12, 183, width - 236, 20), EventStatus(ev, data.day), small);
            UnityEngine.GUI.Label(new Rect(width - 194, 108, 182, 22), ev.reward_kb > 0 ? "Награда: " + Amount(ev.reward_kb) + " КБ" : "Награда", number);
            if (ev.reward_xp > 0) UnityEngine.GUI.Label(new Rect(width - 194, 130, 182, 18), "+ " + Amount(ev.reward_xp) + " опыта", small);
            if (framed)
            {
                // Same 24px icon as the other reward lines, with text cut back
                // to keep it clear of the side column.
                Texture icon = RewardIcon.Get(ev.item_ref);
                float itemLeft = icon != null ? width - 194 + IconRoom : width - 194;
                if (icon != null) UnityEngine.GUI.DrawTexture(new Rect(width - 194, 148, IconSize, IconSize), icon, ScaleMode.ScaleToFit);
                UnityEngine.GUI.Label(new Rect(itemLeft, 151, width - 12 - itemLeft, 18), EventItem(ev, width - 12 - itemLeft), small);
            }
        }
        // Done, not claimed and no longer claimable means the claim window has passed.
        bool expired = ev.done && !ev.claimed && !ev.claimable;
        UnityEngine.GUI.enabled = oldEnabled && ControlsEnabled && ev.claimable;
        // Caption order: claimed (here or elsewhere), expired, then claimable.
        string act = ev.claimed ? (ev.paid_elsewhere ? "Получена на другом сервере" : "Награда получена")
            : expired ? "Срок получения вышел" : "Получить награду";
        if (UnityEngine.GUI.Button(new Rect(width - 194, EventRowHeight + (framed ? 72 : 49), 182, 26), act,
            ev.claimable ? primary : action) && ActionsEnabled) Queue("claim_event", null);
        UnityEngine.GUI.enabled = oldEnabled;
    }

    private static void Queue(string action, TaskData task)
    {
        // Silently ignored while a request is pending or before any state has arrived.
        if (!ActionsEnabled) return;
        Pending = new Request();
        Pending.action = action;
        // The request carries the displayed day, so the server can reject it if the day has
        // changed.
        Pending.day = data.day;
        // A fresh request token, not user.ccid.
        Pending.request_id = Guid.NewGuid().ToString("N");
        // Only a reroll sends the price the player saw, which enables the price_changed rejection.
        switch (action) { case "reroll": Pending.expected_price = data.reroll_cost; break; }
        // Slot and revision are sent only for task actions; week and event claims leave them
        // unset.
        if (task != null) Pending.slot = task.slot; if (task != null) Pending.revision = task.revision;
        Refresh = true; error = ""; pollError = false; actionFailed = false;
    }

    /// <summary>
    /// Drops all adopted state and the pending request, and forces a fresh fetch.
    /// </summary>
    internal static void Reset()
    {
        data = null;
        Pending = null;
        error = "";
        pollError = false;
        actionFailed = false;
        confirm = -1;
        scroll = Vector2.zero;
        Refresh = true;
    }

    /// <summary>
    /// Rejects the whole response if any rule fails: result set, not test_only, version matches,
    /// exactly three tasks, reroll cost 0–100000, weekly goal 1–7.
    /// </summary>
    private static void Validate(State state)
    {
        if (state == null || !state.result || state.test_only || state.version != "quests-account-v1" || state.tasks == null || state.tasks.Length != 3 ||
            state.reroll_cost < 0 || state.reroll_cost > 100000 || state.weekly_goal <= 0 || state.weekly_goal > 7)
            throw new Exception("Invalid account quest response");
        // Each task must sit in the slot equal to its index and have goal > 0 and 0 ≤ progress ≤
        // goal.
        for (int index = 0; index < 3; index++)
            if (state.tasks[index] == null || state.tasks[index].slot != index || state.tasks[index].goal <= 0 ||
                state.tasks[index].progress < 0 || state.tasks[index].progress > state.tasks[index].goal)
                throw new Exception("Invalid task");
    }

    internal static void Accept(State state)
    {
        // Validate throws before anything is assigned, so a bad response leaves the previous state
        // untouched.
        Validate(state); data = state; error = ""; pollError = false; actionFailed = false; confirm = -1; Pending = null;
    }

    internal static Request CaptureRequest() { return Pending ?? new Request(); }

    /// <summary>
    /// A mutation reply is adopted only if sent is the same object as Pending; a reply after Reset
    /// or after another action is dropped.
    /// </summary>
    internal static void Receive(State state, Request sent)
    {
        if (sent.action != "state")
        {
            if (object.ReferenceEquals(Pending, sent)) { Accept(state); SyncAccount(state); }
            return;
        }
        Validate(state);
        // A reroll confirmation survives a poll only if user, day, price, task id and revision all
        // match and the task is still open.
        bool preserveConfirmation = confirm >= 0 && confirm < 3 && data != null && data.uid == state.uid && data.day == state.day &&
            data.reroll_cost == state.reroll_cost && data.tasks[confirm].id == state.tasks[confirm].id &&
            data.tasks[confirm].revision == state.tasks[confirm].revision && !state.tasks[confirm].done && !state.tasks[confirm].claimed;
        data = state;
        if (!preserveConfirmation) confirm = -1;
        // Only poll errors are cleared here; an action error stays visible.
        if (pollError) { error = ""; pollError = false; }
    }

    internal static void FailResponse(string code, Request sent)
    {
        // Failures of an older mutation are ignored.
        if (sent.action != "state") { if (object.ReferenceEquals(Pending, sent)) Fail(code); return; }
        // With no state, the failure shows as the main message; with state, a poll failure
        // replaces only an empty or earlier poll message and never an action error or pending
        // retry.
        if (data == null) { Fail(code); pollError = true; }
        else if (Pending == null && (error.Length == 0 || pollError)) { error = "Не удалось обновить прогресс. Повторим автоматически."; pollError = true; }
    }

    internal static void Fail(string code)
    {
        // Cleared first; FailResponse sets it again after this call when the failure came from a
        // poll.
        pollError = false;
        switch (code)
        {
            case "insufficient_funds": error = "Недостаточно КБ для замены. Проверь баланс аккаунта."; break;
            case "completed_task": error = "Выполненное задание уже нельзя заменить."; break;
            case "day_changed": case "task_changed": error = "Задания изменились. Обновляем список."; break;
            case "reroll_limit": error = "Обнови игру через лаунчер и повтори замену."; break;
            case "price_changed": error = "Цена замены изменилась. Обновляем стоимость."; break;
            case "no_replacement_available": error = "Нет доступной замены. КБ не списаны."; break;
            case "balance_limit": error = "Достигнут предел баланса. Награда не списана и не потеряна."; break;
            case "quests_disabled": case "quests_unavailable": error = "Задания временно недоступны. Попробуй позже."; break;
            case "access_denied": error = "Доступ к заданиям не подтверждён. Перезайди через лаунчер."; break;
            case "statistics_unavailable": error = "Статистика временно недоступна. Повтори позже."; break;
            case "invalid_response": error = "Не удалось загрузить задания. Проверь обновления игры."; break;
            case "not_completed": error = "Задание ещё не выполнено. Обновляем прогресс."; break;
            case "week_not_completed": error = "Боевой зачёт ещё не набран. Обновляем прогресс."; break;
            case "event_not_completed": error = "Цель события ещё не набрана. Обновляем прогресс."; break;
            case "event_claim_expired": error = "Срок получения награды события вышел."; break;
            case "event_unavailable": error = "Событие недоступно."; break;
            case "invalid_task": case "invalid_request_id": case "invalid_action": case "unexpected_fields": case "invalid_request": case "request_id_conflict": error = "Запрос отклонён. Обнови список заданий перед повтором."; break;
            default: error = "Не удалось обновить задания. Повтори запрос."; break;
        }
        // These codes finish the mutation: the server has rejected it, so Pending is dropped and a
        // refresh loads current state.
        if (code == "insufficient_funds" || code == "completed_task" || code == "day_changed" || code == "task_changed" ||
            code == "reroll_limit" || code == "price_changed" || code == "no_replacement_available" || code == "balance_limit") { Pending = null; Refresh = true; }
        // Same handling for outright rejections; codes not listed here, including the default,
        // keep Pending for a retry.
        if (code == "not_completed" || code == "week_not_completed" || code == "event_not_completed" || code == "event_claim_expired" ||
            code == "event_unavailable" || code == "invalid_task" || code == "invalid_request_id" || code == "invalid_action" ||
            code == "unexpected_fields" || code == "invalid_request" || code == "request_id_conflict") { Pending = null; Refresh = true; }
        // True only when the code left Pending in place, which switches the footer to the retry
        // caption.
        actionFailed = Pending != null;
    }

    // Mirror the server-validated total for the account display, gated by the
    // same identity check as every server adoption.
    internal static void SyncAccount(State state)
    {
        if (Preview) return; // editor tools measure UI without player state
        try
        {
            // Writes the server's wallet into the host display only when its user id matches a
            // positive local id and the wallet is non-negative.
            Type account = game.GetType("ie", true);
            int uid = (int)account.GetMethod("get_UserID", BindingFlags.Static | BindingFlags.Public, null, Type.EmptyTypes, null).Invoke(null, null);
            if (state.uid != uid || uid <= 0 || state.wallet_kb < 0) return;
            MethodInfo money = account.GetMethod("set_Money", BindingFlags.Static | BindingFlags.Public, null, new[] { typeof(int) }, null);
            money.Invoke(null, new object[] { state.wallet_kb });
            // Redraws the host's account view after the money value changes.
            account.GetMethod("RefreshLite", BindingFlags.Static | BindingFlags.Public, null, Type.EmptyTypes, null).Invoke(null, null);
        }
        catch { Debug.LogWarning("[DailyQuests] Native account display refresh failed."); }
    }

    // Refreshes the account after a clan shop grant, unless an account info
    // request is already in flight.
    private static MethodInfo refreshLite, infoUrl;
    /// <summary>
    /// Bound once by InfoFlying; after a binding failure ajax is null and the check stays off.
    /// </summary>
    private static FieldInfo inflight;
    private static MethodInfo ajax;
    private static bool inflightBound;
    /// <summary>
    /// Returns false while an account info request is in flight so the caller can try later;
    /// otherwise true, even if the refresh call threw.
    /// </summary>
    internal static bool RefreshAccount()
    {
        if (Preview) return true;
        if (InfoFlying()) return false;
        try
        {
            if (refreshLite == null)
                refreshLite = game.GetType("ie", true).GetMethod("RefreshLite", BindingFlags.Static | BindingFlags.Public, null, Type.EmptyTypes, null);
            refreshLite.Invoke(null, null);
        }
        catch (Exception e) { Debug.LogWarning("[DailyQuests] Account refresh after a clan shop grant failed (" + Inner(e) + ")."); }
        return true;
    }

    /// <summary>
    /// Scans the host's in-flight request keys for one starting with the account info URL.
    /// </summary>
    private static bool InfoFlying()
    {
        try
        {
            if (!inflightBound)
            {
                inflightBound = true; // try each reflection step once
                Type queue = game.GetType("Ajax"), account = game.GetType("mp");
                infoUrl = account == null ? null : account.GetMethod("get_USER_INFO_URL", BindingFlags.Static | BindingFlags.Public, null, Type.EmptyTypes, null);
                inflight = queue == null ? null : queue.GetField("dd", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                ajax = queue == null ? null : queue.GetMethod("get_Instance", BindingFlags.Static | BindingFlags.Public, null, Type.EmptyTypes, null);
                // Any missing member throws into the catch, which nulls ajax and so disables the
                // check.
                if (infoUrl == null || inflight == null || ajax == null) throw new MissingMemberException("Ajax.dd, Ajax.get_Instance or mp.get_USER_INFO_URL");
            }
            if (ajax == null) return false;
            IDictionary flights = inflight.GetValue(ajax.Invoke(null, null)) as IDictionary;
            // A missing dictionary or URL reads as nothing in flight.
            string backendUrl = flights == null ? null : infoUrl.Invoke(null, null) as string;
            if (backendUrl == null) return false;
            foreach (object flown in flights.Keys)
                if (flown is string && ((string)flown).StartsWith(backendUrl, StringComparison.Ordinal)) return true;
            return false;
        }
        catch (Exception e)
        {
            // Bind once; after a failure the check stays off.
            ajax = null;
            Debug.LogWarning("[DailyQuests] Account refresh in-flight check off (" + Inner(e) + ").");
            return false;
        }
    }

    /// <summary>
    /// Unwraps nested reflection wrappers so the log shows the real exception's type and message.
    /// </summary>
    private static string Inner(Exception e)
    {
        while (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
        return e.GetType().Name + " " + e.Message;
    }
}
}
