using System;
using UnityEngine;

namespace CCNetcodeRuntime
{
    // The kill feed's font gets its glyphs (digits, Latin, Cyrillic) before the
    // first kill of a battle, so the first line does not stall a frame.
    internal static class KillFont
    {
        private const string Glyphs = "0123456789 .,:-+()[]ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz"
            + "АБВГДЕЁЖЗИЙКЛМНОПРСТУФХЦЧШЩЪЫЬЭЮЯабвгдеёжзийклмнопрстуфхцчшщъыьэюя";

        internal static void Preload()
        {
            try
            {
                GUISkin skin = Plaque.Skin("GUI/Skins/BattleText");
                GUIStyle style = skin != null ? skin.FindStyle("fragDefault") : null;
                Font font = style != null && style.font != null ? style.font : skin != null ? skin.font : null;
                if (font != null) font.RequestCharactersInTexture(Glyphs, style != null ? style.fontSize : 0, style != null ? style.fontStyle : FontStyle.Normal);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[CCNetcode] kill font: not preloaded (" + ex.Message + ")");
            }
        }
    }
}
