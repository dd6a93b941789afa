// Stands in for the game's battle classes: PlayerManager (players of the room, the local one, room settings),
// CombatPlayer and its parts (motor, soldier controller, camera, shot controller, weapon cn), the shot lb (Shot in
// 013) with its target rows lf, the straight-shot routine lc and the shot raycasts y (which hand on to 013's
// CCWeaponPassthrough), remote players' interpolation (NetworkTransformInterpolation, ix), GameHUD and its battle
// GUI (its cursor lock asks RecoveryBootstrap.CursorAllowed), TimeManager (network clock; the ping is
// RecoveryBootstrap.Latency's), EffectManager, Shooter, the rocket base RocketTracer, ActorAnimator, flags,
// score rows, ragdoll forces, the late binder and the small HUD pieces. Fields hold what the game would hold.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public enum mm : byte { Кулаки = 0, Melee = 1, Rifle = 2, Скат = 3, Соболий = 4, М72 = 5, FlameBow = 6, Hammer = 7, Laser = 8, Sniper = 10,
    pxu = 1, pxv = 2, pxw = 3, pxx = 4, pxy = 5, pxz = 6, pye = 7, pxa = 10, pxb = 11, pxc = 12, Rocket = 8, GrenadeExplosion = 9, TheHive = 15 }

public partial class RoomSettings
{
    public string Name = "";
    public ii.a GameMode = ii.a.DeathMatch;
    public bool FriendlyFire;
    public long StartTime;
    public int TimeLimit = 10;

    public string get_Name() { return Name; }
    public ii.a get_GameMode() { return GameMode; }
    public bool get_FriendlyFire() { return FriendlyFire; }
    public int get_TimeLimit() { return TimeLimit; }
}

public partial class TeamScore
{
    public int FlagState;
    public int Score;
}

public partial class ff
{
    public TeamScore[] Teams = { new TeamScore(), new TeamScore(), new TeamScore() };
    public Dictionary<int, kq> Rows = new Dictionary<int, kq>();
    public bool ContainsUser(int userId) { return Rows.ContainsKey(userId); }
    public kq this[int userId] { get { kq r; return Rows.TryGetValue(userId, out r) ? r : null; } }
    public int GetTeamCount(short team)
    {
        int n = 0;
        if (PlayerManager.Instance != null) foreach (CombatPlayer p in PlayerManager.Instance.Players.Values) if (p.Team == team) n++;
        return n;
    }
}

public partial class PlayerManager : MonoBehaviour
{
    public static PlayerManager Instance;
    public static long LastLocalRespawnNetworkTime;
    public static ff GameScore = new ff();

    public CombatPlayer LocalPlayer;
    public Dictionary<int, CombatPlayer> Players = new Dictionary<int, CombatPlayer>();
    public RoomSettings RoomSettings = new RoomSettings();
    public Camera ActiveCamera;
    public bool hasKills;
    public Material flagRed, flagBlue;
    public GameObject flagPrefab;
    CombatPlayer cku;
    public int killSeries;
    internal Transform[] byn = new Transform[0];
    internal FlagPoint[] bym = new FlagPoint[0];

    public static PlayerManager get_Instance() { return Instance; }
    public static ff get_GameScore() { return GameScore; }
    public RoomSettings get_RoomSettings() { return RoomSettings; }
    public Camera get_ActiveCamera() { return ActiveCamera; }

    void Awake() { Instance = this; }

    void OnDestroy() { if (Instance == this) Instance = null; }

    void Send(int code, Hashtable data)
    {
        if (js.Connection != null && js.Connection.Connected) js.Connection.Peer.Send(code, data);
    }

    public void SendEnterBaseRequest(int team) { SendEnterBaseRequest(team, new Hashtable()); }

    public void SendEnterBaseRequest(int team, Hashtable data)
    {
        data[239] = (short)team;
        Send(88, data);
    }

