// Stand-in for the engine's object model (UnityEngine.Object, GameObject, Component, Transform,
// behaviours): plain C# written from how the plug-in calls it. Not the engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        static int nextInstanceId;
        internal bool destroyed;
        int instanceId = System.Threading.Interlocked.Increment(ref nextInstanceId);
        string objectName = "";

        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => instanceId;
        public override string ToString() => name + " (" + GetType().Name + ")";
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsDead(this);
        public override int GetHashCode() => instanceId;

        static bool IsDead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        // The engine's rule: a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aDead = IsDead(a), bDead = IsDead(b);
            return aDead || bDead ? aDead && bDead : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsDead(o);

        internal virtual void MarkDestroyed() => destroyed = true;

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        /// <summary>
        /// The delay t is ignored and the object is marked destroyed at once, whereas Unity
        /// destroys it after t seconds and never before the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj, float t)
        {
            if (IsDead(obj)) return;
            // Throws here; Unity instead logs an error and leaves the Transform in place.
            if (obj is Transform) throw new InvalidOperationException("Can't destroy Transform component.");
            obj.MarkDestroyed();
        }
        /// <summary>Kept objects survive the host's scene unload (leaving a game).</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // Marks the root of a child's hierarchy as kept; Unity applies this only to root
            // objects and only warns for a child.
            if (go != null) go.transform.root.gameObject.keptOnLoad = true;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = (T)Cloner.Clone(original);
            Transform t = copy is GameObject go ? go.transform : (copy as Component)?.transform;
            if (t != null) { t.position = position; t.rotation = rotation; }
            return copy;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType(typeof(T), includeInactive).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type, bool includeInactive)
        {
            if (typeof(ScriptableObject).IsAssignableFrom(type)) return Resources.FindObjectsOfTypeAll(type);
            return SceneRegistry.Objects(includeInactive).SelectMany(go => type.IsAssignableFrom(typeof(GameObject)) ? new Object[] { go } : go.components.Where(c => !c.destroyed && type.IsInstanceOfType(c)).Cast<Object>()).ToArray();
        }
    }

    public class ScriptableObject : Object
    {
        public ScriptableObject() { Resources.Register(this); }
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    /// <summary>Every live GameObject; assets (prefabs) are kept apart from the scene.</summary>
    internal static class SceneRegistry
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal static bool MakingAssets;
        /// <summary>Destroys every scene object that was not kept, as loading another scene does.</summary>
        internal static void Unload()
        {
            foreach (GameObject go in All.ToArray())
                if (!go.destroyed && !go.isAsset && go.transform.parent == null && !go.keptOnLoad) Object.Destroy(go);
        }

        internal static IEnumerable<GameObject> Objects(bool includeInactive) =>
            All.ToArray().Where(go => !go.destroyed && !go.isAsset && (includeInactive || go.activeInHierarchy));
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool isAsset;
        internal bool keptOnLoad;
        bool active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            isAsset = SceneRegistry.MakingAssets;
            SceneRegistry.All.Add(this);
            AddComponentInternal(typeof(Transform));
            foreach (Type type in components) AddComponent(type);
        }

        public Transform transform => (Transform)components[0];
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted here, while Unity throws when the tag is not defined in the
        /// project.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => active;
        public bool activeInHierarchy => !destroyed && active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public SceneManagement.Scene scene => new SceneManagement.Scene(!isAsset && !destroyed);

        public void SetActive(bool value)
        {
            if (active == value) return;
            bool before = activeInHierarchy;
            active = value;
            if (before != activeInHierarchy && !isAsset) Messages.ActivationChanged(this, !before);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            Component c = AddComponentInternal(type);
            if (activeInHierarchy && !isAsset) Messages.Wake(c);
            return c;
        }
        internal Component AddComponentInternal(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.owner = this;
            if (c is Transform replacement && components.Count > 0)
            {
                // A RectTransform takes the place of the plain Transform, as in the engine.
                Transform old = transform;
                replacement.localPos = old.localPos; replacement.localRot = old.localRot; replacement.localScl = old.localScl;
                replacement.parentTransform = old.parentTransform;
                if (old.parentTransform != null) old.parentTransform.children[old.parentTransform.children.IndexOf(old)] = replacement;
                foreach (Transform child in old.children) { child.parentTransform = replacement; replacement.children.Add(child); }
                components[0] = replacement;
                return replacement;
            }
            components.Add(c);
            return c;
        }

        public T GetComponent<T>() => transform.GetComponent<T>();
        public Component GetComponent(Type type) => transform.GetComponent(type);
        public T[] GetComponents<T>() => transform.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => transform.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive) => transform.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.GetComponentsInChildren<T>(includeInactive);

        /// <summary>
        /// Compares names only, so a path with slashes never matches, unlike Unity, which also
        /// accepts hierarchy paths.
        /// </summary>
        public static GameObject Find(string name) => SceneRegistry.Objects(false).FirstOrDefault(go => go.name == name);
        /// <summary>
        /// An undefined tag gives an empty array here; Unity throws for it.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag) => SceneRegistry.Objects(false).Where(go => go.tag == tag).ToArray();

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            // A Cylinder gets a BoxCollider here, where Unity gives it a CapsuleCollider.
            if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else go.AddComponent<BoxCollider>();
            return go;
        }

        internal override void MarkDestroyed()
        {
            if (destroyed) return;
            bool wasActive = activeInHierarchy;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.MarkDestroyed();
            destroyed = true;
            foreach (Component c in components.ToArray())
            {
                if (wasActive && c is Behaviour b && b.enabled) Messages.Send(c, "OnDisable");
                // OnDestroy goes to every component, woken or not, whereas Unity calls it only on
                // objects that were active.
                Messages.Send(c, "OnDestroy");
                c.destroyed = true;
            }
            transform.parent?.children.Remove(transform);
            SceneRegistry.All.Remove(this);
        }
    }

    public enum PrimitiveType { Sphere, Cylinder, Cube }

    public class Component : Object
    {
        internal GameObject owner;
        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public override string name { get => owner != null ? owner.name : base.name; set { if (owner != null) owner.name = value; else base.name = value; } }

        internal override void MarkDestroyed()
        {
            if (destroyed) return;
            if (this is Behaviour b && b.enabled && owner.activeInHierarchy) Messages.Send(this, "OnDisable");
            // OnDestroy is sent even when Awake never ran, while Unity calls it only for objects
            // that were active.
            Messages.Send(this, "OnDestroy");
            destroyed = true;
            owner.components.Remove(this);
        }

        static bool Live(Component c, bool includeInactive) => !c.destroyed && (includeInactive || c.owner.activeInHierarchy);

        public T GetComponent<T>() => owner.components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => owner.components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => owner.components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public Component GetComponentInChildren(Type type, bool includeInactive) => GetComponentsInChildren<Component>(includeInactive).FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            transform.SelfAndDescendants().SelectMany(t => t.owner.components).Where(c => Live(c, includeInactive)).OfType<T>().ToArray();
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
                foreach (Component c in t.owner.components)
                    if (Live(c, false) && c is T found) return found;
            return default;
        }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (owner != null && owner.activeInHierarchy && Messages.IsAwake(this)) Messages.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => isEnabled && !destroyed && owner.activeInHierarchy;
    }

    public class Coroutine
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal MonoBehaviour owner;
        internal object waiting;
        internal float resumeAt;
        internal bool done;
    }

    public sealed class WaitForSeconds { internal readonly float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// Starts even when the object is inactive; Unity refuses to start a coroutine on an
        /// inactive object and logs an error.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine c = new Coroutine { owner = this };
            c.stack.Push(routine);
            Messages.Coroutines.Add(c);
            Messages.StepCoroutine(c);
            return c;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
        public void StopCoroutine(IEnumerator routine) { foreach (Coroutine c in Messages.Coroutines) if (c.owner == this && c.stack.Contains(routine)) c.done = true; }
    }

    public class Transform : Component
    {
        internal Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        internal Vector3 localPos;
        internal Quaternion localRot = Quaternion.identity;
        internal Vector3 localScl = Vector3.one;

        public Transform parent => parentTransform;
        public Transform root { get { Transform t = this; while (t.parentTransform != null) t = t.parentTransform; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public bool IsChildOf(Transform other) { for (Transform t = this; t != null; t = t.parentTransform) if (t == other) return true; return false; }
        internal IEnumerable<Transform> SelfAndDescendants() => new[] { this }.Concat(children.ToArray().SelectMany(c => c.SelfAndDescendants()));

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (!worldPositionStays) return;
            position = pos; rotation = rot;
            Vector3 ps = newParent != null ? newParent.lossyScale : Vector3.one;
            localScl = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
        }
        static float Div(float a, float b) => b == 0f ? a : a / b;

        public Vector3 localPosition { get => localPos; set => localPos = value; }
        public Vector3 localScale { get => localScl; set => localScl = value; }
        public Vector3 lossyScale => parentTransform == null ? localScl : Vector3.Scale(parentTransform.lossyScale, localScl);
        public Vector3 position
        {
            get => parentTransform == null ? localPos : parentTransform.TransformPoint(localPos);
            set => localPos = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentTransform == null ? localRot : parentTransform.rotation * localRot;
            set => localRot = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (p - position);
            Vector3 s = lossyScale;
            return new Vector3(Div(local.x, s.x), Div(local.y, s.y), Div(local.z, s.z));
        }
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
    }

    /// <summary>Calls the engine messages (Awake, OnEnable, Start, Update, ...) by name.</summary>
    internal static class Messages
    {
        static readonly Dictionary<(Type, string), MethodInfo> Cache = new Dictionary<(Type, string), MethodInfo>();
        static readonly HashSet<Component> Awake = new HashSet<Component>();
        static readonly HashSet<Component> Started = new HashSet<Component>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();

        internal static bool IsAwake(Component c) => Awake.Contains(c);

        static MethodInfo Find(Type type, string message)
        {
            if (Cache.TryGetValue((type, message), out MethodInfo m)) return m;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && m == null; t = t.BaseType)
                m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return Cache[(type, message)] = m;
        }

        internal static void Send(Component c, string message)
        {
            if (!(c is MonoBehaviour)) return;
            MethodInfo m = Find(c.GetType(), message);
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static void Wake(Component c)
        {
            if (!Awake.Add(c)) return;
            Send(c, "Awake");
            if (!c.destroyed && c is Behaviour b && b.enabled) Send(c, "OnEnable");
        }

        internal static void ActivationChanged(GameObject go, bool nowActive)
        {
            foreach (Transform t in go.transform.SelfAndDescendants())
            {
                if (t.gameObject != go && !t.gameObject.activeSelf) continue;
                foreach (Component c in t.gameObject.components.ToArray())
                {
                    if (nowActive && !Awake.Contains(c)) Wake(c);
                    else if (c is Behaviour b && b.enabled) Send(c, nowActive ? "OnEnable" : "OnDisable");
                }
                if (!nowActive) foreach (Coroutine co in Coroutines) if (co.owner.gameObject == t.gameObject) co.done = true;
            }
        }

        /// <summary>One frame: Start for new behaviours, Update, coroutines, LateUpdate.</summary>
        internal static void RunFrame()
        {
            List<MonoBehaviour> live = SceneRegistry.Objects(false).SelectMany(go => go.components).OfType<MonoBehaviour>().ToList();
            foreach (MonoBehaviour b in live) if (b.isActiveAndEnabled && Started.Add(b)) Send(b, "Start");
            foreach (MonoBehaviour b in live) if (b.isActiveAndEnabled && Started.Contains(b)) Send(b, "Update");
            foreach (AI.NavMeshAgent agent in Object.FindObjectsOfType<AI.NavMeshAgent>()) agent.Step();
            foreach (Coroutine c in Coroutines.ToArray()) StepCoroutine(c);
            Coroutines.RemoveAll(c => c.done);
            foreach (MonoBehaviour b in live) if (b.isActiveAndEnabled && Started.Contains(b)) Send(b, "LateUpdate");
            Awake.RemoveWhere(c => c.destroyed);
            Started.RemoveWhere(c => c.destroyed);
        }

        internal static void StepCoroutine(Coroutine c)
        {
            if (c.owner == null) c.done = true;
            if (c.done) return;
            if (c.waiting is WaitForSeconds && Time.time < c.resumeAt) return;
            c.waiting = null;
            while (c.stack.Count > 0)
            {
                IEnumerator top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); c.done = true; return; }
                if (!more) { c.stack.Pop(); continue; }
                object current = top.Current;
                if (current is IEnumerator nested) { c.stack.Push(nested); continue; }
                // Yielding a Coroutine resumes at once instead of waiting for that coroutine to
                // finish, as Unity does.
                if (current is Coroutine) continue;
                c.waiting = current;
                if (current is WaitForSeconds w) c.resumeAt = Time.time + w.seconds;
                return;
            }
            c.done = true;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>Scene objects are in the one loaded scene; assets are in none.</summary>
    public struct Scene
    {
        readonly bool valid;
        internal Scene(bool valid) { this.valid = valid; }
        public bool IsValid() => valid;
        public bool isLoaded => valid;
    }
}

// The plug-in names these namespaces in its usings and uses nothing from them.
namespace UnityEngine.Events { public class UnityEvent { } }
namespace UnityEngine.EventSystems { public class EventSystem : MonoBehaviour { } }
