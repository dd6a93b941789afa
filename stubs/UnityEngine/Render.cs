// Stands in for the Unity engine: rendering settings and calls (QualitySettings, RenderSettings, GL, Graphics, Gizmos,
// MaterialPropertyBlock, Skybox, ColorUtility) and the namespaces UnityEngine.Rendering/UI/EventSystems. Nothing is drawn;
// settings are held as plain values.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum QualityLevel { Fastest, Fast, Simple, Good, Beautiful, Fantastic }
    public enum ShadowProjection { CloseFit, StableFit }
    public enum AnisotropicFiltering { Disable, Enable, ForceEnable }
    public enum BlendWeights { OneBone = 1, TwoBones = 2, FourBones = 4 }
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }
    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit = 0, Forward = 1, DeferredLighting = 2, DeferredShading = 3 }
    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public static partial class QualitySettings
    {
        static int level = 5;
        public static string[] names { get { return Enum.GetNames(typeof(QualityLevel)); } }
        public static int GetQualityLevel() { return level; }
        public static int pixelLightCount { get; set; } = 4;
        public static ShadowProjection shadowProjection { get; set; } = ShadowProjection.StableFit;
        public static int shadowCascades { get; set; } = 4;
        public static float shadowDistance { get; set; } = 150f;
        public static bool softVegetation { get; set; } = true;
        public static AnisotropicFiltering anisotropicFiltering { get; set; } = AnisotropicFiltering.Enable;
        public static int antiAliasing { get; set; }
        public static BlendWeights blendWeights { get; set; } = BlendWeights.FourBones;
        public static int vSyncCount { get; set; } = 1;
        public static float lodBias { get; set; } = 2f;
        public static int maximumLODLevel { get; set; }
        public static int particleRaycastBudget { get; set; } = 4096;
        public static int maxQueuedFrames { get; set; } = 2;
        public static int masterTextureLimit { get; set; }
        public static ColorSpace desiredColorSpace { get { return ColorSpace.Gamma; } }
        public static ColorSpace activeColorSpace { get { return ColorSpace.Gamma; } }
    }

    public static partial class RenderSettings
    {
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static float fogDensity { get; set; } = 0.01f;
        public static Material skybox { get; set; }
    }
    public sealed partial class LightProbes : Object { public int count { get { return 0; } } public Vector3[] positions { get { return new Vector3[0]; } } }
    public static partial class LightmapSettings { public static LightProbes lightProbes { get; set; } }

    public sealed partial class MaterialPropertyBlock
    {
        Dictionary<string, object> p = new Dictionary<string, object>();
        public void Clear() { p.Clear(); }
        T Get<T>(string n) { object v; return p.TryGetValue(n, out v) && v is T ? (T)v : default(T); }
        public void SetTexture(string n, Texture t) { p[n] = t; }
        public void SetTexture(int id, Texture t) { p[id.ToString()] = t; }
        public Texture GetTexture(string n) { return Get<Texture>(n); }
        public void SetColor(string n, Color c) { p[n] = c; }
        public void SetColor(int id, Color c) { p[id.ToString()] = c; }
        public Color GetColor(string n) { return Get<Color>(n); }
        public void SetFloat(string n, float f) { p[n] = f; }
        public void SetFloat(int id, float f) { p[id.ToString()] = f; }
        public float GetFloat(string n) { return Get<float>(n); }
        internal MaterialPropertyBlock Copy() { return new MaterialPropertyBlock { p = new Dictionary<string, object>(p) }; }
        internal void From(MaterialPropertyBlock o) { p = o == null ? new Dictionary<string, object>() : new Dictionary<string, object>(o.p); }
    }

    public partial class Renderer
    {
        MaterialPropertyBlock block;
        public void SetPropertyBlock(MaterialPropertyBlock b) { block = b == null ? null : b.Copy(); }
        public void GetPropertyBlock(MaterialPropertyBlock dest) { dest.From(block); }
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public Transform probeAnchor { get; set; }
    }

    public partial class Skybox : Behaviour { public Material material { get; set; } }

    public static partial class GL
    {
        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void LoadPixelMatrix() { }
        public static void LoadPixelMatrix(float left, float right, float bottom, float top) { }
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Color(Color c) { }
        public static void Clear(bool clearDepth, bool clearColor, Color background) { }
        public static void Flush() { }
    }

    public static partial class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) { if (dest != null) dest.shown = source is RenderTexture ? ((RenderTexture)source).shown : source as Texture2D; }
        public static void Blit(Texture source, RenderTexture dest, Material mat) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass) { }
        public static void Blit(Texture source, Material mat) { }
        public static void DrawTexture(Rect r, Texture t) { }
        public static void DrawTexture(Rect r, Texture t, Material mat) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 m, Material mat, int layer) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 m, Material mat, int layer, Camera camera) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 m, Material mat, int layer, Camera camera, int submesh) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 m, Material mat, int layer, Camera camera, int submesh, MaterialPropertyBlock props) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 m, Material mat, int layer, Camera camera, int submesh, MaterialPropertyBlock props, ShadowCastingMode cast, bool receiveShadows, Transform probeAnchor, bool useLightProbes) { }
        public static void DrawMesh(Mesh mesh, Vector3 p, Quaternion r, Material mat, int layer) { }
    }

    public static partial class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static void DrawCube(Vector3 c, Vector3 s) { }
        public static void DrawWireCube(Vector3 c, Vector3 s) { }
        public static void DrawLine(Vector3 a, Vector3 b) { }
        public static void DrawIcon(Vector3 c, string name) { }
        public static void DrawIcon(Vector3 c, string name, bool allowScaling) { }
    }

    public static partial class ColorUtility
    {
        public static bool TryParseHtmlString(string s, out Color c)
        {
            c = Color.black;
            if (string.IsNullOrEmpty(s)) return false;
            if (s[0] != '#')
            {
                switch (s.ToLowerInvariant())
                {
                    case "red": c = Color.red; return true; case "green": c = Color.green; return true; case "blue": c = Color.blue; return true;
                    case "white": c = Color.white; return true; case "black": c = Color.black; return true; case "yellow": c = Color.yellow; return true;
                    case "cyan": c = Color.cyan; return true; case "magenta": c = Color.magenta; return true; case "grey": case "gray": c = Color.gray; return true;
                    case "clear": c = Color.clear; return true; default: return false;
                }
            }
            string h = s.Substring(1); uint v;
            if (h.Length == 3 || h.Length == 4) { string x = ""; foreach (char ch in h) x += new string(ch, 2); h = x; }
            if (h.Length != 6 && h.Length != 8 || !uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v)) return false;
            if (h.Length == 6) v = v << 8 | 0xFF;
            c = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum GraphicsDeviceType { OpenGL2 = 0, Direct3D9 = 1, Direct3D11 = 2, Null = 4, OpenGLES2 = 8, OpenGLES3 = 11, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21, Metal = 16 }
}

namespace UnityEngine.UI
{
    public abstract partial class Graphic : Behaviour { public Color color { get; set; } = Color.white; }
}

namespace UnityEngine.EventSystems
{
    public partial class EventSystem : Behaviour { public static EventSystem current { get; set; } public bool IsPointerOverGameObject() { return false; } }
}
