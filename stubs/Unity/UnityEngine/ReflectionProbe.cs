// Stand-in for UnityEngine.ReflectionProbe: a reflection probe (settings kept; rendering finishes at once).
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class ReflectionProbe : Behaviour
    {
        public ReflectionProbeRefreshMode refreshMode { get; set; }
        public ReflectionProbeTimeSlicingMode timeSlicingMode { get; set; }
        public int RenderProbe() => 1;
        public int RenderProbe(RenderTexture targetTexture) => 1;
        public bool IsFinishedRendering(int renderId) => true;
    }
}
