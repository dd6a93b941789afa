namespace CCNetcodeRuntime {
    // =====================================================================
    // THEMEART - the theme's pictures, packed into the client
    // ---------------------------------------------------------------------
    // ONE PNG per theme, base64 packed into the client and loaded with
    // LoadImage when needed. Nothing here downloads, nothing is created per
    // frame: each finished texture is made once and kept, and shared
    // everywhere it is shown.
    // =====================================================================
    internal static partial class ThemeArt {
        // The one texture a theme has, or null when there is none, or when
        // its picture does not load: one theme missing never stops the rest
        // of the menu. A failed picture is remembered as null and not tried
        // again.
        internal static UnityEngine.Texture2D Get(string name) {
            UnityEngine.Texture2D hit;
            if (Loaded.TryGetValue(name, out hit)) { return hit; }
            hit = null;
            string encoded;
            if (Data.TryGetValue(name, out encoded)) {
                try {
                    hit = new UnityEngine.Texture2D(2, 2, UnityEngine.TextureFormat.ARGB32, false);
                    hit.hideFlags = UnityEngine.HideFlags.HideAndDontSave;
                    if (!hit.LoadImage(System.Convert.FromBase64String(encoded))) {
                        UnityEngine.Object.Destroy(hit);
                        hit = null;
                    } else {
                        hit.wrapMode = UnityEngine.TextureWrapMode.Clamp;
                        hit.filterMode = UnityEngine.FilterMode.Bilinear;
                    }
                } catch (System.Exception) {
                    if (hit != null) UnityEngine.Object.Destroy(hit);
                    hit = null;
                }
                if (hit == null) {
                    UnityEngine.Debug.LogWarning("[CCNetcode] theme: the picture " + name + " did not load, it is left out");
                }
            }
            Loaded[name] = hit;
            return hit;
        }
    }
}
