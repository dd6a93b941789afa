// Stands in for the game's shipped Resources folder: blank placeholders (skins holding a blank style under every name, small clear textures)
// under the paths the game's code loads for the menu, the options window, the chat and the HUD.
using System.Runtime.CompilerServices;
using UnityEngine;

public static partial class GameResources
{
    [ModuleInitializer]
    internal static void Install()
    {
        foreach (string path in new[] { 扸.州, 扸.工, 扸.巫, 扸.巟, 扸.巪, 扸.巣, 扸.巜, 扸.巭, 扸.巢, 扸.左, 扸.巙, 扸.巛, 扸.巠, 扸.巚, 扸.巬, 扸.川, 扸.巧,
            扸.巡, 扸.巨, 扸.巩, 扸.巤, "GUI/Skins/Main", "GUI/Skins/BattleText", "GUI/Skins/Backgound", "GUI/Skins/Text", "GUI/Skins/Label", "GUI/Skins/Buttons" })
            StandIn.Assets[path] = StandIn.BlankSkin;
        foreach (string path in new[] { MenuStrings.NotificationIcon, GUIKeys.icon_button_nitice_friend, 扸.嫤 })
            StandIn.Assets[path] = () => new Texture2D(2, 2);
    }
}
