// Stands in for the game's battle methods that 013 (CCNetcodeRuntime) hooks and the rest of the game stand-in does not
// hold: the local fighter's walk (SoldierController's keys, CharacterMotor's velocity), the weapon's triggers and a
// gatling's spin-up, and the spectator's camera on the watched body (a dead player looks through the next player's
// camera), a remote body's grab collider, the aim key, the weapon switch by wheel and after the last round, a launcher
// round's explosion, another player's gatling spin, the echo of the local shot and its hits' damage numbers, the local
// shot (a swing, a straight shot, a shotgun's pellets) with its tracers and its cast, a blast's push, the local zombie's
// hands.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

// The local fighter's keys: each frame the soldier reads the fire and aim keys (013's walk triggers: fire also while the
// weapon in hand launches or shoots, aim not for a weapon whose block names a spin mode) and the four move keys (013
// cancels opposite ones and stops them under the menu or a ban), ramps its two axes toward them at its axis acceleration,
// lets 013 settle the axes, and gives the motor its walk direction and its caps: the run speed ahead, 013's strafe speed
// aside.
public partial class SoldierController
{
    public bool aim;

    void Update()
    {
        CharacterMotor motor = GetComponent<CharacterMotor>();
        if (motor == null || GetComponent<PlayerLocal>() == null) return;
        fire = CCNetcodeRuntime.SpinMode.WalkFire(Input.GetKey(ls.cxw));
        aim = CCNetcodeRuntime.SpinMode.WalkAlt(Input.GetKey(ls.bbj));
        float step = CCNetcodeRuntime.Frame.AxisAccel(customAxisAcceleration);
        cwt = Mathf.MoveTowards(cwt, Axis(ls.cxk, ls.cxj), step);
        cwu = Mathf.MoveTowards(cwu, Axis(ls.cxh, ls.cxi), step);
        CCNetcodeRuntime.Movement.AfterInput(this);
        motor.movement.maxForwardSpeed = runSpeed;
        motor.movement.maxSidewaysSpeed = CCNetcodeRuntime.Movement.StrafeSpeed(runSpeed);
        Vector3 axes = new Vector3(cwt, 0f, cwu);
        motor.inputMoveDirection = transform.rotation * (axes.sqrMagnitude > 1f ? axes.normalized : axes);
    }

    static float Axis(KeyCode plus, KeyCode minus)
    {
        return (CCNetcodeRuntime.Movement.KeyHeld(plus) ? 1f : 0f) - (CCNetcodeRuntime.Movement.KeyHeld(minus) ? 1f : 0f);
    }
}

// The motor: its velocity goes toward the wanted walk (the input direction at its caps, the one ahead through 013's slow)
// by at most its ground acceleration, or its brake rate where it slows down, each as 013 scales it, a reference frame's
// share scaled to this frame by 013; on the ground 013 turns it along the surface, whose normal is the one of the
// controller's last ground contact that 013 lets by. The motor adds no gravity.
public partial class CharacterMotor
{
    public partial class Movement
    {
        public float maxSidewaysSpeed = 6f, maxGroundAcceleration = 100f, maxGroundBrake = 360f;
        public Vector3 velocity;
    }

    Vector3 groundNormal = Vector3.up;

    void Update()
    {
        Vector3 local = transform.InverseTransformDirection(inputMoveDirection);
        Vector3 want = transform.TransformDirection(new Vector3(local.x * movement.maxSidewaysSpeed, 0f,
            local.z * CCNetcodeRuntime.Slow.MaxSpeed(movement.maxForwardSpeed, this)));
        Vector3 v = movement.velocity;
        float rate = want.sqrMagnitude >= v.sqrMagnitude ? CCNetcodeRuntime.Ground.Accelerate(movement.maxGroundAcceleration)
            : CCNetcodeRuntime.Ground.Brake(movement.maxGroundBrake);
        Vector3 change = want - v;
        float most = CCNetcodeRuntime.Frame.Scale(rate * CCNetcodeRuntime.Frame.RefDt());
        v += change.magnitude > most ? change.normalized * most : change;
        if (grounded) v = CCNetcodeRuntime.Movement.GroundVelocity(this, v, groundNormal);
        movement.velocity = v;
        CharacterController cc = GetComponent<CharacterController>();
        if (cc != null && v != Vector3.zero) cc.Move(v * Time.deltaTime);
    }

