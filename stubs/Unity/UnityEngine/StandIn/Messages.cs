// Part of the Unity stand-in's player: finds and calls a script's messages (Awake, Update, OnTriggerEnter ...)
// by name, as Unity does, logging what they throw and going on.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.StandIn
{
    internal static class Messages
    {
        static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static MethodInfo Find(Type type, string name)
        {
            lock (cache)
            {
                if (cache.TryGetValue((type, name), out MethodInfo m)) return m;
                for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour) && t != typeof(Object); t = t.BaseType)
                    foreach (MethodInfo mi in t.GetMethods(Flags))
                        if (mi.Name == name && !mi.IsGenericMethod && mi.GetParameters().Length <= 1) { m = mi; if (mi.GetParameters().Length == 0) break; }
                cache[(type, name)] = m;
                return m;
            }
        }

        internal static bool Has(Type type, string name) => Find(type, name) != null;

        // Calls the message with no argument (or the one argument it takes); null when there is none.
        internal static object Run(Object target, string name, object arg = null)
        {
            MethodInfo m = Find(target.GetType(), name);
            if (m == null) return null;
            return Invoke(target, m, arg);
        }

        static object Invoke(Object target, MethodInfo m, object arg)
        {
            try
            {
                object[] args = m.GetParameters().Length == 0 ? null : new[] { arg };
                return m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, args, null);
            }
            catch (Exception e)
            {
                Debug.LogException(e, target);
                return null;
            }
        }

        internal static bool Send(MonoBehaviour target, string name, object value)
        {
            MethodInfo m = Find(target.GetType(), name);
            if (m == null) return false;
            Invoke(target, m, value);
            return true;
        }

        internal static object Call(MonoBehaviour target, string name) => Run(target, name);
    }
}
