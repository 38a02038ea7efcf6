// Stand-in for UnityEngine.ScriptableObject: a data object; CreateInstance runs its Awake and OnEnable.
using System;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            World.Created(so);
            return so;
        }
    }
}
