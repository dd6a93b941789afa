/*
 * Stains the two-handed weapon's model with blood by overriding its main texture through a
 * MaterialPropertyBlock, then restores the renderer's original block. Bind resolves the game's
 * private types and members by reflection once, and WeaponBound resolves weapon getters from the
 * first weapon seen; until both succeed the entry points do nothing. Switch for the local player
 * and OnKill for a remote killer both reach Mark, which uses Katana for the renderer and texture
 * path and Load for the texture, recording the pre-stain block in Stains. OnSpawn restores stains
 * under a respawning player, Reset restores all of them, and Prefetch at the local spawn queues
 * async loads that Load consumes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace CCNetcodeRuntime
{
    // Blood on the katana. The model is rebuilt per player through
    // RuntimeTextureSwitch, so the stained object is the weapon renderer
    // itself. Every setter in the chain is private; reflection keeps this in
    // this module and needs no changes to stock assemblies.
    public static class Blood
    {
        /// <summary>
        /// Compared with both the payload's weapon type and the weapon's Type getter, and turned
        /// into the game's enum value in Bind.
        /// </summary>
        private const int TwoHanded = 2; // WeaponType.TwoHanded
        /// <summary>
        /// Keys of the kill payload Hashtable; they are byte constants, so lookups match only
        /// entries whose keys are boxed bytes, not boxed ints.
        /// </summary>
        private const byte WeaponTypeKey = 91;
        private const byte DirectionKey = 54;
        private const byte VictimKey = 94;
        private const string Prefix = "Textures/";
        private const string MainTex = "_MainTex";
        /// <summary>
        /// Cap on info lines per battle; Reset sets the counter back to zero.
        /// </summary>
        private const int MaxLines = 8;
        private const BindingFlags Any =
            BindingFlags.Public | BindingFlags.NonPublic |
            BindingFlags.Instance | BindingFlags.Static;

        /// <summary>
        /// Pairs a stained renderer with the property block it had at first contact, so Clean can
        /// put that exact block back.
        /// </summary>
        private sealed class Stain
        {
            public Renderer Renderer;
            public MaterialPropertyBlock Before;
        }

        /// <summary>
        /// Scratch block reused for every stain; it is refilled from the target renderer before
        /// each write.
        /// </summary>
        private static MaterialPropertyBlock _block;
        /// <summary>
        /// _bound marks that Bind has run and _ready holds its result, so a failed bind is not
        /// retried.
        /// </summary>
        private static bool _bound;
        private static bool _ready;
        /// <summary>
        /// Set by the first WeaponBound call with a non-null weapon; the getters come from that
        /// weapon's runtime type.
        /// </summary>
        private static bool _weaponBound;
        /// <summary>
        /// Per-battle flag for Prefetch; Reset clears it so the next local spawn queues loads
        /// again.
        /// </summary>
        private static bool _prefetched;
        private static bool _warned;
        private static int _lines;
        private static Type _switch; // RuntimeTextureSwitch
        private static FieldInfo _list;      // textureIDList
        private static FieldInfo _folder;    // Folder
        private static FieldInfo _material;  // materialID
        private static FieldInfo _players;   // PlayerManager.Players
        private static FieldInfo _localPlayer;
        private static FieldInfo _playerId;  // CombatPlayer.playerID
        private static MethodInfo _holder;   // Weapon.Transform: the holstered model
        private static MethodInfo _system;   // Weapon.SystemName: the per-player trunk name
        private static MethodInfo _type;     // Weapon.Type
        private static MethodInfo _byType;   // CombatPlayer.GetWeaponByType(WeaponType)
        private static MethodInfo _instance; // PlayerManager.Instance
        private static object _twoHanded;    // the WeaponType enum value of the katana

        /// <summary>
        /// Every renderer currently carrying a stain, with one entry per renderer because Mark
        /// looks it up through Find first.
        /// </summary>
        private static readonly List<Stain> Stains = new List<Stain>();
        /// <summary>
        /// Loaded textures by Resources path; unlike Requests, this cache survives Reset.
        /// </summary>
        private static readonly Dictionary<string, Texture> Textures =
            new Dictionary<string, Texture>();
        /// <summary>
        /// Async loads queued by Prefetch, removed by Load once consumed.
        /// </summary>
        private static readonly Dictionary<string, ResourceRequest> Requests =
            new Dictionary<string, ResourceRequest>();

        // The local switch cycle: the new stain over the old.
        public static bool Switch(object weapon, int texture)
        {
            // Returns true while the reflection binding is missing and false once this class has
            // taken the call; a texture of zero or below is taken but stains nothing.
            if (!Bind() || !WeaponBound(weapon)) return true;
            // texture is a 1-based index into the switch's comma-separated name list, so 0 has no
            // entry.
            if (texture > 0) Mark(weapon, texture, "self");
            return false;
        }

        // A kill frame: stain the actor's katana model with blood. Both players
        // must be in the roster, otherwise the frame is silently missed.
        internal static void OnKill(object manager, int actor, Hashtable payload)
        {
            if (manager == null || payload == null || !Bind()) return;
            try
            {
                // Only two-handed kills qualify; Convert.ToInt32 accepts whatever numeric type the
                // payload boxed.
                if (!payload.ContainsKey(WeaponTypeKey) ||
                    Convert.ToInt32(payload[WeaponTypeKey]) != TwoHanded) return;
                if (!payload.ContainsKey(DirectionKey) ||
                    !payload.ContainsKey(VictimKey)) return;
                // The roster is read as a non-generic IDictionary keyed by the actor and victim
                // ids as ints; the victim is only checked for presence.
                var players = _players.GetValue(manager) as IDictionary;
                int victim = Convert.ToInt32(payload[VictimKey]);
                if (players == null || !players.Contains(actor) ||
                    !players.Contains(victim)) return;
                var target = players[actor];
                var local = _localPlayer.GetValue(manager);
                // The local player's own katana is left to Switch, so a kill frame about the local
                // actor stains nothing.
                if (target == null || ReferenceEquals(target, local)) return; // untouched local weapon
                // Texture 1 picks the first name in the katana's list.
                Mark(_byType.Invoke(target, new object[] { _twoHanded }), 1,
                     "actor=" + actor);
            }
            catch (Exception ex) { Warn("kill: " + Inner(ex)); }
        }

        // A spawn: clear the player's stains.
        internal static void OnSpawn(object player)
        {
            var body = player as Component;
            if (body == null || !Bind()) return;
            try
            {
                // Prefetch runs at the first local spawn of a battle, before the stain check, so
                // it happens even when nothing needs cleaning.
                if (!_prefetched && IsLocal(player)) Prefetch(body);
                if (Stains.Count == 0) return;
                Transform root = body.transform;
                int cleaned = 0;
                // Runs backwards because entries are removed in the loop. A stain whose renderer
                // was destroyed is dropped without restoring and not counted; one under this
                // player's transform is restored and dropped.
                for (int i = Stains.Count - 1; i >= 0; i--)
                {
                    Stain stain = Stains[i];
                    if (stain.Renderer == null ||
                        stain.Renderer.transform.IsChildOf(root))
                    {
                        if (Clean(stain)) cleaned++;
                        Stains.RemoveAt(i);
                    }
                }
                if (cleaned > 0)
                    Log("cleaned " + Who(player) + " at spawn, katanas=" + cleaned);
            }
            catch (Exception ex) { Warn("spawn: " + Inner(ex)); }
        }

        // A new battle: the renderers are gone, only the bookkeeping resets.
        internal static void Reset()
        {
            // Clean skips destroyed renderers, so only live ones get their original block back;
            // the try keeps one failure from stopping the bookkeeping below.
            try { for (int i = 0; i < Stains.Count; i++) Clean(Stains[i]); }
            catch (Exception ex) { Warn("reset: " + Inner(ex)); }
            // Textures is kept, so textures loaded in an earlier battle are reused; pending
            // requests are dropped and those paths load synchronously if needed.
            Stains.Clear();
            Requests.Clear();
            _prefetched = false;
            // Resetting the warning flag and line counter lets each battle log again.
            _warned = false;
            _lines = 0;
        }

        private static void Mark(object weapon, int texture, string who)
        {
            try
            {
                Transform model; Renderer renderer;
                // Katana returns null for anything that is not a bound katana of the expected
                // shape, and Mark then changes nothing.
                string path = Katana(weapon, texture, out model, out renderer);
                if (path == null) return;
                Texture main = Load(path);
                // Warn fires once per battle, so later missing paths go unreported.
                if (main == null) { Warn("no texture at Resources " + path); return; }
                Stain stain = Find(renderer);
                // The original block is captured only on the first stain, so a second stain or a
                // switch to another texture still restores to the pre-blood state.
                if (stain == null)
                {
                    stain = new Stain();
                    stain.Renderer = renderer;
                    stain.Before = new MaterialPropertyBlock();
                    renderer.GetPropertyBlock(stain.Before);
                    Stains.Add(stain);
                }
                if (_block == null) _block = new MaterialPropertyBlock();
                // Reading the renderer's current block first keeps its other overridden
                // properties; only _MainTex is replaced.
                renderer.GetPropertyBlock(_block);
                _block.SetTexture(MainTex, main);
                renderer.SetPropertyBlock(_block);
                Log("stained " + who + " model=" + model.name);
            }
            catch (Exception ex) { Warn("stain: " + Inner(ex)); }
        }

        /// <summary>
        /// Queues an async Resources load for every texture name on every switch under the body,
        /// inactive ones included. The flag is set first, so an exception part way stops later
        /// spawns from trying again this battle.
        /// </summary>
        private static void Prefetch(Component body)
        {
            _prefetched = true;
            Component[] switches = body.GetComponentsInChildren(_switch, true);
            for (int i = 0; switches != null && i < switches.Length; i++)
            {
                string list = _list.GetValue(switches[i]) as string;
                if (string.IsNullOrEmpty(list)) continue;
                string[] names = list.Split(',');
                string folder = _folder.GetValue(switches[i]) as string;
                for (int n = 0; n < names.Length; n++)
                {
                    // Folder is concatenated as stored and a null folder adds nothing: folder
                    // "Katana/" and name "b" give "Textures/Katana/b".
                    string path = Prefix + folder + names[n];
                    // Empty names from doubled or trailing commas are skipped, as are paths
                    // already cached or queued.
                    if (names[n].Length == 0 || Textures.ContainsKey(path) ||
                        Requests.ContainsKey(path)) continue;
                    Requests[path] = Resources.LoadAsync(path);
                }
            }
        }

        // The texture and the renderer of the weapon the spawn built: the 1:1
        // pair the switch keeps. Null leaves that model untouched.
        private static string Katana(object weapon, int texture,
                                     out Transform model, out Renderer renderer)
        {
            // Outputs are cleared first so every early return leaves them null.
            model = null; renderer = null;
            if (weapon == null || !WeaponBound(weapon) ||
                Convert.ToInt32(_type.Invoke(weapon, null)) != TwoHanded) return null;
            var holder = _holder.Invoke(weapon, null) as Transform;
            string system = _system.Invoke(weapon, null) as string;
            // The per-player model is the holder's child whose name equals SystemName; the first
            // match wins.
            for (int i = 0; holder != null && model == null && i < holder.childCount; i++)
                if (holder.GetChild(i).name == system) model = holder.GetChild(i);
            Component[] switches = model != null
                ? model.GetComponentsInChildren(_switch, true) : null;
            // Only the first switch under the model is used, with the renderer on the same
            // GameObject.
            Component body = switches != null && switches.Length > 0 ? switches[0] : null;
            renderer = body != null ? body.GetComponent<Renderer>() : null;
            // One switch, one renderer, one material slot: the shared indexing
            // assumption. A model other than the stock katana breaks it.
            if (renderer == null ||
                Convert.ToInt32(_material.GetValue(body)) != 0 ||
                renderer.sharedMaterials.Length != 1) return null;
            string list = _list.GetValue(body) as string;
            string[] names = string.IsNullOrEmpty(list)
                ? new string[0] : list.Split(',');
            // With list "a,b,c", texture 2 gives names[1] = "b", while texture 4 exceeds the
            // length and returns null. Callers here pass only values above zero.
            if (texture > names.Length || names[texture - 1].Length == 0) return null;
            return Prefix + (_folder.GetValue(body) as string) + names[texture - 1];
        }

        // Private renderer setters, so the property block is cleaned by setting
        // back the one captured at first contact.
        private static bool Clean(Stain s)
        {
            // A destroyed renderer compares equal to null in Unity, so nothing is restored and
            // false keeps it out of the cleaned count.
            if (s.Renderer == null) return false;
            s.Renderer.SetPropertyBlock(s.Before);
            return true;
        }

        private static Stain Find(Renderer renderer)
        {
            // Walks backwards so destroyed renderers can be pruned while searching; a live match
            // returns before older entries are visited.
            for (int i = Stains.Count - 1; i >= 0; i--)
            {
                if (Stains[i].Renderer == null) Stains.RemoveAt(i);
                else if (Stains[i].Renderer == renderer) return Stains[i];
            }
            return null;
        }

        private static Texture Load(string path)
        {
            Texture texture;
            // The null check also catches cached textures Unity has since destroyed.
            if (Textures.TryGetValue(path, out texture) && texture != null)
                return texture;
            ResourceRequest request;
            // A prefetched request is consumed here, and removed whether or not it produced a
            // texture.
            texture = Requests.TryGetValue(path, out request) && request != null
                ? request.asset as Texture : null;
            Requests.Remove(path);
            // A missing or failed prefetch falls back to a synchronous load; a path that still
            // yields nothing is not cached and is tried again next time.
            if (texture == null) texture = Resources.Load(path) as Texture; // fallback
            if (texture != null) Textures[path] = texture;
            return texture;
        }

        private static bool IsLocal(object player)
        {
            // _instance is optional in Bind, so without it no player counts as local and Prefetch
            // never runs.
            object instance = _instance != null
                ? _instance.Invoke(null, null) : null;
            return instance != null &&
                   ReferenceEquals(_localPlayer.GetValue(instance), player);
        }

        private static bool Bind()
        {
            // Runs the lookup only once per process; later calls return the stored result, failure
            // included.
            if (_bound) return _ready;
            _bound = true;
            try
            {
                _switch = Game.Find("RuntimeTextureSwitch");
                var manager = Game.Find("PlayerManager");
                var player = Game.Find("CombatPlayer");
                // Missing types throw into the catch, which logs and leaves the feature off.
                if (_switch == null || manager == null || player == null)
                    throw new InvalidOperationException("types");
                _list = _switch.GetField("textureIDList", Any);
                _folder = _switch.GetField("Folder", Any);
                _material = _switch.GetField("materialID", Any);
                _players = manager.GetField("Players", Any);
                _localPlayer = manager.GetField("LocalPlayer", Any);
                _instance = manager.GetMethod("get_Instance", Any, null,
                                              Type.EmptyTypes, null);
                _playerId = player.GetField("playerID", Any);
                var methods = player.GetMethods(Any);
                // GetWeaponByType is matched by shape, an instance method with one enum parameter,
                // and the first match is kept; that enum type then builds _twoHanded.
                for (int i = 0; i < methods.Length && _byType == null; i++)
                {
                    var parameters = methods[i].GetParameters();
                    if (methods[i].Name == "GetWeaponByType" && !methods[i].IsStatic &&
                        parameters.Length == 1 && parameters[0].ParameterType.IsEnum)
                        _byType = methods[i];
                }
                if (_byType != null)
                    _twoHanded = Enum.ToObject(_byType.GetParameters()[0].ParameterType,
                                               TwoHanded);
                // _instance and _playerId are not required, since IsLocal and Who cope without
                // them; the field type checks make the string reads in Katana and Prefetch yield
                // strings.
                _ready = _list != null && _list.FieldType == typeof(string) &&
                         _folder != null && _folder.FieldType == typeof(string) &&
                         _material != null && _material.FieldType == typeof(int) &&
                         _players != null && _localPlayer != null && _byType != null;
                if (!_ready) throw new InvalidOperationException("members");
            }
            catch (Exception ex)
            {
                _ready = false;
                Debug.LogWarning("[CCNetcode] blood off, the katana is stock: " + ex.Message);
            }
            return _ready;
        }

        private static bool WeaponBound(object weapon)
        {
            // A null weapon before binding returns false without latching, so the next real weapon
            // still binds.
            if (_weaponBound || weapon == null) return _holder != null;
            _weaponBound = true;
            Type type = weapon.GetType();
            MethodInfo holder = type.GetMethod("get_Transform", Any, null,
                                               Type.EmptyTypes, null);
            _system = type.GetMethod("get_SystemName", Any, null,
                                     Type.EmptyTypes, null);
            _type = type.GetMethod("get_Type", Any, null, Type.EmptyTypes, null);
            // _holder is set only when all three getters exist, so a non-null _holder is the
            // single readiness test.
            if (holder != null && _system != null && _type != null) _holder = holder;
            else Debug.LogWarning(
                "[CCNetcode] blood off, the katana is stock: weapon getters not found");
            return _holder != null;
        }

        private static string Who(object player)
        {
            try
            {
                // Wrapped in try because GetValue throws if the object is not of the bound player
                // type.
                return _playerId != null ? "id=" + Convert.ToInt32(_playerId.GetValue(player)) : "?";
            }
            catch (Exception) { return "?"; }
        }

        private static string Inner(Exception ex)
        {
            // Reflection Invoke wraps exceptions thrown by the called method, so the inner message
            // is the useful one.
            return ex.InnerException != null ? ex.InnerException.Message : ex.Message;
        }

        private static void Log(string line)
        {
            if (_lines >= MaxLines) return;
            _lines++;
            Debug.Log("[CCNetcode] blood: " + line);
        }

        private static void Warn(string message)
        {
            if (_warned) return;
            _warned = true;
            Debug.LogWarning("[CCNetcode] blood: " + message);
        }
    }
}
