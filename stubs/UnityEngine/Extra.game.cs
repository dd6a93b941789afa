// Stands in for the Unity engine: the pieces the game assembly's files use that the engine stand-in does not
// have yet (exception type, serialization attributes, async resource loads, property blocks, sky boxes,
// controller hits, quality levels, asset bundles, streaming download handlers, probe and shadow modes).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class UnityException : Exception
    {
        public UnityException() { }
        public UnityException(string message) : base(message) { }
        public UnityException(string message, Exception inner) : base(message, inner) { }
    }

    [AttributeUsage(AttributeTargets.Field)] public partial class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)] public partial class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Field)] public partial class SerializeField : Attribute { }

    public enum AnimationPlayMode { Stop, Queue, Mix }
    public enum QualityLevel { Fastest, Fast, Simple, Good, Beautiful, Fantastic }

    public partial class ResourceRequest : AsyncOperation
    {
        public Object asset { get; internal set; }
    }

    public static partial class Resources
    {
        public static ResourceRequest LoadAsync(string path)
        {
            ResourceRequest r = new ResourceRequest();
            r.asset = Load(path);
            return r;
        }
    }

    public sealed partial class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void SetTexture(string name, Texture value) { values[name] = value; }
        public void SetTexture(int id, Texture value) { values["#" + id] = value; }
        public void Clear() { values.Clear(); }
    }

    public partial class Renderer
    {
        MaterialPropertyBlock block;
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.values.Clear();
            if (block != null) foreach (KeyValuePair<string, object> kv in block.values) dest.values[kv.Key] = kv.Value;
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            block = new MaterialPropertyBlock();
            if (properties != null) foreach (KeyValuePair<string, object> kv in properties.values) block.values[kv.Key] = kv.Value;
        }
        public Rendering.LightProbeUsage lightProbeUsage { get; set; }
    }

    public partial class Skybox : Behaviour
    {
        public Material material { get; set; }
    }

    public partial class ControllerColliderHit
    {
        public CharacterController controller { get; internal set; }
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public Vector3 moveDirection { get; internal set; }
    }

    public partial class AssetBundle : Object
    {
        readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();
        public static AssetBundle LoadFromMemory(byte[] binary) { return binary == null ? null : new AssetBundle(); }
        public string[] GetAllAssetNames() { return new List<string>(assets.Keys).ToArray(); }
        public Object LoadAsset(string name) { Object o; return assets.TryGetValue(name, out o) ? o : null; }
        public void Unload(bool unloadAllLoadedObjects) { assets.Clear(); }
    }

    public enum ShadowProjection { CloseFit, StableFit }
    public enum AnisotropicFiltering { Disable, Enable, ForceEnable }
    public enum BlendWeights { OneBone = 1, TwoBones = 2, FourBones = 4 }
    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit = 0, Forward = 1, DeferredLighting = 2, DeferredShading = 3 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }
    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }

    public static partial class QualitySettings
    {
        public static int pixelLightCount { get; set; } = 4;
        public static ShadowProjection shadowProjection { get; set; } = ShadowProjection.StableFit;
        public static int shadowCascades { get; set; } = 4;
        public static float shadowDistance { get; set; } = 150f;
        public static int masterTextureLimit { get; set; }
        public static AnisotropicFiltering anisotropicFiltering { get; set; } = AnisotropicFiltering.Enable;
        public static float lodBias { get; set; } = 1f;
        public static int maximumLODLevel { get; set; }
        public static int particleRaycastBudget { get; set; } = 4096;
        public static bool softVegetation { get; set; } = true;
        public static int maxQueuedFrames { get; set; } = 2;
        public static int vSyncCount { get; set; } = 1;
        public static int antiAliasing { get; set; }
        public static BlendWeights blendWeights { get; set; } = BlendWeights.FourBones;
        public static ColorSpace desiredColorSpace { get { return ColorSpace.Gamma; } }
        public static ColorSpace activeColorSpace { get { return ColorSpace.Gamma; } }
        static int level = 3;
        public static int GetQualityLevel() { return level; }
        public static void SetQualityLevel(int index) { level = index; }
    }

    public static partial class RenderSettings
    {
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static float fogDensity { get; set; } = 0.01f;
        public static Color fogColor { get; set; }
        public static Material skybox { get; set; }
    }

    public partial class LightProbes : Object { public int count { get { return 0; } } }
    public static partial class LightmapSettings { public static LightProbes lightProbes { get; set; } }

    public static partial class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static void DrawCube(Vector3 center, Vector3 size) { }
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
    }

    public static partial class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) { Texture2D s = source as Texture2D; if (dest != null && s != null) { dest.width = s.width; dest.height = s.height; } }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows, Transform probeAnchor, bool useLightProbes) { }
    }

    public static partial class ColorUtility
    {
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = Color.white;
            if (string.IsNullOrEmpty(htmlString) || htmlString[0] != '#') return false;
            string h = htmlString.Substring(1);
            if (h.Length != 6 && h.Length != 8) return false;
            uint v;
            if (!uint.TryParse(h, System.Globalization.NumberStyles.HexNumber, null, out v)) return false;
            if (h.Length == 6) v = v << 8 | 0xFF;
            color = new Color((v >> 24 & 0xFF) / 255f, (v >> 16 & 0xFF) / 255f, (v >> 8 & 0xFF) / 255f, (v & 0xFF) / 255f);
            return true;
        }
    }

    public partial class TextAsset : Object
    {
        readonly byte[] raw;
        public TextAsset() { raw = new byte[0]; }
        public TextAsset(string text) { raw = System.Text.Encoding.UTF8.GetBytes(text ?? ""); }
        public string text { get { return System.Text.Encoding.UTF8.GetString(raw); } }
        public byte[] bytes { get { return raw; } }
    }

    public partial class TextEditor
    {
        public string text = "";
        public int cursorIndex, selectIndex, controlID;
        public void MoveTextEnd() { cursorIndex = selectIndex = text == null ? 0 : text.Length; }
    }

    public partial class GUITexture : Behaviour { public Texture texture { get; set; } public Color color { get; set; } public Rect pixelInset { get; set; } }
    public partial class Projector : Behaviour { public Material material { get; set; } public float fieldOfView { get; set; } = 60f; public bool orthographic { get; set; } }
    public partial class ParticleRenderer : Renderer { public float maxParticleSize { get; set; } = 0.25f; }
    public partial class ParticleEmitter : Component { public bool emit { get; set; } = true; public float minSize { get; set; } = 0.1f; public float maxSize { get; set; } = 0.1f; }
    public partial class ParticleAnimator : Component { public Color[] colorAnimation { get; set; } = new Color[5]; }
    public partial class CharacterJoint : Component { }
    public partial struct BoneWeight { public int boneIndex0, boneIndex1, boneIndex2, boneIndex3; public float weight0, weight1, weight2, weight3; }

    public partial class Mesh
    {
        public Color32[] colors32 { get; set; }
        public BoneWeight[] boneWeights { get; set; }
    }

    public partial class SkinnedMeshRenderer
    {
        public void BakeMesh(Mesh mesh)
        {
            Mesh s = sharedMesh;
            if (mesh == null || s == null) return;
            mesh.vertices = s.vertices; mesh.normals = s.normals; mesh.uv = s.uv; mesh.triangles = s.triangles; mesh.boneWeights = s.boneWeights;
        }
    }

    public partial class Rigidbody
    {
        public float maxAngularVelocity { get; set; } = 7f;
        public Vector3 worldCenterOfMass { get { return transform.TransformPoint(centerOfMass); } }
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode) { AddForce(force, mode); }
    }

    public partial class RenderTexture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat f, RenderTextureReadWrite rw) : this(width, height, depth) { }
        public static RenderTexture GetTemporary(int w, int h, int depth, RenderTextureFormat f, RenderTextureReadWrite rw) { return new RenderTexture(w, h, depth); }
        public bool IsCreated() { return true; }
    }

    public partial class Camera
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;
        public static CameraCallback onPreRender;
        public static CameraCallback onPostRender;
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        public static int GetAllCameras(Camera[] cameras)
        {
            Camera[] all = allCameras;
            int n = Math.Min(all.Length, cameras.Length);
            Array.Copy(all, cameras, n);
            return n;
        }
        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane; depth = other.depth;
            orthographic = other.orthographic; orthographicSize = other.orthographicSize; cullingMask = other.cullingMask;
            backgroundColor = other.backgroundColor; clearFlags = other.clearFlags; rect = other.rect; targetTexture = other.targetTexture;
            renderingPath = other.renderingPath;
            transform.position = other.transform.position; transform.rotation = other.transform.rotation;
        }
    }

    public partial class AudioSource
    {
        readonly Dictionary<AudioSourceCurveType, AnimationCurve> curves = new Dictionary<AudioSourceCurveType, AnimationCurve>();
        public float spread { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) { curves[type] = curve; }
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) { AnimationCurve c; return curves.TryGetValue(type, out c) ? c : null; }
    }

    public partial class GameObject
    {
        public void SetActiveRecursively(bool state) { SetActive(state); }
        public SceneManagement.Scene scene { get { return SceneManagement.SceneManager.GetActiveScene(); } }
    }

    public partial class Component
    {
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { result.Clear(); result.AddRange(GetComponentsInChildren<T>(includeInactive)); }
    }

    public partial class Animation
    {
        public bool Play(string animation, AnimationPlayMode mode) { return Play(animation); }
    }

    public static partial class Time
    {
        public static bool inFixedTimeStep { get; internal set; }
    }

    public static partial class SystemInfo
    {
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get { return Rendering.GraphicsDeviceType.Null; } }
        public static bool graphicsMultiThreaded { get { return false; } }
    }

    public static partial class Application
    {
        static LogCallback registered;
        public static void RegisterLogCallback(LogCallback handler)
        {
            if (registered != null) logMessageReceived -= registered;
            registered = handler;
            if (handler != null) logMessageReceived += handler;
        }

        // Nothing is rendered: the file gets the screen's size in the clear colour.
        public static void CaptureScreenshot(string filename) { CaptureScreenshot(filename, 1); }
        public static void CaptureScreenshot(string filename, int superSize)
        {
            Texture2D shot = new Texture2D(Math.Max(1, Screen.width), Math.Max(1, Screen.height));
            System.IO.File.WriteAllBytes(System.IO.Path.Combine(dataPath, filename), shot.EncodeToPNG());
        }
    }

    public static partial class Resources
    {
        public static Object GetBuiltinResource(Type type, string path) { return type == typeof(Font) ? new Font(path) : null; }
        public static T GetBuiltinResource<T>(string path) where T : Object { return GetBuiltinResource(typeof(T), path) as T; }
    }

    public static partial class Physics
    {
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction q) { return RaycastAll(new Ray(origin, direction), maxDistance, mask, q); }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int mask, QueryTriggerInteraction q) { return Raycast(new Ray(origin, direction), out hit, maxDistance, mask, q); }
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance) { return RaycastAll(new Ray(origin, direction), maxDistance, DefaultRaycastLayers); }
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int mask)
        {
            Collider[] found = OverlapSphere(position, radius, mask);
            int n = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, n);
            return n;
        }
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int mask, QueryTriggerInteraction q)
        {
            List<Collider> found = new List<Collider>();
            Vector3 axis = point1 - point0;
            float len = axis.magnitude;
            for (float d = 0f; ; d += radius)
            {
                foreach (Collider c in OverlapSphere(point0 + (len > 0f ? axis / len * Math.Min(d, len) : Vector3.zero), radius, mask))
                    if (!found.Contains(c) && !(c.isTrigger && q == QueryTriggerInteraction.Ignore)) found.Add(c);
                if (d >= len) break;
            }
            int n = Math.Min(found.Count, results.Length);
            found.CopyTo(0, results, 0, n);
            return n;
        }
    }
}