    void OnControllerColliderHit(ControllerColliderHit hit)
    {
        Vector3 normal = CCNetcodeRuntime.Movement.GroundNormal(hit);
        if (normal.y > 0f) groundNormal = normal;
    }
}

// The spectator: a dead player's fire looks through the next other player's third-person camera; each frame after the
// bodies have moved the rig of the camera looked through (the killer's or the one picked) is put on its body, which 013
// eases between the server's samples.
public partial class PlayerManager
{
    void LookNext()
    {
        List<CombatPlayer> others = new List<CombatPlayer>();
        foreach (CombatPlayer p in Players.Values) if (p != null && p != LocalPlayer && p.PlayerRemote != null && p.PlayerRemote.TPSCamera != null) others.Add(p);
        if (others.Count == 0) return;
        cku = others[(others.IndexOf(cku) + 1) % others.Count];
        CameraSwitch(cku.PlayerRemote.TPSCamera);
    }

    void LateUpdate()
    {
        if (ActiveCamera == null || LocalPlayer == null || ActiveCamera == LocalPlayer.Camera) return;
        foreach (CombatPlayer p in Players.Values)
            if (p != null && p.PlayerRemote != null && p.PlayerRemote.TPSCamera == ActiveCamera) { CCNetcodeRuntime.Spectator.Follow(ActiveCamera, p.transform); return; }
    }
}

// A remote body's grab collider, out of the shots' way (Ignore Raycast): 013 switches it off while the room's mode lets
// teammates pass through each other.
public partial class PlayerManager
{
    static void Grab(GameObject body)
    {
        GameObject grab = new GameObject("Grab");
        grab.layer = 2;
        grab.transform.SetParent(body.transform, false);
        CCNetcodeRuntime.Teams.Body(grab.AddComponent<CapsuleCollider>(), true);
    }
}

// The triggers: each frame the fire and aim keys (unless the chat or a menu holds the cursor) are latched on the weapon in
// hand, through 013 (a weapon whose block names a spin mode gets no aim latch). A gatling (type 6) spins while a latch
// holds: launching (its Load clip plays) for its spin-up, as 013 gives it (none for spin mode None), then, the fire latch
// held, shooting a round each shot interval (ms); both let go, it is ready again.
public partial class ShotController
{
    void Latch(bool free)
    {
        CCNetcodeRuntime.SpinMode.TabFire(this, free && Input.GetKey(ls.cxw));
        CCNetcodeRuntime.SpinMode.TabAlt(this, free && Input.GetKey(ls.bbj));
    }

    bool Spin()
    {
        cn w = CurrentWeapon;
        if (w.Type != (mm)6) return false;
        if (!w.FireLatch && !w.AltLatch) { w.Spun = -1f; w.Mode = WeaponState2.Ready; return true; }
        if (w.Spun < 0f)
        {
            w.Spun = Time.time + CCNetcodeRuntime.SpinMode.SpinUp(w.SpinUpTime, w) / 10000000f;
            w.Mode = WeaponState2.Launching;
            ActorAnimator animator = GetComponent<ActorAnimator>();
            if (animator != null) animator.ShotWeaponAnimation("Load", w.Transform);
        }
        if (Time.time < w.Spun || !w.FireLatch) return true;
        w.Mode = WeaponState2.Shooting;
        if (Time.time >= w.NextRound && w.Fire()) { w.NextRound = Time.time + w.ShotTime / 1000f; DoShot(); }
        return true;
    }
}

// A weapon's trigger latches (013 sets them) and its spin: the spin-up (100 ns ticks; the stand-in's half second), the
// time it has spun up by (-1 at rest), its next round's time and its mode.
public partial class cn
{
    public bool FireLatch, AltLatch;
    public int SpinUpTime = 5000000;
    internal float Spun = -1f, NextRound;
    internal WeaponState2 Mode = WeaponState2.Ready;

