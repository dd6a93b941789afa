using UnityEngine;
using CCNetcodeRuntime;

/// <summary>
/// Keeps firing/ADS blocked while chat or a menu owns the cursor.
/// </summary>
internal static class CCTabAimRelease
{
    private static bool IsMenuOpen()
    {
        return GameHUD.IsShowMenu || LocalGameHUD.isShowMenu;
    }

    public static bool ApplyCursor()
    {
        // Let the menu code own the cursor.
        return false;
    }

    /// <summary>Suppress fire/ADS while chat holds the cursor or any menu is up.</summary>
    public static bool ShouldBlockWeapon()
    {
        if (Chat.HoldsCursor())
            return true;
        return IsMenuOpen();
    }
}
