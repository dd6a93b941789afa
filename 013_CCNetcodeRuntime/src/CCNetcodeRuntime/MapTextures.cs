/*
 * Repairs the main texture of materials that hold a texture of 64 px or less after a battle scene
 * loads. OnBattleSceneStart records each such material with its texture's name. Tick then runs
 * timed passes that queue every recorded material still holding a small texture or none, and
 * repairs one per call by loading Textures/Map/<name> from Resources. After two timed passes, Tick
 * probes the slots one per call and runs one more pass when a material has lost its texture, so at
 * most three passes run per scene start.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CCNetcodeRuntime
{
    // Puts the real map textures back on materials that still carry a small
    // stand-in texture after a battle scene has loaded.
    public static class MapTextures
    {
        // A texture no larger than this on either side is taken for a stand-in.
        private const int StandInMaxPx = 64;
        /// <summary>
        /// Both times count from the same _since, so pass 2 comes 9 s after pass 1 unless Hurry
        /// started pass 1 early.
        /// </summary>
        private const float FirstPassSec = 3f;
        private const float SecondPassSec = 12f;
        // Resources.Load wants no "Assets/" prefix and no extension.
        private const string Folder = "Textures/Map/";
        private const string Property = "_MainTex";

        /// <summary>
        /// One material to repair, with the texture name it carried at scene start; that name is
        /// the Resources key loaded for it.
        /// </summary>
        private struct Slot
        {
            public Material Mat;
            public string Name;
        }

        private static readonly List<Slot> _slots = new List<Slot>();
        private static readonly Queue<Slot> _queue = new Queue<Slot>();
        /// <summary>
        /// Names the current pass could not load, cleared by each Begin. Probe ignores materials
        /// with these names, so an unloadable texture does not restart passes.
        /// </summary>
        private static readonly List<string> _left = new List<string>();

        private static int _pass;
        /// <summary>
        /// Stays -1 until the first Tick or Hurry after a scene start, so the pass times are
        /// measured from then and not from the load itself.
        /// </summary>
        private static float _since = -1f;
        private static int _fixed;
        private static int _total;
        private static int _probe;

        public static void OnBattleSceneStart()
        {
            _slots.Clear();
            _queue.Clear();
            _left.Clear();
            _pass = 0;
            _fixed = 0;
            _total = 0;
            _probe = 0;
            _since = -1f;
            try
            {
                var renderers = Object.FindObjectsOfType(typeof(Renderer));
                if (renderers == null)
                    return;
                // Renderers share materials, so each material instance is recorded once.
                var seen = new Dictionary<int, bool>();
                for (int i = 0; i < renderers.Length; i++)
                {
                    var r = renderers[i] as Renderer;
                    if (r == null)
                        continue;
                    var mats = r.sharedMaterials;
                    if (mats == null)
                        continue;
                    for (int m = 0; m < mats.Length; m++)
                    {
                        var mat = mats[m];
                        if (mat == null)
                            continue;
                        int id = mat.GetInstanceID();
                        if (seen.ContainsKey(id))
                            continue;
                        seen[id] = true;
                        if (!mat.HasProperty(Property))
                            continue;
                        var tex = mat.GetTexture(Property);
                        // A null texture is never Small, so materials with no texture at scene
                        // start are never recorded. An unnamed texture is skipped because its name
                        // is the load key.
                        if (Small(tex) && tex.name.Length != 0)
                            _slots.Add(new Slot { Mat = mat, Name = tex.name });
                    }
                }
                _total = _slots.Count;
            }
            catch (System.Exception e)
            {
                _slots.Clear();
                Debug.LogWarning("[CCNetcode] map textures: " + e.Message);
            }
        }

        // Repairs one material a call while a pass is queued; starts the
        // passes on their schedule and probes the slots afterwards.
        public static void Tick()
        {
            if (_queue.Count == 0 && _slots.Count == 0)
                return;
            try
            {
                if (_since < 0f)
                    _since = Time.realtimeSinceStartup;
                if (_queue.Count > 0)
                {
                    Repair(_queue.Dequeue());
                    if (_queue.Count == 0)
                        Finish();
                    return;
                }
                // Past both timed passes only probing remains. A pass that Probe starts is pass 3,
                // after which Finish drops the slots.
                if (_pass >= 2)
                {
                    Probe();
                    return;
                }
                float sinceScene = Time.realtimeSinceStartup - _since;
                if ((_pass == 0 && sinceScene >= FirstPassSec)
                    || (_pass == 1 && sinceScene >= SecondPassSec))
                    Begin();
            }
            catch (System.Exception e)
            {
                // A fault ends all work for this scene, because Tick returns early once both
                // collections are empty.
                _queue.Clear();
                _slots.Clear();
                Debug.LogWarning("[CCNetcode] map textures: " + e.Message);
            }
        }

        // Starts the first pass at once instead of waiting for its time.
        internal static void Hurry()
        {
            if (_slots.Count == 0 && _queue.Count == 0)
                return;
            if (_since < 0f)
                _since = Time.realtimeSinceStartup;
            if (_pass == 0 && _queue.Count == 0)
                Begin();
        }

        // One slot a call: a material that lost its texture and was not
        // already left over starts another pass. After a full round outside
        // a battle the slots are dropped.
        private static void Probe()
        {
            // After a full round, the round restarts from slot 0 inside a battle; outside one, the
            // slots are dropped and Tick goes idle.
            if (_probe >= _slots.Count)
            {
                _probe = 0;
                if (!Kick.InBattle())
                    _slots.Clear();
                return;
            }
            var s = _slots[_probe++];
            // A material still holding any texture, even a small one, does not start a pass.
            if (s.Mat == null || s.Mat.GetTexture(Property) != null || _left.Contains(s.Name))
                return;
            Begin();
        }

        private static void Begin()
        {
            _pass++;
            _left.Clear();
            for (int i = 0; i < _slots.Count; i++)
            {
                var s = _slots[i];
                if (s.Mat == null)
                    continue;
                var tex = s.Mat.GetTexture(Property);
                // Unlike at scene start, a material whose texture has become null is queued too.
                if (tex == null || Small(tex))
                    _queue.Enqueue(s);
            }
            // With nothing to repair, the pass finishes at once, so the log line and the pass-3
            // cleanup still happen.
            if (_queue.Count == 0)
                Finish();
        }

        private static void Repair(Slot s)
        {
            if (s.Mat == null)
                return;
            var held = s.Mat.GetTexture(Property);
            if (held != null && !Small(held))
                return;                  // a real texture is already bound
            // A loaded texture that is itself 64 px or less is not used, and its name counts as
            // left.
            var fresh = Resources.Load(Folder + s.Name, typeof(Texture2D)) as Texture;
            if (fresh != null && !Small(fresh))
            {
                s.Mat.SetTexture(Property, fresh);
                _fixed++;
                return;
            }
            if (!_left.Contains(s.Name))
                _left.Add(s.Name);
        }

        private static void Finish()
        {
            string left = _left.Count > 0 ? " left " + string.Join(",", _left.ToArray()) : "";
            Debug.Log("[CCNetcode] map textures: pass " + _pass + " repaired " + _fixed + " of " + _total + left);
            // Three passes at most: after the third, the slots are dropped and Tick idles.
            if (_pass >= 3)
                _slots.Clear();
        }

        private static bool Small(Texture t)
        {
            // Both sides must be within the limit: 64x64 is small, 64x128 is not.
            return t != null && t.width <= StandInMaxPx && t.height <= StandInMaxPx;
        }

        public static string Report()
        {
            return "maptex: passes=" + _pass + " repaired=" + _fixed + "/" + _total
                + " queued=" + _queue.Count
                + " left=" + (_left.Count > 0 ? string.Join(",", _left.ToArray()) : "none");
        }
    }
}