    // Key 99 of a server message (a byte key off the wire): actor id -> state table of each enemy; a newcomer's body (a
    // shot's ray meets its hit box; its animator with its animation, its scripted death, its pelvis bone and the ragdoll's
    // limbs jointed to it, each a still rigidbody with a collider and a push) goes to 013's warm-up and gets its grab
    // collider.
    public void InitEnemysServer(Hashtable message)
    {
        Hashtable actors = (message[(byte)99] ?? message[99]) as Hashtable;
        if (actors == null) return;
        foreach (DictionaryEntry e in actors)
        {
            int id = Convert.ToInt32(e.Key);
            if (LocalPlayer != null && id == LocalPlayer.playerID) continue;
            CombatPlayer p;
            if (!Players.TryGetValue(id, out p))
            {
                GameObject body = new GameObject("Enemy" + id);
                body.AddComponent<PlayerRemote>();
                body.AddComponent<ActorAnimator>();
                body.AddComponent<ScriptedDeathAnimation>();
                body.AddComponent<Animation>();
                Transform pelvis = new GameObject("Bip01 Pelvis").transform;
                pelvis.SetParent(body.transform, false);
                pelvis.localPosition = Vector3.up;
                Bone("Bip01 Spine", pelvis, new Vector3(0f, 0.6f, 0f));
                Bone("Bip01 L Thigh", pelvis, new Vector3(-0.25f, -0.5f, 0f));
                Bone("Bip01 R Thigh", pelvis, new Vector3(0.25f, -0.5f, 0f));
                body.AddComponent<CapsuleCollider>().center = Vector3.up;
                p = body.AddComponent<CombatPlayer>();
                p.playerID = id;
                body.AddComponent<NetworkTransformInterpolation>().player = p;
                Players[id] = p;
                p.IsDead = true;   // no live body until his spawn (100)
                CCNetcodeRuntime.WarmUp.OnBody(p);
                Grab(body);
            }
            Hashtable state = e.Value as Hashtable;
            if (state != null) p.FromState(state);
            if (state != null && state.ContainsKey(1) && state.ContainsKey(2) && state.ContainsKey(3))
                p.GetComponent<NetworkTransformInterpolation>().Push(new Vector3(Convert.ToSingle(state[1]), Convert.ToSingle(state[2]), Convert.ToSingle(state[3])),
                    TimeManager.Instance != null ? TimeManager.Instance.NetworkTime : 0);
        }
    }

    static void Bone(string name, Transform parent, Vector3 at)
    {
        GameObject bone = new GameObject(name);
        bone.transform.SetParent(parent, false);
        bone.transform.localPosition = at;
        bone.AddComponent<Rigidbody>().isKinematic = true;
        bone.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.5f, 0.5f);
        bone.AddComponent<RigidBodyForce>();
        bone.AddComponent<CharacterJoint>();
    }

    public void SetCharacterQuality(QualityLevel level) { if (CharacterCameraManager.Instance != null) CharacterCameraManager.Instance.SetCharacterQuality(level); }

    // Looks through the given camera (a player's the spectator picked, cku).
    public void CameraSwitch(Camera camera) { if (ActiveCamera != null && ActiveCamera != camera) ActiveCamera.enabled = false; ActiveCamera = camera; if (camera != null) camera.enabled = true; }

    // A hit's damage number floats over the part hit for a second (a critical one marked with !), drawn by the battle HUD.
    internal readonly List<KeyValuePair<Vector3, string>> Numbers = new List<KeyValuePair<Vector3, string>>();
    internal float NumbersUntil;
    public void ShotDamage(int damage, Transform part, bool critical, VehiclePart vehiclePart)
    {
        if (Time.time > NumbersUntil) Numbers.Clear();
        NumbersUntil = Time.time + 1f;
        Numbers.Add(new KeyValuePair<Vector3, string>(part.position, damage + (critical ? "!" : "")));
    }
}

public partial class LocalPlayerManager
{
    public static PlayerManager Instance { get { return PlayerManager.Instance; } }
    public static RoomSettings get_RoomSettings() { return PlayerManager.Instance == null ? null : PlayerManager.Instance.RoomSettings; }
}

public partial class CharacterMotor : MonoBehaviour
{
    public partial class Movement { public float maxForwardSpeed = 6f; }
    public partial class Jumping { public Vector3 jumpDir = Vector3.up; public float baseHeight = 1f; public float extraHeight = 0.5f; }

    public Movement movement = new Movement();
    public bool grounded = true;
    public Vector3 inputMoveDirection;
    public bool useFixedUpdate = true;
    bool mt;
    public Jumping jumping = new Jumping();
    public float reportMaxSpeedInDirection;
    public float reportMaxSidewaySpeed;
    public Vector3 reportDesiredLocalDirection;
    public Vector3 reportExplosionForce;
}

public partial class SoldierController : MonoBehaviour
{
    public float runSpeed = 6f;
    public float customAxisAcceleration = 10f;
    float cwt, cwu;
    public bool fire;
    public bool crouch;
}

public partial class SoldierCamera : MonoBehaviour
{
    public float yaw, pitch;
    public void ResetRotation(float y, float p) { yaw = y; pitch = p; transform.rotation = Quaternion.Euler(p, y, 0f); }
}

