/*
 * Keeps the last clan-task snapshot from the server in static fields, turns each click into at
 * most one pending JSON write, and draws the whole screen from that snapshot with Unity IMGUI.
 * Fetch captures either the pending write or a plain state poll and posts it. It parses the reply
 * with ClanReader and hands the result to Receive or Fail, which match it to the write by string
 * reference. ContentHeight runs Body with painting off to measure the page, and Draw runs the same
 * Body with painting on, so measured heights and painted positions come from one code path. Every
 * draw helper checks painting, so the measuring pass neither draws nor registers clicks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace SolviRa
{
    // The clan screen: treasury, balance, per-tier rotating offers and the tasks
    // the player's clan has bought. Buying and rerolling take KB out of the CLAN
    // treasury; each admitted member joins a bought task with one button, up to
    // the limit of tasks at once and of joins a day.
    //
    // Nothing is local: each click sends ONE intent — buy, reroll, join, deputy or
    // CAP share — and the server decides. A response that is lost, late
    // or never arrives is repaired by the next snapshot.
    internal static class Clan
    {
        internal const string Url = "https://clan-game.example/api/game/clan-tasks";
        /// <summary>
        /// Set only by a failed background poll while a snapshot exists; Receive compares Error
        /// with it by value and clears it on the next accepted answer.
        /// </summary>
        const string PollError = "Не удалось обновить. Повторим автоматически.";
        /// <summary>
        /// A sentinel stored in Error, not display text; ErrorText turns it into a countdown or an
        /// interim message.
        /// </summary>
        const string Locked = "locked";

        internal static bool Shown;
        /// <summary>
        /// The last accepted snapshot, null before the first answer and after Reset; most drawing
        /// code reads it without a null check once Draw has passed its own check.
        /// </summary>
        internal static ClanState Data;
        /// <summary>
        /// Either display text, the Locked sentinel or empty for no message.
        /// </summary>
        internal static string Error = "";
        /// <summary>
        /// Refresh asks for a new exchange and starts true, so the first exchange happens without a
        /// click; Fetch clears Busy when a non-stale exchange ends.
        /// </summary>
        internal static bool Busy, Refresh = true;
        /// <summary>
        /// The single queued write, as the exact JSON string that was sent; Receive and Fail
        /// identify its answer by reference, so this object must not be rebuilt while it waits.
        /// </summary>
        internal static string Pending;
        /// <summary>
        /// Key of the offer action waiting for Yes, such as "buy:2:1:t17"; empty when no
        /// confirmation is open.
        /// </summary>
        static string confirm = "";
        /// <summary>
        /// Labels the pending write, so only the matching button switches to a sending label.
        /// </summary>
        static string pendingKey = "";
        /// <summary>
        /// confirmAt holds the Yes button back for 0.4 s; lockedAt is when the locked error
        /// arrived; receivedAt is the realtime clock at the last accepted snapshot.
        /// </summary>
        static float confirmAt, lockedAt, receivedAt;
        /// <summary>
        /// Returns other errors unchanged. For the Locked sentinel it shows a countdown when the
        /// snapshot carries a future lock_until, and clears the sentinel once a newer snapshot
        /// without a lock has arrived. Until then it shows an interim message.
        /// </summary>
        static string ErrorText()
        {
            if (Error != Locked) return Error;
            if (Data != null && Data.lock_until > Now()) return "После завершения задания новое участие откроется через " + Left(Data.lock_until) + ".";
            // Clearing Error here means a drawing call can end the locked state; the comparison
            // with lockedAt stops a snapshot older than the error from doing so.
            if (Data != null && receivedAt > lockedAt) { Error = ""; return ""; }
            return "После завершения задания участие на время закрыто. Уточняем, сколько осталось…";
        }
        internal static float ReceivedAt { get { return receivedAt; } }
        /// <summary>
        /// Queue and every write button check this: there must be a snapshot, no pending write and
        /// no exchange in progress.
        /// </summary>
        internal static bool ActionsEnabled { get { return Data != null && Pending == null && !Busy; } }
        /// <summary>
        /// Tracks failures across exchanges: Fail drops a softly failing write once Failures
        /// reaches 3, and Fetch reports each finished exchange to it.
        /// </summary>
        internal static readonly RequestSchedule Schedule = new RequestSchedule();
        /// <summary>
        /// Labels for metric codes; Metric prints an unknown code as it stands.
        /// </summary>
        static readonly Dictionary<string, string> Metrics = new Dictionary<string, string>
        {
            { "hits", "Попадания" }, { "kills", "Убийства" },
            { "headshots", "Убийства в голову" }, { "assists", "Помощь в убийстве" },
            { "close", "Убийства вблизи" }, { "streaks5", "Серии: 5 убийств подряд" },
            { "wins", "Выигранные раунды" }, { "full", "Полные матчи" },
            { "top3", "Раунды в топ-3 своей команды" }, { "top3_wins", "Победы в топ-3 своей команды" },
            { "wins_mates", "Победы с соклановцами" }, { "rounds_kills", "Раунды со многими убийствами" },
            { "rounds_streaks4", "Раунды с сериями по 4" }, { "win_maps", "Победы на разных картах" },
            { "win_run", "Победы подряд" }, { "classes", "Убийства разными классами оружия" },
        };
        /// <summary>
        /// Labels for the weapon class that follows '@' in per-weapon metric codes.
        /// </summary>
        static readonly Dictionary<string, string> Weapons = new Dictionary<string, string>
        {
            { "pistol", "пистолеты" }, { "auto", "автоматы" }, { "launcher", "ракетницы и гранатомёты" },
            { "sniper", "снайперские винтовки" }, { "heavy", "пулемёты и огнемёты" },
            { "shotgun", "дробовики" }, { "melee", "холодное оружие" },
        };
        /// <summary>
        /// Goal label. A code with '@' after its first character is a per-weapon kill goal:
        /// "hs@sniper" gives headshot kills with the sniper label, and any other prefix gives plain
        /// kills. Four metrics with a threshold k above 0 get a sentence containing k, so
        /// rounds_kills with k=3 reads as rounds with kills from 3. Everything else comes from
        /// Metrics or stays raw.
        /// </summary>
        static string Metric(ClanGoal g)
        {
            int cut = g.m.IndexOf('@'); string v;
            if (cut > 0) { string name = g.m.Substring(cut + 1); return (g.m.StartsWith("hs@") ? "Убийства в голову" : "Убийства") + ": " + (Weapons.TryGetValue(name, out v) ? v : name); }
            if (g.k > 0) switch (g.m)
            {
                case "wins_mates": return "Победы, где соклановцев в команде от " + g.k;
                case "rounds_kills": return "Раунды, где убийств от " + g.k;
                case "rounds_streaks4": return "Раунды, где серий по 4 от " + g.k;
                case "classes": return "Классы оружия, каждым от " + g.k + " убийств";
            }
            return Metrics.TryGetValue(g.m, out v) ? v : g.m;
        }
        // Countdowns are measured on the clock of the response that carried them,
        // so a game minimised for a few minutes does not freeze them.
        static int Now() { return (Data == null ? 0 : Data.server_time) + (int)(Time.realtimeSinceStartup - receivedAt); }
        static string Left(int ends)
        {
            // Negative remainders clamp to 0. Example: 90061 s gives "1 д 1 ч" and 3700 s gives "1
            // ч 1 мин"; at a day or more the minutes are dropped.
            int s = Math.Max(0, ends - Now());
            return s >= 86400 ? (s / 86400) + " д " + (s % 86400) / 3600 + " ч" : (s / 3600) + " ч " + (s % 3600) / 60 + " мин";
        }
        // A space between thousands, so large amounts read at a glance.
        static string Amount(int value)
        {
            // Invariant N0 gives "1,234,567" and the replace turns it into "1 234 567"; a negative
            // value keeps its minus sign.
            return value.ToString("N0", CultureInfo.InvariantCulture).Replace(",", " ");
        }
        /// <summary>
        /// The player's own entry for a bought task, matched on clan_task; the first match wins and
        /// null means the player has not joined.
        /// </summary>
        static ClanMine Mine(string clanTask)
        {
            if (Data != null) foreach (ClanMine m in Data.mine) if (m.clan_task == clanTask) return m;
            return null;
        }
        /// <summary>
        /// The first active entry flagged current; DrawTask marks its card and shows other active
        /// entries as paused behind it.
        /// </summary>
        static ClanMine CurrentMine()
        {
            if (Data != null) foreach (ClanMine m in Data.mine) if (m.current && m.state == "active") return m;
            return null;
        }
        static string TierOf(string clanTask)
        {
            // The tier label up to its first space, so tier 2 gives "II"; a task id not in tasks
            // gives an empty string.
            if (Data != null) foreach (ClanTask t in Data.tasks) if (t.clan_task == clanTask) return Tiers[t.tier].Split(' ')[0];
            return "";
        }
        static int ActiveMine()
        {
            int active = 0;
            // DrawTask compares this count with max_active to enable Join.
            if (Data != null) foreach (ClanMine m in Data.mine) if (m.state == "active") active++;
            return active;
        }
        /// <summary>
        /// Indexed directly by tier number 1..4, with an empty entry at 0.
        /// </summary>
        static readonly string[] Tiers = { "", "I — лёгкие", "II — средние", "III — сложные", "IV — тяжёлые" };

        internal static void Reset()
        {
            // Pending is dropped along with the snapshot, and Refresh makes the next exchange a
            // fresh state load.
            Data = null; Pending = null; Error = ""; confirm = ""; Busy = false; Refresh = true;
            Schedule.Reset();
        }
        static bool Safe(string v)
        {
            // IDs are spliced into hand-built JSON, so only ASCII letters and digits plus ':', '-'
            // and '_' pass. The c >= 128 test rejects non-ASCII letters that IsLetterOrDigit
            // accepts, so quotes, backslashes and spaces never reach the request. An empty or
            // over-80-character id also fails, and the click then does nothing.
            foreach (char c in v) if (!char.IsLetterOrDigit(c) || c >= 128) { if (c != ':' && c != '-' && c != '_') return false; }
            return v.Length > 0 && v.Length <= 80;
        }
        // Only ONE write is held at a time. No other write is queued until this
        // one is answered: the server is the order-maker, and writes that raced
        // each other could spend twice on something the client was showing as
        // bought. While it waits, every exchange carries it again.
        static void Queue(string json, string key)
        {
            // A click while a write waits or an exchange runs is dropped, not queued. Setting
            // Refresh starts an exchange that carries the write, and clearing confirm closes any
            // open Yes/No.
            if (!ActionsEnabled) return;
            Pending = json; pendingKey = key; Refresh = true; Error = ""; confirm = "";
        }
        /// <summary>
        /// A new 32-hex-digit id per queued write; because the pending string is resent unchanged,
        /// every retry carries the same id.
        /// </summary>
        static string Rid() { return Guid.NewGuid().ToString("N"); }
        static void Buy(string action, ClanOffer o, int price)
        {
            if (!Safe(o.task_id)) return;
            // The price the player confirmed travels as expected_price; a changed price or offer
            // comes back as an error that Fail shows as "offers changed", and it refreshes the
            // list.
            Queue("{\"action\":\"" + action + "\",\"request_id\":\"" + Rid() + "\",\"tier\":" + o.tier + ",\"slot\":" + o.slot + ",\"task_id\":\"" + o.task_id + "\",\"expected_price\":" + price + "}", action + ":" + Key(o));
        }
        /// <summary>
        /// Example: tier 3, slot 0, task t17 gives "3:0:t17"; DrawOffers and OfferActions use it to
        /// match confirm and pendingKey.
        /// </summary>
        static string Key(ClanOffer o) { return o.tier + ":" + o.slot + ":" + o.task_id; }
        /// <summary>
        /// Russian genitive after "после": 1, 21 and 101 take "дня", while 11, 7 and 25 take
        /// "дней".
        /// </summary>
        static string Days(int n) { return n + (n % 10 == 1 && n % 100 != 11 ? " дня" : " дней"); }
        static void Join(ClanTask t)
        {
            if (!Safe(t.clan_task)) return;
            Queue("{\"action\":\"join\",\"request_id\":\"" + Rid() + "\",\"clan_task\":\"" + t.clan_task + "\"}", "join:" + t.clan_task);
        }
        static void Deputy(int uid, bool on)
        {
            // A non-positive uid sends nothing; the uid is formatted with the invariant culture so
            // no locale separator enters the JSON.
            if (uid <= 0) return;
            Queue("{\"action\":\"deputy\",\"request_id\":\"" + Rid() + "\",\"uid\":" + uid.ToString(CultureInfo.InvariantCulture) + ",\"deputy\":" + (on ? "true" : "false") + "}", "deputy:" + uid);
        }
        static void Tax(int percent)
        {
            // All CAP-share writes share the key "tax", so either step button shows the waiting
            // mark while one is in flight.
            Queue("{\"action\":\"cap_tax\",\"request_id\":\"" + Rid() + "\",\"percent\":" + percent.ToString(CultureInfo.InvariantCulture) + "}", "tax");
        }
        // -1 means “no data” and must not read as a zero allowance that would
        // lock an admitted player out.
        static bool JoinsLeft { get { return Data.max_joins_per_day < 0 || Data.joins_today < 0 || Data.joins_today < Data.max_joins_per_day; } }

        // Asks again when there is nothing to show or the last answer is older
        // than the given number of seconds.
        internal static void Stale(float seconds)
        {
            // Example: Stale(30) with the last answer 45 s old sets Refresh, and so does any call
            // while no snapshot exists.
            if (Data == null || Time.realtimeSinceStartup - receivedAt > seconds) Refresh = true;
        }
        // The captured string is compared by reference when its answer arrives,
        // so only the write that was actually sent can be cleared by it.
        internal static string Capture()
        {
            // Returns Pending itself, not a copy, so the reference that Fetch sends is the one
            // Receive and Fail later compare.
            return Pending ?? "{\"action\":\"state\"}";
        }
        internal static void Receive(ClanState s, string sent)
        {
            // Only the write that was actually captured may empty the single
            // pending slot. Late answers of a poll or a write abandoned by a
            // reload may not wipe a write that is still in flight either.
            if (sent != "{\"action\":\"state\"}" && !ReferenceEquals(sent, Pending)) return;
            // Now() restarts from this snapshot's server_time.
            Data = s; receivedAt = Time.realtimeSinceStartup;
            ClanSync.Treasury(s);
            // The captured write's answer clears it and any error; a poll answer clears only the
            // poll error, so a write error stays on screen.
            if (ReferenceEquals(sent, Pending)) { Pending = null; Error = ""; }
            else if (Error == PollError) Error = "";
        }
        internal static void Fail(string code, string sent)
        {
            // A write is recognised by reference; anything else is a poll, including a write that
            // Reset or a soft-failure drop already abandoned.
            bool write = ReferenceEquals(sent, Pending);
            if (!write && Data != null)
            {
                // A background refresh keeps the last picture; only a load with
                // nothing to show says the data did not come.
                if (Error.Length == 0) Error = PollError;
                return;
            }
            switch (code)
            {
                case "insufficient_treasury": Error = "В казне клана не хватает КБ."; break;
                case "not_leader": Error = "Это может только глава клана или его заместитель."; break;
                // With no snapshot limit the text falls back to 2; the same fallback pattern
                // applies to deputies, admission days and active tasks below.
                case "daily_limit": Error = "Сегодня больше участий нельзя: не больше " + (Data != null && Data.max_joins_per_day >= 0 ? Data.max_joins_per_day : 2) + " в день."; break;
                case "invalid_tax": Error = "Такой процент отчислений выбрать нельзя."; break;
                case "invalid_target": Error = "Себя назначить заместителем нельзя."; break;
                case "not_a_member": Error = "Этого игрока нет в клане."; break;
                case "too_many_deputies": Error = "Заместителей не больше " + (Data != null && Data.max_deputies >= 0 ? Data.max_deputies : 2) + "."; break;
                case "fragments_off": Error = "Фрагменты сейчас выключены."; break;
                case "not_in_clan": Error = "Вы не состоите в клане."; break;
                case "leaving": Error = "Вы выходите из клана: тратить казну нельзя."; break;
                case "not_admitted": Error = "Участвовать можно после " + Days(Data != null ? Data.admission_days : 7) + " в клане и вклада опыта в клан."; break;
                // The sentinel and its time let ErrorText wait for a snapshot newer than this
                // error that carries lock_until.
                case Locked: Error = Locked; lockedAt = Time.realtimeSinceStartup; break;
                case "too_many_active": Error = "Можно участвовать не больше чем в " + (Data != null ? Data.max_active : 2) + " заданиях сразу."; break;
                case "no_free_slot": Error = "Все места в задании заняты."; break;
                case "already_joined": Error = "Вы уже участвуете в этом задании."; break;
                case "already_bought": Error = "Это задание уже куплено."; break;
                case "task_ended": Error = "Срок задания закончился."; break;
                // All three mean the offer list on screen is out of date; the Refresh set below
                // fetches a new one.
                case "offer_changed": case "price_changed": case "no_such_task": Error = "Предложения изменились. Обновляем список."; break;
                case "nothing_to_draw": Error = "Нет задания для замены. КБ не списаны."; break;
                case "unapproved": Error = "Настройки заданий Test ещё не утверждены: покупка и замена закрыты."; break;
                case "clan_tasks_disabled": case "clan_tasks_unavailable": case "temporarily_unavailable": Error = "Клановые задания временно недоступны."; break;
                case "rounds_unavailable": Error = "Тестовый сервер не ответил. Повторите позже."; break;
                case "access_denied": Error = "Доступ не подтверждён. Перезайдите через лаунчер."; break;
                case "rate_limited": Error = "Слишком часто. Подождите минуту."; break;
                default: Error = "Не удалось выполнить запрос. Повторите."; break;
            }
            // Soft codes are transient: such a write stays pending and is resent with the same
            // request until Schedule.Failures reaches 3. Any other code drops it at once.
            bool soft = code == "network" || code == "temporarily_unavailable" || code == "rate_limited" || code == "rounds_unavailable";
            if (write)
            {
                // Example: a network failure at Failures 1 keeps the write for another attempt,
                // while insufficient_treasury drops it immediately; either way Refresh asks for a
                // snapshot that shows the real outcome.
                if (!soft || Schedule.Failures >= 3) Pending = null;
                Refresh = true;
            }
        }

        /// <summary>
        /// When GameLook.Word returns true its value decides the theme; otherwise the snapshot's
        /// theme field does.
        /// </summary>
        static bool Halloween { get { bool h; return GameLook.Word(out h) ? h : Data != null && Data.theme == "halloween"; } }
        /// <summary>
        /// False during the measuring pass; every helper below returns early or returns false while
        /// it is false.
        /// </summary>
        static bool painting;
        /// <summary>
        /// Derived styles cached with the source style they were built from, and rebuilt only when
        /// a different style object arrives.
        /// </summary>
        static GUIStyle heading, headingFrom, accentNumber, accentFrom, noteFrom;
        static float noteWidth;
        static GUIStyle Heading(Styles st)
        {
            // Reference comparison: a new Styles instance gets a fresh copy with the gold text
            // colour, while the same instance reuses the cache.
            if (!ReferenceEquals(headingFrom, st.accent)) { heading = new GUIStyle(st.accent); heading.normal.textColor = new Color(1f, 0.82f, 0.34f); headingFrom = st.accent; }
            return heading;
        }
        static GUIStyle Accent(Styles st)
        {
            // The card number style in the accent colour, used for the status of the task
            // currently in progress.
            if (!ReferenceEquals(accentFrom, st.cardNumber)) { accentNumber = new GUIStyle(st.cardNumber); accentNumber.normal.textColor = st.accent.normal.textColor; accentFrom = st.cardNumber; }
            return accentNumber;
        }
        /// <summary>
        /// Wrapped text height at the given width, with the width floored at 20 and the result
        /// rounded up to a whole pixel.
        /// </summary>
        static float H(GUIStyle s, string text, float width) { return Mathf.Ceil(s.CalcHeight(new GUIContent(text), Mathf.Max(20f, width))); }
        static void Text(Rect r, string text, GUIStyle s) { if (painting) GUI.Label(r, text, s); }
        /// <summary>
        /// Returns false while measuring, so a measuring pass can never fire a click; the primary
        /// flag plays no part in the result.
        /// </summary>
        static bool Press(Rect r, string text, GUIStyle s, bool primary) { return painting && GUI.Button(r, text, s); }
        static void Stripe(Rect r, Color c)
        {
            if (!painting) return;
            // GUI.color is restored so controls drawn after the stripe are not tinted.
            Color old = GUI.color; GUI.color = c; GUI.DrawTexture(r, Texture2D.whiteTexture); GUI.color = old;
        }
        // Halloween illustration by name, mirrored or scaled to fit.
        static void Art(Rect r, string name, bool mirrored)
        {
            // Draws nothing outside the theme or when the texture is not available; the mirrored
            // path flips horizontally through a negative-width texture rectangle and stretches to
            // the rectangle instead of fitting.
            if (!painting || !Halloween) return;
            Texture2D pic = HalloweenArt.Get(name);
            if (pic == null) return;
            if (mirrored) GUI.DrawTextureWithTexCoords(r, pic, new Rect(1f, 0f, -1f, 1f));
            else GUI.DrawTexture(r, pic, ScaleMode.ScaleToFit, true);
        }
        // A card box; a marked card gets an accent stripe along its left edge.
        static void Card(Rect r, Styles st, bool marked)
        {
            if (!painting) return;
            GUI.Box(r, GUIContent.none, st.card);
            // The stripe is inset 8 px at the top and bottom and sits 3 px in from the left edge.
            if (marked) Stripe(new Rect(r.x + 3f, r.y + 8f, 3f, r.height - 16f), st.accent.normal.textColor);
        }
        // bats sit above the end of the heading; other art is a small icon
        // next to it.
        static float Heading(float y, float width, string text, Styles st, string art)
        {
            GUIStyle h = Heading(st);
            Text(new Rect(12f, y, width - 24f, 22f), text, h);
            if (art != null)
            {
                // The text starts at 12, so 16 plus its width places the art 4 px past the end of
                // the heading.
                float ink = 16f + h.CalcSize(new GUIContent(text)).x;
                Art(art == "bats" ? new Rect(ink, y - 12f, 100f, 34f) : new Rect(ink, y - 11f, 36f, 36f), art, false);
            }
            // Each heading takes a fixed 30 px whether it wraps or not.
            return y + 30f;
        }
        /// <summary>
        /// Same ending rule as Days: 1 and 21 take the singular, and 11 does not.
        /// </summary>
        static string People(int n) { return n % 10 == 1 && n % 100 != 11 ? "участника" : "участников"; }
        static string Places(ClanTask t)
        {
            // Unlisted tasks show only the occupancy; listed ones also count members whose state
            // is done.
            if (!t.listed) return "Выполняют: " + t.participants + " из " + t.slots;
            int finished = 0; foreach (ClanMember m in t.members) if (m.state == "done") finished++;
            return "Выполняют: " + t.participants + " из " + t.slots + "  ·  Выполнили: " + finished;
        }
        const string RoundNote = "Прогресс засчитывается в конце раунда";
        // An unapproved task shows no CAP, unless this player's share was
        // finished and paid with approval.
        static string Reward(ClanTask t, ClanMine mine)
        {
            // Example: an unapproved task whose player share is done and paid with approval shows
            // its CAP; any other unapproved case, including no entry for the player, shows no CAP.
            bool unapproved = t.unapproved && (mine == null || mine.state != "done" || mine.unapproved);
            return "Награда: " + (unapproved ? "без CAP" : Amount(t.cap) + " CAP");
        }
        // Rounds are counted and credited only at a round's end; the balance
        // does not move while one is still going.
        static float StatsHeight(string places, float width, Styles st)
        {
            // The note stays on the places line when both fit; otherwise it goes
            // on a second line below.
            if (!ReferenceEquals(noteFrom, st.cardSmall)) { noteFrom = st.cardSmall; noteWidth = Mathf.Ceil(st.cardSmall.CalcSize(new GUIContent(RoundNote)).x); }
            // Example at width 600: places text of 300 px + 16 gap + note of 250 px = 566, which
            // fits, giving 18; a wider places text gives 36 and puts the note on a second line.
            return st.cardSmall.CalcSize(new GUIContent(places)).x + 16f + noteWidth <= width ? 18f : 36f;
        }
        internal static float ContentHeight(float width, Styles st)
        {
            // The empty and not-in-clan screens are fixed layouts, so only the full page is
            // measured.
            if (Data == null || !Data.inClan) return 300f;
            // Body then only adds up heights, with no controls and no clicks.
            painting = false;
            return Body(width, GUI.enabled, st);
        }
        internal static void Draw(float width, bool oldEnabled, Styles st)
        {
            if (Data == null)
            {
                // Loading text while busy; otherwise the error (which may be the poll or locked
                // text) or a waiting message.
                GUI.Label(new Rect(24f, 120f, width - 48f, 60f), Busy ? "Загружаем клановые задания…" : (ErrorText().Length > 0 ? ErrorText() : "Получаем клановые задания…"), st.empty);
                // The Retry button only sets Refresh and stays disabled while an exchange runs.
                GUI.enabled = oldEnabled && !Busy;
                if (GUI.Button(new Rect(width / 2f - 95f, 196f, 190f, 32f), "Повторить", st.action)) Refresh = true;
                return;
            }
            if (!Data.inClan)
            {
                GUI.Label(new Rect(24f, 110f, width - 48f, 80f), "Клановые задания доступны участникам клана. Вступите в клан или создайте свой.", st.empty);
                return;
            }
            // The finally resets painting and GUI.enabled even if drawing throws, so the next
            // ContentHeight call measures without painting.
            painting = true;
            try { Body(width, oldEnabled, st); }
            finally { painting = false; GUI.enabled = oldEnabled; }
        }

        /// <summary>
        /// Lays the page out top-down, with each section taking y and returning the next free y.
        /// The return value is the content height that ContentHeight reports.
        /// </summary>
        static float Body(float width, bool oldEnabled, Styles st)
        {
            Art(new Rect(width - 92f, 0f, 92f, 92f), "web", true);
            Text(new Rect(12f, 6f, width - 236f, 22f), "Казна клана: " + Amount(Data.treasury) + " КБ  ·  уровень " + Data.level, st.number);
            Text(new Rect(width - 210f, 6f, 198f, 22f), "Ваш CAP: " + Amount(Data.cap), st.number);
            // Status priority: error, leaving, not admitted, join lock, leader, deputy (a
            // non-leader who can spend), then ordinary member.
            string note = ErrorText();
            string status = note.Length > 0 ? note : (Leaving ? "Вы выходите из клана — покупки и назначения недоступны."
                : (!Data.admitted ? "Участие — после " + Days(Data.admission_days) + " в клане и " + Amount(Data.admission_exp) + " опыта, внесённого в клан (" + Amount(Data.clan_exp_now) + ")."
                : (Data.lock_until > Now() ? "Новое участие откроется через " + Left(Data.lock_until) + "." : (Data.role == "leader" ? "Вы глава клана: задания покупаются и заменяются из казны."
                : (Data.can_spend ? "Вы заместитель главы: задания покупаются и заменяются из казны." : "Задания покупает глава клана, участвуют все допущенные.")))));
            // The status wraps in the column left of the CAP and Refresh block and is at least 20
            // px high.
            float noteHeight = Mathf.Max(20f, H(st.small, status, width - 236f));
            Text(new Rect(12f, 30f, width - 236f, noteHeight), status, st.small);
            if (painting)
            {
                // The Refresh button stays off while a write waits, because every exchange already
                // carries that write.
                GUI.enabled = oldEnabled && !Busy && Pending == null;
                if (GUI.Button(new Rect(width - 210f, 32f, 198f, 26f), Pending != null ? "Отправляем…" : "Обновить", st.action)) Refresh = true;
                GUI.enabled = oldEnabled;
            }
            // Sections start at 70 at least, or lower if the status wrapped.
            float y = Mathf.Max(70f, 30f + noteHeight + 8f);
            y = DrawRoles(y, width, oldEnabled, st);
            y = Heading(y, width, "Задания клана", st, "bats");
            if (Data.tasks.Length == 0) y = DrawEmpty(y, width, st);
            // An 8 px gap follows each task card.
            foreach (ClanTask t in Data.tasks) y = DrawTask(y, width, t, oldEnabled, st) + 8f;

            y = Heading(y + 8f, width, Data.can_spend ? "Предложения — купите из казны" : "Предложения на эти дни", st, "ghost");
            // For each tier 1..4, at most three offers are taken in snapshot order and empty tiers
            // are skipped; the countdown uses the first offer's period_ends.
            for (int tier = 1; tier <= 4; tier++)
            {
                List<ClanOffer> row = new List<ClanOffer>();
                foreach (ClanOffer o in Data.offers) if (o.tier == tier && row.Count < 3) row.Add(o);
                if (row.Count == 0) continue;
                Text(new Rect(12f, y, width - 24f, 20f), "Ступень " + Tiers[tier] + "  ·  обновится через " + Left(row[0].period_ends), st.small);
                y = DrawOffers(y + 22f, width, row, oldEnabled, st) + 12f;
            }
            // The recent-results list appears only when the snapshot has entries.
            if (Data.done.Length > 0) y = DrawDone(y + 4f, width, st);
            return y + 4f;
        }
        // A leader who may not spend the treasury is leaving the clan.
        static bool Leaving { get { return Data.role == "leader" && !Data.can_spend; } }

        // Joins today, the CAP fund share and the deputy list each show only
        // when the server sent them; -1 means “not sent”, never a fake zero.
        static bool picking;
        // Tasks whose member list is expanded.
        static readonly HashSet<string> shownMembers = new HashSet<string>();
        static float DrawRoles(float y, float width, bool oldEnabled, Styles st)
        {
            // The counter needs a positive daily maximum and a sent count; the CAP share and the
            // deputy list each need a value that is not -1.
            bool counterVisible = Data.max_joins_per_day > 0 && Data.joins_today >= 0;
            bool feeVisible = Data.cap_tax >= 0;
            bool deputiesVisible = Data.max_deputies >= 0;
            if (!counterVisible && !feeVisible && !deputiesVisible) return y;
            // Only a leader who can spend manages deputies; a deputy also can spend but is not the
            // leader, so the list closes for anyone else.
            bool admin = Data.role == "leader" && Data.can_spend;
            if (!admin) picking = false;
            float x = 12f, w = width - 24f;
            float inner = y + 8f;
            // Roster entries are int pairs: index 0 is the uid that Deputy sends and index 1 goes
            // to Roster.Name.
            List<int[]> others = admin && picking ? Roster.Others(Data) : null;
            // At least one row is reserved, so an empty list still has room for its "nobody yet"
            // line.
            int shown = deputiesVisible ? Math.Max(1, Data.deputies.Length) : 0;
            // Example: one deputy of at most 2, admin, list closed: 32 + 26 + 24 + 28 + 8 = 118
            // px.
            float h = 32f + (deputiesVisible ? 26f + shown * 24f + (admin && Data.deputies.Length < Data.max_deputies ? 28f : 0f) : 0f)
                + (others != null ? 6f + Math.Max(1, others.Count) * 24f : 0f) + 8f;
            Card(new Rect(x, y, w, h), st, false);
            StringBuilder line = new StringBuilder();
            if (counterVisible) line.Append("Участий сегодня: ").Append(Data.joins_today).Append(" / ").Append(Data.max_joins_per_day);
            if (feeVisible)
            {
                if (line.Length > 0) line.Append("  ·  ");
                line.Append("Отчисления в фонд клана: ").Append(Data.cap_tax).Append(" %");
            }
            Text(new Rect(x + 12f, inner + 3f, w - 120f, 20f), line.ToString(), st.cardNumber);
            // Only those who may spend the treasury get buttons that step the
            // CAP share to the next allowed value.
            if (feeVisible && Data.can_spend && Data.cap_tax_choices.Length > 0 && painting)
            {
                // down is the largest choice below the current share and up the smallest above it;
                // -1 disables that button. Example: choices {0,5,10,15} at 10 give down 5 and up
                // 15.
                int down = -1, up = -1;
                foreach (int c in Data.cap_tax_choices)
                {
                    if (c < Data.cap_tax && c > down) down = c;
                    if (c > Data.cap_tax && (up < 0 || c < up)) up = c;
                }
                bool taxWaiting = Pending != null && pendingKey == "tax";
                // The minus button is disabled at the lowest choice; the plus button below is
                // disabled at the highest.
                GUI.enabled = oldEnabled && ActionsEnabled && down >= 0;
                if (Press(new Rect(x + w - 12f - 96f, inner, 46f, 24f), "−", st.action, false)) Tax(down);
                GUI.enabled = oldEnabled && ActionsEnabled && up >= 0;
                if (Press(new Rect(x + w - 12f - 46f, inner, 46f, 24f), taxWaiting ? "…" : "+", st.action, false)) Tax(up);
                GUI.enabled = oldEnabled;
            }
            inner += 24f;
            if (deputiesVisible)
            {
                inner += 6f;
                // Non-leaders are told that the leader appoints deputies.
                Text(new Rect(x + 12f, inner, w - 24f, 20f), "Заместители (" + Data.deputies.Length + " из " + Data.max_deputies + ")" + (Data.role == "leader" ? "" : "  ·  назначает глава клана"), st.cardSmall);
                inner += 20f;
                if (Data.deputies.Length == 0)
                {
                    Text(new Rect(x + 24f, inner + 3f, w - 48f, 20f), "Пока никого.", st.cardSmall);
                    inner += 24f;
                }
                foreach (ClanDeputy d in Data.deputies)
                {
                    // A deputy without a name shows as a player label with the uid.
                    Text(new Rect(x + 24f, inner + 3f, w - 180f, 20f), d.name.Length > 0 ? d.name : "Игрок " + d.uid, st.cardText);
                    if (admin && painting)
                    {
                        GUI.enabled = oldEnabled && ActionsEnabled;
                        // Only the row whose uid matches the pending deputy write shows the
                        // sending label.
                        if (Press(new Rect(x + w - 12f - 120f, inner, 120f, 24f), Pending != null && pendingKey == "deputy:" + d.uid ? "Отправляем…" : "Снять", st.action, false)) Deputy(d.uid, false);
                        GUI.enabled = oldEnabled;
                    }
                    inner += 24f;
                }
                // The add button appears only while a deputy place is free, matching the 28 px
                // reserved in h.
                if (admin && Data.deputies.Length < Data.max_deputies)
                {
                    // This only toggles the roster list; no request is made.
                    if (painting && Press(new Rect(x + 24f, inner + 2f, 180f, 24f), picking ? "Скрыть список" : "Назначить заместителя", st.action, false)) picking = !picking;
                    inner += 28f;
                }
            }
            if (others != null)
            {
                inner += 6f;
                if (others.Count == 0)
                {
                    Text(new Rect(x + 24f, inner + 3f, w - 48f, 20f), "Список клана ещё загружается или в нём больше никого.", st.cardSmall);
                    inner += 24f;
                }
                foreach (int[] c in others)
                {
                    Text(new Rect(x + 24f, inner + 3f, w - 180f, 20f), Roster.Name(c[1]), st.cardText);
                    if (painting)
                    {
                        GUI.enabled = oldEnabled && ActionsEnabled;
                        // Choosing a player closes the list.
                        if (Press(new Rect(x + w - 12f - 120f, inner, 120f, 24f), Pending != null && pendingKey == "deputy:" + c[0] ? "Отправляем…" : "Назначить", st.primary, true)) { Deputy(c[0], true); picking = false; }
                        GUI.enabled = oldEnabled;
                    }
                    inner += 24f;
                }
            }
            // A 10 px gap follows the card.
            return y + h + 10f;
        }

        // Tasks finished in the last seven days: when, which, the CAP paid and
        // what reached the clan fund. Times and amounts are the server's.
        static float DrawDone(float y, float width, Styles st)
        {
            y = Heading(y, width, "Выполнено за 7 дней", st, null);
            foreach (ClanDone d in Data.done)
            {
                // Times are unix seconds from the server; Moment formats them.
                Text(new Rect(12f, y, 96f, 20f), Moment(d.finished), st.small);
                Text(new Rect(112f, y, width - 112f - 260f, 20f), d.title, st.small);
                // Unapproved results state that no CAP was paid instead of showing the amounts.
                Text(new Rect(width - 260f, y, 248f, 20f), d.unapproved ? "CAP не начислен (тест)" : "CAP " + Amount(d.paidCap) + "  ·  в фонд " + Amount(d.paidFund), st.small);
                y += 20f;
            }
            return y + 4f;
        }
        static string Moment(int at)
        {
            // Unix seconds become local "dd.MM HH:mm"; zero or negative input gives an empty
            // string, and so does a value too large for DateTime.
            try { return at > 0 ? new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(at).ToLocalTime().ToString("dd.MM HH:mm", CultureInfo.InvariantCulture) : ""; }
            catch (Exception) { return ""; }
        }
        static float DrawEmpty(float y, float width, Styles st)
        {
            string head = "Клан пока не выбрал задание";
            string body = Data.can_spend
                ? "Выберите задание в предложениях ниже и купите его из казны клана. Потом соклановцы нажимают «Участвовать» на его карточке, и прогресс считается в боях."
                : "Задания выбирает и покупает глава клана из предложений ниже. Как только он купит, здесь появится карточка задания с кнопкой «Участвовать».";
            // In the theme, the text leaves 72 px for the pumpkin on the right.
            float textWidth = width - 24f - 36f - (Halloween ? 72f : 0f);
            float fromHeight = H(st.accent, head, textWidth);
            float bodyHeight = H(st.cardText, body, textWidth);
            float mark = Halloween ? 84f : 0f;
            // The card grows to at least 84 px in the theme so the 60 px pumpkin fits.
            float h = Mathf.Max(14f + fromHeight + 6f + bodyHeight + 14f, mark);
            Card(new Rect(12f, y, width - 24f, h), st, true);
            Art(new Rect(width - 24f - 62f, y + (h - 60f) / 2f, 60f, 60f), "pumpkin", false);
            Text(new Rect(30f, y + 14f, textWidth, fromHeight), head, st.accent);
            Text(new Rect(30f, y + 20f + fromHeight, textWidth, bodyHeight), body, st.cardText);
            return y + h + 8f;
        }
        /// <summary>
        /// The left column holds title and text; the right column, 194 px wide at contentX, holds
        /// countdown, reward, modes, minimum length and the status or Join button. Goal rows,
        /// occupancy and the optional member list follow below, and the full height is worked out
        /// before anything is drawn.
        /// </summary>
        static float DrawTask(float y, float width, ClanTask t, bool oldEnabled, Styles st)
        {
            float x = 12f, innerWidth = width - 24f;
            float goalsWidth = innerWidth - 236f;
            float contentX = x + innerWidth - 206f;
            ClanMine mine = Mine(t.clan_task);
            float fromHeight = H(st.accent, t.title, goalsWidth);
            float bodyHeight = H(st.cardText, t.text, goalsWidth);
            string minText = MinutesText(t.goals, t.min_minutes);
            float lineHeight = (t.modes.Length > 0 ? 18f : 0f) + (minText.Length > 0 ? 18f : 0f);
            // paidCap below 0 means the server sent no payment for this share.
            bool paidShown = mine != null && mine.state == "done" && mine.paidCap >= 0;
            // The status and the CAP paid can be two lines each: the card grows,
            // it never cuts a real payment amount in half.
            if (paidShown && mine.paidCapText == null)
            {
                // The texts and their heights are cached on this entry object and measured once at
                // the 194 px column width.
                if (mine.unapproved) { mine.paidCapText = "CAP не начислен"; mine.paidFundText = "куплено до утверждения Test"; }
                else { mine.paidCapText = "Получено: " + Amount(mine.paidCap) + " CAP"; mine.paidFundText = "В фонд: " + Amount(mine.paidFund) + " CAP"; }
                mine.paidFirst = Mathf.Max(18f, H(st.cardSmall, mine.paidCapText, 194f));
                mine.paidHeight = mine.paidFirst + Mathf.Max(18f, H(st.cardSmall, mine.paidFundText, 194f));
            }
            // The top block is the taller of the two columns: the right one has 44 px for
            // countdown and reward, the optional lines, 8 px, the 28 px status or button, and any
            // payment lines.
            float height = Mathf.Max(8f + fromHeight + 4f + bodyHeight, 44f + lineHeight + 8f + 28f + (paidShown ? mine.paidHeight : 0f)) + 8f;
            // A participant sees a line and a bar per goal; anyone else one
            // full-width line with all goals.
            ClanGoal[] rows = mine != null && mine.progress.Length > 0 ? mine.progress : t.goals;
            // Goals share the width equally with 10 px gaps; Max(1) keeps an empty list from
            // dividing by zero. Example: innerWidth 700 with 3 goals gives (700 − 24 − 20) / 3 ≈
            // 218.7 px each.
            float cellWidth = (innerWidth - 24f - (rows.Length - 1) * 10f) / Math.Max(1, rows.Length);
            float goalRows;
            string singleGoal = Goals(t.goals);
            if (mine != null)
            {
                // A participant's goal row is its tallest label (at least 16 px) plus 16 px for
                // the 12 px bar under it.
                goalRows = 16f;
                for (int i = 0; i < rows.Length; i++) goalRows = Mathf.Max(goalRows, H(st.cardSmall, GoalLine(t, rows, i, mine), cellWidth));
                goalRows += 16f;
            }
            else goalRows = H(st.cardSmall, singleGoal, innerWidth - 24f);
            // Member rows come with the snapshot; the button only shows or
            // hides them, never a request per click.
            bool canSeeMembers = t.members.Length > 0;
            // Expansion is remembered by clan_task across snapshots.
            bool shownMine = canSeeMembers && shownMembers.Contains(t.clan_task);
            string places = Places(t);
            float notePart = StatsHeight(places, innerWidth - 24f, st);
            // Where the members button sits: just below the occupancy and note lines.
            float header = height + goalRows + notePart + 6f;
            float rosterHeight = canSeeMembers ? 26f + (shownMine ? 4f : 0f) : 0f;
            // Member goal lines start at x + 334, after the name and state columns.
            float rosterNames = innerWidth - 346f;
            if (shownMine)
                foreach (ClanMember m in t.members) rosterHeight += MemberRow(t, m, rosterNames, st);
            float h = height + goalRows + notePart + 10f + rosterHeight;
            ClanMine current = CurrentMine();
            // Only the current active entry gets the accent stripe and the accent status colour.
            bool marked = mine != null && mine.state == "active" && ReferenceEquals(mine, current);
            Card(new Rect(x, y, innerWidth, h), st, marked);
            Text(new Rect(x + 12f, y + 8f, goalsWidth, fromHeight), t.title, st.accent);
            Text(new Rect(x + 12f, y + 12f + fromHeight, goalsWidth, bodyHeight), t.text, st.cardText);
            Text(new Rect(contentX, y + 8f, 194f, 18f), "До конца: " + Left(t.ends), st.cardSmall);
            Text(new Rect(contentX, y + 26f, 194f, 18f), Reward(t, mine), st.cardSmall);
            if (t.modes.Length > 0) Text(new Rect(contentX, y + 44f, 194f, 18f), ModeText(t.modes), st.cardSmall);
            if (minText.Length > 0) Text(new Rect(contentX, y + 44f + (t.modes.Length > 0 ? 18 : 0), 194f, 18f), minText, st.cardSmall);
            Text(new Rect(x + 12f, y + height + goalRows + 2f, innerWidth - 24f, 18f), places, st.cardSmall);
            if (painting)
                GUI.Label(notePart > 18f ? new Rect(x + 12f, y + height + goalRows + 20f, innerWidth - 24f, 18f) : new Rect(x + innerWidth - 12f - noteWidth, y + height + goalRows + 2f, noteWidth, 18f), RoundNote, st.cardSmall);
            if (mine != null)
            {
                // An active entry that is not the current one is paused until the current task,
                // named by its tier, is finished.
                if (mine.state == "active" && current != null && !marked) Text(new Rect(contentX, y + 50f + lineHeight, 194f, 30f), "На паузе: сначала задание ступени " + TierOf(current.clan_task), st.cardSmall);
                else Text(new Rect(contentX, y + 52f + lineHeight, 194f, 26f), mine.state == "done" ? "Выполнено" : mine.state == "failed" ? "Не выполнено" : (marked ? "Выполняется сейчас" : "Вы участвуете"), marked ? Accent(st) : st.cardNumber);
                if (paidShown)
                {
                    Text(new Rect(contentX, y + 78f + lineHeight, 194f, mine.paidFirst), mine.paidCapText, st.cardSmall);
                    Text(new Rect(contentX, y + 78f + lineHeight + mine.paidFirst, 194f, mine.paidHeight - mine.paidFirst), mine.paidFundText, st.cardSmall);
                }
                for (int i = 0; i < rows.Length; i++)
                {
                    float cx = x + 12f + i * (cellWidth + 10f); ClanGoal cy = rows[i];
                    Text(new Rect(cx, y + height, cellWidth, goalRows - 16f), GoalLine(t, rows, i, mine), st.cardSmall);
                    // Without progress data the bar shows 0 against the goal's target.
                    if (painting) ThinProgress.Draw(new Rect(cx, y + height + goalRows - 12f, cellWidth, 12f), mine.progress.Length > 0 ? cy.v : 0, cy.n);
                }
            }
            else
            {
                bool room = t.participants < t.slots, busy = Pending != null && pendingKey == "join:" + t.clan_task;
                if (painting)
                {
                    // Join needs a snapshot with no write pending, admission, a free place, no
                    // running lock, fewer active tasks than max_active and joins left today.
                    GUI.enabled = oldEnabled && ActionsEnabled && Data.admitted && room && Data.lock_until <= Now() && ActiveMine() < Data.max_active && JoinsLeft;
                    // The label order is sending, no places, then join or the daily limit; other
                    // reasons leave the button disabled with its normal label.
                    if (Press(new Rect(contentX, y + 52f + lineHeight, 194f, 28f), busy ? "Отправляем…" : (!room ? "Мест нет" : (JoinsLeft ? "Участвовать" : "Лимит участий на сегодня")), st.primary, true)) Join(t);
                    GUI.enabled = oldEnabled;
                }
                Text(new Rect(x + 12f, y + height, innerWidth - 24f, goalRows), singleGoal, st.cardSmall);
            }
            if (canSeeMembers)
            {
                float at = y + header;
                // Toggling only changes the local set; the member rows already came with the
                // snapshot.
                if (painting && Press(new Rect(x + 12f, at, 200f, 22f), shownMine ? "Скрыть участников" : "Участники (" + t.members.Length + ")", st.action, false))
                { if (shownMine) shownMembers.Remove(t.clan_task); else shownMembers.Add(t.clan_task); }
                if (shownMine)
                {
                    at += 26f;
                    foreach (ClanMember m in t.members)
                    {
                        float rowHeight = MemberRow(t, m, rosterNames, st);
                        Text(new Rect(x + 24f, at, 190f, 20f), m.name.Length > 0 ? m.name : "Игрок " + m.uid, st.cardSmall);
                        Text(new Rect(x + 220f, at, 110f, 20f), m.state == "done" ? "выполнил" : (m.state == "failed" ? "выбыл" : "участвует"), m.state == "active" ? st.cardNumber : st.cardSmall);
                        // Row heights were MEASURED with these widths; drawing
                        // uses the stored numbers, never a recalculation that
                        // could disagree.
                        float goalAt = at;
                        // Each goal line is placed at the running total of the stored heights from
                        // MemberRow.
                        for (int g = 0; g < m.lines.Length; g++) { Text(new Rect(x + 334f, goalAt, rosterNames, m.heights[g]), m.lines[g], st.cardSmall); goalAt += m.heights[g]; }
                        at += rowHeight;
                    }
                }
            }
            return y + h;
        }
        // Lines are built once and measured again only when the width changes.
        static float MemberRow(ClanTask t, ClanMember m, float width, Styles st)
        {
            if (m.lines == null)
            {
                m.lines = new string[m.progress.Length];
                for (int g = 0; g < m.lines.Length; g++)
                {
                    ClanGoal p = m.progress[g];
                    // The task's own goal at the same index supplies the label when its metric
                    // matches, so a threshold k from the task shows; otherwise the progress entry
                    // is used.
                    ClanGoal goal = g < t.goals.Length && t.goals[g].m == p.m ? t.goals[g] : p;
                    m.lines[g] = Metric(goal) + ": " + p.v + " / " + p.n;
                }
            }
            if (m.linesWidth != width)
            {
                m.linesWidth = width;
                m.heights = new float[m.lines.Length];
                float cell = 0f;
                for (int g = 0; g < m.lines.Length; g++) { m.heights[g] = Mathf.Max(20f, H(st.cardSmall, m.lines[g], width)); cell += m.heights[g]; }
                m.rowHeight = Mathf.Max(20f, cell) + (m.lines.Length > 1 ? 4f : 0f);
            }
            return m.rowHeight;
        }

        static string GoalLine(ClanTask t, ClanGoal[] goals, int i, ClanMine mine)
        {
            ClanGoal g = goals[i];
            // Same matching as MemberRow: the task goal supplies the label when the metric at that
            // index agrees.
            ClanGoal goal = i < t.goals.Length && t.goals[i].m == g.m ? t.goals[i] : g;
            // Shows 0 when the player's entry has no progress yet, against the target n of the
            // row.
            return Metric(goal) + ": " + (mine.progress.Length > 0 ? g.v : 0) + " / " + g.n;
        }
        // Each mode code is a single bit; unknown codes are shown as numbers.
        static string ModeText(int[] modes)
        {
            StringBuilder text = new StringBuilder();
            foreach (int code in modes)
            {
                if (text.Length > 0) text.Append(", ");
                // Example: [2, 4] gives "Режимы: TDM, CTF", and a single code takes the singular
                // prefix.
                text.Append(code == 1 ? "DM" : code == 2 ? "TDM" : code == 4 ? "CTF" : code == 8 ? "CP" : code == 64 ? "Зомби" : code.ToString(CultureInfo.InvariantCulture));
            }
            return (modes.Length > 1 ? "Режимы: " : "Режим: ") + text;
        }
        // The server counts these only at a round's END, so the player is
        // told up front that a short round cannot earn them.
        static readonly string[] RoundGoals = { "wins", "full", "top3", "top3_wins", "wins_mates", "rounds_kills", "rounds_streaks4", "win_maps", "win_run" };
        /// <summary>
        /// The minimum round length shows only when it is positive and at least one goal is counted
        /// at a round's end.
        /// </summary>
        static string MinutesText(ClanGoal[] goals, int minutes)
        {
            if (minutes <= 0) return "";
            foreach (ClanGoal g in goals) if (Array.IndexOf(RoundGoals, g.m) >= 0) return "Раунд не короче " + minutes + " мин";
            return "";
        }
        /// <summary>
        /// Used for offers: goals, modes and minimum length joined with the same separator.
        /// </summary>
        static string Summary(ClanGoal[] goals, int[] modes, int minutes)
        {
            string min = MinutesText(goals, minutes);
            return Goals(goals) + (modes.Length > 0 ? "  ·  " + ModeText(modes) : "") + (min.Length > 0 ? "  ·  " + min : "");
        }
        static string Goals(ClanGoal[] goals)
        {
            StringBuilder text = new StringBuilder();
            // Example: kills 50 and wins 5 give "Убийства: 50  ·  Выигранные раунды: 5"; offers
            // list targets only, with no progress.
            foreach (ClanGoal g in goals) { if (text.Length > 0) text.Append("  ·  "); text.Append(Metric(g)).Append(": ").Append(g.n); }
            return text.ToString();
        }

        static float DrawOffers(float y, float width, List<ClanOffer> row, bool oldEnabled, Styles st)
        {
            // Three equal columns whatever the row count, so one or two offers still have their
            // usual width.
            float gap = 12f, w = (width - 24f - 2f * gap) / 3f, innerWidth = w - 20f;
            float fromHeight = 0f, bodyHeight = 0f, smallHeight = 0f; bool showSlots = false;
            // Every card in a row takes the tallest title, text and summary, so all cards in the
            // row share one height.
            foreach (ClanOffer o in row)
            {
                fromHeight = Mathf.Max(fromHeight, H(st.accent, o.title, innerWidth));
                bodyHeight = Mathf.Max(bodyHeight, H(st.cardText, o.text, innerWidth));
                smallHeight = Mathf.Max(smallHeight, H(st.cardSmall, Summary(o.goals, o.modes, o.min_minutes), innerWidth));
                showSlots |= o.slots > 0;
            }
            // Price/participants/buttons sit below the longest text, so an
            // unusually wordy card pushes nothing off its own bottom edge.
            float first = 8f + fromHeight + 4f + bodyHeight + 6f + smallHeight + 6f;
            // The bottom area is 62 px for two buttons (buy and replace) when the player can
            // spend, otherwise 28 px for one line.
            float h = first + 18f + (showSlots ? 18f : 0f) + 8f + (Data.can_spend ? 62f : 28f) + 10f;
            for (int i = 0; i < row.Count; i++)
            {
                Rect r = new Rect(12f + i * (w + gap), y, w, h);
                ClanOffer o = row[i];
                float innerX = r.x + 10f;
                Card(r, st, false);
                Text(new Rect(innerX, y + 8f, innerWidth, fromHeight), o.title, st.accent);
                Text(new Rect(innerX, y + 12f + fromHeight, innerWidth, bodyHeight), o.text, st.cardText);
                Text(new Rect(innerX, y + 18f + fromHeight + bodyHeight, innerWidth, smallHeight), Summary(o.goals, o.modes, o.min_minutes), st.cardSmall);
                // A bought, unapproved offer shows no CAP in its price line.
                Text(new Rect(innerX, y + first, innerWidth, 18f), "Цена " + Amount(o.price) + " КБ  ·  " + (o.bought.Length > 0 && o.unapproved ? "без CAP" : "CAP " + o.cap), st.cardNumber);
                if (o.slots > 0) Text(new Rect(innerX, y + first + 18f, innerWidth, 18f), "До " + o.slots + " " + People(o.slots) + " одновременно", st.cardSmall);
                // The action area is anchored to the card bottom, 10 px in.
                if (painting) OfferActions(new Rect(innerX, r.yMax - 10f - (Data.can_spend ? 62f : 28f), innerWidth, Data.can_spend ? 62f : 28f), o, oldEnabled, st);
            }
            return y + h;
        }

        // Buying and replacing each ask for a confirmation before the
        // treasury is spent.
        static void OfferActions(Rect r, ClanOffer o, bool oldEnabled, Styles st)
        {
            // Checks run in order: bought, cannot spend, pending for this offer, open
            // confirmation, then the two plain buttons; the finally restores GUI.enabled after
            // every early return.
            string key = Key(o);
            Rect first = new Rect(r.x, r.y, r.width, 28f), second = new Rect(r.x, r.yMax - 28f, r.width, 28f);
            try
            {
                if (o.bought.Length > 0) { GUI.enabled = false; GUI.Button(second, "Куплено", st.action); return; }
                if (!Data.can_spend) { GUI.Label(second, Leaving ? "Вы выходите из клана" : "Покупает глава клана", st.cardSmall); return; }
                // Only this offer's card shows waiting; others stay disabled through
                // ActionsEnabled.
                if (Pending != null && (pendingKey == "buy:" + key || pendingKey == "reroll:" + key))
                { GUI.Label(first, "Ждём ответ сервера…", st.cardSmall); GUI.enabled = false; GUI.Button(second, "Отправляем…", st.action); return; }
                GUI.enabled = oldEnabled && ActionsEnabled;
                if (confirm == "buy:" + key || confirm == "reroll:" + key)
                {
                    // Replacing uses the clan-wide reroll_price, not the offer's price, and that
                    // price is what travels as expected_price.
                    bool buying = confirm == "buy:" + key; int price = buying ? o.price : Data.reroll_price;
                    // The answers go in the row the clicked button did not use, so the click that
                    // opened the question is not on Yes.
                    Rect question = buying ? first : second, answers = buying ? second : first;
                    GUI.Label(question, (buying ? "Купить за " : "Заменить за ") + Amount(price) + " КБ из казны?", st.cardSmall);
                    // Together with that placement, Yes stays disabled for 0.4 s after the first
                    // click, so a quick double click cannot confirm.
                    GUI.enabled = oldEnabled && ActionsEnabled && Time.realtimeSinceStartup - confirmAt >= 0.4f;
                    if (Press(new Rect(answers.x, answers.y, (answers.width - 6f) / 2f, 28f), "Да", st.primary, true)) Buy(buying ? "buy" : "reroll", o, price);
                    GUI.enabled = oldEnabled && ActionsEnabled;
                    // Cancel closes the question without sending anything.
                    if (Press(new Rect(answers.x + (answers.width + 6f) / 2f, answers.y, (answers.width - 6f) / 2f, 28f), "Отмена", st.action, false)) confirm = "";
                }
                else
                {
                    // The first click only records the key and time; no treasury is spent until
                    // Yes.
                    if (Press(first, "Купить · " + Amount(o.price) + " КБ", st.primary, true)) { confirm = "buy:" + key; confirmAt = Time.realtimeSinceStartup; }
                    if (Press(second, "Заменить · " + Amount(Data.reroll_price) + " КБ", st.action, false)) { confirm = "reroll:" + key; confirmAt = Time.realtimeSinceStartup; }
                }
            }
            finally { GUI.enabled = oldEnabled; }
        }

        // One full screen exchange: the state answer includes the clan tasks
        // with the rest of the page in one roundtrip.
        // A write in the queue is sent BEFORE any periodic resend, and the
        // same pending write is what every later attempt carries again: a
        // client that timed out must never come back with a different
        // request_id and buy the same offer twice.
        internal static System.Collections.IEnumerator Fetch(string credential, System.Func<bool> stale)
        {
            // Captured once: the same reference is posted and then passed to Receive or Fail,
            // which is how a write's answer is recognised.
            string request = Capture();
            bool polled = false;
            ClanSync.Mark();
            try
            {
                WWWForm form = new WWWForm(); form.AddField("ccid", credential); form.AddField("request", request);
                // A constructor that throws counts as a network failure, which keeps a write
                // pending for a retry.
                WWW post = null; try { post = new WWW("https://clan-game-mirror.example/api/game/clan-tasks", form); } catch { }
                if (post == null) { Fail("network", request); yield break; }
                // After 15 s without completion raw stays empty, and the reply is then treated as
                // a network failure when parsing gives nothing.
                string raw = ""; float deadline = Time.realtimeSinceStartup + 15f;
                // Disposal in the finally also runs when the coroutine is stopped mid-wait.
                try { while (!post.isDone && Time.realtimeSinceStartup < deadline) yield return null; if (post.isDone) { try { raw = post.text ?? ""; } catch { } } }
                finally { post.Dispose(); }
                // An answer to a request sent before a reload is dropped.
                if (stale()) yield break;
                ClanState s = null;
                // Replies over 1 MiB are not parsed and, like parser exceptions, leave s null and
                // count as a network failure.
                try { if (raw.Length <= 1048576) s = ClanReader.Read(raw); } catch { }
                // A parsed reply with result false carries the server's error code to Fail.
                if (s == null || !s.result) { Fail(s == null ? "network" : s.error, request); yield break; }
                Receive(s, request);
                polled = true;
            }
            finally
            {
                // A stale exchange leaves Busy and the schedule untouched; polled tells Finish
                // whether a reply was parsed and passed to Receive.
                if (!stale()) { Busy = false; Schedule.Finish(Time.realtimeSinceStartup, polled); }
            }
        }
    }
}
