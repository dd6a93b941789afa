// Stands in for the game pieces the battle browser runtime (009) and the weapon transport runtime (005) reach and the rest
// of the game stand-in does not hold: the battle's spectator keys (a guest's go to 009 first), a remote player's
// third-person camera, the shot controller's weapons, and the weapon's spawn-block constructor and balance getters.
using System;
using System.Collections;
using UnityEngine;

public partial class PlayerManager
{
    // While the local player is out of play, fire looks through the next player's eyes and jump frees the camera. A
    // guest's keys go to the battle browser runtime, which handles them; another's fire looks through the next player's.
    void Update()
    {
        int action = Input.GetKeyDown(ls.cxw) ? 1 : Input.GetKeyDown(ls.cxl) ? 2 : 0;
        if (action != 0 && LocalPlayer != null && LocalPlayer.IsDead && !DaldaRix.Runtime.TryHandleGuestCameraInput(this, action) && action == 1) LookNext();
    }
}

public partial class PlayerRemote
{
    // The remote player's third-person camera on its rig over his body, behind him and off until a spectator (or his victim)
    // looks through it.
    void Start()
    {
        Transform rig = new GameObject("TPSRig").transform;
        rig.SetParent(transform, false);
        TPSCamera = new GameObject("TPSCamera").AddComponent<Camera>();
        TPSCamera.transform.SetParent(rig, false);
        TPSCamera.transform.localPosition = new Vector3(0f, 2f, -4f);
        TPSCamera.gameObject.AddComponent<global::TPSCamera>();
        TPSCamera.enabled = false;
        CombatPlayer player = GetComponent<CombatPlayer>();
        if (player != null) player.PlayerRemote = this;
    }
}

public partial class ShotController
{
    public cn[] get_Weapons() { return ei; }
}

// A weapon as the spawn builds it from its block (id 80; shot interval 94, reload 93, deviation 87, angle 95, distance 96,
// velocity 97; a value the block leaves out keeps its default).
public partial class cn
{
    public int ShotTime, ReloadSingleTime, Deviation;
    public float Velocity;

    public cn() { }

    public cn(int slot, Hashtable block)
    {
        Index = slot;
        WeaponID = (int)Take(block, 80, WeaponID);
        ShotTime = (int)Take(block, 94, ShotTime);
        ReloadTime = (int)Take(block, 93, ReloadTime);
        Deviation = (int)Take(block, 87, Deviation);
        Angle = Take(block, 95, Angle);
        Distance = Take(block, 96, Distance);
        Velocity = Take(block, 97, Velocity);
    }

    static float Take(Hashtable block, byte key, float value) { return block.ContainsKey(key) ? Convert.ToSingle(block[key]) : value; }

    public int get_ShotTime() { return ShotTime; }
    public int get_ReloadSingleTime() { return ReloadSingleTime; }
    public int get_Deviation() { return Deviation; }
}
