// Stand-in for Unity's engine: Object (null rule, Instantiate, Destroy), GameObject, Component, Transform and the behaviours (written from the mod's calls).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    // Marks a field for copying by Instantiate; this stand-in copies every field that is not readonly or [NonSerialized] anyway.
    [AttributeUsage(AttributeTargets.Field)] public sealed partial class SerializeField : Attribute { }

    public partial class Object
    {
        [NonSerialized] internal bool destroyed, destroyQueued;
        [NonSerialized] string objName;
        public virtual string name { get => objName; set => objName = value; }
        /// <summary>
        /// This gives the short type name, as in "Cube (GameObject)". Unity gives the full name, as
        /// in "Cube (UnityEngine.GameObject)".
        /// </summary>
        public override string ToString() => name + " (" + GetType().Name + ")";
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        // Destroy queues the teardown for the end of the frame; from then on the object (and what it owns) reads as null.
        internal virtual bool Gone => destroyed;
        static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.Gone;
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);

        public static void Destroy(Object obj)
        {
            if (!Alive(obj) || obj.destroyQueued) return;
            obj.destroyQueued = true;
            Host.destroyQueue.Add(obj);
        }
        public static void DestroyImmediate(Object obj) { if (!ReferenceEquals(obj, null) && !obj.destroyed) Host.DestroyNow(obj); }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, false, (position, rotation));
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object => (T)Clone(original, parent, instantiateInWorldSpace, null);

        static Object Clone(Object original, Transform parent, bool worldSpace, (Vector3, Quaternion)? pose)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original is Component c ? c.gameObject : original as GameObject;
            if (source == null) throw new ArgumentException("Instantiate supports GameObjects and Components only.");
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(source, map);
            copy.name = source.name + "(Clone)";
            foreach (var pair in map) if (pair.Key is Component from && pair.Value is Component to) CopyFields(from, to, map);
            Transform t = copy.transform;
            if (pose.HasValue) { t.SetParent(parent, false); t.position = pose.Value.Item1; t.rotation = pose.Value.Item2; }
            else if (parent != null && worldSpace) { t.SetParent(parent, false); t.position = source.transform.position; t.rotation = source.transform.rotation; }
            else if (parent != null) t.SetParent(parent, false);
            else { t.localPosition = source.transform.position; t.localRotation = source.transform.rotation; }
            foreach (var pair in map) if (pair.Key is GameObject from) ((GameObject)pair.Value).activeSelf_ = from.activeSelf;
            Host.Refresh(copy);
            return map[original];
        }

        static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { layer = source.layer, activeSelf_ = false };
            if (source.transform.GetType() != typeof(Transform)) copy.AddComponent(source.transform.GetType());
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (Component comp in source.components)
            {
                if (comp is Transform || comp.destroyed) continue;
                var made = (Component)Activator.CreateInstance(comp.GetType(), true);
                made.gameObject = copy;
                copy.components.Add(made);
                Host.Register(made);
                map[comp] = made;
            }
            foreach (Transform child in source.transform.children.ToArray())
                CopyTree(child.gameObject, map).transform.SetParent(copy.transform, false);
            return copy;
        }

        // Shallow copy of the fields (not readonly or [NonSerialized] ones); arrays and lists are copied, other collections stay the clone's own.
        static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute))) continue;
                    object value = f.GetValue(from);
                    if (value is IEnumerable && !(value is string) && !(value is Array) && !(value is IList && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>))) continue;
                    f.SetValue(to, CopyValue(value, map));
                }
        }

        static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case string _: return value;
                case Array a:
                    Array arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) arr.SetValue(CopyValue(a.GetValue(i), map), i);
                    return arr;
            }
            Type type = value.GetType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value) list.Add(CopyValue(item, map));
                return list;
            }
            if (type.IsClass && type.IsDefined(typeof(SerializableAttribute), false) && !(type.Namespace ?? "").StartsWith("System") && !typeof(Delegate).IsAssignableFrom(type))
            {
                object made = Activator.CreateInstance(type, true);
                CopyFields(value, made, map);
                return made;
            }
            return value;
        }
    }

    public partial class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] internal bool activeSelf_ = true;
        public int layer;
        public Transform transform { get; private set; }
        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            Host.objects.Add(this);
        }
        internal override bool Gone => base.Gone || (transform.parent is Transform p && p.gameObject.Gone);
        public bool activeSelf => activeSelf_;
        public bool activeInHierarchy => activeSelf_ && (!(transform.parent is Transform p) || p.gameObject.activeInHierarchy);
        public void SetActive(bool value) { if (activeSelf_ == value) return; activeSelf_ = value; Host.Refresh(this); }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent need in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(need.m_Type0) == null) AddComponent(need.m_Type0);
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type.IsInstanceOfType(transform)) return transform;
                var t = (Transform)Activator.CreateInstance(type, true);
                t.gameObject = this; t.localPosition = transform.localPosition; t.localRotation = transform.localRotation; t.localScale = transform.localScale;
                Transform p = transform.parent;
                foreach (Transform ch in transform.children.ToArray()) ch.SetParent(t, false);
                transform.SetParent(null, false); transform.destroyed = true;
                components[0] = transform = t;
                t.SetParent(p, false);
                return t;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            Host.Register(c);
            Host.Refresh(this);
            return c;
        }

        internal IEnumerable<Component> Live() => components.Where(c => !c.destroyed);
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => Live().FirstOrDefault(type.IsInstanceOfType);
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            void Walk(GameObject go) { if (!includeInactive && !go.activeInHierarchy) return; found.AddRange(go.Live().OfType<T>()); foreach (Transform ch in go.transform.children) Walk(ch.gameObject); }
            Walk(this);
            return found.ToArray();
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; t is not null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) foreach (T c in t.gameObject.Live().OfType<T>()) return c;
            return default;
        }
    }

    public partial class Component : Object
    {
        [NonSerialized] GameObject owner;
        public GameObject gameObject { get => owner; internal set => owner = value; }
        public Transform transform => owner.transform;
        internal override bool Gone => base.Gone || owner is null || owner.Gone;
        public override string name { get => owner.name; set => owner.name = value; }
        public T GetComponent<T>() => owner.GetComponent<T>();
        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => owner.GetComponentInParent<T>(includeInactive);
    }

    public partial class Behaviour : Component
    {
        [NonSerialized] internal bool awoken, on, started;
        bool isEnabled = true;
        public bool enabled { get => isEnabled; set { if (isEnabled == value) return; isEnabled = value; if (gameObject != null) Host.Refresh(gameObject); } }
        public bool isActiveAndEnabled => on;
    }

    public partial class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal readonly List<Coroutine> coroutines = new List<Coroutine>();
        [NonSerialized] internal readonly List<Host.Timer> invokes = new List<Host.Timer>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!gameObject.activeInHierarchy) throw new InvalidOperationException("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
            var c = new Coroutine(this, routine);
            coroutines.Add(c);
            c.Step();
            return c;
        }
        public void StopAllCoroutines() { foreach (var c in coroutines) c.done = true; coroutines.Clear(); }

        public void Invoke(string methodName, float time) => invokes.Add(new Host.Timer { method = methodName, at = Time.time + time });
        public void CancelInvoke() => invokes.Clear();
        public void CancelInvoke(string methodName) => invokes.RemoveAll(i => i.method == methodName);
    }

    public partial class YieldInstruction { }
    public sealed partial class WaitForSeconds : YieldInstruction { internal float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }

    public sealed partial class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        internal float waitUntil;
        internal Coroutine waitFor;
        internal int frame = -1;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }

        // Runs the routine until its next yield; nested IEnumerators run inside it, a yielded Coroutine is waited for.
        internal void Step()
        {
            if (done || frame == Time.frameCount || Time.time < waitUntil || (waitFor != null && !waitFor.done)) return;
            waitFor = null; frame = Time.frameCount;
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Host.LogException(e); Finish(); return; }
                if (!more) { stack.Pop(); continue; }
                switch (top.Current)
                {
                    case IEnumerator nested: stack.Push(nested); continue;
                    case WaitForSeconds w: waitUntil = Time.time + w.seconds; return;
                    case Coroutine c: if (c.done) continue; waitFor = c; return;
                    default: return;
                }
            }
            Finish();
        }
        void Finish() { done = true; owner.coroutines.Remove(this); }
    }
}
