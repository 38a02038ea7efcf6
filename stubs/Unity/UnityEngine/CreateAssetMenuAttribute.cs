// Stand-in for UnityEngine.CreateAssetMenuAttribute: an editor menu entry for a ScriptableObject (no effect here).
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string menuName { get; set; }
        public string fileName { get; set; }
    }
}
