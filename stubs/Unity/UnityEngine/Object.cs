// Stand-in for UnityEngine.Object: identity, name, Unity's null rule (a destroyed object == null), Destroy,
// Instantiate (copies a hierarchy and its serialized fields) and the Find* calls.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class Object
    {
        static int nextInstanceId;
        internal readonly int m_InstanceID = System.Threading.Interlocked.Increment(ref nextInstanceId);
        internal bool m_Destroyed;
        internal string m_Name;

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => m_Name ?? "";
        internal virtual void SetName(string value) { m_Name = value; }
        public HideFlags hideFlags { get; set; }
        // Stand-in hook: the engine part of an object lets go of what it holds.
        internal virtual void StandInDestroyed() { }

        public int GetInstanceID() => m_InstanceID;
        public override int GetHashCode() => m_InstanceID;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_Destroyed;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        static bool IsNull(Object o) => (object)o == null || o.m_Destroyed;
        public static bool operator ==(Object x, Object y)
        {
            bool xn = IsNull(x), yn = IsNull(y);
            if (xn || yn) return xn && yn;
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object exists) => !IsNull(exists);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            World.DestroyLater(obj, t);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// allowDestroyingAssets is ignored here, so an asset is destroyed like any other object;
        /// Unity refuses to destroy an asset unless this is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsNull(obj)) return;
            World.DestroyNow(obj);
        }
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // For an object that sits under a parent, this moves its whole root hierarchy; Unity
            // only logs a warning and leaves the object alone, because DontDestroyOnLoad works
            // only on root objects.
            if (go != null) go.transform.root.gameObject.m_Scene = SceneManagement.SceneManager.dontDestroyOnLoadScene;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            T copy = (T)Clone(original, parent, worldPositionStays);
            return copy;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Instantiate(original, position, rotation, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            T copy = (T)Clone(original, parent, true, position, rotation);
            return copy;
        }
        public static Object Instantiate(Object original) => Clone(original, null, true);

        static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position = null, Quaternion? rotation = null)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject go = original as GameObject ?? (original as Component)?.gameObject;
            if (go == null)
            {
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                Serialization.CopySerializedFields(original, copy, null);
                copy.m_Name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject clone = World.CloneHierarchy(go, map, parent, worldPositionStays, position, rotation);
            return original is GameObject ? clone : map[original];
        }

        public static T FindAnyObjectByType<T>() where T : Object => FindAnyObjectByType<T>(FindObjectsInactive.Exclude);
        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            foreach (Object o in World.Objects(typeof(T), findObjectsInactive == FindObjectsInactive.Include)) return (T)o;
            return null;
        }
        public static T[] FindObjectsByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        /// <summary>
        /// This overload ignores sortMode, unlike the generic overload below and unlike Unity,
        /// which both sort by instance ID when InstanceID is asked for.
        /// </summary>
        public static Object[] FindObjectsByType(Type type, FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode = FindObjectsSortMode.None) =>
            new List<Object>(World.Objects(type, findObjectsInactive == FindObjectsInactive.Include)).ToArray();
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode) => FindObjectsByType(type, FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => FindObjectsByType<T>(findObjectsInactive, FindObjectsSortMode.None);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            var list = new List<T>();
            foreach (Object o in World.Objects(typeof(T), findObjectsInactive == FindObjectsInactive.Include)) list.Add((T)o);
            if (sortMode == FindObjectsSortMode.InstanceID) list.Sort((a, b) => a.m_InstanceID.CompareTo(b.m_InstanceID));
            return list.ToArray();
        }
    }
}
