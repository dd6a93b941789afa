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
}

namespace UnityEngine.Rendering
{
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2 }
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
