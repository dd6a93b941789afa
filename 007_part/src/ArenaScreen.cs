/*
 * Draws a three-tab arena overlay (weekend tournament, district war, weekly league) with Unity
 * IMGUI, and fills it from one JSON document fetched over HTTP. MenuButton adds a header button
 * that selects menu tab 9 and forces a load. Draw runs only while that tab is selected: it builds
 * styles and textures once through St, polls the request, parses any finished response during the
 * Layout event, refreshes stale data, and then lays out the tab strip, header and the chosen body.
 * Load and Poll share www, loading and loadedAt, so only one request is in flight at a time and a
 * request times out after 20 s. Tab bodies read the parsed tree through helpers that tolerate
 * nulls, so a missing key shows as empty text, zero or a placeholder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

/// <summary>
/// «Арена» — экран меню с тремя вкладками: турнир выходного дня,
/// война районов и лига недели.
///
/// Кнопка в шапке меню, вкладка своя ip.a=9. Данные — GET /api/game/arena,
/// один JSON на все три вкладки.
///
/// Стили и текстуры (скругления, градиенты, кольца) строятся один раз.
/// </summary>
public static class ArenaScreen
{
    /// <summary>
    /// Cast to ip.a and compared with ip.MainMenuSelect, both to open the screen and to check
    /// whether it is open.
    /// </summary>
    public const int TAB = 9;
    /// <summary>
    /// Header indexes a three-element title array with this value, so it has to stay in the range
    /// 0..2.
    /// </summary>
    static int sub = 0;                        // 0 турнир, 1 районы, 2 лига
    /// <summary>
    /// Stays null until the first successful parse, and the body shows the loading text while it is
    /// null. A response whose root is not a JSON object also resets it to null, because the parse
    /// result goes through an "as" cast.
    /// </summary>
    static Dictionary<string, object> data;
    /// <summary>
    /// Holds raw response text between Poll, which sets it, and Draw, which takes it and clears it
    /// in the next Layout event.
    /// </summary>
    static volatile string pending;
    /// <summary>
    /// With a start value of -999, both the 60 s staleness check in Draw and the 20 s throttle in
    /// Load pass on the first call.
    /// </summary>
    static float loadedAt = -999f;
    /// <summary>
    /// Set while a request is in flight. Poll clears it when the request finishes or times out, and
    /// Load clears it when the request cannot be created.
    /// </summary>
    static bool loading;
    /// <summary>
    /// Unix-millisecond difference between the server's "at" value and the local clock. For
    /// example, server 1,000,500 and local 1,000,000 give +500, which Left adds to local time.
    /// </summary>
    static double serverOffsetMs;              // сервер минус наши часы
    static GUIStyle btn, btnOn, sep;
    /// <summary>
    /// The request currently in flight. wwwAt records when it started, and Poll uses that for the
    /// 20 s timeout.
    /// </summary>
    static WWW www;
    static float wwwAt;

    /// <summary>
    /// Switches tab and forces a reload past the 20 s throttle. A request that is still in flight
    /// still blocks the reload.
    /// </summary>
    public static void Sub(int s) { sub = s; Load(true); }

    public static bool Open()
    {
        // Any exception while reading the menu selection counts as "not open", so Draw does
        // nothing.
        try { return ip.MainMenuSelect == (ip.a)TAB; }
        catch { return false; }
    }

    // ---------------------------------------------------------------- кнопка

    public static void MenuButton()
    {
        try
        {
            // The styles are copies of the shared menu styles, so recolouring them to gold does
            // not change the other menu buttons that use the originals.
            if (btn == null)
            {
                btn = new GUIStyle(ep.Button.GetStyle("menuRow02"));
                btnOn = new GUIStyle(ep.Button.GetStyle("menuRow02active"));
                sep = ep.Separators.GetStyle("menuRow02");
                var gold = new Color(1f, 0.82f, 0.34f);
                btn.normal.textColor = gold; btn.hover.textColor = new Color(1f, 0.93f, 0.62f);
                btn.fontStyle = FontStyle.Bold;
            }
            // A 1 px wide label drawn with the separator style divides this button from the ones
            // before it.
            GUILayout.Label(GUIContent.none, sep, GUILayout.Width(1), GUILayout.Height(30));
            if (GUILayout.Button("Арена", Open() ? btnOn : btn, GUILayout.Height(30)))
            {
                // Selecting the tab makes Open return true, so Draw starts drawing on later GUI
                // events. The forced Load fetches fresh data right away.
                ip.MainMenuSelect = (ip.a)TAB;
                Load(true);
            }
        }
        catch (Exception e) { Once("button", e); }
    }

    // ---------------------------------------------------------------- оверлей

    public static void Draw()
    {
        // Draw is called on every GUI event, so this check keeps the arena out of every other menu
        // tab.
        if (!Open()) return;
        try
        {
            St();
            // Polls on every GUI event. A finished response only becomes data at the next Layout
            // event.
            Poll();
            // IMGUI needs the same layout calls in the Layout and Repaint passes of a frame.
            // Swapping data only during Layout keeps both passes building the same groups.
            if (pending != null && Event.current.type == EventType.Layout)
            {
                // The text is cleared before parsing, so a response that fails to parse is logged
                // once and not tried again on every frame.
                var raw = pending; pending = null;
                try
                {
                    data = Json.Parse(raw) as Dictionary<string, object>;
                    // The offset is recomputed only when the response carries "at". Otherwise the
                    // previous offset stays.
                    object at; if (data != null && data.TryGetValue("at", out at)) serverOffsetMs = Num(at) - NowMs();
                }
                catch (Exception e) { Once("parse", e); }
            }
            // Refreshes about once a minute while the tab is open. The 60 s gap always clears
            // Load's own 20 s throttle.
            if (Time.realtimeSinceStartup - loadedAt > 60f) Load(false);

            // A full-screen-width row with flexible space on both sides centres the tab strip.
            GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, GUILayout.Width(Screen.width));
            GUILayout.FlexibleSpace();
            GUILayout.BeginHorizontal(GUIContent.none, ep.Backgound.GetStyle("menuRow03"), GUILayout.Height(41));
            string[] names = { "Турнир", "Районы", "Лига" };
            for (int i = 0; i < 3; i++)
            {
                string name = names[i];
                // Clicking a tab only changes sub. Unlike Sub(int), it does not trigger a reload.
                if (GUILayout.Button(name, ep.Button.GetStyle(sub == i ? "menuRow03active" : "menuRow03"), GUILayout.Height(31)))
                    sub = i;
            }
            GUILayout.EndHorizontal();
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.Space(5);

            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            // A fixed 755×454 window. The body is inset by 14 px on each side.
            GUILayout.BeginVertical(GUIContent.none, ep.Backgound.GetStyle("winMain"), GUILayout.Width(755), GUILayout.Height(454));
            Header();
            GUILayout.BeginHorizontal();
            GUILayout.Space(14);
            GUILayout.BeginVertical();
            // The loading text shows until the first response is parsed. After that, sub picks the
            // body, and any value other than 0 or 1 falls through to League.
            if (data == null) Center("Загружаем арену…");
            else if (sub == 0) Tournament();
            else if (sub == 1) Districts();
            else League();
            GUILayout.EndVertical();
            GUILayout.Space(14);
            GUILayout.EndHorizontal();
            GUILayout.FlexibleSpace();
            GUILayout.EndVertical();
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }
        catch (Exception e) { Once("draw", e); }
    }

    static void Header()
    {
        var titles = new[] { "Турнир выходного дня", "Война районов", "Лига недели" };
        GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none);
        GUILayout.BeginHorizontal(GUIContent.none, ep.Backgound.GetStyle("partActive"));
        GUILayout.Label(titles[sub], ep.Text.GetStyle("partActive"));
        try { eq.TextShadow(GUILayoutUtility.GetLastRect(), titles[sub], ep.Text.GetStyle("partActive"), ep.Text.GetStyle("partActiveShadow")); }
        catch { }
        GUILayout.EndHorizontal();
        GUILayout.FlexibleSpace();
        // Only the tournament tab has a chip that depends on the data. The other tabs show fixed
        // text.
        string chip = sub == 0 ? TourChip() : sub == 1 ? "итоги в пн 00:00" : "итоги в пн 00:00";
        // An empty chip (no tour object) draws nothing. The green "live" style applies only on the
        // tournament tab while its status is "live".
        if (chip != "") GUILayout.Label(chip, sub == 0 && Str(Obj(data, "tour"), "status") == "live" ? sLive : sChip, GUILayout.Height(26));
        GUILayout.Space(12);
        GUILayout.EndHorizontal();
        GUILayout.Space(10);
    }

    static string TourChip()
    {
        // Returning an empty string here tells Header to skip the chip.
        var t = Obj(data, "tour"); if (t == null) return "";
        return Str(t, "status") == "live" ? "● ИДЁТ" : "пт 18:00 — вс 23:00";
    }

    // ---------------------------------------------------------------- вкладка 1

    static void Tournament()
    {
        var tour = Obj(data, "tour");
        if (tour == null) { Center("Нет данных"); return; }
        string status = Str(tour, "status");
        // Both values are treated as Unix milliseconds, because Left compares them with NowMs plus
        // the server offset.
        double start = Num(Get(tour, "start")), end = Num(Get(tour, "end"));
        var me = Obj(tour, "me");
        var prizes = Arr(tour, "prizes");

        GUILayout.BeginHorizontal();
        string label = status == "live" ? "ДО КОНЦА" : status == "before" ? "ДО СТАРТА" : "ДО СТАРТА";
        // "live" counts down to end and "before" counts down to start. Any other status counts
        // down to start plus 7 × 86,400,000 ms, which is one week.
        double target = status == "live" ? end : status == "before" ? start : start + 7 * 86400000.0;
        Card(label, Left(target), status == "live" ? "бой от минуты = очки" : "пятница 18:00 мск", sBigGold, 235);
        GUILayout.Space(10);
        // The place card shows "#place" with the division size and points. Without a "me" object,
        // it shows a dash and a hint.
        if (me != null) Card("ТВОЁ МЕСТО", "#" + Int(me, "place"), "из " + Int(me, "n") + " · " + Int(me, "pts") + " очк.", sBigWhite, 235);
        else Card("ТВОЁ МЕСТО", "—", "сыграй бой в выходные", sBigWhite, 235);
        GUILayout.Space(10);
        int prize = me != null ? Int(me, "prize") : 0;
        // This local shadows the static response buffer of the same name. Here it holds the tour's
        // "pending" prize object.
        var pending = Obj(tour, "pending");
        // A pending prize takes precedence over the current projected prize.
        if (pending != null) Card("ПРИЗ ЖДЁТ", "+" + Kb(Int(pending, "prize")), "придёт в следующем бою", sBigGreen, 235);
        else Card("ПРИЗ СЕЙЧАС", prize > 0 ? "+" + Kb(prize) : "—", prize > 0 ? "КБ, если турнир закончится сейчас" : "топ-10 и 30+ очков", sBigGold, 235);
        GUILayout.EndHorizontal();
        GUILayout.Space(12);

        GUILayout.BeginHorizontal();
        GUILayout.BeginVertical(sPanel, GUILayout.Width(250), GUILayout.Height(246));
        GUILayout.Label("ПРИЗЫ ДИВИЗИОНА", sCaps);
        GUILayout.FlexibleSpace();
        GUILayout.BeginHorizontal();
        GUILayout.FlexibleSpace();
        // Podiums are drawn in the order 2, 1, 3 with heights 92, 138 and 70, so first place
        // stands in the middle and highest. prizes[place-1] gives each amount, and missing entries
        // show 0.
        Podium(2, prizes.Count > 1 ? Num(prizes[1]) : 0, 92, tSilver, new Color(0.12f, 0.13f, 0.16f));
        GUILayout.Space(6);
        Podium(1, prizes.Count > 0 ? Num(prizes[0]) : 0, 138, tGold, new Color(0.17f, 0.08f, 0f));
        GUILayout.Space(6);
        Podium(3, prizes.Count > 2 ? Num(prizes[2]) : 0, 70, tBronze, new Color(0.16f, 0.07f, 0.02f));
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        GUILayout.Space(8);
        // Uses the tenth prize when the list has at least ten entries, and 500 otherwise.
        GUILayout.Label("4–10 место — от " + Kb(prizes.Count > 9 ? Num(prizes[9]) : 500) + " КБ", sSmallC);
        // Obj returns null when "part" is missing, Get passes null through, and Num turns it into
        // 0.
        GUILayout.Label("30+ очков — " + Kb(Num(Get(Obj(tour, "part"), "kb"))) + " КБ каждому", sSmallC);
        GUILayout.EndVertical();
        GUILayout.Space(10);

        // Without a "me" object, the division is inferred from "power": 19 or less (including a
        // missing value, which reads as 0) is "rookie", and anything else is "vet".
        string div = me != null ? Str(me, "div") : (Num(Get(data, "power")) <= 19 ? "rookie" : "vet");
        var divs = Arr(tour, "divs");
        for (int k = 0; k < divs.Count; k++)
        {
            // Entries that are not JSON objects are skipped, so they take no column.
            var d = divs[k] as Dictionary<string, object>; if (d == null) continue;
            // The player's division gets the gold panel and the "ТЫ ЗДЕСЬ" tag.
            bool mine = Str(d, "id") == div;
            GUILayout.BeginVertical(mine ? sPanelGold : sPanel, GUILayout.Width(228), GUILayout.Height(246));
            GUILayout.BeginHorizontal();
            GUILayout.Label(Str(d, "name").ToUpper(), sCapsGold);
            GUILayout.FlexibleSpace();
            if (mine) GUILayout.Label("ТЫ ЗДЕСЬ", sTag);
            GUILayout.EndHorizontal();
            // Only the id "rookie" gets the "up to 19" label. Every other id shows "20+".
            GUILayout.Label((Str(d, "id") == "rookie" ? "сила до 19" : "сила 20+") + " · бойцов: " + Int(d, "n"), sSmall);
            GUILayout.Space(6);
            var top = Arr(d, "top");
            // Always seven rows. Places with no entry in "top" show as free, along with the prize
            // that place would pay.
            for (int r = 0; r < 7; r++)
            {
                var row = r < top.Count ? top[r] as Dictionary<string, object> : null;
                // Even rows get the faint sRow band, which gives a striped table.
                GUILayout.BeginHorizontal(r % 2 == 0 ? sRow : GUIStyle.none, GUILayout.Height(24));
                GUILayout.Label((r + 1).ToString(), r < 3 ? sPlaceTop : sPlace, GUILayout.Width(24));
                if (row != null)
                {
                    GUILayout.Label(Str(row, "name"), sName, GUILayout.Width(120));
                    GUILayout.FlexibleSpace();
                    GUILayout.Label(Int(row, "pts").ToString(), sPts);
                }
                else
                {
                    GUILayout.Label("свободно", sFree, GUILayout.Width(120));
                    GUILayout.FlexibleSpace();
                    // The prize for a free row comes from the same list as the podium, indexed by
                    // the row. For example, row index 4 shows prizes[4], or 0 if the list is
                    // shorter.
                    GUILayout.Label("+" + Kb(r < prizes.Count ? Num(prizes[r]) : 0), sFreePrize);
                }
                GUILayout.EndHorizontal();
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndVertical();
            // Columns get spacing only between them, not after the last one.
            if (k < divs.Count - 1) GUILayout.Space(10);
        }
        GUILayout.EndHorizontal();
        GUILayout.Space(12);
        Chips(new[] { "убийство ×2", "помощь +1", "победа +10", "участие +3", "до 30 за бой" });
    }

    static void Podium(int place, double kb, float h, Texture2D tex, Color ink)
    {
        // The flexible space above the reserved rect pushes each podium bar to the bottom, so bars
        // of different heights line up on one baseline.
        GUILayout.BeginVertical(GUILayout.Width(70));
        GUILayout.FlexibleSpace();
        var rect = GUILayoutUtility.GetRect(70, h, GUILayout.Width(70), GUILayout.Height(h));
        GUI.DrawTexture(rect, tex);
        // Fresh style copies on each call let each podium use its own ink colour without changing
        // the shared sPodNum and sPodKb.
        var num = new GUIStyle(sPodNum); num.normal.textColor = ink;
        var pod = new GUIStyle(sPodKb); pod.normal.textColor = ink;
        // The place number sits 4 px below the top of the bar and the amount 22 px above its
        // bottom, drawn in absolute coordinates inside the reserved rect.
        GUI.Label(new Rect(rect.x, rect.y + 4, rect.width, 22), place.ToString(), num);
        GUI.Label(new Rect(rect.x, rect.yMax - 22, rect.width, 18), Kb(kb), pod);
        GUILayout.EndVertical();
    }

    // ---------------------------------------------------------------- вкладка 2

    static void Districts()
    {
        var world = Obj(data, "turf");
        var clan = Obj(data, "clan");
        if (world == null) { Center("Нет данных"); return; }
        // Obj returns null when "clan" is missing, so a missing clan block reads as "no clan".
        var mine = Obj(clan, "mine");
        // Missing numbers read as 0. With both level and joinLvl at 0, the player counts as
        // eligible to join.
        int level = Int(data, "level"), createLvl = Int(clan, "create"), joinLvl = Int(clan, "join");

        // Three states: member (green panel with tag, name and owned districts), below the join
        // level, or eligible without a clan (with a button to find one).
        GUILayout.BeginHorizontal(mine != null ? sPanelGreen : sPanel, GUILayout.Height(46));
        if (mine != null)
        {
            GUILayout.Label("[" + Str(mine, "tag") + "]", sBigGreenS, GUILayout.Width(90));
            GUILayout.Label(Str(mine, "name"), sNameBig);
            GUILayout.FlexibleSpace();
            var w = Obj(world, "clan");
            GUILayout.Label("районов: " + (w != null ? Int(w, "owned") : 0), sPts);
        }
        else if (level < joinLvl)
        {
            GUILayout.Label("Кланы — с " + joinLvl + " уровня", sNameBig);
            GUILayout.FlexibleSpace();
            GUILayout.Label("у тебя " + level, sSmall);
        }
        else
        {
            GUILayout.Label("Ты без клана", sNameBig);
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Найти клан", ep.Button.GetStyle("btn01"), GUILayout.Width(130), GUILayout.Height(32)))
            {
                // Changing the main menu selection away from tab 9 makes Open false, so the arena
                // stops drawing on later frames.
                ip.MainMenuSelect = (ip.a)8;
                ip.ClanMenuSelect = (ip.e)2;
            }
            GUILayout.Space(6);
            GUILayout.Label("свой — с " + createLvl + " ур.", sSmall);
        }
        GUILayout.EndHorizontal();
        GUILayout.Space(10);

        // районы по 6 в ряд, последним — блок правил
        var rows = Arr(world, "districts");
        int cell = 0;
        // Runs rows.Count + 1 times, and the extra pass draws the rules tile last. For example, 8
        // districts give 9 cells: a row of 6, then a row of 3 ending with the rules tile. With no
        // districts, one cell is still drawn.
        for (int i = 0; i <= rows.Count; i++)
        {
            // Every sixth cell closes the previous row and opens a new one. Other cells get a 6 px
            // gap before them.
            if (cell % 6 == 0)
            {
                // Skipped for the first cell, because no row has been opened yet.
                if (cell > 0) { GUILayout.FlexibleSpace(); GUILayout.EndHorizontal(); GUILayout.Space(6); }
                GUILayout.BeginHorizontal();
                GUILayout.FlexibleSpace();
            }
            else GUILayout.Space(6);
            if (i < rows.Count)
            {
                var d = rows[i] as Dictionary<string, object>;
                if (d != null) Tile(d);
                else RulesTile(world);
            }
            else RulesTile(world);
            cell++;
        }
        // The loop runs at least once, so one row is always open here to be closed.
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
    }

    // Правила недели — последний блок районов.
    static void RulesTile(Dictionary<string, object> tf)
    {
        // The layout reserves a 113×96 rect, and the text is then drawn with absolute GUI.Label
        // calls inside it.
        var rect = GUILayoutUtility.GetRect(113, 96, GUILayout.Width(113), GUILayout.Height(96));
        // GUIStyle.Draw only paints during Repaint, so this is limited to that event.
        if (Event.current.type == EventType.Repaint) stTileGold.Draw(rect, false, false, false, false);
        GUI.Label(new Rect(rect.x + 8, rect.y + 8, rect.width - 12, 14), "ЗАХВАТ", sCapsGold);
        GUI.Label(new Rect(rect.x + 8, rect.y + 26, rect.width - 12, 14), "от " + Int(tf, "min") + " влияния", sTileLead);
        GUI.Label(new Rect(rect.x + 8, rect.y + 43, rect.width - 12, 14), "+" + Kb(Num(Get(tf, "treasury"))) + " КБ казне", sTileOwn);
        GUI.Label(new Rect(rect.x + 8, rect.y + 60, rect.width - 12, 14), "+" + Int(tf, "roundKb") + " КБ за бой", sTileMine);
        GUI.Label(new Rect(rect.x + 8, rect.y + 77, rect.width - 12, 14), "итоги пн 00:00", sTileFree);
    }

    /// <summary>
    /// Caches icon lookups by map code. Null results are cached too, so a missing icon is looked up
    /// only once.
    /// </summary>
    static Dictionary<string, Texture2D> mapTex = new Dictionary<string, Texture2D>();

    // Блок района 113×96: иконка карты, владелец и лидер по влиянию.
    static void Tile(Dictionary<string, object> d)
    {
        string code = Str(d, "code");
        Texture2D icon;
        if (!mapTex.TryGetValue(code, out icon))
        {
            // An exception from the first source is ignored, and a null result falls back to a
            // texture loaded from Resources under the map code.
            try { icon = CCNetcodeRuntime.MapIcons.For(code); }
            catch { }
            if (icon == null) icon = Resources.Load("GUI/Icons/Maps/" + code) as Texture2D;
            mapTex[code] = icon;
        }
        var rect = GUILayoutUtility.GetRect(113, 96, GUILayout.Width(113), GUILayout.Height(96));
        var owner = Obj(d, "owner");
        bool mine = owner != null && Bool(owner, "mine");
        // Green for a district the player's clan owns, gold for one another clan owns, and plain
        // for one with no owner.
        if (Event.current.type == EventType.Repaint) (mine ? stTileGreen : owner != null ? stTileGold : stTile).Draw(rect, false, false, false, false);
        // Inset by 2 px, so the coloured edge of the tile stays visible around the icon.
        var inner = new Rect(rect.x + 2, rect.y + 2, rect.width - 4, rect.height - 4);
        if (icon != null) GUI.DrawTexture(inner, icon, ScaleMode.ScaleAndCrop);
        // A dark 30 px strip at the bottom keeps the name and owner readable over the map image.
        GUI.DrawTexture(new Rect(inner.x, inner.yMax - 30, inner.width, 30), tShade);
        GUI.Label(new Rect(inner.x + 5, inner.yMax - 29, inner.width - 8, 15), Str(d, "name"), sTileName);
        string who = owner != null ? "[" + Str(owner, "tag") + "]" : "ничей";
        GUI.Label(new Rect(inner.x + 5, inner.yMax - 15, inner.width - 8, 14), who, mine ? sTileMine : owner != null ? sTileOwn : sTileFree);
        var leaders = Arr(d, "leaders");
        // Only the first entry of "leaders" is shown, as a flag in the top-left corner. It is
        // green when it is the player's clan.
        if (leaders.Count > 0)
        {
            var lead = leaders[0] as Dictionary<string, object>;
            var flag = new Rect(inner.x + 3, inner.y + 3, 70, 16);
            GUI.DrawTexture(flag, tShade);
            GUI.Label(flag, "⚑ " + Str(lead, "tag") + " " + Int(lead, "pts"), Bool(lead, "mine") ? sTileMine : sTileLead);
        }
    }

    // ---------------------------------------------------------------- вкладка 3

    static readonly string[] LG = { "Бронза", "Серебро", "Золото", "Платина", "Алмаз", "Легенда" };
    /// <summary>
    /// Parallel to LG: entry i is the colour of league i, and both arrays have six entries.
    /// </summary>
    static readonly Color[] LGC = { new Color(0.88f, 0.6f, 0.35f), new Color(0.87f, 0.9f, 0.93f), new Color(1f, 0.82f, 0.34f), new Color(0.56f, 0.94f, 0.9f), new Color(0.61f, 0.78f, 1f), new Color(1f, 0.56f, 0.88f) };

    static void League()
    {
        var live = Obj(data, "live");
        var me = Obj(live, "league");
        // An exact match against the names in LG picks the active medallion. An empty or unknown
        // value leaves all six dimmed.
        string league = me != null ? Str(me, "league") : "";

        GUILayout.BeginHorizontal(sPanel, GUILayout.Height(112));
        GUILayout.FlexibleSpace();
        for (int i = 0; i < LG.Length; i++)
        {
            bool active = LG[i] == league;
            GUILayout.BeginVertical(GUILayout.Width(96));
            var disc = GUILayoutUtility.GetRect(96, 56, GUILayout.Width(96), GUILayout.Height(56));
            // The active medallion is 56 px and the others 44 px, each centred in its 96×56 cell.
            var logo = new Rect(disc.center.x - (active ? 28f : 22f), disc.center.y - (active ? 28f : 22f), active ? 56 : 44, active ? 56 : 44);
            // The glow extends 6 px beyond the logo on every side.
            if (active) GUI.DrawTexture(new Rect(logo.x - 6, logo.y - 6, logo.width + 12, logo.height + 12), tGlow);
            // GUI.color tints every later DrawTexture. Inactive leagues are drawn at half alpha,
            // and the saved colour is restored at the end so later controls are not tinted.
            Color was = GUI.color; float k = active ? 1f : 0.5f;
            GUI.color = new Color(LGC[i].r, LGC[i].g, LGC[i].b, k);
            GUI.DrawTexture(logo, tCircle);
            // The ring uses the same hue at 55% brightness, which gives the disc a darker rim.
            GUI.color = new Color(LGC[i].r * 0.55f, LGC[i].g * 0.55f, LGC[i].b * 0.55f, k);
            GUI.DrawTexture(logo, tRing);
            GUI.color = new Color(1, 1, 1, k);
            // The gloss covers the middle 64% of the width and the upper 42% of the height,
            // starting 8% down from the top.
            GUI.DrawTexture(new Rect(logo.x + logo.width * .18f, logo.y + logo.height * .08f, logo.width * .64f, logo.height * .42f), tGloss);
            GUI.color = was;
            // The same number drawn 1 px down and to the right in a translucent black style acts
            // as a drop shadow.
            GUI.Label(new Rect(logo.x + 1, logo.y + 1, logo.width, logo.height), (i + 1).ToString(), sBadgeShadow);
            GUI.Label(logo, (i + 1).ToString(), sBadgeNum);
            var lab = new GUIStyle(sSmallC); lab.normal.textColor = active ? LGC[i] : new Color(0.6f, 0.57f, 0.5f); lab.fontStyle = active ? FontStyle.Bold : FontStyle.Normal;
            GUILayout.Label(LG[i], lab);
            GUILayout.EndVertical();
            if (i < LG.Length - 1) GUILayout.Space(14);
        }
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        GUILayout.Space(10);

        GUILayout.BeginHorizontal();
        GUILayout.BeginVertical(sPanel, GUILayout.Width(358), GUILayout.Height(140));
        GUILayout.Label("МЕСТО В ГРУППЕ", sCaps);
        if (me != null)
        {
            GUILayout.FlexibleSpace();
            GUILayout.BeginHorizontal();
            GUILayout.Label("#" + Int(me, "place"), sBigGold, GUILayout.Width(84));
            GUILayout.BeginVertical();
            GUILayout.Space(6);
            GUILayout.Label("из " + Int(me, "n") + " бойцов группы", sName);
            int toTop = Int(me, "toTop");
            GUILayout.Label(toTop > 0 ? "до топ-5: " + toTop + " очк." : "зона повышения!", toTop > 0 ? sSmall : sGreen);
            GUILayout.EndVertical();
            GUILayout.FlexibleSpace();
            GUILayout.Label(Kb(Int(me, "pts")) + " очк.", sPts);
            GUILayout.EndHorizontal();
            GUILayout.Space(8);
            // Fraction is pts / (pts + toTop). For example, 30 points and 10 to go give 0.75. Once
            // toTop is 0 or less, the bar is full.
            Bar(toTop > 0 ? Mathf.Clamp01((float)Int(me, "pts") / (Int(me, "pts") + toTop)) : 1, 334);
        }
        else
        {
            GUILayout.FlexibleSpace();
            GUILayout.Label("начнётся с первого боя недели", sName);
        }
        GUILayout.FlexibleSpace();
        GUILayout.Label("топ-5 ↑ и до 1000 КБ · всем +100 КБ", sSmall);
        GUILayout.EndVertical();
        GUILayout.Space(10);

        var nem = Obj(live, "nemesis");
        GUILayout.BeginVertical(nem != null ? sPanelRed : sPanel, GUILayout.Width(358), GUILayout.Height(140));
        GUILayout.Label("КРОВНИК", sCaps);
        GUILayout.FlexibleSpace();
        if (nem != null)
        {
            GUILayout.Label(Str(nem, "name"), sBigRed);
            GUILayout.BeginHorizontal();
            // "of" is at least 1, so at least one circle is drawn. The first "revenge" circles are
            // filled red and the rest stay faint.
            int got = Int(nem, "revenge"), of = Mathf.Max(1, Int(nem, "of"));
            for (int i = 0; i < of; i++)
            {
                var c = GUILayoutUtility.GetRect(18, 18, GUILayout.Width(18), GUILayout.Height(18));
                Color was = GUI.color;
                GUI.color = i < got ? new Color(1f, 0.35f, 0.28f) : new Color(1, 1, 1, 0.15f);
                GUI.DrawTexture(c, tCircle);
                GUI.color = was;
                GUILayout.Space(5);
            }
            GUILayout.Space(6);
            GUILayout.Label("месть +60 КБ, третья +300", sSmall);
            GUILayout.EndHorizontal();
        }
        else
        {
            GUILayout.Label("нет", sBigWhite);
            GUILayout.Label("убьёт тебя 3 раза за 3 дня — станет кровником", sSmall);
            GUILayout.Label("месть кровнику: +60 КБ, третья — ещё +300", sSmall);
        }
        GUILayout.FlexibleSpace();
        GUILayout.EndVertical();
        GUILayout.EndHorizontal();
        GUILayout.Space(10);

        var com = Obj(live, "community");
        if (com != null)
        {
            // A target of at least 1 keeps the kills/target division in the bar below from
            // dividing by zero.
            double kills = Num(Get(com, "kills")), target = Math.Max(1, Num(Get(com, "target")));
            int reached = Int(com, "reached");
            GUILayout.BeginVertical(sPanel, GUILayout.Height(94));
            GUILayout.BeginHorizontal();
            GUILayout.Label("ОБЩАК РАЙОНА", sCaps);
            GUILayout.FlexibleSpace();
            GUILayout.Label(Kb(kills) + " / " + Kb(target) + " убийств", sPts);
            GUILayout.EndHorizontal();
            Bar((float)(kills / target), 700);
            GUILayout.BeginHorizontal();
            var steps = Arr(com, "steps");
            for (int i = 0; i < steps.Count; i++)
            {
                var st = steps[i] as Dictionary<string, object>;
                // Steps before index "reached" are shown in green as already earned.
                GUILayout.Label(Int(st, "percent") + "% → +" + Int(st, "kb") + " КБ", i < reached ? sGreen : sSmall);
                if (i < steps.Count - 1) GUILayout.FlexibleSpace();
            }
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
        }
    }

    // ---------------------------------------------------------------- общее

    static void Card(string label, string big, string small, GUIStyle bigSt, float w)
    {
        // Fixed height 82 with a small-caps label, a large value and a small caption. The caller
        // sets the width.
        GUILayout.BeginVertical(sPanel, GUILayout.Width(w), GUILayout.Height(82));
        GUILayout.Label(label, sCaps);
        GUILayout.Label(big, bigSt);
        GUILayout.Label(small, sSmall);
        GUILayout.EndVertical();
    }

    static void Chips(string[] items)
    {
        GUILayout.BeginHorizontal();
        GUILayout.FlexibleSpace();
        foreach (var it in items)
        {
            GUILayout.Label(it, sChip, GUILayout.Height(24));
            GUILayout.Space(6);
        }
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
    }

    static void Bar(float f, float w)
    {
        var rect = GUILayoutUtility.GetRect(w, 10, GUILayout.Width(w), GUILayout.Height(10));
        GUI.DrawTexture(rect, tBarBg);
        // The fill is at least 4 px wide, so a zero value still shows a sliver. Fractions are
        // clamped to 0..1.
        GUI.DrawTexture(new Rect(rect.x, rect.y, Mathf.Max(4, rect.width * Mathf.Clamp01(f)), rect.height), tBarFill);
    }

    static void Center(string s) { GUILayout.FlexibleSpace(); GUILayout.Label(s, sSmallC); GUILayout.FlexibleSpace(); }

    /// <summary>
    /// Rounds to a whole number, then groups thousands with spaces. For example, 12345.6 gives "12
    /// 346" and 999 gives "999".
    /// </summary>
    static string Kb(double v) { return ((long)Math.Round(v)).ToString("#,0", CultureInfo.InvariantCulture).Replace(",", " "); }

    /// <summary>
    /// Milliseconds since the Unix epoch in UTC, the same unit as the server's "at" and tour
    /// timestamps.
    /// </summary>
    static double NowMs() { return (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds; }
    static string Left(double targetMs)
    {
        // Remaining seconds on the server-adjusted clock, clamped to 0, so a target in the past
        // shows "0ч 00м".
        double s = Math.Max(0, (targetMs - (NowMs() + serverOffsetMs)) / 1000.0);
        int d = (int)(s / 86400), h = (int)(s % 86400 / 3600), m = (int)(s % 3600 / 60);
        // At least one day shows days and hours. For example, 93,784 s gives "1д 2ч", while 5,400
        // s gives "1ч 30м" with minutes padded to two digits.
        return d > 0 ? d + "д " + h + "ч" : h + "ч " + m.ToString("00") + "м";
    }

    // ---------------------------------------------------------------- данные

    public static void Load(bool force)
    {
        // Does nothing while a request is in flight. Without force, it also does nothing within 20
        // s of the last request's start.
        if (loading || (!force && Time.realtimeSinceStartup - loadedAt < 20)) return;
        loading = true;
        // The timestamp marks the start of the request, not its completion, so both refresh
        // intervals count from the start.
        loadedAt = Time.realtimeSinceStartup;
        string id = RecoveryBootstrap.SessionId, api = RecoveryBootstrap.Argument("-local-api", "http://127.0.0.1:18090");
        // A null session id is sent as an empty value, and the id is URL-escaped.
        string url = api + "/api/game/arena?ccid=" + Uri.EscapeDataString(id ?? "");
        // If the request cannot be created, the error is logged and loading is cleared, so a later
        // call can try again.
        try { www = new WWW(url); wwwAt = Time.realtimeSinceStartup; }
        catch (Exception e) { Debug.Log("[ContraRecovery] arena load: " + e.Message); loading = false; }
    }

    static void Poll()
    {
        if (www == null) return;
        if (!www.isDone)
        {
            // A request with no answer after 20 s is disposed, and loading is cleared so the next
            // Load can start.
            if (Time.realtimeSinceStartup - wwwAt > 20) { Debug.Log("[ContraRecovery] arena load: no answer in 20 s"); www.Dispose(); www = null; loading = false; }
            return;
        }
        // On an error, only a log line is written. data keeps the last successful response.
        if (string.IsNullOrEmpty(www.error)) pending = www.text; else Debug.Log("[ContraRecovery] arena load: " + www.error);
        // Both success and error end with the request disposed and the in-flight state reset.
        www.Dispose(); www = null; loading = false;
    }

    static readonly HashSet<string> reported = new HashSet<string>();
    /// <summary>
    /// Draw and MenuButton run on every GUI event, so each failure key is logged once per session
    /// and later repeats stay silent.
    /// </summary>
    static void Once(string k, Exception e) { if (reported.Add(k)) Debug.Log("[ContraRecovery] arena " + k + ": " + e.ToString()); }

    /// <summary>
    /// Returns null for a null dictionary or a missing key, so lookups can be chained without
    /// checks.
    /// </summary>
    static object Get(Dictionary<string, object> d, string k) { object v; return d != null && d.TryGetValue(k, out v) ? v : null; }
    static Dictionary<string, object> Obj(Dictionary<string, object> d, string k) { return Get(d, k) as Dictionary<string, object>; }
    /// <summary>
    /// A missing or non-list value gives a fresh empty list, so callers can read Count and loop
    /// without null checks.
    /// </summary>
    static List<object> Arr(Dictionary<string, object> d, string k) { return Get(d, k) as List<object> ?? new List<object>(); }
    static string Str(Dictionary<string, object> d, string k) { object v = Get(d, k); return v == null ? "" : Convert.ToString(v, CultureInfo.InvariantCulture); }
    /// <summary>
    /// A double is returned as is, a bool becomes 1 or 0, and anything else is parsed from its
    /// invariant string form. For example, "12.5" gives 12.5, and null or text that does not parse
    /// gives 0.
    /// </summary>
    static double Num(object v)
    {
        if (v is double) return (double)v;
        if (v is bool) return (bool)v ? 1 : 0;
        double n; return v != null && double.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out n) ? n : 0;
    }
    /// <summary>
    /// The cast truncates toward zero, so 2.9 gives 2 and -2.9 gives -2.
    /// </summary>
    static int Int(Dictionary<string, object> d, string k) { return (int)Num(Get(d, k)); }
    /// <summary>
    /// True only for a real boolean true. The string "true" or the number 1 gives false.
    /// </summary>
    static bool Bool(Dictionary<string, object> d, string k) { object v = Get(d, k); return v is bool && (bool)v; }

    // ---------------------------------------------------------------- стили

    static readonly Color GOLD = new Color(1f, 0.82f, 0.34f);
    static readonly Color CREAM = new Color(0.94f, 0.89f, 0.78f);
    static readonly Color DIM = new Color(0.65f, 0.6f, 0.52f);
    static readonly Color GREEN = new Color(0.55f, 1f, 0.66f);
    static readonly Color RED = new Color(1f, 0.5f, 0.45f);

    static GUIStyle sPanel, sPanelGold, sPanelGreen, sPanelRed, sRow;
    static GUIStyle sCaps, sCapsGold, sBigGold, sBigWhite, sBigGreen, sBigGreenS, sBigRed;
    static GUIStyle sSmall, sSmallC, sGreen, sName, sNameBig, sPts, sPlace, sPlaceTop, sTag, sChip, sLive;
    static GUIStyle sPodNum, sPodKb, sTileName, sTileOwn, sTileMine, sTileFree, sTileLead, sBadgeNum, sBadgeShadow, sFree, sFreePrize;
    static GUIStyle stTile, stTileGold, stTileGreen;
    static Texture2D tRing, tGloss, tGold, tSilver, tBronze, tTile, tTileGold, tTileGreen, tShade, tCircle, tGlow, tBarBg, tBarFill;
    /// <summary>
    /// Set at the start of St, so styles and textures are built once and kept for the rest of the
    /// session.
    /// </summary>
    static bool styled;

    static void St()
    {
        if (styled) return;
        styled = true;
        // Every text style starts as a copy of the menu's "room" text style, so all arena text
        // shares its font.
        var room = ep.Text.GetStyle("room");
        sPanel = Box(new Color(0.12f, 0.09f, 0.17f, 0.96f), new Color(1f, 0.77f, 0.24f, 0.28f));
        sPanelGold = Box(new Color(0.16f, 0.11f, 0.07f, 0.97f), new Color(1f, 0.77f, 0.24f, 0.85f));
        sPanelGreen = Box(new Color(0.07f, 0.15f, 0.1f, 0.96f), new Color(0.25f, 0.82f, 0.48f, 0.75f));
        sPanelRed = Box(new Color(0.17f, 0.07f, 0.08f, 0.96f), new Color(1f, 0.35f, 0.28f, 0.7f));
        sRow = new GUIStyle();
        sRow.normal.background = Solid(new Color(1, 1, 1, 0.04f));
        sCaps = T(room, 10, DIM, FontStyle.Bold, TextAnchor.UpperLeft);
        sCapsGold = T(room, 11, GOLD, FontStyle.Bold, TextAnchor.MiddleLeft);
        sBigGold = T(room, 26, GOLD, FontStyle.Bold, TextAnchor.MiddleLeft);
        sBigWhite = T(room, 26, CREAM, FontStyle.Bold, TextAnchor.MiddleLeft);
        sBigGreen = T(room, 26, GREEN, FontStyle.Bold, TextAnchor.MiddleLeft);
        sBigGreenS = T(room, 18, GREEN, FontStyle.Bold, TextAnchor.MiddleLeft);
        sBigRed = T(room, 22, RED, FontStyle.Bold, TextAnchor.MiddleLeft);
        sSmall = T(room, 11, DIM, FontStyle.Normal, TextAnchor.MiddleLeft);
        sSmallC = T(room, 11, DIM, FontStyle.Normal, TextAnchor.MiddleCenter);
        sGreen = T(room, 11, GREEN, FontStyle.Bold, TextAnchor.MiddleLeft);
        sName = T(room, 12, CREAM, FontStyle.Normal, TextAnchor.MiddleLeft);
        sNameBig = T(room, 15, CREAM, FontStyle.Bold, TextAnchor.MiddleLeft);
        sPts = T(room, 13, GOLD, FontStyle.Bold, TextAnchor.MiddleRight);
        sPlace = T(room, 12, DIM, FontStyle.Bold, TextAnchor.MiddleCenter);
        sPlaceTop = T(room, 12, GOLD, FontStyle.Bold, TextAnchor.MiddleCenter);
        sTag = T(room, 9, new Color(0.17f, 0.08f, 0f), FontStyle.Bold, TextAnchor.MiddleCenter);
        // Rounded 32 px texture with an 8 px radius, sliced by an 8 px border so the pill
        // stretches without distorting its corners.
        sTag.normal.background = Round(32, 8, GOLD, GOLD);
        sTag.border = new RectOffset(8, 8, 8, 8);
        sTag.padding = new RectOffset(7, 7, 2, 2);
        sChip = T(room, 10, CREAM, FontStyle.Normal, TextAnchor.MiddleCenter);
        sChip.normal.background = Round(32, 11, new Color(1, 1, 1, 0.06f), new Color(1, 1, 1, 0.14f));
        sChip.border = new RectOffset(11, 11, 11, 11);
        sChip.padding = new RectOffset(10, 10, 3, 3);
        // A copy of the chip style with green text and a green outline, used in the header while
        // the tournament is live.
        sLive = new GUIStyle(sChip);
        sLive.normal.textColor = GREEN;
        sLive.normal.background = Round(32, 11, new Color(0.25f, 0.82f, 0.48f, 0.12f), new Color(0.25f, 0.82f, 0.48f, 0.6f));
        sLive.fontStyle = FontStyle.Bold;
        sPodNum = T(room, 18, Color.black, FontStyle.Bold, TextAnchor.MiddleCenter);
        sPodKb = T(room, 11, Color.black, FontStyle.Bold, TextAnchor.MiddleCenter);
        sTileName = T(room, 10, Color.white, FontStyle.Bold, TextAnchor.MiddleLeft);
        sTileName.clipping = TextClipping.Clip;
        sTileOwn = T(room, 10, GOLD, FontStyle.Bold, TextAnchor.MiddleLeft);
        sTileMine = T(room, 10, GREEN, FontStyle.Bold, TextAnchor.MiddleLeft);
        sTileFree = T(room, 9, DIM, FontStyle.Normal, TextAnchor.MiddleLeft);
        sTileLead = T(room, 9, CREAM, FontStyle.Bold, TextAnchor.MiddleLeft);
        sTileLead.padding = new RectOffset(3, 2, 0, 0);
        sFree = T(room, 12, new Color(1, 1, 1, 0.22f), FontStyle.Italic, TextAnchor.MiddleLeft);
        sFreePrize = T(room, 11, new Color(1f, 0.82f, 0.34f, 0.5f), FontStyle.Bold, TextAnchor.MiddleRight);
        sBadgeNum = T(room, 18, Color.white, FontStyle.Bold, TextAnchor.MiddleCenter);
        sBadgeShadow = T(room, 18, new Color(0, 0, 0, 0.55f), FontStyle.Bold, TextAnchor.MiddleCenter);
        tRing = Ring(64, 5);
        tGloss = Gloss(64);
        tGold = Grad(new Color(1f, 0.9f, 0.5f), new Color(1f, 0.55f, 0.05f));
        tSilver = Grad(new Color(0.97f, 0.98f, 1f), new Color(0.66f, 0.71f, 0.77f));
        tBronze = Grad(new Color(0.95f, 0.73f, 0.53f), new Color(0.72f, 0.42f, 0.2f));
        tTile = Round(32, 8, new Color(0.1f, 0.08f, 0.13f, 1f), new Color(1, 1, 1, 0.12f));
        tTileGold = Round(32, 8, new Color(0.22f, 0.15f, 0.04f, 1f), GOLD);
        tTileGreen = Round(32, 8, new Color(0.06f, 0.2f, 0.11f, 1f), new Color(0.3f, 0.9f, 0.5f));
        // Nine-slice styles with a 9 px border. Tile and RulesTile draw them explicitly during
        // Repaint.
        stTile = Nine(tTile);
        stTileGold = Nine(tTileGold);
        stTileGreen = Nine(tTileGreen);
        tShade = Solid(new Color(0.03f, 0.02f, 0.05f, 0.72f));
        tCircle = Circle(64, Color.white, 0);
        tGlow = Circle(64, new Color(1f, 0.8f, 0.3f, 0.35f), 0.6f);
        tBarBg = Round(16, 5, new Color(1, 1, 1, 0.08f), new Color(1, 1, 1, 0.08f));
        tBarFill = Grad(new Color(1f, 0.75f, 0.2f), new Color(1f, 0.48f, 0f));
    }

    static GUIStyle T(GUIStyle from, int size, Color c, FontStyle fs, TextAnchor a)
    {
        // Copies the base style, then removes its backgrounds, padding and fixed sizes and sets a
        // 1 px vertical margin, so every label gets the same plain metrics.
        var s = new GUIStyle(from);
        s.fontSize = size; s.fontStyle = fs; s.alignment = a; s.wordWrap = false;
        s.normal.textColor = c; s.hover.textColor = c; s.active.textColor = c;
        s.normal.background = null; s.hover.background = null; s.active.background = null;
        s.margin = new RectOffset(0, 0, 1, 1); s.padding = new RectOffset(0, 0, 0, 0);
        s.fixedWidth = 0; s.fixedHeight = 0; s.stretchWidth = false;
        return s;
    }

    static GUIStyle Box(Color fill, Color border)
    {
        // A rounded 32 px texture with a 10 px radius, and a matching 10 px nine-slice border so
        // corners keep their shape at any panel size.
        return new GUIStyle { normal = { background = Round(32, 10, fill, border) }, border = new RectOffset(10, 10, 10, 10), padding = new RectOffset(12, 12, 8, 8) };
    }

    static GUIStyle Nine(Texture2D t) { return new GUIStyle { normal = { background = t }, border = new RectOffset(9, 9, 9, 9) }; }

    static Texture2D Solid(Color c)
    {
        // A single pixel that stretches to fill any rect.
        var t = new Texture2D(1, 1, TextureFormat.RGBA32, false);
        // DontSave keeps the generated texture out of saving. The textures are built once and kept
        // for the session.
        t.SetPixel(0, 0, c); t.Apply(); t.hideFlags = HideFlags.DontSave;
        return t;
    }

    static Texture2D Grad(Color top, Color bottom)
    {
        var t = new Texture2D(4, 64, TextureFormat.RGBA32, false);
        for (int y = 0; y < 64; y++)
        {
            // Texture rows go from the bottom up, so y = 0 gets the bottom colour and y = 63 the
            // top colour.
            var c = Color.Lerp(bottom, top, y / 63f);
            for (int x = 0; x < 4; x++) t.SetPixel(x, y, c);
        }
        t.wrapMode = TextureWrapMode.Clamp; t.Apply(); t.hideFlags = HideFlags.DontSave;
        return t;
    }

    static Texture2D Round(int size, int r, Color fill, Color border)
    {
        var t = new Texture2D(size, size, TextureFormat.RGBA32, false);
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // cx and cy are the nearest point of the inner square [r, size-r], so d is the
                // distance past the straight edges. It is 0 inside that square, and rises toward r
                // in the corners and along the sides.
                float cx = Mathf.Clamp(x + .5f, r, size - r), cy = Mathf.Clamp(y + .5f, r, size - r);
                float d = Mathf.Sqrt((x + .5f - cx) * (x + .5f - cx) + (y + .5f - cy) * (y + .5f - cy));
                // Alpha fades over about one pixel around radius r. For example, with size 32 and
                // r 10, pixel (16,0) has d 9.5 and alpha 1, while corner pixel (0,0) has d ≈ 13.4
                // and alpha 0.
                float a = Mathf.Clamp01(r - d + .5f);
                // Pixels within 1.5 px of the rounded edge use the border colour, and everything
                // inside uses the fill colour.
                var c = d > r - 1.5f ? border : fill;
                c.a *= a;
                t.SetPixel(x, y, c);
            }
        }
        t.wrapMode = TextureWrapMode.Clamp; t.Apply(); t.hideFlags = HideFlags.DontSave;
        return t;
    }

    static Texture2D Ring(int size, float th)
    {
        var t = new Texture2D(size, size, TextureFormat.RGBA32, false);
        float h = size / 2f;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float d = Mathf.Sqrt((x + .5f - h) * (x + .5f - h) + (y + .5f - h) * (y + .5f - h));
                // The first factor fades the outer edge and the second the inner edge. For
                // example, with size 64 and th 5, d 29 gives alpha 1, while d 26 and d 32 give 0.
                float a = Mathf.Clamp01(h - d) * Mathf.Clamp01(d - (h - th) + .5f);
                t.SetPixel(x, y, new Color(1, 1, 1, a));
            }
        }
        t.wrapMode = TextureWrapMode.Clamp; t.Apply(); t.hideFlags = HideFlags.DontSave;
        return t;
    }

    // Блик медальона: светлое пятно, гаснущее к низу.
    static Texture2D Gloss(int size)
    {
        var t = new Texture2D(size, size, TextureFormat.RGBA32, false);
        float h = size / 2f;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float dx = (x + .5f - h) / h, dy = (y + .5f - h) / h;
                // Squared elliptical falloff multiplied by 6 saturates well inside the edge. The
                // 0.42 cap and the y/size factor make it brightest at the top rows, since y grows
                // upward.
                float a = Mathf.Clamp01((1 - (dx * dx + dy * dy)) * 6) * 0.42f * ((float)y / size);
                t.SetPixel(x, y, new Color(1, 1, 1, a));
            }
        }
        t.wrapMode = TextureWrapMode.Clamp; t.Apply(); t.hideFlags = HideFlags.DontSave;
        return t;
    }

    static Texture2D Circle(int size, Color c, float soft)
    {
        var t = new Texture2D(size, size, TextureFormat.RGBA32, false);
        float h = size / 2f;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float d = Mathf.Sqrt((x + .5f - h) * (x + .5f - h) + (y + .5f - h) * (y + .5f - h));
                // With soft at 0, the edge has a one-pixel anti-aliased fade. Otherwise alpha
                // ramps over soft×radius. For example, with h 32 and soft 0.6, d 22.4 gives alpha
                // 0.5, and the centre stays at 1.
                float a = soft > 0 ? Mathf.Clamp01((h - d) / (h * soft)) : Mathf.Clamp01(h - d);
                var cc = c; cc.a *= a; t.SetPixel(x, y, cc);
            }
        }
        t.wrapMode = TextureWrapMode.Clamp; t.Apply(); t.hideFlags = HideFlags.DontSave;
        return t;
    }
}
