// Stands in for the Unity engine: textures (they keep their pixels), materials, meshes, renderers, cameras, lights, legacy
// Animation (clips with curves, Sample applies the pose), audio and Microphone (fed by StandIn.FeedMicrophone), physics
// (colliders are boxes/spheres; a raycast hits only those). Plain data holders; nothing is rendered or played.
using System;
using UnityEngine.Rendering;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, DefaultHDR = 9 }

    public partial class Texture : Object
    {
        internal int w, h;
        public virtual int width { get { return w; } set { w = value; } }
        public virtual int height { get { return h; } set { h = value; } }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; }
        public Texture() { Loop.assets.Add(this); }
    }

    public partial class Texture2D : Texture
    {
        internal Color32[] px;
        byte[] encoded;
        public TextureFormat format { get; private set; }
        public int mipmapCount { get { return 1; } }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipmap) { w = width; h = height; this.format = format; px = new Color32[Math.Max(0, width * height)]; for (int i = 0; i < px.Length; i++) px[i] = new Color32(205, 205, 205, 255); }
        public Texture2D(int width, int height, TextureFormat format, bool mipmap, bool linear) : this(width, height, format, mipmap) { }
        static Texture2D white, black;
        public static Texture2D whiteTexture { get { if (Dead(white)) { white = new Texture2D(4, 4); white.SetAll(new Color32(255, 255, 255, 255)); white.name = "white"; } return white; } }
        void SetAll(Color32 c) { for (int i = 0; i < px.Length; i++) px[i] = c; encoded = null; }
        int I(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat) { x = (x % w + w) % w; y = (y % h + h) % h; } else { x = Mathf.Clamp(x, 0, w - 1); y = Mathf.Clamp(y, 0, h - 1); }
            return y * w + x;
        }
        public Color GetPixel(int x, int y) { return px.Length == 0 ? Color.clear : (Color)px[I(x, y)]; }
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < w && y < h) { px[y * w + x] = c; encoded = null; } }
        public Color[] GetPixels() { return px.Select(c => (Color)c).ToArray(); }
        public Color[] GetPixels(int x, int y, int bw, int bh) { Color[] r = new Color[bw * bh]; for (int j = 0; j < bh; j++) for (int i = 0; i < bw; i++) r[j * bw + i] = GetPixel(x + i, y + j); return r; }
        public Color32[] GetPixels32() { return (Color32[])px.Clone(); }
        public void SetPixels(Color[] c) { for (int i = 0; i < px.Length && i < c.Length; i++) px[i] = c[i]; encoded = null; }
        public void SetPixels(int x, int y, int bw, int bh, Color[] c) { for (int j = 0; j < bh; j++) for (int i = 0; i < bw; i++) SetPixel(x + i, y + j, c[j * bw + i]); }
        public void SetPixels32(Color32[] c) { for (int i = 0; i < px.Length && i < c.Length; i++) px[i] = c[i]; encoded = null; }
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        public bool Resize(int width, int height) { w = width; h = height; px = new Color32[width * height]; encoded = null; return true; }
        public bool Resize(int width, int height, TextureFormat f, bool mip) { format = f; return Resize(width, height); }
        public void ReadPixels(Rect r, int x, int y)
        {
            Texture2D s = RenderTexture.active == null ? null : RenderTexture.active.shown;   // what was blitted there
            if (s != null) for (int j = 0; j < (int)r.height; j++) for (int i = 0; i < (int)r.width; i++) SetPixel(x + i, y + j, s.GetPixel((int)r.x + i, (int)r.y + j));
        }
        public void ReadPixels(Rect r, int x, int y, bool mip) { ReadPixels(r, x, y); }
        public void LoadRawTextureData(IntPtr data, int size) { byte[] d = new byte[size]; System.Runtime.InteropServices.Marshal.Copy(data, d, 0, size); LoadRawTextureData(d); }
        public void LoadRawTextureData(byte[] d) { for (int i = 0; i < px.Length && i * 4 + 3 < d.Length; i++) px[i] = new Color32(d[i * 4], d[i * 4 + 1], d[i * 4 + 2], d[i * 4 + 3]); encoded = null; }
        public bool LoadImage(byte[] data) { return LoadImage(data, false); }
        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            if (data == null || data.Length < 24) return false;
            try
            {
                if (Png.Decode(data, out w, out h, out px)) { encoded = data; return true; }
                int jw, jh;
                if (Png.JpegSize(data, out jw, out jh)) { w = jw; h = jh; px = new Color32[w * h]; for (int i = 0; i < px.Length; i++) px[i] = new Color32(128, 128, 128, 255); encoded = data; return true; }
            }
            catch (Exception) { }
            w = h = 8; px = new Color32[64]; for (int i = 0; i < 64; i++) px[i] = new Color32(255, 0, 255, 255); encoded = null;
            return false;
        }
        public bool LoadImage(byte[] data, bool markNonReadable, bool unused) { return LoadImage(data); }
        public byte[] EncodeToPNG() { return encoded != null && encoded.Length > 8 && encoded[1] == 'P' ? encoded : Png.Encode(w, h, px); }
        public byte[] EncodeToJPG() { return EncodeToPNG(); }
        public byte[] EncodeToJPG(int quality) { return EncodeToPNG(); }
        public void Compress(bool highQuality) { }
    }

    // Minimal PNG codec (8-bit grey/RGB/RGBA/palette, non-interlaced) and JPEG size reader, enough for Texture2D.LoadImage/EncodeToPNG.
    internal static class Png
    {
        static int BE(byte[] b, int o) { return b[o] << 24 | b[o + 1] << 16 | b[o + 2] << 8 | b[o + 3]; }
        internal static bool Decode(byte[] d, out int w, out int h, out Color32[] px)
        {
            w = h = 0; px = null;
            if (d[0] != 0x89 || d[1] != 'P' || d[2] != 'N' || d[3] != 'G') return false;
            int depth = 0, type = 0, interlace = 0; byte[] pal = null, trns = null; MemoryStream idat = new MemoryStream();
            for (int o = 8; o + 8 <= d.Length;)
            {
                int len = BE(d, o); string t = System.Text.Encoding.ASCII.GetString(d, o + 4, 4);
                if (t == "IHDR") { w = BE(d, o + 8); h = BE(d, o + 12); depth = d[o + 16]; type = d[o + 17]; interlace = d[o + 20]; }
                else if (t == "PLTE") { pal = new byte[len]; Array.Copy(d, o + 8, pal, 0, len); }
                else if (t == "tRNS") { trns = new byte[len]; Array.Copy(d, o + 8, trns, 0, len); }
                else if (t == "IDAT") idat.Write(d, o + 8, len);
                else if (t == "IEND") break;
                o += 12 + len;
            }
            if (w <= 0 || h <= 0) return false;
            int ch = type == 0 ? 1 : type == 2 ? 3 : type == 3 ? 1 : type == 4 ? 2 : 4;
            px = new Color32[w * h];
            for (int i = 0; i < px.Length; i++) px[i] = new Color32(128, 128, 128, 255);
            if (depth != 8 || interlace != 0) return true;
            idat.Position = 0;
            byte[] raw; using (ZLibStream z = new ZLibStream(idat, CompressionMode.Decompress)) { MemoryStream m = new MemoryStream(); z.CopyTo(m); raw = m.ToArray(); }
            int stride = w * ch; byte[] prev = new byte[stride], cur = new byte[stride];
            for (int y = 0; y < h; y++)
            {
                int f = raw[y * (stride + 1)]; Array.Copy(raw, y * (stride + 1) + 1, cur, 0, stride);
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= ch ? cur[i - ch] : 0, b = prev[i], c = i >= ch ? prev[i - ch] : 0, p = a + b - c;
                    int pr = Math.Abs(p - a) <= Math.Abs(p - b) && Math.Abs(p - a) <= Math.Abs(p - c) ? a : Math.Abs(p - b) <= Math.Abs(p - c) ? b : c;
                    cur[i] = (byte)(cur[i] + (f == 1 ? a : f == 2 ? b : f == 3 ? (a + b) / 2 : f == 4 ? pr : 0));
                }
                int row = (h - 1 - y) * w;
                for (int x = 0; x < w; x++)
                {
                    int k = x * ch; Color32 c;
                    if (type == 0) c = new Color32(cur[k], cur[k], cur[k], 255);
                    else if (type == 4) c = new Color32(cur[k], cur[k], cur[k], cur[k + 1]);
                    else if (type == 2) c = new Color32(cur[k], cur[k + 1], cur[k + 2], 255);
                    else if (type == 3) { int n = cur[k]; c = pal != null && n * 3 + 2 < pal.Length ? new Color32(pal[n * 3], pal[n * 3 + 1], pal[n * 3 + 2], trns != null && n < trns.Length ? trns[n] : (byte)255) : new Color32(0, 0, 0, 255); }
                    else c = new Color32(cur[k], cur[k + 1], cur[k + 2], cur[k + 3]);
                    px[row + x] = c;
                }
                byte[] t2 = prev; prev = cur; cur = t2;
            }
            return true;
        }
        internal static bool JpegSize(byte[] d, out int w, out int h)
        {
            w = h = 0;
            if (d[0] != 0xFF || d[1] != 0xD8) return false;
            for (int o = 2; o + 9 < d.Length;)
            {
                if (d[o] != 0xFF) { o++; continue; }
                int m = d[o + 1], len = d[o + 2] << 8 | d[o + 3];
                if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC) { h = d[o + 5] << 8 | d[o + 6]; w = d[o + 7] << 8 | d[o + 8]; return w > 0 && h > 0; }
                o += 2 + len;
            }
            return false;
        }
        static uint[] crcs;
        static uint Crc(byte[] b, int o, int n)
        {
            if (crcs == null) { crcs = new uint[256]; for (uint i = 0; i < 256; i++) { uint c = i; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1; crcs[i] = c; } }
            uint r = 0xFFFFFFFF; for (int i = o; i < o + n; i++) r = crcs[(r ^ b[i]) & 0xFF] ^ (r >> 8); return r ^ 0xFFFFFFFF;
        }
        static void Chunk(Stream s, string type, byte[] data)
        {
            byte[] b = new byte[data.Length + 4]; System.Text.Encoding.ASCII.GetBytes(type).CopyTo(b, 0); data.CopyTo(b, 4);
            s.Write(new[] { (byte)(data.Length >> 24), (byte)(data.Length >> 16), (byte)(data.Length >> 8), (byte)data.Length }, 0, 4); s.Write(b, 0, b.Length);
            uint c = Crc(b, 0, b.Length); s.Write(new[] { (byte)(c >> 24), (byte)(c >> 16), (byte)(c >> 8), (byte)c }, 0, 4);
        }
        internal static byte[] Encode(int w, int h, Color32[] px)
        {
            MemoryStream s = new MemoryStream(); s.Write(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 }, 0, 8);
            Chunk(s, "IHDR", new byte[] { (byte)(w >> 24), (byte)(w >> 16), (byte)(w >> 8), (byte)w, (byte)(h >> 24), (byte)(h >> 16), (byte)(h >> 8), (byte)h, 8, 6, 0, 0, 0 });
            MemoryStream raw = new MemoryStream();
            using (ZLibStream z = new ZLibStream(raw, CompressionLevel.Fastest, true))
                for (int y = h - 1; y >= 0; y--) { z.WriteByte(0); for (int x = 0; x < w; x++) { Color32 c = px[y * w + x]; z.Write(new[] { c.r, c.g, c.b, c.a }, 0, 4); } }
            Chunk(s, "IDAT", raw.ToArray()); Chunk(s, "IEND", new byte[0]);
            return s.ToArray();
        }
    }

    public partial class RenderTexture : Texture
    {
        internal Texture2D shown;
        public RenderTexture(int width, int height, int depth) { w = width; h = height; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat f) : this(width, height, depth) { }
        public static RenderTexture active { get; set; }
        public bool Create() { return true; }
        public void Release() { }
        public static RenderTexture GetTemporary(int w, int h, int depth = 0) { return new RenderTexture(w, h, depth); }
        public static RenderTexture GetTemporary(int w, int h, int depth, RenderTextureFormat f) { return new RenderTexture(w, h, depth); }
        public static RenderTexture GetTemporary(int w, int h, int depth, RenderTextureFormat f, RenderTextureReadWrite rw) { return new RenderTexture(w, h, depth); }
        public bool IsCreated() { return true; }
        public bool sRGB { get { return false; } }
        public static void ReleaseTemporary(RenderTexture t) { }
    }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; internal set; }
        public Rect rect { get; internal set; }
        public static Sprite Create(Texture2D t, Rect r, Vector2 pivot) { return new Sprite { texture = t, rect = r }; }
        public static Sprite Create(Texture2D t, Rect r, Vector2 pivot, float ppu) { return Create(t, r, pivot); }
    }

    public partial class Shader : Object
    {
        public static Shader Find(string name) { return new Shader { name = name }; }
        public bool isSupported { get { return true; } }
    }

    public partial class Material : Object
    {
        Dictionary<string, object> props = new Dictionary<string, object>();
        public Material(Shader s) { shader = s; color = Color.white; }
        public Material(Material m) { shader = m.shader; props = new Dictionary<string, object>(m.props); name = m.name; }
        public Material(string contents) { shader = Shader.Find(contents); color = Color.white; }
        public Shader shader { get; set; }
        public int renderQueue { get; set; }
        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
        T Get<T>(string n) { object v; return props.TryGetValue(n, out v) && v is T ? (T)v : default(T); }
        public bool HasProperty(string n) { return props.ContainsKey(n); }
        public void SetColor(string n, Color c) { props[n] = c; }
        public Color GetColor(string n) { return Get<Color>(n); }
        public void SetFloat(string n, float f) { props[n] = f; }
        public float GetFloat(string n) { return Get<float>(n); }
        public void SetInt(string n, int f) { props[n] = (float)f; }
        public int GetInt(string n) { return (int)Get<float>(n); }
        public void SetTexture(string n, Texture t) { props[n] = t; }
        public Texture GetTexture(string n) { return Get<Texture>(n); }
    }

    public partial class Mesh : Object
    {
        public Mesh() { Loop.assets.Add(this); }
        public Vector3[] vertices { get; set; }
        public Vector3[] normals { get; set; }
        public Vector2[] uv { get; set; }
        public Color[] colors { get; set; }
        public int[] triangles { get; set; }
        public Bounds bounds { get; set; }
        public int vertexCount { get { return vertices == null ? 0 : vertices.Length; } }
        public int subMeshCount { get; set; }
        public void Clear() { vertices = normals = null; uv = null; triangles = null; colors = null; }
        public void RecalculateNormals() { }
        public void MarkDynamic() { }
        public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];
        public Color32[] colors32 { get { return colors == null ? null : colors.Select(c => (Color32)c).ToArray(); } set { colors = value == null ? null : value.Select(c => (Color)c).ToArray(); } }
    }
    public partial struct BoneWeight
    {
        public int boneIndex0 { get; set; }
        public float weight0 { get; set; }
    }
    public partial class MeshFilter : Component { public Mesh mesh { get; set; } public Mesh sharedMesh { get { return mesh; } set { mesh = value; } } }

    public partial class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material material { get { return sharedMaterial; } set { sharedMaterial = value; } }
        public Material sharedMaterial { get { return materials.Length > 0 ? materials[0] : null; } set { materials = new[] { value }; } }
        public Material[] materials { get; set; } = new Material[0];
        public Material[] sharedMaterials { get { return materials; } set { materials = value; } }
        public Bounds bounds { get { return new Bounds(transform.position, transform.lossyScale); } }
        public bool receiveShadows { get; set; }
        public int lightmapIndex { get; set; }
    }
    public partial class MeshRenderer : Renderer { }
    public partial class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public SkinQuality quality { get; set; }
        public void BakeMesh(Mesh m)
        {
            Mesh s = sharedMesh; if (s == null) return;
            m.vertices = s.vertices == null ? null : (Vector3[])s.vertices.Clone(); m.normals = s.normals; m.uv = s.uv; m.triangles = s.triangles; m.colors = s.colors; m.boneWeights = s.boneWeights;
        }
    }
    public partial class TrailRenderer : Renderer { public float time { get; set; } public float startWidth { get; set; } public float endWidth { get; set; } public void Clear() { } }

    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public partial class Camera : Behaviour
    {
        public static Camera main { get { return Loop.Live().Where(g => g.tag == "MainCamera" && g.activeInHierarchy).Select(g => g.GetComponent<Camera>()).FirstOrDefault(c => c != null && c.enabled); } }
        public static Camera current { get { return main; } }
        public static Camera[] allCameras { get { return Object.FindObjectsOfType<Camera>().Where(c => c.enabled).ToArray(); } }
        public static int allCamerasCount { get { return allCameras.Length; } }
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public float aspect { get { return (float)Screen.width / Screen.height; } set { } }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public int cullingMask { get; set; } = -1;
        public Color backgroundColor { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Rect rect { get; set; } = new Rect(0, 0, 1, 1);
        public RenderTexture targetTexture { get; set; }
        public bool useOcclusionCulling { get; set; }
        public bool hdr { get; set; }
        public void Render() { }
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 l = transform.InverseTransformPoint(p);
            float f = Screen.height / 2f / Mathf.Tan(fieldOfView * Mathf.Deg2Rad / 2f);
            if (Math.Abs(l.z) < 1e-6f) return new Vector3(Screen.width / 2f, Screen.height / 2f, l.z);
            return new Vector3(Screen.width / 2f + l.x * f / l.z, Screen.height / 2f + l.y * f / l.z, l.z);
        }
        public Vector3 ScreenToWorldPoint(Vector3 s)
        {
            float f = Screen.height / 2f / Mathf.Tan(fieldOfView * Mathf.Deg2Rad / 2f);
            return transform.TransformPoint(new Vector3((s.x - Screen.width / 2f) * s.z / f, (s.y - Screen.height / 2f) * s.z / f, s.z));
        }
        public Vector3 ViewportToScreenPoint(Vector3 v) { return new Vector3(v.x * Screen.width, v.y * Screen.height, v.z); }
        public Ray ScreenPointToRay(Vector3 s) { Vector3 p = ScreenToWorldPoint(new Vector3(s.x, s.y, 1)); return new Ray(transform.position, p - transform.position); }
        public Ray ViewportPointToRay(Vector3 v) { return ScreenPointToRay(ViewportToScreenPoint(v)); }
        public void CopyFrom(Camera o)
        {
            fieldOfView = o.fieldOfView; nearClipPlane = o.nearClipPlane; farClipPlane = o.farClipPlane; depth = o.depth; orthographic = o.orthographic; orthographicSize = o.orthographicSize;
            cullingMask = o.cullingMask; backgroundColor = o.backgroundColor; clearFlags = o.clearFlags; rect = o.rect; targetTexture = o.targetTexture; renderingPath = o.renderingPath;
            transform.position = o.transform.position; transform.rotation = o.transform.rotation;
        }
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull, onPreRender, onPostRender;
        public static int GetAllCameras(Camera[] cams) { Camera[] a = allCameras; int n = Math.Min(a.Length, cams.Length); Array.Copy(a, cams, n); return n; }
        // No renderer: each enabled camera still raises its render callbacks and messages once a frame, after LateUpdate.
        internal static void RenderAll()
        {
            foreach (Camera c in allCameras.OrderBy(c => c.depth))
            {
                if (onPreCull != null) onPreCull(c);
                foreach (MonoBehaviour b in c.GetComponents<MonoBehaviour>()) if (b.enabled && b.awake) Loop.Call(b, "OnPreCull");
                if (onPreRender != null) onPreRender(c);
                foreach (MonoBehaviour b in c.GetComponents<MonoBehaviour>()) if (b.enabled && b.awake) Loop.Call(b, "OnPreRender");
                if (onPostRender != null) onPostRender(c);
                foreach (MonoBehaviour b in c.GetComponents<MonoBehaviour>()) if (b.enabled && b.awake) Loop.Call(b, "OnPostRender");
            }
        }
    }
    public partial class AudioListener : Behaviour { public static float volume { get; set; } = 1f; public static bool pause { get; set; } }

    // Legacy animation.
    public enum WrapMode { Once = 1, Loop = 2, PingPong = 4, Default = 0, ClampForever = 8, Clamp = 1 }
    public enum QueueMode { CompleteOthers = 0, PlayNow = 2 }
    public enum PlayMode { StopSameLayer = 0, StopAll = 4 }
    public enum AnimationPlayMode { Stop, Queue, Mix }

    [Serializable] public partial struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = outTangent = 0; }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }
    [Serializable] public partial class AnimationCurve
    {
        List<Keyframe> k = new List<Keyframe>();
        public AnimationCurve(params Keyframe[] keys) { k.AddRange(keys); k.Sort((a, b) => a.time.CompareTo(b.time)); }
        public Keyframe[] keys { get { return k.ToArray(); } set { k = new List<Keyframe>(value); } }
        public int length { get { return k.Count; } }
        public Keyframe this[int i] { get { return k[i]; } }
        public int AddKey(float time, float value) { return AddKey(new Keyframe(time, value)); }
        public int AddKey(Keyframe key) { k.Add(key); k.Sort((a, b) => a.time.CompareTo(b.time)); return k.IndexOf(key); }
        public void RemoveKey(int i) { k.RemoveAt(i); }
        public float Evaluate(float t)
        {
            if (k.Count == 0) return 0; if (t <= k[0].time) return k[0].value; if (t >= k[k.Count - 1].time) return k[k.Count - 1].value;
            int i = 1; while (k[i].time < t) i++;
            Keyframe a = k[i - 1], b = k[i]; float dt = b.time - a.time, s = (t - a.time) / dt, s2 = s * s, s3 = s2 * s;
            return (2 * s3 - 3 * s2 + 1) * a.value + (s3 - 2 * s2 + s) * dt * a.outTangent + (-2 * s3 + 3 * s2) * b.value + (s3 - s2) * dt * b.inTangent;
        }
        public static AnimationCurve Linear(float t0, float v0, float t1, float v1) { float g = (v1 - v0) / (t1 - t0); return new AnimationCurve(new Keyframe(t0, v0, 0, g), new Keyframe(t1, v1, g, 0)); }
        public static AnimationCurve Constant(float t0, float t1, float v) { return new AnimationCurve(new Keyframe(t0, v), new Keyframe(t1, v)); }
    }
    public partial class AnimationEvent { public float time; public string functionName; public string stringParameter; public float floatParameter; public int intParameter; public Object objectReferenceParameter; }
    public partial class AnimationClip : Object
    {
        internal Dictionary<string, AnimationCurve> curves = new Dictionary<string, AnimationCurve>();
        float len;
        public float length { get { return curves.Count == 0 ? len : Math.Max(len, curves.Values.Max(c => c.length == 0 ? 0 : c[c.length - 1].time)); } set { len = value; } }
        public WrapMode wrapMode { get; set; }
        public bool legacy { get; set; } = true;
        public bool empty { get { return curves.Count == 0; } }
        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            string p = propertyName.Replace("m_", "").Replace("LocalPosition", "localPosition").Replace("LocalRotation", "localRotation").Replace("LocalScale", "localScale");
            if (curve == null) curves.Remove(relativePath + "|" + p); else curves[relativePath + "|" + p] = curve;
        }
        public void AddEvent(AnimationEvent e) { }
        public void SampleAnimation(GameObject go, float time) { Apply(go.transform, time, 1f); }
        internal void Apply(Transform root, float t, float weight)
        {
            foreach (var g in curves.GroupBy(kv => kv.Key.Substring(0, kv.Key.IndexOf('|'))))
            {
                Transform tr = g.Key.Length == 0 ? root : root.Find(g.Key);
                if (tr == null) continue;
                Vector3 p = tr.localPosition, s = tr.localScale; Quaternion q = tr.localRotation; Vector3 e = tr.localEulerAngles; bool euler = false;
                foreach (var kv in g)
                {
                    string prop = kv.Key.Substring(kv.Key.IndexOf('|') + 1); float v = kv.Value.Evaluate(t);
                    int dot = prop.LastIndexOf('.'); if (dot < 0) continue; string n = prop.Substring(0, dot); int i = "xyzw".IndexOf(prop[dot + 1]);
                    if (n == "localPosition") p[i] = Mathf.Lerp(p[i], v, weight);
                    else if (n == "localScale") s[i] = Mathf.Lerp(s[i], v, weight);
                    else if (n == "localRotation") q[i] = v;
                    else if (n == "localEulerAngles" || n == "localEulerAnglesRaw" || n == "localEulerAnglesBaked") { e[i] = v; euler = true; }
                }
                tr.localPosition = p; tr.localScale = s;
                if (euler) q = Quaternion.Euler(e);
                if (g.Any(kv => kv.Key.Contains("|localRotation") || kv.Key.Contains("Euler"))) tr.localRotation = Quaternion.Slerp(tr.localRotation, Quaternion.Normalize(q), weight);
            }
        }
    }
    public partial class AnimationState : TrackedReference
    {
        internal Animation owner; internal bool queued;
        public bool enabled { get; set; }
        public float weight { get; set; }
        public WrapMode wrapMode { get; set; }
        public float time { get; set; }
        public float normalizedTime { get { return length > 0 ? time / length : 0; } set { time = value * length; } }
        public float speed { get; set; } = 1f;
        public float length { get { return clip == null ? 0 : clip.length; } }
        public int layer { get; set; }
        public AnimationClip clip { get; internal set; }
        public string name { get; set; }
    }
    public partial class TrackedReference
    {
        public static implicit operator bool(TrackedReference o) { return !ReferenceEquals(o, null); }
    }
    public partial class Animation : Behaviour, IEnumerable
    {
        internal static List<Animation> all = new List<Animation>();
        List<AnimationState> states = new List<AnimationState>();
        public Animation() { all.Add(this); }
        public AnimationClip clip { get; set; }
        public bool playAutomatically { get; set; } = true;
        public WrapMode wrapMode { get; set; }
        public AnimationState this[string name] { get { return states.FirstOrDefault(s => s.name == name); } }
        public IEnumerator GetEnumerator() { return states.ToList().GetEnumerator(); }
        public int GetClipCount() { return states.Count(s => !s.queued); }
        public void AddClip(AnimationClip c, string name) { RemoveClip(name); states.Add(new AnimationState { owner = this, clip = c, name = name, wrapMode = c.wrapMode, weight = 0 }); if (clip == null) clip = c; }
        public void AddClip(AnimationClip c, string name, int first, int last) { AddClip(c, name); }
        public void AddClip(AnimationClip c, string name, int first, int last, bool addLoopFrame) { AddClip(c, name); }
        public void RemoveClip(string name) { states.RemoveAll(s => s.name == name); }
        public void RemoveClip(AnimationClip c) { states.RemoveAll(s => s.clip == c); }
        public bool isPlaying { get { return states.Any(s => s.enabled); } }
        public bool IsPlaying(string name) { return states.Any(s => s.enabled && (s.name == name || s.queued && s.name == name + " - Queued Clone")); }
        public bool Play() { return clip != null && Play(states.FirstOrDefault(s => s.clip == clip)?.name ?? ""); }
        public bool Play(PlayMode m) { return Play(); }
        public bool Play(string name) { return Play(name, PlayMode.StopSameLayer); }
        public bool Play(string name, PlayMode m)
        {
            AnimationState s = this[name]; if (s == null) return false;
            foreach (AnimationState o in states) if (o != s && (m == PlayMode.StopAll || o.layer == s.layer)) { o.enabled = false; o.weight = 0; }
            states.RemoveAll(o => o.queued && !o.enabled);
            s.enabled = true; s.weight = 1; s.time = s.speed < 0 ? s.length : 0; return true;
        }
        public bool Play(AnimationPlayMode m) { return Play(); }
        public bool Play(string name, AnimationPlayMode m) { if (m == AnimationPlayMode.Queue) return PlayQueued(name) != null; if (m == AnimationPlayMode.Mix) { Blend(name); return this[name] != null; } return Play(name); }
        public void CrossFade(string name) { Play(name); }
        public void CrossFade(string name, float fade) { Play(name); }
        public void CrossFade(string name, float fade, PlayMode m) { Play(name, m); }
        public void Blend(string name) { Blend(name, 1f, 0.3f); }
        public void Blend(string name, float target) { Blend(name, target, 0.3f); }
        public void Blend(string name, float target, float fade) { AnimationState s = this[name]; if (s != null) { s.enabled = true; s.weight = target; } }
        public AnimationState PlayQueued(string name) { return PlayQueued(name, QueueMode.CompleteOthers, PlayMode.StopSameLayer); }
        public AnimationState PlayQueued(string name, QueueMode q) { return PlayQueued(name, q, PlayMode.StopSameLayer); }
        public AnimationState PlayQueued(string name, QueueMode q, PlayMode m)
        {
            AnimationState s = this[name]; if (s == null) return null;
            AnimationState c = new AnimationState { owner = this, clip = s.clip, name = name + " - Queued Clone", queued = true, wrapMode = s.wrapMode, speed = s.speed, layer = s.layer };
            states.Add(c);
            if (q == QueueMode.PlayNow || !states.Any(o => o.enabled && o.layer == c.layer)) { foreach (AnimationState o in states) if (o != c && o.layer == c.layer) o.enabled = false; c.enabled = true; c.weight = 1; }
            else c.weight = -1;
            return c;
        }
        public void Stop() { foreach (AnimationState s in states) { s.enabled = false; s.time = 0; } states.RemoveAll(s => s.queued); }
        public void Stop(string name) { AnimationState s = this[name]; if (s != null) { s.enabled = false; s.time = 0; } }
        public void Rewind() { foreach (AnimationState s in states) s.time = 0; }
        public void Rewind(string name) { AnimationState s = this[name]; if (s != null) s.time = 0; }
        public void Sample()
        {
            if (transform == null) return;
            foreach (AnimationState s in states.ToArray()) if (s.enabled && s.weight > 0 && s.clip != null) s.clip.Apply(transform, Wrapped(s), Mathf.Clamp01(s.weight));
        }
        static float Wrapped(AnimationState s)
        {
            float l = s.length; if (l <= 0) return 0;
            if (s.wrapMode == WrapMode.Loop) return Mathf.Repeat(s.time, l);
            if (s.wrapMode == WrapMode.PingPong) return Mathf.PingPong(s.time, l);
            return Mathf.Clamp(s.time, 0, l);
        }
        internal static void Tick(float dt)
        {
            all.RemoveAll(a => a.destroyed);
            foreach (Animation a in all.ToArray())
            {
                if (a.go == null || !a.enabled || !a.go.activeInHierarchy) continue;
                if (!a.started) { a.started = true; if (a.playAutomatically && a.clip != null && !a.isPlaying) a.Play(); }
                bool ended = false;
                foreach (AnimationState s in a.states.ToArray())
                {
                    if (!s.enabled) continue;
                    s.time += dt * s.speed;
                    if ((s.wrapMode == WrapMode.Once || s.wrapMode == WrapMode.Default) && (s.time >= s.length || s.time < 0))
                    {
                        s.time = Mathf.Clamp(s.time, 0, s.length); a.Sample1(s); s.enabled = false; s.time = 0; ended = true;
                        if (s.queued) a.states.Remove(s);
                    }
                }
                if (ended)
                {
                    AnimationState next = a.states.FirstOrDefault(s => s.queued && !s.enabled && s.weight < 0);
                    if (next != null && !a.states.Any(s => s.enabled && s.layer == next.layer)) { next.enabled = true; next.weight = 1; next.time = 0; }
                }
                a.Sample();
            }
        }
        bool started;
        void Sample1(AnimationState s) { if (s.clip != null && s.weight > 0) s.clip.Apply(transform, Wrapped(s), Mathf.Clamp01(s.weight)); }
    }
    public partial class Animator : Behaviour
    {
        Dictionary<string, object> p = new Dictionary<string, object>();
        public float speed { get; set; } = 1f;
        public void SetBool(string n, bool v) { p[n] = v; }
        public bool GetBool(string n) { object v; return p.TryGetValue(n, out v) && (bool)v; }
        public void SetFloat(string n, float v) { p[n] = v; }
        public float GetFloat(string n) { object v; return p.TryGetValue(n, out v) ? (float)v : 0; }
        public void Play(string state) { }
        public void Play(string state, int layer) { }
        public void Play(string state, int layer, float t) { }
        public void CrossFade(string state, float t) { }
        public void Rebind() { }
    }

    // Asset bundles: a bundle's bytes are kept; it holds no loadable assets here.
    public partial class AssetBundle : Object
    {
        byte[] bytes;
        public static AssetBundle LoadFromMemory(byte[] binary) { return binary == null || binary.Length == 0 ? null : new AssetBundle { bytes = binary, name = "bundle" }; }
        public static AssetBundle LoadFromMemory(byte[] binary, uint crc) { return LoadFromMemory(binary); }
        public string[] GetAllAssetNames() { return new string[0]; }
        public bool Contains(string name) { return false; }
        public Object LoadAsset(string name) { return null; }
        public Object LoadAsset(string name, Type t) { return null; }
        public T LoadAsset<T>(string name) where T : Object { return null; }
        public void Unload(bool unloadAllLoadedObjects) { bytes = null; Loop.Kill(this); }
    }

    // Audio.
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public partial class AudioClip : Object
    {
        internal float[] data = new float[0];
        int ch = 1, freq = 44100;
        public delegate void PCMReaderCallback(float[] data);
        public delegate void PCMSetPositionCallback(int position);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) { return new AudioClip { name = name, data = new float[Math.Max(0, lengthSamples * channels)], ch = channels, freq = frequency }; }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool threeD, bool stream) { return Create(name, lengthSamples, channels, frequency, stream); }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback r) { return Create(name, lengthSamples, channels, frequency, stream, r, null); }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback r, PCMSetPositionCallback p) { AudioClip c = Create(name, lengthSamples, channels, frequency, stream); c.reader = r; c.setPosition = p; return c; }
        internal PCMSetPositionCallback setPosition;
        public int samples { get { return ch == 0 ? 0 : data.Length / ch; } }
        public int channels { get { return ch; } }
        public int frequency { get { return freq; } }
        public float length { get { return freq == 0 ? 0 : (float)samples / freq; } }
        public bool GetData(float[] d, int offsetSamples)
        {
            if (data.Length == 0) return false;
            int o = offsetSamples * ch; for (int i = 0; i < d.Length; i++) d[i] = data[((o + i) % data.Length + data.Length) % data.Length]; return true;
        }
        public bool SetData(float[] d, int offsetSamples)
        {
            if (data.Length == 0) return false;
            int o = offsetSamples * ch; for (int i = 0; i < d.Length; i++) data[((o + i) % data.Length + data.Length) % data.Length] = d[i]; return true;
        }
    }
    public partial class AudioSource : Behaviour
    {
        bool playing; float started;
        // No audio device: every OnAudioFilterRead(float[], int) on an object with an AudioSource or AudioListener
        // gets the frame's (silent) stereo block; streamed clips are read by Pump.
        internal static void Tick(float dt)
        {
            int frames = (int)Math.Round(AudioSettings.outputSampleRate * dt);
            if (frames <= 0) return;
            foreach (MonoBehaviour b in Loop.behaviours.ToArray())
            {
                if (b.destroyed || !b.awake || !b.enabled || !b.go.activeInHierarchy || b.GetComponent<AudioSource>() == null && b.GetComponent<AudioListener>() == null) continue;
                System.Reflection.MethodInfo m = Loop.Method(b.GetType(), "OnAudioFilterRead", 2);
                if (m != null && m.GetParameters().Length == 2) try { m.Invoke(b, new object[] { new float[frames * 2], 2 }); } catch (System.Reflection.TargetInvocationException e) { Debug.LogException(e.InnerException); }
            }
        }
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public AudioRolloffMode rolloffMode { get; set; }
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public int priority { get; set; } = 128;
        public bool ignoreListenerVolume { get; set; }
        public float time { get { return playing ? (Time.time - started) * pitch : 0; } set { started = Time.time - value; } }
        public bool isPlaying { get { return playing && clip != null && (loop || time < clip.length); } }
        public void Play() { playing = true; started = Time.time; if (clip != null && clip.setPosition != null) clip.setPosition(0); }
        public void Play(ulong delay) { Play(); }
        public void Stop() { playing = false; }
        public void Pause() { playing = false; }
        public void UnPause() { playing = true; }
        public void PlayOneShot(AudioClip c) { }
        public void PlayOneShot(AudioClip c, float volumeScale) { }
        Dictionary<AudioSourceCurveType, AnimationCurve> curves = new Dictionary<AudioSourceCurveType, AnimationCurve>();
        public void SetCustomCurve(AudioSourceCurveType t, AnimationCurve c) { curves[t] = c; }
        public AnimationCurve GetCustomCurve(AudioSourceCurveType t) { AnimationCurve c; return curves.TryGetValue(t, out c) ? c : new AnimationCurve(new Keyframe(0, 1), new Keyframe(1, 0)); }
        public UnityEngine.Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public float spread { get; set; }
    }
    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }
    public static partial class AudioSettings
    {
        public static int outputSampleRate { get; set; } = 48000;
        public static double dspTime { get { return Time.realtimeSinceStartup; } }
        public static void GetDSPBufferSize(out int len, out int num) { len = 1024; num = 4; }
    }
    public static partial class Microphone
    {
        static AudioClip rec; static string dev; static int pos; static bool looping;
        public static string[] devices { get { return new[] { "Stand-in Microphone" }; } }
        public static AudioClip Start(string device, bool loop, int lengthSec, int frequency)
        {
            dev = device ?? devices[0]; looping = loop; pos = 0;
            rec = AudioClip.Create("Microphone", Math.Max(1, lengthSec * frequency), 1, frequency, false);
            return rec;
        }
        public static void End(string device) { rec = null; dev = null; }
        public static int GetPosition(string device) { return rec == null ? 0 : pos; }
        internal static void Feed(float[] samples)
        {
            if (rec == null || samples == null) return;
            int n = rec.data.Length;
            foreach (float s in samples) { if (pos >= n) { if (!looping) break; pos = 0; } rec.data[pos++] = s; }
            if (pos >= n && looping) pos = 0;
        }
    }

    // Physics.
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }
    [Flags] public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126 }
    public partial struct LayerMask
    {
        int m;
        public int value { get { return m; } set { m = value; } }
        public static implicit operator int(LayerMask l) { return l.m; }
        public static implicit operator LayerMask(int i) { return new LayerMask { m = i }; }
        static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
    }
    public partial struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Transform transform { get { return collider == null ? null : collider.transform; } }
        public Rigidbody rigidbody { get { return collider == null ? null : collider.attachedRigidbody; } }
    }
    public partial class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicMaterial material { get; set; }
        public PhysicMaterial sharedMaterial { get; set; }
        public Rigidbody attachedRigidbody { get { return GetComponentInParent<Rigidbody>(); } }
        public virtual Bounds bounds { get { return new Bounds(transform.position, transform.lossyScale); } }
        public Vector3 ClosestPointOnBounds(Vector3 p) { return bounds.ClosestPoint(p); }
        public Vector3 ClosestPoint(Vector3 p) { return bounds.ClosestPoint(p); }
        public bool Raycast(Ray r, out RaycastHit hit, float maxDistance) { return Cast(r, 0f, out hit, maxDistance); }
        // A sphere of the radius swept along the ray meets the bounds grown by the radius; one that starts inside them
        // meets nothing of this collider.
        internal bool Cast(Ray r, float radius, out RaycastHit hit, float maxDistance)
        {
            hit = new RaycastHit(); float d; Bounds b = bounds; b.extents += new Vector3(radius, radius, radius);
            if (b.Contains(r.origin) || !b.IntersectRay(r, out d) || d > maxDistance) return false;
            hit.collider = this; hit.distance = d; hit.point = r.GetPoint(d); hit.normal = -r.direction; return true;
        }
    }
    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds { get { return new Bounds(transform.TransformPoint(center), Vector3.Scale(size, transform.lossyScale)); } }
    }
    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public override Bounds bounds { get { Vector3 s = transform.lossyScale; float m = Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))); return new Bounds(transform.TransformPoint(center), Vector3.one * 2f * radius * m); } }
    }
    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        public override Bounds bounds { get { Vector3 s = new Vector3(radius * 2, radius * 2, radius * 2); s[direction] = Math.Max(height, radius * 2); return new Bounds(transform.TransformPoint(center), Vector3.Scale(s, transform.lossyScale)); } }
    }
    public partial class CharacterController : Collider
    {
        public float height { get; set; } = 2f;
        public float radius { get; set; } = 0.5f;
        public Vector3 center { get; set; }
        public float slopeLimit { get; set; } = 45f;
        public float stepOffset { get; set; } = 0.3f;
        public bool isGrounded { get; internal set; }
        public Vector3 velocity { get; internal set; }
        // The feet (the transform's place) stop on the first solid collider under them, up to a step high, and the object
        // hears OnControllerColliderHit for that contact; a trigger the controller moves into hears OnTriggerEnter.
        public CollisionFlags Move(Vector3 motion)
        {
            Vector3 from = transform.position;
            transform.position += motion;
            velocity = Time.deltaTime > 0 ? motion / Time.deltaTime : Vector3.zero;
            isGrounded = false;
            if (motion.y <= 0f) foreach (RaycastHit h in Physics.RaycastAll(new Ray(from + Vector3.up * stepOffset, Vector3.down), stepOffset - motion.y, Physics.AllLayers, QueryTriggerInteraction.Ignore))
                if (!h.transform.IsChildOf(transform))
                {
                    transform.position = new Vector3(transform.position.x, h.point.y, transform.position.z);
                    isGrounded = true;
                    gameObject.SendMessage("OnControllerColliderHit", new ControllerColliderHit { controller = this, collider = h.collider, point = h.point, normal = h.normal, moveDirection = motion.normalized }, SendMessageOptions.DontRequireReceiver);
                    break;
                }
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
                if (c.isTrigger && c.enabled && c.bounds.Contains(transform.position) && !c.bounds.Contains(from)) c.gameObject.SendMessage("OnTriggerEnter", this, SendMessageOptions.DontRequireReceiver);
            return isGrounded ? CollisionFlags.Below : CollisionFlags.None;
        }
    }
    public partial class PhysicMaterial : Object { public float bounciness { get; set; } public float dynamicFriction { get; set; } public float staticFriction { get; set; } }
    public partial class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public bool isKinematic { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }
        public Vector3 centerOfMass { get; set; }
        public void AddForce(Vector3 f) { AddForce(f, ForceMode.Force); }
        public void AddForce(Vector3 f, ForceMode m) { velocity += m == ForceMode.Impulse ? f / mass : m == ForceMode.VelocityChange ? f : f * Time.fixedDeltaTime / (m == ForceMode.Acceleration ? 1 : mass); }
        public void Sleep() { }
        public float maxAngularVelocity { get; set; } = 7f;
        public Vector3 worldCenterOfMass { get { return transform.TransformPoint(centerOfMass); } }
        public void AddForceAtPosition(Vector3 f, Vector3 p) { AddForce(f); }
        public void AddForceAtPosition(Vector3 f, Vector3 p, ForceMode m) { AddForce(f, m); }
        public void WakeUp() { }
    }
    public partial class ControllerColliderHit
    {
        public CharacterController controller { get; internal set; }
        public Collider collider { get; internal set; }
        public Rigidbody rigidbody { get { return collider == null ? null : collider.attachedRigidbody; } }
        public GameObject gameObject { get { return collider == null ? null : collider.gameObject; } }
        public Transform transform { get { return collider == null ? null : collider.transform; } }
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public Vector3 moveDirection { get; internal set; }
    }

    public static partial class Physics
    {
        public const int DefaultRaycastLayers = -5, AllLayers = -1, IgnoreRaycastLayer = 4;
        public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);
        public static bool queriesHitTriggers { get; set; } = true;
        public static RaycastHit[] RaycastAll(Ray r) { return RaycastAll(r, float.PositiveInfinity, DefaultRaycastLayers); }
        public static RaycastHit[] RaycastAll(Ray r, float maxDistance) { return RaycastAll(r, maxDistance, DefaultRaycastLayers); }
        public static RaycastHit[] RaycastAll(Ray r, float maxDistance, int mask) { return RaycastAll(r, maxDistance, mask, QueryTriggerInteraction.UseGlobal); }
        public static RaycastHit[] RaycastAll(Ray r, float maxDistance, int mask, QueryTriggerInteraction q) { return CastAll(r, 0f, maxDistance, mask, q); }
        static RaycastHit[] CastAll(Ray r, float radius, float maxDistance, int mask, QueryTriggerInteraction q)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                RaycastHit h;
                if (!c.enabled || (mask & (1 << c.gameObject.layer)) == 0 || c.isTrigger && (q == QueryTriggerInteraction.Ignore || q == QueryTriggerInteraction.UseGlobal && !queriesHitTriggers)) continue;
                if (c.Cast(r, radius, out h, maxDistance)) hits.Add(h);
            }
            return hits.OrderBy(h => h.distance).ToArray();
        }
        public static RaycastHit[] RaycastAll(Vector3 o, Vector3 d, float maxDistance = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) { return RaycastAll(new Ray(o, d), maxDistance, mask, q); }
        public static bool Raycast(Ray r, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] a = RaycastAll(r, maxDistance, mask, q); hit = a.FirstOrDefault(); return a.Length > 0;
        }
        public static bool Raycast(Ray r, float maxDistance = float.PositiveInfinity, int mask = DefaultRaycastLayers) { RaycastHit h; return Raycast(r, out h, maxDistance, mask); }
        public static bool Raycast(Vector3 o, Vector3 d, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) { return Raycast(new Ray(o, d), out hit, maxDistance, mask, q); }
        public static bool Raycast(Vector3 o, Vector3 d, float maxDistance = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) { RaycastHit h; return Raycast(new Ray(o, d), out h, maxDistance, mask, q); }
        public static bool Linecast(Vector3 a, Vector3 b, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) { RaycastHit h; return Linecast(a, b, out h, mask, q); }
        public static bool Linecast(Vector3 a, Vector3 b, out RaycastHit hit, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) { return Raycast(new Ray(a, b - a), out hit, (b - a).magnitude, mask, q); }
        public static bool SphereCast(Ray r, float radius, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) { RaycastHit[] a = CastAll(r, radius, maxDistance, mask, q); hit = a.FirstOrDefault(); return a.Length > 0; }
        public static bool SphereCast(Vector3 o, float radius, Vector3 d, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) { return SphereCast(new Ray(o, d), radius, out hit, maxDistance, mask, q); }
        public static RaycastHit[] SphereCastAll(Ray r, float radius, float maxDistance = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) { return CastAll(r, radius, maxDistance, mask, q); }
        public static RaycastHit[] SphereCastAll(Vector3 o, float radius, Vector3 d, float maxDistance = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) { return CastAll(new Ray(o, d), radius, maxDistance, mask, q); }
        public static Collider[] OverlapSphere(Vector3 p, float radius, int mask = AllLayers)
        {
            return Object.FindObjectsOfType<Collider>().Where(c => c.enabled && (mask & (1 << c.gameObject.layer)) != 0 && c.bounds.SqrDistance(p) <= radius * radius).ToArray();
        }
        public static Collider[] OverlapSphere(Vector3 p, float radius, int mask, QueryTriggerInteraction q) { return OverlapSphere(p, radius, mask); }
        public static int OverlapSphereNonAlloc(Vector3 p, float radius, Collider[] results, int mask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) { return Fill(OverlapSphere(p, radius, mask), results); }
        public static Collider[] OverlapCapsule(Vector3 a, Vector3 b, float radius, int mask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            return Object.FindObjectsOfType<Collider>().Where(c => c.enabled && (mask & (1 << c.gameObject.layer)) != 0 && Segment(c.bounds, a, b) <= radius * radius).ToArray();
        }
        public static int OverlapCapsuleNonAlloc(Vector3 a, Vector3 b, float radius, Collider[] results, int mask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) { return Fill(OverlapCapsule(a, b, radius, mask), results); }
        static float Segment(Bounds bb, Vector3 a, Vector3 b)
        {
            float best = float.MaxValue; for (int i = 0; i <= 16; i++) best = Math.Min(best, bb.SqrDistance(Vector3.Lerp(a, b, i / 16f))); return best;
        }
        static int Fill<T>(T[] found, T[] results) { int n = Math.Min(found.Length, results.Length); Array.Copy(found, results, n); return n; }
    }

    // Legacy particles, projector, GUITexture, joints: plain holders.
    public partial class ParticleRenderer : Renderer { public float maxParticleSize { get; set; } = 0.25f; public float lengthScale { get; set; } = 2f; public float velocityScale { get; set; } }
    public partial class ParticleEmitter : Component
    {
        public bool enabled { get; set; } = true;
        public bool emit { get; set; } = true;
        public float minSize { get; set; } = 0.1f;
        public float maxSize { get; set; } = 0.1f;
        public void Emit() { }
        public void Emit(int count) { }
    }
    public partial class ParticleAnimator : Component
    {
        public Color[] colorAnimation { get; set; } = { Color.white, Color.white, Color.white, Color.white, Color.white };
        public Vector3 force { get; set; }
    }
    public partial class Projector : Behaviour
    {
        public Material material { get; set; }
        public float fieldOfView { get; set; } = 30f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 10f;
        public float nearClipPlane { get; set; } = 0.1f;
        public float farClipPlane { get; set; } = 100f;
    }
    public partial class GUITexture : Behaviour
    {
        public Texture texture { get; set; }
        public Color color { get; set; } = new Color(0.5f, 0.5f, 0.5f, 0.5f);
        public Rect pixelInset { get; set; }
        public RectOffset border { get; set; } = new RectOffset();
    }
    public partial class Joint : Component
    {
        public Vector3 anchor { get; set; }
        public Vector3 axis { get; set; } = Vector3.right;
    }
    public partial class CharacterJoint : Joint { public Vector3 swingAxis { get; set; } = Vector3.up; }

}

namespace UnityEngine.Audio
{
    public partial class AudioMixerGroup : Object { }
}
