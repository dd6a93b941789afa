/*
 * Swaps a menu GUITexture's stock texture for a JPEG from the data folder while
 * GameTheme.Halloween is on, and puts the stock texture back when it is off. Install creates a
 * hidden persistent object whose HqBackgroundHost calls Tick every frame. Tick reruns Apply only
 * when the active scene or GameTheme.Version changes. Load reads the picture once and caches it,
 * and any failure sets _unavailable, which stops all further texture changes for the run.
 */
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CCNetcodeRuntime
{
    // Swaps the stock menu background (a GUITexture showing bg_gamebg02) for
    // cc_hq/background.jpg from the data folder while the Halloween theme is on,
    // and puts the stock texture back otherwise.
    public static class HqBackground
    {
        private const string Folder = "cc_hq";
        private const string FileName = "background.jpg";
        private const string StockTexture = "bg_gamebg02";
        private const string MenuScene = "MainMenu";

        private static HqBackgroundHost _host;
        private static Texture2D _picture;
        private static Texture _stock;
        private static bool _unavailable;
        private static bool _toldApplied, _toldRestored, _toldMissingStock;
        /// <summary>
        /// _scene and _theme hold what Apply last ran for, and Tick compares against them.
        /// </summary>
        private static int _theme = -1;
        private static Scene _scene;

        // Creates the hidden, persistent host that drives Tick every frame.
        public static void Install()
        {
            if (_host != null || _unavailable) return;
            try
            {
                GameObject go = new GameObject("CCNetcode hq background");
                // HideAndDontSave together with DontDestroyOnLoad keeps the host alive across
                // scene loads, so Tick keeps running in every scene.
                go.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(go);
                _host = go.AddComponent<HqBackgroundHost>();
            }
            catch (System.Exception e)
            {
                _unavailable = true;
                Debug.LogWarning("[CCNetcode] hq background: not installed, the stock picture stays (" + e.Message + ")");
            }
        }

        // On every theme switch: the picture is loaded the first time Halloween is chosen.
        internal static void OnTheme(bool halloween)
        {
            // Installing here lets a theme switch that comes before any explicit Install still
            // start the ticking.
            Install();
            if (!halloween || _picture != null || _unavailable) return;
            try { Load(); }
            catch (System.Exception e)
            {
                _unavailable = true;
                Debug.LogWarning("[CCNetcode] hq background: off, the stock picture stays (" + e.Message + ")");
            }
        }

        // Every frame; the GUITextures are looked at only once per scene and theme change.
        public static void Tick()
        {
            Scene scene = SceneManager.GetActiveScene();
            int version = GameTheme.Version;
            // && binds tighter than ||, so this returns when neither the scene nor the version
            // changed, or whenever the feature is off.
            if (scene == _scene && version == _theme || _unavailable) return;
            _scene = scene;
            _theme = version;
            try { Apply(scene.name, GameTheme.Halloween); }
            catch (System.Exception e)
            {
                _unavailable = true;
                Debug.LogWarning("[CCNetcode] hq background: off, the stock picture stays (" + e.Message + ")");
            }
        }

        private static void Apply(string sceneName, bool halloween)
        {
            int applied = 0, restored = 0, found = 0;
            Object[] all = Object.FindObjectsOfType(typeof(GUITexture));
            for (int i = 0; all != null && i < all.Length; i++)
            {
                GUITexture gui = all[i] as GUITexture;
                if (gui == null || gui.texture == null) continue;
                // A GUITexture already showing _picture counts as ours, so a later Halloween pass
                // leaves it alone and a non-Halloween pass can find it to restore.
                bool ours = _picture != null && gui.texture == _picture;
                if (!ours && gui.texture.name != StockTexture) continue;
                found++;
                if (halloween && !ours)
                {
                    // When the picture cannot be loaded, Apply stops at once, and Load has already
                    // set _unavailable.
                    if (!Load()) return;
                    // With several stock GUITextures, _stock keeps the last one replaced, and
                    // every restore uses that texture.
                    _stock = gui.texture;
                    gui.texture = _picture;
                    applied++;
                }
                else if (!halloween && ours && _stock != null)
                {
                    gui.texture = _stock;
                    restored++;
                }
            }
            if (!halloween) _stock = null;
            if (applied > 0 && !_toldApplied)
            {
                _toldApplied = true;
                Debug.Log("[CCNetcode] hq background: cc_hq/background.jpg "
                    + _picture.width + "x" + _picture.height + " over bg_gamebg02 in " + sceneName);
            }
            if (restored > 0 && !_toldRestored)
            {
                _toldRestored = true;
                Debug.Log("[CCNetcode] hq background: the classic look, bg_gamebg02 back in " + sceneName);
            }
            // found counts both stock and replaced textures, so the warning fires only when the
            // main menu shows neither.
            if (found == 0 && sceneName == MenuScene && !_toldMissingStock)
            {
                _toldMissingStock = true;
                Debug.LogWarning("[CCNetcode] hq background: no bg_gamebg02 in MainMenu, the menu shows its own picture");
            }
        }

        private static bool Load()
        {
            if (_picture != null) return true;
            string dir = Path.Combine(Application.dataPath, Folder);
            string path = Path.Combine(dir, FileName);
            if (!File.Exists(path))
            {
                _unavailable = true;
                Debug.LogWarning("[CCNetcode] hq background: no cc_hq/background.jpg, the stock picture stays");
                return false;
            }
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGB24, false);
            // LoadImage resizes the 2x2 texture to the decoded image. Because && binds first, a
            // failed decode is rejected, as is a result no larger than 8 in both width and height:
            // 8x8 is rejected but 8x9 is kept.
            if (!texture.LoadImage(File.ReadAllBytes(path)) || texture.width <= 8 && texture.height <= 8)
            {
                Object.Destroy(texture);
                _unavailable = true;
                Debug.LogWarning("[CCNetcode] hq background: cc_hq/background.jpg is not an image, the stock picture stays");
                return false;
            }
            texture.name = "cc_hq_background";
            texture.wrapMode = TextureWrapMode.Clamp;
            // This flag keeps the texture from being freed by unused-asset cleanup while no
            // GUITexture shows it, so it is read from disk only once.
            texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
            _picture = texture;
            return true;
        }
    }

    // Lives on the persistent host object and ticks the background every frame.
    public sealed class HqBackgroundHost : MonoBehaviour
    {
        void Update() { HqBackground.Tick(); }
    }
}
