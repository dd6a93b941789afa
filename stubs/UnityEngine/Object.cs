// Stands in for the Unity engine: object model (Object, GameObject, Component, Transform, Behaviour, MonoBehaviour),
// Unity's null rules for destroyed objects, message calls found by reflection, coroutines and Invoke.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }
    [AttributeUsage(AttributeTargets.Field)] public sealed partial class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed partial class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)] public partial class HeaderAttribute : Attribute { public readonly string header; public HeaderAttribute(string header) { this.header = header; } }
    [AttributeUsage(AttributeTargets.Field)] public partial class TooltipAttribute : Attribute { public readonly string tooltip; public TooltipAttribute(string tooltip) { this.tooltip = tooltip; } }
    [AttributeUsage(AttributeTargets.Field)] public sealed partial class RangeAttribute : Attribute { public readonly float min, max; public RangeAttribute(float min, float max) { this.min = min; this.max = max; } }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public sealed partial class RequireComponent : Attribute { public Type m_Type0; public RequireComponent(Type t) { m_Type0 = t; } }
    [AttributeUsage(AttributeTargets.Class)] public sealed partial class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed partial class ExecuteInEditMode : Attribute { }
    public partial class UnityException : Exception
    {
        public UnityException() { }
        public UnityException(string message) : base(message) { }
        public UnityException(string message, Exception inner) : base(message, inner) { }
    }

    public partial class Object
    {
        static int nextId;
        internal int id = ++nextId;
        internal bool destroyed;
        string nm = "";
        public virtual string name { get { return nm; } set { nm = value; } }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() { return id; }
        internal static bool Dead(Object o) { return ReferenceEquals(o, null) || o.destroyed; }
        public static bool operator ==(Object a, Object b) { bool an = Dead(a), bn = Dead(b); return an || bn ? an && bn : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return !Dead(o); }
        public override bool Equals(object o) { return o is Object ? this == (Object)o : o == null && destroyed; }
        public override int GetHashCode() { return id; }
        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        public static void Destroy(Object o) { Destroy(o, 0f); }
        public static void Destroy(Object o, float t) { if (!Dead(o)) Loop.destroys.Add(new KeyValuePair<Object, float>(o, Time.time + t)); }
        public static void DestroyImmediate(Object o) { Loop.Kill(o); }
        public static void DestroyImmediate(Object o, bool allowAssets) { Loop.Kill(o); }
        public static void DontDestroyOnLoad(Object o)
        {
            GameObject g = o is Component ? ((Component)o).gameObject : o as GameObject;
            if (!Dead(g)) g.transform.root.gameObject.keep = true;
        }
        public static Object[] FindObjectsOfType(Type t) { return Loop.Find(t, false).ToArray(); }
        public static Object FindObjectOfType(Type t) { return Loop.Find(t, false).FirstOrDefault(); }
        public static T[] FindObjectsOfType<T>() where T : Object { return Loop.Find(typeof(T), false).Cast<T>().ToArray(); }
        public static T FindObjectOfType<T>() where T : Object { return (T)Loop.Find(typeof(T), false).FirstOrDefault(); }
        public static Object[] FindObjectsOfTypeAll(Type t) { return Loop.Find(t, true).ToArray(); }
        public static T Instantiate<T>(T original) where T : Object { return (T)Instantiate((Object)original); }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object { return (T)Instantiate((Object)original, position, rotation); }
        public static T Instantiate<T>(T original, Transform parent) where T : Object { Object o = Instantiate((Object)original); Loop.GoOf(o).transform.SetParent(parent, false); return (T)o; }
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
        {
            Object o = Instantiate(original); Transform t = Loop.GoOf(o).transform; t.position = position; t.rotation = rotation; return o;
        }
        public static Object Instantiate(Object original)
        {
            GameObject g = original as GameObject ?? (original is Component ? ((Component)original).gameObject : null);
            if (g == null) { Object c = (Object)original.MemberwiseClone(); c.id = ++nextId; c.name = original.name + "(Clone)"; return c; }
            GameObject copy = Loop.Clone(g, null);
            copy.name = g.name + "(Clone)";
            if (original is GameObject) return copy;
            return copy.GetComponent(original.GetType());
        }
    }

    public partial class GameObject : Object
    {
        internal List<Component> comps = new List<Component>();
        internal bool self = true, keep;
        internal Transform tr;
        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name; tag = "Untagged";
            tr = (Transform)Loop.Attach(this, typeof(Transform));
            Loop.objects.Add(this);
            foreach (Type t in components) AddComponent(t);
        }
        public Transform transform { get { return tr; } }
        public GameObject gameObject { get { return this; } }
        public string tag { get; set; }
        public int layer { get; set; }
        public bool isStatic { get; set; }
        public bool activeInHierarchy { get { return self && (tr.parent == null || tr.parent.gameObject.activeInHierarchy); } }
        public bool active { get { return activeInHierarchy; } set { SetActive(value); } }
        public UnityEngine.SceneManagement.Scene scene { get { return UnityEngine.SceneManagement.SceneManager.GetActiveScene(); } }
        public void SetActiveRecursively(bool state)
        {
            if (state) SetActive(true);
            foreach (Transform k in tr.kids.ToArray()) k.gameObject.SetActiveRecursively(state);
            if (!state) SetActive(false);
        }
        public void SetActive(bool value)
        {
            if (self == value) return;
            bool was = activeInHierarchy; self = value;
            if (was != activeInHierarchy) Loop.Activation(this, !was);
        }
        public Component AddComponent(Type t) { Component c = Loop.Attach(this, t); Loop.Wake(c); return c; }
        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component GetComponent(Type t) { foreach (Component c in comps) if (!c.destroyed && t.IsInstanceOfType(c)) return c; return null; }
        public T GetComponent<T>() { object c = GetComponent(typeof(T)); return c == null ? default(T) : (T)c; }
        public Component GetComponent(string type) { foreach (Component c in comps) if (!c.destroyed && (c.GetType().Name == type || c.GetType().FullName == type)) return c; return null; }
        public Component[] GetComponents(Type t) { return comps.Where(c => !c.destroyed && t.IsInstanceOfType(c)).ToArray(); }
        public T[] GetComponents<T>() { return GetComponents(typeof(T)).Cast<T>().ToArray(); }
        public void GetComponents<T>(List<T> list) { list.Clear(); list.AddRange(GetComponents<T>()); }
        public Component[] GetComponentsInChildren(Type t, bool includeInactive = false)
        {
            List<Component> r = new List<Component>(); Loop.Collect(this, t, includeInactive, r); return r.ToArray();
        }
        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray(); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { result.Clear(); result.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public void GetComponentsInChildren<T>(List<T> result) { GetComponentsInChildren(false, result); }
        public Component GetComponentInChildren(Type t, bool includeInactive = false) { return GetComponentsInChildren(t, includeInactive).FirstOrDefault(); }
        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { object c = GetComponentInChildren(typeof(T), includeInactive); return c == null ? default(T) : (T)c; }
        public Component[] GetComponentsInParent(Type t, bool includeInactive = false)
        {
            List<Component> r = new List<Component>();
            for (Transform p = tr; p != null; p = p.parent) if (includeInactive || p.gameObject.activeInHierarchy) r.AddRange(p.gameObject.GetComponents(t));
            return r.ToArray();
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false) { return GetComponentsInParent(typeof(T), includeInactive).Cast<T>().ToArray(); }
        public Component GetComponentInParent(Type t) { return GetComponentsInParent(t).FirstOrDefault(); }
        public T GetComponentInParent<T>() { object c = GetComponentInParent(typeof(T)); return c == null ? default(T) : (T)c; }
        public void SendMessage(string method) { SendMessage(method, null, SendMessageOptions.RequireReceiver); }
        public void SendMessage(string method, object value) { SendMessage(method, value, SendMessageOptions.RequireReceiver); }
        public void SendMessage(string method, SendMessageOptions o) { SendMessage(method, null, o); }
        public void SendMessage(string method, object value, SendMessageOptions o)
        {
            bool any = false;
            foreach (Component c in comps.ToArray()) if (c is MonoBehaviour && !c.destroyed) any |= Loop.Send(c, method, value);
            if (!any && o == SendMessageOptions.RequireReceiver) Debug.LogError("SendMessage " + method + " has no receiver!");
        }
        public void BroadcastMessage(string method, object value = null, SendMessageOptions o = SendMessageOptions.RequireReceiver)
        {
            foreach (MonoBehaviour c in GetComponentsInChildren<MonoBehaviour>()) Loop.Send(c, method, value);
        }
        public void SendMessageUpwards(string method, object value = null, SendMessageOptions o = SendMessageOptions.RequireReceiver)
        {
            for (Transform p = tr; p != null; p = p.parent) p.gameObject.SendMessage(method, value, SendMessageOptions.DontRequireReceiver);
        }
        public static GameObject Find(string name)
        {
            if (name.Contains("/"))
            {
                string[] parts = name.TrimStart('/').Split(new[] { '/' }, 2);
                foreach (GameObject g in Loop.Live()) if (g.tr.parent == null && g.name == parts[0] && g.activeInHierarchy) { Transform t = g.tr.Find(parts[1]); if (t != null && t.gameObject.activeInHierarchy) return t.gameObject; }
                return null;
            }
            return Loop.Live().FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        }
    }

    public partial class Component : Object
    {
        internal GameObject go;
        internal bool awake;
        public GameObject gameObject { get { return go; } }
        public Transform transform { get { return go == null ? null : go.tr; } }
        public override string name { get { return go == null ? base.name : go.name; } set { if (go != null) go.name = value; else base.name = value; } }
        public string tag { get { return go.tag; } set { go.tag = value; } }
        public Component GetComponent(Type t) { return go.GetComponent(t); }
        public T GetComponent<T>() { return go.GetComponent<T>(); }
        public Component GetComponent(string t) { return go.GetComponent(t); }
        public Component[] GetComponents(Type t) { return go.GetComponents(t); }
        public T[] GetComponents<T>() { return go.GetComponents<T>(); }
        public void GetComponents<T>(List<T> list) { go.GetComponents(list); }
        public Component GetComponentInChildren(Type t) { return go.GetComponentInChildren(t); }
        public Component GetComponentInChildren(Type t, bool includeInactive) { return go.GetComponentInChildren(t, includeInactive); }
        public T GetComponentInChildren<T>() { return go.GetComponentInChildren<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive) { return go.GetComponentInChildren<T>(includeInactive); }
        public Component[] GetComponentsInChildren(Type t) { return go.GetComponentsInChildren(t); }
        public Component[] GetComponentsInChildren(Type t, bool includeInactive) { return go.GetComponentsInChildren(t, includeInactive); }
        public T[] GetComponentsInChildren<T>() { return go.GetComponentsInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return go.GetComponentsInChildren<T>(includeInactive); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { go.GetComponentsInChildren(includeInactive, result); }
        public void GetComponentsInChildren<T>(List<T> result) { go.GetComponentsInChildren(false, result); }
        public Component GetComponentInParent(Type t) { return go.GetComponentInParent(t); }
        public T GetComponentInParent<T>() { return go.GetComponentInParent<T>(); }
        public Component[] GetComponentsInParent(Type t, bool includeInactive = false) { return go.GetComponentsInParent(t, includeInactive); }
        public T[] GetComponentsInParent<T>(bool includeInactive = false) { return go.GetComponentsInParent<T>(includeInactive); }
        public void SendMessage(string method) { go.SendMessage(method); }
        public void SendMessage(string method, object value) { go.SendMessage(method, value); }
        public void SendMessage(string method, object value, SendMessageOptions o) { go.SendMessage(method, value, o); }
        public void SendMessage(string method, SendMessageOptions o) { go.SendMessage(method, o); }
        public void BroadcastMessage(string method, object value = null, SendMessageOptions o = SendMessageOptions.RequireReceiver) { go.BroadcastMessage(method, value, o); }
        public void SendMessageUpwards(string method, object value = null, SendMessageOptions o = SendMessageOptions.RequireReceiver) { go.SendMessageUpwards(method, value, o); }
    }

    public partial class Behaviour : Component
    {
        bool on = true;
        public bool enabled
        {
            get { return on; }
            set
            {
                if (on == value) return;
                on = value;
                if (awake && !destroyed && go != null && go.activeInHierarchy) Loop.Call(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled { get { return on && go != null && go.activeInHierarchy; } }
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal bool started;
        public bool useGUILayout { get; set; }
        public static void print(object message) { Debug.Log(message); }
        public Coroutine StartCoroutine(IEnumerator routine) { return Loop.Start(this, routine); }
        public Coroutine StartCoroutine(string method) { return StartCoroutine(method, null); }
        public Coroutine StartCoroutine(string method, object value)
        {
            MethodInfo m = Loop.Method(GetType(), method);
            if (m == null) { Debug.LogError("Coroutine '" + method + "' couldn't be started!"); return null; }
            Coroutine c = Loop.Start(this, (IEnumerator)m.Invoke(this, m.GetParameters().Length == 0 ? null : new[] { value }));
            c.method = method; return c;
        }
        public void StopCoroutine(Coroutine c) { if (c != null) c.done = true; }
        public void StopCoroutine(IEnumerator routine) { foreach (Coroutine c in Loop.routines) if (c.owner == this && c.stack.Count > 0 && c.stack[0] == routine) c.done = true; }
        public void StopCoroutine(string method) { foreach (Coroutine c in Loop.routines) if (c.owner == this && c.method == method) c.done = true; }
        public void StopAllCoroutines() { foreach (Coroutine c in Loop.routines) if (c.owner == this) c.done = true; }
        public void Invoke(string method, float time) { Loop.invokes.Add(new Loop.Inv { mb = this, method = method, at = Time.time + time, rate = -1 }); }
        public void InvokeRepeating(string method, float time, float repeatRate) { Loop.invokes.Add(new Loop.Inv { mb = this, method = method, at = Time.time + time, rate = repeatRate }); }
        public void CancelInvoke() { Loop.invokes.RemoveAll(i => i.mb == (object)this); }
        public void CancelInvoke(string method) { Loop.invokes.RemoveAll(i => i.mb == (object)this && i.method == method); }
        public bool IsInvoking() { return Loop.invokes.Any(i => i.mb == (object)this); }
        public bool IsInvoking(string method) { return Loop.invokes.Any(i => i.mb == (object)this && i.method == method); }
    }

    public partial class ScriptableObject : Object
    {
        public static ScriptableObject CreateInstance(Type t) { ScriptableObject o = (ScriptableObject)Activator.CreateInstance(t, true); Loop.assets.Add(o); Loop.Call(o, "Awake"); Loop.Call(o, "OnEnable"); return o; }
        public static T CreateInstance<T>() where T : ScriptableObject { return (T)CreateInstance(typeof(T)); }
    }

    public partial class YieldInstruction { }
    public partial class WaitForSeconds : YieldInstruction { internal float s; public WaitForSeconds(float seconds) { s = seconds; } }
    public partial class WaitForEndOfFrame : YieldInstruction { }
    public partial class WaitForFixedUpdate : YieldInstruction { }
    public abstract partial class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current { get { return null; } }
        public bool MoveNext() { return keepWaiting; }
        public void Reset() { }
    }
    public partial class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float until; public WaitForSecondsRealtime(float time) { until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting { get { return Time.realtimeSinceStartup < until; } }
    }
    public sealed partial class WaitUntil : CustomYieldInstruction
    {
        Func<bool> f; public WaitUntil(Func<bool> predicate) { f = predicate; }
        public override bool keepWaiting { get { return !f(); } }
    }
    public sealed partial class WaitWhile : CustomYieldInstruction
    {
        Func<bool> f; public WaitWhile(Func<bool> predicate) { f = predicate; }
        public override bool keepWaiting { get { return f(); } }
    }
    public partial class AsyncOperation : YieldInstruction
    {
        internal Func<bool> doneWhen;
        public bool isDone { get { return doneWhen == null || doneWhen(); } }
        public virtual float progress { get { return isDone ? 1f : 0f; } }
        public int priority { get; set; }
        public event Action<AsyncOperation> completed;
        internal void Complete() { if (completed != null) completed(this); }
    }
    public sealed partial class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal List<IEnumerator> stack = new List<IEnumerator>();
        internal object wait;
        internal float until;
        internal bool done;
        internal string method;
    }

    public partial class Transform : Component, IEnumerable
    {
        Vector3 lp, ls = Vector3.one;
        Quaternion lr = Quaternion.identity;
        Transform par;
        internal List<Transform> kids = new List<Transform>();
        public bool hasChanged { get; set; }
        public Vector3 localPosition { get { return lp; } set { lp = value; hasChanged = true; } }
        public Quaternion localRotation { get { return lr; } set { lr = value; hasChanged = true; } }
        public Vector3 localScale { get { return ls; } set { ls = value; hasChanged = true; } }
        public Vector3 localEulerAngles { get { return lr.eulerAngles; } set { localRotation = Quaternion.Euler(value); } }
        public Vector3 position
        {
            get { return par == null ? lp : par.TransformPoint(lp); }
            set { localPosition = par == null ? value : par.InverseTransformPoint(value); }
        }
        public Quaternion rotation
        {
            get { return par == null ? lr : par.rotation * lr; }
            set { localRotation = par == null ? value : Quaternion.Inverse(par.rotation) * value; }
        }
        public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }
        public Vector3 lossyScale { get { return par == null ? ls : Vector3.Scale(par.lossyScale, ls); } }
        public Vector3 forward { get { return rotation * Vector3.forward; } set { rotation = Quaternion.LookRotation(value); } }
        public Vector3 right { get { return rotation * Vector3.right; } set { rotation = Quaternion.FromToRotation(Vector3.right, value); } }
        public Vector3 up { get { return rotation * Vector3.up; } set { rotation = Quaternion.FromToRotation(Vector3.up, value); } }
        public Matrix4x4 localToWorldMatrix { get { Matrix4x4 m = Matrix4x4.TRS(lp, lr, ls); return par == null ? m : par.localToWorldMatrix * m; } }
        public Matrix4x4 worldToLocalMatrix { get { return localToWorldMatrix.inverse; } }
        public Transform parent { get { return par; } set { SetParent(value, true); } }
        public Transform root { get { Transform t = this; while (t.par != null) t = t.par; return t; } }
        public int childCount { get { return kids.Count; } }
        public Transform GetChild(int i) { return kids[i]; }
        public IEnumerator GetEnumerator() { return kids.ToList().GetEnumerator(); }
        public void SetParent(Transform p) { SetParent(p, true); }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, par)) return;
            bool was = go.activeInHierarchy;
            Vector3 wp = position, sc = lossyScale; Quaternion wr = rotation;
            if (par != null) par.kids.Remove(this);
            par = p;
            if (p != null) p.kids.Add(this);
            if (worldPositionStays) { position = wp; rotation = wr; ls = p == null ? sc : Vector3.Scale(sc, Inv(p.lossyScale)); }
            if (was != go.activeInHierarchy) Loop.Activation(go, !was);
        }
        static Vector3 Inv(Vector3 s) { return new Vector3(s.x == 0 ? 0 : 1 / s.x, s.y == 0 ? 0 : 1 / s.y, s.z == 0 ? 0 : 1 / s.z); }
        public Vector3 TransformPoint(Vector3 p) { Vector3 r = lr * Vector3.Scale(ls, p) + lp; return par == null ? r : par.TransformPoint(r); }
        public Vector3 TransformPoint(float x, float y, float z) { return TransformPoint(new Vector3(x, y, z)); }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (par != null) p = par.InverseTransformPoint(p);
            return Vector3.Scale(Inv(ls), Quaternion.Inverse(lr) * (p - lp));
        }
        public Vector3 InverseTransformPoint(float x, float y, float z) { return InverseTransformPoint(new Vector3(x, y, z)); }
        public Vector3 TransformDirection(Vector3 d) { return rotation * d; }
        public Vector3 InverseTransformDirection(Vector3 d) { return Quaternion.Inverse(rotation) * d; }
        public Vector3 TransformVector(Vector3 v) { return TransformPoint(v) - TransformPoint(Vector3.zero); }
        public Vector3 InverseTransformVector(Vector3 v) { return InverseTransformPoint(v) - InverseTransformPoint(Vector3.zero); }
        public void Translate(Vector3 d) { Translate(d, Space.Self); }
        public void Translate(float x, float y, float z) { Translate(new Vector3(x, y, z), Space.Self); }
        public void Translate(Vector3 d, Space s) { position += s == Space.Self ? TransformDirection(d) : d; }
        public void Translate(Vector3 d, Transform relativeTo) { position += relativeTo == null ? d : relativeTo.TransformDirection(d); }
        public void Rotate(Vector3 euler) { Rotate(euler, Space.Self); }
        public void Rotate(float x, float y, float z) { Rotate(new Vector3(x, y, z), Space.Self); }
        public void Rotate(Vector3 euler, Space s) { Quaternion q = Quaternion.Euler(euler); if (s == Space.Self) localRotation = lr * q; else rotation = q * rotation; }
        public void Rotate(Vector3 axis, float angle) { Rotate(axis, angle, Space.Self); }
        public void Rotate(Vector3 axis, float angle, Space s) { Quaternion q = Quaternion.AngleAxis(angle, axis); if (s == Space.Self) localRotation = lr * q; else rotation = q * rotation; }
        public void LookAt(Transform target) { LookAt(target.position, Vector3.up); }
        public void LookAt(Vector3 p) { LookAt(p, Vector3.up); }
        public void LookAt(Transform target, Vector3 worldUp) { LookAt(target.position, worldUp); }
        public void LookAt(Vector3 p, Vector3 worldUp) { Vector3 d = p - position; if (d.sqrMagnitude > 0) rotation = Quaternion.LookRotation(d, worldUp); }
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string n in path.Split('/')) { t = t.kids.FirstOrDefault(k => !k.destroyed && k.name == n); if (t == null) return null; }
            return t;
        }
        public Transform FindChild(string path) { return Find(path); }
        public bool IsChildOf(Transform p) { for (Transform t = this; t != null; t = t.par) if (t == p) return true; return false; }
        public int GetSiblingIndex() { return par == null ? Loop.Live().Where(g => g.tr.par == null).ToList().IndexOf(go) : par.kids.IndexOf(this); }
        public void SetSiblingIndex(int i) { if (par == null) return; par.kids.Remove(this); par.kids.Insert(Math.Max(0, Math.Min(i, par.kids.Count)), this); }
        public void SetAsFirstSibling() { SetSiblingIndex(0); }
        public void SetAsLastSibling() { SetSiblingIndex(int.MaxValue); }
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
    }
    public enum Space { World, Self }

    // The loop: what the engine does each frame.
    internal static class Loop
    {
        internal class Inv { public MonoBehaviour mb; public string method; public float at, rate; }
        internal static List<GameObject> objects = new List<GameObject>();
        internal static Assets assets = new Assets();
        // Textures, meshes and scriptable objects, held weakly so that unreferenced ones go.
        internal sealed class Assets : IEnumerable<Object>
        {
            List<WeakReference<Object>> list = new List<WeakReference<Object>>();
            public void Add(Object o) { lock (list) { if (list.Count > 4096) list.RemoveAll(w => { Object x; return !w.TryGetTarget(out x) || x.destroyed; }); list.Add(new WeakReference<Object>(o)); } }
            public void Remove(Object o) { lock (list) list.RemoveAll(w => { Object x; return !w.TryGetTarget(out x) || ReferenceEquals(x, o); }); }
            public void Clear() { lock (list) list.Clear(); }
            public IEnumerator<Object> GetEnumerator() { List<Object> r = new List<Object>(); lock (list) foreach (var w in list) { Object x; if (w.TryGetTarget(out x) && !x.destroyed) r.Add(x); } return r.GetEnumerator(); }
            IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        }
        internal static List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static List<KeyValuePair<Object, float>> destroys = new List<KeyValuePair<Object, float>>();
        internal static List<Coroutine> routines = new List<Coroutine>();
        internal static List<Inv> invokes = new List<Inv>();
        static Dictionary<Type, Dictionary<string, MethodInfo>> methods = new Dictionary<Type, Dictionary<string, MethodInfo>>();

        internal static IEnumerable<GameObject> Live() { return objects.Where(g => !g.destroyed).ToList(); }
        internal static GameObject GoOf(Object o) { return o as GameObject ?? ((Component)o).gameObject; }

        internal static IEnumerable<Object> Find(Type t, bool all)
        {
            List<Object> r = new List<Object>();
            foreach (GameObject g in Live())
            {
                if (!all && !g.activeInHierarchy) continue;
                if (t.IsInstanceOfType(g)) r.Add(g);
                foreach (Component c in g.comps) if (!c.destroyed && t.IsInstanceOfType(c)) r.Add(c);
            }
            foreach (Object a in assets) if (t.IsInstanceOfType(a)) r.Add(a);
            return r;
        }

        internal static void Collect(GameObject g, Type t, bool inactive, List<Component> r)
        {
            if (!inactive && !g.activeInHierarchy) return;
            r.AddRange(g.GetComponents(t));
            foreach (Transform k in g.tr.kids.ToArray()) Collect(k.gameObject, t, inactive, r);
        }

        internal static MethodInfo Method(Type t, string name) { return Method(t, name, 1); }
        internal static MethodInfo Method(Type t, string name, int args)
        {
            string n = name; name = name + "/" + args;
            Dictionary<string, MethodInfo> d;
            lock (methods) if (!methods.TryGetValue(t, out d)) methods[t] = d = new Dictionary<string, MethodInfo>();
            MethodInfo m;
            lock (d)
            {
                if (d.TryGetValue(name, out m)) return m;
                for (Type b = t; b != null && m == null && b != typeof(MonoBehaviour); b = b.BaseType)
                    m = b.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(x => x.Name == n && x.GetParameters().Length <= args && !x.IsGenericMethodDefinition).OrderBy(x => x.GetParameters().Length).FirstOrDefault();
                d[name] = m;
            }
            return m;
        }

        internal static bool Send(object target, string name, object arg) { return Send(target, name, arg, 1); }
        internal static bool Send(object target, string name, object arg, int args)
        {
            MethodInfo m = Method(target.GetType(), name, args);
            if (m == null) return false;
            try
            {
                object r = m.Invoke(target, m.GetParameters().Length == 0 ? null : new[] { arg });
                if (r is IEnumerator && target is MonoBehaviour) Start((MonoBehaviour)target, (IEnumerator)r);
            }
            catch (TargetInvocationException e) { if (e.InnerException is ExitGUIException) throw e.InnerException; Debug.LogException(e.InnerException); }
            return true;
        }
        internal static void Call(object target, string name) { Send(target, name, null, 0); }

        internal static Component Attach(GameObject g, Type t)
        {
            Component c = (Component)Activator.CreateInstance(t, true);
            c.go = g; g.comps.Add(c);
            if (c is MonoBehaviour) behaviours.Add((MonoBehaviour)c);
            return c;
        }

        internal static void Wake(Component c)
        {
            if (c.awake || c.destroyed || !c.go.activeInHierarchy) return;
            c.awake = true;
            Call(c, "Awake");
            if (c is Behaviour && ((Behaviour)c).enabled && !c.destroyed && c.go.activeInHierarchy) Call(c, "OnEnable");
        }

        internal static void Activation(GameObject g, bool on)
        {
            foreach (Component c in g.comps.ToArray())
            {
                if (c.destroyed) continue;
                if (on) { if (!c.awake) Wake(c); else if (c is Behaviour && ((Behaviour)c).enabled) Call(c, "OnEnable"); }
                else if (c.awake && c is Behaviour && ((Behaviour)c).enabled) Call(c, "OnDisable");
            }
            foreach (Transform k in g.tr.kids.ToArray()) if (k.gameObject.self) Activation(k.gameObject, on);
        }

        internal static void Kill(Object o)
        {
            if (Object.Dead(o)) return;
            GameObject g = o as GameObject;
            if (g != null)
            {
                foreach (Transform k in g.tr.kids.ToArray()) Kill(k.gameObject);
                bool act = g.activeInHierarchy;
                foreach (Component c in g.comps.ToArray()) End(c, act);
                g.destroyed = true;
                if (g.tr.parent != null && !g.tr.parent.destroyed) g.tr.parent.kids.Remove(g.tr);
                objects.Remove(g);
                return;
            }
            Component cc = o as Component;
            if (cc != null)
            {
                if (cc is Transform) { Kill(cc.go); return; }
                End(cc, cc.go.activeInHierarchy); cc.go.comps.Remove(cc); return;
            }
            o.destroyed = true; assets.Remove(o);
            if (o is ScriptableObject) Call(o, "OnDestroy");
        }

        static void End(Component c, bool active)
        {
            if (c.destroyed) return;
            if (c.awake && active && c is Behaviour && ((Behaviour)c).enabled) Call(c, "OnDisable");
            if (c.awake) Call(c, "OnDestroy");
            c.destroyed = true;
            if (c is MonoBehaviour) behaviours.Remove((MonoBehaviour)c);
        }

        internal static GameObject Clone(GameObject g, Transform parent)
        {
            GameObject n = new GameObject(g.name); n.tag = g.tag; n.layer = g.layer; n.self = g.self;
            if (parent != null) n.tr.SetParent(parent, false);
            n.tr.localPosition = g.tr.localPosition; n.tr.localRotation = g.tr.localRotation; n.tr.localScale = g.tr.localScale;
            foreach (Component c in g.comps)
            {
                if (c is Transform || c.destroyed) continue;
                Component k = Attach(n, c.GetType());
                for (Type t = c.GetType(); t != typeof(Component) && t != null; t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (t.Assembly != typeof(Loop).Assembly || t != typeof(MonoBehaviour)) f.SetValue(k, f.GetValue(c));
                k.awake = false; if (k is MonoBehaviour) ((MonoBehaviour)k).started = false;
            }
            foreach (Transform k in g.tr.kids) Clone(k.gameObject, n.tr);
            if (parent == null) foreach (Component c in n.GetComponentsInChildren<Component>(true)) Wake(c);
            return n;
        }

        internal static Coroutine Start(MonoBehaviour mb, IEnumerator e)
        {
            Coroutine c = new Coroutine { owner = mb };
            if (e == null) { c.done = true; return c; }
            c.stack.Add(e); c.fresh = Time.frameCount;
            routines.Add(c);
            Step(c);
            return c;
        }

        static bool Waiting(Coroutine c, bool endOfFrame)
        {
            object w = c.wait;
            if (w == null) return false;
            if (w is WaitForEndOfFrame) return !endOfFrame;
            if (w is WaitForSeconds) return Time.time < c.until;
            if (w is Coroutine) return !((Coroutine)w).done;
            if (w is AsyncOperation) return !((AsyncOperation)w).isDone;
            if (w is WWW) return !((WWW)w).isDone;
            if (w is CustomYieldInstruction) return ((CustomYieldInstruction)w).keepWaiting;
            return false;
        }

        internal static void Step(Coroutine c)
        {
            while (!c.done)
            {
                if (Object.Dead(c.owner) || !c.owner.go.activeInHierarchy) { c.done = true; break; }
                IEnumerator e = c.stack[c.stack.Count - 1];
                bool more;
                try { more = e.MoveNext(); }
                catch (Exception x) { Debug.LogException(x); c.done = true; break; }
                if (!more) { c.stack.RemoveAt(c.stack.Count - 1); if (c.stack.Count == 0) c.done = true; continue; }
                object y = e.Current;
                if (y is IEnumerator && !(y is CustomYieldInstruction)) { c.stack.Add((IEnumerator)y); continue; }
                c.wait = y;
                if (y is WaitForSeconds) c.until = Time.time + ((WaitForSeconds)y).s;
                break;
            }
        }

        internal static void RunRoutines(bool endOfFrame)
        {
            foreach (Coroutine c in routines.ToArray())
            {
                if (c.done) continue;
                if (endOfFrame != c.wait is WaitForEndOfFrame) continue;
                if (c.fresh == Time.frameCount && !endOfFrame) continue;
                if (!Waiting(c, endOfFrame)) { c.wait = null; c.fresh = Time.frameCount; Step(c); }
            }
            routines.RemoveAll(c => c.done);
        }

        internal static void Each(string message, Func<MonoBehaviour, bool> when)
        {
            foreach (MonoBehaviour b in behaviours.ToArray())
                if (!b.destroyed && b.awake && b.enabled && b.go.activeInHierarchy && when(b)) Call(b, message);
        }

        internal static void Starts()
        {
            for (int pass = 0; pass < 8; pass++)
            {
                MonoBehaviour[] todo = behaviours.Where(b => !b.started && !b.destroyed && b.awake && b.enabled && b.go.activeInHierarchy).ToArray();
                if (todo.Length == 0) break;
                foreach (MonoBehaviour b in todo) { if (b.started || b.destroyed) continue; b.started = true; Call(b, "Start"); }
            }
        }

        internal static void RunInvokes()
        {
            foreach (Inv i in invokes.ToArray())
            {
                if (Object.Dead(i.mb)) { invokes.Remove(i); continue; }
                if (Time.time < i.at) continue;
                if (i.rate > 0) i.at += i.rate; else invokes.Remove(i);
                if (!Send(i.mb, i.method, null, 0)) Debug.LogError("Trying to Invoke method: " + i.mb.GetType().Name + "." + i.method + " couldn't be called.");
            }
        }

        internal static void RunDestroys()
        {
            foreach (KeyValuePair<Object, float> d in destroys.ToArray())
                if (d.Value <= Time.time) { destroys.Remove(d); Kill(d.Key); }
        }
    }
    public sealed partial class Coroutine { internal int fresh = -1; }
}
