using System;
using System.Reflection;
using UnityEngine;

namespace SolviRa
{
    // The game's Halloween switch read from its theme classes (its Known guard and
    // ThemeUi.BarFill bar colour). Bound on first use: when the theme classes are absent,
    // this menu keeps its stock presentation.
    internal static class GameLook
    {
        private static Func<bool> known;
        private static Func<bool> halloween;
        private static Func<Texture2D, Texture2D> barFill;
        private static bool bound;

        // true once the theme answers; value is the Halloween switch
        internal static bool Word(out bool value)
        {
            value = false;
            Bind();
            if (known == null || !known()) return false;
            value = halloween();
            return true;
        }

        // the game's own bar fill under its Halloween look, or null to keep the stock fill;
        // a failing call turns it off for good.
        internal static Texture2D BarFill(Texture2D stock)
        {
            Bind();
            if (barFill == null) return null;
            try { return barFill(stock); }
            catch (Exception error)
            {
                barFill = null;
                Debug.LogWarning("[DailyQuests] The game's bar colour failed, the stock bars stay: " + error.GetType().Name);
                return null;
            }
        }

        private static void Bind()
        {
            if (bound) return;
            bound = true;
            try
            {
                var assembly = Assembly.Load("Assembly-CSharp");
                var theme = assembly.GetType("CCNetcodeRuntime.GameTheme", false);
                var surfaces = assembly.GetType("CCNetcodeRuntime.ThemeUi", false);
                var flag = theme == null ? null : theme.GetMethod("get_Known", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
                var season = theme == null ? null : theme.GetMethod("get_Halloween", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
                if (flag != null && season != null && flag.ReturnType == typeof(bool) && season.ReturnType == typeof(bool))
                {
                    known = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), flag);
                    halloween = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), season);
                }
                var bar = surfaces == null ? null : surfaces.GetMethod("BarFill", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(Texture2D) }, null);
                if (bar != null && bar.ReturnType == typeof(Texture2D))
                    barFill = (Func<Texture2D, Texture2D>)Delegate.CreateDelegate(typeof(Func<Texture2D, Texture2D>), bar);
            }
            catch (Exception)
            {
                known = null; // an unexpected reading ends the look's reads: the stock bars stand
                barFill = null;
            }
            if (known == null) Debug.LogWarning("[DailyQuests] Game theme switch not found: the quests bars keep the stock colour.");
            else if (barFill == null) Debug.LogWarning("[DailyQuests] Game bar colour not found: the quests bars keep the stock colour in the Halloween look.");
        }
    }
}
