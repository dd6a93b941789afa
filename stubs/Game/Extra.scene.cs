// Stands in for what a battle map holds and what the game puts on it: the ground and walls (the map's boxes); the flag prefab
// with its cloth; the holder finish4 with the map's flag stands (FlagPoint1/2, each its team's base) and control points
// (ControlPoint<i> with its tablet and its capture bar), laid out from the map's modes file (007's map data, which the
// room server reads too: a flag has a team, a point none); the room's items (key 80 of the game state) as the kits
// 013's ProximityPickup takes; the flags and points moved by the game state, 89 and 88; a launcher shot's triple
// rocket; the katana model's texture switch.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

public static partial class GameScenes
{
    // The map under the battle's managers: a plain ground (its top at height 0, where the spawns stand, wide enough for a
    // walk that passes the walls, as the stand-in's controller stops at none), its solid boxes from the map's geometry
    // file in 007's data (the room server's sight and shots meet the same), and its objectives.
    static void Map(GameObject battle, string map)
    {
        string geo = MapFile(Path.Combine("nav", map + ".geo"));
        Box("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(1000f, 1f, 1000f));
        if (geo != null) Boxes(geo);
        PlayerManager pm = battle.GetComponent<PlayerManager>();
        pm.flagPrefab = new GameObject("FlagPrefab");
        Blank("Flag", pm.flagPrefab.transform, "flag_red");
        pm.flagPrefab.SetActive(false);
        Transform finish = new GameObject("finish4").transform;
        finish.SetParent(battle.transform, false);
        string file = MapFile(map + "-modes.json");
        if (file == null) return;
        foreach (Match m in Regex.Matches(File.ReadAllText(file), "\\{[^}]*\\}"))
        {
            Vector3 at = new Vector3(Field(m.Value, "x"), Field(m.Value, "y"), Field(m.Value, "z"));
            int team = (int)Field(m.Value, "team");
            if (team > 0)
            {
                GameObject stand = Blank("FlagPoint" + team, finish, "flag_platform_" + (team == 1 ? "red" : "blue"));
                stand.transform.position = at;
                FlagPoint fp = stand.AddComponent<FlagPoint>();
                fp.team = team;
                fp.flagObject = UnityEngine.Object.Instantiate(pm.flagPrefab, at, Quaternion.identity);
                fp.flagObject.SetActive(true);
                BoxCollider area = stand.AddComponent<BoxCollider>();
                area.isTrigger = true;
                stand.layer = 2;   // its area out of the shots' way (Ignore Raycast)
                area.size = new Vector3(16f, 8f, 16f);
                stand.AddComponent<BaseEnterTrigger>().Team = team;
                pm.bym = pm.bym.Concat(new[] { fp }).OrderBy(f => f.team).ToArray();
                continue;
            }
            GameObject point = new GameObject("ControlPoint" + (pm.byn.Length + 1));
            point.transform.SetParent(finish, false);
            point.transform.position = at;
            Blank("ControlPointTablet", point.transform, "cp_tablet_" + (char)('A' + pm.byn.Length) + "_Color").transform.localPosition = Vector3.up;
            point.AddComponent<ControlPointProximity>().pointId = pm.byn.Length + 1;
            GameObject bar = new GameObject("ProgressBar");
            bar.SetActive(false);
            bar.transform.SetParent(point.transform, false);
            bar.transform.localPosition = Vector3.up * 3f;
            ProgressBar fill = bar.AddComponent<ProgressBar>();
            fill.lifeMeterFill = Blank("Fill", bar.transform, "cp_progress");
            (fill.leftTransform = new GameObject("Left").transform).SetParent(bar.transform, false);
            (fill.rightTransform = new GameObject("Right").transform).SetParent(bar.transform, false);
            fill.leftTransform.localPosition = Vector3.left * 0.5f;
            fill.rightTransform.localPosition = Vector3.right * 0.5f;
            bar.SetActive(true);
            fill.SetValue(0f);
            pm.byn = pm.byn.Concat(new[] { point.transform }).ToArray();
        }
    }

    static string MapFile(string name)
    {
        for (string d = AppContext.BaseDirectory; d != null; d = Path.GetDirectoryName(d))
            if (File.Exists(Path.Combine(d, "007_part", "data", "maps", name))) return Path.Combine(d, "007_part", "data", "maps", name);
        return null;
    }

    static void Box(string name, Vector3 center, Vector3 size)
    {
        BoxCollider box = new GameObject(name).AddComponent<BoxCollider>();
        box.center = center;
        box.size = size;
    }

    // A geometry file (gzip: "CCGE", its version, the counts of boxes and triangles, from version 2 of doors; then each box,
    // a door too: its centre, its three axes and a flag): each box stands as wide as its axes reach.
    static void Boxes(string file)
    {
        using (BinaryReader r = new BinaryReader(new GZipStream(File.OpenRead(file), CompressionMode.Decompress)))
        {
            r.ReadBytes(4);
            int version = r.ReadInt32(), boxes = r.ReadInt32();
            r.ReadInt32();
            if (version >= 2) boxes += r.ReadInt32();
            for (int b = 0; b < boxes; b++)
            {
                Vector3 center = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()), size = Vector3.zero;
                for (int n = 0; n < 9; n++) size[n % 3] += Math.Abs(r.ReadSingle());
                r.ReadByte();
                Box("Box" + b, center, size);
            }
        }
    }

