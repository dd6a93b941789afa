// Stands in for the game's handling of the battle's reload event (96) for an actor, PlayerManager.ReloadWeapon: 013 reads
// it first (the local fighter's count, a dead player's reload dropped, another's reload put on the battle's schedule or
// held until his slot is in his hands); the local fighter's count then sets his weapon; another player's reload blends
// his weapon's reload clip on his body and plays its sound from his own source, one clip per round put in, through the
// sound player's delayed play (which 013 may take over). Also a player's weapon controller (the weapon in his hands).
using System.Collections;
using UnityEngine;

public partial class PlayerManager
{
    public void ReloadWeapon(int actor, Hashtable data)
    {
        if (CCNetcodeRuntime.Ammo.OnCount(this, actor, data)) return;
        CombatPlayer p;
        if (data.ContainsKey((byte)249)) { Counted(actor, data); return; }
        if (!Players.TryGetValue(actor, out p) || p == LocalPlayer || p.IsDead) return;
        cn w = p.get_WeaponController() == null ? null : p.get_WeaponController().CurrentWeapon;
        if (w == null) return;
        int rounds = Mathf.Max(CCNetcodeRuntime.RemoteReload.Rounds(), 1);
        CCNetcodeRuntime.Sound.BeginReload(p);
        Animation a = w.Transform == null ? null : w.Transform.GetComponentInChildren<Animation>();
        if (a != null) CCNetcodeRuntime.RemoteReload.Blend(a, "Reload", 1f, 0.3f);
        AudioSource source = CCNetcodeRuntime.Sound.ReloadSource(p);
        for (int i = 1; i <= rounds; i++) SoundManager.Instance.PlayDelayed(source, w.SystemName + "_Reload", SoundManager.Mode.Play, i * w.ReloadTime / 1e7f / rounds);
    }

    // The local fighter's count (249 its serial): the weapon of its slot (78, from 0) takes the clip (81) and reserve (80)
    // 013's ledger left in it.
    void Counted(int actor, Hashtable data)
    {
        cn[] slots = LocalPlayer == null || LocalPlayer.playerID != actor || LocalPlayer.ShotController == null ? null : LocalPlayer.ShotController.ei;
        int slot = System.Convert.ToInt32(data[(byte)78]);
        if (slots == null || slot < 0 || slot >= slots.Length || slots[slot] == null || !data.ContainsKey((byte)81) || !data.ContainsKey((byte)80)) return;
        slots[slot].LoadedAmmo = System.Convert.ToInt32(data[(byte)81]);
        slots[slot].AmmoReserve = System.Convert.ToInt32(data[(byte)80]);
    }
}

public partial class CombatPlayer
{
    public WeaponController get_WeaponController() { return GetComponent<WeaponController>(); }
}

public partial class SoundManager
{
    public void PlayDelayed(AudioSource source, string name, Mode mode, float delay)
    {
        if (!CCNetcodeRuntime.Sound.Take(this, source, name, (int)mode, delay)) StartCoroutine(Later(source, name, mode, delay));
    }

    IEnumerator Later(AudioSource source, string name, Mode mode, float delay)
    {
        yield return new WaitForSeconds(delay);
        Play(source, name, mode);
    }
}
