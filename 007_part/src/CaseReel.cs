/*
 * Runs a case-opening reel drawn with immediate-mode GUI. Begin fills a 58-slot strip with reward
 * tiles picked at random by weight, places the won item in slot 50 and starts a timer. Each OnGUI
 * pass, Draw eases the strip toward that slot, clicks on every tile change and plays a rarity
 * chord when it stops. After a short pause, DrawCard shows the result card and returns the
 * player's choice. Tick must run every frame: it reads the case catalog that Prefetch requested,
 * which maps items to picture files, and finishes the image downloads that Pic queues, at most 12
 * at once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

// Рулетка 3D-кейса: лента плывёт, замедляется и встаёт на выпавшем предмете,
// затем появляется карточка итога с кнопками «Забрать»/«Продать» и «Готово».
// Всё рисует OnGUI; картинки предметов подгружаются с сайта, звуки
// синтезируются на лету, предмет-опыт рисуется встроенной звездой.
public static class CaseReel {
    /// <summary>
    /// Win is the strip index where the reel stops; it must stay below Tiles, because Begin writes
    /// strip[Win] directly.
    /// </summary>
    public const int Tiles = 58, Win = 50;
    /// <summary>
    /// Step is one tile plus its gap, 112 px, so tile i starts at strip x = i*112; Dur is the spin
    /// length in seconds.
    /// </summary>
    const float TileW = 100f, Gap = 12f, Step = TileW + Gap, Dur = 5.6f;
    const string XpStar = "builtin:xp";
    /// <summary>
    /// Base64 image data that Pic decodes with LoadImage the first time the XpStar key is asked
    /// for; the result is cached in tex.
    /// </summary>
    const string XpStarPng = "iVBORw0KGgoAAAANSUhEUgAAAIAAAACACAYAAADDPmHLAAAQAElEQVR4nOxda2wU1xU+u36/AD/ABtuwNpiFFAiER4zzwLTNEzulUtPmKQelEPqjjdRUkdr+IEhVpfwIVSq1TULU4CZp0tCoaTAhioRiQrJAhQnPgG3A6xdgjF/YYC/YM73n7sx69u7M7uxzrnf2k8Z379w7M+s93zn3nPsaKyRgalghAVMjQQCTIxlMjPTKrTZMxw6/4QSTwtwWwCo8Rw8TwwImBWq/aBXa8LNFsJaZ1QqY1wIoNd/EVsCUFkCp/TLMagXMaQHUNN6kVsB0FkBN+2WY0QqYzwL403QTWgHTEUAE2OanrE7uGzALTEWA9Kotryjz2QX59FDAZjYrYCoCsNpfvnYtPZg6prICpiGAmvYve6wWltbWQla+ea2AaQigpv1qn6W6prECpiAAq/0I1HxRIMIWkQBVprUCpiAAq/3Lamu8ylH4ZSa1AnFPAFXtr6mlmq88yirNaQXingCs9i9ltF8GtQKV5rMCcU0AvdovH7a71azARDXEMeKaAKjByvzSmhp6kq0kA4Vvu5u1ApZt8WwF4pYAkvbblOeo9gOj+Ux+nsmsQNwSQFX7dQCFP2+NeaxAXBJATfuXbJDafin295eiFcjMM4cViEsChKr9MrKI8GdW2Jl7xqcViDsCqGk/xviB2n5PXkoXP1xjCisQdwRgtX/Jhhq3UyfqvwEChT9zQfxbgbgigKb2q8X9QuD8oofi3wrEFQE0tT9EoPALWCsgej9jqiNuCJB+79Zq0Kv9/nwAJm9/gLECFkt1etXm5yBOEDcEEAXhHWU+oPaLAfISqBWYH79WIC4IoKb92K+vqf16DoVPsDCOrUBcECBo7Q8SKPz88vi0AlOeAFHRfpWjAq1AbvxZgSlPAFb7Z5EevEhqvwwUfn4c+gJTmgBq2r/6mbqIa798FK/0HiSKByswJdYG0t43qQNGAOs6iyjYyI9vA0b4qP3VL/6afhYlrz7S6YmP6qGryQEMnKSC02KxHKA5q7URxsk54H/3Ea4IIGsTChlTC4jVwAjZHzZs/6PHW48WAfoutMCRna+BbohiIyYsOXghRswJQM22MGEjj7YJYJkXrJC1IGt/tASvTE/9W9UKBA8vcohOsCY5Y02OqBBAQ8gIG0QY6PDh0O0dj9TQYVy5Fw8UAot0fnSgj5JgdPAa/RwVKMmBVgMRBXKETIDJdlkSska7HCng4g2UwayKCne6wO3tKwXEpjSJYLmcZ9P+thZa3t/WDGOD/YQYfYQY18jnqJDDif6GaLE6rSC2h+tv6CYAarU4MbEtmkIutLuFmpWXR9PChfaot+nRTgeQHJg6m2GwvZUSZWwouuSwiEmb9JIhKAuAw62ie8TNBiGiCIWMy7Lz88iRD7NIHn+rbIWgA2lcvKSD7S2ECG4yDHW0got8xmLXUOjksFit68e+fqNRd30IEnpIgCtvZy9yC7bIXkG0uYAKGwUPfkwubylNDMiPEQK4CClcaCnI5+udrfQzwh85ghU+vQZCgBYJKu6rgvuer+NWoLFOaRLBckTXN3ug29EALEIRPiIJQsB4Z1NjSunKXHATYIZ8vr+jk37hIqL90fgBY5XnIpV/C0X+2ikHdHy5G1iEKnxESARAaJHgSrPb6aEkiDBEg8oNeS5zEoV/8fN6n2rhCB8RMgEQlATzVp8gNK0GhgTIXPTqKYPFyf9HzoOUiJ4CdUtgdDkPae9pB7RFQfiIsAiAGO846lQjQY9kCZAEahA1MqraALEr5w3djj0RN/tKhE0AhF8SSJaAZw3jJaWJIo8mv6dpP7CIlPARESEAQpMELd6WQIQEtKD8bVD41077jjdEUvj0fhBh0B5D9yQNm/I8Ls+SV+d62A6gz0eQykf7e+HgH16C4UsdPs8tWrEWVv3yFbCmpHkuxmvGXS449pdXoOf4IZ9rsottsOY3f4LUablw3UlG+V79FUzcGgM9sCQlQ05pBZT+8AkoWHYPEUyyqmaH4mPESviIiFkAGVqW4KpkCWYt1GcJ1MpTMrIgbUY+XDpywKfGSE83TCsth5ySMq/re751QOue93zuZbFY4c7Nvyf159M8drx0f7MPxIlx0AVRoD13vccaof/MEcj/XiUkpWeF9H8poSF8JxH+jyMtfETECYCgJChe/V+wiBuBJYEItGcwNSNTl4aw5dmFxbTrdFDqY1di+FI7zFm9DpLSMmhl18h1OLVrB4wNXPOpO7e6FuZ+fyMxgVZ636AJoMAt0jt341Ib5C+7j4zopoTsA5z91w4YPH+cvT0Kf1M0hI+I2pQwHIywCNb1AO6RKhmn9zZA2yEH3OhT79IMpCFoeu0/egayZs3xKRvuckLHV/s8+a6D+whRzvnUyyosgfJHnyYmNXL8H2hugusXTkGoOEeEP9zZzJ6OqvARUZ0T6I8EFwkJRnr73F6vACBIqZ58Rn4RLP7pZrTjPs+8+MXHMHK5G4avdMOFzz/y/VLkmgUbn4e0vEJ6L3pfKQ0L5Ca9xw943U9vevbDHaS/P/bCR0SlCVBivOvooFpz0NvaAqmZGWS4190cBIus2aUw0t0Bw91Or/MTY6PUkRsiw699Z7/1ua74noeh/OEncWqW13lsAi45fJuApNR0WPXyX8H+1EtQ9mgdFK55EEa6zoOrv8fn3knpmVCwvBqsySmgF0ZpvoyYzArWsgRnPmsA52FiCfokS8AeoJEHoF43WoH0Gb5TwDu/+gza93/icz5tej6Ub3iWSCrZ3fYyhxYmn2+B9IJiKKvdrNl8eO7F3lslRc03UviImE0L1yLBd/sa4Oj79XCzP4gxcElYWcQhXPzEVt2X2R/fCpmzipW3iBrEAOe1NN/leKssVsJHxHRdgBYJelub4eh79dQx9NJKHWv4i1beD4XL1wZ89sw710LhXferW5oAbJDrCBMCEdp5OL/7dfLsCZ961lQSfRDLoHZ/QfFZq81H4UOMEfM3hyIJ0iu3rhetwpeg6CzqPd8MTf+sh7ueqvNeghUASalpsKDmGTJgchSE8duadebX1hEBpQUUNgv0J5pe3aKrbvbcRaT9T/Vbx5/mgwEwZGWQpiWQSHBDyydQ8RGE8XHoJOGelvARE7dc0HemiWit6Pd+4cBKnMXcO6o0fQDRT5tvlPARhi0N0yLBNUKCYx/q9wmunjxCnb5AuLj3XRIZnINoYU7145BdUuHJs3xS1XxRbDRS+AhD1wYiCaQfwKk8jyT49gPJEvjxA0b7euHcR2+Sz0LAZ6Epb9n9N7h984bmPUPFnPU/g5IH6miUwGo99lqqaj4K/9DO9WAwuFgcqkqCC83geOM1uKmx8EKcmIDze94lnT6+A0NJaem0x5DFQOtJ6Gr8JHx7T5A6vQCKqh6DFb99F2yP/UL1eTiBEydy8Cp8BDevj0cSpFVtaQOFY4jNwCFCgsoXXoKMXO8ZxT0nDkNHo+/kSOzpW1L3MtzsvQyt/9npU+z84gPIXXQX5MxbTPMyF7Q4gW37nS/+GbJKFqrWZ30IOUXN5134CK6Wh6tZAiRB11Hv0bGxgV5o3q1u+otWrqPhXsn9tTDdtsinfPzmCFz45G0YH70B0QQKnnfhI7jbH0CNBHnldk87LYxPQOun6qY/OTMbyh55mvxXyZCcNQ3mb/w5HfZl0X+uCboPfkqaEdHbr9D4TgH7IzQiFAZO3oSP4HWDCJsyo+wXuHryMHQeaFC9qOyhJyGndIEnn7dwOcxe+6Bq3fbP34fr7RGKClSknTatgD1lAw7BHQHYrVix7cf+fvyNXUMD0PzxTlXTj+Yezb7SE8c+f9sjz9IxABbjoyNw8dO33VEB+IdnDEKh3X7z5MgmPkPqtHy//xsP4M8CJGtoCvlVz+99n4wAOn2K0MyX1zwLKcTss8iYWUxH8dSAY/hXcJVN+EGBPiTzZwVivkFEIEjLzrbJ+ZKVVbD0J3W+3rf0xyfPUdr+RT3pgZx0YIlt2jTm2LkLOAL3m0Slz8gLqr6PNsdKu1WQXVzhlZe3vuEJ3PQDyBBFcZ1ypk9emd07zpb+xCQFmOzXDyYvpamMI0g30eAM3BEAt15TZvPKF4JhCNWaSPVYJ5D933gAV02AWgTgE18LOlNRZz6cI8C9U7LzuY8E+PIBjPCSo+wjsM0Ab5EAX02AIFQrs3NWrJ1SXj/9yPgEKTlMM0B3T+MHU3+38ChrcFBQ+S68RwJcWQA2AsiVIwBaKNfxTcMt15VKf4K1SCk5fEcCfFkANgIoU48AAil9uOVhXcTUy5rD/A+cRQLcEMBfBACit3etKw/686IyrzcV9edTc/iNBPixAMzr2NJnFEBYEAPkCXpPOej2K15br+m4LliksJEAR6+e48gHsNiUuVxbhXu9nqjdvtIkhHIUfOc3DR7BTyu1Q8H3KqFgSVXkfAj5maJKJMARuCGAtKl0UNeIQZZf72iBzq8bSOo9UwcXaeBx7cxhmLO2BrJLg+t9DPQ9MmdXwOC5yUEhKRLYBRyAGwJIm0178jNs9sm2HU/40bhA5UMagmchEyGHWITZlTWQQ8b0I9HvwHMkwE8TwHjHuTZtLdSr+VTwBxtI6lfwTmBm68jz+XJK7DDvwTrv7twQfAS1SAAdQR5eGsEFAfDHEGFylg+dASSGrnW4v+75hnq/ghfBsssqWLZj16wgiHWk+XmOrTPc1Qyn//47yLujCorW1BBnLj8MK5APt4ej9G6BMMCHBXC/d8CTzQgjAmjdWw9XT2q/zYMK3mqpd02uwHWSozH93q310nb41ew1/d856JG3uAoKZSIECWwGvAjgjgR2gcHgpAmw2JS56SQCCNYCtDb4Fzy5YaMlKWm7S2PptbQku1HxXoRqtk7/WQc9cgkRZq2uofG9qBV1yN9NtgDZ3qThxRHkggBsF3DGDP0a1nFwDzka/N2cCl7vmnsvIqhsd4cYICTAo+QHdZA5x+4J87zcAcY3yCCRwFBLBN4zFGHwYQEYbUubXuDVq0bB5HtOOKjW+0FYO21I15X5I0LX/noq/JmraoijZ4fkHG0fIZmNBCbfo2QoDJ8USh1Aq9CmPFe97U0fgcv5K0Tw6Nn7eeWKk/y42yM9+RJfaUf8h22gMb9fJkLmbG0itLz9gtc1FsFaZnQkwN2UMDkCYH9A1PgO/4KP6qxb6b67tIiADt6lL+tpkzBtYSVMr6jytAIyidEPuD3CVyQQ9V3CAiF57oqNRHQb5XzBohVQYF/uKcf36rTsqYdL/9sP42OjqvcgZmy7y/HW+vHOY8chysBnTHQ2vZ5Uuspmce96NkNZjkQYcZ6A0cut1BIonT9XXxe4+js9eYtFOBGL7+wPHFgAi02ZS5uWRzVm0NkC7V+RTpx2/7H8Lcebm8AAyM9NrXrhHbWXX9683Aw3G5qJ82eHvBU1kFG0kPULuYgEDCcAGwGMDfXDyX/sIJofuBPHxUFPGhIB/RjBKm5TI8IoIUL3ZTcR0ou8Zwfx0CVsuBOYVrVFbqwNaAAAAOxJREFU1FtXFjyvL2TGiEGrV1EDTqO3iDGUAGoRgBrk3rtY7p8XDvx1JrEwOhIwtgnAKdL+tvcJ0HvHK/T0KnrgnibuBINgLAGYaeAeBNl7xyv09CoaPU2ct36AmO6TGyv461U0OhIwlACKCCAqvXe8wUMERWeS0ZGAoU4gRgA8rpmPFWQiGBkJcLdBRAKxxdRfGpZAWEgQwORIEMDkSBDA5EgQwORIEMDkSBDA5EgQwORIEMDkSBDA5EgQwORIEMDkSBDA5EgQwORIEMDkSBDA5EgQwORIEMDkSBDA5Pg/AAAA///1tc80AAAABklEQVQDAJhmJih0pz5pAAAAAElFTkSuQmCC";
    /// <summary>
    /// CardAfter is the pause in seconds between the stop and the card; FlipDur is how long the
    /// card takes to unfold; CardW is the card width in pixels.
    /// </summary>
    const float CardAfter = 0.65f, FlipDur = 0.7f, CardW = 280f;
    /// <summary>
    /// Rarity order, lowest to highest. Its index picks the chord and RarWord entry, and from index
    /// 3 on, the louder heading and richer chord. Unknown rarities fall back to index 0.
    /// </summary>
    static readonly string[] Order = { "common", "uncommon", "rare", "epic", "mythic", "legendary" };

    sealed class Tile { public string Title, Rarity, Pic; }

    /// <summary>
    /// Rebuilt by every Begin call with exactly Tiles entries. A null entry is an empty slot that
    /// Draw skips.
    /// </summary>
    static readonly List<Tile> strip = new List<Tile>();
    /// <summary>
    /// t0 &lt; 0 means no reel is active. target is the strip x that ends up under the centre
    /// pointer. doneAt &lt; 0 means the strip is still moving.
    /// </summary>
    static float t0 = -1f, target, lastTick = -1f, doneAt = -1f;
    /// <summary>
    /// Index of the tile last under the pointer, so a click plays only when it changes.
    /// </summary>
    static int lastTile = -1;
    /// <summary>
    /// Makes sure the stop chord plays once per spin.
    /// </summary>
    static bool played = false;
    static Tile prize;
    static readonly Dictionary<string, string> picOf = new Dictionary<string, string>();   // "кейс|название" → файл
    /// <summary>
    /// Texture cache keyed by picture file name. A null value is a valid entry: TryGetValue returns
    /// it, so that file is not requested again.
    /// </summary>
    static readonly Dictionary<string, Texture2D> tex = new Dictionary<string, Texture2D>();
    // Иконки по виду награды, по ключу «кейс|вид».
    static readonly Dictionary<string, string> kindPic = new Dictionary<string, string>();
    /// <summary>
    /// Set while catalog pictures are still waiting for a free download slot. Tick clears it once
    /// every picture is cached or queued.
    /// </summary>
    static bool warm = true;
    /// <summary>
    /// In-flight image downloads by file name. Pic caps this at 12, and Tick disposes and removes
    /// each finished one.
    /// </summary>
    static readonly Dictionary<string, WWW> loading = new Dictionary<string, WWW>();
    static WWW catalog;
    /// <summary>
    /// Becomes true once the catalog request is done or has failed, so Prefetch never sends it
    /// again.
    /// </summary>
    static bool catalogDone;

    static GUIStyle sName;
    /// <summary>
    /// tGlow and tWhite point to the same white 1×1 texture, which is tinted through GUI.color.
    /// </summary>
    static Texture2D tTile, tGlow, tWhite;

    /// <summary>
    /// Maps a rarity name to its frame colour. "common" and any unknown or null name get the grey
    /// default.
    /// </summary>
    public static Color RarityColor(string r) {
        switch (r) {
            case "uncommon": return Hex(0x4FD17A);
            case "rare": return Hex(0x3AA0FF);
            case "epic": return Hex(0xB05CFF);
            case "mythic": return Hex(0xFF4FA3);
            case "legendary": return Hex(0xFFB52E);
        }
        return Hex(0xA8B3C2);
    }
    /// <summary>
    /// Splits 0xRRGGBB into channels, e.g. 0xFFB52E gives r 1.0, g 181/255 ≈ 0.71, b 46/255 ≈ 0.18;
    /// alpha stays 1.
    /// </summary>
    static Color Hex(int v) { return new Color(((v >> 16) & 0xFF) / 255f, ((v >> 8) & 0xFF) / 255f, (v & 0xFF) / 255f); }

    /// <summary>
    /// True from Begin until the spin has stopped and the card has been closed; Stop also clears it
    /// by resetting t0.
    /// </summary>
    public static bool Busy { get { return t0 >= 0f && (doneAt < 0f || !cardClosed); } }

    public static bool Spinning { get { return t0 >= 0f && doneAt < 0f; } }

    // Подгружаем каталог кейсов один раз: из него берутся картинки предметов.
    public static void Prefetch() {
        // Any earlier request, finished or failed, blocks a new one, so the catalog is fetched at
        // most once.
        if (catalog != null || catalogDone) return;
        // If creating the request throws, catalogDone is set anyway. Tick then starts warming with
        // an empty picOf, and pictures come only from the fallbacks in PicFor.
        try { catalog = new WWW(Root + "/api/cases"); } catch (Exception e) { catalogDone = true; Debug.Log("[reel] catalog: " + e.Message); }
    }

    // Раз в кадр забираем каталог, докачиваем картинки каталога и
    // закрываем готовые загрузки картинок.
    public static void Tick() {
        // Expected shape: an "items" list of cases, each with an "id" and its own "items" list of
        // entries with "name", "icon" and an optional "kind".
        if (catalog != null && catalog.isDone) {
            try {
                if (string.IsNullOrEmpty(catalog.error)) {
                    var data = Json.Parse(catalog.text) as Dictionary<string, object>;
                    var items = data != null && data.ContainsKey("items") ? data["items"] as List<object> : null;
                    if (items != null) foreach (var o in items) {
                        var c = o as Dictionary<string, object>;
                        if (c == null) continue;
                        var id = Convert.ToString(c["id"]);
                        var it = c.ContainsKey("items") ? c["items"] as List<object> : null;
                        if (it == null) continue;
                        foreach (var x in it) {
                            var p = x as Dictionary<string, object>;
                            // Entries without an icon are skipped, so PicFor falls back to its
                            // title rules for them.
                            if (p == null || !p.ContainsKey("icon") || p["icon"] == null) continue;
                            // Keys join case id and item name with "|". When a key repeats, the
                            // later entry wins, in both picOf and kindPic.
                            picOf[id + "|" + Convert.ToString(p["name"])] = Convert.ToString(p["icon"]);
                            if (p.ContainsKey("kind") && p["kind"] != null) kindPic[id + "|" + Convert.ToString(p["kind"])] = Convert.ToString(p["icon"]);
                        }
                    }
                    Debug.Log("[reel] pictures known: " + picOf.Count);
                } else Debug.Log("[reel] catalog: " + catalog.error);
            } catch (Exception e) { Debug.Log("[reel] catalog parse: " + e.Message); }
            // Runs whether parsing worked or not, so a bad catalog is never read twice.
            catalog.Dispose();
            catalog = null;
            catalogDone = true;
        }

        // Прогреваем кэш картинками каталога; что не влезло в очередь
        // загрузок, догружаем в следующих кадрах.
        if (catalogDone && warm) {
            // Cleared first and set again only if some file could neither be cached nor queued,
            // i.e. the 12 download slots were full; the next Tick retries.
            warm = false;
            // Iterates a copy of the values, because Pic can write to tex while the loop runs.
            foreach (var f in new List<string>(picOf.Values)) {
                if (tex.ContainsKey(f)) continue;
                Pic(f);
                if (!loading.ContainsKey(f) && !tex.ContainsKey(f)) warm = true;
            }
        }

        // Finished keys are collected and removed after the loop, because a Dictionary cannot be
        // modified while it is being enumerated.
        var done = new List<string>();
        foreach (var kv in loading) {
            if (!kv.Value.isDone) continue;
            try {
                if (string.IsNullOrEmpty(kv.Value.error)) {
                    var t = kv.Value.texture;
                    // Clamp stops the edge pixels from bleeding in when ScaleToFit draws the
                    // picture. A failed download stores nothing, so a later Pic call requests it
                    // again.
                    if (t != null) { t.wrapMode = TextureWrapMode.Clamp; tex[kv.Key] = t; }
                }
            } catch { }
            kv.Value.Dispose();
            done.Add(kv.Key);
        }
        foreach (var k in done) loading.Remove(k);
    }

    // Картинка предмета: из кэша, иначе ставим в загрузку (не больше 12
    // сразу) и пока отдаём null. «builtin:xp» — встроенная звезда опыта.
    static Texture2D Pic(string file) {
        // An empty or null file name means there is no picture, and nothing is cached.
        if (string.IsNullOrEmpty(file)) return null;
        Texture2D t;
        if (tex.TryGetValue(file, out t)) return t;
        // The built-in star is decoded from XpStarPng rather than downloaded. If decoding throws,
        // null is cached, so the star is not tried again.
        if (file == XpStar) {
            t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            try { t.LoadImage(Convert.FromBase64String(XpStarPng)); t.wrapMode = TextureWrapMode.Clamp; } catch { t = null; }
            tex[file] = t;
            return t;
        }
        // When 12 downloads are already running, the call just returns null; Draw, DrawCard or
        // warming ask again on a later frame.
        if (!loading.ContainsKey(file) && loading.Count < 12) {
            // If creating the request throws, null is cached for that file, so it is never
            // requested again.
            try { loading[file] = new WWW(Root + "/img/cases/" + file); } catch { tex[file] = null; }
        }
        return null;
    }

    // Файл картинки предмета: из каталога по «кейс|название»; опыт — звездой,
    // «…КБ» — иконкой вида contrabucks того же кейса.
    static string PicFor(string caseId, string title) {
        string f;
        // An exact catalog match comes first. The title rules below are used only when this lookup
        // fails.
        if (picOf.TryGetValue(caseId + "|" + title, out f)) return f;
        // Comparison is case-insensitive, and a null title becomes "" so the checks below cannot
        // throw.
        var t = (title ?? "").ToUpperInvariant();
        if (t.Contains("ОПЫТ")) return XpStar;
        // Titles ending in "КБ" borrow the icon that the catalog gave to the "contrabucks" kind of
        // the same case.
        if (t.EndsWith("КБ") && kindPic.TryGetValue(caseId + "|contrabucks", out f)) return f;
        return null;
    }

    static string Root { get { return "https://cases.example"; } }

    // rewards — награды кейса (title, rarity, chance, kind);
    // wonTitle/wonRarity — выпавший предмет, на нём лента и остановится.
    public static void Begin(string caseId, List<object> rewards, string wonTitle, string wonRarity) {
        // Defaults: no won kind, nothing pending, sale price 0, not guaranteed.
        Begin(caseId, rewards, wonTitle, wonRarity, "", false, 0, false);
    }
    // wonKind — вид выпавшей награды (для шанса, если названия нет в списке);
    // pending — предмет ещё надо забрать или продать; sale — цена продажи,
    // 0 — только «Забрать»; guaranteed — выпал по гарантии.
    public static void Begin(string caseId, List<object> rewards, string wonTitle, string wonRarity, string wonKind, bool pending, int sale, bool guaranteed) {
        // Resets all spin and card state, so calling Begin again while a reel runs restarts it
        // from scratch.
        strip.Clear();
        var tiles = new List<Tile>();
        var wts = new List<double>();
        double total = 0;
        // Reopens the card. Until CloseCard is called, Busy stays true after the stop.
        cardClosed = false;
        cardPending = pending;
        cardSale = sale;
        cardGuaranteed = guaranteed;
        cardNote = null;
        cardChance = "";
        string fbTitle = null;
        double fbChance = 0;
        foreach (var o in rewards) {
            var r = o as Dictionary<string, object>;
            if (r == null) continue;
            var title = Convert.ToString(r["title"]);
            var rarity = Convert.ToString(r["rarity"]);
            double w = 0;
            // chance is parsed with invariant culture; if it cannot be parsed, TryParse leaves w
            // at 0.
            double.TryParse(Convert.ToString(r["chance"], CultureInfo.InvariantCulture),
                NumberStyles.Float, CultureInfo.InvariantCulture, out w);
            // Matches on the exact title. If several rewards share the won title, the last one
            // sets the chance.
            if (title == wonTitle) cardChance = "шанс " + Pct(w);
            else if (fbTitle == null && wonKind != "" && r.ContainsKey("kind") && Convert.ToString(r["kind"]) == wonKind) {
                // первый предмет того же вида
                fbTitle = title;
                fbChance = w;
            }
            var pic = PicFor(caseId, title);
            tiles.Add(new Tile { Title = title, Rarity = rarity, Pic = pic });
            // Every reward gets a weight of at least 0.01, so items with zero or missing chance
            // can still show up in the strip.
            wts.Add(Math.Max(0.01, w));
            total += Math.Max(0.01, w);
        }
        var rnd = new System.Random();
        for (int i = 0; i < Tiles; i++) {
            // The Win slot is left empty here and filled with the prize below. With no rewards,
            // every slot except Win stays empty.
            if (i == Win || tiles.Count == 0) { strip.Add(null); continue; }
            // Weighted pick: p falls in [0, total) and weights are subtracted until p drops to 0
            // or below. With weights 0.5, 0.3, 0.2 and p = 0.65: 0.65−0.5 = 0.15 is still above 0,
            // then 0.15−0.3 = −0.15, so reward 1 is picked. Reward n is picked with probability
            // weight[n] / total.
            double p = rnd.NextDouble() * total;
            int n = 0;
            while (n < tiles.Count - 1) { p -= wts[n]; if (p <= 0) break; n++; }
            strip.Add(tiles[n]);
        }
        // When the won title is not in the list, the chance shown is that of the first reward with
        // the same kind.
        if (cardChance == "" && fbTitle != null) cardChance = "из «" + fbTitle + "» · шанс " + Pct(fbChance);
        var winPic = PicFor(caseId, wonTitle);
        prize = new Tile { Title = wonTitle, Rarity = wonRarity, Pic = winPic };
        // The won item always sits at the stop slot, whatever the random fill put around it.
        strip[Win] = prize;
        // Only the first 12 pictures can be queued here; Draw's calls to Pic pick up the rest as
        // slots free up.
        foreach (var t in strip) if (t != null) Pic(t.Pic);   // заранее ставим картинки ленты в загрузку
        // Tile 50 covers strip x 5600–5700, centred on 5650. The jitter of ±35 keeps the stop
        // point in 5615–5685, so the pointer always lands inside the prize tile, though not always
        // at its centre.
        target = 5650f + (float)((rnd.NextDouble() - 0.5) * 70);
        // Unscaled real time, so the spin keeps its pace when Time.timeScale changes.
        t0 = Time.realtimeSinceStartup;
        doneAt = -1f;
        lastTile = -1;
        played = false;
        Debug.Log("[reel] spin to «" + wonTitle + "» (" + wonRarity + ")");
    }

    // area — рамка рулетки на экране, audio — звуки щелчков и аккорды.
    public static void Draw(Rect area, AudioSource audio) {
        // Nothing is drawn, and no sound or state change happens, until Begin has run.
        if (t0 < 0f) return;
        // Styles and textures are built on first use inside OnGUI, which is where Unity's GUI
        // calls are valid.
        if (sName == null) {
            sName = new GUIStyle();
            sName.font = Resources.GetBuiltinResource(typeof(Font), "Arial.ttf") as Font;
            sName.fontSize = 11;
            sName.wordWrap = true;
            sName.alignment = TextAnchor.LowerCenter;
            sName.normal.textColor = new Color(0.94f, 0.89f, 0.78f);
            sName.padding = new RectOffset(4, 4, 2, 4);
            tTile = Solid(new Color(0.12f, 0.09f, 0.16f, 1f));
            tGlow = Solid(new Color(1f, 1f, 1f, 1f));
            tWhite = tGlow;
        }
        float now = Time.realtimeSinceStartup;
        // u is normalised time from 0 to 1 over Dur. k = 1 − (1 − u)^4 slows down strongly at the
        // end; at u = 0.5, k = 0.9375.
        float u = Mathf.Clamp01((now - t0) / Dur);
        float k = 1f - Mathf.Pow(1f - u, 4f);
        // Subtracting half the width puts strip x = target under the centre pointer when k reaches
        // 1.
        float off = (target - area.width / 2f) * k;
        // щелчок при смене плашки под указателем
        int tile = Mathf.FloorToInt((off + area.width / 2f) / Step);
        // Clicks end just before u = 1, so the final frames stay quiet before the chord. Clicks at
        // least 30 ms apart keep fast frames from stacking sounds.
        if (tile != lastTile && u < 0.995f) {
            lastTile = tile;
            if (audio != null && now - lastTick > 0.030f) { lastTick = now; audio.PlayOneShot(TickClip(), 0.35f); }
        }
        // This runs on every GUI event, not only Repaint, so the stop is detected on the first
        // pass after Dur.
        if (u >= 1f && doneAt < 0f) {
            doneAt = now;
            if (audio != null && !played) {
                played = true;
                audio.PlayOneShot(ChordClip(prize.Rarity), 0.6f);   // аккорд редкости финиша
            }
        }
        // Timing and sound above run for every event; drawing happens once per frame on Repaint.
        if (Event.current.type != EventType.Repaint) return;

        // Inside the group, coordinates are relative to area and anything outside it is clipped.
        GUI.BeginGroup(area);
        GUI.color = new Color(0f, 0f, 0f, 0.35f);
        GUI.DrawTexture(new Rect(0, 0, area.width, area.height), tWhite);
        GUI.color = Color.white;

        // рисуем только то, что попало в видимую часть ленты
        float ty = (area.height - TileW) / 2f;
        // Only tiles that overlap the visible window, plus one tile of margin on each side, are
        // drawn. Both bounds are clamped to the strip.
        int a = Mathf.Max(0, Mathf.FloorToInt(off / Step) - 1);
        int b = Mathf.Min(Tiles - 1, Mathf.CeilToInt((off + area.width) / Step) + 1);
        for (int i = a; i <= b; i++) {
            var t = strip[i];
            if (t == null) continue;
            // Screen x of tile i inside the group: its strip position minus the current scroll.
            float sx = i * Step - off;
            var c = RarityColor(t.Rarity);
            // Once stopped, the prize frame is drawn nearly opaque; the other frames stay at 0.55.
            bool won = doneAt >= 0f && i == Win;
            GUI.color = new Color(c.r, c.g, c.b, won ? 0.95f : 0.55f);
            GUI.DrawTexture(new Rect(sx - 2, ty - 2, TileW + 4, TileW + 4), tWhite);
            GUI.color = Color.white;
            GUI.DrawTexture(new Rect(sx, ty, TileW, TileW), tTile);
            // полоса подписи подсвечена цветом редкости
            GUI.color = new Color(c.r, c.g, c.b, 0.18f);
            GUI.DrawTexture(new Rect(sx, ty + TileW - 45, TileW, 45), tWhite);
            GUI.color = Color.white;
            var pic = Pic(t.Pic);
            // Tiles whose picture is not loaded yet show only the frame and the title.
            if (pic != null) GUI.DrawTexture(new Rect(sx + 18, ty + 8, 64, 54), pic, ScaleMode.ScaleToFit);
            // The label uses the whole tile, but sName aligns it to the bottom, so the text sits
            // on the tinted strip drawn above.
            GUI.Label(new Rect(sx, ty, TileW, TileW), t.Title, sName);
        }
        // указатель победы поверх ленты
        GUI.color = new Color(1f, 0.82f, 0.34f, 1f);
        // A 3 px gold line at the horizontal centre, matching the target alignment in the offset
        // formula.
        GUI.DrawTexture(new Rect(area.width / 2f - 1.5f, 2, 3, area.height - 4), tWhite);
        if (doneAt >= 0f) {
            // вспышка при остановке
            float f = 1f - Mathf.Clamp01((now - doneAt) / 0.6f);
            var c = RarityColor(prize.Rarity);
            GUI.color = new Color(c.r, c.g, c.b, 0.45f * f);
            GUI.DrawTexture(new Rect(0, 0, area.width, area.height), tWhite);
        }
        GUI.color = Color.white;
        GUI.EndGroup();
    }

    /// <summary>
    /// Hides the reel and the card. Card flags are left as they are; the next Begin resets them.
    /// </summary>
    public static void Stop() { t0 = -1f; }

    // Проценты без лишних знаков: «5%» и «66.11%».
    static string Pct(double v) {
        // Values of 10 and above keep one decimal, smaller ones keep two; trailing zeros are
        // dropped. For example, 5 gives "5%", 3.14159 gives "3.14%" and 66.11 gives "66.1%".
        return v.ToString(v >= 10 ? "0.#" : "0.##", CultureInfo.InvariantCulture) + "%";
    }

    // ───── карточка итога: затемнение, гало цвета редкости, плитка ─────

    static GUIStyle cName, cCaps, cRar, cSmall, cBtn, cBtnMain, cHead;
    static Texture2D tRound, tRadial, tBtn, tBtnHover, tBtnMain, tBtnMainHover;
    static GUIStyle roundStyle;
    static bool cardClosed = true;   // карточка закрыта
    static bool cardPending;         // предмет ещё ждёт «Забрать»/«Продать»
    static bool cardGuaranteed;      // выпадение по гарантии
    static int cardSale;             // за сколько уйдёт «Продать», 0 — только «Забрать»
    static string cardNote;          // подпись после выбора
    static string cardChance = "";   // «шанс 5%», «из «Камня» · шанс 66.11%»

    // Карточка видна, когда лента встала и прошло CardAfter секунд.
    public static bool CardOn {
        // All four conditions must hold: a reel exists, it has stopped, the card has not been
        // closed, and the CardAfter delay has passed.
        get { return t0 >= 0f && doneAt >= 0f && !cardClosed && Time.realtimeSinceStartup - doneAt >= CardAfter; }
    }

    /// <summary>
    /// Must stay parallel to Order, since DrawCard indexes it with the same rarity index.
    /// </summary>
    static readonly string[] RarWord = { "обычный", "необычный", "редкий", "эпический", "мифический", "легендарный" };

    /// <summary>
    /// Once a note is set, the sell condition in DrawCard fails, so the take/sell buttons are
    /// swapped for the note line.
    /// </summary>
    public static void CardNote(string s) { cardNote = s; cardPending = false; }
    public static void CloseCard() { cardClosed = true; }

    // easeOutBack: лёгкий отскок в конце развёртки.
    static float BackOut(float k) {
        // f(0) = 1 − 2.25 + 1.25 = 0 and f(1) = 1. In between the curve goes slightly above 1
        // before settling, which gives the bounce.
        const float s = 1.25f;
        float c = s + 1f;
        float t = k - 1f;
        return 1f + c * t * t * t + s * t * t;
    }

    // Карточка итога, рисовать после Draw(). Возвращает действие игрока за
    // этот кадр: "take" / "sell" / "close" или null. Кнопки работают после
    // развёртки карточки; busyNet — сеть занята другим запросом.
    public static string DrawCard(Rect win, bool busyNet) {
        // Returns null until CardOn is true or while no prize exists. CardStyles must run before
        // RoundStyle, because it creates the textures that style uses.
        if (!CardOn || prize == null) return null;
        CardStyles();
        float now = Time.realtimeSinceStartup;
        // Seconds since the card appeared, which drives every fade and the unfold.
        float dt = now - doneAt - CardAfter;
        var c = RarityColor(prize.Rarity);
        // Index into Order and RarWord; an unknown rarity gives −1 from IndexOf, which is clamped
        // to 0.
        int i = Mathf.Max(0, System.Array.IndexOf(Order, prize.Rarity));

        // The dimmer and the background halo are drawn only on Repaint; labels and buttons below
        // must also run on input events for clicks to register.
        float td = Mathf.Clamp01(dt / 0.35f);   // затемнение нарастает 0.35 с
        if (Event.current.type == EventType.Repaint) {
            GUI.color = new Color(0.012f, 0.02f, 0.03f, 0.92f * td);
            GUI.DrawTexture(win, tWhite);
            float rad = Mathf.Max(win.width, win.height) * 0.9f;
            GUI.color = new Color(c.r, c.g, c.b, 0.30f * td);
            GUI.DrawTexture(new Rect(win.center.x - rad / 2, win.center.y - rad / 2, rad, rad), tRadial);
            GUI.color = Color.white;
        }

        string act = null;

        // Карточка разворачивается из узкой с лёгким отскоком.
        float fk = Mathf.Clamp01(dt / FlipDur);
        float back = BackOut(fk);
        float sx = 0.6f + 0.4f * back;
        // The turn angle shrinks from 90° to 0. Its cosine narrows the width, so at the start fsx
        // is held at the 0.02 floor and the card looks edge-on.
        float lat = 90f * (1f - Mathf.Clamp01(back));
        float fsx = Mathf.Max(0.02f, sx * Mathf.Cos(lat * Mathf.Deg2Rad));   // не даём масштабу обнулиться
        // Contents reach full opacity when fk = 0.625, i.e. about 0.44 s into the 0.7 s unfold.
        float ct = Mathf.Clamp01(fk * 1.6f);   // проявление содержимого

        // Кнопки выбора, пока предмет не забран и не продан.
        bool pendingSell = cardPending && cardSale >= 0 && cardNote == null;
        // высота названия с переносом строк
        float th = cName.CalcHeight(new GUIContent(prize.Title), 240f);
        // Height adds up the fixed parts and the optional rows. For example, a 24 px title with a
        // chance row and buttons gives 214 + 24 + 26 + 52 + 30 = 346.
        float ch = 214f + th + (cardChance != "" ? 26f : 0f) + (pendingSell ? 52f : 0f) + (cardNote != null ? 28f : 0f) + 30f;
        // Centred horizontally (140 is half of CardW) and shifted up by Gap. Rounding avoids
        // blurry half-pixel edges.
        var r = new Rect(Mathf.Round(win.center.x - 140), Mathf.Round(win.center.y - ch / 2 - Gap), CardW, ch);
        var m = GUI.matrix;
        // Scales everything until the matrix is restored around the card centre. The heading and
        // the "Готово" button are drawn after that, so they are not scaled.
        GUIUtility.ScaleAroundPivot(new Vector2(fsx, sx), r.center);

        GUI.color = new Color(1f, 1f, 1f, ct);
        if (Event.current.type == EventType.Repaint) {
            // гало, рамка цвета редкости, тёмная плитка и блик сверху
            GUI.color = new Color(c.r, c.g, c.b, 0.35f * ct);
            GUI.DrawTexture(new Rect(r.x - 70, r.y - 70, r.width + 140, r.height + 140), tRadial);

            GUI.color = new Color(c.r, c.g, c.b, 0.6f * ct);
            // The frame is drawn full size in the rarity colour, then the dark body is drawn 1 px
            // smaller on top, which leaves a 1 px coloured border.
            RoundStyle().Draw(r, false, false, false, false);
            GUI.color = new Color(0.051f, 0.071f, 0.094f, ct);
            RoundStyle().Draw(new Rect(r.x + 1, r.y + 1, r.width - 2, r.height - 2), false, false, false, false);

            GUI.color = new Color(c.r, c.g, c.b, 0.4f * ct);
            GUI.DrawTexture(new Rect(r.x - r.width * 0.1f, r.y - r.height * 0.45f, r.width * 1.2f, r.height * 0.95f), tRadial);
            GUI.color = new Color(1, 1, 1, ct);

            // предмет в своей плитке
            var pic = Pic(prize.Pic);
            // The picture area is 150 px tall from 30 px below the top; the text layout below
            // starts after it.
            if (pic != null) GUI.DrawTexture(new Rect(r.x + 20, r.y + 30, r.width - 40, 150), pic, ScaleMode.ScaleToFit);
        }

        // надпись редкости, имя предмета, шанс
        float yy = r.y + 30 + 150 + Gap;
        cRar.normal.textColor = new Color(c.r, c.g, c.b, ct);
        GUI.Label(new Rect(r.x, yy, r.width, 16), RarWord[i].ToUpperInvariant(), cRar);
        yy += 22;
        cName.normal.textColor = new Color(1, 1, 1, ct);
        GUI.Label(new Rect(r.x + 20, yy, r.width - 40, th), prize.Title, cName);
        yy += th;
        if (cardChance != "") {
            cSmall.normal.textColor = new Color(0.62f, 0.66f, 0.72f, ct);
            GUI.Label(new Rect(r.x + 10, yy + 8, r.width - 20, 18), cardChance, cSmall);
            yy += 26;
        }

        // «Забрать» всегда, «Продать» — если есть цена.
        if (pendingSell) {
            // Buttons stay disabled during a network request and until the unfold has finished.
            // GUI.enabled is restored right after, so nothing else is affected.
            GUI.enabled = !busyNet && fk >= 1f;
            // Two buttons split the inner width with an 8 px gap: (280 − 40 − 8) / 2 = 116 px
            // each.
            float bw = (r.width - 40 - 8) / 2f;
            if (GUI.Button(new Rect(r.x + 20, yy + 14, bw, 34), "Забрать", cBtn)) act = "take";
            // With a sale price of 0, only "Забрать" is shown, and it keeps half the width.
            if (cardSale > 0 && GUI.Button(new Rect(r.x + 20 + bw + 8, yy + 14, bw, 34), "Продать · " + cardSale + " ДП", cBtn)) act = "sell";
            GUI.enabled = true;
            yy += 52;
        }

        if (cardNote != null) {
            cSmall.normal.textColor = new Color(0.62f, 0.66f, 0.72f, ct);
            GUI.Label(new Rect(r.x + 10, yy + 8, r.width - 20, 18), cardNote, cSmall);
        }
        // Restores the matrix saved before scaling, so later GUI calls are drawn unscaled.
        GUI.matrix = m;
        GUI.color = Color.white;

        cHead.normal.textColor = new Color(1f, 0.54f, 0.12f, td);
        // A guaranteed drop takes priority; otherwise rarity index 3 or higher (epic and above)
        // gets the louder heading.
        GUI.Label(new Rect(win.x, r.y - 34, win.width, 22), cardGuaranteed ? "—  ВЫПАЛО ПО ГАРАНТИИ" : i >= 3 ? "—  НЕВЕРОЯТНО!" : "—  ВЫПАЛО", cHead);

        GUI.color = new Color(1, 1, 1, td);
        // The button is always clickable, but a click before the unfold finishes is ignored and
        // returns null.
        if (GUI.Button(new Rect(win.center.x - 80, r.yMax + 16, 160, 38), "Готово", cBtnMain)) {
            if (fk >= 1f) act = "close";
        }
        GUI.color = Color.white;
        return act;
    }

    /// <summary>
    /// A nine-slice style whose 22 px border matches the corner radius of tRound, so corners stay
    /// round at any card size.
    /// </summary>
    static GUIStyle RoundStyle() {
        if (roundStyle == null) {
            roundStyle = new GUIStyle();
            roundStyle.normal.background = tRound;
            roundStyle.border = new RectOffset(22, 22, 22, 22);
        }
        return roundStyle;
    }

    // Стили и текстуры карточки, создаются один раз.
    static void CardStyles() {
        // Built once; cName doubles as the flag that everything here exists.
        if (cName != null) return;
        // Covers the case where DrawCard runs before Draw has created the shared white texture.
        if (tWhite == null) tWhite = Solid(Color.white);
        var font = Resources.GetBuiltinResource(typeof(Font), "Arial.ttf") as Font;
        tRound = RoundTex(64, 22, Color.white);
        tRadial = RadialTex(64);
        tBtn = RoundTex(32, 10, new Color(0.10f, 0.13f, 0.18f));
        tBtnHover = RoundTex(32, 10, new Color(0.16f, 0.20f, 0.27f));
        tBtnMain = RoundTex(32, 10, new Color(1f, 0.54f, 0.12f));
        tBtnMainHover = RoundTex(32, 10, new Color(1f, 0.68f, 0.26f));

        cRar = new GUIStyle();
        cRar.font = font;
        cRar.fontSize = 11;
        cRar.fontStyle = FontStyle.Bold;
        cRar.alignment = TextAnchor.MiddleCenter;

        cName = new GUIStyle();
        cName.font = font;
        cName.fontSize = 20;
        cName.fontStyle = FontStyle.Bold;
        cName.alignment = TextAnchor.UpperCenter;
        cName.wordWrap = true;

        cSmall = new GUIStyle();
        cSmall.font = font;
        cSmall.fontSize = 13;
        cSmall.alignment = TextAnchor.MiddleCenter;

        cHead = new GUIStyle();
        cHead.font = font;
        cHead.fontSize = 13;
        cHead.fontStyle = FontStyle.Bold;
        cHead.alignment = TextAnchor.MiddleCenter;

        cBtn = new GUIStyle();
        cBtn.font = font;
        cBtn.fontSize = 13;
        cBtn.fontStyle = FontStyle.Bold;
        cBtn.alignment = TextAnchor.MiddleCenter;
        cBtn.border = new RectOffset(10, 10, 10, 10);
        cBtn.normal.background = tBtn;
        cBtn.hover.background = tBtnHover;
        cBtn.active.background = tBtnHover;
        cBtn.normal.textColor = cBtn.hover.textColor = cBtn.active.textColor = new Color(0.92f, 0.94f, 0.97f);
        // Copies cBtn, then overrides the size, backgrounds and text colour for the main button.
        cBtnMain = new GUIStyle(cBtn);
        cBtnMain.fontSize = 15;
        cBtnMain.normal.background = tBtnMain;
        cBtnMain.hover.background = tBtnMainHover;
        cBtnMain.active.background = tBtnMainHover;
        cBtnMain.normal.textColor = cBtnMain.hover.textColor = cBtnMain.active.textColor = new Color(0.10f, 0.06f, 0.02f);
    }

    // Плитка карточки: квадрат со скруглёнными углами, сплошная.
    static Texture2D RoundTex(int n, int rad, Color col) {
        var t = new Texture2D(n, n, TextureFormat.RGBA32, false);
        t.wrapMode = TextureWrapMode.Clamp;
        t.hideFlags = HideFlags.DontSave;
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++) {
                // The pixel centre is clamped into the inner square [rad, n − rad]; d is its
                // distance from that square, which is 0 anywhere inside it.
                float cx = Mathf.Clamp(x + 0.5f, rad, n - rad);
                float cy = Mathf.Clamp(y + 0.5f, rad, n - rad);
                float d = Mathf.Sqrt((x + 0.5f - cx) * (x + 0.5f - cx) + (y + 0.5f - cy) * (y + 0.5f - cy));
                // Alpha is full at d ≤ rad − 0.5 and reaches 0 at rad + 0.5, a one-pixel soft
                // edge. With n = 64 and rad = 22, pixel (0,0) has d ≈ 30.4 and alpha 0.
                t.SetPixel(x, y, new Color(col.r, col.g, col.b, col.a * Mathf.Clamp01(rad - d + 0.5f)));
            }
        t.Apply();
        return t;
    }

    // Кисть гало карточки: яркий центр, к краю круга гаснет.
    static Texture2D RadialTex(int n) {
        var t = new Texture2D(n, n, TextureFormat.RGBA32, false);
        t.wrapMode = TextureWrapMode.Clamp;
        t.hideFlags = HideFlags.DontSave;
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++) {
                // Pixel centres are mapped to the range −1…1, so r is 0 at the middle and 1 at the
                // edge midpoints.
                float dx = (x + 0.5f) / n * 2f - 1f;
                float dy = (y + 0.5f) / n * 2f - 1f;
                float r = Mathf.Sqrt(dx * dx + dy * dy);
                // Alpha (1 − r)² fades smoothly and is 0 from r = 1 outward, so the corners are
                // fully transparent.
                float a = Mathf.Clamp01(1f - r);
                t.SetPixel(x, y, new Color(1, 1, 1, a * a));
            }
        t.Apply();
        return t;
    }

    // Однотонная текстура 1×1.
    static Texture2D Solid(Color c) {
        // A 1×1 texture that GUI.DrawTexture stretches over any rect; the colour is tinted further
        // with GUI.color.
        var t = new Texture2D(1, 1, TextureFormat.RGBA32, false);
        t.SetPixel(0, 0, c);
        t.Apply();
        t.hideFlags = HideFlags.DontSave;
        return t;
    }

    // ───── звуки: щелчок колёсика и аккорд редкости ─────

    static AudioClip tick;
    static readonly Dictionary<string, AudioClip> chords = new Dictionary<string, AudioClip>();

    static AudioClip TickClip() {
        if (tick != null) return tick;
        // 44100 / 18 = 2450 samples, about 56 ms, created once and reused.
        int rate = 44100, n = rate / 18;
        var data = new float[n];
        float f = 960f;  // щелчок колёсика
        for (int i = 0; i < n; i++) {
            float t = (float)i / rate;
            float env = Mathf.Exp(-t * 60f);
            // A 960 Hz square wave at half amplitude. The exp(−60t) envelope falls to about 5% by
            // 50 ms, so the click fades before the clip ends.
            data[i] = (Mathf.Repeat(t * f, 1f) < 0.5f ? 1f : -1f) * env * 0.5f;
        }
        tick = AudioClip.Create("cc-reel-tick", n, 1, rate, false);
        tick.SetData(data, 0);
        return tick;
    }

    static AudioClip ChordClip(string rar) {
        AudioClip clip;
        // Clips are cached by rarity name, with null stored under "". Unknown names get the
        // index-0 chord but each is cached under its own key.
        if (chords.TryGetValue(rar ?? "", out clip)) return clip;
        int idx = Math.Max(0, Array.IndexOf(Order, rar));   // под каждую редкость — свой аккорд
        float root = new float[] { 330f, 392, 440, 523, 587, 659 }[idx];
        // A major triad plus the octave; rarity index 3 and up adds the triad again one octave
        // higher, for six notes.
        int[] semitones = idx >= 3 ? new int[] { 0, 4, 7, 12, 16, 19 } : new int[] { 0, 4, 7, 12 };
        float hold = idx >= 3 ? 0.32f : 0.12f;
        int rate = 44100;
        // The buffer fits every note onset, spaced 0.08 s apart, plus one hold and 50 ms of tail.
        // For four notes with a 0.12 s hold: 0.32 + 0.12 + 0.05 = 0.49 s, or 21609 samples.
        int n = (int)(rate * (semitones.Length * 0.08f + hold + 0.05f));
        var data = new float[n];
        for (int ni = 0; ni < semitones.Length; ni++) {
            // Equal temperament: 4 semitones multiplies the root by 2^(4/12) ≈ 1.26, so 330 Hz
            // becomes about 416 Hz.
            float f = root * Mathf.Pow(2f, semitones[ni] / 12f);
            int start = (int)(ni * 0.08f * rate);   // взлёт арпеджио вверх
            int len = (int)(hold * rate);
            for (int i = 0; i < len && start + i < n; i++) {
                float t = (float)i / rate;
                // The decay rate scales with hold, so every note falls to e^−4 ≈ 1.8% of its level
                // by the end of its hold.
                float env = Mathf.Exp(-t * (4f / hold));
                // у мифической и легендарной — пила, у остальных — мягкий треугольник
                float w = idx >= 4 ? 2f * Mathf.Repeat(t * f, 1f) - 1f : 1f - 4f * Mathf.Abs(Mathf.Repeat(t * f, 1f) - 0.5f);
                // Notes overlap and are added together, so each one is scaled by 0.22 to keep the
                // mix from getting too loud.
                data[start + i] += w * env * 0.22f;
            }
        }
        clip = AudioClip.Create("cc-reel-chord-" + rar, n, 1, rate, false);
        clip.SetData(data, 0);
        chords[rar ?? ""] = clip;
        return clip;
    }
}