public partial class cn
{
    public mm Type;
    public string SystemName = "";
    public int WeaponID;
    public int LoadedAmmo = 30;
    public int AmmoReserve = 90;
    public float Distance = 100f;
    public float Angle;
    public Transform Transform;
    public bool Blocked;

    public mm get_Type() { return Type; }
    public string get_SystemName() { return SystemName; }
    public int get_WeaponID() { return WeaponID; }
    public int get_LoadedAmmo() { return LoadedAmmo; }
    public int get_AmmoReserve() { return AmmoReserve; }
    public float get_Distance() { return Distance; }
    public float get_Angle() { return Angle; }
    public Transform get_Transform() { return Transform; }
    public float get_Velocity() { return Velocity; }

    public bool IsWeaponBlocked() { return Blocked; }
    public int CalcMode() { return 0; }

    // A round leaves the clip; fists and a blade always strike.
    public bool Fire()
    {
        if (Type == mm.Кулаки || Type == mm.Melee) return true;
        if (LoadedAmmo <= 0) return false;
        LoadedAmmo--;
        return true;
    }

    public bool Launch() { return Fire(); }
}

public partial class ShotController : WeaponController
{
    public static ShotController Instance;
    public bool Zoom;
    public cn[] ei = new cn[7];
    cn ko;

    public static ShotController get_Instance() { return Instance; }

    void Awake() { Instance = this; }

    public void SetWeapon(int slot)
    {
        CCWeaponStabilityRuntime.Runtime.BeforeWeaponChange(this, slot);
        if (slot >= 0 && slot < ei.Length && ei[slot] != null) { Hold(ko, false); ko = CurrentWeapon = ei[slot]; Hold(ko, true); WeaponLook.Draw(this); NetworkManager.Instance.SendWeapon(slot, ko.Type); }
        CCWeaponTransportRuntime.Runtime.ObserveWeaponChange(this, slot);
    }

    // A fired round: the body's animator plays the weapon's shot clip, the shot where the eye looks goes to the server (a
    // launcher's rockets fly); a shot that empties the weapon has 013 take the next.
    void DoShot()
    {
        if (CurrentWeapon == null || NetworkManager.Instance == null) return;
        ActorAnimator animator = GetComponent<ActorAnimator>();
        if (animator != null) animator.ShotWeaponAnimation(animator.ShotAnimationName, CurrentWeapon.Transform);
        lb shot = Aimed();
        if (shot != null) NetworkManager.Instance.SendShot(RocketTracer.Triple(shot, GetComponent<CombatPlayer>()));
        Emptied();
    }
    void DoLaunch() { if (CurrentWeapon != null && CurrentWeapon.Type == mm.GrenadeExplosion) GrenadeTracer.Throw(GetComponent<CombatPlayer>()); else DoShot(); }
    void Reload(cn weapon) { if (weapon != null && CCWeaponTransportRuntime.Runtime.ShouldProcessReloadIntent(this, weapon)) Reloading(weapon); }
    void LaunchTaunt(int slot, int id) { if (id > 0 && !IsTaunt) StartCoroutine(Taunt(id)); }
}

public partial class CombatPlayer : MonoBehaviour
{
    public int playerID;
    public int AuthID;
    public long SpawnTime;
    public string Name = "";
    public short Team = -1;
    public int Health = 100;
    public bool IsDead { get { return re; } set { re = value; } }
    public bool IsGuest;
    public bool IsZombie;
    public bool IsDominator;
    public IDictionary WeaponInfo = new Hashtable();
    public PlayerRemote PlayerRemote;
    string h = "";
    bool rg, sc;
    object sa;
    Dictionary<int, int> rn = new Dictionary<int, int>();
    internal Dictionary<int, Hashtable> rl = new Dictionary<int, Hashtable>();   // the loadout's weapon blocks by slot, as the join gave them
    public Camera Camera;
    public CharacterMotor CharacterMotor;
    public SoldierController SoldierController;
    public SoldierCamera SoldierCamera;
    public ShotController ShotController;
    public AudioSource Audio;
    bool re;

