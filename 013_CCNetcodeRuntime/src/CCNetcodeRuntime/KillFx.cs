/*
 * Draws short-lived ghost effects over corpses, but only while the Halloween theme is on, the
 * player preference allows it, and no earlier error has switched the feature off. OnCorpse filters
 * remote corpses against SeenAlive timestamps. It loads the atlas, materials and meshes once, then
 * claims a slot in a fixed pool of ten effects. OnKill keeps a small ring of recent head-zone
 * victims; Spawn consumes a matching entry to give that effect bats. Late, called each frame,
 * expires effects and sorts the rest far to near. Draw then rebuilds two shared dynamic meshes,
 * one alpha-blended and one additive, and submits them for the chosen world camera.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering;

namespace CCNetcodeRuntime
{
    // Spirits over your mates' Halloween kills. On your machine only.
    //
    // A ghost rises over the corpse, drifts with a sway, sheds wisps and fades.
    // A headshot also lets loose a wave of bats from where the head was.
    public static class KillFx
    {
        /// <summary>
        /// Pool size; with the per-effect quad counts below it sizes the meshes: 10 × (1 ghost + 4
        /// bats) = 50 alpha quads and 10 × (1 glow + 7 wisps) = 80 additive quads.
        /// </summary>
        const int MaxEffects = 10;
        const int Wisps = 7;
        const int Bats = 4;
        const int AlphaQuads = 50;             // per effect: the ghost and its four bats
        const int AddQuads = 80;               // per effect: the glow and seven wisps

        const float GhostSize = 3.6f;
        const float StartLift = 0.8f;
        const float Rise = 6f;
        /// <summary>
        /// The ghost body and glow show for 1.6 s, but the effect stays live for the full Life of
        /// 1.8 s so the last wisps and the bats can finish.
        /// </summary>
        const float GhostLife = 1.6f;
        const float Life = 1.8f;
        // How recently a remote player must have been seen alive for its corpse to get a ghost.
        const float AliveWithin = 1.5f;
        /// <summary>
        /// Cap on the Seen dictionary; once it is full, a new player clears the whole map rather
        /// than evicting one entry.
        /// </summary>
        const int MaxSeen = 256;

        const float SwayHz = 0.9f;
        const float SwayWidth = 0.55f;
        const float WispFirst = 0.1f;
        const float WispEvery = 0.15f;
        const float WispLife = 0.75f;
        const float WispSize = 1.3f;
        const float WispRise = 0.9f;

        const float BatAt = 0.03f;
        const float BatLife = 1.2f;
        const float BatSize = 1.5f;
        const float BatHead = 2.4f;            // they leave off where the head was
        const float BatSpeed = 10f;
        const float BatDrag = 1.5f;

        /// <summary>
        /// Bounds on the drawn angular size of an effect, in radians per GhostSize, which Draw
        /// turns into a per-effect scale factor called keep.
        /// </summary>
        const float MaxAngle = .11f;
        const float MinAngle = .035f;

        /// <summary>
        /// Quads closer than 3 m are invisible and fade in linearly over the next 7 m, reaching
        /// full alpha at 10 m.
        /// </summary>
        const float NearHide = 3f;
        const float NearFade = 7f;

        // Quads near the middle of the view are dimmed: fully between centre and
        // CentreInner, fading back to nothing at CentreOuter. Only applied within
        // CentreFar x zoom.
        const float CentreInner = 0.0757f;
        const float CentreOuter = 0.213f;
        const float CentreNear = 20f;
        const float CentreFar = 40f;
        const float CentreDim = 0.3f;

        /// <summary>
        /// Squared distance, compared with sqrMagnitude so no square root is needed; spawns farther
        /// than this from the camera are dropped.
        /// </summary>
        const float FarSq = 48400f;            // 220m

        // 1 in 8.
        const float PumpkinChance = .125f;

        /// <summary>
        /// Payload keys are bytes and are looked up boxed as bytes, so an entry stored under an int
        /// key of the same value would not match.
        /// </summary>
        const int HeadZone = 32;
        const byte ZoneKey = 68;
        const byte VictimKey = 94;
        const float HeadMemory = 2.5f;         // see OnKill
        /// <summary>
        /// The decoded atlas must be exactly 256 × 256, because Cell converts pixel rectangles to
        /// UVs by dividing by this size.
        /// </summary>
        const int AtlasSize = 256;

        /// <summary>
        /// Per-slot state for one effect; slots are allocated once in Load and reused, never freed.
        /// </summary>
        sealed class Effect
        {
            public bool Live;
            public bool Pumpkin;
            public bool Bats;
            public float Start;
            public Vector3 Anchor;
            /// <summary>
            /// A random angle that desynchronises sway, glow pulse, wisp offsets and bat headings
            /// between effects.
            /// </summary>
            public float Phase;
            /// <summary>
            /// A horizontal vector of length StartLift pointing in a random direction; the ghost
            /// travels along it over its life, and the wisps pick up part of it.
            /// </summary>
            public Vector3 Drift;
            public Vector3 BatFrom;
            /// <summary>
            /// Number of wisps emitted so far; WispFrom holds their fixed birth points, up to Wisps
            /// entries.
            /// </summary>
            public int WispsOut;
            public readonly Vector3[] WispFrom = new Vector3[Wisps];
            public float Dist;                 // painter's order
            /// <summary>
            /// Copy of Spawned at spawn time; the lowest Serial marks the oldest effect when the
            /// pool is full.
            /// </summary>
            public int Serial;
        }

        static readonly Effect[] Pool = new Effect[MaxEffects];
        /// <summary>
        /// Indices into Pool for this frame's live effects, sorted by Dist from farthest to
        /// nearest; only the first n entries are valid.
        /// </summary>
        static readonly int[] Order = new int[MaxEffects];
        /// <summary>
        /// Ring of the eight most recent head-zone victims, with their kill times in HeadAt;
        /// _headNext is the slot to overwrite next, so a ninth headshot replaces the oldest.
        /// </summary>
        static readonly int[] HeadVictim = new int[8];
        static readonly float[] HeadAt = new float[8];
        static readonly Dictionary<int, float> Seen = new Dictionary<int, float>();
        static int _headNext;
        /// <summary>
        /// Reusable buffer for Camera.GetAllCameras, grown when more cameras exist than it can
        /// hold.
        /// </summary>
        static Camera[] _cameras = new Camera[16];
        static Camera _camera;
        /// <summary>
        /// Starts far in the past so the first WorldCamera call always searches instead of using
        /// the cache.
        /// </summary>
        static float _cameraAt = -100f;
        static int _live;

        // How many quads were put into each mesh last frame, so the rest of
        // the buffers can be zeroed rather than left drawing whatever was there before.
        static int _usedAlpha;
        static int _usedAdd;

        /// <summary>
        /// FOV divided by 60°, so a narrower zoomed view shrinks the distances used for sizing and
        /// centre dimming. _tanHalf defaults to tan 30°, the half-angle of a 60° view.
        /// </summary>
        static float _zoom = 1f;
        static float _tanHalf = .57735f;
        static Vector3 _min;                   // this frame's drawn bounds, for the mesh
        static Vector3 _max;
        /// <summary>
        /// This frame's camera basis, written by Draw and read by Quad to build camera-facing
        /// quads.
        /// </summary>
        static Vector3 _from;
        static Vector3 _right;
        static Vector3 _up;
        static Vector3 _fwd;

        /// <summary>
        /// _loaded means loading was attempted, and _ready that it succeeded; an attempt that
        /// throws leaves _ready false and is never retried.
        /// </summary>
        static bool _loaded;
        static bool _ready;
        static bool _off;
        static Texture2D _atlas;
        static Material _alphaMat;
        static Material _addMat;
        static Mesh _alphaMesh;
        static Mesh _addMesh;
        static Vector3[] _av, _dv;
        static Vector2[] _au, _du;
        static Color32[] _ac, _dc;

        static Rect Cell(int x, int y, int size)
        {
            // Converts a pixel rectangle measured from the image's top-left into Unity UVs, which
            // start at the bottom-left. For example, Cell(0,0,128) gives x 0, y 1 − 128/256 = 0.5,
            // width and height 0.5: the top-left quarter.
            return new Rect(x / (float)AtlasSize,
                1f - (y + size) / (float)AtlasSize, size / (float)AtlasSize, size / (float)AtlasSize);
        }

        // --- state --------------------------------------------------------------------

        internal static bool Wanted
        {
            // True only while the feature has not failed this session, the Halloween theme is
            // active, and the KillFxOff preference is not set.
            get { return !_off && GameTheme.Halloween && !ClientPrefs.KillFxOff; }
        }

        internal static bool Off { get { return _off; } }
        internal static int Live { get { return _live; } }

        internal static void Reset()
        {
            // Empties the pool and forgets the camera cache, headshot ring and alive timestamps.
            // Loaded assets and the session-wide off flag are kept.
            Clear();
            _camera = null;
            _cameraAt = -100f;
            for (int i = 0; i < HeadVictim.Length; i++)
            {
                HeadVictim[i] = int.MinValue;
            }
            Seen.Clear();
        }

        // Records when a remote player was last seen alive.
        internal static void SeenAlive(int player)
        {
            if (!Wanted)
            {
                return;
            }
            // Refreshing a known player is always allowed; only a new player at the 256 cap
            // triggers the full clear.
            if (Seen.Count >= MaxSeen && !Seen.ContainsKey(player))
            {
                Seen.Clear();
            }
            // Uses unscaled time, so the AliveWithin window in OnCorpse runs in real seconds.
            Seen[player] = Time.unscaledTime;
        }

        // A relayed kill. A headshot remembers its victim for HeadMemory seconds,
        // so the ghost spawned over that corpse gets its bats.
        internal static void OnKill(Hashtable payload)
        {
            if (payload == null || !Wanted)
            {
                return;
            }
            // Convert.ToInt32 can throw on a value it cannot convert, and any exception here turns
            // the feature off for the session through Fail.
            try
            {
                object zone = payload[(object)ZoneKey];
                object victim = payload[(object)VictimKey];
                // Only kills whose zone converts to HeadZone are remembered; any other zone, or a
                // missing key, is ignored.
                if (zone == null || victim == null || Convert.ToInt32(zone) != HeadZone)
                {
                    return;
                }
                HeadVictim[_headNext] = Convert.ToInt32(victim);
                // Stamped with Time.time, which is the same clock Headshot compares against.
                HeadAt[_headNext] = Time.time;
                _headNext = (_headNext + 1) % HeadVictim.Length;
            }
            catch (Exception ex)
            {
                Fail(ex);
            }
        }

        /// <summary>
        /// Spawns a ghost at the corpse position. actor is matched against remembered headshot
        /// victims, and player is looked up in Seen for remote corpses.
        /// </summary>
        internal static void OnCorpse(Vector3 at, int actor, int player, bool local)
        {
            if (!Wanted)
            {
                return;
            }
            try
            {
                // Our own always; anyone else only if just seen alive.
                if (!local)
                {
                    float seen;
                    // A player never recorded, or last seen more than 1.5 s earlier, is counted in
                    // Unseen and gets no ghost.
                    if (!Seen.TryGetValue(player, out seen)
                        || Time.unscaledTime - seen > AliveWithin)
                    {
                        Unseen++;
                        return;
                    }
                }
                // Assets are built lazily on the first accepted corpse; a load that fails throws,
                // and Fail then disables the feature.
                if (!Load())
                {
                    return;
                }
                Spawn(at, actor);
            }
            catch (Exception ex)
            {
                Fail(ex);
            }
        }

        internal static void Late()
        {
            // The cheap check comes first, so idle frames do not touch the theme or preferences.
            if (_live == 0)
            {
                return;
            }
            // Turning the theme or preference off mid-effect drops every live effect at once,
            // instead of letting them play out.
            if (!GameTheme.Halloween || ClientPrefs.KillFxOff)
            {
                Clear();
                return;
            }
            try
            {
                Draw();
            }
            catch (Exception ex)
            {
                Fail(ex);
            }
        }

        static void Fail(Exception ex)
        {
            // Only the first failure logs; after that _off keeps Wanted false, so no new effects
            // start.
            if (_off)
            {
                return;
            }
            _off = true;
            Clear();
            UnityEngine.Debug.LogWarning("[CCNetcode] killfx: off for this session (" + ex.GetType().Name
                + ": " + ex.Message + ")");
        }

        static void Clear()
        {
            // Slots can still be null if Load never ran, hence the null check.
            for (int i = 0; i < Pool.Length; i++)
            {
                if (Pool[i] != null)
                {
                    Pool[i].Live = false;
                }
            }
            _live = 0;
        }

        // --- drawing ------------------------------------------------------------------

        static bool Load()
        {
            if (_loaded)
            {
                return _ready;
            }
            _loaded = true;
            Stopwatch t = Stopwatch.StartNew();
            // The 2 × 2 size is a placeholder, because LoadImage replaces the texture's size and
            // contents with the decoded PNG.
            Texture2D atlas = new Texture2D(2, 2, TextureFormat.ARGB32, true);
            atlas.hideFlags = HideFlags.HideAndDontSave;
            if (!atlas.LoadImage(Convert.FromBase64String(Atlas.Png))
                || atlas.width != AtlasSize || atlas.height != AtlasSize)
            {
                throw new InvalidOperationException("the atlas did not load");
            }
            atlas.wrapMode = TextureWrapMode.Clamp;
            atlas.filterMode = FilterMode.Trilinear;
            atlas.anisoLevel = 1;
            // Rebuilds the mipmaps needed by trilinear filtering, then marks the texture no longer
            // readable so Unity can drop its CPU-side copy.
            atlas.Apply(true, true);
            _atlas = atlas;

            Shader sprites = Usable("Sprites/Default");
            // Fallback chain: alpha-blended particles, then Sprites/Default; additive particles,
            // then whatever alpha resolved to. If alpha is null, add is too, so one null check
            // covers both.
            Shader alpha = Usable("Particles/Alpha Blended") ?? sprites;
            Shader add = Usable("Particles/Additive") ?? alpha;
            if (alpha == null)
            {
                throw new InvalidOperationException("no shader: Particles/Alpha Blended, Sprites/Default");
            }

            // The additive mesh uses queue 3000 and the alpha mesh 3001, so ghosts and bats draw
            // over their own glow and wisps.
            _addMat = Make(add, 3000);
            _alphaMat = Make(alpha, 3001);
            Shaders = alpha.name + " + " + add.name;

            // Each mesh owns its vertex, UV and colour arrays; Quad writes into these arrays, and
            // Flush pushes them to the mesh each frame.
            _alphaMesh = MakeMesh(AlphaQuads, out _av, out _au, out _ac);
            _addMesh = MakeMesh(AddQuads, out _dv, out _du, out _dc);

            // Pool slots exist only after a successful load, which is why Spawn and Draw can index
            // them without null checks.
            for (int i = 0; i < Pool.Length; i++)
            {
                Pool[i] = new Effect();
            }
            _ready = true;
            LoadMs = t.Elapsed.TotalMilliseconds;
            UnityEngine.Debug.Log("[CCNetcode] killfx: on, atlas " + AtlasSize + "x" + AtlasSize
                + ", " + Shaders + ", loaded in " + LoadMs.ToString("0.0") + " ms");
            return true;
        }

        static Shader Usable(string name)
        {
            Shader shader = Shader.Find(name);
            // A shader that exists but the current GPU cannot run is treated as missing, so the
            // next fallback is tried.
            return shader != null && shader.isSupported ? shader : null;
        }

        static Material Make(Shader shader, int queue)
        {
            Material m = new Material(shader);
            m.hideFlags = HideFlags.HideAndDontSave;
            m.mainTexture = _atlas;
            if (m.HasProperty("_TintColor"))
            {
                // Legacy particle shaders multiply by twice _TintColor, so half grey with half
                // alpha leaves vertex colours unchanged.
                m.SetColor("_TintColor", new Color(.5f, .5f, .5f, .5f));
            }
            if (m.HasProperty("_Color"))
            {
                m.SetColor("_Color", Color.white);
            }
            m.renderQueue = queue;
            return m;
        }

        /// <summary>
        /// Builds a fixed index buffer of two triangles per quad, (0,1,2) and (0,2,3), so later
        /// frames only need to rewrite vertices, UVs and colours.
        /// </summary>
        static Mesh MakeMesh(int quads, out Vector3[] v, out Vector2[] uv, out Color32[] c)
        {
            v = new Vector3[quads * 4];
            uv = new Vector2[quads * 4];
            c = new Color32[quads * 4];
            int[] t = new int[quads * 6];
            for (int q = 0; q < quads; q++)
            {
                t[q * 6] = q * 4;
                t[q * 6 + 1] = q * 4 + 1;
                t[q * 6 + 2] = q * 4 + 2;
                t[q * 6 + 3] = q * 4;
                t[q * 6 + 4] = q * 4 + 2;
                t[q * 6 + 5] = q * 4 + 3;
            }
            Mesh mesh = new Mesh();
            mesh.hideFlags = HideFlags.HideAndDontSave;
            // Marks the mesh for frequent updates, since every frame re-uploads its vertex data.
            mesh.MarkDynamic();
            mesh.vertices = v;
            mesh.uv = uv;
            mesh.colors32 = c;
            mesh.triangles = t;
            return mesh;
        }

        static void Spawn(Vector3 at, int actor)
        {
            float now = Time.time;

            // Culled from the camera's own origin.
            Camera camera = WorldCamera(now);
            // With no camera found, no distance culling is done.
            if (camera != null && (camera.transform.position - at).sqrMagnitude > FarSq)
            {
                return;
            }

            Effect e = null;
            // Takes the first free slot; if none is free, it takes over the oldest effect by
            // Serial.
            for (int i = 0; i < Pool.Length; i++)
            {
                if (!Pool[i].Live)
                {
                    e = Pool[i];
                    break;
                }
            }
            if (e == null)
            {
                e = Pool[0];
                for (int i = 1; i < Pool.Length; i++)
                {
                    if (Pool[i].Serial < e.Serial)
                    {
                        e = Pool[i];
                    }
                }
                // The taken-over effect was live, so it is uncounted here and counted again below,
                // leaving _live at 10.
                _live--;
                Recycled++;
            }
            e.Live = true;
            e.Serial = Spawned;
            e.Start = now;
            e.Anchor = at;
            e.WispsOut = 0;
            e.Phase = UnityEngine.Random.value * (float)(Math.PI * 2);

            float a = UnityEngine.Random.value * (float)(Math.PI * 2);
            // A random unit direction on the ground plane, scaled by StartLift (0.8 m), is how far
            // the ghost drifts sideways over its life.
            e.Drift = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * StartLift;

            e.Pumpkin = UnityEngine.Random.value < PumpkinChance;
            e.Bats = Headshot(actor, now);
            // Bats start 2.4 m above the corpse position whether or not this effect has them.
            e.BatFrom = at + Vector3.up * BatHead;
            if (e.Bats)
            {
                HeadKills++;
            }
            _live++;
            Spawned++;
            if (_live > Peak)
            {
                Peak = _live;
            }
        }

        static bool Headshot(int actor, float now)
        {
            // A negative actor never matches a victim, so that corpse never gets bats.
            if (actor < 0)
            {
                return false;
            }
            for (int i = 0; i < HeadVictim.Length; i++)
            {
                // A match older than 2.5 s is skipped but left in the ring until overwritten.
                if (HeadVictim[i] == actor && now - HeadAt[i] <= HeadMemory)
                {
                    // Consuming the entry means one headshot gives bats to one ghost only.
                    HeadVictim[i] = int.MinValue;
                    return true;
                }
            }
            return false;
        }

        // The lowest-depth enabled camera that draws the default layer onto the screen.
        // Cached for a quarter of a second. May be null.
        static Camera WorldCamera(float now)
        {
            // The cache is dropped early if the camera was destroyed, disabled or deactivated,
            // even within the quarter second.
            if (_camera != null && _camera.enabled && _camera.gameObject.activeInHierarchy
                && now - _cameraAt < .25f)
            {
                return _camera;
            }
            _cameraAt = now;

            Camera best = null;
            // Keeps 8 spare slots so a slowly growing camera count does not reallocate every time.
            if (Camera.allCamerasCount > _cameras.Length)
            {
                _cameras = new Camera[Camera.allCamerasCount + 8];
            }
            int n = Camera.GetAllCameras(_cameras);
            for (int i = 0; i < n; i++)
            {
                Camera c = _cameras[i];
                // Each slot is cleared after reading so the static buffer does not keep cameras
                // alive.
                _cameras[i] = null;
                // Skips cameras that do not render layer 0 (bit 1 of cullingMask) and cameras that
                // render into a texture rather than to the screen.
                if (c == null || !c.enabled || (c.cullingMask & 1) == 0 || c.targetTexture != null)
                {
                    continue;
                }
                if (best == null || c.depth < best.depth)
                {
                    best = c;
                }
            }
            _camera = best;
            return best;
        }

        static void Draw()
        {
            float now = Time.time;
            Camera camera = WorldCamera(now);
            // Expiry and sorting still run without a camera, measuring from the origin, so effects
            // keep timing out.
            Vector3 cam = camera != null ? camera.transform.position : Vector3.zero;

            // Order is the painter's: farthest first, so nearer effects are drawn over them.
            int n = 0;
            for (int i = 0; i < Pool.Length; i++)
            {
                Effect e = Pool[i];
                if (!e.Live)
                {
                    continue;
                }
                float t = now - e.Start;
                // Also drops effects whose start lies in the future, which can happen if Time.time
                // moves backwards, such as after a scene change.
                if (t >= Life || t < 0f)
                {
                    e.Live = false;
                    _live--;
                    continue;
                }
                e.Dist = (e.Anchor - cam).sqrMagnitude;
                int j = n++;
                // Insertion sort into Order, keeping larger Dist first; with at most ten entries,
                // this is cheap.
                while (j > 0 && Pool[Order[j - 1]].Dist < e.Dist)
                {
                    Order[j] = Order[j - 1];
                    j--;
                }
                Order[j] = i;
            }
            if (camera == null || n == 0)
            {
                return;
            }

            Transform tr = camera.transform;
            Vector3 right = tr.right;
            _from = cam;
            _right = right;
            _up = tr.up;
            _fwd = tr.forward;
            // Clamped so the tangent and the zoom factor stay finite. At the default 60°, _zoom is
            // 1.
            float fov = Mathf.Clamp(camera.fieldOfView, 1f, 179f);
            _zoom = fov / 60f;
            _tanHalf = Mathf.Tan(fov * .5f * (float)(Math.PI / 180.0));

            int na = 0;
            int nb = 0;
            _min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            _max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            for (int oi = 0; oi < n; oi++)
            {
                Effect e = Pool[Order[oi]];
                float t = now - e.Start;
                float dist = Mathf.Sqrt(e.Dist);
                // Clamps the value 1 between the sizes that keep the effect between MinAngle and
                // MaxAngle. At 10 m and zoom 1 the range is 0.097 to 0.306, so keep is 0.306. At
                // 50 m the range 0.49 to 1.53 contains 1, so keep is 1. At 200 m keep is 1.94.
                float keep = Mathf.Clamp(
                    1f, dist * _zoom * MinAngle / GhostSize, dist * _zoom * MaxAngle / GhostSize);

                if (t < GhostLife)
                {
                    float scale;
                    float fade;
                    Vector3 body = Ghost(e, t, right, out scale, out fade);
                    float rock = Mathf.Cos(2f * (float)Math.PI * SwayHz * t + e.Phase);
                    // Glow alpha pulses between 0.35 and 0.5, scaled by the ghost's fade.
                    float atDepth = (0.85f + WispEvery * Mathf.Sin(8f * t + e.Phase)) * 0.5f * fade;
                    // Glow is about 2.1 times the ghost's size and does not roll. The ghost quad
                    // tilts up to 0.16 rad, in time with its sway.
                    Quad(_dv, _du, _dc, nb++, body, 7.5599995f * scale * keep, 0f,
                        GlowCell, Tint(e.Pumpkin ? PumpkinGlow : GhostGlow, atDepth));
                    Quad(_av, _au, _ac, na++, body, GhostSize * scale * keep, -.16f * rock,
                        e.Pumpkin ? PumpkinCell : GhostCell, Tint(White, fade * .9f));
                }

                // Catches up on every wisp whose birth time has passed, so a slow frame can emit
                // several at once. The 7th is born at 0.1 + 0.15 × 6 = 1.0 s.
                while (e.WispsOut < Wisps && t >= WispFirst + WispEvery * e.WispsOut)
                {
                    float dt = WispFirst + WispEvery * e.WispsOut;
                    float scale;
                    float fade;
                    // Evaluates the ghost at the wisp's scheduled time rather than now, so each
                    // wisp starts where the ghost was at that moment.
                    Vector3 body = Ghost(e, dt, right, out scale, out fade);
                    float across = Mathf.Sin(e.Phase * 3f + e.WispsOut * 2.4f) * 0.35f;
                    // The point is fixed once, 0.36 ghost-heights below the body with a sideways
                    // jitter of up to 0.35 m. It is then only moved by rise and drift.
                    e.WispFrom[e.WispsOut++] = body
                        - Vector3.up * (0.36f * GhostSize * scale * keep) + right * across;
                }
                for (int w = 0; w < e.WispsOut; w++)
                {
                    float at = t - (WispFirst + WispEvery * w);
                    if (at >= WispLife)
                    {
                        continue;
                    }
                    float f = at / WispLife;
                    // Alpha eases in over 0.08 s and then falls as 0.5·(1−f)^1.3. At the
                    // half-life, f = 0.5, that is about 0.5 × 0.406 ≈ 0.20.
                    float a = .5f * Mathf.Pow(1f - f, WispSize) * Mathf.Clamp01(at / 0.08f);
                    Vector3 p = e.WispFrom[w] + Vector3.up * (WispRise * at)
                        + e.Drift * (0.3f * at);
                    Quad(_dv, _du, _dc, nb++, p, WispSize * (1f - 0.5f * f) * keep, 0f,
                        WispCell, Tint(e.Pumpkin ? PumpkinWisp : GhostWisp, a));
                }

                if (e.Bats && t >= BatAt && t < BatAt + BatLife)
                {
                    float bt = t - BatAt;
                    // Fades in over 0.06 s and out between 0.85 s and 1.2 s of bat time, reaching
                    // zero exactly at BatLife.
                    float fade = Mathf.Clamp01(bt / 0.06f)
                        * (1f - Mathf.SmoothStep(0f, 1f, (bt - 0.85f) / 0.35f));
                    // Displacement under linear drag: (10 / 1.5)(1 − e^(−1.5t)), which approaches
                    // 6.67 m. After 1 s it is about 5.18 m.
                    float reach = BatSpeed / BatDrag * (1f - Mathf.Exp(-BatDrag * bt));
                    for (int b = 0; b < Bats; b++)
                    {
                        // Four bats spaced 90° apart from the effect's phase, each bent by up to
                        // ±0.45 rad. Each flies a little farther than the last (0.8, 0.9, 1.0, 1.1
                        // of reach).
                        float aim = e.Phase + b * (float)(Math.PI / Bats * 2.0)
                            + Mathf.Sin(e.Phase * 7f + b) * 0.45f;
                        Vector3 dir = new Vector3(Mathf.Cos(aim), 0f, Mathf.Sin(aim));
                        float rise = 2.5f * bt + BatLife * bt * bt + 0.3f * Mathf.Sin(14f * bt + b * 1.7f);
                        Vector3 p = e.BatFrom + dir * (reach * (0.8f + 0.1f * b)) + Vector3.up * rise;
                        // Swaps between wings-up and wings-down cells 15 times a second, with bats
                        // offset by half a flap from each other.
                        bool up = ((int)(bt * 15f + b * 0.5f)) % 2 == 0;
                        Quad(_av, _au, _ac, na++, p, BatSize * keep, 0.25f * Mathf.Sin(9f * bt + b),
                            up ? BatUpCell : BatDownCell, Tint(White, fade));
                    }
                }
            }

            // Quad counts stay within the mesh sizes because at most ten effects each add one
            // ghost and four bats, or one glow and seven wisps.
            Flush(_alphaMesh, _av, _au, _ac, na, ref _usedAlpha);
            Flush(_addMesh, _dv, _du, _dc, nb, ref _usedAdd);
            // Bounds cover only quads written this frame; zeroed leftover quads sit at the origin
            // and are left out.
            Bounds b2 = new Bounds((_min + _max) * .5f, _max - _min);
            _addMesh.bounds = b2;
            _alphaMesh.bounds = b2;
            if (nb > 0)
            {
                // Drawn on layer 0 for the chosen camera only, with no shadows, no light probes
                // and no shadow receiving.
                Graphics.DrawMesh(_addMesh, Matrix4x4.identity, _addMat, 0, camera, 0, null,
                    ShadowCastingMode.Off, false, null, false);
            }
            if (na > 0)
            {
                Graphics.DrawMesh(_alphaMesh, Matrix4x4.identity, _alphaMat, 0, camera, 0, null,
                    ShadowCastingMode.Off, false, null, false);
            }
        }

        // Where the ghost is: it RISES, pulled in the direction it is drifting, and
        // sways; it pops in with a slight overshoot and grows a little before it fades.
        static Vector3 Ghost(Effect e, float t, Vector3 right, out float scale, out float fade)
        {
            // f runs 0 to 1 over GhostLife. rise = 1 − (1 − f)² eases out, so the ghost goes from
            // 0.8 m to 6.8 m above the anchor, fastest at first.
            float f = Mathf.Clamp01(t / GhostLife);
            float rise = 1f - (1f - f) * (1f - f);
            // The sway amplitude grows from 0.55 × 0.25 ≈ 0.14 m at spawn to 0.55 m at the end of
            // the ghost's life.
            float sway = Mathf.Sin(2f * (float)Math.PI * SwayHz * t + e.Phase) * SwayWidth
                * (0.25f + WispLife * f);
            // For the first 0.3 s the scale follows a back-out curve: u runs from −1 to 0, scale
            // from 0.35 to 1, briefly overshooting past 1.
            if (t < CentreDim)
            {
                float u = t / CentreDim - 1f;
                scale = 0.35f + 0.65f * (1f + 2.70158f * u * u * u + 1.70158f * u * u);
            }
            else
            {
                // After the pop-in, it holds at 1, then grows to 1.15 between 1.1 s and 1.6 s.
                scale = 1f + WispEvery * Mathf.Clamp01((t - 1.1f) / 0.5f);
            }
            // Fades in over 0.18 s and out from 1.05 s to 1.6 s, so it reaches zero at GhostLife.
            fade = Mathf.SmoothStep(0f, 1f, t / .18f) * (1f - Mathf.SmoothStep(0f, 1f, (t - 1.05f) / SwayWidth));
            return e.Anchor + Vector3.up * (StartLift + Rise * rise) + e.Drift * f
                + right * sway;
        }

        static Color32 Tint(Color32 c, float alpha)
        {
            // For example, 0.5 becomes 127, because the cast truncates. Values outside 0 to 1 are
            // clamped first.
            c.a = (byte)(Mathf.Clamp01(alpha) * 255f);
            return c;
        }

        // A camera-facing quad, faded close to the camera and dimmed near the middle of the view.
        static void Quad(Vector3[] v, Vector2[] uv, Color32[] c, int q, Vector3 centre,
            float size, float roll, Rect cell, Color32 colour)
        {
            Vector3 to = centre - _from;
            float distance = to.magnitude;
            // This multiplies the alpha already in colour. At 6.5 m, for instance, (6.5 − 3) / 7 =
            // 0.5.
            float keep = Mathf.Clamp01((distance - NearHide) / NearFade);
            float along = Vector3.Dot(to, _fwd);
            if (distance * _zoom < CentreFar && along > 0.001f)
            {
                float side = Mathf.Sqrt(Mathf.Max(0f, distance * distance - along * along));
                // Off-axis distance as a fraction of the view's half-height at that depth: 0 on
                // the centre line, 1 at the top or bottom edge.
                float centre01 = side / (along * _tanHalf);
                float hole = Mathf.InverseLerp(CentreOuter, CentreInner, centre01);
                // Dimming is strongest within 20 m × zoom and gone by 40 m. A quad on the centre
                // line at 15 m, zoom 1, keeps 0.3 of its alpha.
                keep *= 1f - 0.7f * hole * Mathf.InverseLerp(CentreFar, CentreNear, distance * _zoom);
            }
            colour.a = (byte)(colour.a * keep);
            float r = size * .5f;
            float x = Mathf.Cos(roll) * r;
            float y = Mathf.Sin(roll) * r;
            // u and w are the half-size right and up vectors rotated by roll, so the quad faces
            // the camera plane and turns in it.
            Vector3 u = _right * x + _up * y;
            Vector3 w = _up * x - _right * y;
            int i = q * 4;
            v[i] = centre - u - w;
            v[i + 1] = centre - u + w;
            v[i + 2] = centre + u + w;
            v[i + 3] = centre + u - w;
            // Corners are listed bottom-left, top-left, top-right, bottom-right, matching the
            // index order built in MakeMesh.
            uv[i] = new Vector2(cell.xMin, cell.yMin);
            uv[i + 1] = new Vector2(cell.xMin, cell.yMax);
            uv[i + 2] = new Vector2(cell.xMax, cell.yMax);
            uv[i + 3] = new Vector2(cell.xMax, cell.yMin);
            c[i] = c[i + 1] = c[i + 2] = c[i + 3] = colour;
            for (int k = i; k < i + 4; k++)
            {
                // Grows this frame's bounds, which Draw resets before any Quad call.
                _min = Vector3.Min(_min, v[k]);
                _max = Vector3.Max(_max, v[k]);
            }
        }

        // Quads not reached this frame are zeroed once
        // rather than left holding whichever quads were in that slot last.
        static void Flush(Mesh mesh, Vector3[] v, Vector2[] uv, Color32[] c, int used, ref int last)
        {
            // Only slots that were used last frame but not this one are cleared. Collapsing their
            // vertices to one point makes the triangles zero-area, and zero alpha hides them too.
            for (int i = used * 4; i < last * 4; i++)
            {
                v[i] = Vector3.zero;
                c[i] = new Color32(0, 0, 0, 0);
            }
            last = used;
            // Reassigning the arrays uploads the new data; UVs of unused quads are left as they
            // were.
            mesh.vertices = v;
            mesh.uv = uv;
            mesh.colors32 = c;
        }

        /// <summary>
        /// Counters written only here. Spawned also supplies each new effect's Serial.
        /// </summary>
        internal static int Spawned;
        internal static int Recycled;
        internal static int Peak;
        internal static int HeadKills;
        internal static int Unseen;
        internal static double LoadMs;
        internal static string Shaders = "";

        /// <summary>
        /// Atlas layout: ghost and pumpkin take the top half as two 128 px cells; glow, wisp and
        /// the two bat frames share the next 64 px row.
        /// </summary>
        static readonly Rect GhostCell = Cell(0, 0, 128);
        static readonly Rect PumpkinCell = Cell(128, 0, 128);
        static readonly Rect GlowCell = Cell(0, 128, 64);
        static readonly Rect WispCell = Cell(64, 128, 64);
        static readonly Rect BatUpCell = Cell(128, 128, 64);
        static readonly Rect BatDownCell = Cell(192, 128, 64);
        /// <summary>
        /// Glow and wisp tints for the ghost and pumpkin variants; their alpha is always replaced
        /// by Tint.
        /// </summary>
        static readonly Color32 GhostGlow = new Color32(150, 215, 255, 255);
        static readonly Color32 PumpkinGlow = new Color32(255, 150, 50, 255);
        static readonly Color32 GhostWisp = new Color32(190, 230, 255, 255);
        static readonly Color32 PumpkinWisp = new Color32(255, 196, 120, 255);
        static readonly Color32 White = new Color32(255, 255, 255, 255);
    }
}
