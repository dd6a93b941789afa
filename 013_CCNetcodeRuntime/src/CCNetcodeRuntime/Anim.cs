using System.Collections.Generic;
using UnityEngine;

namespace CCNetcodeRuntime
{
    // A clip asked for while a draw is playing on the same rig is held and
    // cross-faded in once the draw has ended.
    public static class Anim
    {
        private static readonly Dictionary<Animation, Pending> Queue = new Dictionary<Animation, Pending>();
        private static readonly List<Animation> Dead = new List<Animation>();

        // The last draw clip per rig.
        private static readonly Dictionary<Animation, string> DrawClips = new Dictionary<Animation, string>();

        internal static bool Quiet;
        private static readonly Dictionary<Animation, int> DrawStamps = new Dictionary<Animation, int>();
        private static int _drawSeq;
        private static Animation _lastDrawOn;
        private static string _lastDraw;

        // The newest draw anywhere, by rig and clip.
        public static bool LastDraw(out Animation rig, out string clip)
        {
            rig = _lastDrawOn;
            clip = _lastDraw;
            return rig != null && !string.IsNullOrEmpty(clip);
        }

        // The last draw played on a rig through here, null when there was none.
        public static string DrawClipOf(Animation a)
        {
            return a != null && DrawClips.TryGetValue(a, out string clip) ? clip : null;
        }

        // A serial of the last draw on this rig; 0 when there was none.
        internal static int DrawStamp(Animation a)
        {
            return a != null && DrawStamps.TryGetValue(a, out int stamp) ? stamp : 0;
        }

        internal static bool DrewSince(Animation a, int stamp)
            => DrawStamp(a) > stamp;

        public static bool PlayDraw(Animation a, string clip, PlayMode mode)
        {
            if (Quiet) return false;

            ReloadDraw.Cancel(a);

            // Both maps are emptied past 64 rigs.
            try
            {
                if (DrawClips.Count > 64) DrawClips.Clear();
                DrawClips[a] = clip;
                if (DrawStamps.Count > 64) DrawStamps.Clear();
                DrawStamps[a] = ++_drawSeq;
                _lastDrawOn = a;
                _lastDraw = clip;
            }
            catch (System.Exception) { }

            AnimationState state = a[clip];
            if (state != null)
            {
                if (Config.AnimQueue || !a.IsPlaying(clip)) state.time = 0f;
            }
            Swap.PaceDraw(a, clip, state);
            bool ok = a.Play(clip, mode);
            if (!Config.AnimQueue) return ok; // stock behaviour

            try
            {
                if (!Queue.TryGetValue(a, out Pending p)) { p = new Pending(); Queue[a] = p; }
                p.Draw = clip;
                p.Clip = null;
            }
            catch (System.Exception) { }
            return ok;
        }

        public static bool Play(Animation a, string clip, AnimationPlayMode mode)
        {
            if (Quiet) return false;
            if (!Config.AnimQueue) return a.Play(clip, mode);
            try
            {
                if (!Queue.TryGetValue(a, out Pending p)) { p = new Pending(); Queue[a] = p; }
                if (p.Draw == null || !a.IsPlaying(p.Draw)) { p.Clip = null; a.CrossFade(clip, 0.2f); return true; }
                p.Clip = clip; // held for the end of the draw
                return true;
            }
            catch (System.Exception)
            {
                return a.Play(clip, mode); // stock behaviour on any hiccup
            }
        }

        internal static void Flush(Animation a)
        {
            if (a == null || !Queue.TryGetValue(a, out Pending p) || p.Clip == null) return;
            string hold = p.Clip;
            p.Clip = null;
            a.CrossFade(hold, 0.2f);
        }

        public static void Tick()
        {
            if (Queue.Count == 0) return;
            foreach (KeyValuePair<Animation, Pending> kv in Queue)
            {
                if (kv.Key == null) { Dead.Add(kv.Key); continue; }
                Pending p = kv.Value;
                if (p.Clip != null && (p.Draw == null || !kv.Key.IsPlaying(p.Draw)))
                {
                    string c = p.Clip; p.Clip = null;
                    kv.Key.CrossFade(c, 0.2f);
                }
            }
            for (int i = 0; i < Dead.Count; i++) Queue.Remove(Dead[i]);
            Dead.Clear();
        }

        private sealed class Pending
        {
            public string Draw;
            public string Clip;
        }
    }
}
