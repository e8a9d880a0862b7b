// Stand-in for Unity's scene graph: Object, GameObject, Component, Behaviour, MonoBehaviour, Transform, RectTransform, coroutines (in memory, no rendering).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// An in-memory model of Unity's scene objects with no rendering. Every GameObject and
    /// Component goes into Scene's lists, and any other Object goes into its assets table by id.
    /// The lifecycle messages (Awake, OnEnable, OnDisable, OnDestroy) are found by reflection and
    /// sent as activation, parenting and destruction change. Destroy only queues the object, and
    /// nothing is destroyed until ProcessDestroys runs once its time is due. Coroutines advance
    /// only when RunCoroutines is called. Instantiate copies a hierarchy with shallow field clones
    /// and then points references inside the copy at the copied objects.
    /// </summary>
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute { public Type m_Type0; public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; } }

    public class Object
    {
        static int nextId;
        internal int id = ++nextId;
        internal bool destroyed;
        internal string objName = "";
        public Object() { if (!(this is GameObject) && !(this is Component)) Scene.assets[id] = this; }
        internal static int NewId() => ++nextId;
        internal Object CloneRaw() => (Object)MemberwiseClone();
        internal static bool Alive(Object o) => o is not null && !o.destroyed;

        public string name
        {
            get => this is Component c && c.go != null ? c.go.objName : objName;
            set { if (this is Component c && c.go != null) c.go.objName = value; else objName = value; }
        }
        public HideFlags hideFlags { get; set; }
        public override int GetHashCode() => id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override string ToString() => $"{name} ({GetType().FullName})";

        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (Alive(obj)) Scene.pendingDestroy.Add((obj, Time.time + t)); }
        public static void DestroyImmediate(Object obj) => Scene.DestroyNow(obj);
        /// <summary>
        /// Any GameObject is marked here, including a child. Unity applies DontDestroyOnLoad only
        /// to root GameObjects and warns otherwise.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { if (target is Component c) target = c.go; if (target is GameObject g) g.dontDestroy = true; }

        /// <summary>
        /// The sort mode is ignored in this stub. Results always come in the order objects were
        /// created, with assets last in id order, whereas Unity sorts by instance ID when
        /// InstanceID is asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Scene.Find<T>(false).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => Scene.Find<T>(findObjectsInactive == FindObjectsInactive.Include).ToArray();

        public static T Instantiate<T>(T original) where T : Object => (T)Scene.Clone(original, null, false, false, default, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Scene.Clone(original, null, false, true, position, rotation);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var o = (ScriptableObject)Activator.CreateInstance(type, true);
            Scene.Send(o, "Awake"); Scene.Send(o, "OnEnable");
            return o;
        }
    }

    public sealed class GameObject : Object
    {
        internal List<Component> comps = new List<Component>();
        internal Transform tr;
        internal bool activeSelfFlag = true, dontDestroy;
        internal string tagName = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            objName = name ?? "";
            tr = new Transform { go = this, awoken = true };
            comps.Add(tr);
            Scene.gameObjects.Add(this);
            foreach (Type t in components) AddComponent(t);
        }

        public Transform transform => tr;
        /// <summary>
        /// Any int is stored in this stub, while Unity accepts only layers 0 to 31.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag in this stub, unlike Unity, which throws for a tag that
        /// is not defined.
        /// </summary>
        public string tag { get => tagName; set => tagName = value ?? "Untagged"; }
        /// <summary>
        /// This is a plain string comparison, so an undefined tag just gives false, whereas Unity
        /// reports an error for it.
        /// </summary>
        public bool CompareTag(string tag) => tagName == tag;
        public bool activeSelf => activeSelfFlag;
        public bool activeInHierarchy => !destroyed && activeSelfFlag && (tr.parentT == null || tr.parentT.go.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (activeSelfFlag == value || destroyed) return;
            bool was = activeInHierarchy;
            activeSelfFlag = value;
            if (was != activeInHierarchy) Scene.ActivationChanged(this, !was);
        }

        public Component AddComponent(Type componentType) => Scene.AddComponent(this, componentType);
        public T AddComponent<T>() where T : Component => (T)Scene.AddComponent(this, typeof(T));
        public T GetComponent<T>() { foreach (Component c in comps) if (c is T t) return t; return default; }
        public Component GetComponent(Type type) => comps.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => comps.OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => Scene.Descendants(this, includeInactive).SelectMany(g => g.comps).OfType<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Scene.Descendants(this, includeInactive).SelectMany(g => g.comps).OfType<T>().ToArray();
        public T GetComponentInParent<T>(bool includeInactive) => Scene.Ancestors(this, includeInactive).SelectMany(g => g.comps).OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        internal GameObject go;
        internal bool awoken, started;
        public GameObject gameObject => go;
        public Transform transform => go?.tr;
        public bool CompareTag(string tag) => go.CompareTag(tag);
        public T GetComponent<T>() => go.GetComponent<T>();
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>(false);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => go.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool enabledFlag = true;
        public bool enabled
        {
            get => enabledFlag;
            set
            {
                if (enabledFlag == value) return;
                enabledFlag = value;
                if (awoken && !destroyed && go != null && go.activeInHierarchy) Scene.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => enabledFlag && awoken && !destroyed && go != null && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Scene.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine routine) => Scene.Finish(routine);
    }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object wait;
        internal float wakeTime;
        internal int readyFrame;
        internal bool done;
    }
    public sealed class WaitForSeconds : YieldInstruction { internal float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal List<Transform> children = new List<Transform>();
        internal Vector3 lp;
        internal Quaternion lr = Quaternion.identity;
        internal Vector3 ls = Vector3.one;
        internal Transform() { }
        internal virtual Vector3 LP { get => lp; set => lp = value; }
        internal virtual Vector3 LS { get => ls; set => ls = value; }
        Matrix4x4 Local => Matrix4x4.TRS(LP, lr, LS);

        public Transform parent { get => parentT; set => SetParent(value, true); }
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/')) { t = t.children.FirstOrDefault(c => c.go.objName == part); if (t == null) return null; }
            return t;
        }
        public bool IsChildOf(Transform parent) { for (Transform t = this; t != null; t = t.parentT) if (t == parent) return true; return false; }
        public void SetParent(Transform p, bool worldPositionStays) => Scene.Reparent(this, p, worldPositionStays);
        public void SetSiblingIndex(int index)
        {
            if (parentT == null) return;
            List<Transform> l = parentT.children; l.Remove(this); l.Insert(Mathf.Clamp(index, 0, l.Count), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public Vector3 localPosition { get => LP; set => LP = value; }
        public Vector3 localScale { get => LS; set => LS = value; }
        public Matrix4x4 localToWorldMatrix => parentT == null ? Local : parentT.localToWorldMatrix * Local;
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 position
        {
            get => parentT == null ? LP : parentT.localToWorldMatrix.MultiplyPoint3x4(LP);
            set => LP = parentT == null ? value : parentT.worldToLocalMatrix.MultiplyPoint3x4(value);
        }
        public Quaternion rotation
        {
            get => parentT == null ? lr : parentT.rotation * lr;
            set => lr = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }
        /// <summary>
        /// The parent and child scales are multiplied per axis, ignoring rotation, whereas Unity's
        /// lossy scale takes the parent's rotation into account.
        /// </summary>
        public Vector3 lossyScale => parentT == null ? LS : Vector3.Scale(parentT.lossyScale, LS);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
    }

    public sealed class RectTransform : Transform
    {
        Vector2 aMin = new Vector2(0.5f, 0.5f), aMax = new Vector2(0.5f, 0.5f), pv = new Vector2(0.5f, 0.5f), sd = new Vector2(100f, 100f), ap;
        float z;
        internal RectTransform() { }

        Canvas RootCanvas => parentT is RectTransform || go == null ? null : go.GetComponent<Canvas>() is Canvas c && c.renderMode != RenderMode.WorldSpace ? c : null;
        Vector2 ParentSize => parentT is RectTransform p ? p.rect.size : Vector2.zero;
        Vector2 AnchorRef
        {
            get
            {
                if (!(parentT is RectTransform p)) return Vector2.zero;
                Rect r = p.rect;
                return r.min + Vector2.Scale(r.size, new Vector2(Mathf.LerpUnclamped(aMin.x, aMax.x, pv.x), Mathf.LerpUnclamped(aMin.y, aMax.y, pv.y)));
            }
        }
        internal override Vector3 LP
        {
            get { if (RootCanvas != null) return new Vector3(Screen.width / 2f, Screen.height / 2f, 0f); Vector2 p = AnchorRef + ap; return new Vector3(p.x, p.y, z); }
            set { ap = (Vector2)value - AnchorRef; z = value.z; Changed(); }
        }
        internal override Vector3 LS { get => RootCanvas is Canvas c ? Vector3.one * c.scaleFactor : ls; set => ls = value; }
        void Changed() { if (go != null) foreach (Component c in go.comps) if (c is UI.Graphic g) g.SetVerticesDirty(); }

        public Vector2 anchorMin { get => aMin; set { aMin = value; Changed(); } }
        public Vector2 anchorMax { get => aMax; set { aMax = value; Changed(); } }
        public Vector2 pivot { get => pv; set { pv = value; Changed(); } }
        public Vector2 sizeDelta { get => sd; set { sd = value; Changed(); } }
        public Vector2 anchoredPosition { get => ap; set { ap = value; Changed(); } }
        public Vector2 offsetMin
        {
            get => ap - Vector2.Scale(sd, pv);
            set { Vector2 o = value - offsetMin; sizeDelta = sd - o; anchoredPosition = ap + Vector2.Scale(o, Vector2.one - pv); }
        }
        public Vector2 offsetMax
        {
            get => ap + Vector2.Scale(sd, Vector2.one - pv);
            set { Vector2 o = value - offsetMax; sizeDelta = sd + o; anchoredPosition = ap + Vector2.Scale(o, pv); }
        }
        public Rect rect
        {
            get
            {
                Vector2 s = RootCanvas is Canvas c ? new Vector2(Screen.width, Screen.height) / c.scaleFactor : sd + Vector2.Scale(aMax - aMin, ParentSize);
                return new Rect(-pv.x * s.x, -pv.y * s.y, s.x, s.y);
            }
        }
    }

    public static class Resources
    {
        static readonly Dictionary<(Type, string), Object> builtins = new Dictionary<(Type, string), Object>();
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Scene.Find<T>(true).ToArray();
        // Built-in resources are plain objects made on first request and kept (named after the path).
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            // Every path yields an object here, made on first use, whereas Unity gives null and
            // reports an error for a built-in resource it does not have.
            if (!builtins.TryGetValue((typeof(T), path), out Object o) || !o)
            {
                o = (Object)Activator.CreateInstance(typeof(T), true);
                o.name = System.IO.Path.GetFileNameWithoutExtension(path);
                builtins[(typeof(T), path)] = o;
            }
            return (T)o;
        }
    }

    // The in-memory scene: live objects, lifecycle messages, deferred destroys, coroutines and Instantiate.
    internal static class Scene
    {
        internal static readonly List<GameObject> gameObjects = new List<GameObject>();
        internal static readonly SortedDictionary<int, Object> assets = new SortedDictionary<int, Object>();
        internal static readonly List<(Object obj, float time)> pendingDestroy = new List<(Object, float)>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly Dictionary<(Type, string, int), MethodInfo> messages = new Dictionary<(Type, string, int), MethodInfo>();
        static readonly FieldInfo childrenField = typeof(Transform).GetField(nameof(Transform.children), BindingFlags.Instance | BindingFlags.NonPublic);

        // Unity messages are methods of any visibility found on the type or its bases (most derived first).
        internal static MethodInfo Message(Type type, string name, int argc)
        {
            if (messages.TryGetValue((type, name, argc), out MethodInfo m)) return m;
            for (Type t = type; t != null && t != typeof(Object) && m == null; t = t.BaseType)
                m = t.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == argc && !x.IsGenericMethodDefinition);
            return messages[(type, name, argc)] = m;
        }
        internal static object Send(Object target, string name, params object[] args)
        {
            MethodInfo m = Message(target.GetType(), name, args.Length);
            if (m == null) return null;
            try { return m.Invoke(target, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
            return null;
        }

        internal static IEnumerable<GameObject> Descendants(GameObject g, bool includeInactive)
        {
            if (g == null || g.destroyed || (!includeInactive && !g.activeInHierarchy)) yield break;
            yield return g;
            foreach (Transform c in g.tr.children.ToArray()) foreach (GameObject d in Descendants(c.go, includeInactive)) yield return d;
        }
        internal static IEnumerable<GameObject> Ancestors(GameObject g, bool includeInactive)
        {
            for (Transform t = g.tr; t != null; t = t.parentT) if (includeInactive || t.go.activeInHierarchy) yield return t.go;
        }
        internal static IEnumerable<T> Find<T>(bool includeInactive) where T : class
        {
            foreach (GameObject g in gameObjects.ToArray())
            {
                if (g.destroyed || (!includeInactive && !g.activeInHierarchy)) continue;
                if (g is T t) yield return t;
                foreach (Component c in g.comps.ToArray()) if (c is T tc) yield return tc;
            }
            foreach (Object a in assets.Values.ToArray()) if (a is T t && !a.destroyed) yield return t;
        }
        internal static IEnumerable<MonoBehaviour> Behaviours()
        {
            foreach (GameObject g in gameObjects.ToArray())
                if (g.activeInHierarchy)
                    foreach (Component c in g.comps.ToArray())
                        if (c is MonoBehaviour mb && mb.enabledFlag && mb.awoken && !mb.destroyed) yield return mb;
        }
        internal static bool Runs(MonoBehaviour mb) => !mb.destroyed && mb.enabledFlag && mb.go.activeInHierarchy;

        internal static Component AddComponent(GameObject go, Type type)
        {
            if (!Object.Alive(go)) throw new NullReferenceException("AddComponent on a destroyed GameObject");
            if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract) { Debug.LogError($"AddComponent: invalid type {type}"); return null; }
            if (typeof(Transform).IsAssignableFrom(type)) { if (type == typeof(RectTransform) && !(go.tr is RectTransform)) ReplaceTransform(go); return go.tr; }
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (go.GetComponent(r.m_Type0) == null) AddComponent(go, r.m_Type0);
            Component c;
            try { c = (Component)Activator.CreateInstance(type, true); }
            catch (TargetInvocationException e) when (e.InnerException != null) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(e.InnerException); throw; }
            c.go = go;
            go.comps.Add(c);
            if (go.activeInHierarchy) Activate(c);
            return c;
        }
        static void ReplaceTransform(GameObject go)
        {
            Transform old = go.tr;
            var rt = new RectTransform { go = go, awoken = true, lr = old.lr, ls = old.ls, parentT = old.parentT, children = old.children };
            rt.LP = old.lp;
            if (old.parentT != null) old.parentT.children[old.parentT.children.IndexOf(old)] = rt;
            foreach (Transform c in rt.children) c.parentT = rt;
            go.comps[go.comps.IndexOf(old)] = rt;
            go.tr = rt;
            old.destroyed = true;
        }
        internal static void Activate(Component c)
        {
            if (!c.awoken) { c.awoken = true; Send(c, "Awake"); }
            if (c is Behaviour b && b.enabledFlag && !c.destroyed && c.go.activeInHierarchy) Send(c, "OnEnable");
        }
        static void Deactivate(Component c)
        {
            if (c is Behaviour b && b.enabledFlag && c.awoken) Send(c, "OnDisable");
            if (c is MonoBehaviour mb) StopCoroutines(mb, x => true);
        }
        internal static void ActivationChanged(GameObject root, bool nowActive)
        {
            foreach (GameObject g in Descendants(root, true).Where(g => g == root || g.activeSelfFlag).ToList())
            {
                if (nowActive != g.activeInHierarchy) continue;
                foreach (Component c in g.comps.ToArray()) { if (c.destroyed) continue; if (nowActive) Activate(c); else Deactivate(c); }
            }
        }
        internal static void Reparent(Transform t, Transform p, bool worldPositionStays)
        {
            if (p == t.parentT || (p != null && p.IsChildOf(t))) return;
            Vector3 wp = t.position, ws = t.lossyScale; Quaternion wr = t.rotation;
            bool was = t.go.activeInHierarchy;
            t.parentT?.children.Remove(t);
            t.parentT = p;
            p?.children.Add(t);
            if (worldPositionStays)
            {
                t.position = wp; t.rotation = wr;
                if (p != null) { Vector3 s = p.lossyScale; ws = new Vector3(s.x != 0 ? ws.x / s.x : 0, s.y != 0 ? ws.y / s.y : 0, s.z != 0 ? ws.z / s.z : 0); }
                t.localScale = ws;
            }
            if (was != t.go.activeInHierarchy) ActivationChanged(t.go, !was);
        }

        internal static void DestroyNow(Object o)
        {
            if (!Object.Alive(o)) return;
            switch (o)
            {
                case GameObject g:
                    List<GameObject> all = Descendants(g, true).ToList();
                    foreach (GameObject x in all.Where(x => x.activeInHierarchy).ToList()) foreach (Component c in x.comps.ToArray()) Deactivate(c);
                    foreach (GameObject x in all) foreach (Component c in x.comps.ToArray()) if (c.awoken && !(c is Transform)) Send(c, "OnDestroy");
                    foreach (GameObject x in all) { foreach (Component c in x.comps) c.destroyed = true; x.destroyed = true; gameObjects.Remove(x); }
                    g.tr.parentT?.children.Remove(g.tr);
                    break;
                case Transform:
                    Debug.LogError("Destroying the Transform component of a GameObject is not allowed.");
                    break;
                case Component c:
                    if (c.go.activeInHierarchy) Deactivate(c);
                    if (c.awoken) Send(c, "OnDestroy");
                    c.go.comps.Remove(c);
                    c.destroyed = true;
                    break;
                default:
                    if (o is ScriptableObject) { Send(o, "OnDisable"); Send(o, "OnDestroy"); }
                    o.destroyed = true;
                    assets.Remove(o.id);
                    break;
            }
        }
        internal static void ProcessDestroys()
        {
            for (int guard = 0; guard < 100; guard++)
            {
                var due = pendingDestroy.Where(p => p.time <= Time.time).ToList();
                if (due.Count == 0) return;
                pendingDestroy.RemoveAll(p => p.time <= Time.time);
                foreach (var p in due) DestroyNow(p.obj);
            }
        }

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, bool hasPose, Vector3 pos, Quaternion rot)
        {
            if (!Object.Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original as GameObject ?? (original as Component)?.go;
            if (src == null)
            {
                Object a = original.CloneRaw();
                a.id = Object.NewId(); a.objName = original.objName + "(Clone)"; assets[a.id] = a;
                Remap(a, new Dictionary<Object, Object>());
                return a;
            }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject root = CloneTree(src, null, map);
            foreach (Object c in map.Values) if (c is Component) Remap(c, map);
            root.objName = src.objName + "(Clone)";
            Transform rt = root.tr;
            rt.parentT = parent;
            parent?.children.Add(rt);
            if (hasPose) { rt.position = pos; rt.rotation = rot; }
            else if (parent == null || worldPositionStays) { rt.position = src.tr.position; rt.rotation = src.tr.rotation; }
            if (root.activeInHierarchy)
                foreach (GameObject g in Descendants(root, false).ToList()) foreach (Component c in g.comps.ToArray()) if (!c.destroyed && g.activeInHierarchy) Activate(c);
            return original is Component oc ? map[oc] : root;
        }
        static GameObject CloneTree(GameObject src, Transform parentClone, Dictionary<Object, Object> map)
        {
            var g = (GameObject)src.CloneRaw();
            g.id = Object.NewId(); g.comps = new List<Component>(); map[src] = g;
            gameObjects.Add(g);
            foreach (Component c in src.comps)
            {
                var cc = (Component)c.CloneRaw();
                cc.id = Object.NewId(); cc.go = g; cc.awoken = c is Transform; cc.started = false;
                g.comps.Add(cc); map[c] = cc;
                if (c == src.tr) g.tr = (Transform)cc;
            }
            g.tr.children = new List<Transform>();
            g.tr.parentT = parentClone;
            parentClone?.children.Add(g.tr);
            foreach (Transform ch in src.tr.children) CloneTree(ch.go, g.tr, map);
            return g;
        }
        // Shallow field copy: references into the copied hierarchy point at the copies, events start empty, lists and arrays are copied.
        static void Remap(Object o, Dictionary<Object, Object> map)
        {
            // Unlike Unity, which copies only serialized fields and keeps persistent UnityEvent
            // listeners, this stub copies every field, private unserialized ones included.
            // Dictionaries and other reference types that are not arrays or List<T> stay shared
            // between the original and the clone.
            for (Type t = o.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (f == childrenField || f.FieldType.IsValueType) continue;
                    object v = f.GetValue(o);
                    if (v is Object ov) { if (map.TryGetValue(ov, out Object n)) f.SetValue(o, n); }
                    else if (v is Events.UnityEventBase ev) f.SetValue(o, Activator.CreateInstance(ev.GetType(), true));
                    else if (v is Array || (v is IList && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>)))
                    {
                        IList copy = v is Array a ? (IList)a.Clone() : (IList)Activator.CreateInstance(v.GetType(), v);
                        for (int i = 0; i < copy.Count; i++) if (copy[i] is Object e && map.TryGetValue(e, out Object n)) copy[i] = n;
                        f.SetValue(o, copy);
                    }
                }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour mb, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!mb.go.activeInHierarchy) { Debug.LogError($"Coroutine couldn't be started because the game object '{mb.name}' is inactive!"); return null; }
            var c = new Coroutine { owner = mb };
            c.stack.Push(routine);
            coroutines.Add(c);
            Step(c);
            return c;
        }
        internal static void Finish(Coroutine c) { if (c == null) return; c.done = true; coroutines.Remove(c); }
        internal static void StopCoroutines(MonoBehaviour mb, Func<Coroutine, bool> which) { foreach (Coroutine c in coroutines.Where(c => c.owner == mb && which(c)).ToList()) Finish(c); }
        static bool Ready(Coroutine c) => c.wait switch
        {
            Coroutine sub => sub.done,
            WaitForSeconds => Time.time >= c.wakeTime,
            _ => Time.frameCount >= c.readyFrame,
        };
        static void Step(Coroutine c)
        {
            while (!c.done && c.stack.Count > 0)
            {
                IEnumerator e = c.stack.Peek();
                bool more;
                try { more = e.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); break; }
                if (c.done) return;
                if (!more) { c.stack.Pop(); continue; }
                switch (e.Current)
                {
                    case IEnumerator sub: c.stack.Push(sub); continue;
                    case Coroutine sub: if (sub.done) continue; c.wait = sub; return;
                    case WaitForSeconds w: c.wait = w; c.wakeTime = Time.time + w.seconds; return;
                    // Every yielded value that is not a coroutine, an enumerator or WaitForSeconds
                    // waits exactly one frame in this stub. This includes other yield
                    // instructions, which Unity times differently.
                    default: c.wait = null; c.readyFrame = Time.frameCount + 1; return;
                }
            }
            Finish(c);
        }
        internal static void RunCoroutines()
        {
            foreach (Coroutine c in coroutines.ToArray())
                if (!c.done && Object.Alive(c.owner) && c.owner.go.activeInHierarchy && Ready(c)) Step(c);
        }
    }
}
