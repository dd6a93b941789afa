using System;
using System.Reflection;
using UnityEngine;

namespace SolviRa
{
    /// <summary>
    /// The experience star: the game's case reel holds it ("builtin:xp"); taken from there once.
    /// </summary>
    internal static class XpArt
    {
        static Texture star;
        static bool asked;

        internal static Texture Get()
        {
            if (asked) return star;
            asked = true;
            try
            {
                Type reel = Assembly.Load("Assembly-CSharp").GetType("CaseReel", false);
                MethodInfo pic = reel == null ? null : reel.GetMethod("Pic", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public, null, new[] { typeof(string) }, null);
                star = pic == null ? null : pic.Invoke(null, new object[] { "builtin:xp" }) as Texture;
            }
            catch (Exception) { star = null; }
            if (star == null) Debug.LogWarning("[DailyQuests] Clan shop: the experience star is not in the game, exp rewards show no picture.");
            return star;
        }
    }
}
