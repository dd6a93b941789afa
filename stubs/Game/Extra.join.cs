// Stands in for the game pieces the small parts reach: the GUI skins ep loads from the game's resources (with the
// styles the menu add-ons name), ...
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

// The game's skins, as Resources would give them to ep: every style the parts name, with a font and a picture.
public static partial class GameSkins
{
    static readonly string[] Styles = { "friendName", "friendRoom", "partActiveSmall", "room", "normal01", "normal03", "normal04", "normal06",
        "partActive", "partActiveShadow", "menuRow03", "menuRow03active", "btn01", "clanListText", "clan", "currency", "addCheck", "subCheck",
        "panel", "header", "header_n", "combox", "resini", "block", 扸.嫜, 扸.嫟, 扸.嶣, 扸.嶡 + 扸.帬, 扸.嶡 + 扸.師, 扸.峿, 扸.塍, 扸.妰 };

    [ModuleInitializer]
    internal static void Install()
    {
        foreach (FieldInfo f in typeof(ep).GetFields(BindingFlags.NonPublic | BindingFlags.Static))
            if (f.FieldType == typeof(GUISkin) && f.GetValue(null) == null) f.SetValue(null, Skin(f.Name));
    }

    static GUISkin Skin(string name)
    {
        GUISkin skin = new GUISkin { name = name };
        skin.font = new Font("Arial");
        skin.customStyles = Array.ConvertAll(Styles, s => { GUIStyle g = new GUIStyle { name = s, font = skin.font }; g.normal.background = new Texture2D(4, 4); return g; });
        return skin;
    }
}
