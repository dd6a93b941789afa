// Stands in for the game's battle pieces of the local fighter: the weapon keys (Weapon1..Weapon7 of the key bindings pick
// a slot of the loadout, whose model shows in his hands and which the others are told of), the weapon a spawn puts in
// his hands and the ammunition it fills, his health from the server (85) and his death (95).
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public partial class ShotController
{
    // The slot whose weapon key went down this frame, or -1.
    static int SlotKey()
    {
        KeyCode[] keys = { ls.cxn, ls.cxo, ls.cxp, ls.cxq, ls.cxr, ls.cxs, ls.cxt };
        for (int i = 0; i < keys.Length; i++) if (Input.GetKeyDown(keys[i])) return i;
        return -1;
    }

    // The weapon's model shows while it is in hand.
    static void Hold(cn weapon, bool on)
    {
        if (weapon != null && weapon.Transform != null) weapon.Transform.gameObject.SetActive(on);
    }

    // A fighter spawns with the weapon he held, or else with the first of his loadout, each weapon filled again from its block
    // (a clip or total the block leaves out, as a live balance's does, from the join's block of its slot).
    internal void Arm(Dictionary<int, Hashtable> blocks, IDictionary joined)
    {
        foreach (cn w in ei) if (w != null && blocks.ContainsKey(w.Index)) w.Fill(blocks[w.Index], joined[w.Index] as Hashtable);
        int slot = Array.FindIndex(ei, w => w != null);
        if (CurrentWeapon == null && slot >= 0) SetWeapon(slot);
    }
}

public partial class cn
{
    // A full clip (what a reload fills) and the rest of its total in reserve, as the room server fills a weapon at each spawn:
    // the battle's numbers for the weapon (the lobby's key 26) where it sent them, else the block's (clip 92, total 91).
    internal void Fill(Hashtable block, Hashtable joined = null)
    {
        MaxLoadedAmmo = LoadedAmmo = (int)CCNetcodeRuntime.LobbyAmmo.Clip(WeaponID, Convert.ToUInt32(Of(block, 92, joined)));
        AmmoReserve = Math.Max(0, (int)CCNetcodeRuntime.LobbyAmmo.Total(WeaponID, Convert.ToUInt32(Of(block, 91, joined))) - MaxLoadedAmmo);
    }

    static object Of(Hashtable block, byte key, Hashtable joined) { return block.ContainsKey(key) || joined == null ? block[key] : joined[key]; }
}

public partial class NetworkManager
{
    // The weapon taken in hand, for the others to see (98: its slot 78 from 1, its type 89).
    internal void SendWeapon(int slot, mm type) { Send(98, new Hashtable { { (byte)78, slot + 1 }, { (byte)89, (byte)type } }); }

    // A launcher's rockets set off, for the others to fly (97: weapon 91, from 11 to where they land 14, sent at 8, landing
    // at 9, no hits 86).
    internal void SendLaunch(lb rocket)
    {
        Send(97, new Hashtable { { (byte)91, (byte)rocket.WeaponType }, { (byte)11, Place(rocket.StartOrigin) }, { (byte)14, Place(rocket.Origin) },
            { (byte)8, rocket.TimeStamp }, { (byte)9, rocket.LandingTimeStamp }, { (byte)86, new Hashtable[0] } });
    }

    internal static Hashtable Place(Vector3 v) { return new Hashtable { { (byte)1, v.x }, { (byte)2, v.y }, { (byte)3, v.z } }; }

    // A direction packed in bytes (19-21, each 127 at zero), as another player's shot line is read.
    internal static Hashtable Line(Vector3 d)
    {
        d = d.normalized * 127f + Vector3.one * 127f;
        return new Hashtable { { (byte)19, (byte)Mathf.Clamp(Mathf.Round(d.x), 0f, 254f) }, { (byte)20, (byte)Mathf.Clamp(Mathf.Round(d.y), 0f, 254f) },
            { (byte)21, (byte)Mathf.Clamp(Mathf.Round(d.z), 0f, 254f) } };
    }
}

public partial class PlayerManager
{
    // Event 85: the local fighter's health (100) after a hit or a fall; the HUD hears of it.
    internal static void Health(Hashtable data)
    {
        CombatPlayer me = Instance == null ? null : Instance.LocalPlayer;
        if (me == null || data == null || !data.ContainsKey((byte)100)) return;
        me.Health = Convert.ToInt32(data[(byte)100]);
        if (GameHUD.Instance != null) GameHUD.Instance.UpdateHealth();
    }

    // Event 95: its victim (94); the local fighter killed is dead, and the HUD's health update starts his death.
    internal static void Died(Hashtable data)
    {
        CombatPlayer me = Instance == null ? null : Instance.LocalPlayer;
        if (me == null || data == null || !data.ContainsKey((byte)94) || Convert.ToInt32(data[(byte)94]) != me.playerID) return;
        me.IsDead = true;
        if (GameHUD.Instance != null) GameHUD.Instance.UpdateHealth();
    }
}
