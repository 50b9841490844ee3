// Stand-in for the Unity engine's object model (UnityEngine): objects, game objects, components,
// transforms, behaviours and the frame clock. The host drives the frames; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's object model in memory: every Object joins a shared live list when
    /// constructed and leaves it when destroyed, and the Find calls search that list. Game objects
    /// own their components and a transform tree whose world values are recomputed from parent
    /// matrices on each read. The host moves the clock on by calling Time.Step each frame.
    /// </summary>
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        private static int s_nextId;
        internal static readonly List<Object> Live = new List<Object>();
        private readonly int _id = System.Threading.Interlocked.Increment(ref s_nextId);
        internal bool Destroyed;
        public Object() { lock (Live) Live.Add(this); }
        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;
        public static void Destroy(Object o) { if (o != null) o.DestroyNow(); }
        /// <summary>
        /// The delay is ignored, so the object is destroyed at once; Unity destroys it after t
        /// seconds, and even with no delay only at the end of the frame.
        /// </summary>
        public static void Destroy(Object o, float t) => Destroy(o);
        public static void DestroyImmediate(Object o) => Destroy(o);
        /// <summary>
        /// Does nothing here; Unity keeps the object alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }
        internal virtual void DestroyNow() { Destroyed = true; lock (Live) Live.Remove(this); }
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
        /// <summary>
        /// The sort mode is ignored, so InstanceID does not order the results by instance ID as it
        /// does in Unity.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sort) where T : Object
        {
            lock (Live) return Live.OfType<T>().Where(o => !(o is Component c) || c.gameObject.activeInHierarchy).ToArray();
        }
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sort) where T : Object
        {
            if (inactive == FindObjectsInactive.Exclude) return FindObjectsByType<T>(sort);
            lock (Live) return Live.OfType<T>().ToArray();
        }
        /// <summary>
        /// Returns the original itself rather than a clone as Unity does, so changes to the "copy"
        /// change the original.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => original;
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.Destroyed, bn = b is null || b.Destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.Destroyed;
        public override bool Equals(object o) => o is Object u && this == u;
        public override int GetHashCode() => _id;
        public override string ToString() => name;
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private bool _active = true;
        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            foreach (Type t in components) AddComponent(t);
        }
        public Transform transform { get; }
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => _active = value;
        private void Attach(Component c) { c.gameObject = this; _components.Add(c); }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            Attach(c);
            (c as MonoBehaviour)?.Created();
            return c;
        }
        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type t) => _components.FirstOrDefault(t.IsInstanceOfType);
        public bool TryGetComponent<T>(out T c) { c = GetComponent<T>(); return c != null; }
        public T[] GetComponents<T>() => _components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { result.Clear(); Collect(transform, includeInactive, result); }
        public void GetComponentsInChildren<T>(List<T> result) => GetComponentsInChildren(false, result);
        private static void Collect<T>(Transform t, bool inactive, List<T> found)
        {
            if (!inactive && !t.gameObject.activeSelf) return;
            found.AddRange(t.gameObject._components.OfType<T>());
            foreach (Transform child in t.Children) Collect(child, inactive, found);
        }
        internal IEnumerable<Component> Components => _components;
        public static GameObject Find(string name)
        {
            lock (Live) return Live.OfType<GameObject>().FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        }
        internal override void DestroyNow()
        {
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component c in _components.ToArray()) c.DestroyNow();
            transform.SetParent(null);
            base.DestroyNow();
        }
        internal void Remove(Component c) => _components.Remove(c);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject?.name ?? base.name; set { if (gameObject != null) gameObject.name = value; else base.name = value; } }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public bool CompareTag(string t) => gameObject.tag == t;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T c) => gameObject.TryGetComponent(out c);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => gameObject.GetComponentsInChildren(includeInactive, result);
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent) { T c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        internal override void DestroyNow() { gameObject?.Remove(this); base.DestroyNow(); }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    /// <summary>A behaviour; the host calls its frame methods.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal virtual void Created() { }
        public Coroutine StartCoroutine(System.Collections.IEnumerator routine)
        {
            // Runs the whole routine inside this call and steps straight past every yield; Unity
            // resumes a coroutine frame by frame.
            while (routine.MoveNext()) { }
            return new Coroutine();
        }
        public void StopAllCoroutines() { }
    }

    public sealed class Coroutine { }

    public class Transform : Component, System.Collections.IEnumerable
    {
        private readonly List<Transform> _children = new List<Transform>();
        private Transform _parent;
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;
        internal IReadOnlyList<Transform> Children => _children;
        public Transform parent { get => _parent; set => SetParent(value); }
        public int childCount => _children.Count;
        public Transform GetChild(int i) => _children[i];
        public Transform root => _parent == null ? this : _parent.root;
        public bool IsChildOf(Transform p) => this == p || (_parent != null && _parent.IsChildOf(p));
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Matrix4x4 world = localToWorldMatrix;
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; localScale = p == null ? scale : Div(scale, p.lossyScale); }
        }
        private static Vector3 Div(Vector3 a, Vector3 b) => new Vector3(a.x / b.x, a.y / b.y, a.z / b.z);
        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }
        public Vector3 localEulerAngles { get => _localRotation.eulerAngles; set => _localRotation = Quaternion.Euler(value); }
        public Matrix4x4 localToWorldMatrix =>
            (_parent == null ? Matrix4x4.identity : _parent.localToWorldMatrix) * Matrix4x4.TRS(_localPosition, _localRotation, _localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 position
        {
            get => _parent == null ? _localPosition : _parent.localToWorldMatrix.MultiplyPoint3x4(_localPosition);
            set => _localPosition = _parent == null ? value : _parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }
        public Quaternion rotation
        {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void LookAt(Vector3 target, Vector3 worldUp) => rotation = Quaternion.LookRotation(target - position, worldUp);
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        /// <summary>
        /// Matches direct children by name only; Unity also accepts a slash-separated path to
        /// deeper descendants.
        /// </summary>
        public Transform Find(string n) => _children.FirstOrDefault(c => c.name == n);
        public System.Collections.IEnumerator GetEnumerator() => _children.ToList().GetEnumerator();
    }

    /// <summary>Colliders keep only their shapes: the stand-in runs no physics.</summary>
    public class Collider : Component { public bool enabled { get; set; } = true; public bool isTrigger { get; set; } }
    public class BoxCollider : Collider { public Vector3 center { get; set; } public Vector3 size { get; set; } = Vector3.one; }
    public class SphereCollider : Collider { public Vector3 center { get; set; } public float radius { get; set; } = 0.5f; }
    public class CapsuleCollider : Collider { public Vector3 center { get; set; } public float radius { get; set; } = 0.5f; public float height { get; set; } = 2f; public int direction { get; set; } = 1; }
    public class MeshCollider : Collider { public Mesh sharedMesh { get; set; } }
    public class Rigidbody : Component { }
    public class CanvasGroup : Behaviour { public float alpha { get; set; } = 1f; }

    public static class Time
    {
        /// <summary>Set by the host at each frame.</summary>
        public static int frameCount { get; set; }
        public static float deltaTime { get; set; } = 1f / 60f;
        public static float unscaledDeltaTime => deltaTime;
        public static float time { get; set; }
        public static float unscaledTime => time;
        public static float realtimeSinceStartup => (float)s_clock.Elapsed.TotalSeconds;
        private static readonly System.Diagnostics.Stopwatch s_clock = System.Diagnostics.Stopwatch.StartNew();
        /// <summary>Moves the clock on by one frame.</summary>
        public static void Step(float dt) { frameCount++; deltaTime = dt; time += dt; }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        public static event Action<LogType, string> Logged;
        /// <summary>
        /// Nothing is printed: messages reach only handlers of the Logged event, whereas Unity
        /// writes them to its console.
        /// </summary>
        public static void Log(object m) => Logged?.Invoke(LogType.Log, m?.ToString());
        public static void LogWarning(object m) => Logged?.Invoke(LogType.Warning, m?.ToString());
        public static void LogError(object m) => Logged?.Invoke(LogType.Error, m?.ToString());
        public static void LogException(Exception e) => Logged?.Invoke(LogType.Exception, e.ToString());
    }

    public enum RuntimePlatform { WindowsPlayer = 2, OSXPlayer = 1, LinuxPlayer = 13, WindowsServer = 46, LinuxServer = 45 }

    public static class Application
    {
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.WindowsPlayer;
        public static event Action quitting;
        public static bool isBatchMode { get; set; }
        public static string version => "stand-in";
        public static void Quit() => quitting?.Invoke();
    }

    public struct Resolution
    {
        public int width, height;
        public int refreshRate;
        public RefreshRate refreshRateRatio;
    }

    public struct RefreshRate
    {
        public uint numerator, denominator;
        public double value => denominator == 0 ? 0 : (double)numerator / denominator;
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        /// <summary>
        /// The refresh rate is always 60 Hz here; Unity reports the display's actual rate.
        /// </summary>
        public static Resolution currentResolution => new Resolution { width = width, height = height, refreshRate = 60, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } };
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum)]
    public sealed class SerializableAttribute : Attribute { }
}
