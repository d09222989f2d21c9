// Stand-in for the host engine (UnityEngine): the object model (Object, GameObject, Component, Transform, MonoBehaviour).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Only four shapes are declared here, while Unity's PrimitiveType also has Capsule and
    /// Cylinder (values 1 and 2). The values that are present match Unity's numbering.
    /// </summary>
    public enum PrimitiveType { Sphere = 0, Cube = 3, Plane = 4, Quad = 5 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        internal int order { get; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    internal sealed class SerializeField : Attribute { }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException() { }
        public MissingReferenceException(string message) : base(message) { }
    }

    public class Object
    {
        static int s_nextId;
        internal int m_id = NextId();
        internal string m_name = "";
        internal bool m_destroyed;

        static int NextId() => s_nextId -= 2;

        internal virtual Object NameHolder => this;
        public string name
        {
            get => NameHolder.m_name;
            set => NameHolder.m_name = value ?? "";
        }
        public int GetInstanceID() => m_id;
        public override int GetHashCode() => m_id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !IsAlive(this);
        public override string ToString() => IsAlive(this) ? name + " (" + GetType().FullName + ")" : "null";

        internal static bool IsAlive(Object o) => (object)o != null && !o.m_destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = !IsAlive(a), bn = !IsAlive(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => IsAlive(o);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsAlive(obj)) Engine.QueueDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            // allowDestroyingAssets is ignored here, so assets are destroyed like any other
            // object. Unity refuses to destroy an asset unless this flag is true.
            if (IsAlive(obj)) Engine.DestroyNow(obj);
        }
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.m_go;
            // This marks the root of any object's hierarchy. Unity's DontDestroyOnLoad only works
            // on root GameObjects, or components on them, and warns otherwise.
            if (go != null) go.m_transform.root.m_go.m_dontDestroy = true;
        }

        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T), false);
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var list = new List<T>();
            foreach (Object o in Engine.FindAll(typeof(T), includeInactive)) list.Add((T)o);
            return list.ToArray();
        }
        public static Object FindObjectOfType(Type type, bool includeInactive)
        {
            foreach (Object o in Engine.FindAll(type, includeInactive)) return o;
            return null;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, false, default, default);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, false, default, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Clone(original, null, false, true, position, rotation);

        static Object Clone(Object original, Transform parent, bool worldStays, bool setPose, Vector3 pos, Quaternion rot)
        {
            if (!IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original as GameObject ?? (original as Component)?.m_go;
            if (src == null)
            {
                Object copy = (Object)original.MemberwiseClone();
                copy.m_id = NextId();
                copy.m_name = original.m_name + "(Clone)";
                var none = new Dictionary<Object, Object>();
                foreach (FieldInfo f in Engine.CopyableFields(copy.GetType())) f.SetValue(copy, Engine.Remap(f.GetValue(copy), none, 0));
                if (copy is ScriptableObject) Engine.RegisterAsset(copy);
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject clone = src.CloneTree(map);
            clone.m_name = src.m_name + "(Clone)";
            foreach (KeyValuePair<Object, Object> p in map)
                if (p.Key is Component sc && !(sc is Transform)) Engine.CopyFields(sc, (Component)p.Value, map);
            Transform t = clone.m_transform, st = src.m_transform;
            if (parent != null)
            {
                t.SetParentRaw(parent);
                if (worldStays) { t.rotation = st.rotation; t.position = st.position; }
            }
            if (setPose) t.SetPositionAndRotation(pos, rot);
            Engine.Refresh(clone);
            return original is Component ? map[original] : clone;
        }
    }

    public class Component : Object
    {
        internal GameObject m_go;
        internal override Object NameHolder => m_go != null ? (Object)m_go : this;

        public GameObject gameObject
        {
            get
            {
                if (m_destroyed) throw new MissingReferenceException("The object of type '" + GetType().Name + "' has been destroyed but you are still trying to access it.");
                return m_go;
            }
        }
        public Transform transform => gameObject.transform;
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        internal bool CompareTag(string tag) => gameObject.CompareTag(tag);

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>(false);
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;
        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (this is MonoBehaviour mb) mb.EnabledChanged();
            }
        }
        public bool isActiveAndEnabled => IsAlive(this) && m_enabled && m_go != null && m_go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken, m_enabledState, m_started;
        internal long m_seq;

        internal void Wake()
        {
            if (m_destroyed) return;
            if (!m_awoken)
            {
                m_awoken = true;
                Engine.Call(this, "Awake");
            }
            if (m_destroyed || !m_go.activeInHierarchy) return;
            if (m_enabled && !m_enabledState)
            {
                m_enabledState = true;
                Engine.Call(this, "OnEnable");
            }
        }
        internal void Sleep()
        {
            if (m_enabledState)
            {
                m_enabledState = false;
                Engine.Call(this, "OnDisable");
            }
            StopAllCoroutines();
        }
        internal void EnabledChanged()
        {
            if (m_destroyed || !m_awoken || !m_go.activeInHierarchy) return;
            if (m_enabled && !m_enabledState) { m_enabledState = true; Engine.Call(this, "OnEnable"); }
            else if (!m_enabled && m_enabledState) { m_enabledState = false; Engine.Call(this, "OnDisable"); }
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            if (m_destroyed || !m_go.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return Coroutines.Start(this, routine);
        }
        public void StopCoroutine(Coroutine routine) => Coroutines.Stop(this, routine, null);
        public void StopAllCoroutines() => Coroutines.StopAll(this);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            // A type that does not derive from ScriptableObject makes this cast throw. Unity
            // instead logs an error and returns null.
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Engine.RegisterAsset(so);
            Engine.Call(so, "Awake");
            Engine.Call(so, "OnEnable");
            return so;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal Transform m_transform;
        internal bool m_activeSelf = true, m_dontDestroy;
        string m_tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            m_name = name ?? "";
            Engine.s_gameObjects.Add(this);
            Attach(new Transform());
        }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type t in components) AddComponent(t);
        }

        public Transform transform
        {
            get
            {
                if (m_destroyed) throw new MissingReferenceException("The object of type 'GameObject' has been destroyed but you are still trying to access it.");
                return m_transform;
            }
        }
        /// <summary>
        /// Any int is accepted here. Unity only allows layers 0 to 31 and logs an error for other
        /// values.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag here. Unity throws for a tag that is not defined in the
        /// tag manager.
        /// </summary>
        public string tag { get => m_tag; set => m_tag = value ?? "Untagged"; }
        /// <summary>
        /// A tag that is not defined just gives false in this stub. Unity also logs an error for
        /// it.
        /// </summary>
        internal bool CompareTag(string tag) => m_tag == tag;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_transform; t != null; t = t.m_parent)
                    if (!t.m_go.m_activeSelf) return false;
                return !m_destroyed;
            }
        }
        public void SetActive(bool value)
        {
            if (m_activeSelf == value || m_destroyed) return;
            m_activeSelf = value;
            Engine.Refresh(this);
        }

        internal void Attach(Component c)
        {
            c.m_go = this;
            if (c is Transform t)
            {
                m_transform = t;
                m_components.Insert(0, c);
            }
            else m_components.Add(c);
            Engine.s_components.Add(c);
            if (c is MonoBehaviour mb) Engine.Register(mb);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return m_transform;
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType.IsInstanceOfType(m_transform)) return m_transform;
                var nt = (Transform)Activator.CreateInstance(componentType, true);
                m_transform.ReplaceWith(nt);
                return nt;
            }
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            if (c is MonoBehaviour mb && activeInHierarchy) mb.Wake();
            return c;
        }

        static bool Live(Component c) => !c.m_destroyed;
        public T GetComponent<T>()
        {
            foreach (Component c in m_components) if (c is T t && Live(c)) return t;
            return default;
        }
        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            GetComponents(list);
            return list.ToArray();
        }
        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (Component c in m_components) if (c is T t && Live(c)) results.Add(t);
        }

        List<Component> Collect(Type type, bool children, bool includeInactive, bool first)
        {
            var list = new List<Component>();
            Collect(m_transform, type, children, includeInactive, first, list);
            return list;
        }
        static void Collect(Transform t, Type type, bool children, bool includeInactive, bool first, List<Component> list)
        {
            if (!includeInactive && !t.m_go.activeInHierarchy) return;
            foreach (Component c in t.m_go.m_components)
            {
                if (type.IsInstanceOfType(c) && Live(c)) { list.Add(c); if (first) return; }
            }
            if (!children) return;
            foreach (Transform ch in t.m_children.ToArray())
            {
                Collect(ch, type, true, includeInactive, first, list);
                if (first && list.Count > 0) return;
            }
        }
        static T[] Cast<T>(List<Component> list)
        {
            var r = new T[list.Count];
            for (int i = 0; i < r.Length; i++) r[i] = (T)(object)list[i];
            return r;
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            List<Component> l = Collect(typeof(T), true, includeInactive, true);
            return l.Count > 0 ? (T)(object)l[0] : default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Cast<T>(Collect(typeof(T), true, includeInactive, false));

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            Component c = GetComponentInParent(typeof(T), includeInactive);
            return c != null ? (T)(object)c : default;
        }
        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            for (Transform t = m_transform; t != null; t = t.m_parent)
            {
                if (!includeInactive && !t.m_go.activeInHierarchy) continue;
                foreach (Component c in t.m_go.m_components) if (type.IsInstanceOfType(c) && Live(c)) return c;
            }
            return null;
        }

        public static GameObject Find(string name)
        {
            foreach (GameObject go in Engine.s_gameObjects.ToArray())
            {
                if (go.m_destroyed || !go.activeInHierarchy) continue;
                if (name.Contains("/") ? go.PathMatches(name) : go.m_name == name) return go;
            }
            return null;
        }
        bool PathMatches(string path)
        {
            string[] parts = path.TrimStart('/').Split('/');
            Transform t = m_transform;
            for (int i = parts.Length - 1; i >= 0; i--, t = t.m_parent)
                if (t == null || t.m_go.m_name != parts[i]) return false;
            return !path.StartsWith("/") || t == null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // The MeshFilter gets a new Mesh that only carries the type's name. Unity assigns its
            // built-in shared primitive mesh.
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                // Plane and Quad get a flat BoxCollider here. Unity gives both a MeshCollider.
                case PrimitiveType.Plane: go.AddComponent<BoxCollider>().size = new Vector3(10f, 0f, 10f); break;
                case PrimitiveType.Quad: go.AddComponent<BoxCollider>().size = new Vector3(1f, 1f, 0f); break;
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }

        internal GameObject CloneTree(Dictionary<Object, Object> map)
        {
            var go = new GameObject(m_name) { layer = layer, m_tag = m_tag, m_activeSelf = m_activeSelf };
            map[this] = go;
            Transform st = m_transform;
            if (st.GetType() != typeof(Transform)) go.m_transform.ReplaceWith((Transform)Activator.CreateInstance(st.GetType(), true));
            Transform t = go.m_transform;
            t.m_localPosition = st.m_localPosition;
            t.m_localRotation = st.m_localRotation;
            t.m_localScale = st.m_localScale;
            if (st is RectTransform sr) ((RectTransform)t).CopyFrom(sr);
            map[st] = t;
            foreach (Component c in m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                if (c is Behaviour b) ((Behaviour)nc).m_enabled = b.m_enabled;
                go.Attach(nc);
                map[c] = nc;
            }
            foreach (Transform ch in m_transform.m_children)
            {
                if (ch.m_go.m_destroyed) continue;
                GameObject cg = ch.m_go.CloneTree(map);
                cg.m_transform.SetParentRaw(t);
            }
            return go;
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        internal Vector3 m_localPosition;
        internal Quaternion m_localRotation = Quaternion.identity;
        internal Vector3 m_localScale = Vector3.one;

        internal Transform() { }

        internal void SetParentRaw(Transform p)
        {
            m_parent?.m_children.Remove(this);
            m_parent = p;
            p?.m_children.Add(this);
        }
        internal void ReplaceWith(Transform nt)
        {
            nt.m_localPosition = m_localPosition;
            nt.m_localRotation = m_localRotation;
            nt.m_localScale = m_localScale;
            if (m_parent != null) m_parent.m_children[m_parent.m_children.IndexOf(this)] = nt;
            nt.m_parent = m_parent;
            foreach (Transform c in m_children) { c.m_parent = nt; nt.m_children.Add(c); }
            m_children.Clear();
            m_parent = null;
            GameObject go = m_go;
            go.m_components.Remove(this);
            Engine.s_components.Remove(this);
            m_destroyed = true;
            go.Attach(nt);
        }

        public Transform parent
        {
            get => m_parent;
            set => SetParent(value, true);
        }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == m_parent) return;
            for (Transform a = p; a != null; a = a.m_parent)
                if (a == this) { Debug.LogError("Can't set a transform as a child of itself or its children."); return; }
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            SetParentRaw(p);
            if (worldPositionStays)
            {
                rotation = rot;
                position = pos;
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                m_localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            Engine.Refresh(m_go);
        }
        static float Div(float a, float b) => b == 0f ? 0f : a / b;

        internal Transform root { get { Transform t = this; while (t.m_parent != null) t = t.m_parent; return t; } }
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in t.m_children) if (c.m_go.m_name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }
        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.m_parent) if (t == p) return true;
            return false;
        }

        public Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
        public Quaternion localRotation { get => m_localRotation; set => m_localRotation = value.normalized; }
        public Vector3 localScale { get => m_localScale; set => m_localScale = value; }

        public Vector3 position
        {
            get => m_parent != null ? m_parent.TransformPoint(m_localPosition) : m_localPosition;
            set => m_localPosition = m_parent != null ? m_parent.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => m_parent != null ? m_parent.rotation * m_localRotation : m_localRotation;
            set => m_localRotation = (m_parent != null ? Quaternion.Inverse(m_parent.rotation) * value : value).normalized;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        /// <summary>
        /// World scale here is the product of the local scales, axis by axis, with rotations
        /// ignored. Unity's lossyScale takes a rotated parent into account.
        /// </summary>
        public Vector3 lossyScale
        {
            get
            {
                if (m_parent == null) return m_localScale;
                Vector3 p = m_parent.lossyScale;
                return new Vector3(p.x * m_localScale.x, p.y * m_localScale.y, p.z * m_localScale.z);
            }
        }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 m = Matrix4x4.TRS(m_localPosition, m_localRotation, m_localScale);
                return m_parent != null ? m_parent.localToWorldMatrix * m : m;
            }
        }

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 v = m_localRotation * Vector3.Scale(p, m_localScale) + m_localPosition;
            return m_parent != null ? m_parent.TransformPoint(v) : v;
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 v = m_parent != null ? m_parent.InverseTransformPoint(p) : p;
            return InvScale(Quaternion.Inverse(m_localRotation) * (v - m_localPosition));
        }
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        internal Vector3 InverseTransformVector(Vector3 v)
        {
            Vector3 w = m_parent != null ? m_parent.InverseTransformVector(v) : v;
            return InvScale(Quaternion.Inverse(m_localRotation) * w);
        }
        Vector3 InvScale(Vector3 v) => new Vector3(Div(v.x, m_localScale.x), Div(v.y, m_localScale.y), Div(v.z, m_localScale.z));

        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 d = worldPosition - position;
            if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(d, worldUp);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition
        {
            // This always equals the x and y of localPosition. Unity measures anchoredPosition
            // from the anchor reference point, so the two differ whenever the anchors are not at
            // the parent's pivot.
            get => new Vector2(m_localPosition.x, m_localPosition.y);
            set => m_localPosition = new Vector3(value.x, value.y, m_localPosition.z);
        }
        public Rect rect
        {
            get
            {
                Vector2 size = sizeDelta;
                if (m_parent is RectTransform pr)
                {
                    Vector2 ps = pr.rect.size;
                    size += Vector2.Scale(anchorMax - anchorMin, ps);
                }
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
        internal void GetLocalCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = new Vector3(r.xMin, r.yMin, 0f);
            corners[1] = new Vector3(r.xMin, r.yMax, 0f);
            corners[2] = new Vector3(r.xMax, r.yMax, 0f);
            corners[3] = new Vector3(r.xMax, r.yMin, 0f);
        }
        public void GetWorldCorners(Vector3[] corners)
        {
            GetLocalCorners(corners);
            for (int i = 0; i < 4; i++) corners[i] = TransformPoint(corners[i]);
        }
        internal void CopyFrom(RectTransform o)
        {
            anchorMin = o.anchorMin;
            anchorMax = o.anchorMax;
            pivot = o.pivot;
            sizeDelta = o.sizeDelta;
        }
    }
}
