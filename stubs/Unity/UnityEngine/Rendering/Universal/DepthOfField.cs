// Stand-in for UnityEngine.Rendering.Universal.DepthOfField: URP depth of field settings on a volume (kept, applied by no one).
using UnityEngine;

namespace UnityEngine.Rendering.Universal
{
    public class DepthOfField : VolumeComponent
    {
    }
}
