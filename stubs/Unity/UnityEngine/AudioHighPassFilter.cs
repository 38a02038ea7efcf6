// Stand-in for UnityEngine.AudioHighPassFilter: an audio filter (settings kept; the stand-in device outputs nothing).
namespace UnityEngine
{
    public class AudioHighPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
    }
}
