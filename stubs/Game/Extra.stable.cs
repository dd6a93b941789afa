// Stands in for the game's members that 003 (CCHitregV3) and 014 (CCGrenadeContact.Runtime) name and the rest of the game
// stand-in does not hold: what 003 reads and writes on a remote actor's interpolation (NetworkTransformInterpolation, ix),
// a shot's path (lb.Trajectory), the network mode (iv, fh), the weapon of a type, a fuse scan, the game's raycasts (y),
// the grenade's tracer (GrenadeTracer, which ticks 013's Grenade.Tick as the game ticks a grenade), the transport's MTU,
// the room peer's request, and the hand-off of the server's event 202 to 003 where the game dispatches events; the local
// player's move sends, and the game's calls into 003 and 014 (Stable), which build on this assembly.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public enum fh { enl }

// The game's calls into 003 and 014, reached by name: null while the part is not loaded. As at the lobby's events, the
// test-battle preview is switched on (013's Model4Env) before 003 is first touched.
static class Stable
{
    static readonly Dictionary<string, MethodInfo> bound = new Dictionary<string, MethodInfo>();

    internal static object Call(string type, string method, params object[] args)
    {
        MethodInfo m;
        if (!bound.TryGetValue(type + method, out m) || m == null)
        {
            CCNetcodeRuntime.Model4Env.Ensure();
            Type t = CCNetcodeRuntime.Game.Foreign(type, type.StartsWith("CCGrenadeContact") ? "CCGrenadeContact.Runtime" : "CCHitregV3");
            bound[type + method] = m = t == null ? null : t.GetMethod(method);
        }
        return m == null ? null : m.Invoke(null, args);
    }
}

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

    static int Capacity(string rule, int size)
    {
        object n = Stable.Call("CCStableWitness.Profile", rule, size);
        return n == null ? size : (int)n;
    }

    void OnDestroy() { Stable.Call("CCStableWitness.Capture", "Reset", this); }
}

// The local player's moves go to the server (99) at the room's 20 a second (or 013's shorter interval), paced on the fixed
// step by 003's Profile, with 013's pose stamp (the camera's pitch, the body's animation phase).
public partial class PlayerLocal
{
    long sent;

