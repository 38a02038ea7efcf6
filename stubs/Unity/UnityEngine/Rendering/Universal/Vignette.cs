// Stand-in for UnityEngine.Rendering.Universal.Vignette: URP vignette settings on a volume (kept, applied by no one).
using UnityEngine;

namespace UnityEngine.Rendering.Universal
{
    public class Vignette : VolumeComponent
    {
    }
}