    public int get_AuthID() { return AuthID; }
    public string get_Name() { return Name; }
    public short get_Team() { return Team; }
    public bool get_IsGuest() { return IsGuest; }
    public bool get_IsZombie() { return IsZombie; }
    public long get_SpawnTime() { return SpawnTime; }
    public IDictionary get_WeaponInfo() { return WeaponInfo; }
    public PlayerRemote get_PlayerRemote() { return PlayerRemote; }
    public void set_IsDominator(bool value) { IsDominator = value; }
    public cn GetWeaponByType(mm type) { if (ShotController != null) foreach (cn w in ShotController.ei) if (w != null && w.Type == type) return w; return null; }
    public void Hide() { foreach (Renderer r in GetComponentsInChildren<Renderer>()) r.enabled = false; }
    public CharacterMotor get_CharacterMotor() { return CharacterMotor; }
    public SoldierController get_SoldierController() { return SoldierController; }
    public ShotController get_ShotController() { return ShotController; }
    public AudioSource get_Audio() { return Audio; }

    public int GetTauntID(int slot) { int id; return rn.TryGetValue(slot, out id) ? id : 0; }
}

public partial class FlagPoint : MonoBehaviour
{
    public int team;
    public int bearerID = -1;
    public GameObject flagObject;
}

public partial class GameHUD : MonoBehaviour
{
    // The fighter's states as the game numbers them (004's respawn flow: 0 a spawn on its way, 1 just dead, 2 ready to spawn
    // again, 5 alive, 6 a request in work, 7 locked; 013's team window reads 0 as loading).
    public enum a { Joining = 0, Dead = 1, DeathCam = 2, Spawn = 5, Waiting = 6, TimeUp = 7, Kill = 8 }

    public static GameHUD Instance;
    public static bool IsShowMenu;
    public static bool ShowSelectTeam;
    public BattleGUI BattleGUI;
    public a PlayerState;
    public enum KickReason : byte { Cheating = 1, Insults = 2, Threats = 3, Instant = 4 }
    public static KickList bhx = new KickList();
    public static KickReason bki = KickReason.Threats;
    int bkh;

    public static GameHUD get_Instance() { return Instance; }
    public static bool get_IsShowMenu() { return IsShowMenu; }
    public static bool get_ShowSelectTeam() { return ShowSelectTeam; }
    public static void set_ShowSelectTeam(bool value) { ShowSelectTeam = value; }
    public a get_PlayerState() { return PlayerState; }
    public BattleGUI get_BattleGUI() { return BattleGUI; }
    public void set_PlayerState(a value) { PlayerState = value; }

    void Awake() { Instance = this; IsShowMenu = ShowSelectTeam = false; BattleGUI = gameObject.AddComponent<BattleGUI>(); }

    public void ExitToMenu()
    {
        if (js.Connection != null && js.Connection.Connected) js.Connection.Peer.Send(106, null);
        UnityEngine.SceneManagement.SceneManager.LoadScene("MainMenu");
    }

    public void CheatMessage() { Debug.Log("cheat message"); }
    public void Play() { PlayerState = a.Spawn; }
    public void ShowCursor() { Cursor.visible = true; }
    public void DrawMenu() { if (IsShowMenu && !KickMenu() && GUILayout.Button(LanguageManager.GetText("ExitToMenu"))) ExitToMenu(); }
    public void DrawScore() { DrawBoard(); }
    public void Message(er message) { Debug.Log(CCNetcodeRuntime.HudText.Concat("hud message ", message)); }
    public static void HideCursor() { if (!CCTabAimRelease.ApplyCursor() && RecoveryBootstrap.CursorAllowed()) { Cursor.visible = false; Screen.lockCursor = true; } }
}

public enum er : byte { None }

public static partial class LocalGameHUD
{
    public static bool isShowMenu { get { return GameHUD.IsShowMenu; } }
}

public partial class GameHUDFPS
{
    static readonly GameHUDFPS instance = new GameHUDFPS();
    public string[] Lines = new string[3];
    public static GameHUDFPS get_Instance() { return instance; }
    public void SetDebugLine(string text, int line) { if (line >= 0 && line < Lines.Length) Lines[line] = text; }
}

public partial class FrameStats
{
    public int cuo;
    public float cur;
    public int cuq;
}

public partial class TimeManager : MonoBehaviour
{
    public static TimeManager Instance;
    public long NetworkTime;
    public int AveragePing;

    public static TimeManager get_Instance() { return Instance; }
    public long get_NetworkTime() { return NetworkTime; }
    public int get_AveragePing() { return AveragePing; }

    void Awake() { Instance = this; }

    void Update()
    {
        NetworkTime = (long)(Time.realtimeSinceStartup * 1000f);
        int ping = RecoveryBootstrap.Latency();
        if (ping >= 0) AveragePing = ping;
    }
}

public partial class EffectManager
{
    public static EffectManager Instance = new EffectManager();
    public static EffectManager get_Instance() { return Instance; }
    public void gatlingGunEffect(ft mode, CombatPlayer player, bool on) { }
}