    static float Field(string entry, string name)
    {
        Match m = Regex.Match(entry, "\"" + name + "\"\\s*:\\s*\"?(-?[0-9.]+)");
        return m.Success ? float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : 0f;
    }

    // A blank placeholder of the map's art: an object whose renderer wears a material and a texture of the art's name.
    static GameObject Blank(string name, Transform parent, string material)
    {
        GameObject o = new GameObject(name);
        o.transform.SetParent(parent, false);
        o.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Diffuse")) { name = material, mainTexture = new Texture2D(1, 1) { name = material } };
        return o;
    }
}

public partial class PlayerManager
{
    // A flag's table (team 64, place 65, state 62, bearer 63): the team's score holds its state, the flag stands where the
    // table says or goes with its bearer.
    void Flag(Hashtable f)
    {
        int team = Convert.ToInt32(f[(byte)64]), state = Convert.ToInt32(f[(byte)62]), bearer = Convert.ToInt32(f[(byte)63]);
        FlagPoint fp = bym.FirstOrDefault(p => p.team == team);
        if (fp == null) return;
        GameScore.Teams[team - 1].FlagState = state;
        fp.bearerID = state == 1 ? bearer : -1;
        CombatPlayer carrier = fp.bearerID < 0 ? null : Actor(bearer);
        Hashtable at = (Hashtable)f[(byte)65];
        fp.flagObject.transform.SetParent(carrier == null ? null : carrier.transform, true);
        if (carrier == null) fp.flagObject.transform.position = NetworkManager.At(at);
        else fp.flagObject.transform.localPosition = Vector3.up * 2f;
    }

    // A flag event (89): the event (85) and the flag's table (84).
    public void UpdateFlag(Hashtable data) { Flag((Hashtable)data[(byte)84]); }

    // A control point's table (index 61, state 59, progress 58, owner 60): its bar shows how far it is taken; it is kept for
    // the HUD's point states.
    public void UpdatePoint(Hashtable p)
    {
        int index = Convert.ToInt32(p[(byte)61]);
        PointStates[index] = p;
        if (index >= 1 && index <= byn.Length) byn[index - 1].GetComponentInChildren<ProgressBar>().SetValue(Convert.ToInt32(p[(byte)58]) / 100f);
    }

    // The game state's flags (79: team -> table) and points (78: index -> table).
    internal void Objectives(Hashtable data)
    {
        Hashtable flags = data[(byte)79] as Hashtable, points = data[(byte)78] as Hashtable;
        if (flags != null) foreach (DictionaryEntry e in flags) Flag((Hashtable)e.Value);
        if (points != null) foreach (DictionaryEntry e in points) UpdatePoint((Hashtable)e.Value);
    }
}

public partial class NetworkManager
{
    static readonly string[] Kits = { "AmmoKit", "ArmorKit", "HealthKit" };

    // The game state's items (80: id -> id 75, type 73, size 72, active 76): each is a kit of its kind the local fighter
    // takes by walking to it, laid in a row on the map in id order (the room gives no place), numbered by 010's anchor
    // order; a taken one is hidden.
    void PlaceItems(Hashtable data)
    {
        Hashtable items = data[(byte)80] as Hashtable;
        if (items == null) return;
        foreach (ProximityPickup old in UnityEngine.Object.FindObjectsOfType<ProximityPickup>()) UnityEngine.Object.DestroyImmediate(old.gameObject);
        Items.Clear();
        int i = 0;
        foreach (Hashtable it in items.Values.Cast<Hashtable>().OrderBy(h => Convert.ToInt32(h[(byte)75])))
        {
            string kind = Kits[Convert.ToInt32(it[(byte)73]) - 99] + (Convert.ToInt32(it[(byte)72]) == 1 ? "Small" : "");
            GameObject kit = new GameObject(kind);
            kit.transform.position = new Vector3(-4f + 4f * i++, 0f, 4f);
            kit.AddComponent<ProximityPickup>().Init(js.Connection, kind, Convert.ToInt32(it[(byte)75]), 0, 0f);
        }
        Items.Clear();
        foreach (Hashtable it in items.Values) if (!Convert.ToBoolean(it[(byte)76])) CCPickupRuntime.Runtime.TryHideStaticPickup(MapItems(), Convert.ToInt32(it[(byte)75]));
    }
}

