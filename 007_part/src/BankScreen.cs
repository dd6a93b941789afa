using System;
using UnityEngine;

/// <summary>
/// The in-game bank. RecoveryBootstrap adds it at the start and opens it for the bank (tab 1) and
/// for the cases (tab 0). The screen itself is the bank part's offscreen overlay
/// (CCGameUiRuntime.OffscreenOverlay.ShowBank); Show says whether it opened, so that the caller
/// sends the player to the site when it did not.
/// </summary>
public class BankScreen : MonoBehaviour
{
    public static BankScreen Inst;

    void Awake() { Inst = this; }

    void OnDestroy() { if (Inst == this) Inst = null; }

    public static bool Show(int tab)
    {
        if (Inst == null) return false;
        Type overlay = CCNetcodeRuntime.Game.Foreign("CCGameUiRuntime.OffscreenOverlay", "CCBanNotice.Runtime");
        if (overlay == null) return false;
        return (bool)overlay.GetMethod("ShowBank", new Type[] { typeof(string) }).Invoke(null, new object[] { tab == 1 ? "bank" : "cases" });
    }
}