// The shot: its fields keep the game's names (cte where it starts, ctb where it ends, ctc its direction, cfh when it
// leaves, ctd when it lands, kj the points it passes); the readable properties are the same values.
public enum ft : byte { pzc = 0, pzd = 1, Blow = 2, Trajectory = pzd }

public partial class lb
{
    public Vector3 cte, ctb, ctc;
    public long cfh, ctd;
    public ArrayList kj = new ArrayList();
    public mm WeaponType;
    public ft LaunchMode = ft.pzd;
    public List<lf> Targets = new List<lf>();

    public Vector3 StartOrigin { get { return cte; } set { cte = value; } }
    public Vector3 Origin { get { return ctb; } set { ctb = value; } }
    public Vector3 Direction { get { return ctc; } set { ctc = value; } }
    public long TimeStamp { get { return cfh; } set { cfh = value; } }
    public long LandingTimeStamp { get { return ctd; } set { ctd = value; } }
    public bool HasTargets { get { return Targets.Count > 0; } }
    public bool HasDirection { get { return ctc != Vector3.zero; } }

    public lb(Vector3 origin, Vector3 direction, byte weaponType)
    {
        cte = ctb = origin;
        ctc = direction;
        WeaponType = (mm)weaponType;
    }

    public mm get_WeaponType() { return WeaponType; }
    public ft get_LaunchMode() { return LaunchMode; }
    public List<lf> get_Targets() { return Targets; }

    public void addPoint(Vector3 point) { kj.Add(point); }

    public void Launch(Vector3 origin, Vector3 direction, long timeStamp, long landing)
    {
        ctb = origin;
        ctc = direction;
        cfh = timeStamp;
        ctd = landing;
    }

    // The shot as it goes out; one of the local fighter's weapons (the one in hand, else the first of its type) carries its
    // slot (78, from 1) and a serial rising with each shot (251), as the room server's own shots do, for 013's ammo ledger.
    static int serial;

    internal Hashtable ToTable()
    {
        Hashtable h = new Hashtable();
        h[(byte)91] = (byte)WeaponType;
        h[(byte)16] = Targets.Count;
        Hashtable[] hits = new Hashtable[Targets.Count];
        for (int i = 0; i < hits.Length; i++) { hits[i] = new Hashtable(); hits[i][(byte)94] = Targets[i].cus; hits[i][(byte)68] = (byte)((int)Targets[i].cux | Targets[i].cuz); }
        h[(byte)86] = hits;
        h[(byte)11] = NetworkManager.Place(ctb);
        h[(byte)12] = NetworkManager.Line(ctc);
        CombatPlayer me = PlayerManager.Instance == null ? null : PlayerManager.Instance.LocalPlayer;
        cn weapon = me == null || me.ShotController == null ? null : me.ShotController.CurrentWeapon != null && me.ShotController.CurrentWeapon.Type == WeaponType ? me.ShotController.CurrentWeapon : me.GetWeaponByType(WeaponType);
        if (weapon != null) { h[(byte)78] = weapon.GetIndex(); h[(byte)251] = ++serial; }
        return h;
    }
}

public partial class lc
{
    // The shot along the eye's line, with what it meets. A blade's swing that meets nothing within its reach is none (013
    // then tries the end of the reach); one that meets stands, as 013's does, at the end of its reach facing back, where
    // 013's cone aims.
    public static lb StraightShot(Ray ray, Transform shooter, int weaponType, int distance, bool local)
    {
        bool swing = weaponType == (int)mm.Melee;
        lb shot = swing ? new lb(ray.GetPoint(distance), -ray.direction, (byte)weaponType) : new lb(ray.origin, ray.direction, (byte)weaponType);
        RaycastHit hit;
        if (Cast(ray, out hit, distance, weaponType))
        {
            RecoveryBootstrap.StickAdd(shot, hit.point, hit);
            CombatPlayer p = hit.transform.GetComponentInParent<CombatPlayer>();
            if (p != null) shot.Targets.Add(new lf { cus = p.playerID, cux = lg.pzk, cuw = hit.transform });
        }
        else if (swing) return null;
        Stable.Call("CCStableWitness.Sidecar", "CaptureQuery", shot, ray, hit, !local);
        return shot;
    }

    public static bool CheckShotRay(Ray ray, float distance, bool local)
    {
        RaycastHit hit;
        return Physics.Raycast(ray, out hit, distance);
    }

