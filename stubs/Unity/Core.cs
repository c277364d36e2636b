// Stand-in for the Unity engine: objects, game objects, components, behaviours, transforms and the
// object registry behind Find*, Destroy and Instantiate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsInactive { Include }
    public enum FindObjectsSortMode { None }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public int order { get; }
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    public class Object
    {
        // Every live object in creation order.
        internal static readonly List<Object> all = new();
        static int nextId;
        internal int id;
        internal bool dead;
        string objName = "";

        public Object() { Register(this); }
        internal static void Register(Object o) { o.id = ++nextId; all.Add(o); }
        internal static bool Alive(Object o) => o is not null && !o.dead;

        public virtual string name { get => objName; set => objName = value ?? ""; }
        public int GetInstanceID() => id;
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => id;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b) =>
            a is null ? !Alive(b) : b is null ? !Alive(a) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        // Destroy waits for the end of the frame inside EngineHost.Frame, as in Unity, and applies at once outside it.
        public static void Destroy(Object obj)
        {
            if (!Alive(obj)) return;
            if (EngineHost.inFrame) EngineHost.pending.Add(obj);
            else Kill(obj);
        }

        internal static void Kill(Object o)
        {
            if (o.dead) return;
            if (o is GameObject go)
            {
                foreach (var child in go.transform.children.ToArray()) Kill(child.gameObject);
                foreach (var c in go.components.ToArray()) if (c is not Transform) Kill(c);
                go.transform.parentT?.children.Remove(go.transform);
                go.transform.dead = true;
                all.Remove(go.transform);
            }
            else if (o is Component c)
            {
                // Destroying a Transform destroys its whole game object here, whereas Unity
                // refuses to destroy a Transform and logs an error instead.
                if (c is Transform) { Kill(c.gameObject); return; }
                if (c is MonoBehaviour b && b.awake)
                {
                    if (b.enabled && b.gameObject.activeInHierarchy) Send(b, "OnDisable");
                    Send(b, "OnDestroy");
                    b.StopAllCoroutines();
                }
                c.gameObject.components.Remove(c);
            }
            o.dead = true;
            all.Remove(o);
        }

        static T[] Live<T>(bool inactive) where T : Object =>
            all.OfType<T>().Where(o => !o.dead && (inactive || o is not Component && o is not GameObject ||
                (o as GameObject ?? ((Component)(Object)o).gameObject).activeInHierarchy)).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Live<T>(false);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object => AllOf<T>();
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => AllOf<T>().FirstOrDefault();
        internal static T[] AllOf<T>() where T : Object => Live<T>(true);

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);
        // Copies the hierarchy and its components field by field; references into the copied tree point at the copies.
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var root = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            foreach (var go in root.Tree())
            {
                // MemberwiseClone copies every field, private and non-serialized ones too, and
                // shares any other referenced object with the original, whereas Unity copies only
                // serialized fields and deep-copies serializable classes.
                map[go] = (Object)go.MemberwiseClone();
                foreach (var c in go.components) map[c] = (Object)c.MemberwiseClone();
            }
            foreach (var copy in map.Values)
            {
                Register(copy);
                Remap(copy, map);
                if (copy is Component c) c.awake = c.started = false;
            }
            var top = (GameObject)map[root];
            top.name = root.name + "(Clone)";
            top.transform.parentT = parent;
            parent?.children.Add(top.transform);
            foreach (var go in top.Tree()) if (go.activeInHierarchy) go.Wake(true);
            return (T)map[original];
        }

        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new();
        static void Remap(Object copy, Dictionary<Object, Object> map)
        {
            var type = copy.GetType();
            if (!fieldCache.TryGetValue(type, out var fields))
            {
                var list = new List<FieldInfo>();
                for (var t = type; t != null; t = t.BaseType)
                    list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
                fieldCache[type] = fields = list.ToArray();
            }
            foreach (var f in fields)
            {
                var value = f.GetValue(copy);
                if (value is Object o && map.TryGetValue(o, out var mapped)) f.SetValue(copy, mapped);
                else if (value is IList items && (value is Array || f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(List<>)))
                {
                    var fresh = value is Array array ? (IList)array.Clone() : (IList)Activator.CreateInstance(value.GetType(), value);
                    for (int i = 0; i < fresh.Count; i++)
                        if (fresh[i] is Object e && map.TryGetValue(e, out var m)) fresh[i] = m;
                    f.SetValue(copy, fresh);
                }
            }
        }

        // Lifecycle messages (Awake, OnEnable, Update ...) are private methods found by name, cached per type.
        static readonly Dictionary<(Type, string), MethodInfo> messages = new();
        internal static MethodInfo Message(Type type, string name)
        {
            if (messages.TryGetValue((type, name), out var m)) return m;
            for (var t = type; m == null && t != typeof(MonoBehaviour) && t != null; t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return messages[(type, name)] = m;
        }
        internal static void Send(MonoBehaviour b, string name)
        {
            var m = Message(b.GetType(), name);
            if (m == null) return;
            // Any message that returns IEnumerator is run as a coroutine, Awake and OnEnable
            // included, while Unity allows this for Start but not for Awake, OnEnable or Update.
            try { if (m.Invoke(b, null) is IEnumerator routine) b.StartCoroutine(routine); }
            catch (TargetInvocationException e) { Console.Error.WriteLine($"exception in {b.GetType().Name}.{name}: {e.InnerException}"); }
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new();
        bool self = true;
        public int layer;
        public string tag = "Untagged";

        public GameObject(string name)
        {
            this.name = name;
            var t = new Transform();
            t.go = this;
            components.Add(t);
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => self;
        public bool activeInHierarchy => self && (transform.parentT is not { } p || p.go.activeInHierarchy);
        /// <summary>
        /// A tag that is not defined gives false here, unlike Unity, which reports an error for a
        /// tag missing from the project's tag list.
        /// </summary>
        public bool CompareTag(string tag) => this.tag == tag;

        public void SetActive(bool value)
        {
            if (self == value) return;
            Changing(this, () => self = value);
        }

        // Runs OnEnable/OnDisable (and a first Awake) wherever activeInHierarchy changed.
        internal static void Changing(GameObject root, Action change)
        {
            var before = root.Tree().Select(g => (g, g.activeInHierarchy)).ToArray();
            change();
            foreach (var (g, was) in before)
                if (!g.dead && g.activeInHierarchy != was) g.Wake(!was);
        }

        internal void Wake(bool on)
        {
            foreach (var c in components.ToArray())
            {
                if (c is not MonoBehaviour b || b.dead) continue;
                if (on)
                {
                    if (!b.awake) { b.awake = true; Send(b, "Awake"); }
                    if (b.enabled && !b.dead && activeInHierarchy) Send(b, "OnEnable");
                }
                else if (b.awake)
                {
                    b.StopAllCoroutines();
                    if (b.enabled) Send(b, "OnDisable");
                }
            }
        }

        internal IEnumerable<GameObject> Tree(bool inactive = true)
        {
            if (!inactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var child in transform.children.ToArray())
                foreach (var g in child.go.Tree(inactive)) yield return g;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(TextMesh) && GetComponent<MeshRenderer>() == null) AddComponent(typeof(MeshRenderer));
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.go = this;
            components.Add(c);
            if (c is MonoBehaviour b && activeInHierarchy)
            {
                b.awake = true;
                Send(b, "Awake");
                if (b.enabled && Alive(b) && activeInHierarchy) Send(b, "OnEnable");
            }
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            Tree(includeInactive).SelectMany(g => g.components.OfType<T>()).ToArray();
    }

    public class Component : Object
    {
        internal GameObject go;
        internal bool awake, started;
        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go.name; set => go.name = value; }
        public T GetComponent<T>() => go.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        // Active objects only, from this one up.
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parentT)
                if (t.go.activeInHierarchy && t.go.GetComponent<T>() is { } found) return found;
            return default;
        }
    }

    public class Behaviour : Component
    {
        bool on = true;
        public bool enabled
        {
            get => on;
            set
            {
                if (on == value) return;
                on = value;
                if (this is MonoBehaviour b && awake && go.activeInHierarchy) Send(b, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => on && Alive(this) && go.activeInHierarchy;
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal bool done;
        internal int frame;
    }

    public class MonoBehaviour : Behaviour
    {
        // Runs the routine up to its first yield now; EngineHost steps it once per frame after Update.
        // Deactivating the object or destroying the behaviour stops it, as in Unity.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // The routine runs even when the game object is inactive, whereas Unity refuses to
            // start a coroutine there and logs an error.
            var c = new Coroutine { owner = this, routine = routine };
            EngineHost.Step(c);
            if (!c.done) EngineHost.coroutines.Add(c);
            return c;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
        public void StopAllCoroutines() { foreach (var c in EngineHost.coroutines) if (c.owner == (object)this) c.done = true; }
    }

    public class Transform : Component
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent => parentT;

        public Vector3 position
        {
            get => parentT == null ? localPosition : parentT.TransformPoint(localPosition);
            set => localPosition = parentT == null ? value : parentT.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentT == null ? localRotation : parentT.rotation * localRotation;
            set => localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }
        public Vector3 lossyScale => parentT == null ? localScale : Vector3.Scale(parentT.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var v = Quaternion.Inverse(rotation) * (p - position);
            var s = lossyScale;
            return new(s.x == 0 ? 0 : v.x / s.x, s.y == 0 ? 0 : v.y / s.y, s.z == 0 ? 0 : v.z / s.z);
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

        // Every caller passes worldPositionStays false: the local position, rotation and scale stay.
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            // The flag is ignored: local values are kept even when it is true, where Unity would
            // keep the world position and rotation.
            if (parent == (object)parentT) return;
            GameObject.Changing(go, () =>
            {
                parentT?.children.Remove(this);
                parentT = parent;
                parent?.children.Add(this);
            });
        }

        // A direct child by name.
        public Transform Find(string n) => children.FirstOrDefault(c => c.go.name == n);
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// No Awake or OnEnable is sent to the new instance, unlike Unity, which calls both.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public static class Resources
    {
        /// <summary>
        /// Only objects created in this process are listed, while Unity also returns loaded assets
        /// and hidden objects.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.AllOf<T>();
    }
}