    public void set_FireLatch(bool value) { FireLatch = value; }
    public void set_AltLatch(bool value) { AltLatch = value; }
}

// The aim key zooms where the weapon may (a sniper's optics in stock, else as its block's zoom mode says to 013) and
// narrows the view by the weapon's optics factor (013's where the block turns zoom on).
public partial class ShotController
{
    void Aim()
    {
        bool stock = CurrentWeapon.Type == mm.Sniper;
        Zoom = !Zoom && CCNetcodeRuntime.Zoom.Allowed(stock, CurrentWeapon);
        CombatPlayer me = GetComponent<CombatPlayer>();
        if (me != null && me.Camera != null) me.Camera.fieldOfView = Zoom ? 60f * CCNetcodeRuntime.Zoom.Factor(stock ? 0.25f : 1f, CurrentWeapon) : 60f;
    }
}

// The weapons turned over: the wheel's steps (013 counts them in whole notches) take the next or the previous weapon of
// the loadout; a shot that empties the weapon in hand (clip and reserve; fists and a blade hold none) has 013 take the
// next one while it is still held.
public partial class ShotController
{
    void WheelSwitch()
    {
        float step = CCNetcodeRuntime.Wheel.Axis("Mouse ScrollWheel");
        if (step > 0f) SetNextWeapon();
        else if (step < 0f) SetPreviousWeapon();
    }

    void Emptied()
    {
        if (CurrentWeapon != null && CurrentWeapon.Type != mm.Кулаки && CurrentWeapon.Type != mm.Melee && CurrentWeapon.LoadedAmmo == 0 && CurrentWeapon.AmmoReserve == 0) CCNetcodeRuntime.AutoSwitch.Next(this, CurrentWeapon);
    }

    public void SetNextWeapon() { Turn(1); }
    public void SetPreviousWeapon() { Turn(-1); }

    void Turn(int way)
    {
        int at = ko == null ? (way > 0 ? -1 : 0) : Array.IndexOf(ei, ko);
        for (int i = 1; i <= ei.Length; i++)
        {
            int slot = ((at + way * i) % ei.Length + ei.Length) % ei.Length;
            if (ei[slot] != null && ei[slot] != ko) { SetWeapon(slot); return; }
        }
    }
}

// A launcher round that blows shows its landing there (EffectManager.launcherEffect): the explosion (blank art: its smoke
// cloud), which 013 thins for the grenade and bomb launchers, and its push on the bodies around (013's ragdoll).
public partial class RocketTracer
{
    void Landed(Vector3 position)
    {
        if (rocketShot == null || EffectManager.Instance == null) return;
        rocketShot.Origin = position;
        EffectManager.Instance.launcherEffect(rocketShot, launchingPlayer, null, isOwner);
    }
}

public partial class EffectManager
{
    void Explosion(lb shot, CombatPlayer owner)
    {
        GameObject explosion = new GameObject("Explo(Clone)"), smoke = new GameObject("Smoke");
        explosion.transform.position = shot.Origin;
        smoke.transform.SetParent(explosion.transform, false);
        smoke.AddComponent<ParticleRenderer>().sharedMaterial = new Material(Shader.Find("Particles/Alpha Blended")) { name = "Smoke" };
        smoke.AddComponent<ParticleEmitter>();
        smoke.AddComponent<ParticleAnimator>();
        CCNetcodeRuntime.Smoke.OnExplosion(explosion, (int)shot.WeaponType);
        CCNetcodeRuntime.Ragdoll.OnBlast(shot, owner);
        Push(shot, owner);
        UnityEngine.Object.Destroy(explosion, 3f);
    }
}

