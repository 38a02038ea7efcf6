// Stand-in for UnityEngine.Rendering.VolumeComponent: the base of volume settings, kept.
using UnityEngine;

namespace UnityEngine.Rendering
{
    public class VolumeComponent : ScriptableObject
    {
    }
}