public partial class RocketTracer
{
    // The local player's launcher shot (the triple rocket): its rockets fly from his eye at 40 m/s to where the shot
    // lands (just short of what its line meets, else 100 m on; 013 cuts it at the launcher's range), and the others are told
    // of them.
    public static lb Triple(lb shot, CombatPlayer owner)
    {
        if (shot.WeaponType != mm.Rocket || owner == null || TimeManager.Instance == null) return shot;
        Vector3 from = owner.transform.position + Vector3.up * 1.6f, to = from + shot.Direction.normalized * 100f;
        foreach (RaycastHit h in Physics.RaycastAll(new Ray(from, shot.Direction), 100f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            if (!h.transform.IsChildOf(owner.transform)) { to = h.point - shot.Direction.normalized * 0.1f; break; }
        long now = TimeManager.Instance.NetworkTime;
        lb rocket = new lb(to, shot.Direction, (byte)shot.WeaponType) { StartOrigin = from, TimeStamp = now, LandingTimeStamp = now + (long)((to - from).magnitude * 25f) };
        rocket = CCNetcodeRuntime.Blast.RocketRange(rocket, new Ray(from, shot.Direction), owner.transform, owner.GetWeaponByType(mm.Rocket)) as lb ?? rocket;
        Fly(rocket, owner, true);
        NetworkManager.Instance.SendLaunch(rocket);
        return shot;
    }

    // Three rockets a third of a turn apart on their spiral (013's TripleRocketTracer), each with its trail (its streak
    // and its smoke, which stays when the tracer takes the streak away); the first is the shooter's own, its blow the round's
    // one blast where they land and his item in flight until then, the other two fly for sight.
    static void Fly(lb rocket, CombatPlayer owner, bool local)
    {
        for (int i = 0; i < 3; i++)
        {
            GameObject tracer = new GameObject("TripleRocket"), trail = new GameObject("trail");
            tracer.transform.position = rocket.StartOrigin;
            trail.AddComponent<TrailRenderer>();
            trail.AddComponent<ParticleEmitter>();
            trail.AddComponent<ParticleRenderer>();
            trail.transform.SetParent(tracer.transform, false);
            TripleRocketTracer flight = tracer.AddComponent<TripleRocketTracer>();
            flight.Launch(rocket, owner, local && i == 0, i);
            if (local && i == 0 && owner != null) owner.RegisterItem(flight.TimeStamp);
        }
    }

    // Another player's launcher shot (97: weapon 91, from 11, sent at 8; a launch carries where it lands 14 and when 9, a
    // blast its hits 86): a launch flies its rockets, a blast shows where it lands.
    public static void Heard(int actor, Hashtable data)
    {
        CombatPlayer owner;
        Hashtable from = data[(byte)11] as Hashtable, to = data[(byte)14] as Hashtable;
        if (Convert.ToInt32(data[(byte)91]) != (int)mm.Rocket || from == null || PlayerManager.Instance == null || !PlayerManager.Instance.Players.TryGetValue(actor, out owner)) return;
        long now = TimeManager.Instance.NetworkTime;
        if (to == null) { EffectManager.Instance.launcherEffect(new lb(NetworkManager.At(from), Vector3.down, (byte)mm.Rocket) { TimeStamp = now }, owner, null, false); return; }
        Vector3 start = NetworkManager.At(from), end = NetworkManager.At(to);
        Fly(new lb(end, end - start, (byte)mm.Rocket) { StartOrigin = start, TimeStamp = now, LandingTimeStamp = now + Convert.ToInt64(data[(byte)9]) - Convert.ToInt64(data[(byte)8]) }, owner, false);
    }
}

// A model's switchable textures (Textures/<Folder><name>, names listed with commas) on its material slot: the katana's
// clean one and its bloody one (013's Blood).
public partial class RuntimeTextureSwitch : MonoBehaviour
{
    public string textureIDList = "", Folder = "";
    public int materialID;

    internal static void Katana(GameObject model, string folder, string name)
    {
        RuntimeTextureSwitch s = model.AddComponent<RuntimeTextureSwitch>();
        s.Folder = folder;
        s.textureIDList = name + "_Blood";
        StandIn.Assets["Textures/" + folder + s.textureIDList] = () => new Texture2D(2, 2);
    }
}
