using System.Collections.Generic;
using UnityEngine;

namespace CCNetcodeRuntime
{
    // The picture shown for a map, read from a PNG file in the game's own
    // data folder.
    public static class MapIcons
    {
        private const string Folder = "cc_maps";

        private static readonly Dictionary<string, Texture2D> Known
            = new Dictionary<string, Texture2D>();

        // The texture for a map's icon, or null where there is none - the
        // caller keeps the stock picture then. Always the same texture,
        // never loaded twice.
        public static Texture2D For(string map)
        {
            if (string.IsNullOrEmpty(map))
                return null;
            Texture2D t;
            if (Known.TryGetValue(map, out t))
                return t;          // null is remembered too: no icon, no retry
            t = Read(map);
            Known[map] = t;
            return t;
        }

        private static Texture2D Read(string map)
        {
            // The name is used as a file name, so one that could walk out
            // of the folder is refused here.
            for (int i = 0; i < map.Length; i++)
            {
                char c = map[i];
                if ((c < 'a' || c > 'z') && (c < 'A' || c > 'Z')
                    && (c < '0' || c > '9') && c != '_' && c != '-')
                    return null;
            }
            string wanted = "cc_maps/" + map + ".png";
            try
            {
                string path = System.IO.Path.Combine(
                    System.IO.Path.Combine(Application.dataPath, Folder), map + ".png");
                if (!System.IO.File.Exists(path))
                    return null;
                // A file LoadImage cannot read, or one smaller than 2x2, is
                // refused and its texture destroyed.
                var t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!t.LoadImage(System.IO.File.ReadAllBytes(path)) || t.width < 2 || t.height < 2)
                {
                    Object.Destroy(t);
                    Debug.LogWarning("[CCNetcode] map icon: " + wanted
                        + " is not an image, the stock picture stays");
                    return null;
                }
                t.name = "cc_map_" + map;
                t.wrapMode = TextureWrapMode.Clamp;
                t.hideFlags = HideFlags.DontUnloadUnusedAsset;
                Debug.Log("[CCNetcode] map icon: " + wanted + " " + t.width + "x" + t.height);
                return t;
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[CCNetcode] map icon: " + wanted
                    + " not read, the stock picture stays (" + e.Message + ")");
                return null;
            }
        }
    }
}
