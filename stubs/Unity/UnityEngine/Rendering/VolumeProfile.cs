// Stand-in for UnityEngine.Rendering.VolumeProfile: a set of volume components, kept.
using UnityEngine;

namespace UnityEngine.Rendering
{
    public class VolumeProfile : ScriptableObject
    {
    }
}