// Another player's shot (97, its weapon type in key 91): 013 plays his gatling's spin-up and whirr from its launch. Where it
// lands (from 11 along its line 12, packed in 19-21): a swing (fists, a blade) goes to 013's push of the fallen bodies it
// will strike; a bullet (not a launcher's round) lands on the first thing on its line, and 013 pushes a fallen body there.
public partial class NetworkManager
{
    void OtherShot(int actor, Hashtable data)
    {
        CombatPlayer p;
        object type = data == null ? null : data[(byte)91] ?? data[91];
        if (type == null || PlayerManager.Instance == null || !PlayerManager.Instance.Players.TryGetValue(actor, out p) || p == PlayerManager.Instance.LocalPlayer) return;
        CCNetcodeRuntime.Spin.Observe(new lb(p.transform.position, p.transform.forward, Convert.ToByte(type)), p, 3);
        Hashtable from = data[(byte)11] as Hashtable, line = data[(byte)12] as Hashtable;
        mm kind = (mm)Convert.ToByte(type);
        if (from == null || line == null || kind == mm.Rocket || kind == mm.GrenadeExplosion || kind == mm.TheHive) return;
        Vector3 dir = new Vector3(Convert.ToInt32(line[(byte)19]) - 127, Convert.ToInt32(line[(byte)20]) - 127, Convert.ToInt32(line[(byte)21]) - 127) / 127f;
        lb shot = new lb(At(from), dir, (byte)kind);
        RaycastHit hit;
        if (kind == mm.Кулаки || kind == mm.Melee) CCNetcodeRuntime.Ragdoll.OnMelee(shot, p);
        else if (y.Raycast(new Ray(shot.Origin, dir), out hit, float.PositiveInfinity, Physics.DefaultRaycastLayers, false, p)) { shot.Origin = hit.point; CCNetcodeRuntime.Ragdoll.OnBullet(shot, p); }
    }

    // The server's echo of the local player's own shot (97 from his actor): 013 takes the per-pellet marks of its rows (86).
    void OwnShot(int actor, Hashtable data)
    {
        if (PlayerManager.Instance.LocalPlayer != null && actor == PlayerManager.Instance.LocalPlayer.playerID) CCNetcodeRuntime.Pellets.OnEcho(data);
    }

    // A hit the local player dealt (74 from his actor: the target 94, the health it lost 92) shows its damage number over the
    // target, through 013: one a pellet where the echo marked his pellets.
    void Hit(int actor, Hashtable data)
    {
        PlayerManager pm = PlayerManager.Instance;
        CombatPlayer target = pm.LocalPlayer == null || actor != pm.LocalPlayer.playerID ? null : pm.Actor(Convert.ToInt32(data[(byte)94] ?? -1));
        if (target != null) CCNetcodeRuntime.Pellets.Damage(pm, Convert.ToInt32(data[(byte)92] ?? 0), target.transform, false, 0);
    }
}

// The local shot where the eye looks: a melee weapon's swing (013's swing, else one at the end of its reach; then 013's
// cone over the bodies around it), else the straight shot (013 recovers a rifle shot it misses; a rocket's point is 013's
// to find), whose pellets 013 adds for a shotgun (type 7), and which pushes a fallen body it meets (013's) and draws its
// tracers.
public partial class ShotController
{
    lb Aimed()
    {
        CombatPlayer me = GetComponent<CombatPlayer>();
        Transform eye = me != null && me.Camera != null ? me.Camera.transform : transform;
        Ray ray = new Ray(eye.position, eye.forward);
        int type = (int)CurrentWeapon.Type, distance = (int)CurrentWeapon.Distance;
        if (CurrentWeapon.Type == mm.Melee)
        {
            lb swing = CCNetcodeRuntime.Melee.Swing(ray, eye, type, distance, true) as lb ?? new lb(ray.GetPoint(distance), -ray.direction, (byte)type);
            CCNetcodeRuntime.MeleeCone.Cone(me, swing);
            return swing;
        }
        lb shot = CCNetcodeRuntime.Shot.Recover(ray, eye, type, distance, true) as lb;
        if (CurrentWeapon.Type == mm.Rocket) return CCNetcodeRuntime.Rocket.Shot(shot, ray, CurrentWeapon.Transform != null ? CurrentWeapon.Transform : eye, CurrentWeapon.Velocity) as lb;
        shot = type == 7 && shot != null ? CCNetcodeRuntime.Pellets.Fire(shot, ray, this) as lb ?? shot : shot;
        if (shot != null) CCNetcodeRuntime.Ragdoll.OnBullet(shot, me);
        if (shot != null) Tracers(shot, ray);
        return shot;
    }

