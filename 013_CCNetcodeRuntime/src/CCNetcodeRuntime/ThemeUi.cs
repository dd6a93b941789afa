using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace CCNetcodeRuntime
{
    /// <summary>
    /// The wide drawing of the Halloween look: the level plaque turned
    /// into two pumpkins around a recoloured bar, skulls beside the top
    /// bar, spiderwebs and a ghost on panel headers and corners, and the
    /// main page's poster swapped for the picture kept for this look.
    ///
    /// Every hook can fail, and none of them may throw the game out: the
    /// plaque falls back to the stock one, the rest draw without their
    /// decoration. Each failure is said once.
    /// </summary>
    public static class ThemeUi
    {
        private const BindingFlags Shared = BindingFlags.DeclaredOnly | BindingFlags.Static |
                                            BindingFlags.NonPublic | BindingFlags.Public;
        private const string BarStyle = "pb", PosterAssets = "https://poster-art.example/api/game/bank/asset/",
            ClassicLook = "classic", HalloweenLook = "halloween";

        /// <summary>The orange the bar's fill is recoloured to.</summary>
        internal static readonly Color BarColor = new Color32(0xf0, 0x78, 0x1a, 0xff);
        private static readonly Color Dim = new Color(0.6f, 0.56f, 0.56f, 1f);
        private const float Badge = 38f, BarWidth = 212f, Gap = 5f, LogoWidth = 159f,
            RightButtons = 112f, TopArt = 40f, HeaderWeb = 38f, BandTop = 15f, Ghost = 40f,
            CornerWeb = 92f, ModelLeft = 115f;

        // The tinted picture is made once per stock picture and kept.
        private static readonly Dictionary<Texture2D, Texture2D> Fills = new Dictionary<Texture2D, Texture2D>();

        private static bool _plaqueBound, _plaqueOff, _barBound, _tintOff;
        private static int _toldDraw;

        /// <summary>What was read off each action: which of its string
        /// fields holds the picture address, and the answer for the last
        /// address and look seen.</summary>
        private static readonly Dictionary<object, PosterSeen> _posterSeen =
            new Dictionary<object, PosterSeen>();
        private static Func<short> _level;
        private static Func<int> _exp, _maxExp;
        private static StockBar _stockBar;
        private static GUISkin _stockBars;
        // The stock bar's skin with its fill picture swapped for the tinted one.
        private static GUISkin _tintedBars;
        private static GUIStyle _room, _line, _number, _shadow, _nextNumber, _nextShadow;
        private static RectOffset _barPadding;
        private static GUILayoutOption[] _badgeRoom;

        private static bool _posterBound, _posterOff;
        private static Type _actionType;
        private static MethodInfo _ico;
        private static ConstructorInfo _loadPicture;
        private static FieldInfo[] _actionStrings;

        private delegate void StockBar(float width, float max, float exp, GUISkin skin, string style);

        private sealed class PosterSeen
        {
            public string Address, Look, Sha;
            public int Field = -1;
        }

        /// <summary>One load of a poster picture: the loader object, the
        /// picture once it is in hand, and how often it was tried.</summary>
        private sealed class PosterLoad
        {
            public object Loader;
            public Texture2D Art;
            public int Tries;
            public float Started, NextLook;
            public bool Told;
        }

        /// <summary>The poster loads, by picture name.</summary>
        private static readonly Dictionary<string, PosterLoad> _posterLoads =
            new Dictionary<string, PosterLoad>();

        /// <summary>Seconds a load is waited before it is tried again, and
        /// how often a pending load is looked at.</summary>
        private const float PosterRetry = 30f, PosterPoll = 0.5f;
        private const int MaxPosters = 16, PosterTries = 5;

        /// <summary>The level plaque: the stock bar between the number you
        /// are on and the next one. The figures and the bar are the game's
        /// own, read through bound getters.</summary>
        public static bool LevelPlaque()
        {
            if (!Halloween() || _plaqueOff) return false;
            int level;
            int exp;
            int max;
            try
            {
                if (!_plaqueBound) BindPlaque();
                if (_plaqueOff) return false;
                level = _level();
                exp   = _exp();
                max   = _maxExp();
            }
            catch (Exception e)
            {
                _plaqueOff = true;
                Debug.LogWarning("[CCNetcode] theme: the stock level plaque from now on (" +
                                 e.GetType().Name + ")");
                return false;
            }

            Rect badge = GUILayoutUtility.GetRect(Badge, Badge, _badgeRoom);
            GUILayout.Space(Gap);
            _stockBar(BarWidth, max, exp, BarSkin(), BarStyle);
            GUILayout.Space(Gap);
            Rect next = GUILayoutUtility.GetRect(Badge, Badge, _badgeRoom);

            if (Event.current.type != EventType.Repaint) return true;
            try
            {
                Pumpkin(badge, level.ToString(CultureInfo.InvariantCulture), false);
                Pumpkin(next, (level + 1).ToString(CultureInfo.InvariantCulture), true);
            }
            catch (Exception e)
            {
                TellDraw(0, e);
            }
            return true;
        }

        /// <summary>The game's picture for this bar, tinted, kept for every
        /// bar after it.</summary>
        public static Texture2D BarFill(Texture2D stock)
        {
            if (stock == null) return null;
            Texture2D made;
            if (Fills.TryGetValue(stock, out made)) return made;
            try
            {
                made = Recolour(stock);
            }
            catch (Exception e)
            {
                made = null;
                TellDraw(4, e);
            }
            Fills[stock] = made;
            return made;
        }

        /// <summary>The main page's poster under this look: the picture named
        /// for the look in the action's address. A picture not here yet is
        /// asked for, and the stock poster stays until it is in hand.</summary>
        public static Texture2D Poster(object action, Texture2D stock)
        {
            if (_posterOff || action == null) return stock;
            try
            {
                if (!_posterBound) BindPoster();
                if (_posterOff || !_actionType.IsInstanceOfType(action)) return stock;
                string sha = Seen(action, Halloween() ? HalloweenLook : ClassicLook);
                if (sha == null) return stock;
                Texture2D art = Load(sha);
                if (art == null) return stock;
                // The picture is trimmed the way the stock one is.
                if (stock != null)
                {
                    if (art.filterMode != stock.filterMode) art.filterMode = stock.filterMode;
                    if (art.wrapMode != stock.wrapMode) art.wrapMode = stock.wrapMode;
                }
                return art;
            }
            catch (Exception e)
            {
                _posterOff = true;
                Debug.LogWarning("[CCNetcode] theme: the main page's poster stays as the stock one (" +
                                 e.GetType().Name + ": " + e.Message + ")");
                return stock;
            }
        }

        /// <summary>The action's picture name in this look, read off its
        /// address, once for as long as that address stands. The field is
        /// found by its value, the first string field holding an asset
        /// address.</summary>
        private static string Seen(object action, string look)
        {
            PosterSeen seen;
            if (!_posterSeen.TryGetValue(action, out seen))
            {
                if (_posterSeen.Count >= 64) _posterSeen.Clear();
                seen = new PosterSeen();
                for (int i = 0; i < _actionStrings.Length && seen.Field < 0; i++)
                {
                    string address = _actionStrings[i].GetValue(action) as string;
                    if (address != null && address.StartsWith("https://asset-bank.example/api/game/bank/asset/",
                                              StringComparison.Ordinal)) seen.Field = i;
                }
                _posterSeen[action] = seen;
            }
            if (seen.Field < 0) return null;
            string now = _actionStrings[seen.Field].GetValue(action) as string;
            if (!ReferenceEquals(now, seen.Address) || !ReferenceEquals(look, seen.Look))
            {
                seen.Address = now;
                seen.Look = look;
                seen.Sha = LookPicture(now, look);
            }
            return seen.Sha;
        }

        /// <summary>The picture of this name, loaded once and kept. A load is
        /// looked at every half second, given half a minute, and tried five
        /// times before the stock picture is left for good.</summary>
        private static Texture2D Load(string sha)
        {
            PosterLoad load;
            if (!_posterLoads.TryGetValue(sha, out load))
            {
                if (_posterLoads.Count >= MaxPosters) return null;
                load = new PosterLoad();
                _posterLoads[sha] = load;
            }
            if (load.Art != null) return load.Art;
            float now = Time.realtimeSinceStartup;
            if (now < load.NextLook) return null;
            load.NextLook = now + PosterPoll;
            if (load.Loader != null)
            {
                load.Art = _ico.Invoke(load.Loader, null) as Texture2D;
                if (load.Art != null || now - load.Started < PosterRetry) return load.Art;
            }
            if (load.Tries >= PosterTries)
            {
                if (!load.Told)
                {
                    load.Told = true;
                    Debug.LogWarning("[CCNetcode] theme: the main page's poster for this look did not load in " +
                                     PosterTries + " tries, the stock one stays");
                }
                return null;
            }
            load.Tries++;
            load.Started = now;
            string address = "https://asset-bank.example/api/game/bank/asset/" + sha + ".png" +
                             (load.Tries > 1 ? "?try=" + load.Tries.ToString(CultureInfo.InvariantCulture) : "");
            load.Loader = _loadPicture.Invoke(new object[] { address });
            return null;
        }

        /// <summary>The picture's name for the look, out of a picture address:
        /// the 64 lowercase hex digits after "look=" in its query, unless it
        /// names the picture the address already points at.</summary>
        internal static string LookPicture(string address, string look)
        {
            if (address == null || address.Length > 400 ||
                !address.StartsWith("https://asset-bank.example/api/game/bank/asset/", StringComparison.Ordinal)) return null;
            int start = address.IndexOf('?');
            if (start < "https://asset-bank.example/api/game/bank/asset/".Length) return null;
            string asset = address.Substring("https://asset-bank.example/api/game/bank/asset/".Length,
                start - "https://asset-bank.example/api/game/bank/asset/".Length);
            string[] ways = address.Substring(start + 1).Split('&');
            for (int i = 0; i < ways.Length; i++)
            {
                if (!ways[i].StartsWith(look + "=", StringComparison.Ordinal)) continue;
                string sha = ways[i].Substring(look.Length + 1);
                if (sha.Length != 64) return null;
                for (int j = 0; j < sha.Length; j++)
                {
                    char c = sha[j];
                    if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) return null;
                }
                return asset == sha + ".png" ? null : sha;
            }
            return null;
        }

        /// <summary>Skulls either side of the last laid-out element of the
        /// top bar, each only where it clears the logo and the buttons on
        /// the right.</summary>
        public static void TopBar()
        {
            if (!Halloween() || Event.current.type != EventType.Repaint) return;
            try
            {
                if (!_barBound) BindBar();
                if (_barPadding == null) return;
                Rect band = GUILayoutUtility.GetLastRect();
                float top = band.y + (band.height - TopArt) / 2f;
                if (band.x - 8f - TopArt >= _barPadding.left + LogoWidth + 8f)
                    Art(new Rect(band.x - 8f - TopArt, top, TopArt, TopArt), "skull", false);
                if (band.xMax + 8f + TopArt <= Screen.width - _barPadding.right - RightButtons - 8f)
                    Art(new Rect(band.xMax + 8f, top, TopArt, TopArt), "skull", true);
            }
            catch (Exception e) { TellDraw(1, e); }
        }

        /// <summary>A spider web at the right end of the last laid-out
        /// title, and a ghost beside the web.</summary>
        public static void PanelHeader()
        {
            if (!Halloween() || Event.current.type != EventType.Repaint) return;
            try
            {
                Rect title = GUILayoutUtility.GetLastRect();
                Art(new Rect(title.xMax - HeaderWeb - 4f, title.y + BandTop, HeaderWeb, HeaderWeb),
                    "web", true);
                Art(new Rect(title.xMax - HeaderWeb - 10f - Ghost, title.y + BandTop + 16f - Ghost / 2f,
                    Ghost, Ghost), "ghost", false);
            }
            catch (Exception e) { TellDraw(2, e); }
        }

        /// <summary>A corner web at the top left of the last laid-out
        /// element, only where it is wide enough for the HQ's models.</summary>
        public static void HqCorner()
        {
            if (!Halloween() || Event.current.type != EventType.Repaint) return;
            try
            {
                Rect title = GUILayoutUtility.GetLastRect();
                if (title.width < ModelLeft) return;
                Art(new Rect(title.x, title.y, CornerWeb, CornerWeb), "web", false);
            }
            catch (Exception e) { TellDraw(3, e); }
        }

        /// <summary>A web in the character stats window's top left corner,
        /// where the element is at least as wide as the web.</summary>
        public static void StatCorner()
        {
            if (!Halloween() || Event.current.type != EventType.Repaint) return;
            try
            {
                Rect title = GUILayoutUtility.GetLastRect();
                if (title.width < CornerWeb) return;
                Art(new Rect(title.x, title.y, CornerWeb, CornerWeb), "web", false);
            }
            catch (Exception e) { TellDraw(3, e); }
        }

        /// <summary>Whether the Halloween look stands this frame: GameTheme
        /// is asked once per frame and the answer kept.</summary>
        private static bool Halloween()
        {
            int now = Time.frameCount;
            if (now != _frameSeen)
            {
                _frameSeen = now;
                _frameHalloween = GameTheme.Halloween;
            }
            return _frameHalloween;
        }

        private static int _frameSeen = -1;
        private static bool _frameHalloween;

        private static void TellDraw(int hook, Exception e)
        {
            if ((_toldDraw & 1 << hook) != 0) return;
            _toldDraw |= 1 << hook;
            string[] names = { "the level plaque", "the top bar", "a panel header",
                               "the character window", "a bar's fill" };
            Debug.LogWarning("[CCNetcode] theme: " + names[hook] + " drew without its decoration (" +
                             e.GetType().Name + ": " + e.Message + ")");
        }

        private static void Art(Rect r, string name, bool mirrored)
        {
            Texture2D art = ThemeArt.Get(name);
            if (art == null) return;
            if (mirrored)
                GUI.DrawTextureWithTexCoords(r, art, new Rect(1f, 0f, -1f, 1f));
            else
                GUI.DrawTexture(r, art, ScaleMode.ScaleToFit, true);
        }

        /// <summary>The colours of the numbers on the pumpkins and of
        /// their outline.</summary>
        private static readonly Color Face = new Color(1f, 1f, 1f, 1f);
        private static readonly Color Outline = new Color(0.078f, 0.071f, 0.122f, 1f);
        private static readonly Color NextFace = new Color(0.86f, 0.82f, 0.74f, 1f);

        /// <summary>One of the two pumpkins: the next one's dimmed,
        /// so the eye reads the running one first.</summary>
        private static void Pumpkin(Rect badge, string text, bool next)
        {
            Texture2D art = ThemeArt.Get("badge");
            Color was = GUI.color;
            try
            {
                if (next) GUI.color = was * Dim;
                GUI.DrawTexture(new Rect(badge.center.x - 22f, badge.center.y - 24f, 44f, 44f),
                    art, ScaleMode.ScaleToFit, true);
            }
            finally
            {
                GUI.color = was;
            }
            // The number sits three pixels lower, outlined by four
            // shadow copies a pixel off either side.
            Rect r = new Rect(badge.x, badge.y + 3f, badge.width, badge.height);
            GUIStyle face = next ? _nextNumber : _number;
            GUIStyle shadow = next ? _nextShadow : _shadow;
            GUI.Label(new Rect(r.x - 1f, r.y, r.width, r.height), text, shadow);
            GUI.Label(new Rect(r.x + 1f, r.y, r.width, r.height), text, shadow);
            GUI.Label(new Rect(r.x, r.y - 1f, r.width, r.height), text, shadow);
            GUI.Label(new Rect(r.x, r.y + 1f, r.width, r.height), text, shadow);
            GUI.Label(r, text, face);
        }

        /// <summary>The bar's skin: a copy of the game's bar styles with the
        /// fill picture swapped for the tinted one, made on a repaint; the
        /// game's own skin while that cannot be made.</summary>
        private static GUISkin BarSkin()
        {
            if (_tintedBars != null) return _tintedBars;
            if (_tintOff || Event.current.type != EventType.Repaint) return _stockBars;
            Texture2D stock = _line.normal.background;
            Texture2D filled = BarFill(stock);
            if (filled == null)
            {
                _tintOff = true;
                return _stockBars;
            }
            GUIStyle tinted = new GUIStyle(_line);
            foreach (GUIStyleState state in
                     new[] { tinted.normal, tinted.hover, tinted.active, tinted.focused,
                             tinted.onNormal, tinted.onHover, tinted.onActive, tinted.onFocused })
            {
                if (state.background == stock) state.background = filled;
            }
            GUISkin skin = ScriptableObject.CreateInstance<GUISkin>();
            skin.hideFlags = HideFlags.HideAndDontSave;
            skin.customStyles = new[] { new GUIStyle(_room), tinted };
            _tintedBars = skin;
            return skin;
        }

        /// <summary>The picture recoloured to the bar colour: each pixel's
        /// lightness against the picture's mean lightness scales the colour,
        /// and what is lighter than the mean brightens toward white. The
        /// alpha is kept. A failure destroys the half-made texture.</summary>
        private static Texture2D Recolour(Texture2D stock)
        {
            int w = stock.width, h = stock.height;
            Texture2D to = new Texture2D(w, h, TextureFormat.ARGB32, stock.mipmapCount > 1);
            try
            {
                RenderTexture scratch = RenderTexture.GetTemporary(w, h);
                RenderTexture was = RenderTexture.active;
                try
                {
                    Graphics.Blit(stock, scratch);
                    RenderTexture.active = scratch;
                    to.ReadPixels(new Rect(0, 0, w, h), 0, 0, false);
                }
                finally
                {
                    RenderTexture.active = was;
                    RenderTexture.ReleaseTemporary(scratch);
                }
                Color32[] ps = to.GetPixels32();
                double sum = 0, weight = 0;
                for (int i = 0; i < ps.Length; i++)
                {
                    double a = ps[i].a / 255.0;
                    sum += Lightness(ps[i]) * a;
                    weight += a;
                }
                // The picture's mean lightness, weighted by alpha.
                float bar = weight > 0 ? (float)(sum / weight) : 0f;
                if (bar < 0.02f) throw new InvalidOperationException("the picture " + stock.name +
                                                                     " has no light to recolour");
                // Past the mean the pixel brightens toward white.
                Color tint = BarColor;
                for (int i = 0; i < ps.Length; i++)
                {
                    float use = Lightness(ps[i]) / bar;
                    Color pixel = use <= 1f
                        ? tint * use
                        : Color.Lerp(tint, Color.white, Mathf.Clamp01((use - 1f) * 1.2f));
                    byte alpha = ps[i].a;
                    ps[i] = pixel;
                    ps[i].a = alpha;
                }
                to.SetPixels32(ps);
                to.Apply(true, false);
                to.name = stock.name + "_halloween";
                to.wrapMode = stock.wrapMode;
                to.filterMode = stock.filterMode;
                to.hideFlags = HideFlags.HideAndDontSave;
                return to;
            }
            catch (Exception)
            {
                UnityEngine.Object.Destroy(to);
                throw;
            }
        }

        private static float Lightness(Color32 c)
        {
            return (0.299f * c.r + 0.587f * c.g + 0.114f * c.b) / 255f;
        }

        private static void BindPlaque()
        {
            _plaqueBound = true;
            string missing = null;
            try
            {
                Type level   = Game.Find("ie");
                Type window  = Game.Find("ep");
                Type bar     = Game.Find("GUIProgressBar");
                MethodInfo getLevel = level != null ? level.GetMethod("get_Level", Shared, null, Type.EmptyTypes, null) : null;
                MethodInfo getExp   = level != null ? level.GetMethod("get_Exp", Shared, null, Type.EmptyTypes, null) : null;
                MethodInfo getMax   = level != null ? level.GetMethod("get_MaxExp", Shared, null, Type.EmptyTypes, null) : null;
                MethodInfo stock    = bar != null ? bar.GetMethod("ProgressBar", Shared, null,
                    new[] { typeof(float), typeof(float), typeof(float), typeof(GUISkin), typeof(string) }, null) : null;
                GUISkin barSkin = Skin(window, "get_ProgressBar");
                GUISkin textSkin = Skin(window, "get_Text");
                if (getLevel == null || getLevel.ReturnType != typeof(short) ||
                    getExp == null || getExp.ReturnType != typeof(int) ||
                    getMax == null || getMax.ReturnType != typeof(int))
                    missing = "ie.get_Level/get_Exp/get_MaxExp";
                else if (stock == null || stock.ReturnType != typeof(void))
                    missing = "GUIProgressBar.ProgressBar(float, float, float, GUISkin, string)";
                else if (barSkin == null || textSkin == null)
                    missing = "ep.get_ProgressBar/get_Text";
                else
                {
                    GUIStyle room = barSkin.FindStyle("pbBackground");
                    GUIStyle line = barSkin.FindStyle("pbLine");
                    GUIStyle number = textSkin.FindStyle("progressLvlCur");
                    GUIStyle nextNumber = textSkin.FindStyle("progressLvlNext");
                    if (room == null || line == null || line.normal.background == null)
                        missing = "the progress bar styles";
                    else if (number == null || nextNumber == null)
                        missing = "the level number styles";
                    else if (ThemeArt.Get("badge") == null)
                        missing = "the pumpkin picture";
                    else
                    {
                        _level = (Func<short>)Delegate.CreateDelegate(typeof(Func<short>), getLevel);
                        _exp   = (Func<int>)Delegate.CreateDelegate(typeof(Func<int>), getExp);
                        _maxExp = (Func<int>)Delegate.CreateDelegate(typeof(Func<int>), getMax);
                        _stockBar = (StockBar)Delegate.CreateDelegate(typeof(StockBar), stock);
                        _stockBars = barSkin;
                        _room = room;
                        _line = line;
                        _badgeRoom = new[] { LayoutOptions.Width(Badge), LayoutOptions.Height(Badge) };
                        _number = Tinted(number, Face);
                        _shadow = Tinted(number, Outline);
                        _nextNumber = Tinted(nextNumber, NextFace);
                        _nextShadow = Tinted(nextNumber, Outline);
                    }
                }
            }
            catch (Exception e)
            {
                missing = e.GetType().Name;
            }
            if (missing == null) return;
            _plaqueOff = true;
            Debug.LogWarning("[CCNetcode] theme: the stock level plaque stays in the Halloween look, " +
                             missing + " not found");
        }

        private static void BindPoster()
        {
            _posterBound = true;
            string missing = null;
            try
            {
                Type window = Game.Find("u");
                MethodInfo getAction = window != null ? window.GetMethod("get_Action",
                    BindingFlags.Static | BindingFlags.Public, null, Type.EmptyTypes, null) : null;
                _actionType = getAction != null ? getAction.ReturnType : null;
                // The action's picture, read through its own getter once
                // the loader made for an address is in hand.
                _ico = _actionType != null ? _actionType.GetMethod("get_Ico", BindingFlags.Instance |
                    BindingFlags.Public, null, Type.EmptyTypes, null) : null;
                List<FieldInfo> found = new List<FieldInfo>();
                if (_actionType != null)
                    foreach (FieldInfo f in _actionType.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance |
                                                                  BindingFlags.Public | BindingFlags.NonPublic))
                        if (f.FieldType == typeof(string)) found.Add(f);
                _actionStrings = found.ToArray();
                _loadPicture = _actionType != null ? _actionType.GetConstructor(BindingFlags.Instance |
                    BindingFlags.Public, null, new[] { typeof(string) }, null) : null;
                if (_ico == null || _ico.ReturnType != typeof(Texture2D))
                    missing = "u.get_Action().get_Ico()";
                else if (_loadPicture == null)
                    missing = "the action's constructor (string)";
                else if (_actionStrings.Length == 0)
                    missing = "the action's address field";
            }
            catch (Exception e)
            {
                missing = e.GetType().Name;
            }
            if (missing == null) return;
            _posterOff = true;
            Debug.LogWarning("[CCNetcode] theme: the main page's poster stays as the stock one, " +
                             missing + " not found");
        }

        private static void BindBar()
        {
            _barBound = true;
            // The padding of the game's own top bar, so the skulls
            // can be held clear of the logo and the buttons beside it.
            try
            {
                GUISkin skin = Skin(Game.Find("ep"), "get_Backgound");
                GUIStyle band = skin != null ? skin.FindStyle("menuRow01") : null;
                if (band != null) _barPadding = band.padding;
            }
            catch (Exception)
            {
                _barPadding = null;
            }
            if (_barPadding == null)
                Debug.LogWarning("[CCNetcode] theme: the top bar's style menuRow01 not found, no skulls beside the quick battle button");
        }

        private static GUISkin Skin(Type skins, string getter)
        {
            MethodInfo g = skins != null ? skins.GetMethod(getter, Shared, null, Type.EmptyTypes, null) : null;
            return g != null && g.ReturnType == typeof(GUISkin) ? g.Invoke(null, null) as GUISkin : null;
        }

        /// <summary>The game's text styles with their backgrounds taken
        /// off, so the word is drawn on nothing of their own.</summary>
        private static GUIStyle Bare(GUIStyle source)
        {
            GUIStyle style = new GUIStyle(source);
            foreach (GUIStyleState state in new[] { style.normal, style.hover, style.active, style.focused,
                                                    style.onNormal, style.onHover, style.onActive, style.onFocused })
                state.background = null;
            return style;
        }

        private static GUIStyle Tinted(GUIStyle source, Color color)
        {
            GUIStyle style = Bare(source);
            // The level numbers are plain labels: only the normal, hover
            // and active states are given the colour.
            style.normal.textColor = style.hover.textColor = style.active.textColor = color;
            return style;
        }
    }
}