    void FixedUpdate()
    {
        long now = TimeManager.Instance == null ? 0 : TimeManager.Instance.NetworkTime;
        long interval = CCNetcodeRuntime.Net.MoveInterval(50L);
        object due = Stable.Call("CCStableWitness.Profile", "SendDue", this, now, sent, interval);
        if (due == null ? now - sent <= interval && sent != 0 : !(bool)due) return;
        sent = now;
        Vector3 p = transform.position;
        if (js.Connection != null && js.Connection.Connected)
            js.Connection.Peer.Send(99, CCNetcodeRuntime.Pose.Stamp(new Hashtable { { (byte)1, p.x }, { (byte)2, p.y }, { (byte)3, p.z }, { (byte)7, transform.eulerAngles.y } }));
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

// A thrown grenade: each frame 013's Grenade.Tick judges it (2 blows at the impact); left to the game (0), it flies its
// path and blows where 014's map raycast meets something or at the landing time. The owner's blow is guarded by 014
// (once only), gives 014 the impact and sends the shot.
public partial class GrenadeTracer : RocketTracer
{
    object contact;

    // The local player's throw: a 2 s arc from the chest along the view, points every 50 ms (the step, the aim and the drop
    // as 013's launcher arc has them); where it meets the map it bounces off at half its speed (013 may stop it there), and
    // below 5 m/s (013's by the arc) it rests where it lies for the rest of the 2 s (013's hold by the host's fuse).
    public static GrenadeTracer Throw(CombatPlayer player)
    {
        long now = TimeManager.Instance != null ? TimeManager.Instance.NetworkTime : 0;
        float step = CCNetcodeRuntime.Blast.ArcStep(0.05f, player.GetWeaponByType(mm.GrenadeExplosion)), drop = CCNetcodeRuntime.Blast.ArcGravity(Physics.gravity.y);
        Vector3 from = player.transform.position + Vector3.up * 3.5f, speed = CCNetcodeRuntime.Blast.ArcAim(player.transform.forward * 25f);
        lb shot = new lb(from, player.transform.forward, (byte)mm.GrenadeExplosion) { LaunchMode = ft.Trajectory, TimeStamp = now };
        Vector3 at = from;
        shot.addPoint(at);
        for (int i = 1; i <= 40; i++)
        {
            Vector3 next = at + speed * step + Vector3.up * (drop * step * step / 2f);
            object[] a = { new Ray(at, next - at), null, Vector3.Distance(at, next), Physics.DefaultRaycastLayers, true, player, (int)mm.GrenadeExplosion };
            speed += Vector3.up * (drop * step);
            if (Equals(Stable.Call("CCGrenadeContact.Runtime", "MapRaycast", a), true))
            {
                RaycastHit hit = (RaycastHit)a[1];
                next = hit.point + hit.normal * 0.05f;
                speed = CCNetcodeRuntime.Blast.ArcReflect(Vector3.Reflect(speed, hit.normal) * 0.5f);
            }
            shot.addPoint(at = next);
            if (speed.magnitude >= CCNetcodeRuntime.Blast.ArcRest(5f)) continue;
            for (int n = CCNetcodeRuntime.Blast.ArcFuse(40 - i); n > 0; n--) shot.addPoint(at);
            break;
        }
        shot.LandingTimeStamp = now + 50 * (shot.kj.Count - 1);
        GrenadeTracer tracer = new GameObject("Grenade").AddComponent<GrenadeTracer>();
        tracer.transform.position = from;
        tracer.Launch(shot, player, true, 0f);
        return tracer;
    }

    public void setRocketVisible(bool visible)
    {
        foreach (Renderer r in GetComponentsInChildren<Renderer>(true)) r.enabled = visible;
    }

    void Update()
    {
        if (!launched || rocketShot == null) return;
        Vector3 impact;
        int answer = CCNetcodeRuntime.Grenade.Tick(this, rocketShot, isOwner, launchingPlayer, ref contact, out impact);
        if (answer == 0 && TimeManager.Instance != null) answer = Fly(TimeManager.Instance.NetworkTime, out impact);
        if (answer == 2) Detonate(impact);
    }

    int Fly(long now, out Vector3 impact)
    {
        impact = rocketShot.Origin;
        IList path = rocketShot.Trajectory;
        if (now >= landingTime || path.Count == 0) return 2;
        Vector3 next = (Vector3)path[(int)Math.Max(0L, (now - TimeStamp) * (path.Count - 1) / Math.Max(1L, landingTime - TimeStamp))];
        object[] a = { new Ray(transform.position, next - transform.position), null, Vector3.Distance(transform.position, next), Physics.DefaultRaycastLayers, isOwner, launchingPlayer, (int)rocketShot.WeaponType };
        if (next != transform.position && Equals(Stable.Call("CCGrenadeContact.Runtime", "MapRaycast", a), true)) { impact = ((RaycastHit)a[1]).point; return 2; }
        transform.position = next;
        return 1;
    }

    void Detonate(Vector3 impact)
    {
        object[] a = { isOwner, rocketShot, contact };
        object begin = Stable.Call("CCGrenadeContact.Runtime", "BeginBlow", a);
        contact = a[2];
        if (Equals(begin, false)) return;
        launched = false;
        if (isOwner)
            try
            {
                rocketShot.Origin = impact;
                Shooter.RadialShot(launchingPlayer, rocketShot, true);
                Stable.Call("CCGrenadeContact.Runtime", "ObserveImpact", launchingPlayer, rocketShot, contact);
                Stable.Call("CCGrenadeContact.Runtime", "MarkDispatch", contact);
                if (NetworkManager.Instance != null) NetworkManager.Instance.SendShot(rocketShot);
            }
            catch (Exception e) { Stable.Call("CCGrenadeContact.Runtime", "AbortBlow", contact); launched = true; Debug.LogError("grenade blow failed: " + e.Message); return; }
        Blow(impact);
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

// A server event as the connection's peer receives it (the host raises them): its envelope goes through the peer's
// dispatch, the server as the actor.
public partial class js
{
    public static void Receive(int code, Hashtable data)
    {
        jf peer = Connection != null && Connection.cjn != null ? Connection.cjn.zz : new jf(MainNetworkController.Ensure(), false);
        peer.triggerClientEvent(code, new Hashtable { { 244, code }, { 245, data }, { 777, 0 } });
    }
}

public partial class NEthereal
{
    // The server's event 202 goes to 003's CCStableTest.Runtime.ReceiveTransport, which takes it (true) while the test
    // netcode is on.
    bool Transport(int eventCode, Hashtable message)
    {
        return eventCode == 202 && Equals(Stable.Call("CCStableTest.Runtime", "ReceiveTransport", eventCode, message), true);
    }
}
