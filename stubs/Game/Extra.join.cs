// Stands in for the game pieces the small parts reach: the weapon controller the shot controller is, the weapon's slot and clip, the reload
// (key, packet, animation), the HUD's health update, its hide key and the battle screen's lines (the results with their
// share button, the ping or debug lines, the damage numbers); the LiteNetLib channel shapes the game keeps per peer;
// the launcher blast; a notice with a button; the clan hall's shop and treasury; the menu's money update.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class WeaponController : MonoBehaviour
{
    public cn CurrentWeapon;
    public cn get_CurrentWeapon() { return CurrentWeapon; }
}

public partial class ShotController
{
    float cty;

    public CombatPlayer get_LocalPlayer() { return GetComponent<CombatPlayer>(); }
    public NetworkManager get_NetworkManager() { return NetworkManager.Instance; }

    // A weapon key takes that slot's weapon in hand, the wheel turns the weapons over, the taunt keys taunt; the fire and
    // aim keys are latched on the weapon in hand, a spinning weapon fires by them; else the fire key fires a round of the
    // weapon in hand (a grenade is thrown), the aim key zooms (neither while the chat or a menu holds the cursor); the
    // reload key reloads it.
    void Update()
    {
        int slot = SlotKey();
        if (slot >= 0) SetWeapon(slot);
        WheelSwitch();
        Taunts();
        if (CurrentWeapon == null) return;
        Latch(!CCTabAimRelease.ShouldBlockWeapon());
        if (!Spin() && Input.GetKeyDown(ls.cxw) && !CCTabAimRelease.ShouldBlockWeapon() && CurrentWeapon.Fire()) DoLaunch();
        if (Input.GetKeyDown(ls.bbj) && !CCTabAimRelease.ShouldBlockWeapon()) Aim();
        if (!Input.GetKeyDown(ls.cye)) return;
        CCWeaponTransportRuntime.Runtime.ObserveReloadIntent(this, CurrentWeapon, true);
        Reload(CurrentWeapon);
    }

    // A reload: 013 paces it (its timers), the server is told, the weapon's reload sound and clips play, and after its
    // reload time (in 100 ns ticks) the clip is filled.
    void Reloading(cn weapon)
    {
        int take = Mathf.Min(weapon.MaxLoadedAmmo - weapon.LoadedAmmo, weapon.AmmoReserve);
        if (take <= 0 || weapon.Filling) return;
        weapon.Filling = true;
        CCNetcodeRuntime.Reload.Begin(weapon);
        NetworkManager.Instance.SendReload(weapon.Type);
        CCNetcodeRuntime.Sound.ReloadPlay(SoundManager.Instance, CCNetcodeRuntime.Sound.ReloadSource(GetComponent<CombatPlayer>()), weapon.SystemName + "_Reload", 0);
        ActorAnimator animator = GetComponent<ActorAnimator>();
        if (animator != null && weapon.Transform != null) animator.ReloadWeaponAnimation(weapon.Transform, weapon.ComplexReload, take);
        WeaponLook.HoldReload(this, weapon);
        StartCoroutine(Fill(weapon, take));
    }

    IEnumerator Fill(cn weapon, int take)
    {
        yield return new WaitForSeconds(weapon.ReloadTime / 10000000f);
        weapon.Filling = false;
        weapon.LoadedAmmo += take;
        weapon.AmmoReserve -= take;
    }
}

// A weapon's slot (Index from 0; GetIndex from 1, as the spawn blocks count) and its clip.
public partial class cn
{
    public int Index, MaxLoadedAmmo = 30, ReloadTime = 20000000;
    public bool ComplexReload, Filling;

    public int get_Index() { return Index; }
    public int GetIndex() { return Index + 1; }
    public int get_MaxLoadedAmmo() { return MaxLoadedAmmo; }
    public bool get_ComplexReload() { return ComplexReload; }
    public int get_ReloadTime() { return ReloadTime; }
    public bool CanReload() { return LoadedAmmo < MaxLoadedAmmo && AmmoReserve > 0 && !Filling; }
}

public partial class NetworkManager
{
    bool cfc, cfd;

    public float GetPacketLoss() { return 0f; }

    // The map's static pickups by id, numbered from 1000 in the anchor order every client agrees on.
    public readonly Dictionary<int, GameObject> Items = new Dictionary<int, GameObject>();

    Dictionary<int, GameObject> MapItems()
    {
        if (Items.Count > 0 && !Items.Values.Any(g => g == null)) return Items;
        Items.Clear();
        List<Transform> anchors = new List<Transform>();
        foreach (ProximityPickup p in UnityEngine.Object.FindObjectsOfType<ProximityPickup>()) anchors.Add(p.transform);
        CCPickupRuntime.Runtime.SortAnchors(anchors);
        for (int i = 0; i < anchors.Count; i++) Items[1000 + i] = anchors[i].gameObject;
        return Items;
    }

