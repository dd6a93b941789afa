// Stands in for the game's classes: the members 006 (UI safety) looks up by reflection that the game stand-in does not
// have in that shape (an ability's id and level getters, a notice's title and text), and the game's calls into 006
// (assembly CCBanNotice.Runtime), reached by name as MainMenu reaches it: the bank overlay from the bank and offer buttons,
// the ban watchdog from the first scene on, and the UI safety hooks at the notices and their window, the ability purchase,
// the options popup and the set-name popup.
using System;
using UnityEngine;

public partial class p
{
    public int AbilityID;
    public int get_AbilityID() { return AbilityID; }
    public int get_Level() { return Level; }
}

public partial class iy
{
    public string get_Title() { return Title; }
    public string get_Message() { return Text; }
}

internal static class BankPart
{
    static Type Part(string name) { return CCNetcodeRuntime.Game.Foreign(name, "CCBanNotice.Runtime"); }

    // BankOverlay's open calls: the overlay itself sends the player to the site or the in-game bank when it cannot show.
    internal static void Open(string name, params object[] args)
    {
        Type overlay = Part("CCBankRuntime.BankOverlay");
        if (overlay != null) overlay.GetMethod(name).Invoke(null, args);
    }

    // A UiSafety hook that answers yes or no; yes when 006 is not loaded.
    internal static bool Allow(string hook, params object[] args)
    {
        object r = Safety(hook, args);
        return !(r is bool) || (bool)r;
    }

    // A UiSafety hook in the place of the game's own call, with its arguments; the game's call when 006 is not loaded.
    internal static object Instead(string hook, Delegate stock, params object[] args)
    {
        return Part("CCGameSafetyRuntime.UiSafety") != null ? Safety(hook, args) : stock.DynamicInvoke(args);
    }

    internal static object Safety(string hook, params object[] args)
    {
        Type safety = Part("CCGameSafetyRuntime.UiSafety");
        return safety == null ? null : safety.GetMethod(hook).Invoke(null, args);
    }

    // The ban watchdog lives from the game's first scene on (it keeps itself across scenes).
    internal static void Watch()
    {
        Type watchdog = Part("CCBanNoticeRuntime.BanWatchdog");
        if (watchdog != null && UnityEngine.Object.FindObjectOfType(watchdog) == null) new GameObject("CCBanStatusWatchdog").AddComponent(watchdog);
    }
}
