// Stand-in for UnityEngine.JsonUtility: JSON of an object's serialized fields under Unity's rules (public or
// [SerializeField] instance fields, not [NonSerialized]; primitives, enums as numbers, strings, [Serializable]
// classes and structs, arrays and List<T> of those; objects as {"instanceID":n}).
using System;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            return Serialization.ToJson(obj, prettyPrint);
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            if (typeof(Object).IsAssignableFrom(type))
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            object target = Serialization.New(type);
            Serialization.FromJson(json, ref target);
            return target;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            if (string.IsNullOrEmpty(json)) return;
            Serialization.FromJson(json, ref objectToOverwrite);
        }
    }
}