    // An item was taken (93: a static one hides, another is gone) or is back (94).
    void ItemEvent(int code, Hashtable data)
    {
        int id = Convert.ToInt32(data[(byte)75]);
        GameObject item;
        if (!MapItems().TryGetValue(id, out item)) return;
        if (code == 94) item.SetActive(true);
        else if (!CCPickupRuntime.Runtime.TryHideStaticPickup(Items, id)) UnityEngine.Object.Destroy(item);
    }

    // The round's time is over: the HUD shows the results and counts down to the next round.
    void TimeOver()
    {
        CCVoiceOptionsRuntime.ResultPanelCountdown.MarkTimeOver();
        if (GameHUD.Instance != null) GameHUD.Instance.PlayerState = GameHUD.a.TimeUp;
    }

    // A new round (91): the results' countdown is over, and the fighter waits to spawn again.
    void NewRound()
    {
        CCVoiceOptionsRuntime.ResultPanelCountdown.Reset();
        if (GameHUD.Instance != null && GameHUD.Instance.PlayerState == GameHUD.a.TimeUp) GameHUD.Instance.PlayerState = GameHUD.a.Waiting;
    }

    public void SendReload(mm type)
    {
        if (!CCWeaponStabilityRuntime.Runtime.AllowSendReload(type)) return;
        Hashtable h = new Hashtable();
        h[(byte)89] = type;
        if (CCWeaponTransportRuntime.Runtime.PrepareReloadPacket(h)) Send(96, h);
    }
}

public partial class ActorAnimator
{
    // The weapon's reload clips, unless 013's reload plan plays them: a plain one, or start, one per round put in, and the
    // end (which the Gadyuka's drum closes).
    public void ReloadWeaponAnimation(Transform weapon, bool complex, int count)
    {
        if (CCNetcodeRuntime.Reload.TakeAnimation(weapon, complex, count)) return;
        Animation a = weapon.GetComponentInChildren<Animation>();
        if (a == null) return;
        if (!complex) { CCNetcodeRuntime.Reload.NoteSingle(a, "Reload"); a.Play("Reload"); return; }
        a.Play("ReloadStart");
        for (int i = 0; i < count; i++) a.PlayQueued("ReloadAmmo", QueueMode.CompleteOthers);
        CCGadyukaReloadRuntime.ReloadClose.QueueClose(a, weapon, "ReloadStart", "ReloadAmmo", "ReloadEnd", count, QueueMode.CompleteOthers);
    }
}

public partial class GameHUD
{
    float bji = 6f;
    internal bool InRoom;

    // A dead local player's health update starts the death flow.
    public void UpdateHealth()
    {
        CombatPlayer me = PlayerManager.Instance == null ? null : PlayerManager.Instance.LocalPlayer;
        if (me != null && me.IsDead) PlayerState = a.Dead;
    }

    // F10 hides the battle HUD and shows it again. A fighter waiting in the room (its state in, a team chosen where the
    // mode has teams), or dead and ready to go again, asks to spawn.
    void Update()
    {
        if (Input.GetKeyDown(KeyCode.F10)) CCHudVisual.Runtime.SetHidden(this, BattleGUI, !CCHudVisual.Runtime.IsHidden());
        CombatPlayer me = PlayerManager.Instance == null ? null : PlayerManager.Instance.LocalPlayer;
        if (!InRoom || PlayerState != a.Waiting && PlayerState != a.DeathCam || me == null || me.Team < 0 && PlayerManager.Instance.RoomSettings.GameMode >= ii.a.TeamDeathMatch) return;
        PlayerState = a.Joining;
        NetworkManager.Instance.SendSpawnRequest(me.Team);
    }
}

