// Stand-in for UnityEngine.Rendering.Universal.ColorAdjustments: URP color adjustments settings on a volume (kept, applied by no one).
using UnityEngine;

namespace UnityEngine.Rendering.Universal
{
    public class ColorAdjustments : VolumeComponent
    {
    }
}
