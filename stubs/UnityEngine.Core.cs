// Stand-in for the game engine's core (UnityEngine): objects, components, hierarchy and cloning, written
// from the plugin's calls so that its own code runs outside the engine. Nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { DontSave = 52, HideAndDontSave = 61 }
    public enum Space { World = 0, Self = 1 }
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    public class Object
    {
        static int nextId;
        int id = --nextId;
        string objName = "";
        internal bool destroyed;
        public HideFlags hideFlags { get; set; }
        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => objName;
        internal virtual void SetName(string n) => objName = n;
        public int GetInstanceID() => id;
        public override int GetHashCode() => id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override string ToString() => destroyed ? "null" : $"{name} ({GetType().FullName})";

        static bool Dead(Object o) => (object)o == null || o.destroyed;
        public static implicit operator bool(Object o) => !Dead(o);
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        // Destruction: inside a frame (HostLoop.Step) Destroy waits for the end of the frame, outside it is immediate.
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (Dead(obj)) return;
            // Outside a frame, a zero-delay Destroy takes effect at once here, unlike Unity, which
            // always waits until after the current Update loop.
            if (t <= 0f && !HostLoop.inFrame) DestroyNow(obj);
            else HostLoop.pendingDestroy.Add((obj, Time.time + Math.Max(0f, t)));
        }
        public static void DestroyImmediate(Object obj) => DestroyNow(obj);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => DestroyNow(obj);
        internal static void DestroyNow(Object obj)
        {
            if (Dead(obj)) return;
            switch (obj)
            {
                case GameObject go: go.DestroyTree(); break;
                // Destroying a Transform removes its whole GameObject here, unlike Unity, which
                // refuses to destroy a Transform and reports an error.
                case Transform t: t.gameObject.DestroyTree(); break;
                case Component c: c.gameObject.RemoveComponent(c); break;
                // Other objects, such as a ScriptableObject, are only marked destroyed here, with
                // no OnDisable or OnDestroy, unlike Unity, which sends both to a destroyed
                // ScriptableObject.
                default: obj.destroyed = true; break;
            }
        }
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go) go.transform.root.gameObject.dontDestroyOnLoad = true;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, false, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, false, position, rotation);
        public static Object Instantiate(Object original) => Clone(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent) => Clone(original, parent, false, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Clone(original, null, false, position, rotation);

        static Object Clone(Object original, Transform parent, bool stays, Vector3? pos, Quaternion? rot)
        {
            if (Dead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                var copy = (Object)NewInstance(original.GetType());
                CopyFields(original, copy, new Dictionary<Object, Object>());
                copy.objName = original.objName + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            var root = srcGo.CloneShell(map, null);
            foreach (var pair in map.ToList())
                if (pair.Key is Component c && !(c is Transform)) CopyFields(c, pair.Value, map);
            foreach (var pair in map) if (pair.Key is RectTransform rs) rs.CopyRectTo((RectTransform)pair.Value);
            root.name = srcGo.name + "(Clone)";
            var rt = root.transform;
            if (parent != null) rt.SetParent(parent, stays);
            if (pos.HasValue) rt.SetPositionAndRotation(pos.Value, rot.Value);
            root.Activate(true);
            return map[original];
        }

        internal static object NewInstance(Type t)
        {
            try { return Activator.CreateInstance(t, true); }
            catch (MissingMethodException) { return System.Runtime.Serialization.FormatterServices.GetUninitializedObject(t); }
        }

        static readonly HashSet<Type> coreTypes = new HashSet<Type> { typeof(Object), typeof(Component), typeof(Transform), typeof(GameObject), typeof(Behaviour), typeof(MonoBehaviour) };
        static bool Serialized(FieldInfo f) => f.DeclaringType.Assembly == typeof(Object).Assembly
            || ((f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && !f.IsNotSerialized && !f.IsInitOnly && Storable(f.FieldType));

        // Copies the fields the engine would keep (every field of host types; public and [SerializeField] ones of
        // plug-in types), deep for arrays, lists, tables and serializable classes, re-pointing objects found in the map.
        internal static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
        {
            for (var t = src.GetType(); t != null && !coreTypes.Contains(t) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (Serialized(f) && !typeof(Delegate).IsAssignableFrom(f.FieldType))
                        f.SetValue(dst, Remap(f.GetValue(src), map, 0));
        }

        static object Remap(object v, Dictionary<Object, Object> map, int depth)
        {
            // A null field stays null in the copy here, unlike Unity, whose serializer gives the
            // clone a new empty instance for a null field of a serializable class.
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var c) ? c : o;
            var t = v.GetType();
            // Past depth 8, the clone shares the source's object here instead of getting its own
            // copy, unlike Unity, which copies nested serializable classes by value.
            if (t.IsPrimitive || t.IsEnum || v is string || depth > 8) return v;
            if (v is Array a)
            {
                if (Plain(t.GetElementType())) return a.Clone();
                var r = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) r.SetValue(Remap(a.GetValue(i), map, depth + 1), i);
                return r;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var r = (IList)Activator.CreateInstance(t);
                foreach (var e in (IList)v) r.Add(Remap(e, map, depth + 1));
                return r;
            }
            if (v is IDictionary || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(HashSet<>)))
            {
                var cmp = t.GetProperty("Comparer")?.GetValue(v);
                var r = cmp != null ? Activator.CreateInstance(t, cmp) : NewInstance(t);
                if (r is IDictionary rd) foreach (DictionaryEntry e in (IDictionary)v) rd[Remap(e.Key, map, depth + 1)] = Remap(e.Value, map, depth + 1);
                else { var add = t.GetMethod("Add"); foreach (var e in (IEnumerable)v) add.Invoke(r, new[] { Remap(e, map, depth + 1) }); }
                return r;
            }
            if (t.IsValueType ? t.Namespace != "System" : t.IsSerializable && !(v is Delegate) && t.Namespace?.StartsWith("System") != true)
            {
                if (Plain(t)) return v;
                var r = t.IsValueType ? v : NewInstance(t); // a boxed struct from GetValue is already a copy
                for (var bt = t; bt != null && bt != typeof(object) && bt != typeof(ValueType); bt = bt.BaseType)
                    foreach (var f in bt.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!f.IsStatic) f.SetValue(r, Remap(f.GetValue(v), map, depth + 1));
                return r;
            }
            return v;
        }
        static readonly Dictionary<Type, bool> plain = new Dictionary<Type, bool>();
        // A value type that holds no references (copying it needs no re-pointing).
        static bool Plain(Type t)
        {
            if (t.IsPrimitive || t.IsEnum) return true;
            if (!t.IsValueType) return false;
            if (plain.TryGetValue(t, out var p)) return p;
            plain[t] = true;
            return plain[t] = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).All(f => Plain(f.FieldType));
        }
        // Field types the engine keeps for plug-in classes (others start from the new instance's own value).
        static bool Storable(Type t) => t.IsValueType || t == typeof(string) || typeof(Object).IsAssignableFrom(t)
            || (t.IsArray && Storable(t.GetElementType())) || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) && Storable(t.GetGenericArguments()[0]))
            || (t.IsSerializable && !t.IsAbstract && !t.IsInterface && t.Namespace?.StartsWith("System") != true && !typeof(Delegate).IsAssignableFrom(t));

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Find(typeof(T), includeInactive).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type) => Find(type, false).ToArray();
        public static T FindObjectOfType<T>() where T : Object => (T)Find(typeof(T), false).FirstOrDefault();
        public static Object FindObjectOfType(Type type) => Find(type, false).FirstOrDefault();
        static IEnumerable<Object> Find(Type type, bool inactive)
        {
            foreach (var go in GameObject.all.ToArray())
            {
                if (go.destroyed || !(inactive || go.activeInHierarchy)) continue;
                if (type.IsInstanceOfType(go)) yield return go;
                foreach (var c in go.components.ToArray()) if (type.IsInstanceOfType(c) && !c.destroyed) yield return c;
            }
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool dontDestroyOnLoad;
        bool selfActive = true;
        Transform tr;
        /// <summary>
        /// Any int is kept here, unlike Unity, which reports an error for a layer outside 0 to 31.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted here, unlike Unity, which throws for a tag that is not defined in
        /// the project.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components) : this(name, components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform())
        {
            foreach (var t in components) if (t != typeof(Transform) && t != typeof(RectTransform)) AddComponent(t);
        }
        GameObject(string name, Transform transform)
        {
            this.name = name;
            tr = transform; Attach(tr);
            all.Add(this);
        }

        public Transform transform => tr;
        public GameObject gameObject => this;
        public bool activeSelf => selfActive;
        public bool activeInHierarchy => selfActive && !destroyed && (tr.parent == null || tr.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// An undefined tag simply compares false here, unlike Unity, which logs an error for a tag
        /// that is not defined.
        /// </summary>
        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (selfActive == value) return;
            bool before = activeInHierarchy;
            selfActive = value;
            if (activeInHierarchy != before) Activate(value);
        }

        // Sends the messages of a change of activeInHierarchy to this object and its active children.
        internal void Activate(bool on)
        {
            if (on && !activeInHierarchy) return;
            foreach (var c in components.ToArray())
                if (c is Behaviour b && !b.destroyed)
                {
                    if (on) { b.EnsureAwake(); if (b.enabled && b.gameObject.activeInHierarchy) b.SendEnable(); }
                    else if (b.enabled && b.awoken) b.SendDisable();
                }
            foreach (var child in tr.children.ToArray()) if (child.gameObject.selfActive) child.gameObject.Activate(on);
        }

        void Attach(Component c)
        {
            c.go = this;
            components.Add(c);
            if (c is MonoBehaviour mb) HostLoop.Register(mb);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (destroyed) return null;
            if (type == typeof(Transform) || type == typeof(RectTransform)) return tr;
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var rt in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (rt != null && GetComponent(rt) == null) AddComponent(rt);
            if (type.IsDefined(typeof(DisallowMultipleComponent), true) && GetComponent(type) != null) return null;
            var c = (Component)NewInstance(type);
            Attach(c);
            if (activeInHierarchy && c is Behaviour b) { b.EnsureAwake(); if (!c.destroyed && b.enabled && activeInHierarchy) b.SendEnable(); }
            return c;
        }

        internal void RemoveComponent(Component c)
        {
            if (c is Behaviour b && b.enabled && b.awoken && activeInHierarchy) b.SendDisable();
            if (c is Behaviour b2 && b2.awoken) HostLoop.Send(b2, "OnDestroy");
            components.Remove(c);
            c.destroyed = true;
            if (c is MonoBehaviour mb) HostLoop.Unregister(mb);
        }

        internal void DestroyTree()
        {
            if (activeInHierarchy) Activate(false);
            SendDestroy();
            if (tr.parent != null) tr.parent.children.Remove(tr);
            tr.parentT = null;
            MarkDestroyed();
        }
        void SendDestroy()
        {
            foreach (var c in components.ToArray()) if (c is Behaviour b && b.awoken && !b.destroyed) HostLoop.Send(b, "OnDestroy");
            foreach (var child in tr.children.ToArray()) child.gameObject.SendDestroy();
        }
        void MarkDestroyed()
        {
            foreach (var child in tr.children.ToArray()) child.gameObject.MarkDestroyed();
            foreach (var c in components) { c.destroyed = true; if (c is MonoBehaviour mb) HostLoop.Unregister(mb); }
            destroyed = true;
            all.Remove(this);
        }

        // Copies this object's tree without its field values or messages (Object.Instantiate fills them in).
        internal GameObject CloneShell(Dictionary<Object, Object> map, Transform parent)
        {
            var copy = new GameObject(name, (Transform)NewInstance(tr.GetType())) { layer = layer, tag = tag, hideFlags = hideFlags };
            map[this] = copy; map[tr] = copy.tr;
            copy.tr.localPositionV = tr.localPositionV; copy.tr.localRotationV = tr.localRotationV; copy.tr.localScaleV = tr.localScaleV;
            if (parent != null) { copy.tr.parentT = parent; parent.children.Add(copy.tr); }
            foreach (var c in components)
            {
                if (c is Transform) continue;
                var cc = (Component)NewInstance(c.GetType());
                if (c is Behaviour b) ((Behaviour)cc).enabledV = b.enabledV;
                copy.Attach(cc);
                map[c] = cc;
            }
            foreach (var child in tr.children) child.gameObject.CloneShell(map, copy.tr);
            copy.selfActive = selfActive;
            return copy;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) { foreach (var c in components) if (!c.destroyed && type.IsInstanceOfType(c)) return c; return null; }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed && c is T).Cast<T>().ToArray();
        public Component[] GetComponents(Type type) => components.Where(c => !c.destroyed && type.IsInstanceOfType(c)).ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public Component GetComponentInChildren(Type type) => Tree(false).SelectMany(g => g.GetComponents(type)).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Tree(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public T GetComponentInParent<T>() => GetComponentsInParent<T>(false).FirstOrDefault();
        public T GetComponentInParent<T>(bool includeInactive) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (var t = tr; t != null; t = t.parent) if (includeInactive || t.gameObject.activeInHierarchy) list.AddRange(t.gameObject.GetComponents<T>());
            return list.ToArray();
        }
        IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var child in tr.children.ToArray()) foreach (var g in child.gameObject.Tree(includeInactive)) yield return g;
        }

        /// <summary>
        /// Only the whole name is compared, so a name containing '/' is not treated as a hierarchy
        /// path, unlike Unity's GameObject.Find.
        /// </summary>
        public static GameObject Find(string name) => all.FirstOrDefault(g => !g.destroyed && g.activeInHierarchy && g.name == name);

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            Vector3 size = type == PrimitiveType.Plane ? new Vector3(10, 0, 10) : type == PrimitiveType.Quad ? new Vector3(1, 1, 0)
                : type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder ? new Vector3(1, 2, 1) : Vector3.one;
            var mesh = new Mesh { name = type.ToString() };
            // Every primitive gets an eight-corner box mesh the size of its bounds here, unlike
            // Unity, whose primitive meshes have the primitive's real shape.
            var h = size * 0.5f; var v = new Vector3[8];
            for (int i = 0; i < 8; i++) v[i] = new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z);
            mesh.vertices = v;
            mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            mesh.RecalculateBounds();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = mesh; break;
            }
            return go;
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public string tag { get => go.tag; set => go.tag = value; }
        public bool CompareTag(string t) => go.tag == t;
        internal override string GetName() => go?.name ?? "";
        internal override void SetName(string n) { if (go != null) go.name = n; }
        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => go.TryGetComponent(out component);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public Component[] GetComponents(Type type) => go.GetComponents(type);
        public void GetComponents<T>(List<T> results) => go.GetComponents(results);
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => go.GetComponentsInChildren(includeInactive, results);
        public void GetComponentsInChildren<T>(List<T> results) => go.GetComponentsInChildren(results);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => go.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => go.GetComponentsInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool enabledV = true, awoken, started;
        public bool enabled
        {
            get => enabledV;
            set
            {
                if (enabledV == value) return;
                enabledV = value;
                if (destroyed || go == null || !go.activeInHierarchy || !awoken) return;
                if (value) SendEnable(); else SendDisable();
            }
        }
        public bool isActiveAndEnabled => enabledV && !destroyed && go != null && go.activeInHierarchy;
        internal void EnsureAwake() { if (awoken) return; awoken = true; HostLoop.Send(this, "Awake"); }
        internal void SendEnable() => HostLoop.Send(this, "OnEnable");
        internal void SendDisable() => HostLoop.Send(this, "OnDisable");
    }

    public class MonoBehaviour : Behaviour
    {
        public bool useGUILayout { get; set; } = true;
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)NewInstance(type);
            HostLoop.Send(so, "Awake"); HostLoop.Send(so, "OnEnable");
            return so;
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();
        internal Vector3 localPositionV, localScaleV = Vector3.one;
        internal Quaternion localRotationV = Quaternion.identity;

        public Transform parent { get => parentT; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.parentT != null) t = t.parentT; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        /// <summary>
        /// A root object always reports index 0, and SetSiblingIndex does nothing for it, unlike
        /// Unity, which orders root objects within their scene.
        /// </summary>
        public int GetSiblingIndex() => parentT != null ? parentT.children.IndexOf(this) : 0;
        public void SetSiblingIndex(int i) { if (parentT == null) return; parentT.children.Remove(this); parentT.children.Insert(Mathf.Clamp(i, 0, parentT.children.Count), this); }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentT || p == this || (p != null && p.IsChildOf(this))) return;
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            bool wasActive = go.activeInHierarchy;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                localRotationV = p == null ? rot : Quaternion.Inverse(p.rotation) * rot;
                localPositionV = p == null ? pos : p.InverseTransformPoint(pos);
                var ps = p == null ? Vector3.one : p.lossyScale;
                localScaleV = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            if (go.activeInHierarchy != wasActive) go.Activate(!wasActive);
        }
        static float Div(float a, float b) => b == 0f ? 0f : a / b;
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.parentT) if (t == p) return true; return false; }

        public Vector3 localPosition { get => localPositionV; set => localPositionV = value; }
        public Quaternion localRotation { get => localRotationV; set => localRotationV = Quaternion.Normalize(value); }
        public Vector3 localScale { get => localScaleV; set => localScaleV = value; }
        public Vector3 localEulerAngles { get => localRotationV.eulerAngles; set => localRotationV = Quaternion.Euler(value); }
        public Vector3 position
        {
            get => parentT == null ? localPositionV : parentT.TransformPoint(localPositionV);
            set => localPositionV = parentT == null ? value : parentT.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentT == null ? localRotationV : parentT.rotation * localRotationV;
            set => localRotationV = Quaternion.Normalize(parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value);
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parentT == null ? localScaleV : Vector3.Scale(parentT.lossyScale, localScaleV);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { rotation = r; position = p; }
        public void SetLocalPositionAndRotation(Vector3 p, Quaternion r) { localPositionV = p; localRotation = r; }
        public Matrix4x4 localToWorldMatrix => parentT == null ? Matrix4x4.TRS(localPositionV, localRotationV, localScaleV) : parentT.localToWorldMatrix * Matrix4x4.TRS(localPositionV, localRotationV, localScaleV);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 TransformPoint(Vector3 p)
        {
            var v = localPositionV + localRotationV * Vector3.Scale(localScaleV, p);
            return parentT == null ? v : parentT.TransformPoint(v);
        }
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var v = Quaternion.Inverse(localRotationV) * ((parentT == null ? p : parentT.InverseTransformPoint(p)) - localPositionV);
            return new Vector3(Div(v.x, localScaleV.x), Div(v.y, localScaleV.y), Div(v.z, localScaleV.z));
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => TransformPoint(v) - TransformPoint(Vector3.zero);
        public Vector3 InverseTransformVector(Vector3 v) => InverseTransformPoint(v) - InverseTransformPoint(Vector3.zero);

        public void Translate(Vector3 d, Space space = Space.Self) => position += space == Space.Self ? TransformDirection(d) : d;
        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
        {
            var q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = localRotationV * q;
            else rotation = q * rotation;
        }
        public void Rotate(float x, float y, float z, Space relativeTo = Space.Self) => Rotate(new Vector3(x, y, z), relativeTo);
        public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self)
        {
            if (relativeTo == Space.Self) localRotation = localRotationV * Quaternion.AngleAxis(angle, axis);
            else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }
        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            var q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point); rotation = q * rotation;
        }
        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
        public void LookAt(Transform target, Vector3 worldUp) => LookAt(target.position, worldUp);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            var d = worldPosition - position;
            if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(d, worldUp);
        }

        // Finds a descendant by a slash-separated path of child names.
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                if (part.Length == 0) continue;
                t = t.children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }
        public Transform FindChild(string name) => Find(name);
        public void DetachChildren() { foreach (var c in children.ToArray()) c.SetParent(null, true); }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        /// <summary>
        /// This is simply localPosition's x and y here, whereas Unity measures it from the anchor
        /// reference point, so the two differ once the anchors are not at the parent's pivot.
        /// </summary>
        public Vector2 anchoredPosition { get => localPosition; set => localPosition = new Vector3(value.x, value.y, localPosition.z); }
        Vector2 ParentSize => parent is RectTransform p ? p.rect.size : new Vector2(Screen.width, Screen.height);
        public Rect rect
        {
            get
            {
                var size = Vector2.Scale(ParentSize, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { var d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { var d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
        }
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            var s = sizeDelta; var ps = ParentSize; int i = (int)axis;
            s[i] = size - ps[i] * (anchorMax[i] - anchorMin[i]); sizeDelta = s;
        }
        internal void CopyRectTo(RectTransform d) { d.anchorMin = anchorMin; d.anchorMax = anchorMax; d.pivot = pivot; d.sizeDelta = sizeDelta; }
        /// <summary>
        /// Has no named members here, unlike Unity's Horizontal and Vertical;
        /// SetSizeWithCurrentAnchors uses the cast value 0 for x and 1 for y.
        /// </summary>
        public enum Axis { }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine("[Unity] " + message);
        public static void LogWarning(object message) => Console.WriteLine("[Unity warning] " + message);
        public static void LogError(object message) => Console.WriteLine("[Unity error] " + message);
        public static void LogException(Exception e) => Console.WriteLine("[Unity exception] " + e);
    }

    [AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrder : Attribute { public int order { get; } public DefaultExecutionOrder(int order) { this.order = order; } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type t) { m_Type0 = t; }
        public RequireComponent(Type t, Type t2) { m_Type0 = t; m_Type1 = t2; }
        public RequireComponent(Type t, Type t2, Type t3) { m_Type0 = t; m_Type1 = t2; m_Type2 = t3; }
    }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)] public class PropertyAttribute : Attribute { }
    public sealed class RangeAttribute : PropertyAttribute { public readonly float min, max; public RangeAttribute(float min, float max) { this.min = min; this.max = max; } }
    public sealed class HeaderAttribute : PropertyAttribute { public readonly string header; public HeaderAttribute(string header) { this.header = header; } }
    public sealed class TooltipAttribute : PropertyAttribute { public readonly string tooltip; public TooltipAttribute(string tooltip) { this.tooltip = tooltip; } }
}
