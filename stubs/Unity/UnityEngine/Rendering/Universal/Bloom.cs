// Stand-in for UnityEngine.Rendering.Universal.Bloom: URP bloom settings on a volume (kept, applied by no one).
using UnityEngine;

namespace UnityEngine.Rendering.Universal
{
    public class Bloom : VolumeComponent
    {
    }
}
