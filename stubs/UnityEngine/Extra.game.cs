// Stands in for the Unity engine: pieces the game assembly's files use that the engine stand-in lacks (legacy
// particles, projector, GUI texture, text asset, text editor state, character joint, scene equality, a few
// physics and component overloads, camera copy).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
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

    public partial class Camera
    {
        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane; depth = other.depth;
            orthographic = other.orthographic; orthographicSize = other.orthographicSize; cullingMask = other.cullingMask;
            backgroundColor = other.backgroundColor; clearFlags = other.clearFlags; rect = other.rect; targetTexture = other.targetTexture;
            transform.position = other.transform.position; transform.rotation = other.transform.rotation;
        }
    }

    public partial class GameObject
    {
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

    public static partial class Physics
    {
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction q) { return RaycastAll(new Ray(origin, direction), maxDistance, mask, q); }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int mask, QueryTriggerInteraction q) { return Raycast(new Ray(origin, direction), out hit, maxDistance, mask, q); }
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance) { return SphereCastAll(new Ray(origin, direction), radius, maxDistance); }
    }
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
