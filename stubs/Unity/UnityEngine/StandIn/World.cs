// Part of the Unity stand-in's player: the live objects, their lifecycle (Awake, OnEnable, Start, OnDisable,
// OnDestroy), activation, destruction and the copying Instantiate does.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.StandIn
{
    internal static class World
    {
        [ThreadStatic] internal static GameObject constructingOwner;
        static readonly List<GameObject> gameObjects = new List<GameObject>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static MonoBehaviour[] behaviourSnapshot = Array.Empty<MonoBehaviour>();
        static bool behavioursChanged;
        static readonly List<MonoBehaviour> pendingStart = new List<MonoBehaviour>();
        static readonly List<(Object obj, float time)> destroyQueue = new List<(Object, float)>();
        static long seq;
        static int suspended;

        internal static event Action<Transform> transformChanged;

        internal static void Register(GameObject go) => gameObjects.Add(go);

        internal static IEnumerable<GameObject> GameObjects() => gameObjects.ToArray();

        // A prefab in Resources, in plain form: a .json file of {component type's full name: its serialized fields}.
        // Like a prefab asset it stays out of the world (nothing finds, wakes or destroys it); Instantiate copies it in.
        internal static Object Prefab(string file, string builtinPath)
        {
            if (file == null || !file.EndsWith(".json", StringComparison.Ordinal)) return null;
            var go = new GameObject();
            gameObjects.Remove(go);
            using var doc = System.Text.Json.JsonDocument.Parse(System.IO.File.ReadAllText(file));
            foreach (var part in doc.RootElement.EnumerateObject())
            {
                Type type = null;
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies()) type ??= a.GetType(part.Name);
                Component c = NewComponent(go, type);
                go.m_Components.Add(c);
                JsonUtility.FromJsonOverwrite(part.Value.GetRawText(), c);
            }
            return go;
        }

        internal static Component NewComponent(GameObject go, Type type)
        {
            GameObject before = constructingOwner;
            constructingOwner = go;
            try { var c = (Component)Activator.CreateInstance(type, true); c.m_GameObject = go; return c; }
            catch (TargetInvocationException e) { throw e.InnerException; }
            finally { constructingOwner = before; }
        }

        static int OrderOf(Type t)
        {
            var a = (DefaultExecutionOrder)Attribute.GetCustomAttribute(t, typeof(DefaultExecutionOrder), true);
            return a?.order ?? 0;
        }

        // A component just added: registered, then Awake and OnEnable when its object is active.
        internal static void Added(Component c)
        {
            if (c is MonoBehaviour b)
            {
                b.m_Order = OrderOf(b.GetType());
                b.m_Seq = ++seq;
                int i = behaviours.Count;
                while (i > 0 && behaviours[i - 1].m_Order > b.m_Order) i--;
                behaviours.Insert(i, b);
                behavioursChanged = true;
            }
            c.StandInAdded();
            if (suspended == 0 && c.m_GameObject.activeInHierarchy) Wake(c);
        }

        static void Wake(Component c)
        {
            if (c.m_Destroyed) return;
            if (c is MonoBehaviour b)
            {
                if (!b.m_Awoken)
                {
                    b.m_Awoken = true;
                    Messages.Run(b, "Awake");
                }
                if (b.m_Enabled && !b.m_Destroyed && b.m_GameObject.activeInHierarchy) Enable(b);
            }
            else if (c is Behaviour be && be.m_Enabled) c.StandInEnabled(true);
        }

        static void Enable(MonoBehaviour b)
        {
            Messages.Run(b, "OnEnable");
            if (!b.m_Started && !b.m_StartQueued) { b.m_StartQueued = true; pendingStart.Add(b); }
        }

        internal static void Created(ScriptableObject so)
        {
            Messages.Run(so, "Awake");
            Messages.Run(so, "OnEnable");
        }

        internal static void EnabledChanged(Behaviour be)
        {
            if (be.m_GameObject == null || !be.m_GameObject.activeInHierarchy || be.m_Destroyed) return;
            if (be is MonoBehaviour b)
            {
                if (!b.m_Awoken) return;
                if (b.m_Enabled) Enable(b); else Messages.Run(b, "OnDisable");
            }
            else be.StandInEnabled(be.m_Enabled);
        }

        // The object's activeInHierarchy flipped: wake or enable (or disable) everything below it that follows.
        internal static void Activation(GameObject go, bool nowActive)
        {
            if (nowActive && suspended > 0) return;
            foreach (Component c in go.m_Components.ToArray())
            {
                if (c.m_Destroyed) continue;
                if (nowActive) Wake(c);
                else if (c is MonoBehaviour b)
                {
                    if (b.m_Awoken && b.m_Enabled) Messages.Run(b, "OnDisable");
                    Coroutines.StopAll(b);
                }
                else if (c is Behaviour be && be.m_Enabled) c.StandInEnabled(false);
            }
            foreach (Transform child in go.m_Transform.m_Children.ToArray())
                if (child.m_GameObject.m_Active) Activation(child.m_GameObject, nowActive);
        }

        // The first scene, as a scene load: what is added while it is built wakes (Awake, OnEnable) only when it is
        // complete, in execution order, then in the order it was added.
        internal static void LoadScene(Action build)
        {
            suspended++;
            try { build(); }
            finally { suspended--; }
            var sleeping = new List<Component>();
            foreach (GameObject go in gameObjects.ToArray())
                if (!go.m_Destroyed && go.activeInHierarchy)
                    foreach (Component c in go.m_Components)
                        if (!(c is MonoBehaviour b) || !b.m_Awoken) sleeping.Add(c);
            sleeping.Sort((x, y) =>
            {
                int ox = (x as MonoBehaviour)?.m_Order ?? int.MinValue, oy = (y as MonoBehaviour)?.m_Order ?? int.MinValue;
                if (ox != oy) return ox.CompareTo(oy);
                return ((x as MonoBehaviour)?.m_Seq ?? 0).CompareTo((y as MonoBehaviour)?.m_Seq ?? 0);
            });
            foreach (Component c in sleeping) if (c.m_GameObject.activeInHierarchy) Wake(c);
        }

        internal static void TransformChanged(Transform t) => transformChanged?.Invoke(t);

        // Start of every enabled behaviour that has not started yet, in execution order.
        internal static void RunStarts()
        {
            while (pendingStart.Count > 0)
            {
                var batch = pendingStart.ToArray();
                pendingStart.Clear();
                Array.Sort(batch, (a, b) => a.m_Order != b.m_Order ? a.m_Order.CompareTo(b.m_Order) : a.m_Seq.CompareTo(b.m_Seq));
                foreach (MonoBehaviour b in batch)
                {
                    b.m_StartQueued = false;
                    if (b.m_Started || b.m_Destroyed) continue;
                    if (!b.isActiveAndEnabled) continue;
                    b.m_Started = true;
                    if (Messages.Run(b, "Start") is System.Collections.IEnumerator routine) b.StartCoroutine(routine);
                }
            }
        }

        // One message to every started, active and enabled behaviour, in execution order.
        internal static void Broadcast(string message)
        {
            if (behavioursChanged)
            {
                behaviourSnapshot = behaviours.ToArray();
                behavioursChanged = false;
            }
            foreach (MonoBehaviour b in behaviourSnapshot)
                if (b.m_Started && !b.m_Destroyed && Messages.Has(b.GetType(), message) && b.isActiveAndEnabled)
                    Messages.Run(b, message);
        }

        internal static void BroadcastAll(string message)
        {
            foreach (MonoBehaviour b in behaviours.ToArray())
                if (!b.m_Destroyed && b.m_Awoken) Messages.Run(b, message);
        }

        internal static IEnumerable<Object> Objects(Type type, bool includeInactive)
        {
            foreach (GameObject go in gameObjects.ToArray())
            {
                if (go.m_Destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (type.IsInstanceOfType(go)) yield return go;
                foreach (Component c in go.m_Components.ToArray())
                    if (!c.m_Destroyed && type.IsInstanceOfType(c)) yield return c;
            }
        }

        internal static IEnumerable<T> InChildren<T>(GameObject go, bool includeInactive)
        {
            if (go.m_Destroyed || (!includeInactive && !go.activeInHierarchy)) yield break;
            foreach (Component c in go.m_Components.ToArray())
                if (!c.m_Destroyed && c is T t) yield return t;
            foreach (Transform child in go.m_Transform.m_Children.ToArray())
                foreach (T t in InChildren<T>(child.m_GameObject, includeInactive)) yield return t;
        }

        internal static IEnumerable<T> InParents<T>(GameObject go, bool includeInactive)
        {
            for (Transform tr = go.m_Transform; tr != null; tr = tr.m_Parent)
            {
                if (!includeInactive && !tr.m_GameObject.activeInHierarchy) continue;
                foreach (Component c in tr.m_GameObject.m_Components.ToArray())
                    if (!c.m_Destroyed && c is T t) yield return t;
            }
        }

        internal static void DestroyLater(Object obj, float t)
        {
            destroyQueue.Add((obj, t <= 0f ? float.NegativeInfinity : Time.time + t));
        }

        // End of frame: everything Destroy was asked for whose time has come.
        internal static void RunDestroys()
        {
            if (destroyQueue.Count == 0) return;
            float now = Time.time;
            var due = new List<Object>();
            for (int i = 0; i < destroyQueue.Count; i++)
                if (destroyQueue[i].time <= now) { due.Add(destroyQueue[i].obj); destroyQueue.RemoveAt(i--); }
            foreach (Object o in due) DestroyNow(o);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.m_Destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    if (go.activeInHierarchy) Activation(go, false);
                    DestroyTree(go);
                    go.m_Transform.m_Parent?.m_Children.Remove(go.m_Transform);
                    break;
                case Transform _:
                    Debug.LogError("Destroying the transform component is not allowed.");
                    break;
                case Component c:
                    if (c is Behaviour be && be.m_Enabled && c.m_GameObject.activeInHierarchy)
                    {
                        if (c is MonoBehaviour mb) { if (mb.m_Awoken) Messages.Run(mb, "OnDisable"); }
                        else c.StandInEnabled(false);
                    }
                    DestroyComponent(c);
                    c.m_GameObject.m_Components.Remove(c);
                    break;
                case ScriptableObject so:
                    Messages.Run(so, "OnDisable");
                    Messages.Run(so, "OnDestroy");
                    so.m_Destroyed = true;
                    break;
                default:
                    obj.StandInDestroyed();
                    obj.m_Destroyed = true;
                    break;
            }
        }

        static void DestroyTree(GameObject go)
        {
            foreach (Component c in go.m_Components.ToArray()) DestroyComponent(c);
            foreach (Transform child in go.m_Transform.m_Children.ToArray()) DestroyTree(child.m_GameObject);
            go.m_Destroyed = true;
            gameObjects.Remove(go);
        }

        static void DestroyComponent(Component c)
        {
            if (c.m_Destroyed) return;
            if (c is MonoBehaviour b)
            {
                Coroutines.StopAll(b);
                if (b.m_Awoken) Messages.Run(b, "OnDestroy");
                behaviours.Remove(b);
                behavioursChanged = true;
            }
            c.StandInDestroyed();
            c.m_Destroyed = true;
        }

        // Instantiate of a GameObject: the whole hierarchy with its components' serialized fields (references
        // inside the copied hierarchy point at the copies), then Awake/OnEnable as the copy is active.
        internal static GameObject CloneHierarchy(GameObject source, Dictionary<Object, Object> map, Transform parent,
            bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            suspended++;
            GameObject clone;
            var pairs = new List<(Component from, Component to)>();
            try
            {
                clone = CloneNode(source, map, pairs);
                foreach (var (from, to) in pairs) Serialization.CopyComponent(from, to, map);
            }
            finally { suspended--; }
            Transform st = source.m_Transform, ct = clone.m_Transform;
            bool active = clone.m_Active;
            clone.m_Active = false;
            if (parent != null) ct.SetParent(parent, false);
            if (worldPositionStays && position == null)
            {
                ct.position = st.position;
                ct.rotation = st.rotation;
            }
            if (position != null) { ct.position = position.Value; ct.rotation = rotation.Value; }
            clone.m_Active = active;
            clone.name = source.name + "(Clone)";
            if (clone.activeInHierarchy) Activation(clone, true);
            return clone;
        }

        static GameObject CloneNode(GameObject source, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var clone = new GameObject(source.name, source.m_Transform.GetType()) { layer = source.layer, tag = source.tag, isStatic = source.isStatic };
            clone.m_Active = source.m_Active;
            map[source] = clone;
            map[source.m_Transform] = clone.m_Transform;
            Transform st = source.m_Transform, ct = clone.m_Transform;
            ct.SetLocalPositionAndRotation(st.localPosition, st.localRotation);
            ct.localScale = st.localScale;
            pairs.Add((st, ct));
            foreach (Component c in source.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                Component copy = NewComponent(clone, c.GetType());
                clone.m_Components.Add(copy);
                map[c] = copy;
                pairs.Add((c, copy));
                Added(copy);
            }
            foreach (Transform child in st.m_Children)
            {
                if (child.m_Destroyed) continue;
                GameObject cc = CloneNode(child.m_GameObject, map, pairs);
                cc.m_Transform.m_Parent = ct;
                ct.m_Children.Add(cc.m_Transform);
            }
            return clone;
        }

        // Quit: OnApplicationQuit, then every object is destroyed.
        internal static void Shutdown()
        {
            BroadcastAll("OnApplicationQuit");
            Application.RaiseQuitting();
            foreach (GameObject go in gameObjects.ToArray())
                if (!go.m_Destroyed && go.m_Transform.m_Parent == null) DestroyNow(go);
        }
    }
}
