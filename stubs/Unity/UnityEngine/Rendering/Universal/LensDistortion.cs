// Stand-in for UnityEngine.Rendering.Universal.LensDistortion: URP lens distortion settings on a volume (kept, applied by no one).
using UnityEngine;

namespace UnityEngine.Rendering.Universal
{
    public class LensDistortion : VolumeComponent
    {
    }
}