    // A melee swing: every player within reach in front of the swinger is a target, once.
    public static void SegmentShot(CombatPlayer player, lb shot)
    {
        if (player == null || PlayerManager.Instance == null) return;
        foreach (CombatPlayer p in PlayerManager.Instance.Players.Values)
        {
            Vector3 to = p.transform.position - player.transform.position;
            if (p != player && to.magnitude < 2.5f && Vector3.Dot(to, player.transform.forward) > 0f && !shot.Targets.Exists(t => t.cus == p.playerID))
                shot.Targets.Add(new lf { cus = p.playerID, cux = lg.pzk, cuw = p.transform });
        }
        Stable.Call("CCStableWitness.Sidecar", "CaptureCone", player, shot);
    }

    public RaycastHit IgnoreSmertipodobnoAndContinue(Ray ray, RaycastHit hit, int mask, bool local) { return hit; }

    public static bool CheckStraightShot(Vector3 from, Vector3 to, ref Vector3 hitPoint)
    {
        RaycastHit hit;
        if (!Physics.Linecast(from, to, out hit)) return false;
        hitPoint = hit.point;
        return true;
    }
}

public static partial class Shooter
{
    // A blast: every live player whose body (3.5 above his feet) lies within the blast ring (30) of where it lands, with no
    // wall on the line to it, is a target: the shooter too, teammates only with friendly fire (as the room server's bots).
    public static void RadialShot(CombatPlayer player, lb shot, bool local)
    {
        PlayerManager pm = PlayerManager.Instance;
        if (pm == null) return;
        List<CombatPlayer> all = new List<CombatPlayer>(pm.Players.Values);
        if (pm.LocalPlayer != null && !all.Contains(pm.LocalPlayer)) all.Add(pm.LocalPlayer);
        bool teams = pm.RoomSettings.GameMode >= ii.a.TeamDeathMatch && !pm.RoomSettings.FriendlyFire;
        foreach (CombatPlayer p in all)
        {
            Vector3 body = p.transform.position + Vector3.up * 3.5f;
            RaycastHit hit;
            if (p.IsDead || (body - shot.Origin).sqrMagnitude > 900f || p != player && player != null && teams && p.Team == player.Team) continue;
            if (p != player && Physics.Linecast(shot.Origin + Vector3.up * 0.5f, body, out hit) && hit.transform.GetComponentInParent<CombatPlayer>() == null) continue;
            shot.Targets.Add(new lf { cus = p.playerID, cux = lg.pzk, cuw = p.transform });
        }
    }
}

public partial class RocketTracer : MonoBehaviour
{
    public lb rocketShot;
    public Vector3 startPosition;
    public long launchTime, landingTime, lastFuseCheck;
    public bool isOwner, launched;
    public CombatPlayer launchingPlayer;
    public float missileDelay;
    public int destroyDelay = 1000;
    public long TimeStamp;
    object it;

    public void Launch(lb shot, CombatPlayer player, bool owner, float delay)
    {
        rocketShot = shot;
        launchingPlayer = player;
        isOwner = owner;
        missileDelay = delay;
        startPosition = transform.position;
        launchTime = TimeManager.Instance != null ? TimeManager.Instance.NetworkTime : 0;
        landingTime = shot.LandingTimeStamp;
        TimeStamp = shot.TimeStamp;
        launched = true;
    }

    public void Launch(lb shot) { Launch(shot, null, false, 0f); }

    public void Blow(Vector3 position) { Landed(position); Destroy(); }

    public virtual void gva() { Destroy(); }

    public virtual void Destroy() { UnityEngine.Object.Destroy(gameObject, destroyDelay / 1000f); }
}

public partial class ActorAnimator : MonoBehaviour
{
    public bool isRunning;
    public float BendAnimationAngle;
    public string RunAnimationName = "run", ShotAnimationName = "shot", ReloadAnimationName = "reload";
    string BendAnimationName { get { return "bend"; } }
    string IdleAnimationName { get { return "idle"; } }