public partial class BattleGUI
{
    void OnGUI()
    {
        CombatPlayer me = PlayerManager.Instance == null ? null : PlayerManager.Instance.LocalPlayer;
        if (me == null) return;
        bool clipped = CCHudVisual.Runtime.BeginGUI(CCHudVisual.Runtime.IsHidden());
        GUI.Label(new Rect(10, Screen.height - 40, 100, 30), CCNetcodeRuntime.HudText.Single("HP {0}", me.Health, 0));
        cn w = me.ShotController == null ? null : me.ShotController.CurrentWeapon;
        if (w != null) GUI.Label(new Rect(Screen.width - 110, Screen.height - 40, 100, 30), CCNetcodeRuntime.HudText.Pair("{0} / {1}", w.LoadedAmmo, w.AmmoReserve, 1));
        Camera eye = PlayerManager.Instance.ActiveCamera != null ? PlayerManager.Instance.ActiveCamera : me.Camera;
        if (eye != null && Time.time <= PlayerManager.Instance.NumbersUntil)
            foreach (KeyValuePair<Vector3, string> n in PlayerManager.Instance.Numbers)
            {
                Vector3 at = eye.WorldToScreenPoint(n.Key);
                if (at.z > 0f) GUI.Label(new Rect(at.x - 20, Screen.height - at.y - 10, 40, 20), n.Value);
            }
        if (GameHUD.Instance != null && GameHUD.Instance.PlayerState == GameHUD.a.TimeUp)
        {
            GUI.Label(new Rect(Screen.width / 2 - 100, 100, 200, 30), LanguageManager.GetText("NextRound") + " " + CCVoiceOptionsRuntime.ResultPanelCountdown.GetSecondsLeft());
            if (GUI.Button(new Rect(Screen.width / 2 - 100, 140, 200, 30), LanguageManager.GetText("Share"))) RecoveryBootstrap.ShareResult(new Rect(0, 0, Screen.width, Screen.height));
        }
        if (!RecoveryBootstrap.HudPingOnly()) foreach (string line in GameHUDFPS.get_Instance().Lines) if (line != null) GUILayout.Label(line);
        CCHudVisual.Runtime.EndGUI(clipped);
    }
}

public partial class EffectManager
{
    public readonly List<Vector3> Blasts = new List<Vector3>();

    // A launcher shot's blast where it lands, its explosion and its hit sounds; the server's echo of one the local player
    // already saw is not shown again.
    public void launcherEffect(lb shot, CombatPlayer owner, CombatPlayer affected, bool local)
    {
        if (CCProjectilePredictionRuntime.Runtime.ShouldSuppressEcho(shot, owner)) return;
        Blasts.Add(shot.Origin);
        Explosion(shot, owner);
        Struck(shot, owner, affected);
    }
}

// A notice may carry a button: its text, what it calls and with what.
public partial class iy
{
    public delegate void c(object tag);
    public string Button;
    public c Action;
    public object Tag;

    public iy(a kind, string title, string text, string button, c action, object tag) : this(kind, title, text) { Button = button; Action = action; Tag = tag; }
}


// The hall of the selected clan: its enhancer shop tab and its treasury (money, deposits, history), each drawn by the
// runtime's clan shop where it takes them over, else by the stock.
public static partial class GUIClanHall
{
    static int tab;

    public static void OnGUI()
    {
        bw clan = cf.SelectedClan;
        GUILayout.BeginHorizontal();
        if (GUILayout.Button(CCNetcodeRuntime.ClanShop.Label(LanguageManager.GetText("Enhancers")))) tab = 0;
        if (GUILayout.Button(LanguageManager.GetText("Treasury"))) tab = 1;
        GUILayout.EndHorizontal();
        if (tab == 0)
        {
            if (!CCNetcodeRuntime.ClanShop.Section()) GUILayout.Label(LanguageManager.GetText("Enhancers"), GUILayout.Height(CCNetcodeRuntime.ClanShop.Height(400f)));
            return;
        }
        GUILayout.Label(CCNetcodeRuntime.ClanShop.MoneyText(clan.Money.ToString()));
        CCNetcodeRuntime.ClanShop.Fund();
        CCNetcodeRuntime.ClanShop.Deposit();
        if (!CCNetcodeRuntime.ClanShop.TreasuryBar() && GUILayout.Button(LanguageManager.GetText("AddMoney"))) cf.AddMoney(clan.ClanID, 100);
        if (!CCNetcodeRuntime.ClanShop.TreasuryRows())
            foreach (object e in clan.TreasuryEvents) GUILayout.Label(e.ToString(), GUILayout.Height(CCNetcodeRuntime.ClanShop.TreasuryListHeight(20f)));
    }
}

public static partial class WebCall
{
    // The menu's money, asked again of the web server.
    public static void UpdateMoney() { ie.RefreshLite(true); }
}

namespace LiteNetLib
{
    public abstract partial class BaseChannel { public int PacketsInQueue { get { return 0; } } }
}

// The peer's channels, four delivery methods per channel: ordered ones (hm) and sequenced ones (hn).
public partial class hm : LiteNetLib.BaseChannel { int bwb, bvz; }
public partial class hn : LiteNetLib.BaseChannel { int bwj; object bwl; }
public partial class hh { LiteNetLib.BaseChannel[] btz = new LiteNetLib.BaseChannel[12]; }
