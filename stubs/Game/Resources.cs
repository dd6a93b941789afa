// Stands in for the game's shipped Resources folder: blank placeholders (skins holding a blank style under every name and
// one-colour panel, card and button backgrounds; small clear textures)
// under the paths the game's code loads for the menu, the options window, the chat and the HUD, and the runtime's loading picture.
using System.Runtime.CompilerServices;
using UnityEngine;

public static partial class GameResources
{
    [ModuleInitializer]
    internal static void Install()
    {
        foreach (string path in new[] { 扸.州, 扸.工, 扸.巫, 扸.巟, 扸.巪, 扸.巣, 扸.巜, 扸.巭, 扸.巢, 扸.左, 扸.巙, 扸.巛, 扸.巠, 扸.巚, 扸.巬, 扸.川, 扸.巧,
            扸.巡, 扸.巨, 扸.巩, 扸.巤, "GUI/Skins/Main", "GUI/Skins/BattleText", "GUI/Skins/Backgound", "GUI/Skins/Text", "GUI/Skins/Label", "GUI/Skins/Buttons" })
            StandIn.Assets[path] = Skin;
        foreach (string path in new[] { MenuStrings.NotificationIcon, GUIKeys.icon_button_nitice_friend, 扸.嫤, "GUI/Icons/FirstLoadingHallowen" })
            StandIn.Assets[path] = () => new Texture2D(2, 2);
    }

    // A blank skin whose window, box and button wear one-colour backgrounds under the game's panel, card and green
    // button texture names, in the sand and green of the game's art.
    static GUISkin Skin()
    {
        GUISkin s = StandIn.BlankSkin();
        s.window.normal.background = Plain("bg_gamebg02", new Color(0.8f, 0.72f, 0.55f));
        s.box.normal.background = Plain("bg_hover", new Color(0.8f, 0.72f, 0.55f));
        s.button.normal.background = Plain("btn_green", new Color(0.3f, 0.7f, 0.2f));
        return s;
    }

    static Texture2D Plain(string name, Color colour)
    {
        Texture2D t = new Texture2D(4, 4) { name = name };
        Color[] px = new Color[16];
        for (int i = 0; i < px.Length; i++) px[i] = colour;
        t.SetPixels(px);
        return t;
    }
}
