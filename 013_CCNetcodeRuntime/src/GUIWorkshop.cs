/*
 * Draws the weapon workshop panel with Unity's immediate-mode GUILayout, redrawn on every GUI
 * pass: two tabs, a scrolling list of weapon rows, and a buy button per row that asks
 * Manager.Instance to buy a weapon upgrade. The static fields period and time keep the scroll
 * offset and the selected tab between passes, and both OnGUI and DrawWorkshop read and write them;
 * OnGUI first calls MainEconomy.WorkshopVisible and then lays out the same panel. Tab 1 lists the
 * Main.BuyMenu slots Weapon1 to Weapon7, tab 2 lists DatabaseManager.Instance.Weapons, and in both
 * only weapons with a non-null Upgrade get a row. Every Begin call has a matching End call in
 * reverse order, which GUILayout needs on each pass.
 */
using UnityEngine;
using CCNetcodeRuntime;
using WorkshopSkin = ep;
using WeaponItem = mj;
using DatabaseManager = fi;
using Manager = la;

public class GUIWorkshop : MonoBehaviour
{
    /// <summary>
    /// Scroll offset of the weapon list. BeginScrollView returns the updated offset each pass, and
    /// it is stored back here so scrolling persists.
    /// </summary>
    private static Vector2 period = Vector2.zero;
      /// <summary>
      /// Selected tab. 1 shows the BuyMenu slots and 2 shows the whole weapon database; any other
      /// value shows both tabs as buttons and falls through to the database list.
      /// </summary>
      private static int time = 1;

    /// <summary>
    /// Tek bir weapon upgrade'ini çizer
    /// </summary>
    private static void DrawWeapon(WeaponItem sec)
    {
        // One row: a 702-wide box with the icon, then a 300-wide text column, then a 176-wide time
        // column, then the buy button. The three EndHorizontal calls at the end close this box and
        // the two horizontal groups opened inside it.
        GUILayout.BeginHorizontal(GUIContent.none, WorkshopSkin.Backgound.GetStyle(X.e), LayoutOptions.Width(702), LayoutOptions.MinHeight(106));
        GUILayout.Label(sec.Ico, WorkshopSkin.Backgound.GetStyle(X.icon_bg), LayoutOptions.Width(101), LayoutOptions.Height(90));

        GUILayout.Space(6);
        GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, LayoutOptions.None);
        GUILayout.BeginVertical(GUIContent.none, GUIStyle.none, LayoutOptions.Width(300));

        GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, LayoutOptions.None);
        GUILayout.Label(sec.Name, WorkshopSkin.Text.GetStyle(X.header), LayoutOptions.None);

        GUILayout.EndHorizontal();
        GUILayout.Space(3);

        // An upgraded item gets the upgraded caption; a base item gets the base caption.
        if (sec.IsUpgrade)
        {
            GUILayout.Label(LanguageManager.GetText(X.desc_shop_upgraded_1), WorkshopSkin.Text.GetStyle(X.desc_shop_upgraded), LayoutOptions.MinWidth(80));
        }
        else
        {
            GUILayout.Label(LanguageManager.GetText(X.desc_shop_base_1), WorkshopSkin.Text.GetStyle(X.desc_shop), LayoutOptions.MinWidth(80));
        }

        GUILayout.Space(3);

        if (sec.IsUpgrade)
        {
            // For an upgraded item, the text comes from sec itself: its Upgrade's UpgradeTxt if
            // that is non-empty, otherwise sec.UpgradeTxt.
            GUILayout.Label(GetUpgradeDescription(sec), WorkshopSkin.Text.GetStyle(X.desc_upgraded), LayoutOptions.MinWidth(300));
        }
        else
        {
            // For a base item, the description is looked up on sec.Upgrade, so the text belongs to
            // the upgrade; a null Upgrade gives an empty label.
            GUILayout.Label(GetUpgradeDescription(sec.Upgrade), WorkshopSkin.Text.GetStyle(X.desc), LayoutOptions.MinWidth(300));
        }

        GUILayout.Space(8);
        GUILayout.EndVertical();
        GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, LayoutOptions.None);
        GUILayout.BeginVertical(GUIContent.none, GUIStyle.none, LayoutOptions.Width(176));
        GUILayout.Space(22);
        GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, LayoutOptions.None);
        GUILayout.FlexibleSpace();

        // Only upgraded items show their remaining time, and an empty label in the same style
        // takes its place for base items. Duration is read without a null check here, so upgraded
        // items are expected to carry one.
        if (sec.IsUpgrade)
        {
            GUILayout.Label(LanguageManager.GetTextFormat(X.desc_shop_time, sec.Duration.ToString()), WorkshopSkin.Text.GetStyle(X.desc_shop), LayoutOptions.None);
        }
        else
        {
            GUILayout.Label(GUIContent.none, WorkshopSkin.Text.GetStyle(X.desc_shop), LayoutOptions.None);
        }
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        GUILayout.Space(2);

        if (sec.IsUpgrade)
        {
            // The first argument equals the column width of 176, and the bar compares Duration's
            // total seconds against 864000. GetLastRect returns the rect of the most recent layout
            // element, so the hover call must come right after the bar to attach the time text to
            // it.
            GUIProgressBar.ProgressBar(176, 864000, sec.Duration.get_TotalSec(), X.bar_items_time);
            GUIHover.Hover(Event.current, LanguageManager.GetTextFormat(X.desc_shop_time, sec.Duration.ToString()), GUILayoutUtility.GetLastRect());
        }
        GUILayout.EndVertical();
        GUILayout.Space(5);

        GUILayout.BeginVertical(GUIContent.none, GUIStyle.none, LayoutOptions.None);
        GUILayout.Space(28);

        // The button is drawn only when a further upgrade exists, and its label is that upgrade's
        // Time1VCost.
        if (sec.Upgrade != null)
        {
            if (GUILayout.Button(sec.Upgrade.Shop_Cost.Time1VCost.ToString(), WorkshopSkin.Button.GetStyle(X.use), LayoutOptions.Width(82), LayoutOptions.Height(33)))
            {
                // A click buys only if the item has no Duration or its day count is at most 20.
                // For example, Day 20 buys, while Day 21 makes the click do nothing.
                if (sec.Duration == null || sec.Duration.get_Day() <= 20)
                {
                    Manager.Instance.BuyWeaponUpgrade(sec);
                }
            }
        }
        GUILayout.EndVertical();
        GUILayout.EndHorizontal();
        GUILayout.EndHorizontal();
        GUILayout.EndHorizontal();
    }

    /// <summary>
    /// Lays out the full workshop panel for one pass, like OnGUI but without the
    /// MainEconomy.WorkshopVisible call.
    /// </summary>
    public static void DrawWorkshop()
    {
        // Flexible space on both sides of the fixed 755 by 454 panel centers it horizontally.
        GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, LayoutOptions.None);
        GUILayout.FlexibleSpace();

        GUILayout.BeginVertical(GUIContent.none, WorkshopSkin.Backgound.GetStyle(X.set_bg), LayoutOptions.Width(755), LayoutOptions.Height(454));

        GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, LayoutOptions.None);

        // The active tab is a label inside a highlighted group, and the inactive one is a button.
        // Clicking the button sets time at once, so the list further down already follows the new
        // tab in this same pass.
        if (time == 1)
        {
            GUILayout.BeginHorizontal(GUIContent.none, WorkshopSkin.Backgound.GetStyle(X.tab_active), LayoutOptions.None);
            GUILayout.Label(LanguageManager.GetText(X.tab_upgraded_weapons), WorkshopSkin.Text.GetStyle(X.tab_active), LayoutOptions.None);
            GUILayout.EndHorizontal();
        }
        else
        {
            if (GUILayout.Button(LanguageManager.GetText(X.tab_upgraded_weapons), WorkshopSkin.Text.GetStyle(X.tab), LayoutOptions.None))
            {
                time = 1;
            }
        }

        if (time == 2)
        {
            GUILayout.BeginHorizontal(GUIContent.none, WorkshopSkin.Backgound.GetStyle(X.tab_active), LayoutOptions.None);
            GUILayout.Label(LanguageManager.GetText(X.tab_all_weapons), WorkshopSkin.Text.GetStyle(X.tab_active), LayoutOptions.None);
            GUILayout.EndHorizontal();
        }
        else
        {
            if (GUILayout.Button(LanguageManager.GetText(X.tab_all_weapons), WorkshopSkin.Text.GetStyle(X.tab), LayoutOptions.None))
            {
                time = 2;
            }
        }
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        // The header and the one-pixel separator sit between the tab row and the list.
        ThemeUi.PanelHeader();
        GUILayout.Label(GUIContent.none, WorkshopSkin.Separators.GetStyle(X.separator_horizontal_dark), LayoutOptions.Height(1));
        GUILayout.Space(3);
        GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, LayoutOptions.None);
        GUILayout.Space(15);
        // flag stays true until any row is drawn; if nothing is drawn, the placeholder label below
        // fills the list area.
        bool flag = true;
        period = GUILayout.BeginScrollView(period, false, true, LayoutOptions.MinHeight(378));

        if (time == 1)
        {
            // Each of the seven BuyMenu slots is checked on its own. A slot is skipped when it is
            // empty or its weapon has no Upgrade, and each drawn row follows 10 pixels of space.
            if (Main.BuyMenu.Weapon1 != null && Main.BuyMenu.Weapon1.Upgrade != null)
            {
                GUILayout.Space(10);
                DrawWeapon(Main.BuyMenu.Weapon1);
                flag = false;
            }

            if (Main.BuyMenu.Weapon2 != null && Main.BuyMenu.Weapon2.Upgrade != null)
            {
                GUILayout.Space(10);
                DrawWeapon(Main.BuyMenu.Weapon2);
                flag = false;
            }

            if (Main.BuyMenu.Weapon3 != null && Main.BuyMenu.Weapon3.Upgrade != null)
            {
                GUILayout.Space(10);
                DrawWeapon(Main.BuyMenu.Weapon3);
                flag = false;
            }

            if (Main.BuyMenu.Weapon4 != null && Main.BuyMenu.Weapon4.Upgrade != null)
            {
                GUILayout.Space(10);
                DrawWeapon(Main.BuyMenu.Weapon4);
                flag = false;
            }

            if (Main.BuyMenu.Weapon5 != null && Main.BuyMenu.Weapon5.Upgrade != null)
            {
                GUILayout.Space(10);
                DrawWeapon(Main.BuyMenu.Weapon5);
                flag = false;
            }
			
			if (Main.BuyMenu.Weapon6 != null && Main.BuyMenu.Weapon6.Upgrade != null)
            {
                GUILayout.Space(10);
                DrawWeapon(Main.BuyMenu.Weapon6);
                flag = false;
            }
			
			if (Main.BuyMenu.Weapon7 != null && Main.BuyMenu.Weapon7.Upgrade != null)
            {
                GUILayout.Space(10);
                DrawWeapon(Main.BuyMenu.Weapon7);
                flag = false;
            }
        }
        else
        {
            // The database list keeps its own order and also skips weapons whose Upgrade is null,
            // so a fully upgraded weapon gets no row on either tab.
            foreach (WeaponItem kg in DatabaseManager.Instance.Weapons)
            {
                if (kg.Upgrade != null)
                {
                    GUILayout.Space(10);
                    DrawWeapon(kg);
                    flag = false;
                }
            }
        }

        if (flag)
        {
            // Its height of 378 equals the scroll view's MinHeight, so the message fills the
            // visible list area.
            GUILayout.Label(LanguageManager.GetText(X.label_no_weapon_upgrade), WorkshopSkin.Text.GetStyle(X.label_no_weapon_upgrade), LayoutOptions.Height(378));
        }
        // The closing calls mirror the opening ones: scroll view, the horizontal group with the
        // 15-pixel indent, the panel, then the centering group.
        GUILayout.EndScrollView();
        GUILayout.Space(5);
        GUILayout.EndHorizontal();
        GUILayout.EndVertical();
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
    }

    /// <summary>
    /// GUI rendering - Workshop menüsü
    /// </summary>
    public static void OnGUI()
    {
        // Reports the workshop as visible before any layout is built.
        MainEconomy.WorkshopVisible();
        GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, LayoutOptions.None);
        GUILayout.FlexibleSpace();

        GUILayout.BeginVertical(GUIContent.none, WorkshopSkin.Backgound.GetStyle(X.set_bg), LayoutOptions.Width(755), LayoutOptions.Height(454));

        GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, LayoutOptions.None);

        // The tab row behaves as in DrawWorkshop, and a click changes the shared time field used
        // by both methods.
        if (time == 1)
        {
            GUILayout.BeginHorizontal(GUIContent.none, WorkshopSkin.Backgound.GetStyle(X.tab_active), LayoutOptions.None);
            GUILayout.Label(LanguageManager.GetText(X.tab_upgraded_weapons), WorkshopSkin.Text.GetStyle(X.tab_active), LayoutOptions.None);
            GUILayout.EndHorizontal();
        }
        else
        {
            if (GUILayout.Button(LanguageManager.GetText(X.tab_upgraded_weapons), WorkshopSkin.Text.GetStyle(X.tab), LayoutOptions.None))
            {
                time = 1;
            }
        }

        if (time == 2)
        {
            GUILayout.BeginHorizontal(GUIContent.none, WorkshopSkin.Backgound.GetStyle(X.tab_active), LayoutOptions.None);
            GUILayout.Label(LanguageManager.GetText(X.tab_all_weapons), WorkshopSkin.Text.GetStyle(X.tab_active), LayoutOptions.None);
            GUILayout.EndHorizontal();
        }
        else
        {
            if (GUILayout.Button(LanguageManager.GetText(X.tab_all_weapons), WorkshopSkin.Text.GetStyle(X.tab), LayoutOptions.None))
            {
                time = 2;
            }
        }
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        ThemeUi.PanelHeader();
        GUILayout.Label(GUIContent.none, WorkshopSkin.Separators.GetStyle(X.separator_horizontal_dark), LayoutOptions.Height(1));
        GUILayout.Space(3);
        GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, LayoutOptions.None);
        GUILayout.Space(15);
        bool flag = true;
        // The scroll offset is shared with DrawWorkshop, so switching between the two keeps the
        // same position.
        period = GUILayout.BeginScrollView(period, false, true, LayoutOptions.MinHeight(378));

        if (time == 1)
        {
            // Slots are tested in order from Weapon1 to Weapon7, and that order is the order of
            // rows on screen.
            if (Main.BuyMenu.Weapon1 != null && Main.BuyMenu.Weapon1.Upgrade != null)
            {
                GUILayout.Space(10);
                DrawWeapon(Main.BuyMenu.Weapon1);
                flag = false;
            }

            if (Main.BuyMenu.Weapon2 != null && Main.BuyMenu.Weapon2.Upgrade != null)
            {
                GUILayout.Space(10);
                DrawWeapon(Main.BuyMenu.Weapon2);
                flag = false;
            }

            if (Main.BuyMenu.Weapon3 != null && Main.BuyMenu.Weapon3.Upgrade != null)
            {
                GUILayout.Space(10);
                DrawWeapon(Main.BuyMenu.Weapon3);
                flag = false;
            }

            if (Main.BuyMenu.Weapon4 != null && Main.BuyMenu.Weapon4.Upgrade != null)
            {
                GUILayout.Space(10);
                DrawWeapon(Main.BuyMenu.Weapon4);
                flag = false;
            }

            if (Main.BuyMenu.Weapon5 != null && Main.BuyMenu.Weapon5.Upgrade != null)
            {
                GUILayout.Space(10);
                DrawWeapon(Main.BuyMenu.Weapon5);
                flag = false;
            }

            if (Main.BuyMenu.Weapon6 != null && Main.BuyMenu.Weapon6.Upgrade != null)
            {
                GUILayout.Space(10);
                DrawWeapon(Main.BuyMenu.Weapon6);
                flag = false;
            }

            if (Main.BuyMenu.Weapon7 != null && Main.BuyMenu.Weapon7.Upgrade != null)
            {
                GUILayout.Space(10);
                DrawWeapon(Main.BuyMenu.Weapon7);
                flag = false;
            }
        }
        else
        {
            // Rows appear in the order DatabaseManager.Instance.Weapons yields them.
            foreach (WeaponItem weapon in DatabaseManager.Instance.Weapons)
            {
                if (weapon.Upgrade != null)
                {
                    GUILayout.Space(10);
                    DrawWeapon(weapon);
                    flag = false;
                }
            }
        }

        // Shown when neither the slots nor the database produced a row for the selected tab.
        if (flag)
        {
            GUILayout.Label(LanguageManager.GetText(X.label_no_weapon_upgrade), WorkshopSkin.Text.GetStyle(X.label_no_weapon_upgrade), LayoutOptions.Height(378));
        }
        GUILayout.EndScrollView();
        GUILayout.Space(5);
        GUILayout.EndHorizontal();
        GUILayout.EndVertical();
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
    }

    /// <summary>
    /// Weapon upgrade item çizer
    /// </summary>
    private static void DrawWeaponEntry(WeaponItem fdb)
    {
        // Builds the same row as DrawWeapon for fdb, with the same sizes, captions, time column
        // and purchase rule.
        GUILayout.BeginHorizontal(GUIContent.none, WorkshopSkin.Backgound.GetStyle(X.e), LayoutOptions.Width(702), LayoutOptions.MinHeight(106));
        GUILayout.Label(fdb.Ico, WorkshopSkin.Backgound.GetStyle(X.icon_bg), LayoutOptions.Width(101), LayoutOptions.Height(90));
        GUILayout.Space(6);
        GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, LayoutOptions.None);
        GUILayout.BeginVertical(GUIContent.none, GUIStyle.none, LayoutOptions.Width(300));

        GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, LayoutOptions.None);
        GUILayout.Label(fdb.Name, WorkshopSkin.Text.GetStyle(X.header), LayoutOptions.None);
        GUILayout.EndHorizontal();
        GUILayout.Space(3);

        if (fdb.IsUpgrade)
        {
            GUILayout.Label(LanguageManager.GetText(X.desc_shop_upgraded_1), WorkshopSkin.Text.GetStyle(X.desc_shop_upgraded), LayoutOptions.MinWidth(80));
        }
        else
        {
            GUILayout.Label(LanguageManager.GetText(X.desc_shop_base_1), WorkshopSkin.Text.GetStyle(X.desc_shop), LayoutOptions.MinWidth(80));
        }

        GUILayout.Space(3);

        // An upgraded item passes itself to GetUpgradeDescription, while a base item passes its
        // Upgrade.
        if (fdb.IsUpgrade)
        {
            GUILayout.Label(GetUpgradeDescription(fdb), WorkshopSkin.Text.GetStyle(X.desc_upgraded), LayoutOptions.MinWidth(300));
        }
        else
        {
            GUILayout.Label(GetUpgradeDescription(fdb.Upgrade), WorkshopSkin.Text.GetStyle(X.desc), LayoutOptions.MinWidth(300));
        }

        GUILayout.Space(8);
        GUILayout.EndVertical();

        GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, LayoutOptions.None);
        GUILayout.BeginVertical(GUIContent.none, GUIStyle.none, LayoutOptions.Width(176));
        GUILayout.Space(22);
        GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, LayoutOptions.None);
        GUILayout.FlexibleSpace();

        if (fdb.IsUpgrade)
        {
            GUILayout.Label(LanguageManager.GetTextFormat(X.desc_shop_time, fdb.Duration.ToString()), WorkshopSkin.Text.GetStyle(X.desc_shop), LayoutOptions.None);
        }
        else
        {
            GUILayout.Label(GUIContent.none, WorkshopSkin.Text.GetStyle(X.desc_shop), LayoutOptions.None);
        }
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        GUILayout.Space(2);

        if (fdb.IsUpgrade)
        {
            // As in DrawWeapon, the hover must directly follow the bar so that GetLastRect picks
            // up the bar's rect.
            GUIProgressBar.ProgressBar(176, 864000, fdb.Duration.get_TotalSec(), X.bar_items_time);
            GUIHover.Hover(Event.current, LanguageManager.GetTextFormat(X.desc_shop_time, fdb.Duration.ToString()), GUILayoutUtility.GetLastRect());
        }
        GUILayout.EndVertical();
        GUILayout.Space(5);

        GUILayout.BeginVertical(GUIContent.none, GUIStyle.none, LayoutOptions.None);
        GUILayout.Space(28);

        if (fdb.Upgrade != null)
        {
            if (GUILayout.Button(fdb.Upgrade.Shop_Cost.Time1VCost.ToString(), WorkshopSkin.Button.GetStyle(X.use), LayoutOptions.Width(82), LayoutOptions.Height(33)))
            {
                // The same day limit applies: no Duration, or a day count up to 20, lets the
                // purchase go through.
                if (fdb.Duration == null || fdb.Duration.get_Day() <= 20)
                {
                    Manager.Instance.BuyWeaponUpgrade(fdb);
                }
            }
        }
        GUILayout.EndVertical();
        GUILayout.EndHorizontal();
        GUILayout.EndHorizontal();
        GUILayout.EndHorizontal();
    }

    /// <summary>
    /// Picks the text shown under a weapon's name. It returns the UpgradeTxt of item's Upgrade when
    /// that text is non-empty, otherwise item's own UpgradeTxt, and an empty string for a null
    /// item.
    /// </summary>
    public static string GetUpgradeDescription(WeaponItem item)
    {
        if (item == null)
        {
            // A null item yields an empty string instead of throwing, which covers base rows whose
            // Upgrade is null.
            return "";
        }

        WeaponItem upgrade = item.Upgrade;
        if (upgrade != null)
        {
            string upgradeDesc = upgrade.UpgradeTxt;
            // IsNullOrEmpty treats null and empty text alike, so either one falls back to the
            // item's own text.
            if (!string.IsNullOrEmpty(upgradeDesc))
            {
                return upgradeDesc;
            }
        }

        // Reached when item has no Upgrade or the upgrade's text is null or empty; item.UpgradeTxt
        // is returned as is, even if it is null.
        return item.UpgradeTxt;
    }
}
