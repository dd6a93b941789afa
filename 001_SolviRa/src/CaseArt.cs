using System;
using System.Collections.Generic;
using UnityEngine;

namespace SolviRa
{
    /// <summary>
    /// Item pictures for the clan shop. Each picture is kept as a base64 PNG and
    /// turned into a texture the first time it is asked for.
    /// </summary>
    internal static partial class CaseArt
    {
        static readonly Dictionary<string, string> Data = new Dictionary<string, string>();
        static readonly Dictionary<string, Texture2D> Loaded = new Dictionary<string, Texture2D>();

        internal static Texture2D Get(string name)
        {
            if (name == null) return null;
            Texture2D cached;
            if (Loaded.TryGetValue(name, out cached)) return cached;
            Texture2D t = null;
            string b64;
            if (Data.TryGetValue(name, out b64))
            {
                try
                {
                    t = new Texture2D(2, 2, TextureFormat.ARGB32, false);
                    // HideAndDontSave keeps the texture out of scene saving and out of
                    // unused-asset unloading.
                    t.hideFlags = HideFlags.HideAndDontSave;
                    if (!t.LoadImage(Convert.FromBase64String(b64)))
                    {
                        UnityEngine.Object.Destroy(t);
                        t = null;
                    }
                    else
                    {
                        t.wrapMode = TextureWrapMode.Clamp;
                        t.filterMode = FilterMode.Bilinear;
                    }
                }
                catch (Exception) { if (t != null) UnityEngine.Object.Destroy(t); t = null; }
                if (t == null)
                    Debug.LogWarning("[DailyQuests] Clan shop: the picture " + name + " did not load, it is left out.");
            }
            Loaded[name] = t;
            return t;
        }
    }
}
