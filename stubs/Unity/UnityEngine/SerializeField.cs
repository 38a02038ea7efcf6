// Stand-in for UnityEngine.SerializeField: a private field Unity serializes (JsonUtility and Instantiate copy it).
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }
}