    // The body falls: its animation stops and its bones go loose (013 then kicks them by the killing blow).
    public void ApplyDeathRagdoll(Vector3 force) { Loose(true); CCNetcodeRuntime.Ragdoll.DeathImpulse(force); CCNetcodeRuntime.Ragdoll.OnRagdoll(this); }
    public void RunWeaponAnimation(Animation weapon) { isRunning = true; if (weapon != null) CCNetcodeRuntime.Anim.Play(weapon, RunAnimationName, AnimationPlayMode.Stop); }
    public void IdleWeaponAnimation(Animation weapon) { isRunning = false; if (weapon != null) CCNetcodeRuntime.Anim.Play(weapon, IdleAnimationName, AnimationPlayMode.Stop); }
    public void ShotWeaponAnimation(string clip, Transform weapon) { CCNetcodeRuntime.Rig.NoteShot(this); if (CCNetcodeRuntime.SpinClip.Animate(clip, weapon)) return; Animation a = weapon == null ? null : weapon.GetComponentInChildren<Animation>(); if (a != null) a.Play(clip); }
    public void ResetReloadWeaponAnimation(Transform weapon) { Animation a = weapon == null ? null : weapon.GetComponentInChildren<Animation>(); if (a != null) a.Stop(); }
    // The body stands again: its animation plays and its bones are still.
    public void Ressurrect() { Loose(false); CCNetcodeRuntime.Ragdoll.OnRevive(this); Refresh(); }
    void Loose(bool loose)
    {
        Animation a = GetComponent<Animation>();
        if (a != null) a.enabled = !loose;
        foreach (Rigidbody bone in GetComponentsInChildren<Rigidbody>()) bone.isKinematic = !loose;
    }
    public void Refresh() { BendAnimationAngle = 0f; isRunning = false; }
}

public partial class PlayerRemote : MonoBehaviour
{
    public Camera TPSCamera;
    public string Name = "";
    public bool Reload, Fire, Aim;
    public int currentWeapon;
}

public partial class PlayerLocal : MonoBehaviour { }

public partial class TPSCamera : MonoBehaviour { }

public static partial class WallManager
{
    public static void CreateAndUpload(Rect rect)
    {
        Texture2D shot = new Texture2D((int)rect.width, (int)rect.height);
        shot.ReadPixels(rect, 0, 0);
        ScreenshotManager.Upload(shot.EncodeToPNG());
    }
}

// The game's late-binding helper: reads and writes a member of an object by name.
public static partial class LateBinder
{
    const System.Reflection.BindingFlags Any = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;

    public static object SetPropertyEx(Type type, object target, object index, string name, object value)
    {
        (type ?? target.GetType()).GetProperty(name, Any).SetValue(target, value, null);
        return value;
    }

    public static object GetPropertyEx(Type type, object target, object index, string name)
    {
        return (type ?? target.GetType()).GetProperty(name, Any).GetValue(target, null);
    }

    public static object SetFieldEx(Type type, object target, object index, string name, object value)
    {
        (type ?? target.GetType()).GetField(name, Any).SetValue(target, value);
        return value;
    }

    public static object GetFieldEx(Type type, object target, object index, string name)
    {
        return (type ?? target.GetType()).GetField(name, Any).GetValue(target);
    }

    public static object CallMethodEx(Type type, object target, object index, string name, object[] args)
    {
        return (type ?? target.GetType()).GetMethod(name, Any).Invoke(target, args);
    }
}

// A target row of a shot: the actor hit (cus), what was hit (cux), the part hit (cuw) and its zone (cuz: 16 the body, 32 the
// head; the packet's 68 holds both).
public enum lg { None = 0, pzk = 1, PlayerItem = 2, Player = pzk }

public partial class lf
{
    public int cus;
    public lg cux;
    public Transform cuw;
    public int cuz;
}

// One received state of a remote player: when and where.
public partial class ix
{
    public long TimeStamp;
    public Vector3 Position;
    public Quaternion Rotation = Quaternion.identity;
}

// Shows a remote player where the server last put it, some milliseconds back (cfj), between the two states
// around that moment; cfm holds the states newest first and cfp how many are in it. 003 sizes the buffer, records each
// step, and in test mode draws the actor at its own pose; 013 sets how far back from each state's age, moves the moment
// drawn smoothly, may run ahead of the newest state and places the body.
public partial class NetworkTransformInterpolation : MonoBehaviour
{
    public CombatPlayer player;
    ix[] cfm = new ix[Capacity("InitialCapacity", 20)];
    int cfp;
    long cfj = 100;
    public Vector3 lastPosition;
    public long lastPositionTimeStamp;

    public void Push(Vector3 position, long stamp)
    {
        if (cfp == cfm.Length && Equals(Stable.Call("CCStableWitness.Profile", "ShouldResize", cfp, cfj), true)) Array.Resize(ref cfm, Capacity("ResizeCapacity", cfm.Length));
        for (int i = cfm.Length - 1; i > 0; i--) cfm[i] = cfm[i - 1];
        cfm[0] = new ix { TimeStamp = stamp, Position = position };
        if (cfp < cfm.Length) cfp++;
        cfl = true;
    }

