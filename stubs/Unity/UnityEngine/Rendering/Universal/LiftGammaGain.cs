// Stand-in for UnityEngine.Rendering.Universal.LiftGammaGain: URP lift, gamma and gain settings on a volume (kept, applied by no one).
using UnityEngine;

namespace UnityEngine.Rendering.Universal
{
    public class LiftGammaGain : VolumeComponent
    {
    }
}