    // The shot's tracers: one streak (013: one a pellet) from the eye to where it ends (013: each pellet's own end), the
    // stock one where the shot stuck, else 300 m along the ray; gone after a tenth of a second.
    static void Tracers(lb shot, Ray ray)
    {
        Vector3 impact = shot.kj.Count > 0 ? (Vector3)shot.kj[shot.kj.Count - 1] : ray.GetPoint(300f);
        for (int i = 0, n = CCNetcodeRuntime.Pellets.TracerCount(1, shot); i < n; i++)
        {
            Vector3 end = CCNetcodeRuntime.Pellets.TracerEnd(impact, Vector3.zero, shot, i);
            GameObject tracer = new GameObject("Tracer");
            tracer.transform.position = ray.origin;
            if (end != ray.origin) tracer.transform.rotation = Quaternion.LookRotation(end - ray.origin);
            tracer.transform.localScale = new Vector3(0.05f, 0.05f, Vector3.Distance(ray.origin, end));
            UnityEngine.Object.Destroy(tracer, 0.1f);
        }
    }
}

// The shot's cast: a sphere of 013's radius for the weapon where the server gives one (else a ray), as far as the weapon
// reaches (a weapon of reach 0 as far as the ray goes), which 013 measures against a plain ray for the battle's summary.
public partial class lc
{
    static bool Cast(Ray ray, out RaycastHit hit, int distance, int weaponType)
    {
        float radius = CCNetcodeRuntime.Sphere.Shot(weaponType), reach = distance > 0 ? distance : float.PositiveInfinity;
        int mask = Physics.DefaultRaycastLayers, row;
        bool any = radius > 0f ? y.SphereCast(ray, radius, out hit, reach, mask, true) : y.Raycast(ray, out hit, reach, mask, true);
        if (CCNetcodeRuntime.Sphere.Take(out row) && row >= 0) CCNetcodeRuntime.Sphere.Measure(row, ray, any, hit, distance, mask);
        return any;
    }
}

// The blast's push on the local fighter within its reach (a stock 5 m, 013's for the launcher): the force (a stock 20 m/s
// at the blast, falling to none at the reach; a bomb's a third of it) as 013 reckons and cuts it, away from the blast.
public partial class EffectManager
{
    void Push(lb shot, CombatPlayer owner)
    {
        CombatPlayer me = PlayerManager.Instance == null ? null : PlayerManager.Instance.LocalPlayer;
        if (me == null || me.IsDead || me.CharacterMotor == null) return;
        cn weapon = owner == null ? null : owner.GetWeaponByType(shot.WeaponType);
        Vector3 away = me.transform.position - shot.Origin;
        float reach = CCNetcodeRuntime.Blast.PushRadius(5f, shot, weapon), distance = away.magnitude;
        if (distance >= reach) return;
        float force = CCNetcodeRuntime.Blast.PushForce(20f * (reach - distance) / reach, reach, distance, shot, weapon);
        if ((int)shot.WeaponType == 15) force *= CCNetcodeRuntime.Blast.BombScale(shot, weapon);
        force = CCNetcodeRuntime.Blast.PushCut(force, shot, owner, me, weapon);
        me.CharacterMotor.movement.velocity += (distance > 0.01f ? away / distance : Vector3.up) * force;
    }
}

// The local player of a zombie room put on the zombies' team (1, event 73) takes the zombie's hands, the first slot of his
// loadout (the one the room server swings a zombie's claws with): the controller swaps to it by a coroutine, which 013 runs
// at once while the hands are put away.
public partial class ShotController
{
    internal static void Turned(int actor, Hashtable data)
    {
        CombatPlayer me = PlayerManager.Instance.LocalPlayer;
        if (me == null || me.playerID != actor || Convert.ToInt16(data[(byte)239]) != 1 || PlayerManager.Instance.RoomSettings.GameMode != ii.a.Zombie || me.ShotController == null) return;
        CCNetcodeRuntime.Rig.ZombieSwap(me.ShotController, me.ShotController.ZombieHands());
    }

    IEnumerator ZombieHands()
    {
        SetWeapon(0);
        yield break;
    }
}
