// Stands in for the game's wear loadout (ie.bzr: the worn item of each wear slot; no caller names its class, so it has
// a plain name here) and the headquarters' lists of owned weapons and wears: each item's row, then its tooltip, where
// the runtime adds the time left of a rented item (013's hook).
using System.Collections;
using UnityEngine;

public partial class WearLoadout
{
    public mo Hat, Mask, Gloves, Shirt, Pants, Boots, Backpack, Other, Head;
}

public static partial class GUIInventory
{
    static void Owned()
    {
        IList items = ip.HeadquaterMenuSelect == ip.b.Weapon ? (IList)fi.Instance.Weapons : ip.HeadquaterMenuSelect == ip.b.SkinSoldier ? fi.Instance.Wears : null;
        if (items == null) return;
        foreach (bo item in items)
        {
            mj weapon = item as mj;
            GUILayout.Label("#" + (weapon != null ? weapon.WeaponID : ((mo)item).WearID));
            CCNetcodeRuntime.ItemTerm.Tooltip(item);
        }
    }
}