namespace UnityEngine.Audio
{
    public partial class AudioMixerGroup : Object { }
}

namespace UnityEngine.SceneManagement
{
    public partial struct Scene
    {
        public static bool operator ==(Scene a, Scene b) { return a.n == b.n; }
        public static bool operator !=(Scene a, Scene b) { return a.n != b.n; }
        public override bool Equals(object other) { return other is Scene && ((Scene)other).n == n; }
        public override int GetHashCode() { return n == null ? 0 : n.GetHashCode(); }
    }
}

namespace UnityEngine.Rendering
{
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2 }
    public enum GraphicsDeviceType { Null = 4 }
}

namespace UnityEngine.UI
{
    public partial class Text : Behaviour { public string text { get; set; } }
}

namespace UnityEngine.EventSystems
{
    public partial class EventSystem : Behaviour
    {
        public static EventSystem current { get; set; }
    }
}

namespace UnityEngine.Networking
{
    public partial class DownloadHandlerScript : DownloadHandler
    {
        readonly byte[] chunk;
        public DownloadHandlerScript() { }
        public DownloadHandlerScript(byte[] preallocatedBuffer) { chunk = preallocatedBuffer; }
        protected virtual void ReceiveContentLength(int contentLength) { }
        protected virtual bool ReceiveData(byte[] data, int dataLength) { return true; }
        protected virtual float GetProgress() { return 0f; }
        protected virtual void CompleteContent() { }

        internal override void Received(byte[] b)
        {
            ReceiveContentLength(b == null ? 0 : b.Length);
            if (b != null)
            {
                int size = chunk != null && chunk.Length > 0 ? chunk.Length : b.Length;
                for (int at = 0; at < b.Length; at += size)
                {
                    int n = Math.Min(size, b.Length - at);
                    byte[] part = chunk != null && chunk.Length > 0 ? chunk : new byte[n];
                    Array.Copy(b, at, part, 0, n);
                    if (!ReceiveData(part, n)) break;
                }
            }
            CompleteContent();
            fin = true;
        }
    }
}
