// Stand-in for UnityEngine.DisallowMultipleComponent: one of this component to an object (an editor rule).
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    public sealed class DisallowMultipleComponent : Attribute { }
}
