// Stands in for the game's members that 003 (CCHitregV3) and 014 (CCGrenadeContact.Runtime) name and the rest of the game
// stand-in does not hold: what 003 reads and writes on a remote actor's interpolation (NetworkTransformInterpolation, ix),
// a shot's path (lb.Trajectory), the network mode (iv, fh), the weapon of a type, a fuse scan, the game's raycasts (y),
// the grenade's tracer (GrenadeTracer, which ticks 013's Grenade.Tick as the game ticks a grenade), the transport's MTU,
// the room peer's request, and the hand-off of the server's event 202 to 003 where the game dispatches events.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public enum fh { enl }

public static partial class iv
{
    public static long cee;
}

public partial class lb
{
    public IList Trajectory { get { return kj; } }
}

// A sample's angles.
public partial class ix
{
    public Vector3 Speed;
}

// What 003 reads and writes on the interpolation: the receiving flag, the last step, the angles it last rendered.
public partial class NetworkTransformInterpolation
{
    public Vector3 lastRotation;
    public bool IgnoreAngles;
    bool cfl;
    Vector3 cfs;

    Vector3 Clerp(Vector3 from, Vector3 to, float t)
    {
        return new Vector3(Mathf.LerpAngle(from.x, to.x, t), Mathf.LerpAngle(from.y, to.y, t), Mathf.LerpAngle(from.z, to.z, t));
    }
}

public partial class ShotController
{
    public cn GetWeaponByType(int type)
    {
        foreach (cn weapon in ei) if (weapon != null && (int)weapon.Type == type) return weapon;
        return null;
    }
}

public partial class PlayerManager
{
    // Living players other than the local one whose root lies within radius of the point.
    public int Scan(Vector3 point, float radius)
    {
        int n = 0;
        foreach (CombatPlayer p in Players.Values)
            if (p != null && p != LocalPlayer && !p.IsDead && Vector3.Distance(p.transform.position, point) <= radius) n++;
        return n;
    }
}

// The game's raycasts: the nearest hit that is not the shooter, and the player a hit belongs to.
public static partial class y
{
    public static bool Raycast(Ray ray, out RaycastHit hit, float distance, int mask, bool local, CombatPlayer shooter)
    {
        hit = default(RaycastHit);
        RaycastHit[] hits = Physics.RaycastAll(ray, distance, mask);
        Array.Sort(hits, delegate(RaycastHit a, RaycastHit b) { return a.distance.CompareTo(b.distance); });
        foreach (RaycastHit h in hits) if (shooter == null || CombatPlayerFromHit(h) != shooter) { hit = h; return true; }
        return false;
    }

    public static CombatPlayer CombatPlayerFromHit(RaycastHit hit)
    {
        return hit.transform == null ? null : hit.transform.GetComponentInParent<CombatPlayer>();
    }
}

// A thrown grenade: each frame 013's Grenade.Tick judges it (2 blows at the impact); left to the game (0), it blows at
// the landing time.
public partial class GrenadeTracer : RocketTracer
{
    object contact;

    public void setRocketVisible(bool visible)
    {
        foreach (Renderer r in GetComponentsInChildren<Renderer>(true)) r.enabled = visible;
    }

    void Update()
    {
        if (!launched || rocketShot == null) return;
        Vector3 impact;
        int answer = CCNetcodeRuntime.Grenade.Tick(this, rocketShot, isOwner, launchingPlayer, ref contact, out impact);
        if (answer == 0 && TimeManager.Instance != null && TimeManager.Instance.NetworkTime >= landingTime) { answer = 2; impact = rocketShot.Origin; }
        if (answer == 2) { launched = false; Blow(impact); }
    }
}

public partial class hh
{
    public int Mtu { get { return Inner.Mtu; } }
}

public partial class dw
{
    public void SendRequest(EventCode code, Hashtable data, bool encrypt, gn method, byte channel)
    {
        Hashtable envelope = new Hashtable();
        envelope[244] = (int)code;
        envelope[245] = data;
        zz.triggerServerEvent("", envelope, method, channel);
    }
}

public partial class NEthereal
{
    static MethodInfo transport;

    // The server's event 202 goes to 003's CCStableTest.Runtime.ReceiveTransport, which takes it (true) while the test
    // netcode is on; 003 builds on this assembly, so it is reached by name.
    bool Transport(int eventCode, Hashtable message)
    {
        if (eventCode != 202) return false;
        if (transport == null)
        {
            Type type = CCNetcodeRuntime.Game.Foreign("CCStableTest.Runtime", "CCHitregV3");
            transport = type == null ? null : type.GetMethod("ReceiveTransport");
        }
        return transport != null && (bool)transport.Invoke(null, new object[] { eventCode, message });
    }
}
