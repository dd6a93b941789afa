/*
 * Recolours GUI skins in place by swapping their style backgrounds for recoloured texture copies
 * and remapping text colours. Apply reflects over ep's public static parameterless methods that
 * return GUISkin and skips some skins by name. Each remaining skin's styles go through Style,
 * which sends every state's background to Recolor and its text colour to TextColor. Recolor picks
 * a ramp from the texture name (selection, card, panel sand and gold, or green-button gold), reads
 * the pixels through a temporary render texture and maps them with MapSel, MapCard or Map. A skin
 * set and a texture cache, both keyed by instance ID and shared across calls, stop work from
 * repeating.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Recolours the GUI skins towards a dark navy and gold style without changing layout.
/// Sand panels become navy, dull green detail lines a muted navy, green art gold.
/// Card and selection fills get their own ramps.
/// </summary>
public static class GameTheme
{
    public static void Apply()
    {
        // The classic-UI flag turns the whole theme off before any skin is touched.
        if (RecoveryBootstrap.Flag("-local-classic-ui")) return;
        int skins = 0, textures = 0;
        float t0 = Time.realtimeSinceStartup;
        try
        {
            // Candidate skins come from reflection: every public static method with no parameters
            // whose return type is GUISkin is invoked.
            MethodInfo[] all = typeof(ep).GetMethods(BindingFlags.Public | BindingFlags.Static);
            for (int i = 0; i < all.Length; i++)
            {
                MethodInfo m = all[i];
                if (m.ReturnType != typeof(UnityEngine.GUISkin) || m.GetParameters().Length != 0) continue;
                GUISkin skin = null;
                // A getter that throws leaves skin null, so it is skipped the same way as one that
                // returns null.
                try { skin = (GUISkin)m.Invoke(null, null); } catch { }
                if (skin == null) continue;
                string sn = skin.name ?? "";
                if (dbg) UnityEngine.Debug.Log("[theme] skin " + sn + " via " + m.Name);
                // Skins whose names contain Battle, Debug, CameraFix, Ico or Parts keep their
                // look; with debug on, the Parts skins only have their styles and backgrounds
                // logged.
                if (sn.IndexOf("Battle") >= 0 || sn.IndexOf("Debug") >= 0
                    || sn.IndexOf("CameraFix") >= 0 || sn.IndexOf("Ico") >= 0
                    || sn.IndexOf("Parts") >= 0) { if (dbg && sn.IndexOf("Parts") >= 0) foreach (GUIStyle st in Styles(skin)) UnityEngine.Debug.Log("[theme] parts " + sn + "/" + st.name + " bg=" + (st.normal.background != null ? st.normal.background.name + " " + st.normal.background.width + "x" + st.normal.background.height : "-")); continue; }
                // HashSet.Add returns false for an instance ID it has already seen, so a skin
                // reached through two methods or a second Apply call is recoloured only once.
                if (!doneSkins.Add(skin.GetInstanceID())) continue;
                skins++;
                foreach (GUIStyle st in Styles(skin)) textures += Style(st);
            }
        }
        catch (Exception e) { UnityEngine.Debug.Log("[ContraRecovery] theme: " + e.Message); }
        UnityEngine.Debug.Log("[ContraRecovery] theme: " + skins + " skins, " + textures + " textures in "
            + (int)((Time.realtimeSinceStartup - t0) * 1000) + " ms");
    }

    // The skin's built-in styles first, then its custom styles; missing ones are skipped.
    static IEnumerable<GUIStyle> Styles(GUISkin s)
    {
        foreach (GUIStyle st in new GUIStyle[]
        {
            s.box, s.button, s.label, s.window, s.textField, s.textArea, s.toggle,
            s.horizontalSlider, s.horizontalSliderThumb, s.verticalSlider, s.verticalSliderThumb,
            s.horizontalScrollbar, s.horizontalScrollbarThumb, s.horizontalScrollbarLeftButton,
            s.horizontalScrollbarRightButton, s.verticalScrollbar, s.verticalScrollbarThumb,
            s.verticalScrollbarUpButton, s.verticalScrollbarDownButton, s.scrollView })
            if (st != null) yield return st;
        if (s.customStyles != null)
            foreach (GUIStyle st in s.customStyles)
                if (st != null) yield return st;
    }

    // Recolours every state of a style; the menu sound and setting styles stay untouched.
    // Returns the number of backgrounds replaced.
    static int Style(GUIStyle st)
    {
        int replaced = 0;
        string sn = st.name ?? "";
        if (sn.StartsWith("menuSound") || sn.StartsWith("menuSetting")) return 0;
        if (dbg) UnityEngine.Debug.Log("[theme] style " + sn
            + " bg=" + (st.normal.background != null ? st.normal.background.name : "-")
            + " on=" + (st.onNormal.background != null ? st.onNormal.background.name : "-")
            + " text=" + st.normal.textColor);
        GUIStyleState[] states = new GUIStyleState[]
        {
            st.normal, st.hover, st.active, st.focused,
            st.onNormal, st.onHover, st.onActive, st.onFocused
        };
        foreach (GUIStyleState state in states)
        {
            if (state == null) continue;
            if (state.background != null)
            {
                Texture2D tex = Recolor(state.background);
                // Recolor hands back the same texture when nothing changed, so only real
                // replacements are counted.
                if (tex != null && tex != state.background)
                {
                    state.background = tex;
                    replaced++;
                }
            }
            state.textColor = TextColor(state.textColor);
        }
        return replaced;
    }

    // Green text turns gold, dark saturated text is brightened, other dark text turns cream.
    static Color TextColor(Color c)
    {
        float h, s, v;
        Color.RGBToHSV(c, out h, out s, out v);
        float hd = h * 360f;
        // Example: (0.2, 0.8, 0.2) has hue 120° and saturation 0.75, so it becomes gold with the
        // original alpha.
        if (hd > 65f && hd < 160f && s > .3f) return new Color(gold.r, gold.g, gold.b, c.a);
        // Example: (0.5, 0.1, 0.1) has hue 0°, saturation 0.8 and value 0.5, so it keeps its hue
        // and saturation and is raised to value 0.98.
        if (s > .35f && v < .7f)
        {
            Color warm = Color.HSVToRGB(h, Mathf.Min(.85f, s), .98f);
            warm.a = c.a;
            return warm;
        }
        // Example: grey (0.3, 0.3, 0.3) has saturation 0 and value 0.3, so it becomes cream;
        // lighter unsaturated text is kept.
        if (v < .42f) return new Color(cream.r, cream.g, cream.b, c.a);
        return c;
    }

    static bool Sand(float hd, float s, float v) { return hd >= 20f && hd <= 60f && s >= .05f && s <= .42f && v >= .45f; }
    static bool Green(float hd, float s, float v) { return hd > 65f && hd < 160f && s > .3f && v > .18f; }
    /// <summary>
    /// DullGreen overlaps Green for moderately saturated darker greens; Map tests it first, so on
    /// panels those pixels go navy rather than gold.
    /// </summary>
    static bool DullGreen(float hd, float s, float v) { return hd > 65f && hd < 175f && s >= .08f && s <= .5f && v >= .12f && v <= .62f; }

    static bool CardFill(float hd, float s, float v)
    {
        return hd >= 18f && hd <= 175f && s >= .05f && s <= .78f && v >= .33f;
    }

    // Card textures: dark brown shades become dark blue, the card fill a navy ramp.
    static Color MapCard(Color c)
    {
        if (c.a < .02f) return c;
        float h, s, v;
        Color.RGBToHSV(c, out h, out s, out v);
        float hd = h * 360f;
        // Dark brown shades map to hue 268°, with value rising from 0.115 at v 0.1 to about 0.29
        // just below v 0.5.
        if (hd >= 8f && hd <= 50f && s >= .25f && s <= .9f && v >= .1f && v < .5f)
        {
            Color mist = Color.HSVToRGB(268f / 360f, .42f, .07f + v * .45f);
            mist.a = c.a;
            return mist;
        }
        if (!CardFill(hd, s, v)) return c;
        // Example: v 0.665 gives t 0.5, so the fill becomes hue 266° at saturation 0.43 and value
        // 0.175.
        float t = Mathf.Clamp01((v - .33f) / .67f);
        Color r = Color.HSVToRGB(266f / 360f, .46f - .06f * t, .1f + .15f * t);
        r.a = c.a;
        return r;
    }

    // Selection fill: saturated orange shades become a navy gradient.
    static Color MapSel(Color c)
    {
        if (c.a < .02f) return c;
        float h, s, v;
        Color.RGBToHSV(c, out h, out s, out v);
        float hd = h * 360f;
        if (hd >= 12f && hd <= 52f && s >= .45f && v >= .45f && v < .97f)
        {
            // Example: v 0.7 gives t 0.5 and a result at hue 270° (0.75), saturation 0.5 and value
            // 0.34.
            float t = Mathf.Clamp01((v - .45f) / .5f);
            Color r = Color.HSVToRGB(.75f, .5f, .26f + .16f * t);
            r.a = c.a;
            return r;
        }
        return c;
    }

    static Color Map(Color c, bool sand, bool green)
    {
        if (c.a < .02f) return c; // nearly transparent pixels stay as they are
        float h, s, v;
        Color.RGBToHSV(c, out h, out s, out v);
        float hd = h * 360f;
        if (sand && DullGreen(hd, s, v))
        {
            // Example: (0.3, 0.5, 0.3) has saturation 0.4 and value 0.5, so t is 0.76 and the
            // result has value about 0.171.
            float t = Mathf.Clamp01((v - .12f) / .5f);
            Color r = Color.HSVToRGB(268f / 360f, .4f, .08f + .12f * t);
            r.a = c.a;
            return r;
        }
        if (sand && Sand(hd, s, v))
        {
            // Lighter sand gives a lighter, slightly less saturated navy: v 0.725 gives t 0.5,
            // saturation 0.39 and value 0.135.
            float t = Mathf.Clamp01((v - .45f) / .55f);
            Color r = Color.HSVToRGB(268f / 360f, .36f + .06f * (1f - t), .07f + .13f * t);
            r.a = c.a;
            return r;
        }
        if (green && Green(hd, s, v))
        {
            // Green keeps its saturation and value, each raised by 5% and capped at 1, while the
            // hue moves to 38°.
            Color r = Color.HSVToRGB(38f / 360f, Mathf.Min(1f, s * 1.05f), Mathf.Min(1f, v * 1.05f));
            r.a = c.a;
            return r;
        }
        return c;
    }

    // Panel textures: windows, backgrounds, partitions and the quick-fight button.
    static bool PanelTex(string n)
    {
        return n.StartsWith("window_") || n.StartsWith("bg_")
            || n.StartsWith("partition_") || n.StartsWith("btn_quickfight");
    }

    // Shop and item card textures.
    static bool CardTex(string n)
    {
        return n.StartsWith("bg_buycloth") || n.StartsWith("bg_buyweapon")
            || n.StartsWith("bg_item_") || n.StartsWith("bg_itemw_")
            || n == "bg_hover" || n == "weapon_num_part";
    }

    // Green button textures that take the gold ramp.
    static bool GreenTex(string n)
    {
        return n.StartsWith("btn_green") || n.StartsWith("btn_stat_")
            || n.StartsWith("btn_zoom_set") || n.StartsWith("btn_row_01_fullscreen");
    }

    static Texture2D Recolor(Texture2D src)
    {
        int id = src.GetInstanceID();
        Texture2D recolored;
        // A hit covers both the source ID and the ID of a texture produced here, so a recoloured
        // copy that is met again is returned as itself and never recoloured twice.
        if (cache.TryGetValue(id, out recolored)) return recolored;
        string tn = (src.name ?? "").ToLowerInvariant();
        // The active battle line gets the selection ramp.
        bool keepRed = tn == "bg_battle_line_active";
        // Classification order matters: the battle line wins over card names, and card names win
        // over panel names, so each texture gets a single ramp family.
        bool cardFill = !keepRed && CardTex(tn);
        bool panel = !keepRed && !cardFill && PanelTex(tn);
        bool green = panel || GreenTex(tn);
        // Textures outside every group are cached as themselves without reading any pixels, unless
        // a dump folder is set; in that case they still go through the copy below so they get
        // written out.
        if (!green && !cardFill && !keepRed && dump == "") { if (dbg) UnityEngine.Debug.Log("[theme] keep " + src.name + " " + src.width + "x" + src.height); cache[id] = src; return src; }
        Texture2D outTex = null;
        try
        {
            int w = src.width, h = src.height;
            if (w <= 0 || h <= 0 || w * h > 16777216) { cache[id] = src; return src; }
            // Copying through a temporary sRGB render texture and ReadPixels gives readable pixels
            // even when the source texture itself is not readable.
            RenderTexture rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            RenderTexture previous = RenderTexture.active;
            Graphics.Blit(src, rt);
            RenderTexture.active = rt;
            bool hasMips = src.mipmapCount > 1;
            Texture2D copy = new Texture2D(w, h, TextureFormat.RGBA32, hasMips);
            copy.ReadPixels(new Rect(0, 0, w, h), 0, 0, false);
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(rt);
            Color[] px = copy.GetPixels();
            if (dump != "")
            {
                try
                {
                    System.IO.Directory.CreateDirectory(dump);
                    System.IO.File.WriteAllBytes(System.IO.Path.Combine(dump, src.name + ".png"), copy.EncodeToPNG());
                }
                catch { }
            }
            int visible = 0, sandN = 0, greenN = 0;
            // These counts feed only the debug log below; they don't choose the ramp.
            for (int i = 0; i < px.Length; i++)
            {
                Color c = px[i];
                if (c.a < .1f) continue;
                visible++;
                float hu, s, v;
                Color.RGBToHSV(c, out hu, out s, out v);
                float hd = hu * 360f;
                if (Sand(hd, s, v)) sandN++; else if (Green(hd, s, v)) greenN++;
            }
            // Panels take the sand ramp; panels and green buttons take the gold ramp.
            bool son = !cardFill && !keepRed && PanelTex(tn);
            bool gon = !cardFill && !keepRed && green;
            if (dbg && (sandN > 0 || greenN > 0)) UnityEngine.Debug.Log("[theme] tex " + src.name + " " + w + "x" + h
                + " sand " + (visible > 0 ? sandN * 100 / visible : 0) + "% green "
                + (visible > 0 ? greenN * 100 / visible : 0) + "% -> " + (son ? "S" : "") + (gon ? "G" : ""));
            bool changed = false;
            if (keepRed || cardFill || son || gon)
                for (int i = 0; i < px.Length; i++)
                {
                    // MapSel, MapCard and Map each return their input when a pixel doesn't match,
                    // so changed stays false for textures that have nothing to map.
                    Color nc = keepRed ? MapSel(px[i]) : cardFill ? MapCard(px[i]) : Map(px[i], son, gon);
                    if (nc != px[i]) { px[i] = nc; changed = true; }
                }
            if (changed)
            {
                copy.SetPixels(px);
                copy.filterMode = src.filterMode;
                copy.wrapMode = src.wrapMode;
                copy.anisoLevel = src.anisoLevel;
                copy.name = src.name + "_cc";
                // Apply uploads the pixels, rebuilds mipmaps when the copy has them, and drops the
                // CPU-side copy, which makes the texture non-readable.
                copy.Apply(hasMips, true);
                outTex = copy;
            }
            else
            {
                UnityEngine.Object.Destroy(copy);
                outTex = src;
            }
        }
        catch (Exception e) { UnityEngine.Debug.Log("[ContraRecovery] theme texture " + src.name + ": " + e.Message); outTex = src; }
        cache[id] = outTex;
        cache[outTex.GetInstanceID()] = outTex;
        return outTex;
    }

    static readonly bool dbg = RecoveryBootstrap.Flag("-local-theme-debug");
    static readonly string dump = RecoveryBootstrap.Argument("-local-theme-dump", "");
    static readonly HashSet<int> doneSkins = new HashSet<int>();
    static readonly Dictionary<int, Texture2D> cache = new Dictionary<int, Texture2D>();
    static readonly Color cream = new Color(.93f, .89f, .78f);
    static readonly Color gold = new Color(1f, .82f, .34f);
}
