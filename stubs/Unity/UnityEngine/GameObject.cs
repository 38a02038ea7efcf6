// Stand-in for UnityEngine.GameObject: a named object in the scene holding a Transform and components,
// active flag (activation runs Awake/OnEnable/OnDisable), layer, tag, Find and CreatePrimitive.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        internal bool m_Active = true;
        internal Scene m_Scene;
        string m_Tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, null) { }
        public GameObject(string name, params Type[] components)
        {
            m_Name = name;
            m_Scene = SceneManager.GetActiveScene();
            Type transformType = typeof(Transform);
            if (components != null) foreach (Type t in components) if (typeof(Transform).IsAssignableFrom(t)) transformType = t;
            m_Transform = (Transform)World.NewComponent(this, transformType);
            m_Components.Add(m_Transform);
            World.Register(this);
            if (components != null)
                foreach (Type t in components)
                    if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform => m_Transform;
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is kept as the layer here, while Unity logs an error for a layer outside 0 to
        /// 31.
        /// </summary>
        public int layer { get; set; }
        public bool isStatic { get; set; }
        /// <summary>
        /// Any string is accepted as a tag here, and null becomes "Untagged", while Unity throws
        /// for a tag not defined in the project's tag list.
        /// </summary>
        public string tag { get => m_Tag; set => m_Tag = value ?? "Untagged"; }
        public Scene scene => m_Transform.root.gameObject.m_Scene;
        public bool activeSelf => m_Active;
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_Transform; t != null; t = t.m_Parent) if (!t.m_GameObject.m_Active) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (m_Active == value) return;
            bool before = activeInHierarchy;
            m_Active = value;
            if (activeInHierarchy != before) World.Activation(this, !before);
        }

        public bool CompareTag(string tag) => m_Tag == tag;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            foreach (var req in (RequireComponent[])componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type r in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (r != null && typeof(Transform).IsAssignableFrom(r)) { if (!r.IsInstanceOfType(m_Transform)) SwapTransform(r); }
                    else if (r != null && GetComponent(r) == null) AddComponent(r);
            Component c = World.NewComponent(this, componentType);
            m_Components.Add(c);
            World.Added(c);
            return c;
        }

        // A required transform type (a UI component's RectTransform) takes the plain Transform's place, keeping its
        // parent, sibling index, children and pose, as Unity does; the old one counts as destroyed.
        void SwapTransform(Type type)
        {
            Transform old = m_Transform, t = (Transform)World.NewComponent(this, type);
            t.m_Parent = old.m_Parent;
            if (old.m_Parent != null) old.m_Parent.m_Children[old.m_Parent.m_Children.IndexOf(old)] = t;
            foreach (Transform c in old.m_Children) { c.m_Parent = t; t.m_Children.Add(c); }
            t.SetLocalPositionAndRotation(old.localPosition, old.localRotation);
            t.localScale = old.localScale;
            m_Components[m_Components.IndexOf(old)] = t;
            m_Transform = t;
            old.m_Destroyed = true;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components) if (!c.m_Destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null && !(component is Object o && o == null);
        }
        public bool TryGetComponent(Type type, out Component component)
        {
            component = GetComponent(type);
            return component != null;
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
            foreach (Component c in m_Components) if (!c.m_Destroyed && c is T t) results.Add(t);
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (T t in World.InChildren<T>(this, includeInactive)) return t;
            return default;
        }
        public Component GetComponentInChildren(Type type, bool includeInactive = false)
        {
            foreach (Component c in World.InChildren<Component>(this, includeInactive)) if (type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => new List<T>(World.InChildren<T>(this, includeInactive)).ToArray();
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(World.InChildren<T>(this, includeInactive));
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            foreach (T t in World.InParents<T>(this, includeInactive)) return t;
            return default;
        }
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => new List<T>(World.InParents<T>(this, includeInactive)).ToArray();

        public void SendMessage(string methodName) => SendMessage(methodName, null, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, SendMessageOptions options) => SendMessage(methodName, null, options);
        public void SendMessage(string methodName, object value, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            bool received = false;
            foreach (Component c in m_Components.ToArray())
                if (c is MonoBehaviour b && !b.m_Destroyed) received |= Messages.Send(b, methodName, value);
            if (!received && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }

        public static GameObject Find(string name)
        {
            foreach (GameObject go in World.GameObjects())
            {
                if (!go.activeInHierarchy) continue;
                if (name.Contains('/'))
                {
                    string path = name.TrimStart('/');
                    int slash = path.IndexOf('/');
                    if (go.transform.m_Parent != null || go.name != (slash < 0 ? path : path.Substring(0, slash))) continue;
                    if (slash < 0) return go;
                    Transform t = go.transform.Find(path.Substring(slash + 1));
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                else if (go.name == name) return go;
            }
            return null;
        }

        // A primitive shape: its mesh (with bounds), a renderer, and the matching collider.
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            Mesh mesh = Mesh.Primitive(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = mesh; break;
            }
            return go;
        }
    }
}
