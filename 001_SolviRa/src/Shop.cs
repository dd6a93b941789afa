/*
 * Runs the clan shop screen as immediate-mode GUI code: a tab bar (boosters, personal cases, clan
 * cases, emblems), CAP and KB contribution cards for the treasury view, purchase lists for cases
 * and boosters, a roulette-style reveal of opened cases and a viewer for case contents. Every
 * purchase, deposit or fragment hand-over goes through Queue, which stores one JSON body in
 * Pending. The Fetch coroutine then picks what to send with Capture, posts it, parses the reply
 * and routes it to Receive, ReceiveState, ReceiveDeposit or Refused, matching replies to the
 * pending action by string reference. Two-step buttons share the confirm key and the confirmAt
 * time. State that decides which controls exist changes only during Layout events, so Layout and
 * Repaint see the same controls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace SolviRa {
    /// <summary>
    /// All state is static and lives for the whole session; Reset clears the per-account parts but
    /// keeps Off, Section and the cached styles.
    /// </summary>
    static class Shop {
        internal const string Url = "https://game.example/api/game/clan-cases";
        /// <summary>
        /// Indices into Sections and values of Section. Index 0 (boosters) draws no panel here:
        /// Body returns false and the caller draws its own list.
        /// </summary>
        internal const int Boosters = 0, Personal = 1, ClanCases = 2, Emblems = 3;
        /// <summary>
        /// Capture returns these exact instances, so Receive, Refused and CaptureUrl can tell a
        /// view or state poll from a queued action by reference or equality.
        /// </summary>
        const string ViewRequest = "{\"action\":\"cases\"}";
        const string StateRequest = "{\"action\":\"state\"}";
        /// <summary>
        /// Shown after a failed background poll while older data stays on screen; Receive clears it
        /// only when the error text still equals this message.
        /// </summary>
        const string PollError = "Не удалось обновить. Повторим автоматически.";
        const string TestNote = "Тест: награда не выдаётся";
        /// <summary>
        /// Taken is the height that ListHeight takes from the caller's list when the tab bar was
        /// drawn; PanelHeight is the fixed height of the case panel.
        /// </summary>
        const float BarHeight = 53f, Taken = 57f, PanelHeight = 323f;
        /// <summary>
        /// StockBar is the bar height the caller already reserves, so TreasuryListHeight subtracts
        /// only the extra height of the card row. Line is the standard control height inside the
        /// cards.
        /// </summary>
        internal const float StockBar = 50f, Line = 24f, Gap = 6f;
        internal const float Folded = 36f, Opened = 96f, ToggleWidth = 120f;
        /// <summary>
        /// BaseSpin and RareSpin are how long the base and rare strips spin, in reveal-clock
        /// seconds. RewardAt is the length of the shake animation used when no strip can be built.
        /// Pulse is how long the winning cell flashes, and Faster is the speed factor set by the
        /// speed-up button.
        /// </summary>
        const float RewardAt = 0.7f, RareAt = 1.4f, BaseSpin = 5.5f, RareGap = 0.9f, RareSpin = 3.6f, Pulse = 0.7f, Faster = 3f;
        /// <summary>
        /// Cell is one strip cell's width in pixels and is reused as a button width. Ease is the
        /// exponent of the ease-out curve in Position, and Lead is the cell index where every spin
        /// starts.
        /// </summary>
        const float Cell = 124f, StripHeight = 88f, Ease = 2.6f, Lead = 3f;
        /// <summary>
        /// Cell index at which each strip stops on the won reward; a strip holds stop + 5 cells, so
        /// a few cells stay visible past the winner.
        /// </summary>
        const int BaseStop = 40, RareStop = 24;
        /// <summary>
        /// Ask is the least time, in seconds, between two icon requests for the same slot;
        /// ContentRow and ContentHead size the contents viewer rows.
        /// </summary>
        const float Ask = 0.25f, ContentRow = 46f, ContentHead = 24f;
        static readonly string[] Sections = { "Усилители", "Личные кейсы", "Клановые кейсы", "Гербы" };
        static readonly Color Gold = new Color(0.96f, 0.76f, 0.26f);
        /// <summary>
        /// prefetch and prefetchUntil are parallel lists of emblem ids and their deadlines, and
        /// must be added to and removed from together; prefetchSeen keeps each id from being queued
        /// twice until Reset.
        /// </summary>
        static readonly List<int> prefetch = new List<int>();
        static readonly List<float> prefetchUntil = new List<float>();
        static readonly HashSet<int> prefetchSeen = new HashSet<int>();
        /// <summary>
        /// One reveal reel. pool holds the distinct rewards and per-pool-entry caches (titles,
        /// fitted text, icons, last icon request). cells maps each reel position to a pool index,
        /// and cells[stop] is the won reward. The reel runs from time start for spin seconds and
        /// lands offset cells from the exact centre.
        /// </summary>
        internal sealed class Strip {
            internal CaseReward[] pool;
            internal string[] titles, subs, fitTitles, fitSubs;
            internal bool[] bright;
            internal Texture[] icons;
            internal float[] asked;
            internal int[] cells;
            internal int stop;
            internal float start, spin, offset;
            internal bool gold;
        }
        /// <summary>
        /// Animation state for one opened case. clock is reveal time advanced once per frame,
        /// scaled by speed, and end is when everything has been shown. Slot 0 of the card arrays is
        /// the basic reward and slot 1 the rare one. seen records the last draw, which Settle
        /// reads.
        /// </summary>
        internal sealed class Reveal {
            internal CaseInfo shown;
            internal CaseOpen open;
            internal float clock, end, seen;
            internal Strip baseStrip, rareStrip;
            internal string title;
            internal float speed = 1f, endedAt = -100f;
            internal float rewardAt = 0.7f, rareAt = 1.4f;
            internal int frame = -1;
            internal List<string> notes = new List<string>();
            internal string[] cardTexts = new string[2];
            internal float[] textAt = { -10f, -10f };
            internal Texture[] cardIcons = new Texture[2];
            internal float[] cardAsked = { -10f, -10f };
        }
        /// <summary>
        /// State of the "what can drop" viewer. rows holds the basic rewards first and then the
        /// rare ones, with basic giving the split index. fitWidth is the column width the fitted
        /// titles were cut for, and -1 forces the first fit.
        /// </summary>
        internal sealed class Contents {
            internal CaseInfo shown;
            internal CaseReward[] rows;
            internal int basic;
            internal string title, note;
            internal string[] titles, subs;
            internal string[] fitTitles, fitSubs;
            internal Texture[] icons;
            internal float[] asked;
            internal Vector2 scroll;
            internal float fitWidth = -1f;
        }
        internal static string Error = "", Notice = "";
        /// <summary>
        /// Set whenever fresh data is wanted; Stale, Queue, Refused and ReceiveDeposit raise it.
        /// </summary>
        internal static bool Refresh = true;
        internal static CaseState Data;
        /// <summary>
        /// A tab click writes wanted; Body copies it into Section only on a Layout event, so a
        /// click during Repaint never changes the controls halfway through the event pair.
        /// </summary>
        internal static int Section = 0, wanted = 0;
        internal static readonly RequestSchedule Schedule = new RequestSchedule();
        /// <summary>
        /// Cleared in Fetch's finally block once a fetch finishes without being superseded.
        /// </summary>
        internal static bool Busy;
        internal static bool Off;
        /// <summary>
        /// Only one action request can be in flight: any queued action, or a running fetch,
        /// disables every action button.
        /// </summary>
        internal static bool ActionsEnabled { get { return Data != null && Pending == null && !Busy; } }
        internal static string pendingUrl = Url, pendingKey = "";
        /// <summary>
        /// JSON body of the queued action, or null. Replies are matched to it by reference, so
        /// building an equal string elsewhere does not count as a match.
        /// </summary>
        internal static string Pending;
        /// <summary>
        /// Key of the action waiting for its second press: "deposit", "open:id", "shop:id" or
        /// "hand:id". An empty string means nothing is waiting.
        /// </summary>
        static string confirm = "";
        /// <summary>
        /// lastDraw is the last time any shop surface called Seen; Visible and the confirm timeout
        /// read it.
        /// </summary>
        static float confirmAt, receivedAt, noticeAt, lastDraw = -100f;
        static bool barDrawn;
        internal static Rect LastPanel, LastCards;
        static string depositText = "", depositNote = "";
        static float depositNoteAt = -100f, kbAt = -100f;
        static Vector2 scroll;
        /// <summary>
        /// Height of the card row including 4 px padding; Decide sets it to Opened + 4 (100) or
        /// Folded + 4 (40).
        /// </summary>
        static float bar = Folded + 4f;
        static bool fundInline, fundOther;
        static GUIContent fundLabel, fundValue;
        static int fundValueOf;
        /// <summary>
        /// Deferred change to the deposit confirmation, applied on the next Layout: positive enters
        /// confirm mode, negative leaves it, zero does nothing.
        /// </summary>
        static int askNext;
        static bool cards, capOpen, kbOpen, painting;
        /// <summary>
        /// Bit mask of card toggle presses from Head (bit 1 for the CAP card, bit 2 for the KB
        /// card), consumed by Decide on Layout.
        /// </summary>
        static int openNext;
        static string kbText = "", kbNote = "";
        static float capOpenedAt = -100f, kbOpenedAt = -100f, capToggledAt = -100f, kbToggledAt = -100f;
        /// <summary>
        /// While kbWaiting is set, KbPump checks for the result of the last KB contribution, using
        /// the balances and amount saved when it was sent.
        /// </summary>
        static bool kbWaiting;
        static bool kbWatched;
        static int kbBefore, kbClanBefore, kbAmount;
        static float kbSentAt;
        static string kbMine;
        /// <summary>
        /// Per-note-slot cache for NoteLine: the last note string measured and whether it was too
        /// wide for one line.
        /// </summary>
        static readonly string[] measured = new string[2];
        static readonly bool[] wide = new bool[2];
        static readonly int[] Quick = { 100, 500, 1000 };
        static readonly string[] QuickText = { "100", "500", "1000" };
        /// <summary>
        /// Starts at -2 so that the first KbCard draw rebuilds kbMine whenever Mine returns any
        /// other value.
        /// </summary>
        static int kbNoteMine = -2;
        static GUIStyle cardLabel, cardValue, cardRight, send;
        /// <summary>
        /// Each "From" field remembers the source style its derived style was copied from; when the
        /// skin hands out a new style object, the copy is rebuilt.
        /// </summary>
        static GUIStyle cardsFrom;
        static string capNote;
        static int capNoteCap, capNoteShare;
        static bool capNoteTaxed;
        static GUIStyle noteWrap, noteWrapFrom;
        static GUIStyle fitsFrom;
        /// <summary>
        /// Field styles whose font size was shrunk to fit nine digits, keyed by field width;
        /// cleared when Hall.field changes.
        /// </summary>
        static readonly Dictionary<float, GUIStyle> fits = new Dictionary<float, GUIStyle>();
        static bool rowsOn;
        /// <summary>
        /// Share taken from the last state reply, or -1 before one arrives, in which case Share and
        /// Taxed fall back to Clan.Data.
        /// </summary>
        internal static int CapShare = -1;
        /// <summary>
        /// Time of the last state request, whether it worked or failed; NeedShare compares against
        /// it.
        /// </summary>
        static float shareAt = -1000f;
        static bool capTaxed;
        /// <summary>
        /// Clan level from the last state or deposit reply, the clan id it belongs to and when it
        /// arrived; ClanLevel weighs it against the other sources by time.
        /// </summary>
        static int clanLevel = -1, levelClan;
        static float levelAt = -1000f;
        static GUIStyle heading, headingFrom;
        static GUIStyle right, rightFrom;
        static GUIStyle centre, centreFrom;
        internal static Reveal reveal;
        /// <summary>
        /// Set by Granted after a real reward or purchase; Settle clears them once the account and
        /// clan refreshes have been requested.
        /// </summary>
        static bool accountDue, clanDue;
        internal static Contents contents;
        static GUIStyle rareTag, rareTagFrom;
        /// <summary>
        /// prefetchAt throttles Prefetch. gateAt is the last time a level-locked booster row was
        /// drawn, which makes NeedShare poll more often.
        /// </summary>
        static float prefetchAt, gateAt = -100f;

        /// <summary>
        /// True when some shop surface was drawn less than half a second ago.
        /// </summary>
        internal static bool Visible { get { return Time.realtimeSinceStartup - lastDraw < 0.5f; } }

        /// <summary>
        /// Raises Refresh only when there is no data or the last reply is older than the given
        /// number of seconds; Stale(0) forces a refresh whenever data exists.
        /// </summary>
        internal static void Stale(float seconds) {
            if (Data == null || Time.realtimeSinceStartup - receivedAt > seconds) Refresh = true;
        }

        /// <summary>
        /// Clears account-bound data, pending requests, confirmations, entered amounts, the reveal
        /// and the viewer, and the prefetch queue, so a new session begins with a fresh view
        /// request.
        /// </summary>
        internal static void Reset() {
            CapShare = -1; capTaxed = false; clanLevel = -1; levelClan = 0; levelAt = -1000f; gateAt = -100f; shareAt = -1000f;
            askNext = 0;
            depositNote = "";
            Data = null; Pending = null;
            Error = ""; Notice = "";
            confirm = ""; Busy = false; Refresh = true; reveal = null; contents = null;
            prefetch.Clear(); prefetchUntil.Clear();
            depositText = ""; kbText = "";
            kbNote = "";
            kbWaiting = false;
            rowsOn = false;
            prefetchSeen.Clear();
            Schedule.Reset();
        }

        /// <summary>
        /// Picks the shop title language from the caller's stock label: any Cyrillic character
        /// (U+0400 to U+04FF) gives the Russian title, anything else, null included, gives "Clan
        /// shop". When Off is set, the stock label is returned unchanged.
        /// </summary>
        internal static string Label(string stock) {
            if (Off) return stock;
            foreach (char c in stock ?? "") if (c >= '\u0400' && c <= '\u04ff') return "Клановый магазин";
            return "Clan shop";
        }

        /// <summary>
        /// Draws the tab bar and, for tabs other than boosters, the fixed-height case panel. It
        /// returns true only when the panel was drawn; for the boosters tab it sets barDrawn so the
        /// caller's following ListHeight call shrinks the list.
        /// </summary>
        internal static bool Body() {
            if (Off || !Menu.UiReady || !Hall.Ready()) return false;
            Seen();
            // Tab changes and the emblem prefetch happen only on Layout, keeping the set of
            // controls identical within a Layout/Repaint pair.
            if (Event.current.type == EventType.Layout) { Section = wanted; Prefetch(); }
            Styles c = Menu.ClanStyles;
            GUILayout.Space(2f);
            GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, GUILayout.Height(BarHeight));
            GUILayout.Space(11f);
            for (int i = 0; i < Sections.Length; i++) {
                if (i == Section) {
                    GUILayout.BeginHorizontal(GUIContent.none, Hall.tabBack);
                    GUILayout.Label(Sections[i], Hall.tabOn);
                    GUILayout.EndHorizontal();
                } else if (GUILayout.Button(Sections[i], Hall.tabOff)) {
                    wanted = i;
                    // Leaving a tab drops any pending confirmation and the open contents viewer
                    // and scrolls back to the top.
                    confirm = ""; contents = null; scroll = Vector2.zero;
                    // Switching tabs refetches only when the data is more than 20 seconds old.
                    Stale(20f);
                }
            }
            GUILayout.FlexibleSpace();
            GUILayout.BeginVertical(GUIContent.none, GUIStyle.none, GUILayout.Height(BarHeight));
            GUILayout.Space(16f);
            if (GUILayout.Button("Задания клана", c.action, GUILayout.Height(28f))) Menu.OpenClanTasks();
            GUILayout.EndVertical();
            GUILayout.Space(8f);
            GUILayout.EndHorizontal();
            GUILayout.Label(GUIContent.none, Hall.separator, GUILayout.Height(1f));
            GUILayout.Space(1f);
            if (Section == 0) { barDrawn = true; return false; }
            Rect panel = GUILayoutUtility.GetRect(0, PanelHeight, GUILayout.ExpandWidth(true), GUILayout.Height(PanelHeight));
            // Only the Repaint rectangle is final, so LastPanel is stored then.
            if (Event.current.type == EventType.Repaint) LastPanel = panel;
            bool oldEnabled = GUI.enabled;
            GUI.BeginGroup(panel);
            // The finally block ends the group and restores GUI.enabled even when Panel throws, so
            // the caller's GUI state stays balanced.
            try { Panel(panel.width, panel.height, oldEnabled, c); }
            finally { painting = false; GUI.enabled = oldEnabled; GUI.EndGroup(); }
            return true;
        }

        /// <summary>
        /// Works once per drawn bar: it consumes barDrawn. Example: stock 400 gives 343 (400 − 57);
        /// stock 120 gives the floor of 100.
        /// </summary>
        internal static float ListHeight(float stock) {
            if (!barDrawn) return stock;
            barDrawn = false;
            return Mathf.Max(100f, stock - Taken);
        }

        /// <summary>
        /// Shows the CAP fund next to the treasury header. When the card row is shown and donations
        /// are not inline, the fund goes under the previous layout rectangle instead. When the
        /// treasury belongs to another clan than the shop data, nothing is drawn.
        /// </summary>
        internal static void Fund() {
            if (Off || !Menu.UiReady || !Hall.Ready()) return;
            Decide();
            int spot;
            if (Event.current.type == EventType.Layout) {
                // Both flags are set only on Layout, so Repaint draws the same branch even if the
                // data changes in between.
                fundInline = !cards || TreasuryGame.Donations();
                spot = fundInline && Data != null && Data.inClan && Data.clan_id > 0 ? TreasuryGame.Clan() : 0;
                fundOther = spot > 0 && spot != Data.clan_id;
            }
            if (!fundInline) { FundUnder(); return; }
            if (fundOther) return;
            Seen();
            GUILayout.Space(14f);
            GUILayout.Label("CAP-фонд:", Hall.label, GUILayout.Height(32f));
            GUILayout.Space(3f);
            GUILayout.Label(Data != null && Data.inClan ? Amount(Data.fund) + " CAP" : "…", Hall.value, GUILayout.Height(32f));
            int share = Share();
            GUILayout.Space(10f);
            // The label reads "налог" (tax) when Taxed holds and "доля" (share) otherwise, and
            // stays empty while no share is known.
            GUILayout.Label(share >= 0 ? (Taxed() ? "налог " : "доля ") + share + " %" : "", Hall.label, GUILayout.Height(32f));
        }

        /// <summary>
        /// Draws on Repaint only and adds no layout controls. It right-aligns the fund value, then
        /// the caption 3 px to its left, just below the last layout rectangle. The GUIContent is
        /// rebuilt only when the fund amount changes.
        /// </summary>
        static void FundUnder() {
            if (Event.current.type != EventType.Repaint || Data == null || !Data.inClan) return;
            Rect box = GUILayoutUtility.GetLastRect();
            if (fundValue == null || fundValueOf != Data.fund) { fundValueOf = Data.fund; fundValue = new GUIContent(Amount(Data.fund) + " CAP"); }
            if (fundLabel == null) fundLabel = new GUIContent("CAP-фонд:");
            float vw = Hall.value.CalcSize(fundValue).x;
            float lw = Hall.label.CalcSize(fundLabel).x;
            GUI.Label(new Rect(box.xMax - vw, box.yMax, vw, 32f), fundValue, Hall.value);
            GUI.Label(new Rect(box.xMax - vw - 3f - lw, box.yMax, lw, 32f), fundLabel, Hall.label);
        }

        /// <summary>
        /// Inline deposit row: an amount field, then a second step asking "Внести N?" with a "Да"
        /// (yes) button. The main button toggles between asking and cancelling through askNext.
        /// </summary>
        internal static void Deposit() {
            if (Off || !Menu.UiReady || !Hall.Ready()) return;
            Seen();
            bool oldEnabled = GUI.enabled;
            try {
                // The confirmation state changes only on Layout, from the askNext set by an
                // earlier click, so the "Да" button and the text field never swap within one event
                // pair.
                if (Event.current.type == EventType.Layout && askNext != 0) {
                    confirm = askNext > 0 ? "deposit" : "";
                    if (askNext > 0) confirmAt = Time.realtimeSinceStartup;
                    askNext = 0;
                }
                int amount = ParseAmount(depositText);
                bool sure = confirm == "deposit";
                bool busy = Pending != null && pendingKey == "deposit";
                // The label shows, in this order of priority: the confirmation question, a deposit
                // note younger than 6 seconds, or the player's current CAP.
                string why = sure ? "Внести " + Amount(amount) + "?"
                    : Time.realtimeSinceStartup - depositNoteAt < 6f && depositNote.Length > 0 ? depositNote
                    : "CAP: " + (Data != null ? Amount(Data.cap) : "…");
                GUILayout.Label(why, Hall.depositLabel, GUILayout.Width(110f), GUILayout.Height(37f));
                GUILayout.Space(5f);
                if (sure) {
                    // The yes button stays disabled for 0.4 s after confirm mode starts, so the
                    // click that asked cannot land on it too, and it re-checks the amount against
                    // the current CAP.
                    GUI.enabled = oldEnabled && ActionsEnabled && amount > 0 && amount <= Data.cap
                        && Time.realtimeSinceStartup - confirmAt >= 0.4f;
                    if (GUILayout.Button("Да", Hall.button, GUILayout.Width(60f), GUILayout.Height(37f))) {
                        // Each press builds a fresh request_id. Queue clears confirm, and it is
                        // set back here so this event keeps drawing the confirm branch; askNext =
                        // -1 leaves confirm mode on the next Layout.
                        Queue("https://game.example/api/game/clan-tasks", "{\"action\":\"deposit\",\"request_id\":\"" + Rid() + "\",\"amount\":" + amount + "}", "deposit");
                        confirm = "deposit"; askNext = -1;
                    }
                } else {
                    GUI.enabled = oldEnabled && !busy;
                    // The field takes at most 8 characters, and Clamp cuts the value to the
                    // player's CAP, capped at 1,000,000.
                    depositText = Clamp(GUILayout.TextField(depositText, 8, FieldFit(60f), GUILayout.Width(60f)), CapMost, true);
                }
                GUILayout.Space(8f);
                // In confirm mode the button acts as "Отмена" (cancel) and only needs the request
                // to be idle; otherwise it needs a valid amount no larger than the current CAP.
                GUI.enabled = oldEnabled && !busy && (sure || ActionsEnabled && amount > 0 && amount <= (Data == null ? 0 : Data.cap));
                if (GUILayout.Button(busy ? "Отправляем…" : sure ? "Отмена" : "Внести CAP", Hall.button,
                    GUILayout.Width(Cell), GUILayout.Height(37f))) askNext = sure ? -1 : 1;
                GUILayout.Space(12f);
            } finally { GUI.enabled = oldEnabled; }
        }

        /// <summary>
        /// Called by every drawing entry point. It drops a pending confirmation when the shop was
        /// hidden for more than 0.5 s, or on Layout once it is over 10 s old, then stamps lastDraw.
        /// </summary>
        static void Seen() {
            float now = Time.realtimeSinceStartup;
            if (confirm.Length > 0
                && (now - lastDraw > 0.5f || (now - confirmAt > 10f && Event.current.type == EventType.Layout))) confirm = "";
            lastDraw = now;
        }

        /// <summary>
        /// The default ceiling of one million matches CapMost.
        /// </summary>
        static int ParseAmount(string s) { return ParseAmount(s, 1000000); }
        /// <summary>
        /// NumberStyles.None accepts digits only, with no sign, spaces or separators; unparsable or
        /// out-of-range input yields 0, which callers treat as "no amount". Example: "1500" gives
        /// 1500, "-5" or "1,000" give 0.
        /// </summary>
        static int ParseAmount(string s, int most) {
            int n;
            if (!int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out n) || n < 1 || n > most) return 0;
            return n;
        }

        /// <summary>
        /// The card row is shown only when the treasury being viewed belongs to the same clan (id
        /// above 0) as the shop data.
        /// </summary>
        static bool CardsWanted() {
            return !Off && Menu.UiReady && Hall.Ready() && Data != null && Data.inClan && TreasuryGame.Clan() == Data.clan_id
                && Data.clan_id > 0;
        }

        /// <summary>
        /// Runs on Layout only. It applies toggle presses and auto-opens the cards during a
        /// deposit, then sets the bar height that TreasuryListHeight and TreasuryBar use.
        /// </summary>
        static void Decide() {
            if (Event.current.type != EventType.Layout) return;
            cards = CardsWanted();
            float now = Time.realtimeSinceStartup;
            if (openNext != 0) {
                // Whichever card was pressed decides one target state, and both cards then move to
                // it. Example: both closed, CAP toggle pressed, so both open. A card refuses to
                // close while its deposit is being confirmed or sent, or while a KB contribution
                // is waiting.
                bool open = (openNext & 0x1) != 0 ? !capOpen : !kbOpen;
                bool deposit = confirm == "deposit" || Pending != null && pendingKey == "deposit";
                if (capOpen != open && (open || !deposit)) { capOpen = open; capToggledAt = now; if (open) capOpenedAt = now; }
                // Closing the KB card clears its typed amount.
                if (kbOpen != open && (open || !kbWaiting)) { kbOpen = open; kbToggledAt = now; if (open) kbOpenedAt = now; else kbText = ""; }
                // Dropping keyboard focus stops a text field that is about to disappear from
                // keeping focus.
                GUIUtility.keyboardControl = 0;
                openNext = 0;
            }
            bool visible = now - lastDraw <= 0.5f;
            // When a deposit confirmation or request is active while the shop is visible, both
            // cards are forced open so the confirm controls can be seen.
            bool opening = visible && (askNext > 0 || confirm == "deposit" && now - confirmAt <= 10f);
            if (cards && !capOpen && (opening || Pending != null && pendingKey == "deposit")) {
                capOpen = true; capOpenedAt = capToggledAt = now;
                if (!kbOpen) { kbOpen = true; kbOpenedAt = kbToggledAt = now; }
            }
            bar = (capOpen || kbOpen ? Opened : Folded) + 4f;
        }

        /// <summary>
        /// Buttons stay disabled for 0.4 s after a card opens or toggles, so the toggle click does
        /// not also press whatever appears under the pointer.
        /// </summary>
        static bool JustOpened(float at) {
            return Time.realtimeSinceStartup - at < 0.4f;
        }

        /// <summary>
        /// Shrinks the caller's list by the card row's height beyond the stock bar. Example: open
        /// row (100) with stock 300 gives 250; a folded row (40) gives 310, with a floor of 60.
        /// </summary>
        internal static float TreasuryListHeight(float stock) {
            Decide();
            if (!cards) return stock;
            return Mathf.Max(60f, stock - (bar - StockBar));
        }

        internal static bool TreasuryBar() {
            Decide();
            if (!cards) return false;
            Seen();
            Styles c = Menu.ClanStyles;
            // Derived card styles are rebuilt whenever the skin hands out a different label style
            // object.
            if (!ReferenceEquals(cardsFrom, Hall.label)) {
                cardLabel = Plain(Hall.label, TextAnchor.MiddleLeft);
                cardValue = Plain(Hall.value, TextAnchor.MiddleLeft);
                cardRight = Plain(Hall.label, TextAnchor.MiddleRight);
                send = new GUIStyle(Hall.button);
                send.fixedWidth = send.fixedHeight = 0f; send.margin = new RectOffset(); send.contentOffset = Vector2.zero;
                // A fixed size is forced only for dynamic or default fonts, where fontSize can
                // apply.
                if (send.font == null || send.font.dynamic) send.fontSize = Size(Hall.label);
                cardsFrom = Hall.label;
            }
            Rect row = GUILayoutUtility.GetRect(0, bar, GUILayout.ExpandWidth(true), GUILayout.Height(bar));
            if (Event.current.type == EventType.Repaint) LastCards = row;
            // The cards split the width after 20 px outer margins and a 12 px gap. Example: width
            // 600 gives two cards of 274 px.
            float side = Mathf.Floor((row.width - 40f - 12f) / 2f), top = row.y + 4f;
            bool oldEnabled = GUI.enabled;
            try {
                CapCard(new Rect(row.x + 20f, top, side, capOpen ? Opened : Folded), oldEnabled, c);
                KbCard(new Rect(row.xMax - 20f - side, top, side, kbOpen ? Opened : Folded), oldEnabled, c);
            } finally { GUI.enabled = oldEnabled; }
            return true;
        }

        /// <summary>
        /// Effective font size: the style's own size, else the font's size, else 14.
        /// </summary>
        static int Size(GUIStyle s) {
            if (s.fontSize > 0) return s.fontSize;
            return s.font != null && s.font.fontSize > 0 ? s.font.fontSize : 14;
        }

        /// <summary>
        /// Draws a card's frame, caption and value, and its toggle button. A press only records its
        /// bit in openNext; Decide applies it on the next Layout. The toggle is disabled while
        /// locked or within 0.4 s of that card's last toggle.
        /// </summary>
        static void Head(Rect card, string caption, string value, string open, bool isOpen, bool locked,
            int bit, bool oldEnabled, Styles st) {
            GUI.Box(card, GUIContent.none, st.card);
            float left = card.x + 14f, right = card.xMax - 14f;
            Figure(new Rect(left, card.y + 6f, right - left - ToggleWidth - 8f, Line), caption, value);
            GUI.enabled = oldEnabled && !locked && !JustOpened(bit == 1 ? capToggledAt : kbToggledAt);
            if (GUI.Button(new Rect(right - ToggleWidth, card.y + 6f, ToggleWidth, Line), isOpen ? "Свернуть" : open, st.action)) openNext |= bit;
            GUI.enabled = oldEnabled;
        }

        /// <summary>
        /// The width is measured only when the note string instance changes. A note wider than the
        /// line is drawn with a wrapping style in a rectangle 4 px higher and 8 px taller, to fit
        /// two lines.
        /// </summary>
        static void NoteLine(Rect line, string note, int slot) {
            if (!ReferenceEquals(note, measured[slot])) {
                measured[slot] = note;
                wide[slot] = cardLabel.CalcSize(new GUIContent(note)).x > line.width;
            }
            if (!wide[slot]) { GUI.Label(line, note, cardLabel); return; }
            if (noteWrap == null || !ReferenceEquals(noteWrapFrom, Hall.label)) {
                noteWrap = Plain(Hall.label, TextAnchor.MiddleLeft);
                noteWrap.wordWrap = true;
                noteWrapFrom = Hall.label;
            }
            GUI.Label(new Rect(line.x, line.y - 4f, line.width, line.height + 8f), note, noteWrap);
        }

        /// <summary>
        /// Copy of a style with margins, padding, overflow, fixed sizes and offsets removed, so
        /// text sits exactly in the given rectangle, clipped and unwrapped.
        /// </summary>
        static GUIStyle Plain(GUIStyle s, TextAnchor anchor) {
            GUIStyle r = new GUIStyle(s);
            r.fixedWidth = r.fixedHeight = 0f; r.margin = new RectOffset(); r.padding = new RectOffset();
            r.overflow = new RectOffset(); r.contentOffset = Vector2.zero;
            r.alignment = anchor; r.wordWrap = false;
            r.clipping = TextClipping.Clip; r.stretchWidth = r.stretchHeight = false;
            return r;
        }

        /// <summary>
        /// The caption keeps its natural width up to the whole rectangle, and the value gets what
        /// is left after a 5 px gap, never below zero.
        /// </summary>
        static void Figure(Rect r, string caption, string value) {
            float mark = Mathf.Min(r.width, cardLabel.CalcSize(new GUIContent(caption)).x);
            GUI.Label(new Rect(r.x, r.y, mark, r.height), caption, cardLabel);
            GUI.Label(new Rect(r.x + mark + 5f, r.y, Mathf.Max(0f, r.width - mark - 5f), r.height), value, cardValue);
        }

        /// <summary>
        /// Draws 100, 500 and 1000 preset buttons plus "Всё" (all), 50 px apart. "All" writes the
        /// given maximum, capped at 999,999,999, and is disabled when that maximum is not positive.
        /// Presets are not clamped here: the caller's Clamp on the next frame cuts values above the
        /// limit and shows the "more than you have" note.
        /// </summary>
        static string QuickAmounts(float x, float y, string text, int all, bool enabled, Styles st) {
            for (int i = 0; i <= Quick.Length; i++) {
                bool everything = i == Quick.Length;
                GUI.enabled = enabled && (!everything || all > 0);
                if (GUI.Button(new Rect(x + i * 50f, y, 46f, Line), everything ? "Всё" : QuickText[i], st.action))
                    text = (everything ? Math.Min(all, 999999999) : Quick[i]).ToString(CultureInfo.InvariantCulture);
            }
            return text;
        }

        /// <summary>
        /// Card version of Deposit: same confirm flow through askNext and confirm, laid out inside
        /// the CAP card with preset buttons and a note line.
        /// </summary>
        static void CapCard(Rect c, bool oldEnabled, Styles st) {
            if (Event.current.type == EventType.Layout && askNext != 0) {
                confirm = askNext > 0 ? "deposit" : "";
                if (askNext > 0) confirmAt = Time.realtimeSinceStartup;
                askNext = 0;
            }
            int amount = ParseAmount(depositText);
            bool sure = confirm == "deposit";
            bool busy = Pending != null && pendingKey == "deposit";
            // The toggle is locked while a deposit is being confirmed or sent, which matches
            // Decide's refusal to close the card then.
            Head(c, "CAP-фонд:", Amount(Data.fund), "Внести CAP ›", capOpen, sure || busy, 0x1, oldEnabled, st);
            if (!capOpen) return;
            float left = c.x + 14f, right = c.xMax - 14f, y = c.y + Folded;
            if (sure) {
                GUI.enabled = oldEnabled && ActionsEnabled && amount > 0 && amount <= Data.cap
                    && Time.realtimeSinceStartup - confirmAt >= 0.4f;
                if (GUI.Button(new Rect(left, y, 84f, Line), "Да", send)) {
                    Queue("https://game.example/api/game/clan-tasks", "{\"action\":\"deposit\",\"request_id\":\"" + Rid() + "\",\"amount\":" + amount + "}", "deposit");
                    confirm = "deposit"; askNext = -1;
                }
            } else {
                GUI.enabled = oldEnabled && !busy;
                depositText = Clamp(GUI.TextField(new Rect(left, y, 84f, Line), depositText, 8, FieldFit(84f)), CapMost, true);
            }
            // Presets are disabled in confirm mode and while sending, so the confirmed amount
            // cannot change under the question.
            depositText = QuickAmounts(left + 90f, y, depositText, CapMost, oldEnabled && !sure && !busy, st);
            y += Line + 6f;
            // Note priority: confirmation question, a deposit note younger than 6 seconds, then
            // the cached CAP and share summary.
            string note = sure ? "Внести " + Amount(amount) + " CAP?"
                : Time.realtimeSinceStartup - depositNoteAt < 6f && depositNote.Length > 0 ? depositNote : CapNote();
            GUI.enabled = oldEnabled;
            NoteLine(new Rect(left, y, right - left - 118f, Line), note, 0);
            // The main button is also held off for 0.4 s after the card opens, besides the idle
            // and amount checks.
            GUI.enabled = oldEnabled && !busy && !JustOpened(capOpenedAt) && (sure || ActionsEnabled
                && amount > 0 && amount <= (Data == null ? 0 : Data.cap));
            if (GUI.Button(new Rect(right - 110f, y, 110f, Line), busy ? "Отправляем…" : sure ? "Отмена" : "Внести CAP",
                send)) askNext = sure ? -1 : 1;
            GUI.enabled = oldEnabled;
        }

        /// <summary>
        /// The summary string is rebuilt only when CAP, share or tax mode changes, so each frame
        /// does not allocate.
        /// </summary>
        static string CapNote() {
            int share = Share();
            bool taxed = Taxed();
            if (capNote == null || Data.cap != capNoteCap || share != capNoteShare || taxed != capNoteTaxed) {
                capNoteCap = Data.cap; capNoteShare = share; capNoteTaxed = taxed;
                capNote = "Ваш CAP: " + Amount(Data.cap) + (share >= 0 ? (taxed ? " · налог " : " · доля ") + share + "%" : "");
            }
            return capNote;
        }

        /// <summary>
        /// KB contribution card. Sending is handed to TreasuryGame.Add; its result then arrives
        /// asynchronously and KbPump picks it up.
        /// </summary>
        static void KbCard(Rect c, bool oldEnabled, Styles st) {
            float now = Time.realtimeSinceStartup;
            Head(c, "Казна КБ:", Amount(TreasuryGame.Money()), "Внести КБ ›", kbOpen, kbWaiting, 0x2, oldEnabled, st);
            if (!kbOpen) return;
            float left = c.x + 14f, right = c.xMax - 14f, y = c.y + Folded;
            // mine below zero means the player's balance is unknown; the field is then not clamped
            // and the add button has no upper limit.
            int mine = TreasuryGame.Mine();
            GUI.enabled = oldEnabled && !kbWaiting;
            // The field takes 9 characters, and Clamp cuts it to the player's balance.
            kbText = Clamp(GUI.TextField(new Rect(left, y, 84f, Line), kbText, 9, FieldFit(84f)), mine, false);
            kbText = QuickAmounts(left + 90f, y, kbText, mine, oldEnabled && !kbWaiting, st);
            int amount = ParseAmount(kbText, int.MaxValue);
            y += Line + 6f;
            GUI.enabled = oldEnabled;
            if (mine != kbNoteMine) {
                kbNoteMine = mine;
                kbMine = mine >= 0 ? "У вас: " + Amount(mine) + " КБ" : "Взнос в казну клана, КБ";
            }
            // While waiting, the note reads "sending" for the first 5 seconds and "waiting for a
            // reply" after that; otherwise it shows a note younger than 6 seconds, or the balance
            // line.
            NoteLine(new Rect(left, y, right - left - 118f, Line), kbWaiting ? (now - kbSentAt < 5f ? "Отправляем…" : "Ждём ответа…")
                : now - kbAt < 6f ? kbNote : kbMine, 1);
            GUI.enabled = oldEnabled && amount > 0 && !kbWaiting && !JustOpened(kbOpenedAt) && (mine < 0 || amount <= mine);
            if (GUI.Button(new Rect(right - 110f, y, 110f, Line), "Добавить", send)) {
                // A non-empty string from Add is a refusal message to show. Otherwise, the
                // balances before the transfer are saved so KbPump can detect the result when
                // TreasuryGame.Watch returns false.
                string stop = TreasuryGame.Add(Data.clan_id, amount);
                if (stop.Length > 0) { kbNote = stop; kbAt = now; }
                else {
                    kbWaiting = true;
                    kbBefore = mine;
                    kbClanBefore = TreasuryGame.Money();
                    kbAmount = amount; kbSentAt = now;
                    kbText = "";
                    kbWatched = TreasuryGame.Watch();
                }
            }
            GUI.enabled = oldEnabled;
        }

        /// <summary>
        /// Settles a waiting KB contribution once per call. With a watched reply, Answer 1 is
        /// success, 0 is failure, and any other value waits until Sending reports zero. Without
        /// one, success is inferred from balances. Example: kbBefore 5000 and amount 1000 succeed
        /// once Mine drops to 4000 or less. Failing that, the treasury must have grown by the
        /// amount, and after 60 s with nothing sending it gives up.
        /// </summary>
        internal static void KbPump(float now) {
            if (!kbWaiting) return;
            string done = null;
            int answer = TreasuryGame.Answer;
            if (kbWatched) {
                if (answer == 1) done = "Внесено: " + Amount(kbAmount) + " КБ";
                else if (answer == 0) done = "Не прошло";
                else if (TreasuryGame.Sending() == 0) done = "Ответа нет — проверьте казну";
            } else {
                int mine = TreasuryGame.Mine();
                bool banked = kbBefore >= 0 && mine >= 0 ? mine <= kbBefore - kbAmount
                    : TreasuryGame.Money() >= kbClanBefore + kbAmount;
                if (banked) done = "Внесено: " + Amount(kbAmount) + " КБ";
                else if (TreasuryGame.Sending() <= 0 && now - kbSentAt >= 60f)
                    done = "Ответа нет — проверьте казну";
            }
            if (done != null) { kbWaiting = false; kbNote = done; kbAt = now; }
        }

        /// <summary>
        /// Upper limit for CAP deposits: the player's CAP but at most 1,000,000, or -1 (no limit)
        /// before data arrives.
        /// </summary>
        static int CapMost {
            get { return Data == null ? -1 : Math.Min(Data.cap, 1000000); }
        }

        /// <summary>
        /// Returns the text unchanged when it is only digits, has no leading zero, fits the limit
        /// and is under 10 characters. Otherwise it keeps at most 9 digits, dropping leading zeros,
        /// and replaces an over-limit value with the limit (empty when the limit is 0), setting the
        /// "more than you have" note on the CAP or KB side. Example: "012a5" with limit 100 becomes
        /// "125", then "100".
        /// </summary>
        static string Clamp(string text, int most, bool cap) {
            bool plain = true;
            for (int i = 0; i < text.Length && plain; i++) plain = text[i] >= '0' && text[i] <= '9' && (i != 0 || text[i] != '0');
            if (plain && (most < 0 || text.Length == 0 || ParseAmount(text, int.MaxValue) <= most && text.Length < 10)) return text;
            StringBuilder digits = new StringBuilder(10);
            foreach (char c in text) if (c >= '0' && c <= '9' && (digits.Length != 0 || c != '0') && digits.Length < 9) digits.Append(c);
            string s = digits.ToString();
            if (most >= 0 && s.Length > 0 && ParseAmount(s, int.MaxValue) > most) {
                s = most > 0 ? most.ToString(CultureInfo.InvariantCulture) : "";
                float now = Time.realtimeSinceStartup;
                if (cap) { depositNote = "Больше, чем у вас"; depositNoteAt = now; }
                else { kbNote = "Больше, чем у вас"; kbAt = now; }
            }
            return s;
        }

        /// <summary>
        /// Per width, finds the largest font size, starting from the style's size or 16 and going
        /// down to 9, at which "999999999" fits the width and at most Line + 6 px of height. Size 9
        /// is used without a check if nothing larger fits. Results are cached until Hall.field
        /// changes.
        /// </summary>
        static GUIStyle FieldFit(float width) {
            if (!ReferenceEquals(fitsFrom, Hall.field)) { fits.Clear(); fitsFrom = Hall.field; }
            GUIStyle s;
            if (fits.TryGetValue(width, out s)) return s;
            s = new GUIStyle(Hall.field);
            s.clipping = TextClipping.Clip; s.wordWrap = false;
            GUIStyle probe = new GUIStyle(s);
            probe.fixedWidth = probe.fixedHeight = 0f;
            GUIContent widest = new GUIContent("999999999");
            int size = s.fontSize > 0 ? s.fontSize : s.font != null && s.font.fontSize > 0 ? s.font.fontSize : 16;
            while (size > 9) {
                probe.fontSize = size;
                Vector2 got = probe.CalcSize(widest);
                if (got.x <= width && got.y <= Line + 6f) break;
                size--;
            }
            s.fontSize = size;
            fits[width] = s;
            return s;
        }

        /// <summary>
        /// The history decision is made on Layout and kept for the Repaint, so the rows come and go
        /// in whole event pairs.
        /// </summary>
        internal static bool TreasuryRows() {
            if (Off || !Menu.UiReady || !Hall.Ready()) return false;
            if (Event.current.type == EventType.Layout) rowsOn = Hall.RowsReady() && TreasuryHistory.Fresh(Data);
            if (!rowsOn) return false;
            TreasuryHistory.Draw();
            return true;
        }

        /// <summary>
        /// A fresh 32-hex-digit id for each action request.
        /// </summary>
        static string Rid() { return Guid.NewGuid().ToString("N"); }

        /// <summary>
        /// Ids are pasted into hand-built JSON without escaping, so only ASCII letters, digits, '_'
        /// and '-' are allowed, with a length of 1 to 32. Anything else makes the action silently
        /// do nothing.
        /// </summary>
        static bool Safe(string v) {
            foreach (char c in v) if (c >= 128 || !char.IsLetterOrDigit(c) && c != '_' && c != '-') return false;
            return v.Length > 0 && v.Length <= 32;
        }

        /// <summary>
        /// Does nothing unless the shop is idle. It stores the body, URL and key; the next Fetch
        /// sends it because Capture prefers Pending.
        /// </summary>
        static void Queue(string url, string json, string key) {
            if (!ActionsEnabled) return;
            Pending = json; pendingUrl = url; pendingKey = key; Refresh = true; Error = ""; confirm = "";
        }

        /// <summary>
        /// Paying with fragments sends fragments_per_open as the expected price. The expected price
        /// and catalog revision shown to the player travel with the request, and refusals such as
        /// price_changed are handled in Refused. The key tells "assemble" and "open" apart, so only
        /// the pressed button shows its busy label.
        /// </summary>
        static void Open(CaseInfo c, bool fragments) {
            if (!Safe(c.id)) return;
            int price = fragments ? Data.fragments_per_open : c.price;
            Queue(Url,
                "{\"action\":\"open\",\"request_id\":\"" + Rid() + "\",\"case_id\":\"" + c.id + "\",\"pay\":\""
                + (fragments ? "fragments" : "cap") + "\",\"expected_price\":" + price + ",\"expected_rev\":" + Data.rev + "}",
                (fragments ? "assemble:" : "open:") + c.id);
        }

        static void Buy(ShopRow r) {
            if (!Safe(r.id)) return;
            Queue(Url,
                "{\"action\":\"shop\",\"request_id\":\"" + Rid() + "\",\"row_id\":\"" + r.id + "\",\"expected_price\":" + r.price
                + ",\"expected_rev\":" + Data.rev + "}", "shop:" + r.id);
        }

        /// <summary>
        /// Hands over at most 1000 fragments per request; a count below 1 sends nothing.
        /// </summary>
        static void Hand(CaseInfo c, int count) {
            if (!Safe(c.id) || count < 1) return;
            Queue(Url,
                "{\"action\":\"hand\",\"request_id\":\"" + Rid() + "\",\"case_id\":\"" + c.id + "\",\"count\":"
                + Math.Min(count, 1000) + "}", "hand:" + c.id);
        }

        /// <summary>
        /// A state poll is due after 60 s while no share is known or a level-locked row was drawn
        /// in the last 2 s, and after 300 s otherwise.
        /// </summary>
        static bool NeedShare {
            get { return Time.realtimeSinceStartup - shareAt > (CapShare < 0 || Time.realtimeSinceStartup - gateAt < 2f ? 60f : 300f); }
        }

        /// <summary>
        /// What the next fetch sends: the queued action first, then a state poll when one is due
        /// for a clan member, else a plain view request.
        /// </summary>
        internal static string Capture() {
            string sent = Pending;
            if (sent == null && Data != null && Data.inClan && NeedShare) sent = StateRequest;
            return sent ?? ViewRequest;
        }

        /// <summary>
        /// A queued action goes to its own URL. A state poll goes to the same endpoint that
        /// deposits use, and everything else goes to the case endpoint.
        /// </summary>
        internal static string CaptureUrl(string sent) {
            if (!ReferenceEquals(sent, Pending)) return sent == StateRequest ? "https://game.example/api/game/clan-tasks" : Url;
            return pendingUrl;
        }

        /// <summary>
        /// The share from the latest state reply if known, else the clan screen's value, else -1.
        /// </summary>
        static int Share() {
            if (CapShare >= 0) return CapShare;
            return Clan.Data == null || !Clan.Data.inClan ? -1 : Clan.Data.cap_share;
        }

        /// <summary>
        /// Returns 0 when not in a clan and -1 when unknown. Otherwise it takes the newest of three
        /// readings: the case reply, the last state reply and the clan screen data, the latter two
        /// only when they belong to the same clan. Example: case reply level 3 at t=10 and state
        /// level 4 at t=20 give 4; clan data level 5 at t=15 is older, so 4 stays.
        /// </summary>
        static int ClanLevel() {
            if (Data != null && !Data.inClan) return 0;
            int uid = Data != null ? Data.clan_id : 0;
            int level = -1; float at = float.MinValue;
            if (Data != null && Data.clan_level >= 0) { level = Data.clan_level; at = receivedAt; }
            if (clanLevel >= 0 && (uid == 0 || levelClan == uid) && levelAt > at) { level = clanLevel; at = levelAt; }
            ClanState clan = Clan.Data;
            if (clan != null && clan.inClan && (uid == 0 || clan.clan_id == uid) && Clan.ReceivedAt > at) level = clan.level;
            return level;
        }

        /// <summary>
        /// An unknown level never locks a row, and neither does a minimum level of 1 or less.
        /// </summary>
        static bool LevelLow(ShopRow r) {
            int level = ClanLevel();
            return r.min_level > 1 && level >= 0 && level < r.min_level;
        }

        /// <summary>
        /// Before any state reply, tax mode comes from the clan screen data.
        /// </summary>
        static bool Taxed() {
            return CapShare < 0 ? Clan.Data != null && Clan.Data.inClan && Clan.Data.cap_tax >= 0 : capTaxed;
        }

        /// <summary>
        /// The time is stored even for a player without a clan, so NeedShare stops polling; share,
        /// level and balances are updated only for clan members.
        /// </summary>
        internal static void ReceiveState(ClanState s) {
            shareAt = Time.realtimeSinceStartup;
            if (!s.inClan) return;
            CapShare = s.cap_share; capTaxed = s.cap_tax >= 0; clanLevel = s.level;
            levelClan = s.clan_id; levelAt = Time.realtimeSinceStartup;
            if (Data != null) {
                Data.cap = s.cap;
                Data.fund = s.fund;
            }
        }

        /// <summary>
        /// Applies only the reply to the pending action or to a plain view request; replies to
        /// other requests, such as a stale state poll, are dropped.
        /// </summary>
        internal static void Receive(CaseState s, string sent) {
            bool mine = ReferenceEquals(sent, Pending);
            if (!mine && sent != ViewRequest) return;
            bool flip = Data != null && Data.fragments_enabled != s.fragments_enabled;
            Data = s;
            receivedAt = Time.realtimeSinceStartup;
            // Turning fragments on or off changes what Shown filters, so an open contents viewer
            // is rebuilt (or closed if its case vanished). OpenContents clears confirm, so it is
            // put back.
            if (flip && contents != null) {
                CaseInfo g = s.Case(contents.shown.id);
                string keep = confirm;
                if (g != null) OpenContents(g); else contents = null;
                confirm = keep;
            }
            PrefetchFrom(s);
            // A reply to the pending action frees the queue; a successful poll clears only the
            // poll error, leaving other errors in place.
            if (mine) { Pending = null; Error = ""; }
            else if (Error == PollError) Error = "";
            // A reveal starts only for the player's own open request, never for a poll that
            // happens to carry opening data.
            if (s.opened != null) { if (mine) StartReveal(s); }
            if (mine) Granted(s);
            if (mine && s.bought != null) {
                ShopRow bought = null;
                // When several rows share the bought id, the last one wins.
                foreach (ShopRow r in s.shop) if (r.id == s.bought_row) bought = r;
                Notice = (bought != null ? "Куплено: " + RowName(bought) + " · " + Hours(bought.hours) : "Куплено")
                    + (!s.real_rewards && (s.bought_test || s.bought.outcome == "test_only") ? ". " + TestNote : "")
                    + (s.bought.extended ? ". " + Extended(s.bought) : "");
                noticeAt = Time.realtimeSinceStartup;
            }
            if (mine && s.handed > 0) {
                CaseInfo g = s.Case(s.handed_case);
                Notice = "Передано клану: " + s.handed + " " + Fragments(s.handed) + (g != null ? " «" + g.name + "»" : "");
                noticeAt = Time.realtimeSinceStartup;
            }
            // At most one outdated owned emblem triggers a reread per reply.
            foreach (HeraldArm a in s.herald)
                if (a.owned && ArmCatalog.Behind(a.id)) { ArmCatalog.Reread(a.id); break; }
        }

        /// <summary>
        /// Handles only the reply to the pending deposit. It clears the amount, updates CAP, fund,
        /// share and level from the reply, and marks the clan data stale so the fund elsewhere
        /// refreshes.
        /// </summary>
        internal static void ReceiveDeposit(ClanState s, string sent) {
            if (!ReferenceEquals(sent, Pending)) return;
            Pending = null; Error = "";
            depositText = ""; Refresh = true;
            if (Data != null) {
                Data.cap = s.cap;
                if (s.inClan) Data.fund = s.fund;
            }
            if (s.inClan && s.cap_share >= 0) { CapShare = s.cap_share; capTaxed = s.cap_tax >= 0; shareAt = Time.realtimeSinceStartup; }
            if (s.inClan) { clanLevel = s.level; levelClan = s.clan_id; levelAt = Time.realtimeSinceStartup; }
            Notice = "Внесено в CAP-фонд"; depositNote = "Внесено";
            noticeAt = depositNoteAt = Time.realtimeSinceStartup;
            Clan.Stale(0f);
        }

        /// <summary>
        /// Transport failures and error codes without a case reply go through the same mapping.
        /// </summary>
        internal static void Fail(string code, string sent) { Refused(code, sent, null); }

        /// <summary>
        /// Maps a refusal code to a message. A failed poll, when data already exists, only shows
        /// the poll error once and keeps the current view. Failures before the first data, or of
        /// the pending action, show the mapped text.
        /// </summary>
        static void Refused(string code, string sent, CaseState refusal) {
            bool mine = ReferenceEquals(sent, Pending);
            // A failed state poll still counts as a poll attempt for NeedShare.
            if (sent == StateRequest) shareAt = Time.realtimeSinceStartup;
            if (!mine && Data != null) {
                if (Error.Length == 0) Error = PollError;
                return;
            }
            switch (code) {
                case "insufficient_cap": Error = "Не хватает CAP."; break;
                case "insufficient_fund": Error = "В CAP-фонде клана не хватает CAP."; break;
                case "insufficient_fragments": Error = "Не хватает фрагментов."; break;
                case "not_leader": Error = "Это может только глава клана или его заместитель."; break;
                case "not_in_clan": Error = "Вы не состоите в клане."; break;
                case "leaving": Error = "Вы выходите из клана: тратить CAP-фонд нельзя."; break;
                case "catalog_changed": case "price_changed": case "fragments_off": case "no_such_case": case "no_such_row": case "case_off": case "shop_off":
                    Error = "Каталог изменился, список обновлён. Проверьте цену и повторите."; break;
                case "already_permanent": Error = "Этот усилитель уже есть навсегда."; break;
                case "clan_level_low":
                    Error = pendingKey.StartsWith("shop:") ? "Уровень клана мал для этого усилителя." : "Уровень клана мал для этого кейса.";
                    // Forces a new state poll so the displayed level catches up.
                    shareAt = -1000f;
                    break;
                case "clan_level":
                    Error = refusal != null && refusal.need_level > 0 ? "Нужен уровень клана " + refusal.need_level
                        : "Нужен уровень клана повыше";
                    shareAt = -1000f;
                    break;
                case "clan_has_it": {
                    string live = "У клана уже действует этот усилитель";
                    // A suffix is added only when the refusal gives a term: a positive clan_until
                    // without forever shows "до dd.MM". Any other case, 0 or forever for instance,
                    // shows "навсегда" (forever), and clan_until of -2 without forever shows
                    // nothing.
                    Error = live + (refusal != null && (refusal.clan_until != -2 || refusal.clan_forever)
                        ? !refusal.clan_forever && refusal.clan_until > 0 ? " до " + Day(refusal.clan_until) : " навсегда" : "");
                    break;
                }
                case "not_a_clan_case": Error = "Это фрагменты личного кейса."; break;
                case "clan_cases_disabled": case "cases_unavailable": case "temporarily_unavailable":
                    Error = "Кейсы временно недоступны."; break;
                case "rounds_unavailable": Error = "Тестовый сервер не ответил. Повторите позже."; break;
                case "access_denied": Error = "Доступ не подтверждён. Перезайдите через лаунчер."; break;
                case "rate_limited":
                    Error = "Слишком часто. Подождите минуту.";
                    break;
                default: Error = "Не удалось выполнить запрос. Повторите."; break;
            }
            // For these codes the pending body stays queued, with the same request_id, and is
            // resent unchanged by the next fetch; any other code drops it.
            bool retry = code == "network" || code == "temporarily_unavailable" || code == "rate_limited" || code == "rounds_unavailable";
            if (mine && retry)
                Error = "Нет ответа сервера. Повторяем тот же запрос — второго списания не будет.";
            if (mine && pendingKey == "deposit") {
                depositNote = retry ? "Повторяем…" : code == "insufficient_cap" ? "Мало CAP" : "Не вышло";
                depositNoteAt = Time.realtimeSinceStartup;
            }
            if (mine) {
                if (!retry) Pending = null;
                Refresh = true;
            }
        }

        /// <summary>
        /// Coroutine for one request. stale reports whether this fetch was superseded; if so, the
        /// reply is ignored and Busy and the schedule are left alone. The outer finally reports
        /// success or failure to Schedule on every exit path.
        /// </summary>
        internal static IEnumerator Fetch(string credential, Func<bool> stale) {
            string sent = Capture();
            string url = CaptureUrl(sent);
            bool ok = false;
            try {
                WWWForm form = new WWWForm();
                form.AddField("ccid", credential);
                form.AddField("request", sent);
                WWW www = null;
                // A failing constructor counts as a network failure, as does a null request.
                try { www = new WWW(url, form); } catch { }
                if (www == null) { Fail("network", sent); yield break; }
                string body = "";
                float started = Time.realtimeSinceStartup;
                try {
                    while (!www.isDone && Time.realtimeSinceStartup - started < 15f) yield return null;
                    if (www.isDone) {
                        // A failing text read leaves the body empty instead of breaking the
                        // coroutine.
                        try { body = www.text ?? ""; } catch { }
                    }
                } finally { www.Dispose(); }
                if (stale()) yield break;
                // The reply format follows the URL: the deposit and state endpoint returns clan
                // state, and the case endpoint returns case state.
                if (url == "https://game.example/api/game/clan-tasks") {
                    ClanState state = null;
                    // Bodies over 1 MiB are not parsed, and any parse exception leaves state null,
                    // which is reported as a network failure.
                    try { if (body.Length <= 1048576) state = ClanReader.Read(body); } catch { }
                    if (state == null || !state.result) { Fail(state == null ? "network" : state.error, sent); yield break; }
                    if (sent == StateRequest) ReceiveState(state); else ReceiveDeposit(state, sent);
                    ok = true;
                } else {
                    CaseState cases = null;
                    try { if (body.Length <= 1048576) cases = CaseReader.Read(body); } catch { }
                    // Case refusals pass the parsed reply to Refused, so codes like clan_level can
                    // use its details.
                    if (cases == null || !cases.result) { Refused(cases == null ? "network" : cases.error, sent, cases); yield break; }
                    Receive(cases, sent);
                    ok = true;
                }
            } finally {
                if (!stale()) {
                    Busy = false;
                    Schedule.Finish(Time.realtimeSinceStartup, ok);
                }
            }
        }

        /// <summary>
        /// Groups thousands with spaces: 1234567 gives "1 234 567".
        /// </summary>
        internal static string Amount(int value) {
            return value.ToString("N0", CultureInfo.InvariantCulture).Replace(",", " ");
        }

        /// <summary>
        /// Russian plural of "fragment". Numbers ending in 11 to 14 take the genitive plural, and
        /// otherwise the last digit decides: 1 gives "фрагмент", 2 to 4 give "фрагмента", the rest
        /// "фрагментов". Examples: 21 gives "фрагмент", 112 gives "фрагментов", 23 gives
        /// "фрагмента".
        /// </summary>
        static string Fragments(int n) {
            int m = n % 100;
            if (m >= 11 && m <= 14) return "фрагментов";
            return n % 10 == 1 ? "фрагмент" : n % 10 >= 2 && n % 10 <= 4 ? "фрагмента" : "фрагментов";
        }

        /// <summary>
        /// Zero hours means a randomly rolled term. Common terms get fixed labels; anything else is
        /// shown in whole days when at least 24 hours (RareStop is 24), else in hours. Example: 48
        /// gives "2 дн.", 12 gives "12 ч".
        /// </summary>
        internal static string Hours(int h) {
            if (h == 0) return "срок по жребию";
            if (h == 24) return "1 день";
            if (h == 72) return "3 дня";
            if (h == 168) return "7 дней";
            if (h == 336) return "14 дней";
            if (h == 720) return "30 дней";
            int days = h / RareStop;
            return days > 0 ? days + " дн." : h + " ч";
        }

        /// <summary>
        /// Zero days means a permanent item.
        /// </summary>
        static string Days(int d) {
            return d == 0 ? "навсегда" : "на " + d + " дн.";
        }

        /// <summary>
        /// Unix seconds to local "dd.MM"; any conversion error gives an empty string.
        /// </summary>
        internal static string Day(int unix) {
            try {
                DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                DateTime value = epoch.AddSeconds(unix);
                return value.ToLocalTime().ToString("dd.MM", CultureInfo.InvariantCulture);
            } catch (Exception) { return ""; }
        }

        static string Extended(CaseGrant g) {
            if (g.forever) return "Срок продлён: навсегда";
            return g.expires > 0 ? "Срок продлён до " + Day(g.expires) : "Срок продлён";
        }

        /// <summary>
        /// Wrapped text height, rounded up, measured at a width of at least 20 px.
        /// </summary>
        static float H(GUIStyle s, string text, float width) {
            return Mathf.Ceil(s.CalcHeight(new GUIContent(text), Mathf.Max(20f, width)));
        }

        /// <summary>
        /// Text, Press, Picture and Box do nothing while painting is off, which lets Content run
        /// once just to measure.
        /// </summary>
        static void Text(Rect r, string text, GUIStyle s) { if (painting) GUI.Label(r, text, s); }

        static bool Press(Rect r, string text, GUIStyle s) { return painting && GUI.Button(r, text, s); }

        static void Picture(Rect r, Texture t) {
            if (painting && t != null) GUI.DrawTexture(r, t, ScaleMode.ScaleToFit, true);
        }

        /// <summary>
        /// When marked, an accent-coloured 3 px stripe is drawn inside the left edge, and the
        /// previous GUI colour is restored after.
        /// </summary>
        static void Box(Rect r, Styles st, bool marked) {
            if (!painting) return;
            GUI.Box(r, GUIContent.none, st.card);
            if (marked) {
                Color color = GUI.color;
                GUI.color = st.accent.normal.textColor;
                GUI.DrawTexture(new Rect(r.x + 3f, r.y + 8f, 3f, r.height - 16f), Texture2D.whiteTexture);
                GUI.color = color;
            }
        }

        /// <summary>
        /// Accent style recoloured gold, rebuilt only when the accent style object changes.
        /// </summary>
        static GUIStyle Heading(Styles st) {
            if (!ReferenceEquals(headingFrom, st.accent)) {
                heading = new GUIStyle(st.accent);
                heading.normal.textColor = new Color(1f, 0.82f, 0.34f);
                headingFrom = st.accent;
            }
            return heading;
        }

        /// <summary>
        /// An art name beginning with "case" maps to the matching "fragment" art by swapping the
        /// prefix; other names, or no case, give null.
        /// </summary>
        static string FragmentArt(CaseInfo c) {
            return c != null && c.art.StartsWith("case") ? "fragment" + c.art.Substring(4) : null;
        }

        /// <summary>
        /// The reveal takes the whole panel, then the contents viewer, then a loading or retry
        /// message when there is no data. Otherwise the section is drawn in a scroll view.
        /// </summary>
        static void Panel(float width, float height, bool oldEnabled, Styles st) {
            if (reveal != null) {
                painting = true;
                DrawReveal(width, height, oldEnabled, st);
                return;
            }
            if (contents != null) {
                painting = true;
                DrawContents(width, height, oldEnabled, st);
                return;
            }
            if (Data == null) {
                GUI.Label(new Rect(24f, 110f, width - 48f, 60f), Busy ? "Загружаем кейсы…"
                    : Error.Length > 0 ? Error : "Получаем кейсы…", st.empty);
                GUI.enabled = oldEnabled && !Busy;
                if (GUI.Button(new Rect(width / 2f - 95f, 186f, 190f, 32f), "Повторить", st.action)) Refresh = true;
                return;
            }
            float w = width - 18f;
            painting = false;
            // The first pass measures the content height with painting off, so the scroll view
            // knows its content size before the second pass draws the same controls inside it.
            float total = Content(w, oldEnabled, st);
            scroll = GUI.BeginScrollView(new Rect(0f, 0f, width, height), scroll,
                new Rect(0f, 0f, w, Mathf.Max(total, height - 2f)), false, true);
            try {
                painting = true;
                Content(w, oldEnabled, st);
            } finally { painting = false; GUI.EndScrollView(); }
        }

        /// <summary>
        /// Draws one section and returns the y below its last element. It must give the same height
        /// with painting off, so layout math never depends on painting.
        /// </summary>
        static float Content(float width, bool oldEnabled, Styles st) {
            bool clan = Section == 2;
            string header = Section == 3 ? "Гербы клана" : clan ? "CAP-фонд клана: " + (Data.inClan ? Amount(Data.fund) : "—") + " CAP"
                : "Ваш CAP: " + Amount(Data.cap);
            Text(new Rect(12f, 6f, width - 236f, 22f), header, st.number);
            if (Data.test_only && !Data.real_rewards && Section != 3) Text(new Rect(width - 224f, 6f, 212f, 22f), TestNote, st.small);
            // Status priority: error, then a notice younger than 6 seconds, then the section hint.
            string status = Error.Length > 0 ? Error : Time.realtimeSinceStartup - noticeAt < 6f && Notice.Length > 0 ? Notice : Hint();
            // Wrapped status text pushes everything below it down.
            float statusHeight = Mathf.Max(18f, H(st.small, status, width - 24f));
            Text(new Rect(12f, 30f, width - 24f, statusHeight), status, st.small);
            float y = 34f + statusHeight + 6f;
            if (Section == 3) return DrawEmblems(y, width, oldEnabled, st);
            if (clan && !Data.inClan) {
                Text(new Rect(12f, y, width - 24f, 40f), "Клановые кейсы — для участников клана.", st.empty);
                return y + 44f;
            }
            if (clan && Share() >= 0) {
                Text(new Rect(12f, y - 4f, width - 24f, 18f), Taxed()
                    ? "Налог в CAP-фонд: " + Share() + " % — задаёт глава или заместитель во вкладке «Клановые» заданий."
                    : "Доля CAP в фонд: " + Share() + " % — по доле опыта клану, её задаёт глава в настройках клана.", st.small);
                y += 18f;
            }
            List<CaseInfo> mine = new List<CaseInfo>();
            foreach (CaseInfo c in Data.cases) if (c.Clan == clan) mine.Add(c);
            if (mine.Count == 0) {
                Text(new Rect(12f, y, width - 24f, 40f), "Сейчас кейсов нет.", st.empty);
                y += 44f;
            }
            // Cases are laid out in rows of three, 10 px apart.
            for (int i = 0; i < mine.Count; i += 3)
                y = DrawCases(y, width, mine.GetRange(i, Math.Min(3, mine.Count - i)), oldEnabled, st) + 10f;
            List<ShopRow> rows = new List<ShopRow>();
            foreach (ShopRow r in Data.shop) if (r.Clan == clan) rows.Add(r);
            if (rows.Count > 0) {
                Text(new Rect(12f, y + 2f, width - 24f, 22f),
                    clan ? "Клановые усилители за CAP-фонд" : "Усилители за CAP", Heading(st));
                y += 28f;
                foreach (ShopRow r in rows) y = DrawRow(y, width, r, oldEnabled, st) + 4f;
            }
            return y + 6f;
        }

        /// <summary>
        /// A clan leader whose clan uses roles but who currently cannot spend is treated as leaving
        /// the clan.
        /// </summary>
        static bool Leaving {
            get { return Data != null && Data.inClan && Data.leader && Data.roles && !Data.can_spend; }
        }

        /// <summary>
        /// Explains who pays for the current tab, depending on clan membership, leadership, roles,
        /// spending rights and whether fragments are enabled.
        /// </summary>
        static string Hint() {
            if (Section == 3) return !Data.inClan || !Data.leader
                ? "Герб клана ставит глава. Закрытые гербы выпадают из кейса «Геральдика» в «Клановых кейсах»."
                : "Свой герб вы ставите бесплатно. Закрытые гербы выпадают из кейса «Геральдика» в «Клановых кейсах».";
            if (Section == 2) {
                if (Leaving) return "Вы выходите из клана — покупки и назначения недоступны.";
                if (!Data.fragments_enabled) return !Data.can_spend
                    ? !Data.roles ? "Клановые кейсы открывает глава клана из CAP-фонда."
                    : "Клановые кейсы открывает глава клана или его заместитель из CAP-фонда."
                    : "Клановые кейсы открываете вы из CAP-фонда.";
                if (!Data.roles) return !Data.leader
                    ? "Клановые кейсы открывает глава клана из CAP-фонда. Свои фрагменты клановых кейсов передайте клану."
                    : "Клановые кейсы открываете вы из CAP-фонда. Фрагменты клановых кейсов участники передают клану, собирает их глава.";
                return !Data.can_spend
                    ? "Клановые кейсы открывает глава клана или его заместитель из CAP-фонда. Свои фрагменты клановых кейсов передайте клану."
                    : "Клановые кейсы открываете вы из CAP-фонда. Фрагменты клановых кейсов участники передают клану, собираете их вы.";
            }
            return Data.fragments_enabled
                ? "Кейсы открываются за ваш CAP. " + Data.fragments_per_open + " " + Fragments(Data.fragments_per_open) + " кейса — одно бесплатное открытие."
                : "Кейсы открываются за ваш CAP.";
        }

        /// <summary>
        /// All cards in a row share one height: a pity, fragment or hand-over line is reserved on
        /// every card when any card needs it, so the action buttons line up. Example: width 600
        /// gives cards of 184 px (164 inner), and the height grows from 200 by 18, 26 and 26 for
        /// those lines.
        /// </summary>
        static float DrawCases(float y, float width, List<CaseInfo> row, bool oldEnabled, Styles st) {
            float gap = 12f, card = (width - 24f - 2f * gap) / 3f, inner = card - 20f;
            bool hand = false;
            foreach (CaseInfo c in row) hand |= Data.fragments_enabled && c.Clan && Data.Held(c.id) > 0;
            float frag = Data.fragments_enabled ? 26f : 0f;
            bool pity = false;
            foreach (CaseInfo c in row) pity |= c.pity_in > 0;
            float height = 156f + (pity ? 18f : 0f) + frag + (hand ? 26f : 0f) + 6f + 28f + 10f;
            for (int i = 0; i < row.Count; i++) {
                CaseInfo c = row[i];
                Rect box = new Rect(12f + i * (card + gap), y, card, height);
                float x = box.x + 10f, top = y + 8f;
                Box(box, st, false);
                Text(new Rect(x, top, inner, 22f), c.name, st.accent);
                top += 26f;
                Picture(new Rect(x, top, inner, 92f), CaseArt.Get(c.art));
                // An invisible button over the art opens the contents viewer.
                if (painting && GUI.Button(new Rect(x, top, inner, 92f), GUIContent.none, GUIStyle.none)) OpenContents(c);
                Text(new Rect(x, top + 74f, inner, 18f), "Что внутри ›", Right(st.cardSmall));
                top += 96f;
                string key = "open:" + c.id;
                bool sure = confirm == key;
                // After the first press in ActionLine, the price line turns into the question and
                // this "Да" button sends the open; it waits 0.4 s like the other confirmations.
                if (sure) {
                    Text(new Rect(x, top, inner - 70f, 24f), "Открыть за " + Amount(c.price) + " CAP?", st.cardNumber);
                    if (painting) {
                        GUI.enabled = oldEnabled && ActionsEnabled && Time.realtimeSinceStartup - confirmAt >= 0.4f;
                        if (GUI.Button(new Rect(x + inner - 64f, top, 64f, 24f), "Да", st.primary)) Open(c, false);
                        GUI.enabled = oldEnabled;
                    }
                } else Text(new Rect(x, top, inner, 24f), Amount(c.price) + " CAP", st.cardNumber);
                top += 26f;
                if (pity) {
                    if (c.pity_in > 0) PityLine(x, top, inner, c, st);
                    top += 18f;
                }
                if (Data.fragments_enabled) top = FragmentLine(x, top, inner, c, oldEnabled, st);
                if (hand) {
                    if (c.Clan && Data.Held(c.id) > 0) HandLine(x, top, inner, c, oldEnabled, st);
                    top += 26f;
                }
                ActionLine(new Rect(x, box.yMax - 10f - 28f, inner, 28f), c, oldEnabled, st);
            }
            return y + height;
        }

        /// <summary>
        /// Single-slot caches: a call with a different source style replaces the cached copy.
        /// </summary>
        static GUIStyle Right(GUIStyle s) {
            if (!ReferenceEquals(rightFrom, s)) { right = new GUIStyle(s); right.alignment = TextAnchor.UpperRight; rightFrom = s; }
            return right;
        }

        static GUIStyle Centre(GUIStyle s) {
            if (!ReferenceEquals(centreFrom, s)) {
                centre = new GUIStyle(s);
                centre.alignment = TextAnchor.UpperCenter; centre.wordWrap = false; centre.clipping = TextClipping.Clip;
                centreFrom = s;
            }
            return centre;
        }

        /// <summary>
        /// The text is cached on the case and rebuilt only after something clears it. With a pity
        /// threshold, a progress bar shows pity − pity_in of pity. Example: pity 10 and pity_in 3
        /// show 7 of 10.
        /// </summary>
        static void PityLine(float x, float y, float w, CaseInfo c, Styles st) {
            if (c.pityText == null) {
                c.pityText = c.pity > 0 ? "редкая точно через " + c.pity_in : "Редкая точно через: " + c.pity_in;
                c.pityWidth = -1f;
            }
            if (c.pity <= 0) { Text(new Rect(x, y, w, 18f), c.pityText, st.cardSmall); return; }
            if (!painting) return;
            // The label width is measured once, padded by 8 px, and capped at 70 % of the line so
            // the bar keeps room.
            if (c.pityWidth < 0f) c.pityWidth = Mathf.Min(w * 0.7f, Mathf.Ceil(st.cardSmall.CalcSize(new GUIContent(c.pityText)).x) + 8f);
            GUI.Label(new Rect(x, y, c.pityWidth, 18f), c.pityText, st.cardSmall);
            ThinProgress.Draw(new Rect(x + c.pityWidth, y + 1f, w - c.pityWidth, 16f), c.pity - c.pity_in, c.pity);
        }

        /// <summary>
        /// Clan cases count the clan's fragments and personal cases the player's own. The assemble
        /// button appears for personal cases, or for clan cases to players allowed to spend, and
        /// needs at least fragments_per_open held.
        /// </summary>
        static float FragmentLine(float x, float y, float w, CaseInfo c, bool oldEnabled, Styles st) {
            int held = c.Clan ? Data.ClanHeld(c.id) : Data.Held(c.id);
            int need = Data.fragments_per_open;
            Picture(new Rect(x, y, 24f, 24f), CaseArt.Get(FragmentArt(c)));
            Text(new Rect(x + 28f, y + 3f, w - 28f - 80f, 20f), (c.Clan ? "У клана " : "") + held + " из " + need, st.cardSmall);
            if (painting) {
                if (!c.Clan || Data.can_spend) {
                    string key = "assemble:" + c.id;
                    bool busy = Pending != null && pendingKey == key;
                    GUI.enabled = oldEnabled && ActionsEnabled && held >= need;
                    if (GUI.Button(new Rect(x + w - 76f, y, 76f, Line), busy ? "Собираем…" : "Собрать", st.action)) Open(c, true);
                    GUI.enabled = oldEnabled;
                }
            }
            return y + 26f;
        }

        /// <summary>
        /// Offers to give every held fragment of a clan case to the clan, with a yes/no
        /// confirmation sharing the confirm key.
        /// </summary>
        static void HandLine(float x, float y, float w, CaseInfo c, bool oldEnabled, Styles st) {
            int held = Data.Held(c.id);
            string key = "hand:" + c.id;
            bool sure = confirm == key;
            bool busy = Pending != null && pendingKey == key;
            Text(new Rect(x, y + 3f, w - 180f, 20f), sure ? "Отдать " + held + "?" : "У вас: " + held, st.cardSmall);
            if (!painting) return;
            if (sure) {
                GUI.enabled = oldEnabled && ActionsEnabled && Time.realtimeSinceStartup - confirmAt >= 0.4f;
                if (GUI.Button(new Rect(x + w - 176f, y, 48f, Line), "Да", st.primary)) Hand(c, held);
                GUI.enabled = oldEnabled && ActionsEnabled;
                if (GUI.Button(new Rect(x + w - Cell, y, Cell, Line), "Нет", st.action)) confirm = "";
            } else {
                GUI.enabled = oldEnabled && ActionsEnabled;
                if (GUI.Button(new Rect(x + w - Cell, y, Cell, Line), busy ? "Передаём…" : "Передать клану", st.action)) {
                    confirm = key;
                    confirmAt = Time.realtimeSinceStartup;
                }
            }
            GUI.enabled = oldEnabled;
        }

        /// <summary>
        /// Clan cases are paid from the fund and personal ones from the player's CAP. The first
        /// press only arms the confirmation shown in DrawCases; while armed, this button cancels.
        /// </summary>
        static void ActionLine(Rect r, CaseInfo c, bool oldEnabled, Styles st) {
            if (c.Clan && !Data.can_spend) {
                Text(new Rect(r.x, r.y + 5f, r.width, 20f), Leaving ? "Вы выходите из клана" : "Открывает глава клана", st.cardSmall);
                return;
            }
            if (!painting) return;
            string key = "open:" + c.id;
            bool sure = confirm == key;
            bool busy = Pending != null && pendingKey == key;
            int held = c.Clan ? Data.fund : Data.cap;
            if (sure) {
                GUI.enabled = oldEnabled;
                if (GUI.Button(r, "Отмена", st.action)) confirm = "";
            } else {
                GUI.enabled = oldEnabled && ActionsEnabled && held >= c.price;
                if (GUI.Button(r, busy ? "Открываем…" : held >= c.price ? "Открыть · " + Amount(c.price) + " CAP" : "Не хватает CAP",
                    st.primary)) { confirm = key; confirmAt = Time.realtimeSinceStartup; }
            }
            GUI.enabled = oldEnabled;
        }

        static string RowName(ShopRow r) {
            return GameItems.EnhancerName(r.enhancer, r.Clan);
        }

        /// <summary>
        /// One 34 px booster row. Owned rows are dimmed and end at "already permanent". Clan rows
        /// for players who cannot spend show who buys. Level-locked rows show a disabled gate
        /// button, and the rest get buy with a confirmation.
        /// </summary>
        static float DrawRow(float y, float width, ShopRow r, bool oldEnabled, Styles st) {
            Box(new Rect(12f, y, width - 24f, 34f), st, false);
            Color baseColor = GUI.color;
            if (r.owned && painting) GUI.color = new Color(baseColor.r, baseColor.g, baseColor.b, baseColor.a * 0.45f);
            Picture(new Rect(20f, y + 5f, 24f, 24f), GameItems.EnhancerIcon(r.enhancer, r.Clan));
            string name = RowName(r);
            // A row is active while until is later than the estimated server time, which is the
            // server_time from the reply plus the seconds since it arrived.
            if (!r.owned && r.until > Data.server_time + (int)(Time.realtimeSinceStartup - receivedAt) && painting) {
                float reserve = width - 460f;
                // The fitted name and status layout are cached on the row and rebuilt only when
                // the name or the available width changes.
                if (r.measured != name || r.measuredAt != reserve) {
                    r.status = "активен до " + Day(r.until);
                    r.statusWidth = Mathf.Ceil(st.cardSmall.CalcSize(new GUIContent(r.status)).x);
                    r.shownName = Fit(name, st.cardText, reserve - r.statusWidth - 14f);
                    r.measured = name; r.measuredAt = reserve;
                    r.statusX = 52f + Mathf.Ceil(st.cardText.CalcSize(new GUIContent(r.shownName)).x) + 14f;
                }
                GUI.Label(new Rect(52f, y + 8f, reserve - r.statusWidth - 14f, 20f), r.shownName, st.cardText);
                GUI.Label(new Rect(r.statusX, y + 9f, r.statusWidth, 20f), r.status, st.cardSmall);
            } else Text(new Rect(52f, y + 8f, width - 460f, 20f), name, st.cardText);
            if (painting) GUI.color = baseColor;
            if (r.owned) { Text(new Rect(width - 286f, y + 9f, 270f, 20f), "Уже есть навсегда", st.cardSmall); return y + 34f; }
            Text(new Rect(width - 400f, y + 9f, 110f, 20f), Hours(r.hours), st.cardSmall);
            string key = "shop:" + r.id;
            bool sure = confirm == key;
            bool busy = Pending != null && pendingKey == key;
            Text(new Rect(width - 286f, y + 8f, sure ? 90f : 150f, 20f), Amount(r.price) + " CAP", st.cardNumber);
            if (r.Clan && !Data.can_spend) {
                Text(new Rect(width - 176f, y + 9f, 160f, 20f), Leaving ? "Вы выходите из клана" : "Покупает глава клана", st.cardSmall);
                return y + 34f;
            }
            if (!painting) return y + 34f;
            int held = r.Clan ? Data.fund : Data.cap;
            // A locked row drops its own pending confirmation and stamps gateAt, which makes
            // NeedShare poll the clan level every 60 s while it is visible.
            if (LevelLow(r)) {
                if (sure) confirm = "";
                gateAt = Time.realtimeSinceStartup;
                GUI.enabled = false;
                GUI.Button(new Rect(width - 132f, y + 4f, 116f, 26f), r.gate ?? (r.gate = "с " + r.min_level + " ур. клана"), st.primary);
                GUI.enabled = oldEnabled;
                return y + 34f;
            }
            if (sure) {
                GUI.enabled = oldEnabled && ActionsEnabled && Time.realtimeSinceStartup - confirmAt >= 0.4f;
                if (GUI.Button(new Rect(width - 190f, y + 4f, 52f, 26f), "Да", st.primary)) Buy(r);
                GUI.enabled = oldEnabled;
                if (GUI.Button(new Rect(width - 132f, y + 4f, 116f, 26f), "Отмена", st.action)) confirm = "";
            } else {
                GUI.enabled = oldEnabled && ActionsEnabled && held >= r.price;
                if (GUI.Button(new Rect(width - 132f, y + 4f, 116f, 26f), busy ? "Покупаем…" : "Купить", st.primary)) {
                    confirm = key;
                    confirmAt = Time.realtimeSinceStartup;
                }
            }
            GUI.enabled = oldEnabled;
            return y + 34f;
        }

        /// <summary>
        /// Describes one fund history entry; case and shop ids are looked up in the current data,
        /// and unknown kinds fall back to credit or debit by sign.
        /// </summary>
        internal static string MoveText(FundMove m) {
            CaseInfo c = Data.Case(m.what);
            switch (m.kind) {
                case "deposit": return "взнос";
                case "share": return "доля за задание" + TaskTitle(m.what);
                case "case": return c != null ? "кейс «" + c.name + "»" : "открытие кейса";
                case "refund": return c != null ? "возврат за «" + c.name + "»" : "возврат";
                case "shop":
                    foreach (ShopRow r in Data.shop)
                        if (r.id == m.what) { return "покупка: " + RowName(r); }
                    return "покупка";
                default: return m.amount >= 0 ? "начисление" : "списание";
            }
        }

        /// <summary>
        /// Looks the task up among the clan's tasks, then its offers; returns the quoted title with
        /// a leading space, or nothing.
        /// </summary>
        static string TaskTitle(string taskId) {
            if (Clan.Data != null && taskId.Length > 0) {
                foreach (ClanTask t in Clan.Data.tasks)
                    if (t.task_id == taskId) { return " «" + t.title + "»"; }
                foreach (ClanOffer o in Clan.Data.offers)
                    if (o.task_id == taskId) { return " «" + o.title + "»"; }
            }
            return "";
        }

        /// <summary>
        /// Emblem grid in 90 px columns and 118 px rows. Example: width 400 gives (400 − 24 + 10) /
        /// 90 = 4 columns. The current emblem is marked; owned emblems can be set only by the
        /// leader.
        /// </summary>
        static float DrawEmblems(float y, float width, bool oldEnabled, Styles st) {
            if (!Data.inClan) {
                Text(new Rect(12f, y, width - 24f, 40f), "Гербы — для участников клана.", st.empty);
                return y + 44f;
            }
            if (Data.herald.Length == 0) {
                Text(new Rect(12f, y, width - 24f, 40f), "Новых гербов пока нет.", st.empty);
                return y + 44f;
            }
            int columns = Math.Max(1, (int)((width - 24f + 10f) / 90f));
            int current = ArmCatalog.Current();
            for (int i = 0; i < Data.herald.Length; i++) {
                HeraldArm a = Data.herald[i];
                float x = 12 + (i % columns) * 90f, cardY = y + (i / columns) * 118f;
                Box(new Rect(x, cardY, 80f, 68f), st, a.id == current);
                if (painting) {
                    Color color = GUI.color;
                    if (!a.owned) GUI.color = new Color(color.r, color.g, color.b, color.a * 0.35f);
                    Texture icon = EmblemIcon(a.id);
                    if (icon != null) GUI.DrawTexture(new Rect(x + 8f, cardY + 2f, 64f, 64f), icon, ScaleMode.ScaleToFit, true);
                    GUI.color = color;
                }
                Text(new Rect(x, cardY + 70f, 80f, 18f), a.name, st.small);
                Rect action = new Rect(x, cardY + 88f, 80f, 20f);
                if (a.id == current) Text(action, "Сейчас", Heading(st));
                else if (!a.owned) Text(action, "Закрыт", st.small);
                else if (!Data.leader) Text(action, "Есть у клана", st.small);
                else if (painting) {
                    // Setting is disabled while the emblem catalog waits on an earlier request; a
                    // returned message is shown as a notice.
                    GUI.enabled = oldEnabled && !ArmCatalog.Waiting;
                    if (GUI.Button(action, "Поставить", st.action)) {
                        string stop = ArmCatalog.Set(a.id);
                        if (stop.Length > 0) { Notice = stop; noticeAt = Time.realtimeSinceStartup; }
                    }
                    GUI.enabled = oldEnabled;
                }
            }
            int rows = (Data.herald.Length + columns - 1) / columns;
            return y + rows * 118f + 4f;
        }

        /// <summary>
        /// Checks that a catalog row is the reward actually granted. A row with zero hours accepts
        /// any granted term, and the id lists must match in order.
        /// </summary>
        static bool Same(CaseReward row, CaseReward got) {
            if (row.kind != got.kind || row.id != got.id || row.type != got.type || row.amount != got.amount || row.days != got.days
                || row.target != got.target || row.count != got.count) return false;
            if (row.hours != 0 && row.hours != got.hours) return false;
            if (row.ids.Length != got.ids.Length) return false;
            for (int i = 0; i < row.ids.Length; i++) if (row.ids[i] != got.ids[i]) return false;
            return true;
        }

        /// <summary>
        /// Rough value score used to choose the near-miss cells beside the winner and to underline
        /// cells worth 80 or more. Example: a 168-hour booster scores 60, a set adds 5, a chance of
        /// 1 to 500 adds 15, and a rare reward adds 30.
        /// </summary>
        static int Worth(CaseReward w, bool rare) {
            int value;
            switch (w.kind) {
                case "emblem": value = 90; break;
                case "item": value = w.days == 0 ? 85 : w.days >= 30 ? 70 : w.days >= 7 ? 50 : 35; break;
                case "enhancer": case "clan_enhancer": case "enhancer_set": {
                    int worth = w.hours == 0 ? 55 : w.hours >= 720 ? 80 : w.hours >= 336 ? 70 : w.hours >= 168 ? 60
                        : w.hours >= 72 ? 45 : 30;
                    value = worth + (w.kind == "enhancer_set" ? 5 : 0);
                    break;
                }
                case "kb": value = 20 + Math.Min(50, w.amount / 200); break;
                case "exp": value = 15 + Math.Min(45, w.amount / 400); break;
                case "fragment": value = 25; break;
                default: value = 20; break;
            }
            if (w.chance > 0 && w.chance <= 500) value += 15;
            return rare ? value + 30 : value;
        }

        /// <summary>
        /// Builds a reel that lands on rows[at] at index stop. Cells are picked at random from a
        /// seed, so the same seed gives the same reel; a teaser fills a cell with a 1 in 7 chance.
        /// The two most valuable other entries go right after and before the winner, and a final
        /// pass stops neighbours from repeating.
        /// </summary>
        static Shop.Strip MakeStrip(CaseReward[] rows, int at, CaseReward[] teasers, int stop, int seed, bool gold, bool clan) {
            Shop.Strip strip = new Shop.Strip();
            strip.stop = stop;
            strip.gold = gold;
            int basic = rows.Length;
            int count = basic + (teasers != null ? teasers.Length : 0);
            strip.pool = new CaseReward[count];
            strip.titles = new string[count];
            strip.subs = new string[count];
            strip.fitTitles = new string[count];
            strip.fitSubs = new string[count];
            strip.bright = new bool[count];
            strip.icons = new Texture[count];
            strip.asked = new float[count];
            int[] worth = new int[count];
            for (int i = 0; i < count; i++) {
                strip.pool[i] = i < basic ? rows[i] : teasers[i - basic];
                strip.asked[i] = -10f;
                CellParts(strip.pool[i], clan, out strip.titles[i], out strip.subs[i]);
                worth[i] = Worth(strip.pool[i], i >= basic);
                strip.bright[i] = i >= basic || worth[i] >= 80;
            }
            // Masking the sign bit keeps the seed non-negative for System.Random.
            System.Random rng = new System.Random(seed & 0x7fffffff);
            strip.cells = new int[stop + 5];
            for (int i = 0; i < strip.cells.Length; i++) {
                int fill = count > basic && rng.Next(7) == 0 ? basic + rng.Next(count - basic) : rng.Next(basic);
                // Avoids two equal cells in a row; the fallback wraps within the basic rows.
                if (i > 0 && fill == strip.cells[i - 1] && basic > 1) fill = (fill + 1) % basic;
                strip.cells[i] = fill;
            }
            strip.cells[stop] = at;
            int first = -1, second = -1;
            for (int i = 0; i < count; i++)
                if (i != at && !Same(strip.pool[i], rows[at])) {
                    // Keeps the top two entries by worth, skipping the winner and anything equal
                    // to it, so a near miss never looks like the prize.
                    if (first < 0 || worth[i] > worth[first]) { second = first; first = i; }
                    else if (second < 0 || worth[i] > worth[second]) second = i;
                }
            if (first >= 0) {
                strip.cells[stop + 1] = first;
                // With a single candidate, both neighbours of the winner show it.
                strip.cells[stop - 1] = second >= 0 ? second : first;
            }
            // Skipped for two or fewer basic rows, where avoiding both neighbours could loop
            // without a free value; the cells next to the winner are left as chosen.
            for (int i = 1; i < strip.cells.Length && basic > 2; i++) {
                if (i < stop - 1 || i > stop + 1) {
                    int last = strip.cells[i - 1];
                    int ahead = i + 1 < strip.cells.Length ? strip.cells[i + 1] : -1;
                    for (int tries = 0; tries < basic && (strip.cells[i] == last || strip.cells[i] == ahead); tries++)
                        strip.cells[i] = (strip.cells[i] + 1) % basic;
                }
            }
            // The reel stops up to 0.22 of a cell either side of centre.
            strip.offset = (float)(rng.NextDouble() * 0.44 - 0.22);
            return strip;
        }

        /// <summary>
        /// Short two-line cell text for reels and the contents viewer: exp, KB and fragments have
        /// their own forms; named rewards use the name plus their term; the rest take catalog
        /// names.
        /// </summary>
        static void CellParts(CaseReward w, bool clan, out string title, out string sub) {
            sub = "";
            switch (w.kind) {
                case "exp": title = "+" + Amount(w.amount); sub = "опыта"; return;
                case "kb": title = "+" + Amount(w.amount) + " КБ"; sub = clan ? "в казну" : ""; return;
                case "fragment": {
                    CaseInfo c = Data != null ? Data.Case(w.target) : null;
                    title = w.count + " " + Fragments(w.count); sub = c != null ? c.name : w.target;
                    return;
                }
            }
            if (w.name.Length > 0) {
                title = w.name; sub = w.hours > 0 || w.kind.Contains("enhancer") ? Hours(w.hours) : w.kind == "item" ? Days(w.days) : "";
                return;
            }
            switch (w.kind) {
                case "item": title = GameItems.ItemName(w.type, w.id); sub = Days(w.days); break;
                case "enhancer": title = GameItems.EnhancerName(w.id, false); sub = Hours(w.hours); break;
                case "clan_enhancer": title = GameItems.EnhancerName(w.id, true); sub = "клановый · " + Hours(w.hours); break;
                case "enhancer_set": title = "Набор усилителей"; sub = Hours(w.hours); break;
                case "emblem": title = RewardText(w); break;
                default: title = "Награда"; break;
            }
        }

        /// <summary>
        /// Cuts characters from the end and adds an ellipsis until the text fits, measuring each
        /// attempt; if nothing fits, only the ellipsis is returned.
        /// </summary>
        static string Fit(string text, GUIStyle s, float width) {
            if (text.Length == 0 || s.CalcSize(new GUIContent(text)).x <= width) return text;
            for (int i = text.Length - 1; i > 0; i--) {
                string cut = text.Substring(0, i).TrimEnd() + "…";
                if (s.CalcSize(new GUIContent(cut)).x <= width) return cut;
            }
            return "…";
        }

        /// <summary>
        /// With fragments disabled, fragment rewards are dropped except the one at index at, and at
        /// is remapped into the shorter array. Example: [exp, fragment, item] with at 2 gives [exp,
        /// item] with at 1. Passing -1 drops every fragment.
        /// </summary>
        static CaseReward[] Shown(CaseReward[] rows, ref int at) {
            if (Data == null || Data.fragments_enabled) return rows;
            int kept = 0;
            for (int i = 0; i < rows.Length; i++) if (rows[i].kind != "fragment" || i == at) kept++;
            if (kept == rows.Length) return rows;
            CaseReward[] shown = new CaseReward[kept];
            int n = 0, where = -1;
            for (int i = 0; i < rows.Length; i++) if (rows[i].kind != "fragment" || i == at) { if (i == at) where = n; shown[n++] = rows[i]; }
            at = where;
            return shown;
        }

        /// <summary>
        /// Starts the reveal for the player's own open. Reels are built only when the case is
        /// known, the indices are valid, the granted reward equals the catalog entry and more than
        /// one entry remains after filtering; otherwise the simple shake animation is used.
        /// Timeline: the base reel spins 0 to 5.5 s, the rare reel 6.4 to 10 s, and a rare reward
        /// without a reel appears at 5.8 s.
        /// </summary>
        static void StartReveal(CaseState s) {
            contents = null;
            CaseInfo c = s.Case(s.opened.case_id);
            Reveal r = new Reveal();
            r.open = s.opened;
            r.shown = c ?? new CaseInfo();
            if (c == null) r.shown.name = s.opened.case_id;
            reveal = r;
            bool clan = r.shown.Clan;
            unchecked {
                // Seed built from this opening's own fields, so redrawing the same result replays
                // the same reel.
                int hash = s.opened.ordinal * 7919 + s.opened.base_at * 131 + s.opened.rare_at * 17 + s.opened.case_id.Length;
                foreach (char ch in s.opened.case_id) hash = hash * 31 + ch;
                int baseAt = s.opened.base_at, rareAt = s.opened.rare_at, teaserAt = -1;
                CaseReward[] baseRow = c != null && baseAt >= 0 && baseAt < c.basic.Length ? Shown(c.basic, ref baseAt) : null;
                // The catalog check uses the original index into c.basic, while baseAt now points
                // into the filtered array.
                if (baseRow != null && baseRow.Length > 1 && Same(c.basic[s.opened.base_at], s.opened.basic)) {
                    r.baseStrip = MakeStrip(baseRow, baseAt, Shown(c.rare, ref teaserAt), BaseStop, hash, false, clan);
                    r.baseStrip.start = 0f; r.baseStrip.spin = BaseSpin;
                    r.rewardAt = BaseSpin;
                    r.rareAt = BaseSpin;
                    CaseReward[] rareRow = s.opened.rare != null && rareAt >= 0 && rareAt < c.rare.Length ? Shown(c.rare, ref rareAt) : null;
                    if (rareRow != null && rareRow.Length > 1 && Same(c.rare[s.opened.rare_at], s.opened.rare)) {
                        // A different seed keeps the rare reel from mirroring the base reel's
                        // pattern.
                        r.rareStrip = MakeStrip(rareRow, rareAt, null, RareStop, hash ^ 0x5bd1e995, true, clan);
                        r.rareStrip.start = 6.4f;
                        r.rareStrip.spin = RareSpin;
                        r.rareAt = r.rareStrip.start + RareSpin;
                    } else if (s.opened.rare != null) r.rareAt = 5.8f;
                }
            }
            // Without a base reel, the defaults of 0.7 s and 1.4 s still apply.
            r.end = s.opened.rare != null ? r.rareAt : r.rewardAt;
            r.title = "Кейс «" + r.shown.name + "»" + (r.open.pity ? "  ·  редкая награда точно" : "");
            r.cardTexts[0] = RewardText(s.opened.basic);
            if (s.opened.rare != null) r.cardTexts[1] = RewardText(s.opened.rare);
            // Stamping textAt now makes RewardCard wait a full second before its first text
            // refresh.
            r.seen = r.textAt[0] = r.textAt[1] = Time.realtimeSinceStartup;
            bool testOnly = s.opened.test_only, got = false;
            // Builds the notes shown after the reveal: refunds for rewards already owned forever
            // and term extensions. The test-mode note is put first when any grant was test-only
            // and rewards are not real.
            foreach (CaseGrant g in s.opened.granted) {
                if (g.outcome == "test_only") testOnly = true;
                else if (g.refund > 0) r.notes.Add("Уже есть навсегда: вернули " + Amount(g.refund) + " CAP");
                else if (g.extended) { r.notes.Add(Extended(g)); got = true; }
            }
            // The term extension on the opening is shown only if no grant already reported one.
            if (!got && s.opened.term.extended) r.notes.Add(Extended(s.opened.term));
            if (testOnly && !s.real_rewards) r.notes.Insert(0, TestNote);
            // A won emblem the catalog does not know, or cannot pick, forces a catalog refresh.
            foreach (CaseReward w in new CaseReward[] { s.opened.basic, s.opened.rare })
                if (w != null && w.kind == "emblem" && (!ArmCatalog.Has(w.id) || !ArmCatalog.Pickable(w.id)))
                    ArmCatalog.Refresh(true);
        }

        /// <summary>
        /// Marks the account and clan for refresh after a real reward other than fragments, or a
        /// real purchase. An unknown case or row marks both.
        /// </summary>
        static void Granted(CaseState s) {
            if (s.opened != null && !s.opened.test_only) {
                bool wanted = false;
                foreach (CaseReward w in new CaseReward[] { s.opened.basic, s.opened.rare })
                    wanted |= w != null && w.kind != "fragment";
                CaseInfo c = s.Case(s.opened.case_id);
                if (wanted) {
                    accountDue |= c == null || !c.Clan;
                    clanDue |= c == null || c.Clan;
                }
            }
            if (s.bought != null && !s.bought_test && s.bought.outcome != "test_only") {
                ShopRow row = null;
                foreach (ShopRow r in s.shop) if (r.id == s.bought_row) row = r;
                accountDue |= row == null || !row.Clan;
                clanDue |= row == null || row.Clan;
            }
        }

        /// <summary>
        /// Runs only in the lobby. While a reveal is still running and was drawn in the last 0.5 s,
        /// refreshing waits. The account flag clears only when RefreshAccount accepts the request,
        /// so it is retried on the next call.
        /// </summary>
        internal static void Settle(bool lobby) {
            if (!lobby || !accountDue && !clanDue) return;
            Reveal r = reveal;
            if (r != null && r.clock < r.end && Time.realtimeSinceStartup - r.seen < 0.5f) return;
            if (accountDue && Menu.RefreshAccount()) accountDue = false;
            if (clanDue) { clanDue = false; ClanSync.Soon(); Clan.Stale(0f); }
        }

        /// <summary>
        /// Draws the reveal and advances its clock. Several GUI events run per frame, so the clock
        /// moves only on the first event of each new frame, by at most 0.1 s times speed; the very
        /// first frame does not advance. endedAt records when the clock first reached end.
        /// </summary>
        static void DrawReveal(float width, float height, bool oldEnabled, Styles st) {
            Reveal r = reveal;
            r.seen = Time.realtimeSinceStartup;
            bool wanted;
            if (r.frame != Time.frameCount) {
                wanted = r.clock < r.end;
                if (r.frame >= 0) r.clock += Mathf.Min(Time.unscaledDeltaTime, 0.1f) * r.speed;
                r.frame = Time.frameCount;
                if (wanted && r.clock >= r.end) r.endedAt = Time.realtimeSinceStartup;
            }
            float clock = r.clock;
            bool rare = r.open.rare != null;
            Box(new Rect(12f, 4f, width - 24f, height - 8f), st, false);
            Text(new Rect(28f, 12f, width - 56f, 24f), r.title, st.accent);
            if (r.baseStrip != null) {
                Rect strip = new Rect(28f, 40f, width - 56f, StripHeight);
                // Once the rare reel's start time passes, it replaces the base reel; between 5.5
                // and 6.4 s the base reel rests on its result.
                if (r.rareStrip != null && clock >= r.rareStrip.start) DrawStrip(strip, r.rareStrip, clock, st);
                else DrawStrip(strip, r.baseStrip, clock, st);
            } else {
                // The case art shakes with an amplitude that fades from 3 px to zero over
                // RewardAt, then shrinks from 150 to 80 px.
                float rock = clock < RewardAt ? Mathf.Sin(clock * 40f) * 3f * (1f - clock / RewardAt) : 0f;
                float size = clock < RewardAt ? 150f : 80f;
                Picture(new Rect(width / 2f - size / 2f + rock, clock < RewardAt ? 44f : 40f, size, size), CaseArt.Get(r.shown.art));
            }
            // Reward cards are (width − 80) / 2 wide, at most 300 px; with a rare reward the two
            // sit on either side of the centre.
            float gap = Mathf.Min(300f, (width - 80f) / 2f), cardY = 132f;
            if (clock >= r.rewardAt) RewardCard(new Rect(rare ? width / 2f - gap - 10f : width / 2f - gap / 2f, cardY, gap, 104f),
                "Награда", r.open.basic, 0, false, st);
            if (rare) {
                if (clock >= r.rareAt)
                    RewardCard(new Rect(width / 2f + 10f, cardY, gap, 104f), r.open.pity ? "Редкая награда · точно" : "Редкая награда",
                        r.open.rare, 1, true, st);
            }
            float noteY = cardY + 110f;
            if (clock >= r.end) foreach (string note in r.notes) {
                Text(new Rect(28f, noteY, width - 56f, 18f), note, st.cardSmall);
                noteY += 18f;
            }
            if (clock >= r.end) {
                // "Готово" (done) closes the reveal, but only 0.4 s after the end so a skip click
                // does not also close it.
                GUI.enabled = oldEnabled && Time.realtimeSinceStartup - r.endedAt >= 0.4f;
                if (GUI.Button(new Rect(width / 2f - 80f, height - 40f, 160f, 30f), "Готово", st.action)) reveal = null;
            } else if (r.baseStrip == null) {
                GUI.enabled = oldEnabled;
                if (GUI.Button(new Rect(width / 2f - 80f, height - 40f, 160f, 30f), "Пропустить", st.action)) {
                    // Skipping jumps straight to the end, which shows both cards and the notes at
                    // once.
                    r.clock = r.end;
                    r.endedAt = Time.realtimeSinceStartup;
                }
            } else {
                // The speed-up button triples the clock rate once and then stays disabled.
                GUI.enabled = oldEnabled && r.speed < Faster;
                if (GUI.Button(new Rect(width / 2f - 168f, height - 40f, 160f, 30f), "Быстрее", st.action)) r.speed = Faster;
                GUI.enabled = oldEnabled;
                if (GUI.Button(new Rect(width / 2f + 8f, height - 40f, 160f, 30f), "Пропустить", st.action)) {
                    r.clock = r.end;
                    r.endedAt = Time.realtimeSinceStartup;
                }
            }
            GUI.enabled = oldEnabled;
        }

        /// <summary>
        /// Reel position in cells along an ease-out curve from Lead to stop + offset. Example: stop
        /// 40, offset 0, halfway through the spin gives 3 + 37 × (1 − 0.5^2.6) ≈ 33.9.
        /// </summary>
        static float Position(Strip s, float t) {
            float late = Mathf.Clamp01((t - s.start) / s.spin);
            return Lead + (s.stop + s.offset - Lead) * (1f - Mathf.Pow(1f - late, Ease));
        }

        /// <summary>
        /// Seconds since the pointer last crossed a cell boundary, found by inverting Position for
        /// the nearest half-cell mark at or below p − 0.5. Outside the spin, or before the first
        /// boundary, it returns 1, which means no flash.
        /// </summary>
        static float SinceTick(Strip s, float t, float p) {
            float late = (t - s.start) / s.spin;
            if (late <= 0f || late >= 1f) return 1f;
            float ticked = Mathf.Floor(p - 0.5f) + 0.5f;
            if (ticked < Lead) return 1f;
            float done = Mathf.Clamp01((ticked - Lead) / (s.stop + s.offset - Lead));
            return (late - (1f - Mathf.Pow(1f - done, 1f / Ease))) * s.spin;
        }

        static void Frame(Rect r, float thick) {
            GUI.DrawTexture(new Rect(r.x, r.y, r.width, thick), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.x, r.yMax - thick, r.width, thick), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.x, r.y + thick, thick, r.height - 2f * thick), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.x + r.width - thick, r.y + thick, thick, r.height - 2f * thick), Texture2D.whiteTexture);
        }

        /// <summary>
        /// Draws on Repaint only, showing the cells from three before to four after the current
        /// position. Cell i sits at centre + (i − p) × Cell, so position p is always under the
        /// pointer. Icons are requested lazily, at most every Ask seconds per pool entry, and
        /// re-requested while missing or still animating; fitted text is computed once.
        /// </summary>
        static void DrawStrip(Rect strip, Strip s, float t, Styles st) {
            Box(strip, st, false);
            if (!painting || Event.current.type != EventType.Repaint) return;
            float p = Position(s, t), now = Time.realtimeSinceStartup;
            float center = strip.width / 2f - Cell / 2f;
            Color wasColor = GUI.color;
            Color hue = s.gold ? Gold : st.accent.normal.textColor;
            GUIStyle tiny = Centre(st.cardSmall);
            GUI.BeginGroup(strip);
            try {
                int nearest = Mathf.FloorToInt(p);
                for (int i = nearest - 3; i <= nearest + 4; i++) {
                    if (i < 0 || i >= s.cells.Length) continue;
                    float x = center + (i - p) * Cell;
                    if (x > strip.width || x + Cell < 0f) continue;
                    int slot = s.cells[i];
                    if (s.icons[slot] == null || Unsettled(s.pool[slot])) {
                        if (now - s.asked[slot] >= Ask) { s.asked[slot] = now; s.icons[slot] = IconOf(s.pool[slot]); }
                    }
                    Picture(new Rect(x + Cell / 2f - 20f, 6f, 40f, 40f), s.icons[slot]);
                    if (s.fitTitles[slot] == null) {
                        s.fitTitles[slot] = Fit(s.titles[slot], tiny, 114f);
                        s.fitSubs[slot] = Fit(s.subs[slot], tiny, 114f);
                    }
                    GUI.Label(new Rect(x + 5f, 48f, 114f, 18f), s.fitTitles[slot], tiny);
                    if (s.fitSubs[slot].Length > 0)
                        GUI.Label(new Rect(x + 5f, 66f, 114f, 18f), s.fitSubs[slot], tiny);
                    if (s.bright[slot]) {
                        GUI.color = Gold;
                        GUI.DrawTexture(new Rect(x + Cell / 2f - 22f, strip.height - 6f, 44f, 2f), Texture2D.whiteTexture);
                        GUI.color = wasColor;
                    }
                }
                float pulse = SinceTick(s, t, p);
                // The pointer flashes white right after each boundary and returns to the reel
                // colour within 0.08 s.
                GUI.color = pulse < 0.08f ? Color.Lerp(Color.white, hue, pulse / 0.08f) : hue;
                GUI.DrawTexture(new Rect(strip.width / 2f - 40f, 2f, 80f, 2f), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(strip.width / 2f - 40f, strip.height - 4f, 80f, 2f), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(strip.width / 2f - 1f, 0f, 2f, 9f), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(strip.width / 2f - 1f, strip.height - 9f, 2f, 9f), Texture2D.whiteTexture);
                // After the spin, the winning cell is framed. For Pulse seconds, a fill and frame
                // brightness go through two cosine cycles while fading, then the frame stays
                // steady.
                float since = t - (s.start + s.spin);
                if (since >= 0f) {
                    Rect hit = new Rect(center + (s.stop - p) * Cell + 2f, 5f, Cell - 4f, strip.height - 10f);
                    float phase = since / Pulse;
                    if (phase < 1f) {
                        float fade = (0.5f + 0.5f * Mathf.Cos(phase * Mathf.PI * 4f)) * (1f - phase);
                        GUI.color = new Color(hue.r, hue.g, hue.b, 0.22f * fade);
                        GUI.DrawTexture(hit, Texture2D.whiteTexture);
                        GUI.color = new Color(hue.r, hue.g, hue.b, 0.55f + 0.45f * fade);
                    } else GUI.color = new Color(hue.r, hue.g, hue.b, 0.9f);
                    Frame(hit, 2f);
                }
                if (s.gold) {
                    GUI.color = Gold;
                    Frame(new Rect(0f, 0f, strip.width, strip.height), 2f);
                }
                GUI.color = wasColor;
            } finally { GUI.color = wasColor; GUI.EndGroup(); }
        }

        /// <summary>
        /// Draws one reward card. Its icon is re-requested like reel cells. For rewards named from
        /// the item catalog, the text is reread at most once a second on Repaint, in case the
        /// catalog name changed.
        /// </summary>
        static void RewardCard(Rect r, string title, CaseReward w, int slot, bool marked, Styles st) {
            Box(r, st, marked);
            Text(new Rect(r.x + 14f, r.y + 8f, r.width - 28f, 20f), title, marked ? st.accent : st.cardSmall);
            Reveal rev = reveal;
            float now = Time.realtimeSinceStartup;
            if (painting) {
                if (rev.cardIcons[slot] == null || Unsettled(w)) {
                    if (now - rev.cardAsked[slot] >= Ask) { rev.cardAsked[slot] = now; rev.cardIcons[slot] = IconOf(w); }
                }
            }
            if (painting && Event.current.type == EventType.Repaint && Catalogued(w) && now - rev.textAt[slot] >= 1f) {
                rev.textAt[slot] = now;
                string caught = RewardText(w);
                if (caught != rev.cardTexts[slot]) rev.cardTexts[slot] = caught;
            }
            string label = rev.cardTexts[slot];
            Texture icon = rev.cardIcons[slot];
            float left = r.x + 14f + (icon != null ? 72f : 0f);
            Picture(new Rect(r.x + 14f, r.y + 32f, 64f, 64f), icon);
            Text(new Rect(left, r.y + 32f, r.xMax - 14f - left, 64f), label, st.cardText);
        }

        /// <summary>
        /// Rewards without their own name whose text comes from the item catalog.
        /// </summary>
        static bool Catalogued(CaseReward w) {
            return w.name.Length == 0 && (w.kind == "item" || w.kind.Contains("enhancer"));
        }

        /// <summary>
        /// Order of preference: animated icon, then the herald entry's own image, then the catalog
        /// icon.
        /// </summary>
        static Texture EmblemIcon(int id) {
            Texture animated = ArmAnim.Icon(id);
            if (animated != null) return animated;
            if (Data != null) foreach (HeraldArm a in Data.herald)
                if (a.id == id && a.image.Length > 0) {
                    Texture icon = ArmPictures.Get(id, a.image);
                    if (icon != null) return icon;
                    break;
                }
            return ArmCatalog.Icon(id);
        }

        /// <summary>
        /// Emblem icons can keep changing while their animation settles, so callers keep
        /// re-requesting them.
        /// </summary>
        static bool Unsettled(CaseReward w) {
            return w.kind == "emblem" && !ArmAnim.Settled(w.id);
        }

        internal static Texture IconOf(CaseReward w) {
            switch (w.kind) {
                case "fragment": { CaseInfo c = Data != null ? Data.Case(w.target) : null; return CaseArt.Get(FragmentArt(c)); }
                case "emblem": return EmblemIcon(w.id);
                case "enhancer": return GameItems.EnhancerIcon(w.id, false);
                case "clan_enhancer": return GameItems.EnhancerIcon(w.id, true);
                case "enhancer_set": return w.ids.Length > 0 ? GameItems.EnhancerIcon(w.ids[0], false) : null;
                case "item": return GameItems.ItemIcon(w.type, w.id);
                case "kb": return Menu.Coin;
                case "exp": return XpArt.Get();
                default: return null;
            }
        }

        /// <summary>
        /// Full one-line reward text: named rewards use the name plus term, others are built per
        /// kind. KB rewards say they go to the treasury on the clan tab or in a clan case reveal.
        /// </summary>
        internal static string RewardText(CaseReward w) {
            if (w.name.Length > 0 && w.kind != "fragment")
                return w.name + (w.hours > 0 || w.kind.Contains("enhancer") ? " · " + Hours(w.hours)
                    : w.kind == "item" ? " " + Days(w.days) : "");
            switch (w.kind) {
                case "exp": return "+" + Amount(w.amount) + " опыта";
                case "kb": return "+" + Amount(w.amount) + " КБ"
                    + (Section == 2 || reveal != null && reveal.shown.Clan ? " в казну" : "");
                case "item": return GameItems.ItemName(w.type, w.id) + " " + Days(w.days);
                case "enhancer": return GameItems.EnhancerName(w.id, false) + " · " + Hours(w.hours);
                case "clan_enhancer": return "Клановый: " + GameItems.EnhancerName(w.id, true) + " · " + Hours(w.hours);
                case "enhancer_set": {
                    StringBuilder list = new StringBuilder("Набор: ");
                    for (int i = 0; i < w.ids.Length; i++) list.Append(i > 0 ? ", " : "").Append(GameItems.EnhancerName(w.ids[i], false));
                    return list.Append(" · ").Append(Hours(w.hours)).ToString();
                }
                case "fragment": { CaseInfo c = Data != null ? Data.Case(w.target) : null; return w.count + " " + Fragments(w.count) + " «" + (c != null ? c.name : w.target) + "»"; }
                case "emblem": {
                    foreach (HeraldArm a in Data != null ? Data.herald : new HeraldArm[0])
                        if (a.id == w.id) return "Герб «" + a.name + "»";
                    return "Новый герб";
                }
                default: return "Награда";
            }
        }

        /// <summary>
        /// Builds the contents viewer for a case, dropping every fragment reward when fragments are
        /// off, and closes any confirmation. Adds the parenthetical exception to the pity note when
        /// any rare reward is an item of type 1.
        /// </summary>
        static void OpenContents(CaseInfo c) {
            int seen = -1;
            CaseReward[] basic = Shown(c.basic, ref seen), rare = Shown(c.rare, ref seen);
            Contents v = new Contents();
            v.shown = c;
            v.basic = basic.Length;
            v.rows = new CaseReward[basic.Length + rare.Length];
            Array.Copy(basic, v.rows, basic.Length);
            Array.Copy(rare, 0, v.rows, basic.Length, rare.Length);
            int total = v.rows.Length;
            v.titles = new string[total]; v.subs = new string[total];
            v.fitTitles = new string[total]; v.fitSubs = new string[total];
            v.icons = new Texture[total]; v.asked = new float[total];
            for (int i = 0; i < total; i++) {
                CellParts(v.rows[i], c.Clan, out v.titles[i], out v.subs[i]);
                v.asked[i] = -10f;
            }
            v.title = "Кейс «" + c.name + "» — что может выпасть";
            bool oldItem = false;
            foreach (CaseReward w in rare) oldItem |= w.kind == "item" && w.type == 1;
            v.note = c.pity > 0 ? "Обычная награда — всегда, редкая — иногда, каждое " + c.pity + "-е открытие — точно"
                + (oldItem ? " (кроме оружия)" : "") + "."
                : "Каждое открытие даёт одну обычную награду, иногда к ней — редкую.";
            contents = v;
            confirm = "";
        }

        /// <summary>
        /// The close button is handled before the scroll view; everything inside is drawn only on
        /// Repaint, as labels. Example: 5 basic and 3 rare rewards give a content height of 24 + 3
        /// × 46 + 32 + 2 × 46 = 286.
        /// </summary>
        static void DrawContents(float width, float height, bool oldEnabled, Styles st) {
            Contents v = contents;
            Box(new Rect(12f, 4f, width - 24f, height - 8f), st, false);
            Text(new Rect(28f, 12f, width - 56f, 24f), v.title, st.accent);
            Text(new Rect(28f, 36f, width - 56f, 18f), v.note, st.cardSmall);
            GUI.enabled = oldEnabled;
            if (GUI.Button(new Rect(width / 2f - 80f, height - 40f, 160f, 30f), "Закрыть", st.action)) { contents = null; return; }
            Rect panel = new Rect(24f, 60f, width - 48f, height - 60f - 50f);
            float w = panel.width - 18f, column = Mathf.Floor((w - 12f) / 2f);
            int rareCount = v.rows.Length - v.basic;
            float total = 24f + Lines(v.basic) * ContentRow + (rareCount > 0 ? 32f + Lines(rareCount) * ContentRow : 0f);
            v.scroll = GUI.BeginScrollView(panel, v.scroll, new Rect(0f, 0f, w, Mathf.Max(total, panel.height - 2f)), false, true);
            try {
                // Returning inside the try still ends the scroll view through the finally block.
                if (Event.current.type != EventType.Repaint) return;
                if (!ReferenceEquals(rareTagFrom, st.cardSmall)) {
                    rareTag = new GUIStyle(st.cardSmall);
                    rareTag.normal.textColor = new Color(0.62f, 0.42f, 0.02f);
                    rareTag.alignment = TextAnchor.UpperRight;
                    rareTagFrom = st.cardSmall;
                }
                // A new column width invalidates every fitted title, which ContentRows refits
                // lazily.
                if (v.fitWidth != column) {
                    v.fitWidth = column;
                    for (int i = 0; i < v.fitTitles.Length; i++) v.fitTitles[i] = null;
                }
                GUI.Label(new Rect(4f, 0f, w - 8f, 24f), "Обычные награды", st.cardNumber);
                float after = ContentRows(v, 0, v.basic, 24f, column, panel.height, st);
                if (rareCount > 0) {
                    after += 8f;
                    GUI.Label(new Rect(4f, after, w - 8f, 24f), "Редкие награды", st.cardNumber);
                    ContentRows(v, v.basic, v.rows.Length, after + 24f, column, panel.height, st);
                }
            } finally { GUI.EndScrollView(); }
        }

        /// <summary>
        /// Two rewards per line, rounding up: 5 rewards take 3 lines.
        /// </summary>
        static int Lines(int rows) { return (rows + 1) / 2; }

        /// <summary>
        /// Lays the rewards out in two columns and skips rows outside the visible part of the
        /// scroll area. It returns the y below the last line, counted for every row, drawn or not.
        /// </summary>
        static float ContentRows(Contents v, int from, int to, float y, float column, float shown, Styles st) {
            float now = Time.realtimeSinceStartup;
            Color color = GUI.color;
            for (int i = from; i < to; i++) {
                int slot = i - from;
                float x = slot % 2 * (column + 12f), rowY = y + (slot / 2) * ContentRow;
                if (rowY + ContentRow < v.scroll.y || rowY > v.scroll.y + shown) continue;
                bool rare = i >= v.basic;
                if (v.icons[i] == null || Unsettled(v.rows[i])) {
                    if (now - v.asked[i] >= Ask) { v.asked[i] = now; v.icons[i] = IconOf(v.rows[i]); }
                }
                if (v.icons[i] != null) GUI.DrawTexture(new Rect(x + 8f, rowY + 5f, 36f, 36f), v.icons[i], ScaleMode.ScaleToFit, true);
                float textWidth = column - 56f - (rare ? 64f : 4f);
                if (v.fitTitles[i] == null) {
                    v.fitTitles[i] = Fit(v.titles[i], st.cardText, textWidth);
                    v.fitSubs[i] = Fit(v.subs[i], st.cardSmall, column - 56f);
                }
                GUI.Label(new Rect(x + 52f, rowY + 4f, textWidth, 20f), v.fitTitles[i], st.cardText);
                if (v.fitSubs[i].Length > 0)
                    GUI.Label(new Rect(x + 52f, rowY + 24f, column - 56f, 18f), v.fitSubs[i], st.cardSmall);
                if (rare) {
                    GUI.Label(new Rect(x + column - 64f, rowY + 5f, 60f, 18f), "редкое", rareTag);
                    GUI.color = Gold;
                    GUI.DrawTexture(new Rect(x, rowY + 6f, 3f, 34f), Texture2D.whiteTexture);
                }
                GUI.color = new Color(0f, 0f, 0f, 0.12f);
                GUI.DrawTexture(new Rect(x, rowY + 45f, column, 1f), Texture2D.whiteTexture);
                GUI.color = color;
            }
            return y + Lines(to - from) * ContentRow;
        }

        /// <summary>
        /// Queues each emblem reward id from the catalog once, with a 60 s deadline, and resets the
        /// throttle so the first check runs now.
        /// </summary>
        static void PrefetchFrom(CaseState s) {
            float now = Time.realtimeSinceStartup;
            foreach (CaseInfo c in s.cases)
                for (int i = 0; i < 2; i++)
                    foreach (CaseReward w in i == 0 ? c.basic : c.rare)
                        if (w.kind == "emblem" && prefetchSeen.Add(w.id)) {
                            prefetch.Add(w.id); prefetchUntil.Add(now + 60f); prefetchAt = 0f;
                        }
            Prefetch();
        }

        /// <summary>
        /// At most every Ask seconds, asks EmblemIcon for each queued id; an id leaves the queue
        /// once an icon comes back or its deadline passes. Body calls this on Layout, and each case
        /// reply calls it too.
        /// </summary>
        static void Prefetch() {
            float now = Time.realtimeSinceStartup;
            if (prefetch.Count == 0 || now < prefetchAt) return;
            prefetchAt = now + Ask;
            for (int i = prefetch.Count - 1; i >= 0; i--)
                if (now > prefetchUntil[i] || EmblemIcon(prefetch[i]) != null) {
                    prefetch.RemoveAt(i); prefetchUntil.RemoveAt(i);
                }
        }
    }
}
