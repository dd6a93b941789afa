/*
 * Decodes named base64 PNG strings into textures on first request and caches each result,
 * including failures, so later calls skip decoding.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SolviRa
{
    // Sprites are stored as base64-embedded PNGs and decoded on demand in-game.
    internal static partial class HalloweenArt
    {
        private static readonly Dictionary<string, string> Data = new Dictionary<string, string>();
        /// <summary>
        /// Holds a null entry for any name that is absent from Data or failed to decode.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Loaded = new Dictionary<string, Texture2D>();

        internal static Texture2D Get(string name)
        {
            Texture2D tex;
            if (Loaded.TryGetValue(name, out tex))
            {
                return tex;
            }

            tex = null;
            string b64;
            if (Data.TryGetValue(name, out b64))
            {
                try
                {
                    // LoadImage resizes the texture to the PNG's own dimensions, so 2x2 is only a
                    // starting size.
                    tex = new Texture2D(2, 2, TextureFormat.ARGB32, false);
                    // Such textures survive scene unloads and must be destroyed by hand.
                    tex.hideFlags = HideFlags.HideAndDontSave;
                    if (!tex.LoadImage(Convert.FromBase64String(b64)))
                    {
                        UnityEngine.Object.Destroy(tex);
                        tex = null;
                    }
                    else
                    {
                        tex.wrapMode = TextureWrapMode.Clamp;
                        tex.filterMode = FilterMode.Bilinear;
                    }
                }
                catch (Exception)
                {
                    // Convert.FromBase64String throws on malformed text.
                    if (tex != null) UnityEngine.Object.Destroy(tex);
                    tex = null;
                }
            }

            // Storing null as well means a bad or unknown name is never retried.
            Loaded[name] = tex;
            return tex;
        }
    }
}
