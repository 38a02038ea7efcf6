// Stand-in for UnityEngine.Rendering.Universal.MotionBlur: URP motion blur settings on a volume (kept, applied by no one).
using UnityEngine;

namespace UnityEngine.Rendering.Universal
{
    public class MotionBlur : VolumeComponent
    {
    }
}
