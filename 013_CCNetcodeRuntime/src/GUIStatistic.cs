/*
 * Draws a statistics screen with Unity's immediate-mode GUILayout: a centered strip of four tab
 * buttons that writes the chosen tab into the shared MenuState.StatisticsMenuSelect, followed by
 * that tab's content, which other GUI classes draw. The content is picked after the buttons are
 * handled, so a click shows the new tab in the same pass. The Weapon and Main tabs draw only when
 * Account.CurrentUser.Ready is true. The other methods draw a fixed 755 by 454 panel with one
 * centered message, either a disabled notice or a waiting notice.
 */
using CCNetcodeRuntime;
using UnityEngine;
using Skin = ep;

public class GUIStatistic : MonoBehaviour
{
    public static void OnGUI()
    {
        // The outer group spans Screen.width, and the flexible spaces before and after the inner
        // strip split the leftover width equally, which centers the tabs.
        GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, LayoutOptions.Width(Screen.width));
        GUILayout.FlexibleSpace();
        // The strip is 41 tall while each button is 31 tall, so the strip's background style sits
        // around the buttons.
        GUILayout.BeginHorizontal(GUIContent.none, Skin.Backgound.GetStyle(Keys.TabNormal), LayoutOptions.Height(41f));
        // Each button takes the TabSelected style only when it matches the stored tab, so exactly
        // one tab looks selected. GUILayout.Button returns true only on the event that completes a
        // click, so the assignment runs once per click.
        if (GUILayout.Button(LanguageManager.GetText(Keys.AchievementTab), Skin.Button.GetStyle(MenuState.StatisticsMenuSelect == MenuState.StatisticsTab.Achievement ? Keys.TabSelected : Keys.TabNormal), LayoutOptions.Height(31f)))
        {
            MenuState.StatisticsMenuSelect = MenuState.StatisticsTab.Achievement;
        }
        if (GUILayout.Button(LanguageManager.GetText(Keys.MainTab), Skin.Button.GetStyle(MenuState.StatisticsMenuSelect == MenuState.StatisticsTab.Main ? Keys.TabSelected : Keys.TabNormal), LayoutOptions.Height(31f)))
        {
            MenuState.StatisticsMenuSelect = MenuState.StatisticsTab.Main;
        }
        if (GUILayout.Button(LanguageManager.GetText(Keys.WeaponTab), Skin.Button.GetStyle(MenuState.StatisticsMenuSelect == MenuState.StatisticsTab.Weapon ? Keys.TabSelected : Keys.TabNormal), LayoutOptions.Height(31f)))
        {
            MenuState.StatisticsMenuSelect = MenuState.StatisticsTab.Weapon;
        }
        if (GUILayout.Button(LanguageManager.GetText(Keys.RatingTab), Skin.Button.GetStyle(MenuState.StatisticsMenuSelect == MenuState.StatisticsTab.Rating ? Keys.TabSelected : Keys.TabNormal), LayoutOptions.Height(31f)))
        {
            MenuState.StatisticsMenuSelect = MenuState.StatisticsTab.Rating;
        }
        GUILayout.EndHorizontal();
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        // A 5-unit gap separates the tab strip from the tab content.
        GUILayout.Space(5f);
        // This reads the field after the buttons may have changed it, so the content always
        // matches the highlighted tab. A value that is none of the four tabs draws no content.
        if (MenuState.StatisticsMenuSelect == MenuState.StatisticsTab.Achievement)
        {
            GUIAchievement.OnGUI();
        }
        else if (MenuState.StatisticsMenuSelect == MenuState.StatisticsTab.Rating)
        {
            GUILeague.OnGUI();
        }
        else if (MenuState.StatisticsMenuSelect == MenuState.StatisticsTab.Weapon)
        {
            // Until the current user is ready, the area below the tabs stays empty for this tab.
            // Achievement and Rating draw whether or not the user is ready.
            if (Account.CurrentUser.Ready == true)
            {
                GUIStatWeapon.OnGUI();
            }
        }
        else if (MenuState.StatisticsMenuSelect == MenuState.StatisticsTab.Main)
        {
            if (Account.CurrentUser.Ready == true)
            {
                GUIStatMain.OnGUI();
            }
        }
    }

    /// <summary>
    /// Three nested groups center the message. The outer horizontal group centers the panel across
    /// the width, the vertical panel's flexible spaces center it top to bottom, and the inner
    /// horizontal group centers the label left to right.
    /// </summary>
    public static void DrawDisabledPanel()
    {
        GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, LayoutOptions.None);
        GUILayout.FlexibleSpace();
        // The panel size is fixed at 755 by 454, whatever the screen size.
        GUILayout.BeginVertical(GUIContent.none, Skin.Backgound.GetStyle(Keys.Panel), LayoutOptions.Width(755f), LayoutOptions.Height(454f));
        GUILayout.FlexibleSpace();
        GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, LayoutOptions.None);
        GUILayout.FlexibleSpace();
        GUILayout.Label(LanguageManager.GetText(Keys.DisabledMessage), Skin.Text.GetStyle(Keys.CenterLabel), LayoutOptions.None);
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        GUILayout.FlexibleSpace();
        GUILayout.EndVertical();
        GUILayout.FlexibleSpace();
        // Groups close in the reverse order they opened. GUILayout needs each Begin paired with
        // its End in nested order, and a mismatch breaks the layout of everything drawn after it.
        GUILayout.EndHorizontal();
    }

    /// <summary>
    /// Uses the same centered panel layout as DrawDisabledPanel, but shows the waiting message.
    /// </summary>
    public static void DrawWaitingPanel()
    {
        GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, LayoutOptions.None);
        GUILayout.FlexibleSpace();
        GUILayout.BeginVertical(GUIContent.none, Skin.Backgound.GetStyle(Keys.Panel), LayoutOptions.Width(755f), LayoutOptions.Height(454f));
        GUILayout.FlexibleSpace();
        GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, LayoutOptions.None);
        GUILayout.FlexibleSpace();
        GUILayout.Label(LanguageManager.GetText(Keys.WaitMessage), Skin.Text.GetStyle(Keys.CenterLabel), LayoutOptions.None);
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        GUILayout.FlexibleSpace();
        GUILayout.EndVertical();
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
    }

    /// <summary>
    /// Draws the same tab strip and tab content as OnGUI, with the same style choices and the same
    /// writes to MenuState.StatisticsMenuSelect.
    /// </summary>
    public static void DrawMenu()
    {
        GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, LayoutOptions.Width(Screen.width));
        GUILayout.FlexibleSpace();
        GUILayout.BeginHorizontal(GUIContent.none, Skin.Backgound.GetStyle(Keys.TabNormal), LayoutOptions.Height(41f));
        if (GUILayout.Button(LanguageManager.GetText(Keys.AchievementTab), Skin.Button.GetStyle(MenuState.StatisticsMenuSelect == MenuState.StatisticsTab.Achievement ? Keys.TabSelected : Keys.TabNormal), LayoutOptions.Height(31f)))
        {
            MenuState.StatisticsMenuSelect = MenuState.StatisticsTab.Achievement;
        }
        if (GUILayout.Button(LanguageManager.GetText(Keys.MainTab), Skin.Button.GetStyle(MenuState.StatisticsMenuSelect == MenuState.StatisticsTab.Main ? Keys.TabSelected : Keys.TabNormal), LayoutOptions.Height(31f)))
        {
            MenuState.StatisticsMenuSelect = MenuState.StatisticsTab.Main;
        }
        if (GUILayout.Button(LanguageManager.GetText(Keys.WeaponTab), Skin.Button.GetStyle(MenuState.StatisticsMenuSelect == MenuState.StatisticsTab.Weapon ? Keys.TabSelected : Keys.TabNormal), LayoutOptions.Height(31f)))
        {
            MenuState.StatisticsMenuSelect = MenuState.StatisticsTab.Weapon;
        }
        if (GUILayout.Button(LanguageManager.GetText(Keys.RatingTab), Skin.Button.GetStyle(MenuState.StatisticsMenuSelect == MenuState.StatisticsTab.Rating ? Keys.TabSelected : Keys.TabNormal), LayoutOptions.Height(31f)))
        {
            MenuState.StatisticsMenuSelect = MenuState.StatisticsTab.Rating;
        }
        GUILayout.EndHorizontal();
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        GUILayout.Space(5f);
        if (MenuState.StatisticsMenuSelect == MenuState.StatisticsTab.Achievement)
        {
            GUIAchievement.OnGUI();
        }
        else if (MenuState.StatisticsMenuSelect == MenuState.StatisticsTab.Rating)
        {
            GUILeague.OnGUI();
        }
        else if (MenuState.StatisticsMenuSelect == MenuState.StatisticsTab.Weapon)
        {
            // As in OnGUI, the Weapon tab's content waits for the user to be ready.
            if (Account.CurrentUser.Ready == true)
            {
                GUIStatWeapon.OnGUI();
            }
        }
        else if (MenuState.StatisticsMenuSelect == MenuState.StatisticsTab.Main)
        {
            if (Account.CurrentUser.Ready == true)
            {
                GUIStatMain.OnGUI();
            }
        }
    }

    /// <summary>
    /// Uses the same panel, sizes and DisabledMessage text as DrawDisabledPanel.
    /// </summary>
    public static void DrawDisable()
    {
        GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, LayoutOptions.None);
        GUILayout.FlexibleSpace();
        GUILayout.BeginVertical(GUIContent.none, Skin.Backgound.GetStyle(Keys.Panel), LayoutOptions.Width(755f), LayoutOptions.Height(454f));
        GUILayout.FlexibleSpace();
        GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, LayoutOptions.None);
        GUILayout.FlexibleSpace();
        GUILayout.Label(LanguageManager.GetText(Keys.DisabledMessage), Skin.Text.GetStyle(Keys.CenterLabel), LayoutOptions.None);
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        GUILayout.FlexibleSpace();
        GUILayout.EndVertical();
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
    }

    /// <summary>
    /// Uses the same panel, sizes and WaitMessage text as DrawWaitingPanel.
    /// </summary>
    public static void DrawWait()
    {
        GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, LayoutOptions.None);
        GUILayout.FlexibleSpace();
        GUILayout.BeginVertical(GUIContent.none, Skin.Backgound.GetStyle(Keys.Panel), LayoutOptions.Width(755f), LayoutOptions.Height(454f));
        GUILayout.FlexibleSpace();
        GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, LayoutOptions.None);
        GUILayout.FlexibleSpace();
        GUILayout.Label(LanguageManager.GetText(Keys.WaitMessage), Skin.Text.GetStyle(Keys.CenterLabel), LayoutOptions.None);
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        GUILayout.FlexibleSpace();
        GUILayout.EndVertical();
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
    }
}