    void Update()
    {
        if (cfp == 0 || TimeManager.Instance == null) return;
        long at = CCNetcodeRuntime.Interp.Cursor(TimeManager.Instance.NetworkTime - cfj - iv.cee, this);
        Stable.Call("CCStableWitness.Capture", "Begin", this);
        if (Equals(Stable.Call("CCStableWitness.Canonical", "Render", this, at), true)) return;
        for (int i = 0; i < cfp; i++)
        {
            if (cfm[i].TimeStamp > at && i + 1 < cfp) continue;
            Stable.Call("CCStableWitness.Capture", at > cfm[0].TimeStamp ? "Extrapolation" : "Interpolation", this, at);
            ix older = cfm[i], newer = i > 0 ? cfm[i - 1] : cfm[i];
            float t = newer.TimeStamp == older.TimeStamp ? 1f : Mathf.Clamp01((float)(at - older.TimeStamp) / (newer.TimeStamp - older.TimeStamp));
            if (at > cfm[0].TimeStamp && CCNetcodeRuntime.Interp.Extrapolate(this, at)) break;
            CCNetcodeRuntime.Interp.Place(transform, lastPosition = Vector3.Lerp(older.Position, newer.Position, t));
            lastPositionTimeStamp = at;
            break;
        }
        Stable.Call("CCStableWitness.Capture", "End", this);
    }
}

// The battle screen's side bar and hit marks.
public partial class BattleGUIImpact
{
    public enum a { None, Hit, Head, Kill, Shield, Heal, Flag, Point }
    public Dictionary<a, float> Shown = new Dictionary<a, float>();
}

public partial class BattleGUI : MonoBehaviour
{
    public BattleGUIImpact Impact = new BattleGUIImpact();
    public short Team;
    public ii.a Mode;

    public void ShowImpact(BattleGUIImpact.a kind, float seconds) { Impact.Shown[kind] = Time.time + seconds; }
    public void HideState(BattleGUIImpact.a kind) { Impact.Shown.Remove(kind); }
    public void SetTeam(short team, ii.a mode) { Team = team; Mode = mode; }
}

// A row of the score board: the player's marks against the local one.
public partial class kq
{
    public int UserID, Point, TeamNum;
    public bool IsDead, cov, cou;
    public int get_UserID() { return UserID; }
    public int get_Point() { return Point; }
    public bool get_IsDead() { return IsDead; }
    public void set_IsDead(bool value) { IsDead = value; }
}

public partial class CharacterCameraManager : MonoBehaviour
{
    public static CharacterCameraManager Instance;
    public QualityLevel Quality = QualityLevel.Good;
    void Awake() { Instance = this; }
    public void SetCharacterQuality(QualityLevel level) { Quality = level; }
}

// A ragdoll body's push: a steady force (Vector) on its rigidbody; it stays kinematic until lastKinematic.
public partial class RigidBodyForce : MonoBehaviour
{
    public long lastKinematic;
    public Vector3 Vector;

    void FixedUpdate()
    {
        Rigidbody body = GetComponent<Rigidbody>();
        if (body == null || TimeManager.Instance != null && TimeManager.Instance.NetworkTime < lastKinematic) return;
        body.AddForce(Vector, ForceMode.Force);
    }
}

// A hit-box part of a player; Root is the player's top transform.
public partial class Item : MonoBehaviour
{
    public Transform Root;
}

// The game's shot raycasts, patched to let shots pass through teammates: they hand on to 013's CCWeaponPassthrough.
public static partial class y
{
    public static bool Raycast(Ray ray, out RaycastHit hit, float distance, int mask, bool activeCombat) { return CCWeaponPassthrough.Raycast(ray, out hit, distance, mask, activeCombat); }
    public static bool SphereCast(Ray ray, float radius, out RaycastHit hit, float distance, int mask, bool activeCombat) { return CCWeaponPassthrough.SphereCast(ray, radius, out hit, distance, mask, activeCombat); }
    public static CombatPlayer GetLocalPlayer() { return CCWeaponPassthrough.GetLocalPlayer(); }
    public static bool ShouldPassthroughAllyBodyForLocalShooter(CombatPlayer ally, Vector3 point) { return CCWeaponPassthrough.ShouldPassthroughAllyBodyForLocalShooter(ally, point); }
    public static bool ShouldPassthroughTeammateOfShooter(CombatPlayer target, CombatPlayer shooter) { return CCWeaponPassthrough.ShouldPassthroughTeammateOfShooter(target, shooter); }
}

// The kick window's reason list.
public partial class KickList
{
    public bool ShowList;
    public bool get_ShowList() { return ShowList; }
}
